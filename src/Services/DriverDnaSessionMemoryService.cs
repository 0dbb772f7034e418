/*
 * Keeps an in-memory, newest-first list of finalized stored sessions and turns it into
 * track/car-specific coaching text. The list is reloaded from storage whenever the recorder
 * reports a change. Both public readers filter that list by normalized track and car name, keep
 * representative laps from each session, and take medians of lap time, consistency, fuel burn and
 * early-to-late pace fade. GetSessionInsights leaves out the selected session and tags each
 * insight with a count-based confidence word, while GetObservations yields spotter observations
 * whose numeric confidence grows with sample size. Reloads run one at a time behind a single-slot
 * semaphore.
 */
using SelreFen.Models;

namespace SelreFen.Services;

/// <summary>
/// Cross-session, track/car-specific coaching memory. It reads only finalized
/// local sessions for the selected/current track and car, and returns honest
/// confidence labels so sparse data does not pretend to be a trend.
/// </summary>
public sealed class DriverDnaSessionMemoryService : IDriverDnaCoachingProvider
{
    private readonly SessionStorageService _storage;
    /// <summary>
    /// Overlapping refresh triggers wait here, so only one storage load and list swap runs at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Starts empty, so queries made before the first load returns get no history; each refresh
    /// replaces the whole reference.
    /// </summary>
    private IReadOnlyList<SessionRecord> _sessions = Array.Empty<SessionRecord>();
    public event EventHandler? MemoryChanged;
    public DriverDnaSessionMemoryService(SessionStorageService storage, SessionRecorderService recorder)
    {
        // Both refresh calls are fire-and-forget, so failures surface only through the diagnostic
        // log written in RefreshAsync.
        _storage = storage; recorder.SessionsChanged += (_, _) => _ = RefreshAsync(); _ = RefreshAsync();
    }
    public async Task RefreshAsync()
    {
        await _refreshGate.WaitAsync();
        try
        {
            var loaded = await _storage.LoadAsync();
            // Incomplete sessions never count as history, and Date ordering puts the newest
            // session first.
            _sessions = loaded.Where(x => !x.IsIncomplete).OrderByDescending(x => x.Date).ToList();
            // Raised only after a successful load, while the gate is still held; a failed load
            // keeps the previous list.
            MemoryChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) { App.WriteDiagnostic("Driver DNA session-memory refresh failed: " + ex.GetType().Name + ": " + ex.Message); }
        finally { _refreshGate.Release(); }
    }
    public IReadOnlyList<DriverDnaSessionInsight> GetSessionInsights(SessionRecord? selected)
    {
        if (selected == null) return Array.Empty<DriverDnaSessionInsight>();
        // Passing the selected Id stops the session being viewed from counting as its own history.
        var history = MatchingSessions(selected.Track, selected.Car, selected.Id).ToList();
        return BuildInsights(history, selected.Track, selected.Car);
    }
    public IEnumerable<DriverDnaCoachingObservation> GetObservations(SpotterCoachingContext context)
    {
        // No exclusion here, so every stored finalized session for the live track and car counts.
        var history = MatchingSessions(context.TrackName, context.CarName).ToList();
        if (history.Count == 0) yield break;
        var laps = history.SelectMany(x => RepresentativeLaps(x.LapRecords)).ToList();
        if (laps.Count >= 3)
        {
            var best = laps.Min(x => x.LapTime);
            var typical = Median(laps.Select(x => x.LapTime));
            // Scales with lap count, for example 9 laps gives 0.4 + 0.3 = 0.7, and the 0.92 cap is
            // reached at 16 laps.
            var confidence = Math.Clamp(.4 + laps.Count / 30.0, .4, .92);
            yield return new("session-memory-baseline", $"Session memory: {history.Count} prior {Plural(history.Count,"session")} here. Historical best {FormatLap(best)}; typical representative lap {FormatLap(typical)}.", confidence, 55, DateTime.UtcNow);
            if (context.LastLapSeconds > 0)
            {
                // The delta is measured against the median, not the best lap, so one outlier lap
                // cannot move the reference much.
                var delta = context.LastLapSeconds - typical;
                // A delta between 0.15 and 0.75 s yields no pace observation, and only a delta of
                // -0.05 s or lower gets the beat message.
                if (delta >= .75) yield return new("pace-vs-history-off", $"That lap was {delta:0.000}s slower than your typical representative pace at this track/car combination.", confidence, 72, DateTime.UtcNow);
                else if (delta <= .15) yield return new("pace-vs-history-good", delta <= -.05 ? $"That lap beat your historical typical pace by {Math.Abs(delta):0.000}s." : "That lap is inside your historical pace window here.", confidence, 62, DateTime.UtcNow);
            }
        }
        // Only sessions with at least six representative laps give a fade value.
        var fades = history.Select(CalculateLateRunFadeSeconds).Where(x => x.HasValue).Select(x => x!.Value).ToList();
        if (fades.Count >= 2)
        {
            var medianFade = Median(fades);
            // Confidence is 0.45 + n/12, so three fading sessions give 0.7.
            if (medianFade >= .35) yield return new("late-run-fade", $"Across prior representative runs here, late-run laps trend about {medianFade:0.000}s slower than early-run laps. Protect consistency before chasing one lap.", Math.Clamp(.45 + fades.Count / 12.0, .45, .88), 58, DateTime.UtcNow);
        }
    }
    private IReadOnlyList<DriverDnaSessionInsight> BuildInsights(IReadOnlyList<SessionRecord> history, string track, string car)
    {
        if (history.Count == 0) return new[] { new DriverDnaSessionInsight("BUILDING MEMORY", $"No prior finalized {track} / {car} session is stored yet. Finish more sessions and Driver DNA will build a track/car-specific baseline.", "LOW") };
        var insights = new List<DriverDnaSessionInsight>();
        var laps = history.SelectMany(x => RepresentativeLaps(x.LapRecords)).ToList();
        if (laps.Count >= 3)
        {
            var best = laps.Min(x => x.LapTime); var typical = Median(laps.Select(x => x.LapTime));
            insights.Add(new("TRACK / CAR BASELINE", $"{history.Count} prior {Plural(history.Count,"session")} • {laps.Count} representative laps • best {FormatLap(best)} • typical {FormatLap(typical)}.", ConfidenceLabel(laps.Count,3,12)));
        }
        var consistency = history.Where(x=>x.Consistency>0).Select(x=>x.Consistency).ToList();
        if (consistency.Count >= 2) { var median=Median(consistency); insights.Add(new("CONSISTENCY TENDENCY", $"Median recorded consistency across comparable sessions is {median:0.0}%. Use this as your personal baseline, not a field-wide benchmark.", ConfidenceLabel(consistency.Count,2,6))); }
        var fades = history.Select(CalculateLateRunFadeSeconds).Where(x=>x.HasValue).Select(x=>x!.Value).ToList();
        // A median of 0.35 s or more counts as a fade and -0.2 s or less as building pace, and
        // anything between gets the neutral text.
        if (fades.Count >= 2) { var medianFade=Median(fades); var text=medianFade>=.35?$"Late-run representative laps have historically been about {medianFade:0.000}s slower than early-run laps. Driver DNA flags this as a repeatable pace-fade tendency.":medianFade<=-.2?$"Late-run representative laps have historically been about {Math.Abs(medianFade):0.000}s quicker than early-run laps. Your pace typically comes to you as the run develops.":"No meaningful repeatable early-to-late pace fade is visible in the stored comparable runs."; insights.Add(new("RUN SHAPE", text, ConfidenceLabel(fades.Count,2,6))); }
        var fuel = history.Where(x=>x.AverageFuelPerLap>0).Select(x=>x.AverageFuelPerLap).ToList();
        if (fuel.Count >= 2) { var median=Median(fuel); insights.Add(new("FUEL MEMORY", $"Typical stored fuel burn for this track/car combination is {median:0.000} gal/lap. Live strategy still uses the current session's telemetry first.", ConfidenceLabel(fuel.Count,2,6))); }
        return insights.Count > 0 ? insights : new[] { new DriverDnaSessionInsight("BUILDING MEMORY", "Comparable sessions exist, but there is not enough representative data yet for a trustworthy tendency.", "LOW") };
    }
    private IEnumerable<SessionRecord> MatchingSessions(string track, string car, Guid? excludeId = null)
    {
        var trackKey = Normalize(track); var carKey = Normalize(car);
        // Track and car are compared after Normalize, so case and extra spaces do not split
        // history.
        return _sessions.Where(x => (!excludeId.HasValue || x.Id != excludeId.Value) && Normalize(x.Track) == trackKey && Normalize(x.Car) == carKey);
    }
    private static List<LapRecord> RepresentativeLaps(IEnumerable<LapRecord> source)
    {
        // Laps under 5 s and laps that touched pit road are discarded before the median is taken.
        var laps = source.Where(x => x.LapTime >= 5 && !x.TouchedPitRoad).OrderBy(x => x.LapTime).ToList();
        if (laps.Count < 3) return laps;
        var median = Median(laps.Select(x => x.LapTime));
        // For example, a 90 s median gives a ceiling of max(144, 110) = 144, and a 20 s median
        // gives max(32, 40) = 40.
        var ceiling = Math.Max(median * 1.6, median + 20);
        return laps.Where(x => x.LapTime <= ceiling).ToList();
    }
    private static double? CalculateLateRunFadeSeconds(SessionRecord session)
    {
        var laps = RepresentativeLaps(session.LapRecords).OrderBy(x => x.LapNumber).ToList();
        if (laps.Count < 6) return null;
        // Compares thirds of the run with at least two laps each, so 10 laps compare laps 1–3 with
        // laps 8–10 by lap number, and a positive result means the late laps were slower.
        var count = Math.Max(2, laps.Count / 3);
        var early = laps.Take(count).Average(x => x.LapTime);
        var late = laps.TakeLast(count).Average(x => x.LapTime);
        return late - early;
    }
    /// <summary>
    /// For example, "  my   track " becomes "MY TRACK" and null becomes an empty string.
    /// </summary>
    private static string Normalize(string value) => string.Join(" ", (value ?? string.Empty).Trim().ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    private static double Median(IEnumerable<double> values)
    {
        // Non-finite values are dropped, and an empty input returns 0, which FormatLap renders as
        // a dash.
        var ordered = values.Where(double.IsFinite).OrderBy(x => x).ToArray();
        if (ordered.Length == 0) return 0;
        var middle = ordered.Length / 2;
        return ordered.Length % 2 == 0 ? (ordered[middle - 1] + ordered[middle]) / 2.0 : ordered[middle];
    }
    private static string ConfidenceLabel(int count, int minimum, int highAt)
        => count >= highAt ? "HIGH" : count >= minimum + 2 ? "MEDIUM" : "LOW";
    private static string Plural(int count, string word) => count == 1 ? word : word + "s";
    private static string FormatLap(double seconds)
    {
        if (seconds <= 0) return "—";
        var span = TimeSpan.FromSeconds(seconds);
        // For example, 83.456 s shows as "1:23.456" and 45.2 s as "45.200".
        return span.TotalMinutes >= 1 ? $"{(int)span.TotalMinutes}:{span.Seconds:00}.{span.Milliseconds:000}" : $"{span.Seconds}.{span.Milliseconds:000}";
    }
}

/// <summary>
/// Confidence carries the "LOW", "MEDIUM" or "HIGH" word produced by BuildInsights.
/// </summary>
public sealed record DriverDnaSessionInsight(string Label, string Message, string Confidence);
