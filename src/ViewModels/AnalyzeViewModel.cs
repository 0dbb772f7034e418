/*
 * Backs a session-analysis screen: it loads recorded sessions from storage, keeps the newest
 * selected, and derives pace, fuel, tire-wear and degradation text plus tire colour brushes for
 * the selected session. Whenever the selection changes, LoadSelected resets every display
 * property, fills the synchronous figures at once, and starts a background Race Autopsy whose
 * result is applied only if no newer selection or demo toggle has happened since. Changes from the
 * recorder and the driver-memory service are routed through OnUi, so collections and bound
 * properties are only changed on the UI dispatcher thread when one exists. A demo mode swaps in a
 * synthetic autopsy report, and toggling it off reloads the real session.
 */
using System.Collections.ObjectModel;
using SelreFen.Models;
using SelreFen.Services;
namespace SelreFen.ViewModels;

public sealed class AnalyzeViewModel : ViewModelBase
{
    private readonly SessionStorageService _storage;
    private readonly AppSettingsService _settings;
    private readonly DriverDnaSessionMemoryService _driverDna;
    private SessionRecord? _selectedSession;

    /// <summary>
    /// Bumped by LoadSelected and ToggleAutopsyDemo; each background autopsy captures the value at
    /// start and drops its result if the counter has moved on, so a slow analysis can't overwrite a
    /// newer session or the demo view.
    /// </summary>
    private int _autopsyGeneration;
    private bool _autopsyDemoActive;
    private RaceAutopsySection? _selectedAutopsySection;

    public string AutopsyStatus { get => _autopsyStatus; private set => Set(ref _autopsyStatus, value); }
    public string AutopsyQuality { get => _autopsyQuality; private set => Set(ref _autopsyQuality, value); }
    public string AutopsyFuel { get => _autopsyFuel; private set => Set(ref _autopsyFuel, value); }
    public string AutopsyTrend { get => _autopsyTrend; private set => Set(ref _autopsyTrend, value); }
    public string AutopsyCoaching { get => _autopsyCoaching; private set => Set(ref _autopsyCoaching, value); }
    public bool AutopsyDemoActive { get => _autopsyDemoActive; private set => Set(ref _autopsyDemoActive, value); }
    public string AutopsyDemoButtonLabel { get => _autopsyDemoButtonLabel; private set => Set(ref _autopsyDemoButtonLabel, value); }
    public RaceAutopsySection? SelectedAutopsySection
    {
        get => _selectedAutopsySection;
        set => Set(ref _selectedAutopsySection, value);
    }
    public string AutopsySessionLabel { get => _autopsySessionLabel; private set => Set(ref _autopsySessionLabel, value); }
    public string AutopsyCleanLapDisplay { get => _autopsyCleanLapDisplay; private set => Set(ref _autopsyCleanLapDisplay, value); }
    public string AutopsyBestLapDisplay { get => _autopsyBestLapDisplay; private set => Set(ref _autopsyBestLapDisplay, value); }
    public string AutopsyTypicalLapDisplay { get => _autopsyTypicalLapDisplay; private set => Set(ref _autopsyTypicalLapDisplay, value); }
    public string AutopsySigmaDisplay { get => _autopsySigmaDisplay; private set => Set(ref _autopsySigmaDisplay, value); }
    public ObservableCollection<RaceAutopsySection> AutopsySections { get; } = new();
    public ObservableCollection<RaceAutopsySection> AutopsyPriorities { get; } = new();

    public SessionRecord? SelectedSession
    {
        get => _selectedSession;
        // LoadSelected runs only when Set returns true, so assigning the same session again does
        // not rebuild the analysis or restart the autopsy.
        set { if (Set(ref _selectedSession, value)) LoadSelected(); }
    }

