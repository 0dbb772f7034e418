/*
 * Turns one recorded session into display strings for a detail screen. Session-wide figures are
 * recomputed from the session's lap records each time a property is read, while each lap becomes a
 * LapDetailRow whose strings are fixed when it is built. The constructor finds the best positive
 * lap time, builds rows in lap-number order against it, and preselects the row that matches that
 * time. Selecting a row feeds its source lap to SelectedTelemetryLap and refreshes the
 * selected-lap title and subtitle. Speed and fuel are converted from stored miles per hour and
 * gallons when the AppSettings passed in ask for km/h or liters.
 */
using System.Collections.ObjectModel;
using SelreFen.Models;

namespace SelreFen.ViewModels;

public sealed class SessionDetailViewModel : ViewModelBase
{
    private readonly AppSettings _settings;
    private LapDetailRow? _selectedLapRow;
    private LapRecord? _selectedTelemetryLap;

    public SessionRecord Session { get; }
    public string Title => Session.Track;
    public string Subtitle => $"{Session.Car} · {Session.SessionType} · {Session.Date:g}";
    public string BestLap => FormatLap(Session.BestLap);
    public string AverageLap => FormatLap(Session.AverageLap);
    /// <summary>
    /// Sums every lap time in seconds, including zero or negative ones; FormatDuration then shows a
    /// dash unless the total is positive.
    /// </summary>
    public string SessionTime => FormatDuration(Session.LapRecords.Sum(x => x.LapTime));
    public string PositionsChanged => PositionDelta(Session.StartingPosition, Session.FinishingPosition);
    /// <summary>
    /// A position of zero or less counts as unknown and shows as a dash.
    /// </summary>
    public string StartPosition => Session.StartingPosition <= 0 ? "—" : $"P{Session.StartingPosition}";
    public string FinishPosition => Session.FinishingPosition <= 0 ? "—" : $"P{Session.FinishingPosition}";
    public string Consistency => Session.Consistency > 0 ? $"{Session.Consistency:0.0}%" : "—";
    public string AverageFuel
    {
        get
        {
            if (Session.AverageFuelPerLap <= 0) return "—";
            var liters = _settings.FuelUnit == FuelUnit.Liters;
            // Stored fuel is in gallons and is converted only when liters are selected, so 0.8 gal
            // per lap shows as "3.03 L/lap".
            var value = liters ? Session.AverageFuelPerLap * 3.785411784 : Session.AverageFuelPerLap;
            return $"{value:0.00} {(liters ? "L" : "gal")}/lap";
        }
    }
    public string TotalFuel
    {
        get
        {
            var total = Session.LapRecords.Sum(x => x.FuelUsedGallons);
            if (total <= 0) return "—";
            var liters = _settings.FuelUnit == FuelUnit.Liters;
            return $"{(liters ? total * 3.785411784 : total):0.00} {(liters ? "L" : "gal")}";
        }
    }
    /// <summary>
    /// LINQ Average and Max throw on an empty sequence, so the count check comes first and a
    /// session with no laps shows a dash.
    /// </summary>
    public string AverageSpeed => Session.LapRecords.Count == 0 ? "—" : FormatSpeed(Session.LapRecords.Average(x => x.AverageSpeedMph));
    public string MaximumSpeed => Session.LapRecords.Count == 0 ? "—" : FormatSpeed(Session.LapRecords.Max(x => x.MaxSpeedMph));
    public string AverageThrottle => Session.LapRecords.Count == 0 ? "—" : $"{Session.LapRecords.Average(x => x.AverageThrottle):0}%";
    public string AverageBrake => Session.LapRecords.Count == 0 ? "—" : $"{Session.LapRecords.Average(x => x.AverageBrake):0}%";
    public int TelemetrySamples => Session.LapRecords.Sum(x => x.Samples);
    /// <summary>
    /// Flattens the telemetry of all laps; DefaultIfEmpty makes the peak 0 instead of throwing when
    /// there are no samples.
    /// </summary>
    public int PeakRpm => Session.LapRecords.SelectMany(x => x.Telemetry).Select(x => x.Rpm).DefaultIfEmpty(0).Max();
    /// <summary>
    /// Laps without a positive time sort last via double.MaxValue, so they are picked only when no
    /// valid lap exists. Ties keep list order because OrderBy is stable, and an empty session gives
    /// 0.
    /// </summary>
    public int FastestLapNumber => Session.LapRecords.OrderBy(x => x.LapTime <= 0 ? double.MaxValue : x.LapTime).Select(x => x.LapNumber).FirstOrDefault();
    public string Notes => string.IsNullOrWhiteSpace(Session.Notes) ? "No session notes." : Session.Notes;
    public ObservableCollection<LapDetailRow> Laps { get; } = new();
    public LapDetailRow? SelectedLapRow
    {
        get => _selectedLapRow;
        set
        {
            // Set reports whether the value changed; only then is the telemetry lap swapped and
            // the two titles that read SelectedLapRow re-raised.
            if (Set(ref _selectedLapRow, value))
            {
                SelectedTelemetryLap = value?.Source;
                Raise(nameof(SelectedLapTitle));
                Raise(nameof(SelectedLapSubtitle));
            }
        }
    }

    public LapRecord? SelectedTelemetryLap
    {
        get => _selectedTelemetryLap;
        // Only SelectedLapRow writes this, which keeps the telemetry lap in step with the selected
        // row.
        private set => Set(ref _selectedTelemetryLap, value);
    }

