/*
 * Turns one recorded session into a post-race report: lap statistics, fuel and stint notes, and
 * per-band time loss against the session's fastest lap. Analyze narrows the laps in stages: a
 * plausible lap time, then no pit, caution or incident flags, then an outlier cut against the
 * median. Section coaching runs only when at least three remaining laps carry telemetry that
 * covers the whole lap in distance order. Median, InputMean and GetSections are shared helpers,
 * and CreateSyntheticUiDemo builds fake laps and passes them through the same Analyze path.
 */
using SelreFen.Models;

namespace SelreFen.Services;

public static class RaceAutopsyService
{
    public static RaceAutopsyReport Analyze(SessionRecord session, int sectionCount = 10)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The band count controls how many equal distance slices of the lap are compared, and it
        // must be between 2 and 20.
        if (sectionCount is < 2 or > 20) throw new ArgumentOutOfRangeException(nameof(sectionCount));
        var laps = session.LapRecords ?? [];
        var raceLaps = laps.Where(x => x.LapTime is >= 5 and < 3600 && double.IsFinite(x.LapTime)).ToList();
        var cleanSample = raceLaps.Where(x => !IsDisqualified(x)).ToList();
        var medianLap = cleanSample.Count > 0 ? Median(cleanSample.Select(x => x.LapTime)) : 0;
        // Laps at or above max(1.6 × median, median + 20 s) are dropped as outliers. For a 90 s
        // median the cut is max(144, 110) = 144 s; for a 20 s median it is max(32, 40) = 40 s.
        var clean = cleanSample.Where(x => medianLap <= 0 || x.LapTime < Math.Max(medianLap * 1.6, medianLap + 20)).ToList();
        var traces = clean.Where(HasValidTrace).ToList();
        var report = new RaceAutopsyReport
        {
            TotalLaps = laps.Count,
            CleanLaps = clean.Count,
            ExcludedLaps = laps.Count - clean.Count,
            TraceQualifiedLaps = traces.Count,
            BestLap = clean.Count > 0 ? clean.Min(x => x.LapTime) : 0,
            TypicalLap = clean.Count > 0 ? Median(clean.Select(x => x.LapTime)) : 0,
            ConsistencyStdDev = clean.Count >= 2 ? StandardDeviation(clean.Select(x => x.LapTime)) : 0,
            Status = session.IsIncomplete ? "RECOVERED CHECKPOINT · PARTIAL SESSION" : "FINALIZED SESSION",
            DataQuality = $"{traces.Count} distance-verified lap traces / {clean.Count} clean laps. {laps.Count - clean.Count} incomplete, pit, caution, incident or outlier laps excluded. Section names are distance bands, not verified corner IDs."
        };

        var fuel = clean.Where(x => double.IsFinite(x.FuelUsedGallons) && x.FuelUsedGallons > 0).Select(x => x.FuelUsedGallons).OrderBy(x => x).ToArray();
        if (fuel.Length >= 3)
        {
            var midFuel = Median(fuel);
            // Readings below half or above 1.5 times the median are discarded before a second
            // median is taken, and a result is shown only if three readings remain.
            var fuelClean = fuel.Where(x => x >= midFuel * .5 && x <= midFuel * 1.5).ToArray();
            report.FuelInsight = fuelClean.Length >= 3
                ? $"Measured median {Median(fuelClean):0.000} gal/lap over {fuelClean.Length} clean laps (estimated; use your current iRacing fuel reading)."
                : "Fuel learning: measured clean-lap readings disagree. No strategy estimate.";
        }
        else report.FuelInsight = $"Fuel learning: {fuel.Length}/3 valid clean laps; no reliable fuel prediction yet.";

        var ordered = clean.OrderBy(x => x.LapNumber).ToList();
        if (ordered.Count >= 6)
        {
            // Each end of the stint gets a third of the laps, with at least two. For 7 laps that
            // is 2 each; for 9 laps it is 3 each.
            var n = Math.Max(2, ordered.Count / 3);
            var early = Median(ordered.Take(n).Select(x => x.LapTime));
            var late = Median(ordered.TakeLast(n).Select(x => x.LapTime));
            // The explicit "+" is added only for non-negative deltas, because negative values
            // already format with a minus sign.
            report.StintInsight = $"Late-run median {(late >= early ? "+" : "")}{late - early:0.000}s vs early run ({n} laps each). Correlation only; not proof of tire degradation.";
        }
        else report.StintInsight = "Complete at least six clean laps for a representative early/late stint trend.";