    private string _autopsyStatus = "Select a recorded session to begin Race Autopsy.";
    private string _autopsyQuality = "—";
    private string _autopsyFuel = "—";
    private string _autopsyTrend = "—";
    private string _autopsyCoaching = "—";
    private string _autopsyDemoButtonLabel = "PREVIEW DASHBOARD WITH SAMPLE DATA";
    private string _autopsySessionLabel = "Choose a recorded race, practice or qualifying session.";
    private string _autopsyCleanLapDisplay = "—";
    private string _autopsyBestLapDisplay = "—";
    private string _autopsyTypicalLapDisplay = "—";
    private string _autopsySigmaDisplay = "—";
    private string _summary = "Complete a few laps in iRacing and Alvinia will build your analysis automatically.";
    public string Summary { get => _summary; private set => Set(ref _summary, value); }
    private string _bestLap = "—";
    public string BestLap { get => _bestLap; private set => Set(ref _bestLap, value); }
    private string _averageLap = "—";
    public string AverageLap { get => _averageLap; private set => Set(ref _averageLap, value); }
    private string _consistency = "—";
    public string Consistency { get => _consistency; private set => Set(ref _consistency, value); }
    private string _fuel = "—";
    public string Fuel { get => _fuel; private set => Set(ref _fuel, value); }
    private string _lfWear = "—";
    public string LfWear { get => _lfWear; private set => Set(ref _lfWear, value); }
    private string _rfWear = "—";
    public string RfWear { get => _rfWear; private set => Set(ref _rfWear, value); }
    private string _lrWear = "—";
    public string LrWear { get => _lrWear; private set => Set(ref _lrWear, value); }
    private string _rrWear = "—";
    public string RrWear { get => _rrWear; private set => Set(ref _rrWear, value); }
    private string _tireTrend = "No tire wear data reported yet.";
    public string TireTrend { get => _tireTrend; private set => Set(ref _tireTrend, value); }
    /// <summary>
    /// These defaults match what SetEstimatedDegradation(null) writes back, so an empty selection
    /// shows the same text as a freshly constructed view model.
    /// </summary>
    private string _estimatedDegradation = "Not enough clean data";
    private string _estimatedPaceFalloff = "—";
    private string _estimatedFalloffOnset = "—";
    private string _estimatedEndRunLoss = "—";
    private string _estimatedConfidence = "—";
    private string _estimatedTelemetrySupport = "—";
    private string _estimatedDegradationNote = "Complete at least 8 representative laps in a no-stop run to unlock an estimated degradation trend.";
    public string EstimatedDegradation { get => _estimatedDegradation; private set => Set(ref _estimatedDegradation, value); }
    public string EstimatedPaceFalloff { get => _estimatedPaceFalloff; private set => Set(ref _estimatedPaceFalloff, value); }
    public string EstimatedFalloffOnset { get => _estimatedFalloffOnset; private set => Set(ref _estimatedFalloffOnset, value); }
    public string EstimatedEndRunLoss { get => _estimatedEndRunLoss; private set => Set(ref _estimatedEndRunLoss, value); }
    public string EstimatedConfidence { get => _estimatedConfidence; private set => Set(ref _estimatedConfidence, value); }
    public string EstimatedTelemetrySupport { get => _estimatedTelemetrySupport; private set => Set(ref _estimatedTelemetrySupport, value); }
    public string EstimatedDegradationNote { get => _estimatedDegradationNote; private set => Set(ref _estimatedDegradationNote, value); }
    private double _lfWearValue;
    public double LfWearValue { get => _lfWearValue; private set => Set(ref _lfWearValue, value); }
    private double _rfWearValue;
    public double RfWearValue { get => _rfWearValue; private set => Set(ref _rfWearValue, value); }
    private double _lrWearValue;
    public double LrWearValue { get => _lrWearValue; private set => Set(ref _lrWearValue, value); }
    private double _rrWearValue;
    public double RrWearValue { get => _rrWearValue; private set => Set(ref _rrWearValue, value); }
    /// <summary>
    /// Starts with the same placeholder colour that TireHealthBrush returns for zero or invalid
    /// health, so the tires look identical before and after a session without wear data is loaded.
    /// </summary>
    private System.Windows.Media.Brush _lfWearBrush = FrozenBrush(System.Windows.Media.Color.FromRgb(82, 87, 93));
    public System.Windows.Media.Brush LfWearBrush { get => _lfWearBrush; private set => Set(ref _lfWearBrush, value); }
    private System.Windows.Media.Brush _rfWearBrush = FrozenBrush(System.Windows.Media.Color.FromRgb(82, 87, 93));
    public System.Windows.Media.Brush RfWearBrush { get => _rfWearBrush; private set => Set(ref _rfWearBrush, value); }
    private System.Windows.Media.Brush _lrWearBrush = FrozenBrush(System.Windows.Media.Color.FromRgb(82, 87, 93));
    public System.Windows.Media.Brush LrWearBrush { get => _lrWearBrush; private set => Set(ref _lrWearBrush, value); }
    private System.Windows.Media.Brush _rrWearBrush = FrozenBrush(System.Windows.Media.Color.FromRgb(82, 87, 93));
    public System.Windows.Media.Brush RrWearBrush { get => _rrWearBrush; private set => Set(ref _rrWearBrush, value); }
    public ObservableCollection<SessionRecord> Sessions { get; } = new();
    public ObservableCollection<AnalyzeLapRow> Laps { get; } = new();
    public ObservableCollection<DriverDnaSessionInsight> DriverDnaInsights { get; } = new();

