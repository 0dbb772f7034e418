/*
 * Estimates tire degradation for one session from lap-time behavior alone. Laps are narrowed in
 * stages: first to representative laps, then to clean laps, then to laps within a pace tolerance
 * of the median. Any stage that leaves fewer than 8 laps returns an Unavailable result. The
 * surviving laps give three things: a percentage pace loss between early and late windows, which
 * sets the level; a least-squares slope; and an onset lap. Confidence depends on whether quality
 * markers exist and how many laps survived, and telemetry averages from the same two windows are
 * reported as supporting evidence.
 */
using SelreFen.Models;

namespace SelreFen.Services;

public static class TireDegradationAnalysisService
{
    public static TireDegradationEstimate Analyze(SessionRecord session)
    {
        // Only laps of at least 5 s with 10 or more samples count. They are sorted by lap number,
        // so the early and late windows and the onset scan follow running order.
        var laps = session.LapRecords
            .Where(x => x.LapTime >= 5d && x.Samples >= 10)
            .OrderBy(x => x.LapNumber)
            .ToList();

        if (laps.Count < 8)
        {
            return Unavailable(laps.Count, laps.Count, "Need at least 8 completed representative laps before PRT can estimate a degradation trend.");
        }

        bool markers = laps.Any(x => x.QualityMarkersCaptured);
        // When markers exist, a single marked lap that touched pit road ends the analysis, and the
        // result reports 0 clean laps.
        if (markers && laps.Any(x => x.QualityMarkersCaptured && x.TouchedPitRoad))
        {
            return Unavailable(0, laps.Count, "A pit-road lap was recorded. v10.9 intentionally limits this estimate to no-stop runs so a tire change cannot be mistaken for tire recovery.");
        }

        // Laps without markers stay in as clean, because incidents and pit visits cannot be
        // checked on them.
        var clean = laps.Where(x => !x.QualityMarkersCaptured || (x.IncidentDelta == 0 && !x.TouchedPitRoad)).ToList();
        // In races, an opening lap numbered 0 or 1 is dropped, but only when at least 8 clean laps
        // would still remain.
        if (SessionTypeClassifier.IsRace(session.SessionType) && clean.Count >= 9 && clean[0].LapNumber <= 1)
        {
            clean.RemoveAt(0);
        }
        if (clean.Count < 8)
        {
            return Unavailable(clean.Count, laps.Count, "Too few clean laps remain after removing incident/pit laps to estimate tire degradation responsibly.");
        }

        double median = Median(clean.Select(x => x.LapTime));
        double mad = Median(clean.Select(x => Math.Abs(x.LapTime - median)));
        // The tolerance is the largest of 1 s, 8% of the median and 3.5 median absolute
        // deviations. For a 90 s median with a MAD of 0.4, that is max(1, 7.2, 1.4) = 7.2 s, so
        // laps over 97.2 s are dropped. Fast laps are never removed.
        double slowTolerance = Math.Max(Math.Max(1d, median * 0.08), mad * 3.5);
        var robust = clean.Where(x => x.LapTime <= median + slowTolerance).ToList();
        if (robust.Count < 8)
        {
            return Unavailable(robust.Count, laps.Count, "Too many laps were pace outliers for PRT to separate a tire trend from traffic/caution effects.");
        }

        // The window is a quarter of the robust laps, held between 3 and 5: 8 laps give 3, and 20
        // laps give 5.
        int window = Math.Clamp(robust.Count / 4, 3, 5);
        var early = robust.Take(window).ToList();
        var late = robust.TakeLast(window).ToList();
        double earlyPace = Median(early.Select(x => x.LapTime));
        double latePace = Median(late.Select(x => x.LapTime));
        // Improving pace is clamped to zero, both here and in the slope.
        double endLoss = Math.Max(0d, latePace - earlyPace);
        double slope = Math.Max(0d, RegressionSlope(robust));
        double pct = earlyPace > 0 ? (endLoss / earlyPace) * 100d : 0d;
        // Example: an early pace of 90 s and a late pace of 90.9 s is 1.0%, which gives
        // "Moderate". A result under 0.25% with a slope of 0.005 s/lap or more falls to "Light".
        string level = pct < 0.25 && slope < 0.005 ? "Stable / no clear falloff" : pct < 0.75 ? "Light" : pct < 1.5 ? "Moderate" : "Heavy";
        int onset = FindFalloffOnset(robust, earlyPace, window);
        double cleanRatio = laps.Count == 0 ? 0d : robust.Count / (double)laps.Count;
        // Without markers, confidence is always Low. High needs 16 robust laps and 65% of
        // representative laps kept; Medium needs 10 laps and 50%.
        string confidence = !markers ? "Low" : robust.Count >= 16 && cleanRatio >= 0.65 ? "High" : robust.Count >= 10 && cleanRatio >= 0.50 ? "Medium" : "Low";
        string telemetry = BuildTelemetrySupport(early, late);
        int excluded = laps.Count - robust.Count;
        string evidence = markers ? "Incident/pit markers and robust pace filtering were used." : "Legacy session: per-lap incident/pit markers were not recorded, so confidence is capped at Low.";

        return new TireDegradationEstimate
        {
            Available = true,
            Level = level,
            PaceFalloffSecondsPerLap = slope,
            EndRunPaceLossSeconds = endLoss,
            FalloffOnsetLap = onset,
            Confidence = confidence,
            CleanLaps = robust.Count,
            TotalLaps = laps.Count,
            TelemetrySupport = telemetry,
            Note = $"Estimated from pace behavior only — PRT is not inventing an iRacing tread percentage. {robust.Count}/{laps.Count} laps used; {excluded} excluded. {evidence}"
        };
    }

