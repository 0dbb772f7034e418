/*
 * Turns live telemetry snapshots into dashboard strings, a list of text callouts and spoken
 * race-engineer cues, and answers spoken radio questions from the newest snapshot. OnSnapshot only
 * publishes the latest snapshot and bumps a sequence counter. A 250 ms dispatcher timer then
 * applies it on the UI thread through Apply, which formats the display and fuel model before
 * running HandleVoice and HandleSpotter. Those handlers keep many previous-frame and
 * candidate-since fields, so a cue fires only on a transition and usually only after the condition
 * has held for a set time. Settings-backed properties write through to the settings service and,
 * where needed, to the voice or radio service. Dispose detaches the events the constructor
 * subscribed and disposes both services the view model created.
 */
using SelreFen.Models;
using SelreFen.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace SelreFen.ViewModels;

/// <summary>
/// Owns the voice and race radio services it constructs and disposes them in Dispose. The telemetry
/// provider, settings service and Driver DNA provider are passed in and are only unsubscribed from,
/// never disposed here.
/// </summary>
public sealed class CrewChiefViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Fuel is held in gallons throughout; values are multiplied by this factor only for display
    /// when the fuel unit setting is liters, so 2 gallons is shown as 7.57 L.
    /// </summary>
    private const double LitersPerGallon = 3.785411784;
    /// <summary>
    /// Integer codes compared directly against raw telemetry fields; the parade-laps and racing
    /// states gate the start calls, the spotter, lap pace calls and race awareness.
    /// </summary>
    private const int SessionStateParadeLaps = 3;
    private const int SessionStateRacing = 4;
    private const int PaceModeNotPacing = 4;
    /// <summary>
    /// Track-location codes for the player and for each relative car; on-track means the racing
    /// surface, and the stall and approaching-pits codes mark pit lane.
    /// </summary>
    private const int TrackLocationOffTrack = 0;
    private const int TrackLocationInPitStall = 1;
    private const int TrackLocationApproachingPits = 2;
    private const int TrackLocationOnTrack = 3;
    /// <summary>
    /// Left/right proximity codes. SpotterLeftActive and SpotterRightActive count three-wide as
    /// both sides, and HandleSpotter turns any value outside 0 to 6 into Off.
    /// </summary>
    private const int CarLeftRightOff = 0;
    private const int CarLeftRightLeft = 2;
    private const int CarLeftRightRight = 3;
    private const int CarLeftRightThreeWide = 4;
    private const int CarLeftRightTwoLeft = 5;
    private const int CarLeftRightTwoRight = 6;
    /// <summary>
    /// Bit masks tested with a bitwise AND against SessionFlags, so several can be set at once; the
    /// spotter and rear checks combine some of them into blocked sets.
    /// </summary>
    private const int SessionFlagCheckered = 0x1;
    private const int SessionFlagGreen = 0x4;
    private const int SessionFlagYellow = 0x8;
    private const int SessionFlagRed = 0x10;
    private const int SessionFlagYellowWaving = 0x100;
    private const int SessionFlagOneLapToGreen = 0x200;
    private const int SessionFlagGreenHeld = 0x400;
    private const int SessionFlagCaution = 0x4000;
    private const int SessionFlagCautionWaving = 0x8000;
    private const int SessionFlagStartReady = 0x20000000;
    private const int SessionFlagStartSet = 0x40000000;
    /// <summary>
    /// 0x80000000 does not fit in a signed int, so the unchecked cast stores it as the sign bit;
    /// the AND test against SessionFlags still isolates that single bit.
    /// </summary>
    private const int SessionFlagStartGo = unchecked((int)0x80000000);
    /// <summary>
    /// How long a relative car must stay on pit lane before its pit entry counts, so a flip that
    /// lasts a single telemetry tick never triggers a pitting call.
    /// </summary>
    private const int SingleTickPitFlipGapMs = 1250;
    /// <summary>
    /// An off-track car ahead within this many seconds can by itself trigger the incident-ahead
    /// call once it has persisted.
    /// </summary>
    private const double CloseGapSeconds = 2.5;

    private readonly ITelemetryProvider _telemetry;
    private readonly AppSettingsService _appSettings;
    private readonly IDriverDnaCoachingProvider _driverDna;
    private readonly RaceEngineerVoiceService _voice;
    private readonly LiveRaceRadioService _raceRadio;
    /// <summary>
    /// Polls for new snapshots every 250 ms on the UI thread; it also refreshes the mic level meter
    /// while the race radio is armed.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Written by OnSnapshot with Interlocked.Exchange and read on the UI thread with
    /// Volatile.Read, so each reader sees a whole snapshot reference.
    /// </summary>
    private TelemetrySnapshot? _latestSnapshot;
    /// <summary>
    /// Incremented once per received snapshot; TimerTick compares it with _appliedSequence and
    /// skips the tick when they match.
    /// </summary>
    private long _latestSequence;
    private long _appliedSequence;
    private bool _voiceEnabled;
    private CrewChiefVoiceProfile _voiceProfile;
    private bool _spotterSilenced;
    private bool _raceRadioEnabled;
    /// <summary>
    /// Repair time from the previous frame, updated even while the voice is muted, so unmuting does
    /// not announce damage that already existed.
    /// </summary>
    private double _previousRepairSeconds;
    /// <summary>
    /// False until HandleVoice has seen its first frame; that frame seeds all previous-state fields
    /// instead of announcing everything already in progress.
    /// </summary>
    private bool _voiceStateInitialized;
    /// <summary>
    /// Keeps the online radio check to one utterance; it is cleared when the voice profile changes
    /// so the new voice is introduced.
    /// </summary>
    private bool _voiceAnnounced;
    private bool _previousOnPitRoad;
    private int _previousIncidentCount;
    private int _previousLap;
    private FuelVoiceState _previousFuelState;
    private int _previousSessionState;
    private int _previousSessionFlags;
    private double _previousSpeedMph;
    private bool _paceCarMovingAnnounced;
    private bool _paceCarReadyAnnounced;
    private bool _paceCarWasMoving;
    private int _paceCarMotionConfirmSamples;
    private bool _previousPaceCarOnPitRoad;
    /// <summary>
    /// Best lap accepted by the pace logic; it is the reference for deciding whether a finished lap
    /// is a new best and how far off it was.
    /// </summary>
    private double _verifiedBestLapTime;
    /// <summary>
    /// Single latch for the "get ready" start prompt, shared by the start-flag path and the
    /// grid-pace fallback; the green call clears it for the next start.
    /// </summary>
    private bool _startSequenceReadyAnnounced;
    private bool _pitApproachActive;
    private bool _previousInPitStall;
    private bool _pitStopAnnounced;
    private bool _pitApproachDiagnosticLogged;
    private bool _pitLaneStable;
    /// <summary>
    /// Set when the car leaves pit road; UpdatePitExitStatus keeps running on later frames until it
    /// speaks a traffic or clear call or gives up.
    /// </summary>
    private bool _pitExitStatusPending;
    private DateTime _lastDamageVoiceUtc = DateTime.MinValue;
    private string _previousFlag = "";
    /// <summary>
    /// NaN means no pace-car position sample has been taken yet; the motion check takes its first
    /// sample when it sees NaN.
    /// </summary>
    private double _paceCarSampleLapPct = double.NaN;
    private DateTime _paceCarSampleUtc = DateTime.MinValue;
    /// <summary>
    /// Starts far below any real lap so that the first eligible lap always passes the lap-spacing
    /// checks in ShouldSpeakLapPace.
    /// </summary>
    private int _lastPaceCallLap = -999;
    /// <summary>
    /// Infinite values mean no ETA or distance has been seen on this pit visit, so the first ETA
    /// under a countdown threshold counts as crossing it.
    /// </summary>
    private double _lastPitBoxEtaSeconds = double.PositiveInfinity;
    private double _lastPitBoxDistanceMeters = double.PositiveInfinity;
    /// <summary>
    /// Countdown thresholds already spoken on this pit visit; each number is called at most once
    /// per visit.
    /// </summary>
    private readonly HashSet<int> _pitApproachSpokenThresholds = new();
    /// <summary>
    /// Lap position of the player's stall, learned while the car sits in it and kept with the track
    /// name so it is only reused at the same track.
    /// </summary>
    private double _learnedPitStallLapPct = double.NaN;
    private string _learnedPitStallTrack = string.Empty;
    private DateTime _pitLaneCandidateSinceUtc = DateTime.MinValue;
    private DateTime _pitExitCandidateSinceUtc = DateTime.MinValue;
    private bool _spotterStateInitialized;
    private int _previousSpotterState;
    private int _spotterCandidateState;
    private DateTime _spotterCandidateSinceUtc = DateTime.MinValue;
    private DateTime _lastSpotterRepeatUtc = DateTime.MinValue;
    /// <summary>
    /// True while the rear-pressure call is active, so "Car close behind" and "Rear clear"
    /// alternate rather than repeat.
    /// </summary>
    private bool _rearClose;
    private int _rearPressureCandidateCarIdx = -1;
    private DateTime _rearPressureCandidateSinceUtc = DateTime.MinValue;
    private int _rearWarningVariant;
    /// <summary>
    /// Time the race went green; SpeakFlag uses it to suppress blue flags in the first seconds of
    /// lap one.
    /// </summary>
    private DateTime _raceGreenUtc = DateTime.MinValue;
    private bool _awarenessInitialized;
    /// <summary>
    /// Subsession, session number and session type of the state currently tracked; when the key
    /// changes, all race awareness state is rebuilt.
    /// </summary>
    private string _awarenessSessionKey = "";
    /// <summary>
    /// Milestone keys already spoken in this session; HashSet.Add returning false is what stops a
    /// repeat.
    /// </summary>
    private readonly HashSet<string> _spokenRaceMilestones = new(StringComparer.OrdinalIgnoreCase);
    private int _previousLapsRemaining;
    private double _previousSessionTimeRemaining;
    /// <summary>
    /// Per-car pit-road and track-location values from the last frame, keyed by CarIdx; both
    /// awareness methods read them to spot transitions.
    /// </summary>
    private readonly Dictionary<int, bool> _previousRelativePitState = new();
    private readonly Dictionary<int, int> _previousRelativeTrackLocation = new();
    /// <summary>
    /// Pit-entry timing used by HandleRaceAwareness: when a car moved onto pit lane and whether its
    /// entry has already been confirmed.
    /// </summary>
    private readonly Dictionary<int, DateTime> _relativePitCandidateSinceUtc = new();
    private readonly HashSet<int> _confirmedRelativePitCars = new();
    /// <summary>
    /// Pit entry and exit timing and announced sets used by HandleVerifiedTrafficAwareness,
    /// separate from the sets above so the two paths do not disturb each other.
    /// </summary>
    private readonly Dictionary<int, DateTime> _relativePitEntryCandidateSinceUtc = new();
    private readonly Dictionary<int, DateTime> _relativePitExitCandidateSinceUtc = new();
    private readonly HashSet<int> _announcedPitEntryCars = new();
    private readonly HashSet<int> _announcedPitExitCars = new();
    private readonly Dictionary<int, DateTime> _lastSlowCarWarningUtc = new();
    private readonly Dictionary<int, DateTime> _slowCarCandidateSinceUtc = new();
    private readonly Dictionary<int, DateTime> _incidentAheadCandidateSinceUtc = new();
    private readonly Dictionary<int, DateTime> _lastIncidentAheadCarWarningUtc = new();
    /// <summary>
    /// Reused buffers for pruning incident candidates; the stale ids are collected first because a
    /// dictionary cannot have keys removed while its Keys collection is being enumerated.
    /// </summary>
    private readonly HashSet<int> _incidentAheadSeenIds = new();
    private readonly List<int> _incidentAheadStaleIds = new();
    private DateTime _lastIncidentAheadWarningUtc = DateTime.MinValue;
    /// <summary>
    /// When each relative car was first seen on the racing surface; ahead and behind gap tracking
    /// only uses cars seen there for at least 1.25 s.
    /// </summary>
    private readonly Dictionary<int, DateTime> _racingSurfaceCandidateSinceUtc = new();
    /// <summary>
    /// Shared cooldown for the lower-priority awareness calls (leader or car ahead pitting,
    /// position changes, gap closing), so they do not stack up.
    /// </summary>
    private DateTime _lastAmbientAwarenessUtc = DateTime.MinValue;
    private DateTime _lastPitSpeedWarningUtc = DateTime.MinValue;
    /// <summary>
    /// Position shown to the driver only after it has held steady; _positionCandidate and its
    /// timestamp implement a two-second debounce.
    /// </summary>
    private int _stablePosition;
    private int _positionCandidate;
    private DateTime _positionCandidateSinceUtc = DateTime.MinValue;
    /// <summary>
    /// Gap samples of the nearest car ahead and behind, taken at most every three seconds, used to
    /// detect a closing gap.
    /// </summary>
    private int _aheadSampleCarIdx = -1;
    private double _aheadSampleGap;
    private DateTime _aheadSampleUtc = DateTime.MinValue;
    private int _behindSampleCarIdx = -1;
    private double _behindSampleGap;
    private DateTime _behindSampleUtc = DateTime.MinValue;

    /// <summary>
    /// Fuel outlook bands ordered from unknown to comfortable; GetFuelVoiceState picks one per
    /// frame and HandleVoice speaks on changes between bands.
    /// </summary>
    private enum FuelVoiceState { Learning, StopRequired, Tight, Good }

    /// <summary>
    /// Dashboard strings rewritten by Apply on every new snapshot; when a telemetry value is zero
    /// or negative the dash or LEARNING text is shown instead.
    /// </summary>
    private string _sessionStatus = "WAITING FOR iRACING";
    public string SessionStatus { get => _sessionStatus; private set => Set(ref _sessionStatus, value); }

    private string _track = "—";
    public string Track { get => _track; private set => Set(ref _track, value); }

    private string _position = "P—";
    public string Position { get => _position; private set => Set(ref _position, value); }

    private string _lap = "—";
    public string Lap { get => _lap; private set => Set(ref _lap, value); }

    private string _lastLap = "—";
    public string LastLap { get => _lastLap; private set => Set(ref _lastLap, value); }

    private string _bestLap = "—";
    public string BestLap { get => _bestLap; private set => Set(ref _bestLap, value); }

    private string _delta = "—";
    public string Delta { get => _delta; private set => Set(ref _delta, value); }

    private string _fuel = "—";
    public string Fuel { get => _fuel; private set => Set(ref _fuel, value); }

    private string _fuelLaps = "LEARNING";
    public string FuelLaps { get => _fuelLaps; private set => Set(ref _fuelLaps, value); }

    private string _fuelBurn = "LEARNING";
    public string FuelBurn { get => _fuelBurn; private set => Set(ref _fuelBurn, value); }

    private string _fuelToFinish = "—";
    public string FuelToFinish { get => _fuelToFinish; private set => Set(ref _fuelToFinish, value); }

    private string _fuelMargin = "—";
    public string FuelMargin { get => _fuelMargin; private set => Set(ref _fuelMargin, value); }

    private string _pitWindow = "NOT CALCULATED";
    public string PitWindow { get => _pitWindow; private set => Set(ref _pitWindow, value); }

    private string _flags = "—";
    public string Flags { get => _flags; private set => Set(ref _flags, value); }

    private string _incidents = "0";
    public string Incidents { get => _incidents; private set => Set(ref _incidents, value); }

    private string _strategyHeadline = "Connect to iRacing to start Race Engineer.";
    public string StrategyHeadline { get => _strategyHeadline; private set => Set(ref _strategyHeadline, value); }

    /// <summary>
    /// Read-only views of toggle state; the toggle methods raise their change notifications by
    /// name, because no setter exists to do it.
    /// </summary>
    public bool VoiceEnabled => _voiceEnabled;

    private string _voiceStatus = "VOICE • STARTING";
    public string VoiceStatus { get => _voiceStatus; private set => Set(ref _voiceStatus, value); }

    public string VoiceButtonText => VoiceEnabled ? "MUTE VOICE" : "ENABLE VOICE";
    public bool SpotterSilenced => _spotterSilenced;
    public string SpotterSilenceButtonText => _spotterSilenced ? "RESUME SPOTTER" : "SILENCE SPOTTER";

    public bool RaceRadioEnabled => _raceRadioEnabled;
    private string _raceRadioStatus = "MIC • OFF";
    public string RaceRadioStatus { get => _raceRadioStatus; private set => Set(ref _raceRadioStatus, value); }
    public string RaceRadioButtonText => _raceRadioEnabled ? "RACE RADIO ARMED" : "TURN RACE RADIO ON";

    private string _radioTranscript = "—";
    public string RadioTranscript { get => _radioTranscript; private set => Set(ref _radioTranscript, value); }

    private string _radioAnswer = "Say: how much fuel, what is my best lap, is the car damaged, tire wear, gap ahead…";
    public string RadioAnswer { get => _radioAnswer; private set => Set(ref _radioAnswer, value); }

    private string _radioTestText = string.Empty;
    public string RadioTestText { get => _radioTestText; set => Set(ref _radioTestText, value); }

    public IReadOnlyList<RaceRadioInputDevice> RaceRadioInputDevices => _raceRadio.InputDevices;

    /// <summary>
    /// Each change is compared, stored in settings, saved, and pushed to the radio service before
    /// notifying; setting the same device number returns early without saving.
    /// </summary>
    public int RaceRadioInputDeviceNumber
    {
        get => _appSettings.Current.CrewChiefRaceRadioInputDeviceNumber;
        set
        {
            if (_appSettings.Current.CrewChiefRaceRadioInputDeviceNumber == value) return;
            _appSettings.Current.CrewChiefRaceRadioInputDeviceNumber = value;
            _appSettings.Save();
            _raceRadio.ApplySettings();
            Raise();
        }
    }

    public string RaceRadioPushToTalkKey
    {
        get => _appSettings.Current.CrewChiefRaceRadioPushToTalkKey;
        set
        {
            // The comparison ignores case, so changing f9 to F9 does nothing; a new value is
            // stored trimmed and upper-cased, and blank input falls back to F9, so " f10 " becomes
            // "F10".
            if (string.Equals(_appSettings.Current.CrewChiefRaceRadioPushToTalkKey, value, StringComparison.OrdinalIgnoreCase)) return;
            _appSettings.Current.CrewChiefRaceRadioPushToTalkKey = string.IsNullOrWhiteSpace(value) ? "F9" : value.Trim().ToUpperInvariant();
            _appSettings.Save();
            _raceRadio.ApplySettings();
            Raise();
            // The mode text embeds the key, so it is refreshed as well.
            Raise(nameof(RaceRadioModeText));
        }
    }

    public bool RaceRadioOpenMic
    {
        get => _appSettings.Current.CrewChiefRaceRadioOpenMic;
        set
        {
            if (_appSettings.Current.CrewChiefRaceRadioOpenMic == value) return;
            _appSettings.Current.CrewChiefRaceRadioOpenMic = value;
            _appSettings.Save();
            _raceRadio.ApplySettings();
            Raise();
            Raise(nameof(RaceRadioModeText));
        }
    }

    public double RaceRadioSensitivity
    {
        get => _appSettings.Current.CrewChiefRaceRadioSensitivity;
        set
        {
            // Input is clamped to 0.1–0.9, so 1.5 is stored as 0.9, and changes smaller than 0.001
            // are ignored so slider jitter does not save the settings file repeatedly.
            var clamped = Math.Clamp(value, 0.1, 0.9);
            if (Math.Abs(_appSettings.Current.CrewChiefRaceRadioSensitivity - clamped) < 0.001) return;
            _appSettings.Current.CrewChiefRaceRadioSensitivity = clamped;
            _appSettings.Save();
            Raise();
            Raise(nameof(RaceRadioSensitivityText));
        }
    }

    /// <summary>
    /// Shown as a whole percent, so a sensitivity of 0.45 reads as 45%.
    /// </summary>
    public string RaceRadioSensitivityText => $"{RaceRadioSensitivity:P0}";

    /// <summary>
    /// The radio service reports a 0–1 level; these scale it to 0–100 for the meter, and TimerTick
    /// refreshes them on each tick while the radio is armed.
    /// </summary>
    public string RaceRadioInputLevelText => $"{Math.Round(_raceRadio.InputLevel * 100):0}%";
    public double RaceRadioInputLevel => _raceRadio.InputLevel * 100;
    public string RaceRadioModeText => RaceRadioOpenMic ? "OPEN MIC" : "PUSH TO TALK • " + RaceRadioPushToTalkKey;

    private double _voicePriority = 100;
    public double VoicePriority
    {
        get => _voicePriority;
        set
        {
            // Set returns false when the clamped value is unchanged, which skips the service
            // update and the settings save.
            var clamped = Math.Clamp(value, 0, 100);
            if (!Set(ref _voicePriority, clamped)) return;
            _voice.SetVoicePriority(clamped);
            _appSettings.Current.CrewChiefVoicePriority = clamped;
            _appSettings.Save();
            Raise(nameof(VoicePriorityText));
        }
    }
    public string VoicePriorityText => $"{Math.Round(_voicePriority):0}%";

    private double _voiceGainPercent = 85;
    public double VoiceGainPercent
    {
        get => _voiceGainPercent;
        set
        {
            var clamped = Math.Clamp(value, 0, 100);
            if (!Set(ref _voiceGainPercent, clamped)) return;
            _voice.SetVoiceGainPercent(clamped);
            _appSettings.Current.CrewChiefVoiceGainPercent = clamped;
            _appSettings.Save();
            Raise(nameof(VoiceGainText));
        }
    }
    public string VoiceGainText => $"{Math.Round(_voiceGainPercent):0}%";

    /// <summary>
    /// Radio FX can only be changed through ToggleRadioFx, which also pushes the new state to the
    /// voice service.
    /// </summary>
    private bool _radioFxEnabled = true;
    public bool RadioFxEnabled => _radioFxEnabled;
    public string RadioFxButtonText => _radioFxEnabled ? "RADIO FX ON" : "RADIO FX OFF";

    /// <summary>
    /// Off suppresses the optional calls (fuel tight, lap pace, ambient awareness), while Chatty
    /// shortens spacing and repeat intervals; the spotter side calls still play when this is Off.
    /// </summary>
    private CrewChiefChatterLevel _chatterLevel = CrewChiefChatterLevel.Normal;
    public IReadOnlyList<CrewChiefChatterLevel> ChatterLevels { get; } = Enum.GetValues<CrewChiefChatterLevel>();
    public CrewChiefChatterLevel ChatterLevel
    {
        get => _chatterLevel;
        set
        {
            if (!Set(ref _chatterLevel, value)) return;
            _appSettings.Current.CrewChiefChatterLevel = value;
            _appSettings.Save();
        }
    }

    /// <summary>
    /// Fixed list of selectable voice profiles with display labels; only the profile value is
    /// stored in settings.
    /// </summary>
    public IReadOnlyList<CrewChiefVoiceChoice> VoiceProfileChoices { get; } = new[]
    {
        new CrewChiefVoiceChoice(CrewChiefVoiceProfile.Deep,         "Mike — American / Deep",    "Alvinia spotter voice"),
        new CrewChiefVoiceChoice(CrewChiefVoiceProfile.Clear,        "Cole — American / Clear",   "Alvinia spotter voice"),
        new CrewChiefVoiceChoice(CrewChiefVoiceProfile.SystemMale,   "Maksim — American / Natural","Alvinia spotter voice"),
        new CrewChiefVoiceChoice(CrewChiefVoiceProfile.SystemFemale, "Emma — American / Female",  "Alvinia spotter voice"),
        new CrewChiefVoiceChoice(CrewChiefVoiceProfile.BritishMale,  "Rory — British / Natural",  "Alvinia spotter voice"),
    };

    public CrewChiefVoiceProfile VoiceProfile
    {
        get => _voiceProfile;
        // A profile change saves the setting, switches the voice service, and speaks the radio
        // check again in the new voice if the voice is on and the engine is ready.
        set
        {
            if (!Set(ref _voiceProfile, value)) return;
            _appSettings.Current.CrewChiefVoiceProfile = value;
            _appSettings.Save();
            _voice.SetVoiceProfile(value);
            _voiceAnnounced = false;
            RefreshVoiceStatus();
            App.WriteDiagnostic($"Race Engineer voice profile changed: {value}");
            if (_voiceEnabled && _voice.IsAvailable)
            {
                _voice.SpeakCue(RaceEngineerCue.Online, "Radio check. Alvinia race engineer online.");
                _voiceAnnounced = true;
            }
        }
    }

    /// <summary>
    /// Off stops lap pace calls entirely, Light spaces them at least eight laps apart, and other
    /// levels use the chatter-based spacing in ShouldSpeakLapPace.
    /// </summary>
    private CrewChiefCoachingLevel _coachingLevel = CrewChiefCoachingLevel.Active;
    public IReadOnlyList<CrewChiefCoachingLevel> CoachingLevels { get; } = Enum.GetValues<CrewChiefCoachingLevel>();
    public CrewChiefCoachingLevel CoachingLevel
    {
        get => _coachingLevel;
        set
        {
            if (!Set(ref _coachingLevel, value)) return;
            _appSettings.Current.CrewChiefCoachingLevel = value;
            _appSettings.Save();
        }
    }

    /// <summary>
    /// When this is not Off, a new best lap is always called, whatever the spacing rules say.
    /// </summary>
    private CrewChiefEncouragementLevel _encouragementLevel = CrewChiefEncouragementLevel.Normal;
    public IReadOnlyList<CrewChiefEncouragementLevel> EncouragementLevels { get; } = Enum.GetValues<CrewChiefEncouragementLevel>();
    public CrewChiefEncouragementLevel EncouragementLevel
    {
        get => _encouragementLevel;
        set
        {
            if (!Set(ref _encouragementLevel, value)) return;
            _appSettings.Current.CrewChiefEncouragementLevel = value;
            _appSettings.Save();
        }
    }

    /// <summary>
    /// Gates both the DNA callouts in Apply and the history-based phrasing of lap pace calls in
    /// HandleVoice.
    /// </summary>
    private bool _driverDnaCoachingEnabled = true;
    public bool DriverDnaCoachingEnabled => _driverDnaCoachingEnabled;
    public string DriverDnaButtonText => _driverDnaCoachingEnabled ? "DRIVER DNA COACHING ON" : "DRIVER DNA COACHING OFF";

    /// <summary>
    /// Cleared and rebuilt on every Apply, so it only ever shows the state of the latest snapshot.
    /// </summary>
    public ObservableCollection<CrewChiefCallout> Callouts { get; } = new();

    public RelayCommand ToggleVoiceCommand { get; }
    public RelayCommand TestVoiceCommand { get; }
    public RelayCommand ToggleRadioFxCommand { get; }
    public RelayCommand ToggleSpotterSilenceCommand { get; }
    public RelayCommand ToggleDriverDnaCoachingCommand { get; }
    public RelayCommand ToggleRaceRadioCommand { get; }
    public RelayCommand SubmitRadioTestCommand { get; }

    /// <summary>
    /// Reads settings into fields first because the voice service is built from them, then wires
    /// the services and telemetry events, and starts the timer last.
    /// </summary>
    public CrewChiefViewModel(
        ITelemetryProvider telemetry,
        AppSettingsService appSettings,
        IDriverDnaCoachingProvider driverDna)
    {
        _telemetry = telemetry;
        _appSettings = appSettings;
        _driverDna = driverDna;

        _voiceEnabled = appSettings.Current.CrewChiefVoiceEnabled;
        _voicePriority = Math.Clamp(appSettings.Current.CrewChiefVoicePriority, 0, 100);
        _radioFxEnabled = appSettings.Current.CrewChiefRadioFxEnabled;
        _chatterLevel = appSettings.Current.CrewChiefChatterLevel;
        _voiceProfile = appSettings.Current.CrewChiefVoiceProfile;
        _coachingLevel = appSettings.Current.CrewChiefCoachingLevel;
        _encouragementLevel = appSettings.Current.CrewChiefEncouragementLevel;
        _driverDnaCoachingEnabled = appSettings.Current.CrewChiefDriverDnaCoachingEnabled;
        // The race radio always starts disarmed, whatever was saved; only ToggleRaceRadio starts
        // it.
        _raceRadioEnabled = false;

        // Settings saved before gain range version 5 may hold values above 100%;
        // bring them into the 0–100% range once.
        var savedGain    = appSettings.Current.CrewChiefVoiceGainPercent;
        if (appSettings.Current.CrewChiefVoiceGainRangeVersion < 5)
        {
            // A saved 140 becomes 85, while a saved -5 becomes 0.
            savedGain    = savedGain > 100 ? 85 : Math.Clamp(savedGain, 0, 100);
            appSettings.Current.CrewChiefVoiceGainPercent      = savedGain;
            appSettings.Current.CrewChiefVoiceGainRangeVersion = 5;
            App.WriteDiagnostic($"Crew Chief volume migrated to v5: {savedGain:F0}%");
            appSettings.Save();
        }
        // Clamped again so values already migrated but edited out of range still fit 0–100.
        _voiceGainPercent    = Math.Clamp(savedGain, 0, 100);

        ToggleVoiceCommand = new RelayCommand(ToggleVoice);
        TestVoiceCommand = new RelayCommand(TestVoice);
        ToggleRadioFxCommand = new RelayCommand(ToggleRadioFx);
        ToggleSpotterSilenceCommand = new RelayCommand(ToggleSpotterSilence);
        ToggleDriverDnaCoachingCommand = new RelayCommand(ToggleDriverDnaCoaching);
        ToggleRaceRadioCommand = new RelayCommand(ToggleRaceRadio);
        SubmitRadioTestCommand = new RelayCommand(SubmitRadioTest);

        _voice = new RaceEngineerVoiceService(_voicePriority, _voiceGainPercent, _radioFxEnabled, _voiceProfile);
        _voice.StatusChanged += OnVoiceStatusChanged;
        RefreshVoiceStatus();

        _raceRadio = new LiveRaceRadioService(appSettings);
        _raceRadio.CommandRecognized += OnRaceRadioCommand;
        _raceRadio.StatusChanged += OnRaceRadioStatusChanged;
        RefreshRaceRadioStatus();

        // Telemetry is hooked up only after both services exist, since the handlers reached from a
        // snapshot or status call use them.
        _telemetry.SnapshotReceived += OnSnapshot;
        _telemetry.StatusChanged += OnStatus;

        // DataBind priority runs ticks at the same priority as binding updates, and 250 ms caps
        // applied snapshots at about four per second.
        _timer = new DispatcherTimer(DispatcherPriority.DataBind) { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += TimerTick;
        _timer.Start();
    }

    /// <summary>
    /// Only publishes the snapshot with no UI work; snapshots that arrive between ticks overwrite
    /// each other, so a feed of 60 per second is applied roughly four times per second.
    /// </summary>
    private void OnSnapshot(object? sender, TelemetrySnapshot snapshot)
    {
        Interlocked.Exchange(ref _latestSnapshot, snapshot);
        Interlocked.Increment(ref _latestSequence);
    }

    /// <summary>
    /// Status messages may arrive off the UI thread, so the update is marshalled through OnUi.
    /// </summary>
    private void OnStatus(object? sender, TelemetryStatusEventArgs e)
        => OnUi(() => SessionStatus = e.Message.ToUpperInvariant());

    /// <summary>
    /// The audio engine can become available after startup; when it does and a snapshot already
    /// exists, the radio check is spoken once.
    /// </summary>
    private void OnVoiceStatusChanged(object? sender, EventArgs e)
    {
        OnUi(() =>
        {
            RefreshVoiceStatus();

            if (_voiceEnabled && _voice.IsAvailable && _latestSnapshot is not null && !_voiceAnnounced)
            {
                App.WriteDiagnostic($"Race Engineer TEST VOICE: radioFx={_radioFxEnabled}; gain={_voiceGainPercent:F0}%; raceDuck={_voicePriority:F0}%");
                _voice.SpeakCue(RaceEngineerCue.Online, "Radio check. Alvinia race engineer online.");
                _voiceAnnounced = true;
            }
        });
    }

    private void TimerTick(object? sender, EventArgs e)
    {
        // Refresh live mic level for the level meter while radio is armed.
        if (_raceRadioEnabled)
        {
            Raise(nameof(RaceRadioInputLevel));
            Raise(nameof(RaceRadioInputLevelText));
        }

        // The sequence is read before the snapshot, so a snapshot landing between the two reads is
        // applied now and applied again on the next tick; each tick still sees a whole snapshot.
        var sequence = Interlocked.Read(ref _latestSequence);

        if (sequence == _appliedSequence)
            return;

        var snapshot = Volatile.Read(ref _latestSnapshot);

        // When no snapshot has been stored, _appliedSequence is left unchanged, so the next tick
        // tries again.
        if (snapshot is null)
            return;

        _appliedSequence = sequence;
        Apply(snapshot);
    }

    /// <summary>
    /// Runs once per new snapshot on the UI thread: formats the display, builds the fuel model and
    /// callouts, handles damage audio, then hands the fuel figures to HandleVoice and runs
    /// HandleSpotter last.
    /// </summary>
    private void Apply(TelemetrySnapshot s)
    {
        SessionStatus = string.IsNullOrWhiteSpace(s.SessionType) ? "LIVE SESSION" : s.SessionType.ToUpperInvariant();
        Track = s.TrackName;
        Position = s.Position > 0 ? "P" + s.Position : "P—";
        // Gives "12/50" when the total lap count is known, "12" when it is not, and a dash before
        // lap one.
        Lap = s.Lap > 0 ? s.SessionTotalLaps > 0 ? s.Lap + "/" + s.SessionTotalLaps : s.Lap.ToString() : "—";
        LastLap = s.LastLapTime > 0 ? FormatLap(s.LastLapTime) : "—";
        BestLap = s.BestLapTime > 0 ? FormatLap(s.BestLapTime) : "—";
        // The custom format gives an explicit sign, for example +0.123s, -0.045s or 0.000s.
        Delta = s.BestLapTime > 0 ? s.Delta.ToString("+0.000;-0.000;0.000") + "s" : "—";
        var liters = _appSettings.Current.FuelUnit == FuelUnit.Liters;
        var factor = liters ? LitersPerGallon : 1d;
        var unit = liters ? "L" : "gal";
        Fuel = s.FuelGallons > 0 ? $"{s.FuelGallons * factor:0.00} {unit}" : "—";

        FuelLaps = s.FuelLapsRemaining > 0
            ? $"{s.FuelLapsRemaining:0.0} laps"
            : "LEARNING";

        Flags = string.IsNullOrWhiteSpace(s.FlagText) ? "—" : s.FlagText.ToUpperInvariant();
        Incidents = s.IncidentCount.ToString();

        // Burn per lap is derived from fuel divided by laps of fuel left, so 10 gallons over 5
        // laps gives 2 gallons per lap; below 0.1 laps the division would swing wildly, so it
        // stays unknown.
        var burn = s.FuelGallons > 0 && s.FuelLapsRemaining > 0.1
            ? s.FuelGallons / s.FuelLapsRemaining
            : 0d;

        FuelBurn = burn > 0
            ? $"~{burn * factor:0.000} {unit}/lap"
            : "LEARNING";

        // Fuel needed and margin are only computed when both burn and remaining laps are known.
        // With a burn of 2, 8 laps remaining and 10 gallons aboard, 16 gallons are needed and the
        // margin is -6.
        var remainingLaps = EstimateRemainingLaps(s);
        var fuelNeeded = burn > 0 && remainingLaps > 0 ? burn * remainingLaps : 0d;
        var margin = fuelNeeded > 0 ? s.FuelGallons - fuelNeeded : 0d;

        FuelToFinish = fuelNeeded > 0
            ? $"~{fuelNeeded * factor:0.00} {unit}"
            : "—";

        FuelMargin = fuelNeeded > 0
            ? $"{margin * factor:+0.00;-0.00;0.00} {unit}"
            : "—";

        if (burn > 0 && remainingLaps > 0)
        {
            var lapsOfFuel = s.FuelGallons / burn;
            // A 0.15-lap tolerance decides fuel to finish. With 7.9 laps of fuel and 8 laps left,
            // 8.05 is at least 8, so fuel to finish is shown; with 5 laps of fuel the call reads
            // "PIT IN ~5 LAPS", and under one lap it still reads 1.
            PitWindow = lapsOfFuel + 0.15 >= remainingLaps
                ? "FUEL TO FINISH"
                : "PIT IN ~" + Math.Max(1, (int)Math.Floor(lapsOfFuel)) + " LAPS";
        }
        else
        {
            PitWindow = "NOT CALCULATED";
        }

        Callouts.Clear();

        if (s.OnPitRoad)
            Callouts.Add(new CrewChiefCallout { Label = "PIT", Message = "Car is on pit road. Confirm service selections before stopping." });

        if (!string.IsNullOrWhiteSpace(s.FlagText) && !s.FlagText.Equals("GREEN", StringComparison.OrdinalIgnoreCase))
            Callouts.Add(new CrewChiefCallout { Label = "FLAG", Message = "Session flag: " + s.FlagText.ToUpperInvariant() + "." });

        if (s.IncidentCount > 0)
            Callouts.Add(new CrewChiefCallout { Label = "INC", Message = $"Incident count is {s.IncidentCount}. Protect the car and license." });

        // Negative repair timers are treated as zero before adding, so a reported -1 cannot cancel
        // real repair time.
        var repairSeconds = Math.Max(0, s.PitRepairTimeRemaining) + Math.Max(0, s.PitOptionalRepairTimeRemaining);
        if (repairSeconds > 0.05 || s.TowTimeRemaining > 0.05)
        {
            var mandatory = Math.Max(0, s.PitRepairTimeRemaining);
            var optional = Math.Max(0, s.PitOptionalRepairTimeRemaining);
            // The message prefers mandatory repair, then optional repair, then the tow timer,
            // matching the order of severity.
            var damageMessage = mandatory > 0.05
                ? "Damage detected. Required repairs: " + FormatDuration(mandatory)
                : optional > 0.05
                    ? "Car has optional repair available: " + FormatDuration(optional)
                    : "Tow/repair state active: " + FormatDuration(s.TowTimeRemaining);

            Callouts.Add(new CrewChiefCallout { Label = "DAMAGE", Message = damageMessage });
        }

        // Runs whether or not a damage callout was added, because it also tracks the previous
        // repair time used to detect new damage.
        HandleDamageVoice(s, repairSeconds);

        if (fuelNeeded > 0)
        {
            // Uses the same thresholds as GetFuelVoiceState, so the text callout and the spoken
            // fuel state always agree; with a burn of 2, short means below -0.7 and tight means
            // below 1.0.
            if (margin < -Math.Max(0.15, burn * 0.35))
                Callouts.Add(new CrewChiefCallout { Label = "FUEL", Message = $"Estimated shortfall {Math.Abs(margin) * factor:0.00} {unit}. A fuel stop is likely required.", IsEstimate = true });
            else if (margin < Math.Max(0.2, burn * 0.5))
                Callouts.Add(new CrewChiefCallout { Label = "FUEL", Message = $"Fuel margin is tight at about {margin * factor:0.00} {unit}. Recheck after the next clean lap.", IsEstimate = true });
            else
                Callouts.Add(new CrewChiefCallout { Label = "FUEL", Message = $"Estimated fuel margin to finish: +{margin * factor:0.00} {unit}.", IsEstimate = true });
        }
        else
        {
            Callouts.Add(new CrewChiefCallout { Label = "FUEL", Message = "Fuel model is still learning. No strategy call will be made until usable data exists.", IsEstimate = true });
        }

        if (s.LastLapTime > 0d && s.BestLapTime > 0d)
        {
            var delta = s.LastLapTime - s.BestLapTime;
            if (delta > 0.5)
                Callouts.Add(new CrewChiefCallout { Label = "PACE", Message = $"Last lap was {delta:0.000}s off your best." });
            else
                Callouts.Add(new CrewChiefCallout { Label = "PACE", Message = "Last lap is close to your current best. Keep the rhythm." });
        }

        if (_driverDnaCoachingEnabled)
        {
            // Only the two highest-priority observations are shown, to keep the callout list
            // short.
            foreach (var observation in CurrentDriverDnaObservations(s).OrderByDescending(x => x.Priority).Take(2))
            {
                Callouts.Add(new CrewChiefCallout
                {
                    Label = "DNA",
                    Message = observation.Message,
                    IsEstimate = true,
                });
            }
        }

        // A fuel callout is added on both fuel branches above, so the fuel message is the one
        // chosen as the headline.
        StrategyHeadline = Callouts.FirstOrDefault(x => x.Label == "FUEL")?.Message
                           ?? Callouts.FirstOrDefault()?.Message
                           ?? "Race Engineer is monitoring the live session.";

        // The fuel figures are passed on so HandleVoice classifies exactly the values shown; the
        // spotter runs after the engineer calls on every snapshot.
        HandleVoice(s, burn, fuelNeeded, margin);
        HandleSpotter(s);
    }

    private void HandleVoice(TelemetrySnapshot s, double burn, double fuelNeeded, double margin)
    {
        // Flag text is normalised once here and compared with the stored previous flag to detect
        // changes.
        var currentFlag = NormalizeFlag(s.FlagText);
        var currentFuelState = GetFuelVoiceState(burn, fuelNeeded, margin);

        // First complete telemetry frame establishes state without repeating
        // everything already in progress.
        if (!_voiceStateInitialized)
        {
            _previousOnPitRoad = s.OnPitRoad;
            _previousFlag = currentFlag;
            _previousIncidentCount = s.IncidentCount;
            _previousLap = s.Lap;
            _previousFuelState = currentFuelState;
            _previousSessionState = s.SessionState;
            _previousSessionFlags = s.SessionFlags;
            _previousSpeedMph = s.SpeedMph;

            // The pace car counts as out during parade laps when pace mode is not reported or is
            // below the not-pacing code.
            var paceCarOnTrack = s.SessionState == SessionStateParadeLaps &&
                                 (!s.HasPaceMode || s.PaceMode is >= 0 and < PaceModeNotPacing);
            _paceCarMovingAnnounced = false;
            _paceCarReadyAnnounced = false;
            _paceCarSampleLapPct = s.HasPaceCarPosition ? s.PaceCarLapDistPct : double.NaN;
            _paceCarSampleUtc = DateTime.UtcNow;
            _paceCarWasMoving = false;
            _paceCarMotionConfirmSamples = 0;
            _previousPaceCarOnPitRoad = s.PaceCarOnPitRoad;

            _previousInPitStall = (s.HasPlayerCarInPitStall && s.PlayerCarInPitStall) ||
                                  s.PlayerTrackLocation == TrackLocationInPitStall;
            // Seeds the pit approach state from whether the car is already on pit road, so no
            // countdown is owed from before this frame.
            ResetPitBoxApproach(s.OnPitRoad);
            InitializeRaceAwareness(s);
            _voiceStateInitialized = true;

            // The first frame speaks at most one situational call after the radio check, in this
            // order: pace car, pit road, an action flag, then a fuel stop.
            if (_voiceEnabled && _voice.IsAvailable)
            {
                if (!_voiceAnnounced)
                {
                    _voice.SpeakCue(RaceEngineerCue.Online, "Radio check. Alvinia race engineer online.");
                    _voiceAnnounced = true;
                }

                if (paceCarOnTrack)
                {
                    if (s.SpeedMph > 2d)
                    {
                        _voice.SpeakCue(RaceEngineerCue.PaceCarMoving, "Pace car is moving. Close up and get in line.", priority: true);
                        _paceCarMovingAnnounced = true;
                        _paceCarReadyAnnounced = true;
                    }
                    else
                    {
                        _voice.SpeakCue(RaceEngineerCue.StartGetReady, "Pace car ready. Be ready to roll.", priority: true);
                        _paceCarReadyAnnounced = true;
                    }
                }
                else if (s.OnPitRoad)
                {
                    _voice.SpeakCue(RaceEngineerCue.PitRoad, "Pit road. Check tires and fuel before the stop.");
                }
                else if (IsActionFlag(currentFlag))
                {
                    SpeakFlag(s, currentFlag);
                }
                else if (currentFuelState == FuelVoiceState.StopRequired)
                {
                    _voice.SpeakCue(RaceEngineerCue.FuelShort, "We are short on fuel. Plan a stop.");
                }
            }

            // Returns before the bookkeeping at the end because every previous-state field was
            // already seeded above.
            return;
        }

        // With the voice off or unavailable the transition checks are skipped, but the
        // previous-state fields below are still updated, so unmuting does not replay changes that
        // happened while muted.
        if (_voiceEnabled && _voice.IsAvailable)
        {
            HandleStartAndPacingCalls(s);

            if (!currentFlag.Equals(_previousFlag, StringComparison.OrdinalIgnoreCase) && IsActionFlag(currentFlag))
                SpeakFlag(s, currentFlag);

            // Entering pit road starts a fresh countdown; leaving it arms the pit exit check and
            // starts its timer.
            if (s.OnPitRoad && !_previousOnPitRoad)
            {
                ResetPitBoxApproach(isOnPitRoad: true);
                _voice.SpeakCue(RaceEngineerCue.PitRoad, "Pit road. Check tires and fuel before the stop.");
            }
            else if (!s.OnPitRoad && _previousOnPitRoad)
            {
                ResetPitBoxApproach(isOnPitRoad: false);
                _pitExitStatusPending = true;
                _pitExitCandidateSinceUtc = DateTime.UtcNow;
            }

            // Any frame on pit road cancels a pending exit call, so a brief trip off pit road that
            // returns does not later trigger "pit exit clear".
            if (s.OnPitRoad)
            {
                _pitExitStatusPending = false;
                _pitExitCandidateSinceUtc = DateTime.MinValue;
                HandlePitBoxApproachCalls(s);
            }
            else if (_pitExitStatusPending)
            {
                UpdatePitExitStatus(s);
            }

            if (s.IncidentCount > _previousIncidentCount && _previousIncidentCount >= 0)
            {
                // The driver's own incident count says nothing reliable about other cars,
                // so it is only logged.
                App.WriteDiagnostic($"Driver incident count increased {_previousIncidentCount}->{s.IncidentCount}; suppressing legacy ahead-incident audio.");
            }

            // Learning has no case, so dropping back to an unknown fuel model is silent; a return
            // to Good is only spoken when chatty and coming from a short or tight state.
            if (currentFuelState != _previousFuelState)
            {
                switch (currentFuelState)
                {
                    case FuelVoiceState.StopRequired:
                        _voice.SpeakCue(RaceEngineerCue.FuelShort, "We are short on fuel. Plan a stop.");
                        break;

                    case FuelVoiceState.Tight:
                        if (_chatterLevel == CrewChiefChatterLevel.Off) break;
                        _voice.SpeakCue(RaceEngineerCue.FuelTight, "Fuel is tight. Save a little and let us recalculate.");
                        break;

                    case FuelVoiceState.Good:
                        if (_chatterLevel == CrewChiefChatterLevel.Chatty &&
                            _previousFuelState is FuelVoiceState.StopRequired or FuelVoiceState.Tight)
                            _voice.SpeakCue(RaceEngineerCue.FuelGood, "Fuel looks good to the finish.");
                        break;
                }
            }

            // Solo qualifying skips traffic talk. Otherwise the verified traffic check runs first
            // and, because of short-circuiting, HandleRaceAwareness only runs when that check
            // spoke nothing; a traffic call also takes the lap pace call's place.
            var hasTrafficLaneCall = !IsSoloQualifying(s)
                                     && (HandleVerifiedTrafficAwareness(s) || HandleRaceAwareness(s));
            // A pace call needs the lap counter to step up from a positive previous lap and both
            // lap times to be valid, so the first lap and pit-lane laps are never judged.
            if (!hasTrafficLaneCall
                && IsLapPaceEligible(s)
                && s.Lap > _previousLap
                && _previousLap > 0
                && s.LastLapTime > 0d
                && s.BestLapTime > 0d)
            {
                var oldLapReference = _verifiedBestLapTime;
                // A lap counts as best when no reference exists or it beats the reference by more
                // than 5 ms: against 90.000, 89.990 is best and 89.998 is not.
                var lapIsBest = oldLapReference <= 0d || s.LastLapTime < oldLapReference - 0.005;
                var delta = oldLapReference > 0d ? Math.Max(0d, s.LastLapTime - oldLapReference) : 0d;

                if (ShouldSpeakLapPace(s.Lap, lapIsBest))
                {
                    var dnaObservations = _driverDnaCoachingEnabled
                        ? CurrentDriverDnaObservations(s).OrderByDescending(x => x.Priority).ToList()
                        : new List<DriverDnaCoachingObservation>();

                    // Only DNA observations with confidence of at least 0.55 can change the
                    // wording of the call.
                    var hasOffHistoryPace = dnaObservations.Any(x => x.Key == "pace-vs-history-off" && x.Confidence >= 0.55);
                    var hasGoodHistoryPace = dnaObservations.Any(x => x.Key == "pace-vs-history-good" && x.Confidence >= 0.55);

                    // Phrase choice goes best lap first, then a poor history-based pace, then a
                    // good history pace or a lap within 0.5 s of the reference, otherwise the
                    // generic off-pace line.
                    if (lapIsBest)
                        _voice.SpeakCue(RaceEngineerCue.PaceBest, "That's your best lap. Nice work. Keep that rhythm.");
                    else if (hasOffHistoryPace)
                        _voice.SpeakCue(RaceEngineerCue.PaceOff, "We are outside your normal pace window. Reset and hit your marks.");
                    else if (hasGoodHistoryPace || delta <= 0.5d)
                        _voice.SpeakCue(RaceEngineerCue.PaceGood, "Good lap. Keep hitting your marks.");
                    else
                        _voice.SpeakCue(RaceEngineerCue.PaceOff, "We are a little off the pace. Reset and go again.");

                    _lastPaceCallLap = s.Lap;
                }

                // The reference takes the smaller of the lap just finished and the simulator's
                // reported best, so it never gets worse.
                if (_verifiedBestLapTime <= 0d || s.LastLapTime < _verifiedBestLapTime)
                    _verifiedBestLapTime = s.LastLapTime;

                if (s.BestLapTime > 0d && (_verifiedBestLapTime <= 0d || s.BestLapTime < _verifiedBestLapTime))
                    _verifiedBestLapTime = s.BestLapTime;
            }
        }

        _previousOnPitRoad = s.OnPitRoad;
        _previousFlag = currentFlag;
        _previousIncidentCount = s.IncidentCount;
        _previousLap = s.Lap;
        _previousFuelState = currentFuelState;
        _previousSessionState = s.SessionState;
        _previousSessionFlags = s.SessionFlags;
        _previousSpeedMph = s.SpeedMph;
        // Stall status is stored after the pit box logic ran, so the next frame can see the moment
        // the car enters its stall.
        _previousInPitStall = (s.HasPlayerCarInPitStall && s.PlayerCarInPitStall) ||
                              s.PlayerTrackLocation == TrackLocationInPitStall;
        // Outside parade laps all pace-car latches and samples are cleared, so the next parade
        // starts fresh.
        if (s.SessionState != SessionStateParadeLaps)
        {
            _paceCarMovingAnnounced = false;
            _paceCarReadyAnnounced = false;
            _paceCarSampleLapPct = double.NaN;
            _paceCarSampleUtc = DateTime.MinValue;
            _paceCarWasMoving = false;
            _paceCarMotionConfirmSamples = 0;
        }
    }

    /// <summary>
    /// Only speaks in race sessions while the car is on track; it compares this frame's flag bits
    /// with the stored previous bits so each start signal is called on its rising edge.
    /// </summary>
    private void HandleStartAndPacingCalls(TelemetrySnapshot s)
    {
        var isRace = !string.IsNullOrWhiteSpace(s.SessionType) && s.SessionType.Contains("RACE", StringComparison.OrdinalIgnoreCase);
        if (!isRace || !s.IsOnTrack)
            return;

        var sessionFlags = s.SessionFlags;
        var paceCarOnTrack = s.SessionState == SessionStateParadeLaps &&
                             (!s.HasPaceMode || s.PaceMode is >= 0 and < PaceModeNotPacing);
        // Grid pacing shows up as the not-pacing mode with the car almost stationary; it only
        // feeds the fallback "get ready" call below.
        var officialGridPaceMode = s.HasPaceMode &&
                                  s.PaceMode == PaceModeNotPacing &&
                                  s.SpeedMph <= 2.0;
        var oneLapToGreen = (sessionFlags & SessionFlagOneLapToGreen) != 0;
        var previousOneLapToGreen = (_previousSessionFlags & SessionFlagOneLapToGreen) != 0;
        var greenHeld = (sessionFlags & SessionFlagGreenHeld) != 0;
        var previousGreenHeld = (_previousSessionFlags & SessionFlagGreenHeld) != 0;
        var startReady = (sessionFlags & SessionFlagStartReady) != 0;
        var previousStartReady = (_previousSessionFlags & SessionFlagStartReady) != 0;
        var startSet = (sessionFlags & SessionFlagStartSet) != 0;
        var previousStartSet = (_previousSessionFlags & SessionFlagStartSet) != 0;
        var startGo = (sessionFlags & SessionFlagStartGo) != 0;
        var previousStartGo = (_previousSessionFlags & SessionFlagStartGo) != 0;
        var green = (sessionFlags & SessionFlagGreen) != 0;

        // The start-ready and start-set flags are early start-sequence
        // indicators. Use them only for prep phrases.
        if (!_startSequenceReadyAnnounced && ((startReady && !previousStartReady) || (startSet && !previousStartSet)))
        {
            _voice.SpeakCue(RaceEngineerCue.StartGetReady, "Get ready. Start sequence is beginning.", priority: true);
            _startSequenceReadyAnnounced = true;
        }

        // Fallback only for official grid-pace transition; ignore while moving.
        if (officialGridPaceMode && s.SessionState == SessionStateParadeLaps &&
            _previousSessionState != SessionStateParadeLaps &&
            !_startSequenceReadyAnnounced)
        {
            _voice.SpeakCue(RaceEngineerCue.StartGetReady, "Get ready.", priority: true);
            _startSequenceReadyAnnounced = true;
        }

        // A ready call needs the car at or below 2 mph; if the pace car was already called moving,
        // the ready latch is set too and this stays silent.
        if (paceCarOnTrack && !_paceCarReadyAnnounced && s.SpeedMph <= 2d)
        {
            _voice.SpeakCue(RaceEngineerCue.StartGetReady, "Pace car ready. Be ready to roll.", priority: true);
            _paceCarReadyAnnounced = true;
        }

        var paceMoving = false;
        var lapPctSampleNow = DateTime.UtcNow;

        // Motion is measured from the pace car's lap position sampled at least 500 ms apart. Wrap
        // is handled: on a 4000 m track, 0.9995 to 0.0002 gives -0.9993, corrected to 0.0007, or
        // 2.8 m, which counts as moving.
        if (paceCarOnTrack && s.HasPaceCarPosition && s.TrackLengthMeters > 100d)
        {
            if (!double.IsFinite(_paceCarSampleLapPct))
            {
                _paceCarSampleLapPct = s.PaceCarLapDistPct;
                _paceCarSampleUtc = lapPctSampleNow;
            }
            else if (_paceCarSampleUtc == DateTime.MinValue ||
                     lapPctSampleNow - _paceCarSampleUtc >= TimeSpan.FromMilliseconds(500))
            {
                var lapPctDelta = s.PaceCarLapDistPct - _paceCarSampleLapPct;
                if (lapPctDelta > 0.5d) lapPctDelta -= 1d;
                if (lapPctDelta < -0.5d) lapPctDelta += 1d;

                var meters = Math.Abs(lapPctDelta) * s.TrackLengthMeters;
                // At least 0.75 m per sample counts; two moving samples in a row, about one
                // second, are needed before the pace car is called moving, and any still sample
                // resets the count.
                if (meters >= 0.75d)
                    _paceCarMotionConfirmSamples++;
                else
                    _paceCarMotionConfirmSamples = 0;

                paceMoving = _paceCarMotionConfirmSamples >= 2;
                _paceCarSampleLapPct = s.PaceCarLapDistPct;
                _paceCarSampleUtc = lapPctSampleNow;
            }
            else
            {
                // Between samples the last verdict is carried so paceMoving does not flicker to
                // false.
                paceMoving = _paceCarWasMoving;
            }
        }
        else if (paceCarOnTrack && s.PaceCarIdx < 0)
        {
            paceMoving = s.SpeedMph > 2d && _previousSpeedMph <= 2d;
        }

        if (paceCarOnTrack && !_paceCarMovingAnnounced && paceMoving)
        {
            _voice.SpeakCue(RaceEngineerCue.PaceCarMoving, "Pace car is moving. Close up and get in line.", priority: true);
            _paceCarMovingAnnounced = true;
            _paceCarReadyAnnounced = true;
        }

        _paceCarWasMoving = paceMoving;

        if (oneLapToGreen && !previousOneLapToGreen)
            _voice.SpeakCue(RaceEngineerCue.PaceOneLapToGreen, "One lap to green. Get ready.", priority: true);

        var paceCarJustEntered = s.PaceCarIdx >= 0 && s.PaceCarOnPitRoad && !_previousPaceCarOnPitRoad;
        if (paceCarOnTrack && (oneLapToGreen || greenHeld || startSet || startGo))
        {
            // The pace-car entry call is an extra prompt, not a substitute for GREEN.
            // Without a pace-car position, fall back to the green-held flag appearing.
            if (paceCarJustEntered || (s.PaceCarIdx < 0 && greenHeld && !previousGreenHeld))
                _voice.SpeakCue(RaceEngineerCue.PaceCarIn, "Pace car is in. Be ready.", priority: true);
        }

        _previousPaceCarOnPitRoad = s.PaceCarOnPitRoad;

        // The state stepping from parade laps to racing is the second route to green, used when
        // the start-go bit does not rise on its own.
        var raceToGreen = _previousSessionState == SessionStateParadeLaps &&
                          s.SessionState == SessionStateRacing;

        // GREEN can occur without the pace car leaving. Trigger from SessionFlags
        // or the transition from parade laps to racing.
        if ((startGo && !previousStartGo) ||
            (raceToGreen && (green || startGo)))
        {
            _raceGreenUtc = DateTime.UtcNow;
            _voice.SpeakCue(RaceEngineerCue.FlagGreen, "Green, green, green.", priority: true);
            // Clearing the latch lets a later restart announce its own start sequence.
            _startSequenceReadyAnnounced = false;
        }
    }

    /// <summary>
    /// Clears the countdown for a new pit visit. Pit-lane speed timing is only cleared when leaving
    /// pit road, so re-entering keeps any timing already in progress.
    /// </summary>
    private void ResetPitBoxApproach(bool isOnPitRoad)
    {
        _pitApproachActive = isOnPitRoad;
        _pitStopAnnounced = false;
        _lastPitBoxEtaSeconds = double.PositiveInfinity;
        _lastPitBoxDistanceMeters = double.PositiveInfinity;
        _pitApproachSpokenThresholds.Clear();
        _pitApproachDiagnosticLogged = false;

        if (!isOnPitRoad)
        {
            _pitLaneCandidateSinceUtc = DateTime.MinValue;
            _pitLaneStable = false;
        }
    }

    /// <summary>
    /// Drives the pit box countdown: it learns the stall position, calls "Stop." on entering the
    /// stall, and otherwise turns distance and speed into an ETA checked against fixed countdown
    /// thresholds.
    /// </summary>
    private void HandlePitBoxApproachCalls(TelemetrySnapshot s)
    {
        if (!s.OnPitRoad)
        {
            if (_pitApproachActive)
                ResetPitBoxApproach(isOnPitRoad: false);

            return;
        }

        if (!_pitApproachActive)
            ResetPitBoxApproach(isOnPitRoad: true);

        if (!_pitApproachDiagnosticLogged)
        {
            App.WriteDiagnostic($"Pit approach telemetry: DriverPitTrkPct={s.HasDriverPitTrackPct}/{s.DriverPitTrackPct:F6}; LapDistPct={s.HasLapDistPct}/{s.LapDistPct:F6}; TrackM={s.TrackLengthMeters:F1}; SpeedMph={s.SpeedMph:F1}; InPitStall={s.HasPlayerCarInPitStall}/{s.PlayerCarInPitStall}; PitSvStatus={s.PlayerCarPitServiceStatus}");
            _pitApproachDiagnosticLogged = true;
        }

        // The stall is recognised either by the dedicated in-stall flag or by the player's track
        // location code.
        var inExactPitStall = (s.HasPlayerCarInPitStall && s.PlayerCarInPitStall) ||
                              s.PlayerTrackLocation == TrackLocationInPitStall;

        // While the car sits in its stall, remember its lap position as the
        // stall location for this track.
        if (inExactPitStall && s.HasLapDistPct && s.LapDistPct is >= 0d and <= 1d)
        {
            _learnedPitStallLapPct = s.LapDistPct;
            _learnedPitStallTrack = s.TrackName ?? string.Empty;
        }

        // Entering the stall is the authoritative "Stop." call.
        if (inExactPitStall && !_previousInPitStall && !_pitStopAnnounced)
        {
            App.WriteDiagnostic($"Pit approach call: {RaceEngineerCue.PitBoxStop}; authoritativeInStall=true; speedMph={s.SpeedMph:F1}; pitSvStatus={s.PlayerCarPitServiceStatus}");
            _voice.SpeakCue(RaceEngineerCue.PitBoxStop, "Stop.", priority: true);
            _pitStopAnnounced = true;
            // Returns so the ETA countdown cannot speak on the same frame as the authoritative
            // stop.
            return;
        }

        // Time-based, distance-confirmed pit-box callouts.
        if (!s.HasLapDistPct || s.TrackLengthMeters <= 100d || s.LapDistPct is < 0d or > 1d)
            return;

        // The telemetry stall position is preferred; the learned position is only used when it was
        // recorded at a track with the same name, ignoring case.
        var learnedAtCurrentTrack = string.Equals(_learnedPitStallTrack, s.TrackName ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        var targetPct = s.HasDriverPitTrackPct && s.DriverPitTrackPct is >= 0d and <= 1d
            ? s.DriverPitTrackPct
            : learnedAtCurrentTrack ? _learnedPitStallLapPct : double.NaN;

        if (!double.IsFinite(targetPct) || targetPct is < 0d or > 1d)
            return;

        // Converts mph to m/s (1 mph is 0.44704 m/s); below 0.75 m/s, about 1.7 mph, the ETA would
        // be meaningless, so nothing is called.
        var speedMetersPerSecond = s.SpeedMph * 0.44704d;
        if (speedMetersPerSecond < 0.75d)
            return;

        // Distance runs forward only, wrapping past the line: a target of 0.02 with the car at
        // 0.98 gives 0.04 of a lap, or 160 m on a 4000 m track.
        var forwardLapPct = targetPct - s.LapDistPct;
        if (forwardLapPct < 0d)
            forwardLapPct += 1d;

        var distanceMeters = forwardLapPct * s.TrackLengthMeters;
        // A box more than 450 m ahead is too far for countdown calls, so the frame is ignored.
        if (!double.IsFinite(distanceMeters) || distanceMeters is < 0d or > 450d)
            return;

        var etaSeconds = distanceMeters / speedMetersPerSecond;
        if (!double.IsFinite(etaSeconds) || etaSeconds is < 0d or > 20d)
        {
            // An ETA beyond 20 s is still recorded, so a later drop below 15 s is seen as crossing
            // that threshold.
            _lastPitBoxEtaSeconds = etaSeconds;
            return;
        }

        // Call "Stop" when the car is within 1.5m of the target.
        if (!_pitStopAnnounced && distanceMeters <= 1.5d)
        {
            LogPitApproachCall(RaceEngineerCue.PitBoxStop, s, distanceMeters, etaSeconds);
            _voice.SpeakCue(RaceEngineerCue.PitBoxStop, "Stop.", priority: true);
            _pitStopAnnounced = true;
            _lastPitBoxEtaSeconds = etaSeconds;
            return;
        }

        // Normal pit-road feeder callouts. Each fires once when ETA first crosses
        // its boundary. Do not require the car to slow first.
        var announcements = new[]
        {
            (Seconds: 15, Cue: RaceEngineerCue.PitBoxComing,  Text: "Pit box coming up."),
            (Seconds: 10, Cue: RaceEngineerCue.PitBoxTen,     Text: "Pit box in ten."),
            (Seconds: 5,  Cue: RaceEngineerCue.PitBoxFive,    Text: "Five."),
            (Seconds: 3,  Cue: RaceEngineerCue.PitBoxThree,   Text: "Three."),
            (Seconds: 2,  Cue: RaceEngineerCue.PitBoxTwo,     Text: "Two."),
            (Seconds: 1,  Cue: RaceEngineerCue.PitBoxOne,     Text: "One."),
        };

        // Finds the smallest threshold the ETA passed through since the last frame and has not yet
        // spoken. Going from 11 s to 4.2 s passes 10 and 5, so "Five." is chosen.
        var crossed = announcements
            .Where(x => etaSeconds <= x.Seconds && _lastPitBoxEtaSeconds > x.Seconds && !_pitApproachSpokenThresholds.Contains(x.Seconds))
            .OrderBy(x => x.Seconds)
            .FirstOrDefault();

        // The default tuple from FirstOrDefault has Seconds 0, which means no threshold was
        // crossed.
        if (crossed.Seconds > 0)
        {
            // If a tick jumps multiple boundaries, mark all skipped countdown
            // numbers as handled and announce only the nearest/smallest one.
            foreach (var number in announcements.Where(x => x.Seconds >= crossed.Seconds))
                _pitApproachSpokenThresholds.Add(number.Seconds);

            LogPitApproachCall(crossed.Cue, s, distanceMeters, etaSeconds);
            _voice.SpeakCue(crossed.Cue, crossed.Text, priority: true);
        }

        // Stored on every frame that reaches here, so the next frame measures crossings from this
        // ETA.
        _lastPitBoxEtaSeconds = etaSeconds;
    }

    /// <summary>
    /// Writes the distance, ETA, speed and stall positions behind each countdown call to the
    /// diagnostic log.
    /// </summary>
    private void LogPitApproachCall(RaceEngineerCue cue, TelemetrySnapshot s, double distanceMeters, double etaSeconds)
    {
        App.WriteDiagnostic($"Pit approach call: {cue}; distanceM={distanceMeters:F1}; etaS={etaSeconds:F2}; speedMph={s.SpeedMph:F1}; stallPct={s.DriverPitTrackPct:F6}; learnedStallPct={_learnedPitStallLapPct:F6}; carPct={s.LapDistPct:F6}; trackLoc={s.PlayerTrackLocation}; inStall={s.PlayerCarInPitStall}");
    }

    /// <summary>
    /// Turns the left/right proximity state into spotter calls with a 500 ms debounce, periodic
    /// "still there" repeats, and a separate rear-pressure warning, all only during green racing at
    /// speed.
    /// </summary>
    private void HandleSpotter(TelemetrySnapshot s)
    {
        var eligible = s.IsOnTrack && !s.OnPitRoad && s.SpeedMph >= 15d &&
                       s.PlayerTrackLocation is not (TrackLocationInPitStall or TrackLocationApproachingPits) &&
                       s.HasCarLeftRight && SpotterRaceStateEligible(s);
        // When not eligible, the state is forced to Off so that the bookkeeping below treats it as
        // clear.
        var state = eligible && s.CarLeftRight is >= 0 and <= CarLeftRightTwoRight ? s.CarLeftRight : CarLeftRightOff;
        if (SpotterLeftActive(state) || SpotterRightActive(state))
        {
            // iRacing's left/right state is lateral/semantic, not a Euclidean radius.
            // A real side car must also overlap both in reported race-lap position and
            // timing. Some long-corner pairs can report a lateral state with LapDistPct
            // or timing differences that make the audio sound too far away to be useful.
            if (!HasPlausibleSideOverlap(s))
                state = CarLeftRightOff;
        }

        // Rear awareness is deliberately separate from left/right spotter audio.
        var rearPressureEligible = RearPressureEligible(s);
        // Picks the nearest on-track car behind: the least negative gap below -0.05 s.
        var rearPressureCar = rearPressureEligible
            ? s.RelativeCars
                .Where(x => !x.IsPlayer && !x.OnPitRoad && x.TrackLocation == TrackLocationOnTrack && x.GapSeconds < -0.05d)
                .OrderByDescending(x => x.GapSeconds)
                .FirstOrDefault()
            : null;
        var now = DateTime.UtcNow;
        // Rear pressure needs that car within 0.4 s behind; its timer restarts whenever the
        // nearest car changes, so a sustained warning is always about one car.
        var rearPressureCandidate = eligible && rearPressureEligible && rearPressureCar is not null && rearPressureCar.GapSeconds >= -0.4d;

        if (rearPressureCandidate && rearPressureCar is not null)
        {
            if (_rearPressureCandidateCarIdx != rearPressureCar.CarIdx)
            {
                _rearPressureCandidateCarIdx = rearPressureCar.CarIdx;
                _rearPressureCandidateSinceUtc = now;
            }
        }
        else
        {
            _rearPressureCandidateCarIdx = -1;
            _rearPressureCandidateSinceUtc = DateTime.MinValue;
        }

        // Pressure must last 850 ms before it counts.
        var sustainedRearPressure = rearPressureCandidate
            && _rearPressureCandidateSinceUtc != DateTime.MinValue
            && now - _rearPressureCandidateSinceUtc >= TimeSpan.FromMilliseconds(850);

        // The first eligible frame only seeds state, so an overlap already in progress is not
        // called.
        if (!_spotterStateInitialized)
        {
            _previousSpotterState = state;
            _spotterCandidateState = state;
            _spotterCandidateSinceUtc = DateTime.UtcNow;
            _rearClose = sustainedRearPressure;
            _lastSpotterRepeatUtc = DateTime.UtcNow;
            _spotterStateInitialized = true;
            return;
        }

        // Leaving eligibility resets to Off silently; when eligibility returns with a car
        // alongside, that car is called as new.
        if (!eligible)
        {
            _previousSpotterState = CarLeftRightOff;
            _spotterCandidateState = CarLeftRightOff;
            _spotterCandidateSinceUtc = DateTime.UtcNow;
            _rearClose = false;
            _lastSpotterRepeatUtc = DateTime.UtcNow;
            return;
        }

        // While muted or silenced the side and rear states are tracked without speaking, so
        // resuming does not call an overlap that was already there.
        if (!_voiceEnabled || !_voice.IsAvailable || _spotterSilenced)
        {
            _previousSpotterState = state;
            _rearClose = sustainedRearPressure;
            return;
        }

        var spotterNow = DateTime.UtcNow;
        // A new state must be seen on a later frame and held for 500 ms. From Off to Left at time
        // 0, the 250 ms tick returns early and the 500 ms tick says "Car left"; a side that
        // flickers for one tick is never called.
        if (state != _spotterCandidateState)
        {
            _spotterCandidateState = state;
            _spotterCandidateSinceUtc = spotterNow;
            return;
        }

        if (state != _previousSpotterState && spotterNow - _spotterCandidateSinceUtc < TimeSpan.FromMilliseconds(500))
            return;

        var previousLeft = SpotterLeftActive(_previousSpotterState);
        var previousRight = SpotterRightActive(_previousSpotterState);
        var currentLeft = SpotterLeftActive(state);
        var currentRight = SpotterRightActive(state);
        var transition = state != _previousSpotterState;

        // Multi-car states are called first, then all clear when both sides empty at once, then
        // new cars left or right, then single-side clears.
        if (transition)
        {
            if (state == CarLeftRightThreeWide)
                _voice.SpeakCue(RaceEngineerCue.SpotterThreeWide, "Three wide. You are in the middle.", priority: true);
            else if (state == CarLeftRightTwoLeft)
                _voice.SpeakCue(RaceEngineerCue.SpotterTwoLeft, "Two cars left.", priority: true);
            else if (state == CarLeftRightTwoRight)
                _voice.SpeakCue(RaceEngineerCue.SpotterTwoRight, "Two cars right.", priority: true);
            else if (previousLeft && previousRight && !currentLeft && !currentRight)
                _voice.SpeakCue(RaceEngineerCue.SpotterAllClear, "All clear.", priority: true);
            else if (!previousLeft && currentLeft)
                _voice.SpeakCue(RaceEngineerCue.SpotterCarLeft, "Car left.", priority: true);
            else if (!previousRight && currentRight)
                _voice.SpeakCue(RaceEngineerCue.SpotterCarRight, "Car right.", priority: true);
            else if (previousLeft && !currentLeft)
                _voice.SpeakCue(RaceEngineerCue.SpotterClearLeft, "Clear left.", priority: true);
            else if (previousRight && !currentRight)
                _voice.SpeakCue(RaceEngineerCue.SpotterClearRight, "Clear right.", priority: true);

            _lastSpotterRepeatUtc = spotterNow;
        }
        else if (currentLeft ^ currentRight)
        {
            if (spotterNow - _lastSpotterRepeatUtc >= SpotterRepeatInterval())
            {
                var text = currentLeft
                    ? "Hold your line. Still there left."
                    : "Hold your line. Still there right.";
                _voice.SpeakCue(currentLeft ? RaceEngineerCue.SpotterStillLeft : RaceEngineerCue.SpotterStillRight,
                    text,
                    priority: true);
                _lastSpotterRepeatUtc = spotterNow;
            }
        }

        if (rearPressureEligible)
        {
            // Rear calls only play when no side car is present and no side call was made this
            // frame, so they never talk over the side spotter.
            if (!transition && !currentLeft && !currentRight && sustainedRearPressure && !_rearClose)
            {
                _rearWarningVariant++;
                _voice.SpeakCue(RaceEngineerCue.SpotterCarBehind, "Car close behind.", priority: true);
            }
            else if (!transition && !currentLeft && !currentRight && !sustainedRearPressure && _rearClose)
                _voice.SpeakCue(RaceEngineerCue.SpotterRearClear, "Rear clear.", priority: true);
        }

        _previousSpotterState = state;
        // Rear state is dropped whenever rear pressure is ineligible, so a caution always ends it
        // silently.
        _rearClose = rearPressureEligible && sustainedRearPressure;
    }

    /// <summary>
    /// Spotter calls need the racing state, a session type containing RACE, and none of the
    /// caution, yellow, red, checkered, green-held or one-lap-to-green bits.
    /// </summary>
    private static bool SpotterRaceStateEligible(TelemetrySnapshot s)
    {
        if (s.SessionState != SessionStateRacing) return false;
        if (string.IsNullOrWhiteSpace(s.SessionType) || !s.SessionType.Contains("RACE", StringComparison.OrdinalIgnoreCase)) return false;
        var blockedFlags = SessionFlagCautionWaving |
                           SessionFlagCaution |
                           SessionFlagGreenHeld |
                           SessionFlagOneLapToGreen |
                           SessionFlagYellowWaving |
                           SessionFlagRed |
                           SessionFlagYellow |
                           SessionFlagCheckered;
        return (s.SessionFlags & blockedFlags) == 0;
    }

    /// <summary>
    /// Like the spotter rule but also checks the player's car, and does not block the green-held or
    /// one-lap-to-green bits.
    /// </summary>
    private static bool RearPressureEligible(TelemetrySnapshot s)
    {
        if (s.SessionState != SessionStateRacing || !s.IsOnTrack || s.OnPitRoad || s.SpeedMph < 15d)
            return false;
        if (string.IsNullOrWhiteSpace(s.SessionType) || !s.SessionType.Contains("RACE", StringComparison.OrdinalIgnoreCase))
            return false;

        var blockedFlags = SessionFlagCautionWaving |
                           SessionFlagCaution |
                           SessionFlagYellowWaving |
                           SessionFlagRed |
                           SessionFlagYellow |
                           SessionFlagCheckered;
        return (s.SessionFlags & blockedFlags) == 0;
    }

    /// <summary>
    /// Random interval between the chatter level's bounds, for example 3.6 to 5.1 s at normal
    /// chatter, so repeats do not sound mechanical.
    /// </summary>
    private TimeSpan SpotterRepeatInterval()
    {
        var (min, max) = _chatterLevel switch
        {
            CrewChiefChatterLevel.Off => (5.4, 7.2),
            CrewChiefChatterLevel.Chatty => (2.6, 3.8),
            _ => (3.6, 5.1),
        };
        return TimeSpan.FromSeconds(min + Random.Shared.NextDouble() * (max - min));
    }

    /// <summary>
    /// After leaving pit road: traffic within 2.5 s behind gets a warning, cars visible but none
    /// that close give "pit exit clear" once 1.5 s have passed since the exit, and no visible cars
    /// for 3 s ends the check silently.
    /// </summary>
    private void UpdatePitExitStatus(TelemetrySnapshot s)
    {
        // While the spotter is silenced the pending flag stays set, so the check continues once it
        // is resumed.
        if (!_pitExitStatusPending || _spotterSilenced)
            return;

        if (s.OnPitRoad)
        {
            _pitExitStatusPending = false;
            _pitExitCandidateSinceUtc = DateTime.MinValue;
            return;
        }

        // Waits until the car is back on the racing surface above 10 mph, so blend-line calls are
        // not made while still rolling out.
        if (!s.IsOnTrack || s.PlayerTrackLocation != TrackLocationOnTrack || s.SpeedMph < 10d)
            return;

        var carBehind = s.RelativeCars
            .Where(x => !x.IsPlayer && !x.OnPitRoad && x.TrackLocation == TrackLocationOnTrack && x.GapSeconds < -0.05d)
            .OrderByDescending(x => x.GapSeconds)
            .FirstOrDefault();

        if (carBehind is not null && carBehind.GapSeconds >= -2.5d)
        {
            _voice.SpeakCue(RaceEngineerCue.PitExitTraffic, "Traffic approaching. Hold the blend line.", priority: true);
            _pitExitStatusPending = false;
            _pitExitCandidateSinceUtc = DateTime.MinValue;
            return;
        }

        var visibleRelativeCar = s.RelativeCars.Any(x =>
            !x.IsPlayer &&
            !x.OnPitRoad &&
            x.TrackLocation == TrackLocationOnTrack &&
            double.IsFinite(x.GapSeconds));

        if (!visibleRelativeCar)
        {
            if (_pitExitCandidateSinceUtc != DateTime.MinValue && DateTime.UtcNow - _pitExitCandidateSinceUtc >= TimeSpan.FromSeconds(3))
            {
                _pitExitStatusPending = false;
                _pitExitCandidateSinceUtc = DateTime.MinValue;
            }
            return;
        }

        if (_pitExitCandidateSinceUtc != DateTime.MinValue && DateTime.UtcNow - _pitExitCandidateSinceUtc >= TimeSpan.FromMilliseconds(1500))
        {
            _voice.SpeakCue(RaceEngineerCue.PitExitClear, "Pit exit clear. Get back into rhythm.", priority: true);
            _pitExitStatusPending = false;
            _pitExitCandidateSinceUtc = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Packs lap, position, pace, tire wear, a clean-flag flag (no flag or GREEN) and a
    /// side-overlap flag into a context for the Driver DNA provider.
    /// </summary>
    private IEnumerable<DriverDnaCoachingObservation> CurrentDriverDnaObservations(TelemetrySnapshot s)
    {
        var context = new SpotterCoachingContext(
            s.TrackName,
            s.CarName,
            s.Lap,
            s.Position,
            s.Delta,
            s.LastLapTime,
            s.BestLapTime,
            s.LfTireWearPercent,
            s.RfTireWearPercent,
            s.LrTireWearPercent,
            s.RrTireWearPercent,
            NormalizeFlag(s.FlagText) is "" or "GREEN",
            s.OnPitRoad,
            s.HasCarLeftRight &&
            (SpotterLeftActive(s.CarLeftRight) || SpotterRightActive(s.CarLeftRight)));

        return _driverDna.GetObservations(context);
    }

    /// <summary>
    /// Qualifying counts as solo when no other on-track car is within 12 s in either direction,
    /// which mutes all traffic awareness calls.
    /// </summary>
    private static bool IsSoloQualifying(TelemetrySnapshot s)
    {
        if (string.IsNullOrWhiteSpace(s.SessionType) ||
            !s.SessionType.Contains("QUAL", StringComparison.OrdinalIgnoreCase))
            return false;

        return !s.RelativeCars.Any(x =>
            !x.IsPlayer &&
            !x.OnPitRoad &&
            x.TrackLocation == TrackLocationOnTrack &&
            Math.Abs(x.GapSeconds) <= 12d);
    }

    private static bool SpotterLeftActive(int state) => state is CarLeftRightLeft or CarLeftRightTwoLeft or CarLeftRightThreeWide;
    private static bool SpotterRightActive(int state) => state is CarLeftRightRight or CarLeftRightTwoRight or CarLeftRightThreeWide;

    /// <summary>
    /// Confirms a side call with an on-track car close in both lap position and timing. With lap
    /// data it needs at most 5 m and 0.2 s; on a 4000 m track 5 m is 0.00125 of a lap. Without lap
    /// data any car within 0.12 s counts.
    /// </summary>
    private static bool HasPlausibleSideOverlap(TelemetrySnapshot s)
    {
        var nearSideCars = s.RelativeCars
            .Where(x => !x.IsPlayer && !x.OnPitRoad && x.TrackLocation == TrackLocationOnTrack);

        if (s.HasLapDistPct && s.TrackLengthMeters > 100 && s.LapDistPct is >= 0 and <= 1)
        {
            foreach (var car in nearSideCars)
            {
                // Cars without a valid lap position are skipped rather than compared.
                if (car.LapDistPct is < 0 or > 1)
                    continue;

                var lapDelta = car.LapDistPct - s.LapDistPct;
                // Wraps the lap difference to -0.5 to 0.5 so cars either side of the line compare
                // correctly.
                if (lapDelta > 0.5) lapDelta -= 1;
                if (lapDelta < -0.5) lapDelta += 1;
                var metersApart = Math.Abs(lapDelta * s.TrackLengthMeters);

                // 5m is a conservative real-track box: close enough for a true
                // side spotter call, far enough to suppress pit/traffic near misses.
                if (metersApart <= 5.0 && Math.Abs(car.GapSeconds) <= 0.2d)
                    return true;
            }

            return false;
        }

        return nearSideCars.Any(x => Math.Abs(x.GapSeconds) <= 0.12d);
    }

    /// <summary>
    /// Rebuilds race awareness for a new session key, on the first frame, and when the voice is
    /// re-enabled: it clears milestone and pit tracking, then seeds per-car states from this
    /// snapshot.
    /// </summary>
    private void InitializeRaceAwareness(TelemetrySnapshot s)
    {
        _awarenessSessionKey = AwarenessSessionKey(s);
        _awarenessInitialized = true;
        _previousLapsRemaining = Math.Max(0, s.SessionLapsRemaining);
        _previousSessionTimeRemaining = Math.Max(0d, s.SessionTimeRemaining);
        _spokenRaceMilestones.Clear();
        _previousRelativePitState.Clear();
        _previousRelativeTrackLocation.Clear();
        _relativePitCandidateSinceUtc.Clear();
        _confirmedRelativePitCars.Clear();
        _relativePitEntryCandidateSinceUtc.Clear();
        _relativePitExitCandidateSinceUtc.Clear();
        _announcedPitEntryCars.Clear();
        _announcedPitExitCars.Clear();
        _lastSlowCarWarningUtc.Clear();
        _slowCarCandidateSinceUtc.Clear();
        _racingSurfaceCandidateSinceUtc.Clear();
        // Seeding current pit and track states means cars already on pit lane or off track do not
        // count as new transitions.
        foreach (var car in s.RelativeCars)
        {
            _previousRelativePitState[car.CarIdx] = car.OnPitRoad;
            _previousRelativeTrackLocation[car.CarIdx] = car.TrackLocation;
        }
        _stablePosition = Math.Max(0, s.Position);
        _positionCandidate = _stablePosition;
        _positionCandidateSinceUtc = DateTime.UtcNow;
        _aheadSampleCarIdx = -1;
        _behindSampleCarIdx = -1;
        _aheadSampleUtc = DateTime.MinValue;
        _behindSampleUtc = DateTime.MinValue;
        _lastAmbientAwarenessUtc = DateTime.MinValue;
        _lastPitSpeedWarningUtc = DateTime.MinValue;
        // The pace reference starts from the simulator's best lap, or zero when none exists yet.
        _verifiedBestLapTime = s.BestLapTime > 0d ? s.BestLapTime : 0d;
        _startSequenceReadyAnnounced = false;
    }

    /// <summary>
    /// Returns true when it spoke a cue. It tracks other cars' pit and off-track transitions, race
    /// milestones, position changes and closing gaps, then speaks at most one call in a fixed
    /// priority order.
    /// </summary>
    private bool HandleRaceAwareness(TelemetrySnapshot s)
    {
        var sessionKey = AwarenessSessionKey(s);
        // A session key change rebuilds state and returns without speaking, so values carried over
        // from the old session never trigger calls.
        if (!_awarenessInitialized || !sessionKey.Equals(_awarenessSessionKey, StringComparison.Ordinal))
        {
            InitializeRaceAwareness(s);
            return false;
        }

        var now = DateTime.UtcNow;
        var leaderPitting = false;
        var carAheadPitting = false;
        var carAheadOffTrack = false;
        var inRaceGreen = !string.IsNullOrWhiteSpace(s.SessionType) &&
                          s.SessionType.Contains("RACE", StringComparison.OrdinalIgnoreCase) &&
                          s.SessionState == SessionStateRacing &&
                          s.IsOnTrack;

        if (inRaceGreen)
        {
            foreach (var car in s.RelativeCars)
            {
                if (car.IsPlayer) continue;

                // A car seen for the first time takes its current values as its previous ones, so
                // it cannot produce a transition.
                var wasOnPit = _previousRelativePitState.TryGetValue(car.CarIdx, out var previousOnPit) ? previousOnPit : car.OnPitRoad;
                var previousTrackLocation = _previousRelativeTrackLocation.TryGetValue(car.CarIdx, out var priorLocation) ? priorLocation : car.TrackLocation;
                var nowOnPitLane = car.OnPitRoad && car.TrackLocation is TrackLocationApproachingPits or TrackLocationInPitStall;

                // Precise: the car moves from the racing surface onto pit lane and
                // stays there for a moment before it counts.
                if (!wasOnPit && previousTrackLocation == TrackLocationOnTrack && nowOnPitLane)
                {
                    _relativePitCandidateSinceUtc[car.CarIdx] = now;
                    _confirmedRelativePitCars.Remove(car.CarIdx);
                }
                else if (nowOnPitLane &&
                         _relativePitCandidateSinceUtc.TryGetValue(car.CarIdx, out var candidateSince) &&
                         !_confirmedRelativePitCars.Contains(car.CarIdx) &&
                         now - candidateSince >= TimeSpan.FromMilliseconds(SingleTickPitFlipGapMs))
                {
                    _confirmedRelativePitCars.Add(car.CarIdx);
                    if (car.Position == 1 && Math.Abs(car.GapSeconds) <= 10d)
                        leaderPitting = true;
                    else if (car.GapSeconds > 0.05d && car.GapSeconds <= 2.5d)
                        carAheadPitting = true;
                }
                else if (!nowOnPitLane)
                {
                    _relativePitCandidateSinceUtc.Remove(car.CarIdx);
                    _confirmedRelativePitCars.Remove(car.CarIdx);
                }

                // Loose: a car just ahead has left the racing surface.
                if (!car.OnPitRoad && car.TrackLocation == TrackLocationOffTrack &&
                    previousTrackLocation != TrackLocationOffTrack &&
                    car.GapSeconds > 0.05 && car.GapSeconds <= 2.5)
                {
                    carAheadOffTrack = true;
                }
            }
        }

        // Previous states are stored for every car, including frames outside green, so the next
        // green frame compares against fresh values.
        foreach (var car in s.RelativeCars)
        {
            _previousRelativePitState[car.CarIdx] = car.OnPitRoad;
            _previousRelativeTrackLocation[car.CarIdx] = car.TrackLocation;
        }

        var previousLapsRemaining = _previousLapsRemaining;
        var lapsRemaining = Math.Max(0, s.SessionLapsRemaining);
        var previousTimeRemaining = _previousSessionTimeRemaining;
        var timeRemaining = Math.Max(0d, s.SessionTimeRemaining);
        _previousLapsRemaining = lapsRemaining;
        _previousSessionTimeRemaining = timeRemaining;

        var halfway = false;
        var tenLaps = false;
        var fiveLaps = false;
        var twoLaps = false;
        var fiveMinutes = false;
        var twoMinutes = false;
        // Lap-based sessions use lap milestones and timed sessions use minute milestones. Halfway
        // is skipped when it equals 2, 5 or 10 so it is not announced twice; 30 laps gives halfway
        // at 15, and 31 also gives 15 through integer division.
        if (inRaceGreen && s.SessionTotalLaps > 0 && previousLapsRemaining > 0 && lapsRemaining > 0)
        {
            tenLaps = CrossedLapThreshold(previousLapsRemaining, lapsRemaining, 10);
            fiveLaps = CrossedLapThreshold(previousLapsRemaining, lapsRemaining, 5);
            twoLaps = CrossedLapThreshold(previousLapsRemaining, lapsRemaining, 2);
            var halfLaps = Math.Max(1, s.SessionTotalLaps / 2);
            if (halfLaps is not (2 or 5 or 10))
                halfway = CrossedLapThreshold(previousLapsRemaining, lapsRemaining, halfLaps);
        }
        else if (inRaceGreen && s.SessionTotalLaps <= 0 && previousTimeRemaining > 0d && timeRemaining > 0d)
        {
            fiveMinutes = CrossedTimeThreshold(previousTimeRemaining, timeRemaining, 300d);
            twoMinutes = CrossedTimeThreshold(previousTimeRemaining, timeRemaining, 120d);
        }

        // A new position must hold for two seconds before it becomes stable, and only a one-place
        // change is called: P5 to P4 held for 2 s is a gain, while P5 to P3 updates silently.
        var positionGained = false;
        var positionLost = false;
        if (s.Position > 0)
        {
            if (_stablePosition <= 0)
            {
                _stablePosition = s.Position;
                _positionCandidate = s.Position;
                _positionCandidateSinceUtc = now;
            }
            else if (s.Position != _positionCandidate)
            {
                _positionCandidate = s.Position;
                _positionCandidateSinceUtc = now;
            }
            else if (_positionCandidate != _stablePosition && now - _positionCandidateSinceUtc >= TimeSpan.FromSeconds(2))
            {
                var previousPosition = _stablePosition;
                _stablePosition = _positionCandidate;
                var delta = previousPosition - _stablePosition;
                if (inRaceGreen && !s.OnPitRoad && s.Lap > 0 && delta == 1)
                    positionGained = true;
                else if (inRaceGreen && !s.OnPitRoad && s.Lap > 0 && delta == -1)
                    positionLost = true;
            }
        }

        var gapClosingAhead = false;
        var gapClosingBehind = false;
        // Racing-surface timestamps are kept for each car; a car that leaves the surface loses its
        // timestamp and must wait 1.25 s again.
        foreach (var car in s.RelativeCars.Where(x => !x.IsPlayer))
        {
            if (!car.OnPitRoad && car.TrackLocation == TrackLocationOnTrack)
            {
                if (!_racingSurfaceCandidateSinceUtc.ContainsKey(car.CarIdx))
                    _racingSurfaceCandidateSinceUtc[car.CarIdx] = now;
            }
            else
            {
                _racingSurfaceCandidateSinceUtc.Remove(car.CarIdx);
            }
        }

        // The nearest car 0.4 to 3.0 s ahead, and below the nearest 0.4 to 3.0 s behind,
        // considering only cars settled on the racing surface.
        RelativeCarSnapshot? ahead = s.RelativeCars
            .Where(car => !car.IsPlayer && !car.OnPitRoad && car.TrackLocation == TrackLocationOnTrack &&
                          _racingSurfaceCandidateSinceUtc.TryGetValue(car.CarIdx, out var seen) &&
                          now - seen >= TimeSpan.FromMilliseconds(1250))
            .Where(car => car.GapSeconds >= 0.4 && car.GapSeconds <= 3.0)
            .OrderBy(car => car.GapSeconds)
            .FirstOrDefault();

        RelativeCarSnapshot? behind = s.RelativeCars
            .Where(car => !car.IsPlayer && !car.OnPitRoad && car.TrackLocation == TrackLocationOnTrack &&
                          _racingSurfaceCandidateSinceUtc.TryGetValue(car.CarIdx, out var seen) &&
                          now - seen >= TimeSpan.FromMilliseconds(1250))
            .Where(car => car.GapSeconds <= -0.4 && car.GapSeconds >= -3.0)
            .OrderByDescending(car => car.GapSeconds)
            .FirstOrDefault();

        // Samples the ahead gap every three seconds; if the same car's gap shrank by at least 0.35
        // s, for example 2.1 s down to 1.7 s, the player is closing.
        if (_aheadSampleUtc == DateTime.MinValue || now - _aheadSampleUtc >= TimeSpan.FromSeconds(3))
        {
            if (ahead is not null)
            {
                if (_aheadSampleCarIdx == ahead.CarIdx && _aheadSampleUtc != DateTime.MinValue &&
                    _aheadSampleGap - ahead.GapSeconds >= 0.35)
                    gapClosingAhead = true;
                _aheadSampleCarIdx = ahead.CarIdx;
                _aheadSampleGap = ahead.GapSeconds;
                _aheadSampleUtc = now;
            }
            else { _aheadSampleCarIdx = -1; _aheadSampleUtc = now; }
        }

        // Gaps behind are negative, so closing means the value rises: -2.0 to -1.6 is 0.4 s
        // closer.
        if (_behindSampleUtc == DateTime.MinValue || now - _behindSampleUtc >= TimeSpan.FromSeconds(3))
        {
            if (behind is not null)
            {
                if (_behindSampleCarIdx == behind.CarIdx && _behindSampleUtc != DateTime.MinValue &&
                    behind.GapSeconds - _behindSampleGap >= 0.35)
                    gapClosingBehind = true;
                _behindSampleCarIdx = behind.CarIdx;
                _behindSampleGap = behind.GapSeconds;
                _behindSampleUtc = now;
            }
            else { _behindSampleCarIdx = -1; _behindSampleUtc = now; }
        }

        // All tracking above runs regardless of race state so histories stay current; the calls
        // below only happen during green racing on track.
        if (!inRaceGreen) return false;

        // Pit speed warnings need the car on pit lane for 750 ms, more than 1 mph over the limit,
        // and 5 s since the last warning.
        if (s.OnPitRoad && s.PlayerTrackLocation is TrackLocationApproachingPits or TrackLocationInPitStall)
        {
            if (_pitLaneCandidateSinceUtc == DateTime.MinValue)
                _pitLaneCandidateSinceUtc = now;

            _pitLaneStable = now - _pitLaneCandidateSinceUtc >= TimeSpan.FromMilliseconds(750);
        }
        else
        {
            _pitLaneCandidateSinceUtc = DateTime.MinValue;
            _pitLaneStable = false;
        }

        if (_pitLaneStable && s.PitSpeedLimitMph > 0d && s.SpeedMph > s.PitSpeedLimitMph + 1d &&
            now - _lastPitSpeedWarningUtc >= TimeSpan.FromSeconds(5))
        {
            _lastPitSpeedWarningUtc = now;
            _voice.SpeakCue(RaceEngineerCue.PitSpeedWarning, "Watch your pit speed.", priority: true);
            return true;
        }

        // Only one call per frame, in this order: pit speed, car off ahead, lap or time milestones
        // from the closest to the finish, leader pitting, car ahead pitting, position change, gap
        // closing.
        if (!_spotterSilenced && carAheadOffTrack)
        {
            _voice.SpeakCue(RaceEngineerCue.SpotterOffTrackAhead, "Car off track ahead. Stay alert.", priority: true);
            return true;
        }

        // Each milestone key can be added once per session key, so every milestone is called at
        // most once.
        if (twoLaps && _spokenRaceMilestones.Add("2L"))
        {
            _voice.SpeakCue(RaceEngineerCue.RaceTwoToGo, "Two laps to go.");
            return true;
        }
        if (fiveLaps && _spokenRaceMilestones.Add("5L"))
        {
            _voice.SpeakCue(RaceEngineerCue.RaceFiveToGo, "Five laps to go.");
            return true;
        }
        if (tenLaps && _spokenRaceMilestones.Add("10L"))
        {
            _voice.SpeakCue(RaceEngineerCue.RaceTenToGo, "Ten laps to go.");
            return true;
        }
        if (halfway && _spokenRaceMilestones.Add("HALF"))
        {
            _voice.SpeakCue(RaceEngineerCue.RaceHalfway, "Halfway home. Keep digging.");
            return true;
        }
        if (twoMinutes && _spokenRaceMilestones.Add("2M"))
        {
            _voice.SpeakCue(RaceEngineerCue.RaceTwoMinutes, "Two minutes remaining.");
            return true;
        }
        if (fiveMinutes && _spokenRaceMilestones.Add("5M"))
        {
            _voice.SpeakCue(RaceEngineerCue.RaceFiveMinutes, "Five minutes remaining.");
            return true;
        }

        // Leader pitting ignores the ambient cooldown but restarts it, which holds back the other
        // ambient calls for eight seconds.
        if (!_spotterSilenced && leaderPitting && _chatterLevel != CrewChiefChatterLevel.Off)
        {
            _voice.SpeakCue(RaceEngineerCue.SpotterLeaderPitting, "Leader is on pit road.");
            _lastAmbientAwarenessUtc = now;
            return true;
        }

        if (!_spotterSilenced && _chatterLevel != CrewChiefChatterLevel.Off &&
            carAheadPitting && now - _lastAmbientAwarenessUtc >= TimeSpan.FromSeconds(8))
        {
            _voice.SpeakCue(RaceEngineerCue.SpotterCarAheadPitting, "Car ahead is pitting.");
            _lastAmbientAwarenessUtc = now;
            return true;
        }

        if (_chatterLevel != CrewChiefChatterLevel.Off && positionGained && now - _lastAmbientAwarenessUtc >= TimeSpan.FromSeconds(8))
        {
            _voice.SpeakCue(RaceEngineerCue.PositionGain, "One spot gained. Keep going.");
            _lastAmbientAwarenessUtc = now;
            return true;
        }

        if (_chatterLevel != CrewChiefChatterLevel.Off && positionLost && now - _lastAmbientAwarenessUtc >= TimeSpan.FromSeconds(8))
        {
            _voice.SpeakCue(RaceEngineerCue.PositionLoss, "Lost a spot. Stay with them.");
            _lastAmbientAwarenessUtc = now;
            return true;
        }

        // Gap-closing calls wait at least 60 s (chatty) or 150 s (otherwise) since any ambient
        // call, and never during a side overlap, a non-green flag or on pit road.
        var spotterPriority = s.HasCarLeftRight && (SpotterLeftActive(s.CarLeftRight) || SpotterRightActive(s.CarLeftRight));
        var cleanRaceFlag = NormalizeFlag(s.FlagText) is "" or "GREEN";
        var trafficInterval = _chatterLevel == CrewChiefChatterLevel.Chatty
            ? TimeSpan.FromSeconds(60)
            : TimeSpan.FromSeconds(150);
        if (!_spotterSilenced && _chatterLevel != CrewChiefChatterLevel.Off && !spotterPriority && cleanRaceFlag && !s.OnPitRoad && now - _lastAmbientAwarenessUtc >= trafficInterval)
        {
            if (gapClosingBehind)
            {
                _voice.SpeakCue(RaceEngineerCue.SpotterClosingBehind, "Car behind is closing. Hit your marks.");
                _lastAmbientAwarenessUtc = now;
                return true;
            }
            if (gapClosingAhead)
            {
                _voice.SpeakCue(RaceEngineerCue.SpotterClosingAhead, "You're closing on the car ahead. Keep the pressure on.");
                _lastAmbientAwarenessUtc = now;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true when it spoke. It checks, in order, other cars entering or leaving pit lane
    /// just ahead, an incident ahead, and a materially slower car ahead. It runs before
    /// HandleRaceAwareness on a frame, so the shared per-car history still holds the previous
    /// frame.
    /// </summary>
    private bool HandleVerifiedTrafficAwareness(TelemetrySnapshot s)
    {
        if (_spotterSilenced || !s.IsOnTrack || s.OnPitRoad ||
            s.PlayerTrackLocation is TrackLocationInPitStall or TrackLocationApproachingPits ||
            s.SpeedMph < 5d)
            return false;

        var now = DateTime.UtcNow;

        // Pit arrival/departure: immediate if the relative track-location surface
        // shows an on-pit approach/stall for roughly 1.25s. This is specifically
        // awareness of other cars, not the driver's own pit-in/out status.
        foreach (var car in s.RelativeCars.Where(x => !x.IsPlayer))
        {
            // A car with no history counts as not previously on pit road, unlike
            // HandleRaceAwareness, which uses its current value.
            var wasOnPit = _previousRelativePitState.TryGetValue(car.CarIdx, out var previousOnPit) && previousOnPit;
            var previousLocation = _previousRelativeTrackLocation.TryGetValue(car.CarIdx, out var priorLocation)
                ? priorLocation
                : car.TrackLocation;
            // A pit-entry call only considers cars 0.05 to 3 s ahead whose location is approaching
            // pits or in a stall.
            var currentPitLane = car.OnPitRoad && car.GapSeconds > 0.05d && car.GapSeconds <= 3d &&
                                 car.TrackLocation is TrackLocationApproachingPits
                                 or TrackLocationInPitStall;
            var previouslyOnTrack = previousLocation == TrackLocationOnTrack;

            // Entry callout: need an on-track approach, then 1.25s confirmation.
            if (!wasOnPit && previouslyOnTrack && currentPitLane)
                _relativePitEntryCandidateSinceUtc[car.CarIdx] = now;

            // Adding to the announced set succeeds once per pit visit; the set entry is removed
            // when the car leaves pit road, which allows a call on its next stop.
            if (currentPitLane &&
                _relativePitEntryCandidateSinceUtc.TryGetValue(car.CarIdx, out var entryCandidateSince) &&
                now - entryCandidateSince >= TimeSpan.FromMilliseconds(SingleTickPitFlipGapMs) &&
                _announcedPitEntryCars.Add(car.CarIdx))
            {
                _voice.SpeakCue(RaceEngineerCue.SpotterCarAheadPitting, "Car ahead is pitting.", priority: true);
                return true;
            }

            if (!car.OnPitRoad)
            {
                _relativePitEntryCandidateSinceUtc.Remove(car.CarIdx);
                _announcedPitEntryCars.Remove(car.CarIdx);
            }

            // Exit callout: a car that was on pit lane is now back on the racing surface.
            // Require 750ms confirmation and close proximity so a distant ordinary
            // racecar never cues it.
            if ((wasOnPit || previousLocation is TrackLocationApproachingPits or TrackLocationInPitStall) &&
                !car.OnPitRoad && car.TrackLocation == TrackLocationOnTrack)
            {
                _relativePitExitCandidateSinceUtc[car.CarIdx] = now;
            }

            // Needs 750 ms back on track, a gap between 0.25 s behind and 3 s ahead, and a
            // recorded exact cue for the call; each car is announced once until it returns to pit
            // road.
            if (!car.OnPitRoad && car.TrackLocation == TrackLocationOnTrack &&
                car.GapSeconds >= -0.25d &&
                car.GapSeconds <= 3d &&
                _relativePitExitCandidateSinceUtc.TryGetValue(car.CarIdx, out var exitCandidateSince) &&
                now - exitCandidateSince >= TimeSpan.FromMilliseconds(750) &&
                _voice.HasExactCue(RaceEngineerCue.SpotterCarExitingPits) &&
                _announcedPitExitCars.Add(car.CarIdx))
            {
                _voice.SpeakCue(RaceEngineerCue.SpotterCarExitingPits, "Car exiting pit road ahead.", priority: true);
                return true;
            }

            if (car.OnPitRoad)
            {
                _relativePitExitCandidateSinceUtc.Remove(car.CarIdx);
                _announcedPitExitCars.Remove(car.CarIdx);
            }
        }

        // Incident ahead: a car off the track close ahead, seen for a moment. It is
        // called when several such cars are ahead, under a yellow/caution flag, or
        // when the nearest one is very close.
        var flagText = NormalizeFlag(s.FlagText);
        var raceControlCaution = flagText.Contains("YELLOW", StringComparison.OrdinalIgnoreCase) ||
                                 flagText.Contains("CAUTION", StringComparison.OrdinalIgnoreCase);
        RelativeCarSnapshot? incidentCar = null;
        var incidentGap = double.MaxValue;
        var visibleAheadCars = 0;
        // The seen set is rebuilt each frame; candidates not seen this frame are pruned so their
        // persistence timer restarts if they reappear.
        _incidentAheadSeenIds.Clear();
        foreach (var car in s.RelativeCars)
        {
            if (!car.IsPlayer && !car.OnPitRoad && car.TrackLocation == TrackLocationOffTrack && car.GapSeconds >= 0.05d && car.GapSeconds <= 4d)
            {
                visibleAheadCars++;
                _incidentAheadSeenIds.Add(car.CarIdx);
                if (!_incidentAheadCandidateSinceUtc.ContainsKey(car.CarIdx))
                    _incidentAheadCandidateSinceUtc[car.CarIdx] = now;
                if (car.GapSeconds < incidentGap) { incidentGap = car.GapSeconds; incidentCar = car; }
            }
        }

        _incidentAheadStaleIds.Clear();
        foreach (var staleId in _incidentAheadCandidateSinceUtc.Keys)
        {
            if (!_incidentAheadSeenIds.Contains(staleId))
                _incidentAheadStaleIds.Add(staleId);
        }
        foreach (var staleId in _incidentAheadStaleIds)
            _incidentAheadCandidateSinceUtc.Remove(staleId);

        // Incident calls share a 12 s global cooldown and a 25 s per-car cooldown. A single car
        // off 1.8 s ahead, seen for 700 ms with no caution, passes as close and persisted, so it
        // is called.
        if (incidentCar is not null && now - _lastIncidentAheadWarningUtc >= TimeSpan.FromSeconds(12))
        {
            var persistedAhead = _incidentAheadCandidateSinceUtc.TryGetValue(incidentCar.CarIdx, out var incidentSeen) &&
                                  now - incidentSeen >= TimeSpan.FromMilliseconds(650);
            var crowdedField = visibleAheadCars >= 2;
            var trustedCautionNearby = raceControlCaution && persistedAhead;
            var incidentClose = incidentCar.GapSeconds <= CloseGapSeconds && persistedAhead;
            var lastWarn = _lastIncidentAheadCarWarningUtc.TryGetValue(incidentCar.CarIdx, out var previousWarn)
                ? previousWarn
                : DateTime.MinValue;
            if ((crowdedField || trustedCautionNearby || incidentClose) && now - lastWarn >= TimeSpan.FromSeconds(25))
            {
                _lastIncidentAheadWarningUtc = now;
                _lastIncidentAheadCarWarningUtc[incidentCar.CarIdx] = now;
                _voice.SpeakCue(RaceEngineerCue.Incident,
                    "Incident ahead. Stay sharp.",
                    priority: true);
                return true;
            }
        }

        // Slow-car-ahead: moderate benefit with clean relative identity. Require a
        // persistent visible car ahead and its last lap exceeding our last/best by >8%.
        RelativeCarSnapshot? slowCar = null;
        var slowGap = double.MaxValue;
        // Takes the nearest on-track car 0.2 to 3 s ahead as the slow-car candidate.
        foreach (var car in s.RelativeCars)
        {
            if (!car.IsPlayer && !car.OnPitRoad && car.TrackLocation == TrackLocationOnTrack &&
                car.GapSeconds >= 0.2d && car.GapSeconds <= 3d && car.GapSeconds < slowGap)
            {
                slowGap = car.GapSeconds;
                slowCar = car;
            }
        }

        // With no candidate every slow-car timer is cleared, so persistence is rebuilt from
        // scratch next time.
        if (slowCar is null)
        {
            _slowCarCandidateSinceUtc.Clear();
            return false;
        }

        // Compares last laps, or best laps when no last lap exists; against a 90 s player lap, a
        // car is slower at 97.2 s or more, the 8% margin.
        var playerReference = s.LastLapTime > 0d ? s.LastLapTime : s.BestLapTime;
        var carReference = slowCar.LastLapTime > 0d ? slowCar.LastLapTime : slowCar.BestLapTime;
        var materiallySlower = playerReference > 0d && carReference > 0d && carReference >= playerReference * 1.08d;
        if (!materiallySlower)
        {
            _slowCarCandidateSinceUtc.Remove(slowCar.CarIdx);
            return false;
        }

        if (!_slowCarCandidateSinceUtc.ContainsKey(slowCar.CarIdx))
            _slowCarCandidateSinceUtc[slowCar.CarIdx] = now;

        var lastSlowWarn = _lastSlowCarWarningUtc.TryGetValue(slowCar.CarIdx, out var previousSlowWarn)
            ? previousSlowWarn
            : DateTime.MinValue;
        // The slower car must hold for 1.5 s, 20 s must pass since the last warning about that
        // car, and an exact recorded cue must exist.
        if (now - _slowCarCandidateSinceUtc[slowCar.CarIdx] >= TimeSpan.FromSeconds(1.5) &&
            now - lastSlowWarn >= TimeSpan.FromSeconds(20) &&
            _voice.HasExactCue(RaceEngineerCue.SpotterSlowCarAhead))
        {
            _lastSlowCarWarningUtc[slowCar.CarIdx] = now;
            _voice.SpeakCue(RaceEngineerCue.SpotterSlowCarAhead, "Slow car ahead.", priority: true);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Pace calls need the car on track, off pit road, in the racing state, with no flag or a green
    /// flag.
    /// </summary>
    private static bool IsLapPaceEligible(TelemetrySnapshot s)
    {
        if (!s.IsOnTrack || s.OnPitRoad || s.SessionState != SessionStateRacing)
            return false;

        var flag = NormalizeFlag(s.FlagText);
        return flag is "" or "GREEN";
    }

    /// <summary>
    /// Decides whether a finished lap gets a pace call. Best laps bypass spacing unless
    /// encouragement is off; otherwise Light coaching needs 8 laps since the last call, Chatty 2
    /// and the rest 5, so after a call on lap 10 a normal level waits until lap 15.
    /// </summary>
    private bool ShouldSpeakLapPace(int lap, bool isBest)
    {
        if (lap <= 0 || _coachingLevel == CrewChiefCoachingLevel.Off)
            return false;

        if (_chatterLevel == CrewChiefChatterLevel.Off)
            return false;

        if (isBest && _encouragementLevel != CrewChiefEncouragementLevel.Off)
            return true;

        if (_coachingLevel == CrewChiefCoachingLevel.Light)
            return lap - _lastPaceCallLap >= 8;

        if (_chatterLevel == CrewChiefChatterLevel.Chatty)
            return lap - _lastPaceCallLap >= 2;

        return lap - _lastPaceCallLap >= 5;
    }

    /// <summary>
    /// Identifies a session by subsession, session number and type; any difference resets race
    /// awareness.
    /// </summary>
    private static string AwarenessSessionKey(TelemetrySnapshot s) =>
        $"{s.SubSessionId}:{s.SessionNum}:{s.SessionType}";

    /// <summary>
    /// True only when passing from above the threshold to at or below it: for 10, going from 11 to
    /// 10 is true and 10 to 9 is false.
    /// </summary>
    private static bool CrossedLapThreshold(int previous, int current, int threshold) =>
        previous > threshold && current <= threshold;

    private static bool CrossedTimeThreshold(double previous, double current, double thresholdSeconds) =>
        previous > thresholdSeconds && current <= thresholdSeconds;

    /// <summary>
    /// Maps a flag to one spoken phrase by substring, in a fixed order, so the first match wins
    /// when the text contains several words; unknown text gets a generic race-control line.
    /// </summary>
    private void SpeakFlag(TelemetrySnapshot s, string flag)
    {
        if (!_voiceEnabled || !_voice.IsAvailable || string.IsNullOrWhiteSpace(flag))
            return;

        // A blue flag on lap one within 10 s of green is logged and dropped instead of spoken.
        if (flag.Contains("BLUE", StringComparison.OrdinalIgnoreCase) &&
            s.SessionState == SessionStateRacing &&
            s.Lap <= 1 &&
            _raceGreenUtc != DateTime.MinValue &&
            DateTime.UtcNow - _raceGreenUtc < TimeSpan.FromSeconds(10))
        {
            App.WriteDiagnostic("Race Engineer suppressed early-start blue flag as stale/untrusted.");
            return;
        }

        if (flag.Contains("YELLOW", StringComparison.OrdinalIgnoreCase) ||
            flag.Contains("CAUTION", StringComparison.OrdinalIgnoreCase))
        {
            _voice.SpeakCue(RaceEngineerCue.FlagYellow, "Yellow, yellow. Back it down and stay alert.");
        }
        else if (flag.Contains("GREEN", StringComparison.OrdinalIgnoreCase))
        {
            _voice.SpeakCue(RaceEngineerCue.FlagGreen, "Green, green, green.");
        }
        else if (flag.Contains("WHITE", StringComparison.OrdinalIgnoreCase))
        {
            _voice.SpeakCue(RaceEngineerCue.FlagWhite, "White flag. One more.");
        }
        else if (flag.Contains("CHECK", StringComparison.OrdinalIgnoreCase))
        {
            _voice.SpeakCue(RaceEngineerCue.FlagCheckered, "Checkered flag. Nice work.");
        }
        else if (flag.Contains("BLACK", StringComparison.OrdinalIgnoreCase))
        {
            _voice.SpeakCue(RaceEngineerCue.FlagBlack, "Black flag. Check race control.");
        }
        else if (flag.Contains("BLUE", StringComparison.OrdinalIgnoreCase))
        {
            _voice.SpeakCue(RaceEngineerCue.FlagBlue, "Blue flag. Faster car coming.");
        }
        else
        {
            _voice.SpeakCue(RaceEngineerCue.FlagUpdate, "Race control update. Check the flag.");
        }
    }

    /// <summary>
    /// Any non-empty flag other than exactly GREEN or NONE counts as an action flag; green starts
    /// are called by HandleStartAndPacingCalls instead.
    /// </summary>
    private static bool IsActionFlag(string flag)
    {
        return !string.IsNullOrWhiteSpace(flag) &&
               !flag.Equals("GREEN", StringComparison.OrdinalIgnoreCase) &&
               !flag.Equals("NONE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null or blank becomes empty; everything else is trimmed and upper-cased so comparisons are
    /// consistent.
    /// </summary>
    private static string NormalizeFlag(string flag) => string.IsNullOrWhiteSpace(flag) ? "" : flag.Trim().ToUpperInvariant();

    /// <summary>
    /// Unknown burn or need gives Learning. With a burn of 2, a margin under -0.7 needs a stop and
    /// under 1.0 is tight; with a burn of 0.3 the floors apply, so under -0.15 needs a stop and
    /// under 0.2 is tight.
    /// </summary>
    private static FuelVoiceState GetFuelVoiceState(double burn, double fuelNeeded, double margin)
    {
        if (burn <= 0 || fuelNeeded <= 0)
            return FuelVoiceState.Learning;

        if (margin < -Math.Max(0.15, burn * 0.35))
            return FuelVoiceState.StopRequired;

        if (margin < Math.Max(0.2, burn * 0.5))
            return FuelVoiceState.Tight;

        return FuelVoiceState.Good;
    }

    /// <summary>
    /// Muting clears queued speech. Enabling re-seeds race awareness from the latest snapshot and
    /// speaks a confirmation when the engine is ready; the status line is refreshed either way.
    /// </summary>
    private void ToggleVoice()
    {
        _voiceEnabled = !_voiceEnabled;
        _appSettings.Current.CrewChiefVoiceEnabled = _voiceEnabled;
        _appSettings.Save();
        Raise(nameof(VoiceEnabled));
        Raise(nameof(VoiceButtonText));

        if (!_voiceEnabled)
        {
            _voice.ClearPending();
        }
        else if (_voice.IsAvailable)
        {
            if (_latestSnapshot is not null) InitializeRaceAwareness(_latestSnapshot);
            _voice.SpeakCue(RaceEngineerCue.VoiceEnabled, "Race engineer voice enabled.");
            _voiceAnnounced = true;
        }

        RefreshVoiceStatus();
    }

    /// <summary>
    /// Persists the armed state and starts or stops listening before refreshing the status and
    /// button text.
    /// </summary>
    private void ToggleRaceRadio()
    {
        _raceRadioEnabled = !_raceRadioEnabled;
        _appSettings.Current.CrewChiefRaceRadioEnabled = _raceRadioEnabled;
        _appSettings.Save();
        if (_raceRadioEnabled) _raceRadio.Start();
        else _raceRadio.Stop();
        RefreshRaceRadioStatus();
        Raise(nameof(RaceRadioEnabled));
        Raise(nameof(RaceRadioButtonText));
    }

    /// <summary>
    /// Sends typed text through the same path as speech, with full confidence, then clears the box;
    /// blank input is ignored.
    /// </summary>
    private void SubmitRadioTest()
    {
        var text = RadioTestText?.Trim();
        if (string.IsNullOrWhiteSpace(text)) return;
        _raceRadio.SubmitTranscript(text, 1f);
        RadioTestText = string.Empty;
    }

    private void OnRaceRadioStatusChanged(object? sender, EventArgs e) => OnUi(RefreshRaceRadioStatus);

    private void RefreshRaceRadioStatus()
    {
        RaceRadioStatus = _raceRadioEnabled ? _raceRadio.Status : "MIC • OFF — ENABLE WHEN YOU WANT TO USE RADIO";
    }

    /// <summary>
    /// The snapshot is captured before marshalling so the answer matches the moment the command
    /// arrived; with no snapshot or the car not on track, only a fixed reply is shown.
    /// </summary>
    private void OnRaceRadioCommand(object? sender, RaceRadioCommand command)
    {
        var snapshot = Volatile.Read(ref _latestSnapshot);
        OnUi(() =>
        {
            RadioTranscript = $"“{command.Transcript}”  •  {command.Confidence:P0}";
            if (snapshot is null || !snapshot.IsOnTrack)
            {
                RadioAnswer = "I don't have a live in-car session yet.";
                return;
            }
            RadioAnswer = BuildLiveRadioAnswer(command.Intent, snapshot);
            // A spoken radio answer also replaces the strategy headline until the next snapshot
            // rebuilds it.
            StrategyHeadline = RadioAnswer;
        });
    }

    /// <summary>
    /// Returns the text answer for a recognised intent and, for some intents, also plays a short
    /// cue. Fuel figures are recomputed the same way as in Apply; ahead and behind are the nearest
    /// cars by gap sign, with no track-location filter.
    /// </summary>
    private string BuildLiveRadioAnswer(RaceRadioIntent intent, TelemetrySnapshot s)
    {
        var liters = _appSettings.Current.FuelUnit == FuelUnit.Liters;
        var factor = liters ? LitersPerGallon : 1d;
        var unit = liters ? "liters" : "gallons";
        var burn = s.FuelGallons > 0 && s.FuelLapsRemaining > 0.1 ? s.FuelGallons / s.FuelLapsRemaining : 0d;
        var remainingLaps = EstimateRemainingLaps(s);
        var fuelNeeded = burn > 0 && remainingLaps > 0 ? burn * remainingLaps : 0d;
        var margin = fuelNeeded > 0 ? s.FuelGallons - fuelNeeded : 0d;
        var ahead = s.RelativeCars.Where(x => !x.IsPlayer && x.GapSeconds > 0d).OrderBy(x => x.GapSeconds).FirstOrDefault();
        var behind = s.RelativeCars.Where(x => !x.IsPlayer && x.GapSeconds < 0d).OrderByDescending(x => x.GapSeconds).FirstOrDefault();
        var repairSeconds = Math.Max(0, s.PitRepairTimeRemaining);
        var optionalRepairSeconds = Math.Max(0, s.PitOptionalRepairTimeRemaining);
        var tireWear = new[] { s.LfTireWearPercent, s.RfTireWearPercent, s.LrTireWearPercent, s.RrTireWearPercent };
        // Tire wear is only reported when all four corners read above 0.001.
        var tireWearAvailable = tireWear.All(x => x > 0.001d);

        switch (intent)
        {
            case RaceRadioIntent.FuelLevel:
                if (s.FuelGallons <= 0d) return "I don't have a reliable live fuel reading right now.";
                // The cue follows the sign of the margin; an unknown margin is zero, which selects
                // the plain fuel level cue.
                _voice.SpeakCue(margin < 0d ? RaceEngineerCue.RadioFuelShort :
                                margin > 0d ? RaceEngineerCue.RadioFuelLong : RaceEngineerCue.RadioFuelLevel,
                    "Fuel update.");
                return $"You've got {s.FuelGallons * factor:0.0} {unit}, about {(s.FuelLapsRemaining > 0 ? s.FuelLapsRemaining : 0d):0.0} laps at the current burn.";

            case RaceRadioIntent.FuelToFinish:
            case RaceRadioIntent.PitRecommendation:
                if (fuelNeeded <= 0)
                    return "I'm still learning the fuel burn. I can't make a trustworthy pit call yet.";
                // Uses the same tight threshold as the callouts: at a burn of 2, a margin of 0.5
                // picks the level cue and 1.5 picks the long cue.
                _voice.SpeakCue(margin < 0
                                ? RaceEngineerCue.RadioFuelShort
                                : margin < Math.Max(0.2, burn * 0.5)
                                    ? RaceEngineerCue.RadioFuelLevel
                                    : RaceEngineerCue.RadioFuelLong,
                    "Fuel strategy update.");
                return margin >= 0d
                    ? $"Yes. Current estimate is plus {margin * factor:0.0} {unit} to the finish."
                    : $"No. We're short about {Math.Abs(margin) * factor:0.0} {unit}; plan a stop.";

            case RaceRadioIntent.CurrentLap:
                return s.Lap > 0 ? $"You're on lap {s.Lap}." : "Current lap isn't available right now.";

            case RaceRadioIntent.FuelLaps:
                return s.FuelLapsRemaining > 0.05d ? $"Current fuel range is about {s.FuelLapsRemaining:0.0} laps." : "I don't have a trustworthy fuel-range estimate yet.";

            case RaceRadioIntent.PitSpeedLimit:
                return s.PitSpeedLimitMph > 0.1d ? $"Pit-road speed limit is {s.PitSpeedLimitMph:0} miles per hour." : "Pit-road speed limit isn't exposed right now.";

            case RaceRadioIntent.TireSets:
                return s.TireSetsAvailable >= 0 ? $"You have {s.TireSetsAvailable} tire set{(s.TireSetsAvailable == 1 ? "" : "s")} available." : "Tire-set count isn't exposed for this session.";

            case RaceRadioIntent.TowTime:
                return s.TowTimeRemaining > 0.05d ? "Tow time remaining is " + FormatDuration(s.TowTimeRemaining) + "." : "No tow timer is active.";

            case RaceRadioIntent.SessionType:
                return string.IsNullOrWhiteSpace(s.SessionType) ? "Session type isn't available right now." : "This is " + s.SessionType + ".";

            case RaceRadioIntent.StrengthOfField:
                return s.StrengthOfField > 0 ? $"Strength of field is {s.StrengthOfField}." : "Strength of field isn't available from the live session feed.";

            case RaceRadioIntent.SplitInfo:
                if (s.SplitNumber > 0 && s.SplitCount > 0)
                    return $"You're in split {s.SplitNumber} of {s.SplitCount}.";
                return s.SplitNumber > 0 ? $"You're in split {s.SplitNumber}." : "Official split information isn't exposed right now.";

            case RaceRadioIntent.WeatherSummary:
                var weatherBits = new List<string>();
                if (s.TrackTempF > 0d) weatherBits.Add($"track {s.TrackTempF:0} Fahrenheit");
                if (s.AirTempF > 0d) weatherBits.Add($"air {s.AirTempF:0} Fahrenheit");
                if (s.WindMph > 0.1d) weatherBits.Add($"wind {s.WindMph:0} miles per hour");
                if (s.HumidityPercent > 0.1d) weatherBits.Add($"humidity {s.HumidityPercent:0} percent");
                return weatherBits.Count > 0 ? "Conditions: " + string.Join(", ", weatherBits) + "." : "Live weather data isn't available right now.";

            case RaceRadioIntent.FuelBurn:
                return burn > 0 ? $"Current average burn is about {burn * factor:0.00} {unit} per lap." : "Fuel burn is still learning.";

            case RaceRadioIntent.BestLap:
                if (s.BestLapTime > 0)
                    _voice.TrySpeakExactCue(RaceEngineerCue.PaceBest, "Best lap update.");
                return s.BestLapTime > 0 ? "Your best is " + FormatLap(s.BestLapTime) + "." : "No valid best lap yet.";

            case RaceRadioIntent.LastLap:
                return s.LastLapTime > 0 ? "Last lap was " + FormatLap(s.LastLapTime) + "." : "I don't have a valid last lap yet.";

            case RaceRadioIntent.Position:
                return s.Position > 0 ? $"You're running P{s.Position}." : "Position isn't available right now.";

            case RaceRadioIntent.LapsRemaining:
                return remainingLaps > 0d ? $"About {remainingLaps:0} laps remaining." : "This session doesn't currently expose a trustworthy lap count remaining.";

            case RaceRadioIntent.TimeRemaining:
                return s.SessionTimeRemaining > 0d ? FormatDuration(s.SessionTimeRemaining) + " remaining." : "No reliable session clock is available right now.";

            case RaceRadioIntent.GapAhead:
                return ahead is null ? "No live car ahead in the relative window." : $"Gap ahead is {ahead.GapSeconds:0.0} seconds to {ahead.DriverName}.";

            case RaceRadioIntent.GapBehind:
                return behind is null ? "No live car behind in the relative window." : $"Gap behind is {Math.Abs(behind.GapSeconds):0.0} seconds to {behind.DriverName}.";

            case RaceRadioIntent.DriverAhead:
                return ahead is null ? "Nobody is currently resolved ahead in the relative window." : $"Ahead is {ahead.DriverName}, car {ahead.CarNumber}, {ahead.GapSeconds:0.0} seconds up the road.";

            case RaceRadioIntent.DriverBehind:
                return behind is null ? "Nobody is currently resolved behind in the relative window." : $"Behind is {behind.DriverName}, car {behind.CarNumber}, {Math.Abs(behind.GapSeconds):0.0} seconds back.";

            case RaceRadioIntent.PaceStatus:
                if (s.LastLapTime <= 0d || s.BestLapTime <= 0d)
                    return "I need another clean lap before I can judge the pace.";
                var paceDelta = s.LastLapTime - s.BestLapTime;
                _voice.TrySpeakExactCue(paceDelta <= 0.15 ? RaceEngineerCue.PaceGood : RaceEngineerCue.PaceOff,
                    "Pace update.");
                return paceDelta <= 0.15
                    ? $"Pace is strong. Last lap is {Math.Abs(paceDelta):0.00} seconds from your best."
                    : $"Last lap was {paceDelta:0.00} seconds off your session best.";

            case RaceRadioIntent.TireWear:
                if (!tireWearAvailable)
                    return "I don't have a reliable live tire-wear reading right now.";
                return $"Tire tread remaining: left front {s.LfTireWearPercent:0} percent, right front {s.RfTireWearPercent:0} percent, left rear {s.LrTireWearPercent:0} percent, right rear {s.RrTireWearPercent:0} percent.";

            case RaceRadioIntent.DamageStatus:
                if (repairSeconds > 0.05d)
                {
                    // Required repair of 60 s or more selects the heavy damage cue.
                    _voice.TrySpeakExactCue(repairSeconds >= 60d ? RaceEngineerCue.RadioDamageHeavy : RaceEngineerCue.RadioDamageModerate,
                        "Damage update.", priority: true);
                    return $"Yes. Required repair time is {FormatDuration(repairSeconds)}. Optional repair is {FormatDuration(optionalRepairSeconds)}.";
                }
                if (optionalRepairSeconds > 0.05d)
                {
                    _voice.TrySpeakExactCue(RaceEngineerCue.DamageDetected,
                        "Damage detected.");
                    return $"The car has damage, but iRacing currently shows only optional repair: {FormatDuration(optionalRepairSeconds)}.";
                }
                if (s.TowTimeRemaining > 0.05d)
                    return "Tow state is active with " + FormatDuration(s.TowTimeRemaining) + " remaining.";
                return "iRacing isn't reporting repair time right now. I can't verify hidden aero or suspension damage from telemetry alone.";

            case RaceRadioIntent.RepairTime:
                if (repairSeconds > 0.05d || optionalRepairSeconds > 0.05d)
                    _voice.TrySpeakExactCue(repairSeconds > 0.05d ? RaceEngineerCue.RadioDamageModerate : RaceEngineerCue.RadioDamageLight,
                        "Repair update.");
                if (repairSeconds <= 0.05d && optionalRepairSeconds <= 0.05d)
                    return "No repair time is currently being reported.";
                return $"Required repair {FormatDuration(repairSeconds)}; optional repair {FormatDuration(optionalRepairSeconds)}.";

            case RaceRadioIntent.IncidentCount:
                return $"You've got {s.IncidentCount} incident points.";

            case RaceRadioIntent.FlagStatus:
                // Matches the whole normalised flag exactly, so only these plain words get their
                // own cue.
                var flagCue = NormalizeFlag(s.FlagText) switch
                {
                    "YELLOW" => RaceEngineerCue.FlagYellow,
                    "GREEN" => RaceEngineerCue.FlagGreen,
                    "WHITE" => RaceEngineerCue.FlagWhite,
                    "CHECKERED" => RaceEngineerCue.FlagCheckered,
                    "BLACK" => RaceEngineerCue.FlagBlack,
                    "BLUE" => RaceEngineerCue.FlagBlue,
                    _ => RaceEngineerCue.FlagUpdate
                };
                _voice.TrySpeakExactCue(flagCue, "Flag update.");
                return "Current flag is " + s.FlagText + ".";

            case RaceRadioIntent.TrackTemperature:
                return s.TrackTempF > 0d ? $"Track temperature is {s.TrackTempF:0} degrees Fahrenheit." : "Track temperature isn't available right now.";

            case RaceRadioIntent.AirTemperature:
                return s.AirTempF > 0d ? $"Air temperature is {s.AirTempF:0} degrees Fahrenheit." : "Air temperature isn't available right now.";

            default:
                return "I heard you, but I couldn't map that to a live race question yet.";
        }
    }

    /// <summary>
    /// Speaks when repair time appears (rising past 0.25 s) or grows by more than 3 s, at most
    /// every 8 s. From 0 to 45 s it says "Damage. Required repair is 45 seconds." with priority,
    /// since 20 s or more is heavy; 45 to 47 s stays silent.
    /// </summary>
    private void HandleDamageVoice(TelemetrySnapshot s, double repairSeconds)
    {
        if (!_voiceEnabled)
        {
            _previousRepairSeconds = repairSeconds;
            return;
        }

        var now = DateTime.UtcNow;
        var mandatory = Math.Max(0, s.PitRepairTimeRemaining);
        var optional = Math.Max(0, s.PitOptionalRepairTimeRemaining);
        var appeared = repairSeconds > 0.25 && _previousRepairSeconds <= 0.25;
        var increased = repairSeconds > _previousRepairSeconds + 3.0;

        if ((appeared || increased) && now - _lastDamageVoiceUtc > TimeSpan.FromSeconds(8))
        {
            var cue = mandatory >= 20d ? RaceEngineerCue.RadioDamageHeavy :
                      mandatory > 0.25d ? RaceEngineerCue.RadioDamageModerate :
                      RaceEngineerCue.RadioDamageLight;
            var message = mandatory > 0.25d
                ? "Damage. Required repair is " + FormatDuration(mandatory) + "."
                : optional > 0.25d
                    ? $"We've got damage. Optional repair is {FormatDuration(optional)}."
                    : "Damage detected. Check the car.";
            _voice.SpeakCue(cue, message, priority: mandatory >= 20d);
            _lastDamageVoiceUtc = now;
        }

        _previousRepairSeconds = repairSeconds;
    }

    /// <summary>
    /// Zero below 0.05 s; a minute or more gives whole minutes and seconds with fractions dropped,
    /// so 125.7 gives "2 minutes 5 seconds"; shorter times round up, so 12.2 gives "13 seconds".
    /// </summary>
    private static string FormatDuration(double seconds)
    {
        if (seconds <= 0.05)
            return "zero seconds";

        var ts = TimeSpan.FromSeconds(seconds);
        if (ts.TotalMinutes >= 1)
            return $"{(int)ts.TotalMinutes} minute{((int)ts.TotalMinutes == 1 ? "" : "s")} {ts.Seconds} seconds";

        return $"{Math.Ceiling(seconds):0} seconds";
    }

    /// <summary>
    /// Silencing clears queued speech and stops spotter audio now; resuming forces HandleSpotter to
    /// re-seed so an overlap in progress is not called.
    /// </summary>
    private void ToggleSpotterSilence()
    {
        _spotterSilenced = !_spotterSilenced;
        Raise(nameof(SpotterSilenced));
        Raise(nameof(SpotterSilenceButtonText));

        if (_spotterSilenced)
        {
            _voice.ClearPending();
            _voice.StopSpotterPlayback();
            App.WriteDiagnostic("Race Engineer spotter temporarily silenced by driver.");
        }
        else
        {
            _spotterStateInitialized = false;
            App.WriteDiagnostic("Race Engineer spotter resumed by driver.");
        }
    }

    private void ToggleDriverDnaCoaching()
    {
        _driverDnaCoachingEnabled = !_driverDnaCoachingEnabled;
        _appSettings.Current.CrewChiefDriverDnaCoachingEnabled = _driverDnaCoachingEnabled;
        _appSettings.Save();
        Raise(nameof(DriverDnaCoachingEnabled));
        Raise(nameof(DriverDnaButtonText));
        App.WriteDiagnostic($"Race Engineer Driver DNA coaching hook toggled: enabled={_driverDnaCoachingEnabled}");
    }

    /// <summary>
    /// The new state reaches the voice service immediately and is saved for the next launch.
    /// </summary>
    private void ToggleRadioFx()
    {
        _radioFxEnabled = !_radioFxEnabled;
        _voice.SetRadioFxEnabled(_radioFxEnabled);

        _appSettings.Current.CrewChiefRadioFxEnabled = _radioFxEnabled;
        _appSettings.Save();

        App.WriteDiagnostic($"Race Engineer Radio FX toggled: enabled={_radioFxEnabled}; gain={_voiceGainPercent:F0}%; raceDuck={_voicePriority:F0}%");
        Raise(nameof(RadioFxEnabled));
        Raise(nameof(RadioFxButtonText));
    }

    /// <summary>
    /// Gives feedback instead of silence: a muted voice shows a prompt, an engine that is not ready
    /// refreshes the status, otherwise the radio check plays.
    /// </summary>
    private void TestVoice()
    {
        if (!_voiceEnabled)
        {
            VoiceStatus = "VOICE MUTED • ENABLE IT TO TEST";
            return;
        }

        if (!_voice.IsAvailable)
        {
            RefreshVoiceStatus();
            return;
        }

        _voice.SpeakCue(RaceEngineerCue.Online, "Radio check. Alvinia race engineer online.");
    }

    private void RefreshVoiceStatus()
    {
        VoiceStatus = !_voice.IsAvailable
            ? "VOICE • AUDIO ENGINE STARTING"
            : !_voiceEnabled
                ? "VOICE MUTED • " + _voice.VoiceName
                : "VOICE ON • " + _voice.VoiceName;
    }

    /// <summary>
    /// Prefers the session's laps remaining, then total minus current lap, then time remaining
    /// divided by a reference lap, rounded up: 600 s with a 92.5 s best gives 6.49, shown as 7.
    /// </summary>
    private static double EstimateRemainingLaps(TelemetrySnapshot s)
    {
        if (s.SessionLapsRemaining > 0)
            return s.SessionLapsRemaining;

        if (s.SessionTotalLaps > 0 && s.Lap > 0)
            return Math.Max(0, s.SessionTotalLaps - s.Lap);

        var referenceLap = s.BestLapTime > 0 ? s.BestLapTime : s.LastLapTime;
        if (s.SessionTimeRemaining > 0 && referenceLap > 1)
            return Math.Ceiling(s.SessionTimeRemaining / referenceLap);

        return 0d;
    }

    /// <summary>
    /// 92.345 s formats as "1:32.345"; under a minute, 45.5 s formats as "45.500".
    /// </summary>
    private static string FormatLap(double seconds)
    {
        var ts = TimeSpan.FromSeconds(seconds);
        return ts.TotalMinutes >= 1
            ? $"{(int)ts.TotalMinutes}:{ts.Seconds:00}.{ts.Milliseconds:000}"
            : $"{ts.Seconds}.{ts.Milliseconds:000}";
    }

    /// <summary>
    /// Runs inline when there is no application dispatcher or the caller is already on the UI
    /// thread; otherwise the action is queued with BeginInvoke and runs later.
    /// </summary>
    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Stops the timer before detaching handlers so no tick runs against disposed services, then
    /// disposes the two services this instance created.
    /// </summary>
    public void Dispose()
    {
        _timer.Stop();
        _timer.Tick -= TimerTick;
        _telemetry.SnapshotReceived -= OnSnapshot;
        _telemetry.StatusChanged -= OnStatus;
        _voice.StatusChanged -= OnVoiceStatusChanged;
        _raceRadio.CommandRecognized -= OnRaceRadioCommand;
        _raceRadio.StatusChanged -= OnRaceRadioStatusChanged;
        _raceRadio.Dispose();
        _voice.Dispose();
    }
}