    public AnalyzeViewModel(SessionStorageService storage, SessionRecorderService recorder, AppSettingsService settings, DriverDnaSessionMemoryService driverDna)
    {
        _storage = storage;
        _settings = settings;
        _driverDna = driverDna;
        // Both handlers may fire off the UI thread; OnUi marshals them so the Sessions and Laps
        // collections are only touched on the dispatcher.
        recorder.SessionsChanged += (_, _) => OnUi(async () => await RefreshAsync());
        _driverDna.MemoryChanged += (_, _) => OnUi(LoadSelected);
        // Fire-and-forget initial load; the selection is set inside RefreshAsync, which in turn
        // triggers LoadSelected.
        _ = RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        // Storage is read before switching to the UI thread, so only the collection rebuild runs
        // on the dispatcher.
        var records = await _storage.LoadAsync();
        OnUi(() =>
        {
            // The previous Id is captured before Sessions.Clear so the same session can be
            // reselected after reload; if it is gone, the newest session (first after the
            // descending date sort) is chosen, or null when storage is empty.
            var previous = SelectedSession?.Id;
            Sessions.Clear();
            foreach (var r in records.OrderByDescending(x => x.Date))
                Sessions.Add(r);

            SelectedSession = Sessions.FirstOrDefault(x => x.Id == previous) ?? Sessions.FirstOrDefault();
        });
    }