        if (traces.Count < 3)
        {
            report.CoachingStatus = "Section coaching learning: need 3 clean laps with SDK-native distance coverage. Historical traces without LapDistPct cannot be retrofitted.";
            return report;
        }
        // GetSections applies the trace checks again and interpolates the band boundaries. A trace
        // is kept only if every band has a positive, finite duration.
        var withSections = traces.Select(x => new Trace(x, GetSections(x, sectionCount)))
            .Where(x => x.Sections is { } s && s.All(y => y > 0 && double.IsFinite(y)))
            .ToList();
        if (withSections.Count < 3)
        {
            report.CoachingStatus = "Section coaching learning: too few complete, monotonic track-distance traces.";
            return report;
        }
        // The fastest lap is the reference for every band, but it is not always fastest in each
        // band, so a band's loss can be negative.
        Trace best = withSections.MinBy(x => x.Lap.LapTime)!;
        for (int i = 0; i < sectionCount; i++)
        {
            var start = i / (double)sectionCount;
            var end = (i + 1) / (double)sectionCount;
            var typicalSection = Median(withSections.Select(x => x.Sections![i]));
            var refSection = best.Sections![i];
            var loss = typicalSection - refSection;
            // Median returns 0 for an empty sequence, which is why the comparisons below require
            // the typical value to be above 0.
            var typicalThrottle = Median(withSections.Select(x => InputMean(x.Lap, start, end, false)).Where(x => x.HasValue).Select(x => x!.Value));
            var refThrottle = InputMean(best.Lap, start, end, false);
            var typicalBrake = Median(withSections.Select(x => InputMean(x.Lap, start, end, true)).Where(x => x.HasValue).Select(x => x!.Value));
            var refBrake = InputMean(best.Lap, start, end, true);
            var obs = "Review entry, minimum speed, apex and exit against your best completed lap.";
            // A throttle gap of at least 5 points takes precedence over a brake gap; otherwise the
            // generic advice stays.
            if (refThrottle.HasValue && typicalThrottle > 0 && refThrottle.Value - typicalThrottle >= 5)
                obs = $"Typical throttle was {(refThrottle.Value - typicalThrottle):0}% below your reference in this band; compare exit application.";
            else if (refBrake.HasValue && typicalBrake > 0 && typicalBrake - refBrake.Value >= 5)
                obs = $"Typical braking was {(typicalBrake - refBrake.Value):0}% above your reference in this band; compare release timing.";
            report.Sections.Add(new RaceAutopsySection
            {
                Name = $"S{i + 1:00} · {start:P0}–{end:P0}",
                LossSeconds = Math.Round(loss, 3),
                TypicalSeconds = Math.Round(typicalSection, 3),
                ReferenceSeconds = Math.Round(refSection, 3),
                Observation = obs,
                Confidence = withSections.Count >= 8 ? "HIGHER" : withSections.Count >= 5 ? "MODERATE" : "EARLY",
                SampleCount = withSections.Count
            });
        }
        var max = report.Sections.Max(x => Math.Max(0, x.LossSeconds));
        foreach (var s in report.Sections)
            s.ChartBarHeight = max > 0 ? 9 + 140 * Math.Max(0, s.LossSeconds) / max : 9;
        var rank = 0;
        // Up to three bands losing more than 0.075 s are ranked 1, 2, 3 from the largest loss
        // down.
        foreach (var s in report.Sections.Where(x => x.LossSeconds > .075).OrderByDescending(x => x.LossSeconds).Take(3))
        {
            s.PriorityRank = ++rank;
            report.Priorities.Add(s);
        }
        report.CoachingStatus = report.Priorities.Count > 0
            ? $"Top {report.Priorities.Count} practice focus areas, comparing median section pace against your best clean lap. The time deltas are observations, not guaranteed achievable gains."
            : "No repeatable section loss above 0.075s against this session's fastest clean lap.";
        return report;
    }

    public static RaceAutopsyReport CreateSyntheticUiDemo()
    {
        var session = new SessionRecord { Track = "Demo Oval (synthetic)", Car = "Demo Stock Car", SessionType = "DEMO" };
        var baseSections = new[] { 8.5, 9.4, 9.1, 8.9, 9.5, 8.6, 9.0, 8.8, 8.7, 9.2 };
        for (int lapIndex = 0; lapIndex < 8; lapIndex++)
        {
            var sections = new double[baseSections.Length];
            for (int i = 0; i < sections.Length; i++)
                sections[i] = baseSections[i] + (lapIndex == 0 ? 0 : .03 + ((lapIndex * (i + 3) + i * i) % 7) * .035);
            var lap = new LapRecord { LapNumber = lapIndex + 1, LapTime = sections.Sum(), FuelUsedGallons = .7 + lapIndex * .005 };
            for (int i = 0; i <= 100; i++)
            {
                // Samples fall at every 1% of distance. At i = 100 the band is clamped to the last
                // one with within = 1.0, so the final sample's time equals the full lap time and
                // the trace checks pass.
                int section = Math.Min(i / 10, baseSections.Length - 1);
                double within = (i - section * 10) / 10.0;
                double time = sections.Take(section).Sum() + sections[section] * within;
                lap.Telemetry.Add(new TelemetrySample { HasLapDistPct = true, LapDistPct = i / 100.0, LapTime = time, Throttle = section is 3 or 6 ? 68 : 84, Brake = section is 3 or 6 ? 19 : 7, SpeedMph = 115, FuelGallons = 10 - i / 100.0 * .7 });
            }
            session.LapRecords.Add(lap);
        }
        var demo = Analyze(session);
        // These labels are set after Analyze runs and replace the status and data-quality text it
        // produced.
        demo.Status = "DEMO ONLY · SYNTHETIC DATA · NOT AN iRACING SESSION";
        demo.DataQuality = "Synthetic example with 8 complete simulated lap traces. This preview cannot appear on official Race Cards or Driver DNA.";
        return demo;
    }

    private static bool IsDisqualified(LapRecord lap) => lap.TouchedPitRoad || lap.TouchedCaution || lap.IncidentDelta > 0 || !double.IsFinite(lap.LapTime) || lap.LapTime < 5;

    private static bool HasValidTrace(LapRecord lap)
    {
        var samples = lap.Telemetry;
        // A usable trace needs at least 20 samples, each with a distance fraction in [0, 1] and a
        // finite, non-negative elapsed time.
        if (samples is null || samples.Count < 20 || samples.Any(x => !x.HasLapDistPct || !double.IsFinite(x.LapDistPct) || x.LapDistPct is < 0 or > 1 || !double.IsFinite(x.LapTime) || x.LapTime < 0)) return false;
        // The trace must start by 3.5% of the lap distance and reach at least 96.5%.
        if (samples[0].LapDistPct > .035 || samples[^1].LapDistPct < .965) return false;
        for (int i = 1; i < samples.Count; i++)
            if (samples[i].LapDistPct <= samples[i - 1].LapDistPct || samples[i].LapDistPct - samples[i - 1].LapDistPct > .2 || samples[i].LapTime <= samples[i - 1].LapTime) return false;
        // The last sample's time must be within max(2 s, 5%) of the recorded lap time. A 90 s lap
        // allows 4.5 s; a 30 s lap allows 2 s.
        return Math.Abs(lap.LapTime - samples[^1].LapTime) <= Math.Max(2, lap.LapTime * .05);
    }

    private static double[]? GetSections(LapRecord lap, int count)
    {
        if (!HasValidTrace(lap)) return null;
        var boundary = new double[count + 1];
        boundary[0] = 0;
        // The outer boundaries are fixed at 0 and the recorded lap time rather than taken from the
        // samples, so the first and last bands absorb any edge gap.
        boundary[count] = lap.LapTime;
        for (int i = 1; i < count; i++)
        {
            var target = i / (double)count;
            int next = 1;
            while (next < lap.Telemetry.Count && lap.Telemetry[next].LapDistPct < target) next++;
            if (next >= lap.Telemetry.Count) return null;
            var a = lap.Telemetry[next - 1]; var b = lap.Telemetry[next];
            // This interpolates linearly between the samples either side of the target. For a at
            // 8% and 7.0 s, b at 12% and 10.0 s, and a target of 10%, the fraction is 0.5 and the
            // boundary is 8.5 s.
            double fraction = (target - a.LapDistPct) / (b.LapDistPct - a.LapDistPct);
            boundary[i] = a.LapTime + fraction * (b.LapTime - a.LapTime);
        }
        var result = new double[count];
        for (int i = 0; i < count; i++) result[i] = boundary[i + 1] - boundary[i];
        return result;
    }

    private static double? InputMean(LapRecord lap, double start, double end, bool brake)
    {
        // The band is half-open, [start, end), so a sample at exactly 100% falls outside the last
        // band. Values outside 0–100 are ignored.
        var vals = lap.Telemetry.Where(x => x.LapDistPct >= start && x.LapDistPct < end).Select(x => brake ? x.Brake : x.Throttle).Where(x => double.IsFinite(x) && x is >= 0 and <= 100).ToList();
        // Fewer than two valid samples gives null, and the caller then leaves the lap out of the
        // median.
        return vals.Count >= 2 ? vals.Average() : null;
    }

    private static double StandardDeviation(IEnumerable<double> values)
    {
        var array = values.ToArray(); if (array.Length < 2) return 0;
        var mean = array.Average();
        // This divides by n, giving the population standard deviation.
        return Math.Sqrt(array.Average(x => (x - mean) * (x - mean)));
    }

    private static double Median(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(x => x).ToArray(); if (sorted.Length == 0) return 0;
        // An even-length input averages the two middle values, so [1, 2, 4, 9] gives 3.
        return sorted.Length % 2 == 1 ? sorted[sorted.Length / 2] : (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2.0;
    }

    private sealed record Trace(LapRecord Lap, double[]? Sections);
}