    private static TireDegradationEstimate Unavailable(int clean, int total, string note) => new()
    {
        Available = false,
        Level = "Not enough clean data",
        Confidence = "—",
        CleanLaps = clean,
        TotalLaps = total,
        TelemetrySupport = "—",
        Note = note
    };

    private static int FindFalloffOnset(IReadOnlyList<LapRecord> clean, double earlyPace, int earlyWindow)
    {
        // Returns 0 when no onset is found or the input is too short.
        if (clean.Count < 6 || earlyPace <= 0d) return 0;
        // The threshold is 0.6% of early pace, held between 0.12 and 0.50 s; a 90 s early pace
        // gives 0.54, which is capped at 0.50.
        double threshold = Math.Clamp(earlyPace * 0.006, 0.12d, 0.50d);
        // The scan starts after the early window. It reports the first lap that begins three
        // consecutive laps, all slower than early pace plus the threshold.
        for (int i = Math.Max(3, earlyWindow); i <= clean.Count - 3; i++)
        {
            var next = clean.Skip(i).Take(3).ToList();
            if (next.Count == 3 && next.All(x => x.LapTime >= earlyPace + threshold))
            {
                return next[0].LapNumber;
            }
        }
        return 0;
    }

    private static double RegressionSlope(IReadOnlyList<LapRecord> laps)
    {
        // This is the ordinary least-squares slope of lap time against lap number, in seconds per
        // lap. The denominator is zero only when every lap shares one lap number.
        if (laps.Count < 2) return 0d;
        double meanX = laps.Average(x => x.LapNumber);
        double meanY = laps.Average(x => x.LapTime);
        double numerator = laps.Sum(x => (x.LapNumber - meanX) * (x.LapTime - meanY));
        double denominator = laps.Sum(x => Math.Pow(x.LapNumber - meanX, 2d));
        return denominator <= 0 ? 0d : numerator / denominator;
    }

    private static string BuildTelemetrySupport(IReadOnlyList<LapRecord> early, IReadOnlyList<LapRecord> late)
    {
        if (early.Count == 0 || late.Count == 0) return "—";
        // Each delta is the late average minus the early average, so a positive value means an
        // increase.
        double speedDelta = late.Average(x => x.AverageSpeedMph) - early.Average(x => x.AverageSpeedMph);
        double throttleDelta = late.Average(x => x.AverageThrottle) - early.Average(x => x.AverageThrottle);
        double brakeDelta = late.Average(x => x.AverageBrake) - early.Average(x => x.AverageBrake);
        return $"Late vs early run: avg speed {Signed(speedDelta, "0.0")} mph · throttle {Signed(throttleDelta, "0.0")} pts · brake {Signed(brakeDelta, "0.0")} pts.";
    }

    private static string Signed(double value, string format) => value >= 0 ? "+" + value.ToString(format) : value.ToString(format);

    private static double Median(IEnumerable<double> values)
    {
        // Non-finite values are dropped before sorting. Empty input yields 0, and even counts
        // average the two middle values.
        var ordered = values.Where(double.IsFinite).OrderBy(x => x).ToList();
        if (ordered.Count == 0) return 0d;
        int middle = ordered.Count / 2;
        return ordered.Count % 2 == 0 ? (ordered[middle - 1] + ordered[middle]) / 2d : ordered[middle];
    }
}