    private void LoadSelected()
    {
        // Invalidates any autopsy still running for the previous selection, and also leaves demo
        // mode, since selecting a session always returns to real data.
        _autopsyGeneration++;
        AutopsyDemoActive = false;
        AutopsyDemoButtonLabel = "PREVIEW DASHBOARD WITH SAMPLE DATA";
        SelectedAutopsySection = null;
        AutopsySessionLabel = SelectedSession is null
            ? "Choose a recorded session."
            : $"{SelectedSession.Track} · {SelectedSession.Car} · {SelectedSession.Date:g}";
        AutopsyBestLapDisplay = AutopsyTypicalLapDisplay = AutopsySigmaDisplay = AutopsyCleanLapDisplay = "—";
        AutopsySections.Clear();
        AutopsyPriorities.Clear();
        AutopsyStatus = SelectedSession is null ? "No recorded session." : "Analyzing verified telemetry...";
        AutopsyFuel = AutopsyTrend = AutopsyCoaching = AutopsyQuality = "—";
        // The autopsy runs in the background while the rest of this method fills the quick
        // statistics synchronously; its result arrives later through ApplyAutopsyReport.
        if (SelectedSession is not null) _ = BuildAutopsyAsync(SelectedSession, _autopsyGeneration);

        Laps.Clear();
        DriverDnaInsights.Clear();
        if (SelectedSession is null)
        {
            Consistency = AverageLap = Fuel = BestLap = LrWear = RrWear = RfWear = LfWear = "—";
            SetTireHealth(0, 0, 0, 0);
            TireTrend = "No recorded tire-wear snapshot is available yet.";
            SetEstimatedDegradation(null);
            Summary = "Complete a few laps in iRacing and Alvinia will build your analysis automatically.";
            return;
        }

        // Every recorded lap is listed, including pit or outlier laps, whereas the pace figures
        // below use only the filtered performance laps.
        foreach (var lap in SelectedSession.LapRecords.OrderBy(x => x.LapNumber))
            Laps.Add(new AnalyzeLapRow(lap, _settings.Current));

        foreach (var insight in _driverDna.GetSessionInsights(SelectedSession))
            DriverDnaInsights.Add(insight);

        var laps = GetPerformanceLaps(SelectedSession.LapRecords);
        // DefaultIfEmpty(0) keeps Min and Average from throwing on an empty list; the resulting 0
        // is then shown as a dash.
        var best = laps.Select(x => x.LapTime).DefaultIfEmpty(0).Min();
        var avg = laps.Select(x => x.LapTime).DefaultIfEmpty(0).Average();
        BestLap = best > 0 ? best.ToString("0.000") : "—";
        AverageLap = avg > 0 ? avg.ToString("0.000") : "—";
        Consistency = SelectedSession.Consistency > 0 ? $"{SelectedSession.Consistency:0.0}%" : "—";
        var useLiters = _settings.Current.FuelUnit == FuelUnit.Liters;
        // The stored average is multiplied by the gallon-to-litre factor when the user prefers
        // litres, so the stored value is treated as gallons; a zero average still shows a dash
        // regardless of unit.
        var fuel = useLiters ? SelectedSession.AverageFuelPerLap * 3.785411784 : SelectedSession.AverageFuelPerLap;
        Fuel = SelectedSession.AverageFuelPerLap > 0 ? $"{fuel:0.00} {(useLiters ? "L" : "gal")}/lap" : "—";

        // Only laps where at least one tire reports a positive wear percentage count as samples,
        // since zero is treated as "not reported" throughout.
        var wearLaps = SelectedSession.LapRecords
            .Where(x => x.LfTireWearPercent > 0 || x.RfTireWearPercent > 0 || x.LrTireWearPercent > 0 || x.RrTireWearPercent > 0)
            .OrderBy(x => x.LapNumber)
            .ToList();

        if (wearLaps.Count > 0)
        {
            var latestWear = wearLaps[^1];
            // Each tire reads from the latest sample only, so a tire that reported on earlier laps
            // but not on the last shows a dash.
            LfWear = latestWear.LfTireWearPercent > 0 ? $"{latestWear.LfTireWearPercent:0}%" : "—";
            RfWear = latestWear.RfTireWearPercent > 0 ? $"{latestWear.RfTireWearPercent:0}%" : "—";
            LrWear = latestWear.LrTireWearPercent > 0 ? $"{latestWear.LrTireWearPercent:0}%" : "—";
            RrWear = latestWear.RrTireWearPercent > 0 ? $"{latestWear.RrTireWearPercent:0}%" : "—";
            SetTireHealth(latestWear.LfTireWearPercent, latestWear.RfTireWearPercent, latestWear.LrTireWearPercent, latestWear.RrTireWearPercent);

            var first = wearLaps[0];
            // Clamped to 1 so a single sample, or two samples on the same lap number, can't divide
            // by zero.
            var elapsedLaps = Math.Max(1, latestWear.LapNumber - first.LapNumber);
            // Picks the lowest positive percentage among the four tires on the first and latest
            // samples; tires reporting zero are ignored and an all-zero sample yields 0.
            var firstWorst = new[] { first.LfTireWearPercent, first.RfTireWearPercent, first.LrTireWearPercent, first.RrTireWearPercent }
                .Where(x => x > 0)
                .DefaultIfEmpty(0)
                .Min();
            var latestWorst = new[] { latestWear.LfTireWearPercent, latestWear.RfTireWearPercent, latestWear.LrTireWearPercent, latestWear.RrTireWearPercent }
                .Where(x => x > 0)
                .DefaultIfEmpty(0)
                .Min();
            // Example: first sample on lap 10 with lowest tire at 95, latest on lap 20 with lowest
            // at 80, gives (95 − 80) / 10 = 1.5% per lap. If the latest value is higher, the rate
            // clamps to 0 and the checkpoint message is shown instead.
            var worstDegradationPerLap = firstWorst > 0 && latestWorst > 0 ? Math.Max(0, (firstWorst - latestWorst) / elapsedLaps) : 0;

            TireTrend = worstDegradationPerLap > 0
                ? $"Worst-tire degradation: {worstDegradationPerLap:0.00}% per lap across reported samples."
                : "Recorded-session tire snapshot captured. iRacing may update wear only at pit/garage checkpoints for this car.";
        }
        else
        {
            LfWear = RfWear = LrWear = RrWear = "—";
            SetTireHealth(0, 0, 0, 0);
            TireTrend = "No recorded tire-wear data was reported for this session. New sessions will capture it when the car exposes wear telemetry.";
        }

        // The estimate may be null, in which case SetEstimatedDegradation restores the "not enough
        // data" texts.
        var tireDegradationEstimate = TireDegradationAnalysisService.Analyze(SelectedSession);
        SetEstimatedDegradation(tireDegradationEstimate);

        // A spread needs at least two performance laps; with fewer, a prompt for more laps
        // replaces the summary.
        if (laps.Count >= 2)
        {
            var fastest = laps.MinBy(x => x.LapTime)!;
            var slowest = laps.MaxBy(x => x.LapTime)!;
            // Counts laps removed by GetPerformanceLaps (too short or above the outlier ceiling).
            // Example: 12 recorded laps with 10 kept reports "2 pit/reset/outlier laps were
            // excluded".
            var excluded = SelectedSession.LapRecords.Count - laps.Count;
            var dataNote = excluded <= 0 ? string.Empty : $" {excluded} pit/reset/outlier lap{(excluded == 1 ? " was" : "s were")} excluded from pace analysis.";
            Summary = $"Fastest representative lap: {fastest.LapNumber} at {fastest.LapTime:0.000}. Representative spread: {slowest.LapTime - fastest.LapTime:0.000}s.{dataNote}";
        }
        else
        {
            Summary = "Alvinia recorded this session. Add more representative completed laps to unlock meaningful consistency comparisons.";
        }
    }
    public void ToggleAutopsyDemo()
    {
        // Leaving the demo goes through LoadSelected, which clears the demo flag, restores the
        // label and restarts the real autopsy.
        if (AutopsyDemoActive) { LoadSelected(); return; }
        // Bumping the counter here makes any in-flight real autopsy discard its result instead of
        // replacing the demo report.
        _autopsyGeneration++;
        AutopsyDemoActive = true;
        AutopsyDemoButtonLabel = "RETURN TO REAL SESSION";
        AutopsySessionLabel = "Demo Oval · Demo Stock Car · synthetic demonstration, NOT a recorded session";
        var report = RaceAutopsyService.CreateSyntheticUiDemo();
        ApplyAutopsyReport(report);
    }