    /// <summary>
    /// The fastest-lap wording appears only when nothing is selected, which the constructor leaves
    /// only for a session without laps.
    /// </summary>
    public string SelectedLapTitle => SelectedLapRow is null ? "FASTEST LAP" : $"LAP {SelectedLapRow.LapNumber}";
    public string SelectedLapSubtitle => SelectedLapRow is null
        ? "Select a lap below to inspect its traces."
        : $"{SelectedLapRow.LapTime} · {SelectedLapRow.MaximumSpeed} max · {SelectedLapRow.PeakRpm:N0} rpm peak";

    public SessionDetailViewModel(SessionRecord session, AppSettings settings)
    {
        Session = session;
        _settings = settings;
        // Smallest positive lap time, or 0 when no lap has one; each row measures its delta
        // against it.
        var best = session.LapRecords.Where(x => x.LapTime > 0).Select(x => x.LapTime).DefaultIfEmpty(0).Min();
        foreach (var lap in session.LapRecords.OrderBy(x => x.LapNumber))
            Laps.Add(new LapDetailRow(lap, best, settings));
        // Matches the best time within half a millisecond rather than by exact floating-point
        // equality. When best is 0 no row matches and the first row is used, and an empty session
        // leaves the selection null. Assigning through the property also sets
        // SelectedTelemetryLap.
        SelectedLapRow = Laps.FirstOrDefault(x => x.Source.LapTime > 0 && Math.Abs(x.Source.LapTime - best) < 0.0005) ?? Laps.FirstOrDefault();
    }

    private string FormatSpeed(double mph)
    {
        var kph = _settings.SpeedUnit == SpeedUnit.Kph;
        return $"{(kph ? mph * 1.609344 : mph):0.0} {(kph ? "km/h" : "mph")}";
    }

    private static string FormatLap(double seconds)
    {
        if (seconds <= 0) return "—";
        // Rounds to whole milliseconds before formatting, so 83.4567 s becomes 83457 ms and shows
        // "1:23.457"; an hour or more adds an hour field.
        var time = TimeSpan.FromMilliseconds(Math.Round(seconds * 1000));
        return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss\.fff") : time.ToString(@"m\:ss\.fff");
    }

    private static string FormatDuration(double seconds)
    {
        if (seconds <= 0) return "—";
        // Unlike FormatLap, no fraction is shown: 3725 s formats as "1:02:05".
        var time = TimeSpan.FromSeconds(seconds);
        return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"m\:ss");
    }

    private static string PositionDelta(int start, int finish)
    {
        if (start <= 0 || finish <= 0) return "—";
        // Positive means places gained. Starting P8 and finishing P3 gives "+5", and the reverse
        // gives "-5" from the default integer format.
        var delta = start - finish;
        return delta > 0 ? $"+{delta}" : delta.ToString();
    }
}

/// <summary>
/// Immutable display row for one lap. Every string is computed once in the constructor, so a later
/// change of units in settings does not alter a row that already exists.
/// </summary>
public sealed class LapDetailRow
{
    public LapRecord Source { get; }
    public int LapNumber { get; }
    public string LapTime { get; }
    public string Delta { get; }
    public string AverageSpeed { get; }
    public string MaximumSpeed { get; }
    public string FuelUsed { get; }
    public string AverageThrottle { get; }
    public string AverageBrake { get; }
    public int PeakRpm { get; }
    public int Samples { get; }

    public LapDetailRow(LapRecord lap, double best, AppSettings settings)
    {
        Source = lap;
        LapNumber = lap.LapNumber;
        LapTime = Format(lap.LapTime);
        // A delta is computed only when both the session best and this lap are positive; otherwise
        // it stays 0 and the text below is a dash.
        var delta = best > 0 && lap.LapTime > 0 ? lap.LapTime - best : 0;
        // Laps within half a millisecond of the best read "BEST", while a lap of 84.1 s against a
        // best of 83.5 s shows "+0.600".
        Delta = best <= 0 || lap.LapTime <= 0 ? "—" : delta <= .0005 ? "BEST" : $"+{delta:0.000}";
        var kph = settings.SpeedUnit == SpeedUnit.Kph;
        var factor = kph ? 1.609344 : 1.0;
        AverageSpeed = $"{lap.AverageSpeedMph * factor:0.0} {(kph ? "km/h" : "mph")}";
        MaximumSpeed = $"{lap.MaxSpeedMph * factor:0.0} {(kph ? "km/h" : "mph")}";
        var liters = settings.FuelUnit == FuelUnit.Liters;
        var fuel = liters ? lap.FuelUsedGallons * 3.785411784 : lap.FuelUsedGallons;
        FuelUsed = lap.FuelUsedGallons <= 0 ? "—" : $"{fuel:0.00} {(liters ? "L" : "gal")}";
        AverageThrottle = $"{lap.AverageThrottle:0}%";
        AverageBrake = $"{lap.AverageBrake:0}%";
        // Peak RPM from this lap's samples alone, or 0 when it has none.
        PeakRpm = lap.Telemetry.Select(x => x.Rpm).DefaultIfEmpty(0).Max();
        Samples = lap.Samples;
    }

    /// <summary>
    /// Rounds to the nearest millisecond like FormatLap but always uses the minutes, seconds and
    /// milliseconds pattern.
    /// </summary>
    private static string Format(double seconds) => seconds <= 0 ? "—" : TimeSpan.FromMilliseconds(Math.Round(seconds * 1000)).ToString(@"m\:ss\.fff");
}
