/*
 * Projects live telemetry from an ITelemetryProvider into bindable text, numbers and collections
 * for a race overlay. The provider's event handlers only store the newest HUD frame or snapshot
 * and bump a sequence counter. Two dispatcher timers, one every 16 ms at render priority and one
 * every 33 ms at background priority, apply the newest unapplied sample on the UI thread, so
 * samples that arrive between ticks are dropped. HUD frames drive speed, RPM, pedals, steering and
 * the radar sides, and refine the gaps of the relative cars already shown. Snapshots drive
 * everything else, and rebuild the relative, standings and radar-blip lists at most every 100 ms.
 * A Waiting or Error status drops the stored snapshot and resets the damage and pit members, and
 * Dispose stops both timers and unsubscribes from the provider.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using SelreFen.Models;
using SelreFen.Services;

namespace SelreFen.ViewModels;

/// <summary>
/// DispatcherTimer attaches to the dispatcher of the thread that creates it, so build this object
/// on the UI thread for the ticks and property changes to run there.
/// </summary>
public sealed class OverlayLiveViewModel : ViewModelBase, IDisposable
{
    private readonly ITelemetryProvider _telemetry;
    private readonly TrackMapService _trackMaps;
    private readonly AppSettingsService _settings;
    private readonly DispatcherTimer _liveTimer;
    private readonly DispatcherTimer _hudTimer;
    /// <summary>
    /// The handlers are kept in fields so that Dispose can remove the same delegate instances;
    /// writing a fresh lambda in Dispose would not unsubscribe anything.
    /// </summary>
    private readonly EventHandler<TelemetrySnapshot> _snapshotHandler;
    private readonly EventHandler<HudTelemetryFrame> _hudFrameHandler;
    private readonly EventHandler<TelemetryStatusEventArgs> _telemetryStatusHandler;
    /// <summary>
    /// Session seconds left as of the last snapshot that carried a time limit. Zero turns the local
    /// countdown off.
    /// </summary>
    private double _remainingAnchorSeconds;
    // True when the active race ends on laps; the remaining-time
    // box then shows the lap counter and never starts a countdown.
    private bool _remainingUsesLaps;
    /// <summary>
    /// Wall-clock moment the anchor seconds were taken. MinValue means there is no anchor.
    /// </summary>
    private DateTime _remainingAnchorUtc = DateTime.MinValue;
    /// <summary>
    /// Placeholder texts stay on screen until the first snapshot is applied. "—" marks a value the
    /// provider has not supplied.
    /// </summary>
    private string _track = "WAITING FOR iRACING";
    private string _car = "—";
    private string _lap = "—";
    private string _position = "—";
    private string _current = "—";
    private string _best = "—";
    private string _delta = "—";
    private string _speed = "0";
    private string _speedUnitLabel = "MPH";
    private string _gear = "N";
    private string _rpm = "0";
    private string _fuel = "—";
    private string _fuelLaps = "LEARNING";
    private string _temp = "—";
    private string _air = "—";
    private string _wind = "—";
    private string _humidity = "—";
    private string _incidents = "0";
    private string _flag = "GREEN";
    private string _raceControl = "WAITING";
    private string _remaining = "—";
    private string _steeringText = "0°";
    private string _sessionType = "SESSION";
    private string _sof = "—";
    private string _split = "—";
    private double _throttle;
    private double _brake;
    private double _clutch;
    private double _steering;
    /// <summary>
    /// Kept until a sample reports a steering maximum above 1 degree.
    /// </summary>
    private double _steeringRangeDegrees = 45;
    private double _rpmValue;
    private double _speedValue;
    private double _pitSpeedLimitMph;
    private double _pitServiceFuelGallons;
    private double _towTimeRemaining;
    private double _pitRepairTimeRemaining;
    private double _pitOptionalRepairTimeRemaining;
    /// <summary>
    /// Shift-light defaults, replaced one by one as snapshots supply positive thresholds.
    /// </summary>
    private double _shiftRpm = 7000;
    private double _firstRpm = 4800;
    private double _lastRpm = 7200;
    private double _blinkRpm = 7400;
    // Id of the car the driver is currently in.
    public int CarId { get; private set; }

    /// <summary>
    /// A null CarPath in the snapshot is stored as an empty string.
    /// </summary>
    public string CarPath { get; private set; } = string.Empty;
    // Overlay drilldown page: Relative, Standings, Fuel, Tires,
    // Adjustments, or Pit Strategy.
    private string _blackBoxPage = "Relative";
    public string BlackBoxPage
    {
        get => _blackBoxPage;
        private set => Set(ref _blackBoxPage, value);
    }

    /// <summary>
    /// The name must match one of the six pages exactly, since the comparison is ordinal and
    /// case-sensitive. Any other value, for example "fuel" or null, falls back to "Relative".
    /// </summary>
    public void SelectBlackBoxPage(string page)
    {
        string[] allowed = ["Relative", "Standings", "Fuel", "Tires", "Adjustments", "Pit Strategy"];
        BlackBoxPage = allowed.Contains(page, StringComparer.Ordinal) ? page : "Relative";
    }
    // In-car garage knobs (ARB, ride, brake bias, wedge, wing, TC/ABS,
    // etc.) as delivered with the current snapshot.
    private IReadOnlyList<InCarAdjustmentValue> _inCarAdjustments = Array.Empty<InCarAdjustmentValue>();
    /// <summary>
    /// RelativeCars and Standings are cleared and refilled from a snapshot at most every 100 ms.
    /// Between rebuilds, ApplyHudFrame updates the lap position and gap of the items in
    /// RelativeCars in place.
    /// </summary>
    public ObservableCollection<RelativeCarSnapshot> RelativeCars { get; } = new();
    public ObservableCollection<RelativeCarSnapshot> Standings { get; } = new();
    public ObservableCollection<RelativeCarSnapshot> ProximityCars { get; } = new();
    // Reusable radar blip collection. Populated on the throttled collection
    // cadence so a busy grid can never repaint the radar faster than the rest
    // of the overlay.
    public ObservableCollection<RadarBlipSnapshot> RadarBlips { get; } = new();

    public string Track { get => _track; private set => Set(ref _track, value); }
    public string Car { get => _car; private set => Set(ref _car, value); }
    public string Lap { get => _lap; private set => Set(ref _lap, value); }
    public string Position { get => _position; private set => Set(ref _position, value); }
    public string Current { get => _current; private set => Set(ref _current, value); }
    public string Best { get => _best; private set => Set(ref _best, value); }
    public string Delta { get => _delta; private set => Set(ref _delta, value); }
    public string Speed { get => _speed; private set => Set(ref _speed, value); }
    public string SpeedUnitLabel { get => _speedUnitLabel; private set => Set(ref _speedUnitLabel, value); }
    /// <summary>
    /// Both read the current settings on every get instead of caching the unit.
    /// </summary>
    public string FuelUnitLabel => _settings.Current.FuelUnit == FuelUnit.Liters ? "L" : "gal";
    public bool UsesMetricFuel => _settings.Current.FuelUnit == FuelUnit.Liters;
    public string Gear { get => _gear; private set => Set(ref _gear, value); }
    public string Rpm { get => _rpm; private set => Set(ref _rpm, value); }
    public string Fuel { get => _fuel; private set => Set(ref _fuel, value); }
    public string FuelLaps { get => _fuelLaps; private set => Set(ref _fuelLaps, value); }
    public string Temp { get => _temp; private set => Set(ref _temp, value); }
    public string Air { get => _air; private set => Set(ref _air, value); }
    public string Wind { get => _wind; private set => Set(ref _wind, value); }
    public string Humidity { get => _humidity; private set => Set(ref _humidity, value); }
    public string Incidents { get => _incidents; private set => Set(ref _incidents, value); }
    public string Flag { get => _flag; private set => Set(ref _flag, value); }
    public string RaceControl { get => _raceControl; private set => Set(ref _raceControl, value); }
    public string Remaining { get => _remaining; private set => Set(ref _remaining, value); }
    public string SteeringText { get => _steeringText; private set => Set(ref _steeringText, value); }
    public string SessionType { get => _sessionType; private set => Set(ref _sessionType, value); }
    public string StrengthOfField { get => _sof; private set => Set(ref _sof, value); }
    public string Split { get => _split; private set => Set(ref _split, value); }
    public IReadOnlyList<InCarAdjustmentValue> InCarAdjustments { get => _inCarAdjustments; private set => Set(ref _inCarAdjustments, value); }
    public double Throttle { get => _throttle; private set => Set(ref _throttle, value); }
    public double Brake { get => _brake; private set => Set(ref _brake, value); }
    public double Clutch { get => _clutch; private set => Set(ref _clutch, value); }
    public double Steering { get => _steering; private set => Set(ref _steering, value); }
    public double SteeringRangeDegrees { get => _steeringRangeDegrees; private set => Set(ref _steeringRangeDegrees, value); }
    public double RpmValue { get => _rpmValue; private set => Set(ref _rpmValue, value); }
    public double SpeedValue { get => _speedValue; private set => Set(ref _speedValue, value); }
    public bool OnPitRoad { get => _onPitRoad; private set => Set(ref _onPitRoad, value); }
    public bool PitLimiterActive { get => _pitLimiterActive; private set => Set(ref _pitLimiterActive, value); }
    public double PitSpeedLimitMph { get => _pitSpeedLimitMph; private set => Set(ref _pitSpeedLimitMph, value); }
    // The pit speed limit converted to the user's display speed unit.
    public double PitSpeedLimitValue
        => _settings.Current.SpeedUnit == SpeedUnit.Kph
            ? _pitSpeedLimitMph * 1.609344
            : _pitSpeedLimitMph;
    public int PitServiceFlags { get => _pitServiceFlags; private set => Set(ref _pitServiceFlags, value); }
    public double PitServiceFuelGallons { get => _pitServiceFuelGallons; private set => Set(ref _pitServiceFuelGallons, value); }
    // Pit service fuel in the user's display fuel unit (raw gallons upstream).
    public double PitServiceFuelValue
        => UsesMetricFuel
            ? PitServiceFuelGallons * 3.785411784
            : PitServiceFuelGallons;
    public double TowTimeRemaining { get => _towTimeRemaining; private set => Set(ref _towTimeRemaining, value); }
    public double PitRepairTimeRemaining { get => _pitRepairTimeRemaining; private set => Set(ref _pitRepairTimeRemaining, value); }
    public double PitOptionalRepairTimeRemaining { get => _pitOptionalRepairTimeRemaining; private set => Set(ref _pitOptionalRepairTimeRemaining, value); }
    // Telemetry source truth. Only the empty state after a provider disconnect
    // carries zeroed members, so this flag tracks whether provider telemetry is
    // alive; the UI renders a disconnected provider as PROVIDER MISSING, not as
    // a healthy zero.
    private bool _damageTelemetryConnected = false;
    public bool DamageTelemetryConnected { get => _damageTelemetryConnected; private set => Set(ref _damageTelemetryConnected, value); }
    private bool _hasRepairTimerTelemetry = false;
    public bool HasRepairTimerTelemetry { get => _hasRepairTimerTelemetry; private set => Set(ref _hasRepairTimerTelemetry, value); }
    private bool _hasFastRepairTelemetry = false;
    public bool HasFastRepairTelemetry { get => _hasFastRepairTelemetry; private set => Set(ref _hasFastRepairTelemetry, value); }
    private bool _hasEngineWarningTelemetry = false;
    public bool HasEngineWarningTelemetry { get => _hasEngineWarningTelemetry; private set => Set(ref _hasEngineWarningTelemetry, value); }
    private int _engineWarningFlags = 0;
    public int EngineWarningFlags { get => _engineWarningFlags; private set => Set(ref _engineWarningFlags, value); }
    private bool _hasTowTimeTelemetry = false;
    public bool HasTowTimeTelemetry { get => _hasTowTimeTelemetry; private set => Set(ref _hasTowTimeTelemetry, value); }
    private bool _hasRepairFlag;
    public bool HasRepairFlag { get => _hasRepairFlag; private set => Set(ref _hasRepairFlag, value); }
    public int FastRepairsAvailable { get => _fastRepairsAvailable; private set => Set(ref _fastRepairsAvailable, value); }
    public int FastRepairsUsed { get => _fastRepairsUsed; private set => Set(ref _fastRepairsUsed, value); }

    /// <summary>
    /// Only the first running timer is shown, in the order tow, required repair, optional repair.
    /// The 0.05 s threshold treats leftover near-zero values as finished. Example: tow 0 and
    /// required 95.2 gives "REQUIRED 1:36".
    /// </summary>
    public string PitServiceCountdown
    {
        get
        {
            if (TowTimeRemaining > 0.05) return $"TOW {FormatCountdown(TowTimeRemaining)}";
            if (PitRepairTimeRemaining > 0.05) return $"REQUIRED {FormatCountdown(PitRepairTimeRemaining)}";
            if (PitOptionalRepairTimeRemaining > 0.05) return $"OPTIONAL {FormatCountdown(PitOptionalRepairTimeRemaining)}";
            return "—";
        }
    }
    public int RadioTransmitCarIdx { get => _radioTransmitCarIdx; private set => Set(ref _radioTransmitCarIdx, value); }
    public double LfTireHealth { get => _lfTireHealth; private set => Set(ref _lfTireHealth, value); }
    public double RfTireHealth { get => _rfTireHealth; private set => Set(ref _rfTireHealth, value); }
    public double LrTireHealth { get => _lrTireHealth; private set => Set(ref _lrTireHealth, value); }
    public double RrTireHealth { get => _rrTireHealth; private set => Set(ref _rrTireHealth, value); }
    public int CarLeftRight { get => _carLeftRight; private set => Set(ref _carLeftRight, value); }
    public bool RadarLeftActive { get => _radarLeftActive; private set => Set(ref _radarLeftActive, value); }
    public bool RadarRightActive { get => _radarRightActive; private set => Set(ref _radarRightActive, value); }
    public bool RadarLeftTwoCars { get => _radarLeftTwoCars; private set => Set(ref _radarLeftTwoCars, value); }
    public bool RadarRightTwoCars { get => _radarRightTwoCars; private set => Set(ref _radarRightTwoCars, value); }
    public bool RadarDataAvailable { get => _radarDataAvailable; private set => Set(ref _radarDataAvailable, value); }
    public bool RadarGeometryReady { get => _radarGeometryReady; private set => Set(ref _radarGeometryReady, value); }
    public double ShiftRpmValue { get => _shiftRpm; private set => Set(ref _shiftRpm, value); }
    public double FirstShiftRpm { get => _firstRpm; private set => Set(ref _firstRpm, value); }
    public double LastShiftRpm { get => _lastRpm; private set => Set(ref _lastRpm, value); }
    public double BlinkRpm { get => _blinkRpm; private set => Set(ref _blinkRpm, value); }

    // Pulse raised whenever a HUD frame or a snapshot is applied, so the dash
    // scopes repaint only then.
    private long _dashFrameSequence;
    public long DashFrameSequence { get => _dashFrameSequence; private set => Set(ref _dashFrameSequence, value); }

    // Latest received samples: the provider receive thread only stamps these
    // Interlocked references; every projection runs on the dispatcher timers.
    private TelemetrySnapshot? _latestSnapshot;
    /// <summary>
    /// The pair of latest and applied counters drives each lane. The provider bumps a latest count
    /// for each sample it receives. The tick records the count it last projected. When the two
    /// counts are equal, there is nothing new to apply.
    /// </summary>
    private HudTelemetryFrame? _latestHudFrame;
    private long _latestSequence;
    private long _latestHudSequence;
    private long _appliedHudSequence;
    private long _appliedSequence;
    // Four trace histories, one per pedal/steering lane, each capped at
    // DashHistoryCapacity samples.
    private const int DashHistoryCapacity = 120;
    /// <summary>
    /// GetDashHistory copies the queues under this same lock, so a reader never sees a queue while
    /// a sample is being added or trimmed.
    /// </summary>
    private readonly object _dashHistoryGate = new();
    private readonly Queue<double> _dashThrottleHistory = new();
    private readonly Queue<double> _dashBrakeHistory = new();
    private readonly Queue<double> _dashClutchHistory = new();
    private readonly Queue<double> _dashSteeringHistory = new();
    private bool _onPitRoad;
    private bool _pitLimiterActive;
    private bool _radarLeftActive;
    private bool _radarRightActive;
    private bool _radarLeftTwoCars;
    private bool _radarRightTwoCars;
    private bool _radarDataAvailable;
    private bool _radarGeometryReady;
    private int _carLeftRight;
    private int _pitServiceFlags;
    /// <summary>
    /// -1 is the value for no transmitting car until a sample arrives.
    /// </summary>
    private int _radioTransmitCarIdx = -1;
    private double _lfTireHealth;
    private double _rfTireHealth;
    private double _lrTireHealth;
    private double _rrTireHealth;
    /// <summary>
    /// -1 marks the fast-repair counts as not reported, as opposed to a real count of zero.
    /// </summary>
    private int _fastRepairsAvailable = -1;
    private int _fastRepairsUsed = -1;
    /// <summary>
    /// Starting at MinValue makes the first applied snapshot rebuild the lists immediately.
    /// </summary>
    private DateTime _lastCollectionApply = DateTime.MinValue;

    /// <summary>
    /// Both lanes start with latest and applied counts at 0, so the timers tick without doing any
    /// work until the provider delivers its first sample.
    /// </summary>
    public OverlayLiveViewModel(ITelemetryProvider telemetry, TrackMapService trackMaps, AppSettingsService settings)
    {
        _telemetry = telemetry;
        _trackMaps = trackMaps;
        _settings = settings;
        _snapshotHandler = (_, snapshot) =>
        {
            // Exchange only replaces the stored reference, so any earlier sample that has not been
            // applied yet is discarded.
            Interlocked.Exchange(ref _latestSnapshot, snapshot);
            // The count is bumped after the store. A tick that sees the new count therefore reads
            // this sample or a newer one.
            Interlocked.Increment(ref _latestSequence);
        };
        _telemetry.SnapshotReceived += _snapshotHandler;
        _hudFrameHandler = (_, frame) =>
        {
            Interlocked.Exchange(ref _latestHudFrame, frame);
            Interlocked.Increment(ref _latestHudSequence);
        };
        _telemetry.HudFrameReceived += _hudFrameHandler;
        _telemetryStatusHandler = (_, status) =>
        {
            // A provider disconnect or internal error clears the last in-memory
            // snapshot so the overlay stops presenting it as current truth. Runs
            // on the provider's receive thread, so the clear marshals onto the
            // UI dispatcher.
            if (status.State is TelemetryConnectionState.Waiting
                     or TelemetryConnectionState.Error)
            {
                // The reference is dropped before the dispatcher check. Even with no dispatcher,
                // the live tick then stops reapplying the old snapshot.
                Interlocked.Exchange(ref _latestSnapshot, null);
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher is null) return;
                // On the UI thread the members are reset at once. From any other thread,
                // BeginInvoke queues the reset without blocking the provider thread.
                if (dispatcher.CheckAccess()) ClearTelemetryMemory(); else dispatcher.BeginInvoke(() => ClearTelemetryMemory());
            }
        };
        _telemetry.StatusChanged += _telemetryStatusHandler;

        // HUD lane: the in-car block applied on a 16 ms cadence at render priority.
        _hudTimer = new DispatcherTimer(DispatcherPriority.Render){Interval=TimeSpan.FromMilliseconds(16)};
        _hudTimer.Tick+=DispatcherHudTimer_Tick;
        _hudTimer.Start();

        // Snapshot lane: relative cars, standings, radar, lap/delta/pit, tires,
        // fuel, in-car adjustments and session chrome.
        _liveTimer=new DispatcherTimer(DispatcherPriority.Background){Interval=TimeSpan.FromMilliseconds(33)};
        _liveTimer.Tick+=DispatcherLiveTimer_Tick;
        _liveTimer.Start();
    }

    /// <summary>
    /// When the frame reference is null, the applied count is left unchanged, so the next tick
    /// checks again.
    /// </summary>
    private void DispatcherHudTimer_Tick(object? sender, EventArgs e)
    {
        var sequence = Interlocked.Read(ref _latestHudSequence);
        if (sequence == _appliedHudSequence) return;
        var hudFrame = Volatile.Read(ref _latestHudFrame);
        if (hudFrame is null) return;
        _appliedHudSequence = sequence;
        ApplyHudFrame(hudFrame);
    }

    /// <summary>
    /// Applies the fast-changing in-car values from a HUD frame. It uses the same unit, clamping
    /// and radar rules as Apply, so both lanes publish consistent values.
    /// </summary>
    private void ApplyHudFrame(HudTelemetryFrame hud)
    {
        // SpeedMph is already mph; kph is derived for display only.
        var kph = _settings.Current.SpeedUnit == SpeedUnit.Kph;
        var displaySpeed = kph ? hud.SpeedMph * 1.609344 : hud.SpeedMph;
        SpeedValue = displaySpeed;
        Speed = displaySpeed.ToString("0");
        SpeedUnitLabel = kph ? "KM/H" : "MPH";
        RpmValue = hud.Rpm;
        Rpm = hud.Rpm.ToString("N0");
        // Gear -1 shows "R", 0 shows "N", and any other value shows as its number.
        Gear = hud.Gear == -1 ? "R" : (hud.Gear == 0 ? "N" : hud.Gear.ToString());
        // NaN and infinite pedal values become 0, and the result is clamped to 0–100.
        Throttle = Math.Clamp(double.IsFinite(hud.Throttle) ? hud.Throttle : 0, 0, 100);
        Brake = Math.Clamp(double.IsFinite(hud.Brake) ? hud.Brake : 0, 0, 100);
        Clutch = Math.Clamp(double.IsFinite(hud.Clutch) ? hud.Clutch : 0, 0, 100);
        Steering = double.IsFinite(hud.Steering) ? hud.Steering : 0;
        // Values of 1 or below leave the previous range in place. Example: 1200 is clamped to
        // 1080, and 0 keeps the current value.
        if (hud.SteeringMaxDegrees > 1) SteeringRangeDegrees = Math.Clamp(hud.SteeringMaxDegrees, 30, 1080);
        // Example: 12.4 shows "+12°", -3.6 shows "-4°", and 0 shows "0°".
        SteeringText = $"{Steering:+0;-0;0}°";
        OnPitRoad = hud.OnPitRoad;
        RadioTransmitCarIdx = hud.RadioTransmitCarIdx;
        // The radar must never claim "clear" when the car is off track or in the
        // pits; a missing/out-of-range value falls back to 0 (clear) rather than
        // publishing a misleading threat side.
        RadarDataAvailable = hud.IsOnTrack && !hud.OnPitRoad;
        var leftRight = RadarDataAvailable && hud.HasCarLeftRight
            && hud.CarLeftRight is >= 0 and <= 6
            ? hud.CarLeftRight : 0;
        CarLeftRight = leftRight;
        // This maps CarLeftRight to sides exactly as the code does: 2, 4 and 5 light the left
        // side; 3, 4 and 6 light the right side; 5 and 6 also mark two cars on that side.
        RadarLeftActive = leftRight is 2 or 4 or 5;
        RadarRightActive = leftRight is 3 or 4 or 6;
        RadarLeftTwoCars = leftRight == 5;
        RadarRightTwoCars = leftRight == 6;
        // Refresh each relative car's lap position from the in-car block and
        // estimate its gap from the lap distance and the current speed.
        if (hud.HasLapDistPct && hud.CarLapDistPct.Length > 0 && hud.TrackLengthMeters > 100)
        {
            // 0.44704 converts mph to m/s. The 8 m/s floor keeps gaps finite when the player is
            // nearly stopped. Example: 100 mph gives 44.7 m/s, and 5 mph still uses 8 m/s.
            var playerMetersPerSecond=Math.Max(8,hud.SpeedMph*0.44704);
            foreach (var relative in RelativeCars)
            {
                // Indices outside the frame's lap-distance array are skipped, so that car keeps
                // its last lap position and gap.
                if (relative.CarIdx>=0&&relative.CarIdx<hud.CarLapDistPct.Length)
                {
                    var lapDistPct=hud.CarLapDistPct[relative.CarIdx];
                    if (double.IsFinite(lapDistPct)&&lapDistPct is >=0 and <=1)
                    {
                        relative.LapDistPct=lapDistPct;
                        if (!relative.IsPlayer)
                        {
                            // The gap is the lap fraction between the cars times the track length,
                            // divided by the player's speed. Example: a delta of 0.01 on a 4000 m
                            // track is 40 m, and at 44.7 m/s that gives a gap of about 0.89 s.
                            var lapDelta=SignedLapDelta(hud.LapDistPct,lapDistPct);relative.GapSeconds=lapDelta*
                            hud.TrackLengthMeters/playerMetersPerSecond;
                        }
                        else
                        {
                            relative.GapSeconds=0;
                        }
                    }
                }
            }
            // The items were changed in place rather than replaced, so a change notification is
            // raised for the collection property itself.
            Raise(nameof(RelativeCars));
        }

        lock (_dashHistoryGate)
        {
            EnqueueTrace(_dashThrottleHistory, Throttle);
            EnqueueTrace(_dashBrakeHistory, Brake);
            EnqueueTrace(_dashClutchHistory, Clutch);
            EnqueueTrace(_dashSteeringHistory, Steering);
        }
        // Changing the sequence raises the dash pulse after the traces have been appended.
        DashFrameSequence = _appliedHudSequence;
    }

    /// <summary>
    /// When the stored snapshot is null, the applied count stays unchanged. A snapshot that arrives
    /// later is still treated as new.
    /// </summary>
    private void DispatcherLiveTimer_Tick(object? sender, EventArgs e)
    {
        var sequence=Interlocked.Read(ref _latestSequence);
        if(sequence!=_appliedSequence)
        {
            var snapshot = Volatile.Read(ref _latestSnapshot);
            if (snapshot is not null)
            {
                _appliedSequence=sequence;
                Apply(snapshot); DashFrameSequence = sequence;
            }
        }
        // This runs on every tick, even without a new snapshot, so the time-remaining box keeps
        // counting down between snapshots.
        UpdateRemainingCountdown();
    }

    // Wall-clock countdown for a time-based remaining box. The snapshot's
    // SessionTimeRemaining only updates when a snapshot arrives, so the
    // countdown is smoothed here: anchor on the last snapshot, then subtract
    // the elapsed wall clock locally until the next snapshot re-anchors it.
    // Never counts past zero; lap-based endings keep the lap counter untouched.
    private void UpdateRemainingCountdown()
    {
        if (_remainingUsesLaps || _remainingAnchorSeconds <= 0 || _remainingAnchorUtc == DateTime.MinValue) return;
        // Example: an anchor of 125 s taken 2.3 s ago leaves 122.7 s, which shows as "2:03". The
        // result never goes below 0.
        var secondsLeft = Math.Max(0, _remainingAnchorSeconds - (DateTime.UtcNow - _remainingAnchorUtc).TotalSeconds);
        Remaining = FormatCountdown(secondsLeft);
    }

    /// <summary>
    /// Seconds are rounded up, so a timer shows 0:01 until it truly reaches zero. Examples: 59.2
    /// shows "1:00", 3600.4 shows "1:00:01", and zero, negative or NaN shows "—".
    /// </summary>
    private static string FormatCountdown(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds <= 0) return "—";
        var time = TimeSpan.FromSeconds(Math.Ceiling(seconds));
        return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"m\:ss");
    }

    /// <summary>
    /// Call this when the overlay closes. Until then, the timers and the provider's events keep
    /// this object reachable and active.
    /// </summary>
    public void Dispose()
    {
        _hudTimer.Stop();_hudTimer.Tick-=DispatcherHudTimer_Tick;
        _liveTimer.Stop();_liveTimer.Tick-=DispatcherLiveTimer_Tick;
        _telemetry.HudFrameReceived -= _hudFrameHandler;
        _telemetry.SnapshotReceived -= _snapshotHandler;
        _telemetry.StatusChanged -= _telemetryStatusHandler;
    }

    /// <summary>
    /// Projects a full snapshot onto every bound member. Each value is formatted for display, and
    /// units follow the current settings read at the time of the call.
    /// </summary>
    private void Apply(TelemetrySnapshot s)
    {
        Track = s.TrackName;
        Car = s.CarName;
        CarId = s.CarId;
        CarPath = s.CarPath ?? string.Empty;
        // Examples: lap 0 of 20 shows "0/20", lap 5 with no total shows "5", lap 5 of 20 shows
        // "5/20", and lap 0 with no total shows "—".
        Lap = s.Lap <= 0 ? s.SessionTotalLaps<=0?"—":$"0/{s.SessionTotalLaps}" :s.SessionTotalLaps<=0?s.Lap.ToString():$"{s.Lap}/{s.SessionTotalLaps}";
        Position = s.Position <= 0 ? "—" : $"P{s.Position}";
        SessionType = string.IsNullOrWhiteSpace(s.SessionType)?"SESSION":s.SessionType.ToUpperInvariant();
        StrengthOfField = s.StrengthOfField<=0?"—":s.StrengthOfField.ToString("N0");
        // Examples: split 2 with no count shows "2", split 2 of 4 shows "2/4", and split 0 shows
        // "—".
        Split = s.SplitNumber<=0?"—":s.SplitCount<=0?s.SplitNumber.ToString():$"{s.SplitNumber}/{s.SplitCount}";
        // The current lap time is shown only while the car is on track and the time is positive.
        Current = s.IsOnTrack && s.CurrentLapTime > 0 ? s.CurrentLapTime.ToString("0.000") : "—";
        Best = s.BestLapTime > 0 ? s.BestLapTime.ToString("0.000") : "—";
        // The delta is always signed and is blank until a best lap exists. Example: 0.2345 shows
        // "+0.235".
        Delta = s.BestLapTime > 0 ? $"{s.Delta:+0.000;-0.000;0.000}" : "—";
        var kph = _settings.Current.SpeedUnit == SpeedUnit.Kph;
        var displaySpeed = kph ? s.SpeedMph * 1.609344 : s.SpeedMph;
        Speed = displaySpeed.ToString("0");
        SpeedUnitLabel = kph ? "KM/H" : "MPH";
        SpeedValue = displaySpeed;
        OnPitRoad = s.OnPitRoad;
        PitLimiterActive = s.PitSpeedLimiterActive;
        PitSpeedLimitMph = s.PitSpeedLimitMph;
        // PitSpeedLimitValue has no setter of its own, so bindings are told to reread it after its
        // source changes. The same applies to PitServiceFuelValue and PitServiceCountdown.
        Raise(nameof(PitSpeedLimitValue));
        PitServiceFlags = s.PitServiceFlags;
        PitServiceFuelGallons = s.PitServiceFuelGallons;
        Raise(nameof(PitServiceFuelValue));
        TowTimeRemaining = s.TowTimeRemaining;
        PitRepairTimeRemaining = s.PitRepairTimeRemaining;
        PitOptionalRepairTimeRemaining = s.PitOptionalRepairTimeRemaining;
        // A snapshot reached Apply ⇒ the provider is alive. The reset lives only
        // in the disconnect path.
        DamageTelemetryConnected = true;
        HasRepairTimerTelemetry = s.HasRepairTimerTelemetry;
        HasFastRepairTelemetry = s.HasFastRepairTelemetry;
        HasTowTimeTelemetry = s.HasTowTimeTelemetry;
        HasEngineWarningTelemetry = s.HasEngineWarningTelemetry;
        // Only the four known warning bits; unlisted provider bits are dropped.
        EngineWarningFlags = s.HasEngineWarningTelemetry ? s.EngineWarningFlags & 15 : 0;
        HasRepairFlag = s.HasRepairFlag;
        // Fast repairs: -1 when the member is absent — never a default 0.
        FastRepairsAvailable = s.HasFastRepairTelemetry ? s.FastRepairsAvailable : -1;
        FastRepairsUsed = s.FastRepairsUsed;
        Raise(nameof(PitServiceCountdown));
        RadioTransmitCarIdx = s.RadioTransmitCarIdx;
        // Each tyre value is forced into 0–100, and NaN becomes 0.
        LfTireHealth = Math.Clamp(double.IsFinite(s.LfTireWearPercent) ? s.LfTireWearPercent : 0, 0, 100);
        RfTireHealth = Math.Clamp(double.IsFinite(s.RfTireWearPercent) ? s.RfTireWearPercent : 0, 0, 100);
        LrTireHealth = Math.Clamp(double.IsFinite(s.LrTireWearPercent) ? s.LrTireWearPercent : 0, 0, 100);
        RrTireHealth = Math.Clamp(double.IsFinite(s.RrTireWearPercent) ? s.RrTireWearPercent : 0, 0, 100);
        // The same radar rules as ApplyHudFrame, so whichever lane ran last leaves a consistent
        // result.
        RadarDataAvailable = s.IsOnTrack && !s.OnPitRoad;
        // The track map must report a live position map, and the track must be longer than 100 m.
        RadarGeometryReady = _trackMaps.LivePositionMapReady && s.TrackLengthMeters > 100;
        var leftRight = RadarDataAvailable && s.HasCarLeftRight
            && s.CarLeftRight is >= 0 and <= 6
            ? s.CarLeftRight : 0;
        CarLeftRight = leftRight;
        RadarLeftActive = leftRight is 2 or 4 or 5;
        RadarRightActive = leftRight is 3 or 4 or 6;
        RadarLeftTwoCars = leftRight == 5;
        RadarRightTwoCars = leftRight == 6;
        InCarAdjustments = s.InCarAdjustments ?? Array.Empty<InCarAdjustmentValue>();
        Gear = s.Gear == -1 ? "R" : (s.Gear == 0 ? "N" : s.Gear.ToString());
        RpmValue = s.Rpm;
        Rpm = s.Rpm.ToString("N0");
        Throttle = Math.Clamp(double.IsFinite(s.Throttle) ? s.Throttle : 0, 0, 100);
        Brake = Math.Clamp(double.IsFinite(s.Brake) ? s.Brake : 0, 0, 100);
        Clutch = Math.Clamp(double.IsFinite(s.Clutch) ? s.Clutch : 0, 0, 100);
        Steering = double.IsFinite(s.Steering) ? s.Steering : 0;
        if (s.SteeringMaxDegrees > 1) SteeringRangeDegrees = Math.Clamp(s.SteeringMaxDegrees, 30, 1080);
        SteeringText = $"{Steering:+0;-0;0}°";
        // Shift thresholds only move when the snapshot provides them, so one
        // sample without them cannot regress the shift lights.
        if (s.ShiftLightFirstRpm > 0) FirstShiftRpm = s.ShiftLightFirstRpm;
        if (s.ShiftLightShiftRpm > 0) ShiftRpmValue = s.ShiftLightShiftRpm;
        if (s.ShiftLightLastRpm > 0) LastShiftRpm = s.ShiftLightLastRpm;
        if (s.ShiftLightBlinkRpm > 0) BlinkRpm = s.ShiftLightBlinkRpm;
        // This keeps the last light above the first. Example: first 7500 and last 7200 with shift
        // 7000 give max(8500, 7000), so the last light becomes 8500.
        if (LastShiftRpm <= FirstShiftRpm) LastShiftRpm = Math.Max(FirstShiftRpm + 1000, ShiftRpmValue);
        var liters=_settings.Current.FuelUnit==FuelUnit.Liters;
        // 3.785411784 litres per US gallon. Example: 12 gal shows "45.4 L".
        var fuel=liters?s.FuelGallons*3.785411784:s.FuelGallons;
        // Writing !(fuel > 0) also sends NaN to "—", along with zero and negative values.
        Fuel=!(fuel>0)?"—":$"{fuel:0.0} {(liters?"L":"gal")}";
        FuelLaps=!(s.FuelLapsRemaining>0)?"LEARNING":$"{s.FuelLapsRemaining:0.0} laps";
        var celsius=_settings.Current.TemperatureUnit==TemperatureUnit.Celsius;
        // Example: 86 °F gives (86 - 32) × 5 / 9 = 30 °C.
        var trackTemperature=celsius?(s.TrackTempF-32)*5/9:s.TrackTempF;
        var airTemperature=celsius?(s.AirTempF-32)*5/9:s.AirTempF;
        // The blank check is made on the Fahrenheit reading, so any reading at or below 0 °F shows
        // "—" in both units.
        Temp=!(s.TrackTempF>0)?"—":$"{trackTemperature:0}°{(celsius?"C":"F")}";
        Air=!(s.AirTempF>0)?"—":$"{airTemperature:0}°{(celsius?"C":"F")}";
        var wind=kph?s.WindMph*1.609344:s.WindMph;
        // Wind follows the speed unit setting, not a separate one. Zero wind shows "0 mph" rather
        // than "—".
        Wind=$"{wind:0} {(kph?"km/h":"mph")}";
        Humidity=$"{s.HumidityPercent:0}%";
        Incidents=s.IncidentCount.ToString();
        Flag=string.IsNullOrWhiteSpace(s.FlagText)?"GREEN":s.FlagText;
        // States 2, 3, 5 and 6 get fixed labels. State 4 and every other value show the flag text.
        RaceControl=s.SessionState switch
        {
            2 => "WARMUP",
            3 => "PACE",
            4 => Flag,
            5 => "CHECKERED",
            6 => "COOLDOWN",
            _ => Flag
        };
        // Session end is either a lap count or a wall-clock timer. Laps win when
        // both exist; the time anchor is taken per snapshot, so the local
        // countdown stays smooth between snapshots.
        if (s.SessionLapsRemaining > 0)
        {
            _remainingUsesLaps = true;
            Remaining = $"{s.SessionLapsRemaining} laps";
        }
        else if (s.SessionTimeRemaining > 0)
        {
            _remainingUsesLaps = false;
            _remainingAnchorSeconds = s.SessionTimeRemaining;
            _remainingAnchorUtc = DateTime.UtcNow;
            Remaining = FormatCountdown(s.SessionTimeRemaining);
        }
        else
        {
            _remainingUsesLaps = false;
            _remainingAnchorSeconds = 0;
            _remainingAnchorUtc = DateTime.MinValue;
            Remaining = "—";
        }
        // Throttled to ≤10 Hz
        if((DateTime.UtcNow-_lastCollectionApply).TotalMilliseconds>=100)
        {
            // The stamp is taken before the rebuild, so the next rebuild can happen no sooner than
            // 100 ms later.
            _lastCollectionApply=DateTime.UtcNow;
            RelativeCars.Clear();
            // Keeps the nine cars with the smallest absolute gap, then sorts them by signed gap in
            // ascending order.
            foreach(var relative in s.RelativeCars.OrderBy(x=>Math.Abs(x.GapSeconds)).Take(9).OrderBy(x=>x.GapSeconds)) RelativeCars.Add(relative);
            Standings.Clear();
            // Cars with a position of 0 or less are left out of the standings.
            foreach(var standing in s.StandingsCars.Where(x=>x.Position>0).OrderBy(x=>x.Position)) Standings.Add(standing);
            // Cleared even when the radar is unavailable, so old blips disappear when the car
            // leaves the track or enters the pits.
            RadarBlips.Clear();
            if(RadarDataAvailable)
            {
                // Dividing by 2.2369362921 converts mph to m/s. The floor here is 5 m/s, unlike
                // the 8 m/s floor in ApplyHudFrame.
                var playerMetersPerSecond=Math.Max(5,s.SpeedMph/2.2369362921);
                var candidates=new List<RadarBlipSnapshot>();
                // Candidates are non-player cars off pit road, whose TrackLocation is 3 or -99 and
                // whose lap fraction lies in 0–1. Only the 64 nearest by absolute gap are
                // considered.
                foreach(var relative in s.RelativeCars.Where(c=>!c.IsPlayer&&!c.OnPitRoad&&c.TrackLocation is 3 or -99&&
                c.LapDistPct>=0&&c.LapDistPct<=1).OrderBy(c=>Math.Abs(c.GapSeconds)).Take(64))
                {
                    var geometryReady=s.HasLapDistPct&&s.TrackLengthMeters>100;
                    // First estimate of distance along the track: gap times player speed. Example:
                    // 0.5 s at 44.7 m/s is about 22.4 m.
                    var along=double.IsFinite(relative.GapSeconds)
                        ?relative.GapSeconds*playerMetersPerSecond
                        :double.NaN;
                    var lateral=0d;
                    var projected=false;
                    if(geometryReady)
                    {
                        var alongFromLapDistance=SignedLapDelta(
                            s.LapDistPct,
                            relative.LapDistPct)*s.TrackLengthMeters;
                        // When the time-based estimate is missing or differs by more than 25 m
                        // from the lap-distance estimate, the lap-distance figure is used instead.
                        if(!double.IsFinite(along)||
                            Math.Abs(along-alongFromLapDistance)>25)
                        {
                            along=alongFromLapDistance;
                        }

                        // When the track map can project the pair, its right and forward offsets
                        // replace both estimates. Otherwise, lateral stays 0 and the along-track
                        // estimate is kept.
                        projected=_trackMaps
                            .TryProjectRelative(
                                s.LapDistPct,
                                relative.LapDistPct,
                                s.TrackLengthMeters,
                                out var right,
                                out var forward);
                        if(projected)
                        {
                            // A projection with NaN or infinite offsets drops this car from the
                            // radar entirely.
                            if(!double.IsFinite(right)||
                                !double.IsFinite(forward))
                            {
                                continue;
                            }

                            var magnitude=Math.Sqrt(
                                (right*right)+
                                (forward*forward));
                            // A projected car more than 25 m away in straight-line distance is
                            // dropped. Example: right 10 and forward 24 give 26 m, so that car is
                            // dropped.
                            if(!double.IsFinite(magnitude)||
                                magnitude>25)
                            {
                                continue;
                            }

                            lateral=right;
                            along=forward;
                        }
                    }

                    // Only cars within 25 m along the track become blips. Lateral is clamped to
                    // ±12 m and forward to ±25 m.
                    if(double.IsFinite(along)&&
                        Math.Abs(along)<=25)
                    {
                        candidates.Add(new RadarBlipSnapshot
                        {
                            CarIdx=relative.CarIdx,
                            CarNumber=relative.CarNumber,
                            RightMeters=Math.Clamp(
                                lateral,-12,12),
                            ForwardMeters=Math.Clamp(
                                along,-25,25),
                            GeometryReady=projected,
                            SpotterBacked=false
                        });
                    }
                }
                // Holds the indices of candidates already moved to a spotter lane. It is shared by
                // the left and right calls, so one car is never assigned to both sides.
                var used=new HashSet<int>();
                void AddSpotterBlip(bool left,int count){
                    for(var i=0;i<count;i++)
                    {
                        // Picks the nearest unused candidate within 14 m forward or back.
                        var nearest=candidates
                            .Select((b,index)=>new{Blip=b,Index=index})
                            .Where(x=>!used.Contains(x.Index)&&
                                Math.Abs(x.Blip.ForwardMeters)<=14)
                            .OrderBy(x=>Math.Abs(x.Blip.ForwardMeters))
                            .FirstOrDefault();
                        // Left lanes are negative. The first car sits 3.2 m out and the second 5.4
                        // m (3.2 + 2.2).
                        var right=(left?-1.0:1.0)*(3.2+i*2.2);
                        if(nearest is not null)
                        {
                            // The chosen candidate's lateral offset is overwritten in place with
                            // the spotter lane.
                            nearest.Blip.RightMeters=right;
                            nearest.Blip.SpotterBacked=true;
                            used.Add(nearest.Index);
                        }
                        else
                        {
                            // If no tracked car fits, a placeholder blip is added at 0 m, or at 3
                            // m for the second car. Its CarIdx is -100 minus the list size, which
                            // keeps the ids negative and distinct from one another.
                            candidates.Add(new RadarBlipSnapshot
                            {
                                CarIdx=-100-candidates.Count,
                                CarNumber=string.Empty,
                                RightMeters=right,
                                ForwardMeters=i*3,
                                GeometryReady=false,
                                SpotterBacked=true
                            });
                        }
                    }
                }
                // Asks for two blips when two cars are on that side, one when the side is active,
                // and none otherwise.
                AddSpotterBlip(
                    true,
                    RadarLeftTwoCars?2:RadarLeftActive?1:0);
                AddSpotterBlip(
                    false,
                    RadarRightTwoCars?2:RadarRightActive?1:0);
                // The blips closest along the track come first, and spotter-backed blips win ties.
                // At most 12 are shown.
                foreach(var blip in candidates
                    .OrderBy(x=>Math.Abs(x.ForwardMeters))
                    .ThenByDescending(x=>x.SpotterBacked)
                    .Take(12)) RadarBlips.Add(blip);
            }
            if(ProximityCars.Count>0)ProximityCars.Clear();
        }

    }

    /// <summary>
    /// Returns the lap fraction from previous to current, wrapped into -0.5..0.5 so that the
    /// start/finish line does not flip the sign. Examples: 0.95 to 0.05 gives 0.1, and 0.05 to 0.95
    /// gives -0.1.
    /// </summary>
    private static double SignedLapDelta(double previous, double current)
    {
        var delta = current - previous;
        if (delta > .5) delta--;
        if (delta < -.5) delta++;
        return delta;
    }

    /// <summary>
    /// Non-finite values are stored as 0. The oldest samples are dropped beyond 120, which is about
    /// 1.9 s if a frame is applied on every 16 ms tick.
    /// </summary>
    private static void EnqueueTrace(Queue<double> queue, double value)
    {
        queue.Enqueue(double.IsFinite(value) ? value : 0);
        while (queue.Count > DashHistoryCapacity) _ = queue.Dequeue();
    }

    /// <summary>
    /// Returns copies of the four traces, oldest sample first. Callers can keep the arrays without
    /// holding the lock.
    /// </summary>
    public (double[] Throttle,double[] Brake,double[] Clutch,double[] Steering) GetDashHistory()
    {
        lock(_dashHistoryGate)
            return(
                _dashThrottleHistory.ToArray(),
                _dashBrakeHistory.ToArray(),
                _dashClutchHistory.ToArray(),
                _dashSteeringHistory.ToArray());
    }

    /// <summary>Clears every provider-owned member so the overlay shows
    /// PROVIDER MISSING instead of a last known memory after the provider
    /// goes dark. Called only from the StatusChanged handler on the UI
    /// dispatcher.</summary>
    private void ClearTelemetryMemory()
    {
        CarId = 0;
        CarPath = string.Empty;
        InCarAdjustments = Array.Empty<InCarAdjustmentValue>();
        // Damage/pit/engine members are "PROVIDER MISSING" after disconnect,
        // not healthy zeros.
        DamageTelemetryConnected = false;
        HasRepairTimerTelemetry = false;
        HasFastRepairTelemetry = false;
        HasTowTimeTelemetry = false;
        HasEngineWarningTelemetry = false;
        EngineWarningFlags = 0;
        HasRepairFlag = false;
        FastRepairsAvailable = -1;
        FastRepairsUsed = -1;
        TowTimeRemaining = 0;
        PitRepairTimeRemaining = 0;
        PitOptionalRepairTimeRemaining = 0;
        // With all three timers at zero, the countdown now reads "—".
        Raise(nameof(PitServiceCountdown));
    }
}