    private void ApplyAutopsyReport(RaceAutopsyReport report)
    {
        // Clearing first keeps sections from a previous report from mixing with the new one when
        // reports are applied back to back.
        AutopsySections.Clear(); AutopsyPriorities.Clear(); SelectedAutopsySection = null;
        AutopsyStatus = $"{report.Status} · {report.CleanLaps}/{report.TotalLaps} clean laps · best {(report.BestLap > 0 ? report.BestLap.ToString("0.000") + "s" : "—")}";
        AutopsyQuality = report.DataQuality;
        AutopsyFuel = report.FuelInsight;
        AutopsyTrend = report.StintInsight;
        AutopsyCoaching = report.CoachingStatus;
        AutopsyCleanLapDisplay = $"{report.CleanLaps}";
        AutopsyBestLapDisplay = report.BestLap > 0 ? $"{report.BestLap:0.000}s" : "—";
        AutopsyTypicalLapDisplay = report.TypicalLap > 0 ? $"{report.TypicalLap:0.000}s" : "—";
        // A standard deviation is shown only with at least two clean laps; with one, a dash is
        // shown even if the report carries a value.
        AutopsySigmaDisplay = report.CleanLaps >= 2 ? $"{report.ConsistencyStdDev:0.000}s" : "—";
        foreach (var item in report.Priorities) AutopsyPriorities.Add(item);
        foreach (var item in report.Sections) AutopsySections.Add(item);
        // Selects the first priority item, falling back to the first section, so the detail pane
        // opens on the most relevant item when priorities exist.
        SelectedAutopsySection = report.Priorities.FirstOrDefault() ?? report.Sections.FirstOrDefault();
    }
    /// <summary>
    /// Runs the analysis on the thread pool; any exception is written to diagnostics and turns into
    /// a status message only if this run is still current, leaving the lap data already shown
    /// untouched.
    /// </summary>
    private async Task BuildAutopsyAsync(SessionRecord session, int generation)
    {
        RaceAutopsyReport report;
        try
        {
            report = await Task.Run(() => RaceAutopsyService.Analyze(session, 10));
            // The session Id is checked as well as the generation, so the result is discarded if
            // the selection has changed even when the counter was not bumped.
            OnUi(() => { if (generation != _autopsyGeneration || SelectedSession?.Id != session.Id) return; ApplyAutopsyReport(report); });
        }
        catch (Exception ex) { App.WriteDiagnostic("Race Autopsy failed: " + ex.GetType().Name + ": " + ex.Message); OnUi(() => { if (generation == _autopsyGeneration) AutopsyStatus = "Autopsy unavailable. See diagnostics; recorded laps are preserved."; }); }
    }
    private void SetEstimatedDegradation(TireDegradationEstimate? estimate)
    {
        // Null means no estimate at all; a non-null estimate with Available false still shows its
        // level, confidence and note but dashes for the numeric fields.
        if (estimate is null)
        {
            EstimatedDegradation = "Not enough clean data";
            EstimatedPaceFalloff = EstimatedFalloffOnset = EstimatedEndRunLoss = EstimatedConfidence = EstimatedTelemetrySupport = "—";
            EstimatedDegradationNote = "Complete at least 8 representative laps in a no-stop run to unlock an estimated degradation trend.";
            return;
        }

        EstimatedDegradation = estimate.Level;
        EstimatedPaceFalloff = estimate.Available ? $"+{estimate.PaceFalloffSecondsPerLap:0.000} sec/lap" : "—";
        // Three outcomes: an available estimate with an onset lap above zero shows "Lap N", an
        // available one without onset shows "No clear onset", and an unavailable one shows a dash.
        EstimatedFalloffOnset = estimate.Available && estimate.FalloffOnsetLap > 0 ? $"Lap {estimate.FalloffOnsetLap}" : estimate.Available ? "No clear onset" : "—";
        EstimatedEndRunLoss = estimate.Available ? $"+{estimate.EndRunPaceLossSeconds:0.000} sec" : "—";
        EstimatedConfidence = estimate.Confidence;
        EstimatedTelemetrySupport = estimate.TelemetrySupport;
        EstimatedDegradationNote = estimate.Note;
    }

    /// <summary>
    /// Filters out laps that cannot reflect pace. Example: times 3, 90, 91, 92, 200 drop the 3
    /// (under 5 s), leaving 90, 91, 92, 200; the median is (91 + 92) / 2 = 91.5, the ceiling
    /// max(146.4, 111.5) = 146.4, so 200 is removed and 90, 91, 92 remain.
    /// </summary>
    private static List<LapRecord> GetPerformanceLaps(IEnumerable<LapRecord> source)
    {
        // Sorted by lap time, not lap number, because the median below is read by position;
        // callers must not rely on lap order in the result.
        var completed = source.Where(x => x.LapTime >= 5.0).OrderBy(x => x.LapTime).ToList();
        // With fewer than three laps a median can't separate outliers, so all completed laps are
        // kept.
        if (completed.Count < 3)
            return completed;

        var midpoint = completed.Count / 2;
        var median = completed.Count % 2 == 0
            ? (completed[midpoint - 1].LapTime + completed[midpoint].LapTime) / 2.0
            : completed[midpoint].LapTime;
        // The ceiling takes the larger of a 60% margin and a fixed 20-second margin, so short laps
        // still get a usable band: a 30 s median gives max(48, 50) = 50.
        var ceiling = Math.Max(median * 1.6, median + 20.0);

        return completed.Where(x => x.LapTime <= ceiling).ToList();
    }

    private void SetTireHealth(double lf, double rf, double lr, double rr)
    {
        // Wear values are clamped to 0–100 for the gauges, while the raw value is passed to
        // TireHealthBrush, which does its own validity check and clamping.
        LfWearValue = Math.Clamp(lf, 0, 100);
        RfWearValue = Math.Clamp(rf, 0, 100);
        LrWearValue = Math.Clamp(lr, 0, 100);
        RrWearValue = Math.Clamp(rr, 0, 100);
        LfWearBrush = TireHealthBrush(lf);
        RfWearBrush = TireHealthBrush(rf);
        LrWearBrush = TireHealthBrush(lr);
        RrWearBrush = TireHealthBrush(rr);
    }

    private static System.Windows.Media.Brush TireHealthBrush(double health)
    {
        // Zero, negative, NaN and infinite values all get the placeholder brush, matching the "not
        // reported" meaning of zero elsewhere in this class.
        if (!double.IsFinite(health) || health <= 0)
            return FrozenBrush(System.Windows.Media.Color.FromRgb(82, 87, 93));

        var clamped = Math.Clamp(health, 0, 100);
        // Three bands blended linearly: 0–45, 45–72 and 72–100, each band ending on the colour the
        // next one starts with so the gradient has no jumps. Example: health 60 falls in the
        // middle band with t = (60 − 45) / 27 ≈ 0.56.
        if (clamped <= 45)
        {
            var color = Lerp(System.Windows.Media.Color.FromRgb(224, 82, 77), System.Windows.Media.Color.FromRgb(245, 125, 35), clamped / 45.0);
            return FrozenBrush(color);
        }

        if (clamped <= 72)
        {
            var color = Lerp(System.Windows.Media.Color.FromRgb(245, 125, 35), System.Windows.Media.Color.FromRgb(227, 186, 53), (clamped - 45.0) / 27.0);
            return FrozenBrush(color);
        }

        var greenColor = Lerp(System.Windows.Media.Color.FromRgb(227, 186, 53), System.Windows.Media.Color.FromRgb(49, 197, 107), (clamped - 72.0) / 28.0);
        return FrozenBrush(greenColor);
    }

    private static System.Windows.Media.Color Lerp(System.Windows.Media.Color a, System.Windows.Media.Color b, double t)
    {
        // Each channel moves from x toward y by t, with t clamped to 0–1 so out-of-range input
        // can't overflow the byte. Example: x = 0, y = 100, t = 0.25 gives 25.
        byte Blend(byte x, byte y) => (byte)Math.Round(x + ((y - x) * Math.Clamp(t, 0, 1)));
        return System.Windows.Media.Color.FromRgb(Blend(a.R, b.R), Blend(a.G, b.G), Blend(a.B, b.B));
    }

    private static System.Windows.Media.Brush FrozenBrush(System.Windows.Media.Color color)
    {
        var brush = new System.Windows.Media.SolidColorBrush(color);
        // Freezing makes the brush immutable, so WPF can share it across threads and skips change
        // tracking for these one-off colours.
        brush.Freeze();
        return brush;
    }
    private static void OnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Runs inline when there is no application dispatcher or the caller is already on the UI
        // thread; otherwise it queues the action with BeginInvoke and returns without waiting, so
        // background callers never block on the UI.
        if (dispatcher is null || dispatcher.CheckAccess()) action(); else _ = dispatcher.BeginInvoke(action);
    }
}
