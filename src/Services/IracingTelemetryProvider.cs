/*
 * Polls the simulator's shared-memory telemetry block on one background thread and turns it into
 * events: a light HUD frame on every pass, a full TelemetrySnapshot at most every 33 ms, and
 * status changes. Start launches WorkerLoop, which opens the mapping and checks the connected bit.
 * When the session-info update counter moves, it reloads the variable headers and the session-info
 * text. It then picks the newest data buffer and reads channels through the name-to-offset table
 * in _variables. Session info feeds track, car, driver and qualifying fields. Per-car arrays feed
 * the relative list, whose gap smoothing, pit counts and fuel history persist across passes until
 * CloseMapping or a session change clears them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SelreFen.Models;

namespace SelreFen.Services;

/// <summary>
/// Native iRacing shared-memory reader. One mapping is opened and one background thread reads it.
/// The provider never injects code, writes iRacing memory, sends input, or modifies the sim.
/// </summary>
public sealed class IracingTelemetryProvider : ITelemetryProvider, IDisposable
{
    /// <summary>
    /// Name of the simulator's shared-memory section, opened read-only by TryOpenMapping when no
    /// file path was given; the "Local\\" prefix places it in the current logon session's kernel
    /// object namespace.
    /// </summary>
    private const string MemMapName = "Local\\IRSDKMemMapFileName";
    /// <summary>
    /// Bit tested in the status word at header byte 4; when it is clear, WorkerLoop closes the
    /// mapping and waits for a session.
    /// </summary>
    private const int ConnectedFlag = 0x1;
    /// <summary>
    /// Upper bound on the data-buffer records scanned by GetLatestBufferOffset, whatever count the
    /// header reports.
    /// </summary>
    private const int MaxBuffers = 4;
    /// <summary>
    /// Stride in bytes between variable headers. Each header holds type, offset and count at +0, +4
    /// and +8, and a 32-byte name at +16.
    /// </summary>
    private const int VarHeaderSize = 144;

    private readonly AppSettingsService _appSettings;
    /// <summary>
    /// When set, TryOpenMapping maps this file in place of the named section; null means the live
    /// named map.
    /// </summary>
    private readonly string? _memoryMapPath;
    private Thread? _worker;
    private CancellationTokenSource? _cts;
    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _view;
    private int _trackId;
    private int _carId;
    private int _iracingCustomerId;
    private int _iracingTeamId;
    private double _pitSpeedLimitMph;
    private double _trackLengthMeters;
    private int _playerGridPosition;
    private int _sessionId;
    private int _subSessionId;
    private int _strengthOfField;
    private int _splitNumber;
    private int _splitCount;

    /// <summary>
    /// Last state passed to SetStatus; WorkerLoop reads it to announce Connected once, before
    /// snapshots move it to Live.
    /// </summary>
    private TelemetryConnectionState _state;
    /// <summary>
    /// Serialises Start and Stop around the worker and cancellation source; the worker's own reads
    /// do not take this lock.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Maps a variable name to its type, byte offset in a data buffer and element count. It is
    /// rebuilt whenever the session-info counter changes. Every ReadDouble, ReadInt and array read
    /// resolves through it, and an empty table makes snapshot and HUD reads return null.
    /// </summary>
    private readonly Dictionary<string, VarHeader> _variables = new(StringComparer.Ordinal);
    /// <summary>
    /// Liters used on each of the last five completed laps, fed by UpdateFuelEstimate and averaged
    /// by CalculateFuelLapsRemaining.
    /// </summary>
    private readonly Queue<double> _recentLapFuelUse = new();
    private IReadOnlyList<InCarAdjustmentValue> _cachedInCarAdjustments = Array.Empty<InCarAdjustmentValue>();
    private DateTime _lastInCarSampleUtc = DateTime.MinValue;
    private int _lastInCarSessionNum = int.MinValue;
    /// <summary>
    /// Comma-joined, sorted set of damage/repair variable names last logged, so the diagnostic line
    /// is written only when that set changes.
    /// </summary>
    private string _lastDamageCapabilityFingerprint = string.Empty;
    /// <summary>
    /// In-car control channels tried on each sample, paired with display labels;
    /// ReadInCarAdjustments emits values in this order and skips channels the current car does not
    /// publish.
    /// </summary>
    private static readonly (string Name, string Label)[] InCarChannels =
    {
        ("dcBrakeBias", "BRAKE BIAS"), ("dcBrakeBiasFine", "BIAS FINE"), ("dcPeakBrakeBias", "PEAK BIAS"),
        ("dcAntiRollFront", "FRONT ARB"), ("dcAntiRollRear", "REAR ARB"), ("dcABS", "ABS"),
        ("dcTractionControl", "TRACTION CTRL"), ("dcTractionControl2", "TC 2"), ("dcTractionControl3", "TC 3"), ("dcTractionControl4", "TC 4"),
        ("dcFuelMixture", "FUEL MIXTURE"), ("dcEngineBraking", "ENGINE BRAKE"), ("dcEnginePower", "ENGINE POWER"), ("dcThrottleShape", "THROTTLE MAP"),
        ("dcDiffEntry", "DIFF ENTRY"), ("dcDiffMiddle", "DIFF MIDDLE"), ("dcDiffExit", "DIFF EXIT"), ("dcDiffPreload", "DIFF PRELOAD"),
        ("dcWeightJackerLeft", "JACKER LEFT"), ("dcWeightJackerRight", "JACKER RIGHT"), ("dcWingFront", "FRONT WING"), ("dcWingRear", "REAR WING"),
        ("dcBoostLevel", "BOOST")
    };
    private string _lastInCarCarPath = string.Empty;
    /// <summary>
    /// Last published gap per car index, used by BuildRelativeCars to damp small changes between
    /// rebuilds.
    /// </summary>
    private readonly Dictionary<int, double> _smoothedRelativeGaps = new();
    /// <summary>
    /// Pit-road state per car from the previous rebuild, so a stop is counted only on the off-to-on
    /// transition.
    /// </summary>
    private readonly Dictionary<int, bool> _previousPitRoadState = new();
    private readonly Dictionary<int, int> _pitStopCounts = new();
    /// <summary>
    /// Cars seen off pit road since the current race scope began; a car already on pit road at
    /// connect is not credited a stop until it has been on track or completed a lap.
    /// </summary>
    private readonly HashSet<int> _seenOnTrackSinceRaceStart = new();
    /// <summary>
    /// Session number and sub-session id the pit counters belong to; EnsurePitHistoryScope clears
    /// the counters when either changes.
    /// </summary>
    private int _pitHistorySessionNum = int.MinValue;
    private int _pitHistorySubSessionId = int.MinValue;

    /// <summary>
    /// Session-info update counter last loaded; int.MinValue forces a reload on the next pass after
    /// a mapping is opened or closed.
    /// </summary>
    private int _lastSessionInfoUpdate = int.MinValue;
    /// <summary>
    /// Pit position on the lap as a 0..1 fraction from session info; NaN when missing or out of
    /// range.
    /// </summary>
    private double _driverPitTrackPct = double.NaN;
    private string _trackName = "iRacing session";
    private string _trackAssetKey = "";
    private string _trackCategory = "";
    private string _carName = "Player car";
    private string _carPath = string.Empty;
    private string _carNumber = string.Empty;
    private string _teamName = string.Empty;
    private string _seriesName = string.Empty;
    /// <summary>
    /// Player's car index from DriverCarIdx; -1 until session info names one, which makes per-car
    /// lookups fall back to defaults.
    /// </summary>
    private int _playerCarIdx = -1;
    private int _paceCarIdx = -1;
    private readonly Dictionary<int, DriverInfo> _drivers = new();
    private List<RelativeCarSnapshot> _qualifyingStandings = new();
    private readonly Dictionary<int, string> _sessionTypes = new();
    private readonly Dictionary<int, int> _sessionLapsByNum = new();
    private string _eventType = string.Empty;
    /// <summary>
    /// Time of the last published snapshot; with FullSnapshotCadence it limits snapshots to about
    /// 30 per second while HUD frames go out every pass.
    /// </summary>
    private DateTime _lastFullSnapshotUtc = DateTime.MinValue;
    /// <summary>
    /// Time of the last field rebuild. With the session keys below it decides when ReadSnapshot
    /// rebuilds the relative and standings lists: after 200 ms, or at once on a change of session
    /// number or sub-session id.
    /// </summary>
    private DateTime _lastFieldSnapshotUtc = DateTime.MinValue;
    private int _cachedFieldSessionNum = int.MinValue;
    private int _cachedFieldSubSessionId = int.MinValue;
    private List<RelativeCarSnapshot> _cachedRelativeCars = new();
    private List<RelativeCarSnapshot> _cachedStandingsCars = new();
    private static readonly TimeSpan FieldSnapshotCadence = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan FullSnapshotCadence = TimeSpan.FromMilliseconds(33);
    /// <summary>
    /// Lap number and fuel at the start of that lap for the fuel estimate; -1 and NaN mean no
    /// sample yet.
    /// </summary>
    private int _lastLap = -1;
    private double _lapStartFuelLiters = double.NaN;
    private string _statusText = "WAITING FOR iRACING";

    /// <summary>
    /// Chooses the player's shown name: the simulator's name only when the sharing-consent setting
    /// is on, otherwise the manually entered name; either path falls back to a fixed default when
    /// blank.
    /// </summary>
    private string OwnDisplayName(string? iracingName)
    {
        if (_appSettings.Current.IracingOwnDisplayNameSharingConsent)
        {
            return string.IsNullOrWhiteSpace(iracingName) ? "Alvinia Racer" : iracingName.Trim();
        }

        string manual = (_appSettings.Current.RacerDisplayName ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(manual) ? "Alvinia Racer" : manual;
    }

    /// <summary>
    /// Placeholder for a car whose driver name is blank: "Car #7" when a car number exists, else
    /// "Car 12" built from the index.
    /// </summary>
    private static string AnonymousDriverName(int carIdx, string? carNumber)
    {
        string number = (carNumber ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(number) ? $"Car {carIdx}" : $"Car #{number}";
    }

    /// <summary>
    /// With a memory-map path the block is read from that file in place of the simulator's named
    /// map; the app passes none.
    /// </summary>
    public IracingTelemetryProvider(AppSettingsService appSettings, string? memoryMapPath = null)
    {
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        _memoryMapPath = memoryMapPath;
    }

    public string Name => "iRacing";
    /// <summary>
    /// Changed only through SetStatus, together with the state and status text.
    /// </summary>
    public bool IsConnected { get; private set; }
    public string StatusText => _statusText;

    /// <summary>
    /// SnapshotReceived and HudFrameReceived are raised on the worker thread; StatusChanged is
    /// raised there or on the thread that calls Stop.
    /// </summary>
    public event EventHandler<TelemetrySnapshot>? SnapshotReceived;
    public event EventHandler<HudTelemetryFrame>? HudFrameReceived;
    public event EventHandler<TelemetryStatusEventArgs>? StatusChanged;

    /// <summary>
    /// Does nothing while a worker thread is alive. Otherwise it replaces the cancellation source,
    /// since a cancelled one cannot be reused, and starts a new worker.
    /// </summary>
    public void Start()
    {
        lock (_sync)
        {
            if (_worker is { IsAlive: true })
            {
                return;
            }

            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            // Background, so it never keeps the process alive on exit, and run below normal
            // priority.
            _worker = new Thread(() => WorkerLoop(_cts.Token))
            {
                IsBackground = true,
                Name = "Alvinia iRacing Telemetry",
                Priority = ThreadPriority.BelowNormal
            };
            _worker.Start();
        }
    }

    /// <summary>
    /// Cancellation wakes any Sleep early. The join waits up to 1.5 s, after which the mapping is
    /// closed and Waiting status is raised whether or not the thread has finished.
    /// </summary>
    public void Stop()
    {
        lock (_sync)
        {
            _cts?.Cancel();
        }

        try { _worker?.Join(TimeSpan.FromMilliseconds(1500)); } catch { }
        CloseMapping();
        SetStatus(TelemetryConnectionState.Waiting, "WAITING FOR iRACING", false);
    }

    /// <summary>
    /// Each pass opens the mapping if needed, checks the connected bit and reloads metadata when
    /// the session-info counter moved, then reads the newest buffer. A HUD frame goes out every
    /// pass, about every 16 ms plus read time. A full snapshot goes out only when 33 ms have passed
    /// since the last one. All waits use the cancellation handle, so Stop interrupts them.
    /// </summary>
    private void WorkerLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Without a mapping the loop polls about once a second.
                if (_view is null && !TryOpenMapping())
                {
                    SetStatus(TelemetryConnectionState.Waiting, "WAITING FOR iRACING", false);
                    Sleep(token, 1000);
                    continue;
                }

                // A mapping whose connected bit is clear is closed, not kept, so the next pass
                // reopens it and reloads headers from scratch.
                if (!ReadConnectedFlag())
                {
                    CloseMapping();
                    SetStatus(TelemetryConnectionState.Waiting, "WAITING FOR SESSION", false);
                    Sleep(token, 750);
                    continue;
                }

                // Connected is raised only when coming from Waiting or Error; once Live the state
                // is left alone, so status does not flip between the two each pass.
                if (_state is not (TelemetryConnectionState.Connected or TelemetryConnectionState.Live))
                {
                    SetStatus(TelemetryConnectionState.Connected, "iRACING CONNECTED", true);
                }

                RefreshMetadataIfNeeded();

                long bufferOffset = GetLatestBufferOffset();
                // A non-positive offset means no buffer record held a usable offset yet; nothing
                // is read this pass.
                if (bufferOffset > 0)
                {
                    var hudFrame = ReadHudFrame(bufferOffset);
                    if (hudFrame is not null)
                    {
                        PublishHudFrame(hudFrame);
                    }

                    DateTime now = DateTime.UtcNow;
                    if (now - _lastFullSnapshotUtc >= FullSnapshotCadence)
                    {
                        var snapshot = ReadSnapshot(bufferOffset);
                        if (snapshot is not null)
                        {
                            // The cadence clock advances only when a snapshot was built, so a null
                            // read is retried on the next pass.
                            _lastFullSnapshotUtc = now;
                            SetStatus(TelemetryConnectionState.Live, "SESSION LIVE", true);
                            PublishSnapshot(snapshot);
                        }
                    }
                }

                Sleep(token, 16);
            }
            catch (FileNotFoundException)
            {
                CloseMapping();
                SetStatus(TelemetryConnectionState.Waiting, "WAITING FOR iRACING", false);
                Sleep(token, 1000);
            }
            catch (ObjectDisposedException)
            {
                CloseMapping();
                Sleep(token, 500);
            }
            catch (Exception ex)
            {
                App.WriteDiagnostic($"iRacing telemetry reader: {ex.GetType().Name}: {ex.Message}");
                CloseMapping();
                SetStatus(TelemetryConnectionState.Error, "TELEMETRY RETRYING", false);
                Sleep(token, 1500);
            }
        }
    }

    /// <summary>
    /// Opens the section and a read-only view over all of it (size 0 means to the end), then clears
    /// every cache keyed to the old block. Returns false only for a missing section; other
    /// exceptions reach WorkerLoop's handlers.
    /// </summary>
    private bool TryOpenMapping()
    {
        try
        {
            // Read-only access. OpenExisting (or the file's open) throws FileNotFoundException while
            // the simulator has not created the mapping yet.
            _mmf = _memoryMapPath is null
                ? MemoryMappedFile.OpenExisting(MemMapName, MemoryMappedFileRights.Read)
                : MemoryMappedFile.CreateFromFile(new FileStream(_memoryMapPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), null, 0, MemoryMappedFileAccess.Read, HandleInheritability.None, false);
            _view = _mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            // Forces RefreshMetadataIfNeeded to reload headers and session info on the first pass.
            _lastSessionInfoUpdate = int.MinValue;
            _variables.Clear();
            ResetInCarAdjustments();
            _smoothedRelativeGaps.Clear();
            _cachedRelativeCars = new();
            _cachedStandingsCars = new();
            _lastFieldSnapshotUtc = DateTime.MinValue;
            _cachedFieldSessionNum = int.MinValue;
            _cachedFieldSubSessionId = int.MinValue;
            ResetPitHistory();
            App.WriteDiagnostic("Found iRacing IRSDK shared-memory mapping.");
            return true;
        }
        catch (FileNotFoundException)
        {
            CloseMapping();
            return false;
        }
    }

    private bool ReadConnectedFlag()
    {
        if (_view is null)
        {
            return false;
        }

        // Only the ConnectedFlag bit of the status word at byte 4 is examined.
        int status = _view.ReadInt32(4);
        return (status & ConnectedFlag) != 0;
    }

    private void RefreshMetadataIfNeeded()
    {
        if (_view is null)
        {
            return;
        }

        // The int at byte 12 changes whenever session info is rewritten; headers and the text are
        // reloaded only then, or when the header table is empty.
        int sessionInfoUpdate = _view.ReadInt32(12);
        if (sessionInfoUpdate == _lastSessionInfoUpdate && _variables.Count > 0)
        {
            return;
        }

        _lastSessionInfoUpdate = sessionInfoUpdate;
        LoadVariableHeaders();
        LoadSessionInfo();
    }

    private void LoadVariableHeaders()
    {
        if (_view is null)
        {
            return;
        }

        // Header count at byte 24, clamped to 0..2048 so an out-of-range value cannot run the loop
        // unbounded; the header array offset is at byte 28.
        int count = Math.Clamp(_view.ReadInt32(24), 0, 2048);
        int offset = _view.ReadInt32(28);
        var loaded = new Dictionary<string, VarHeader>(StringComparer.Ordinal);

        for (int i = 0; i < count; i++)
        {
            // Example: header 3 starts at offset + 432; i × 144 stays within int for every i up to
            // 2048.
            long headerOffset = offset + (long)(i * VarHeaderSize);
            int type = _view.ReadInt32(headerOffset);
            int rowOffset = _view.ReadInt32(headerOffset + 4);
            int rowCount = _view.ReadInt32(headerOffset + 8);
            var nameBytes = new byte[32];
            _view.ReadArray(headerOffset + 16, nameBytes, 0, nameBytes.Length);
            string name = DecodeCString(nameBytes);
            // Blank names are dropped; a duplicate name keeps the later header.
            if (!string.IsNullOrWhiteSpace(name))
            {
                loaded[name] = new VarHeader(type, rowOffset, rowCount);
            }
        }

        // The new table is built aside and copied in afterwards, so a read failure partway through
        // the loop leaves the previous headers in place.
        _variables.Clear();
        foreach (var pair in loaded)
        {
            _variables[pair.Key] = pair.Value;
        }

        App.WriteDiagnostic($"Loaded {_variables.Count} iRacing telemetry variable headers.");
        // Names containing Damage or Repair are collected and sorted ordinally, then joined into a
        // fingerprint; a change in that set writes one diagnostic line.
        var capabilities = _variables.Keys
            .Where(name => name.Contains("Damage", StringComparison.OrdinalIgnoreCase) ||
                           name.Contains("Repair", StringComparison.OrdinalIgnoreCase))
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();
        string fingerprint = string.Join(',', capabilities);
        if (fingerprint != _lastDamageCapabilityFingerprint)
        {
            _lastDamageCapabilityFingerprint = fingerprint;
            App.WriteDiagnostic($"IRSDK damage/repair capability names (unverified channels are not interpreted): {fingerprint}");
        }
    }

    /// <summary>
    /// Reads the session-info text (length at byte 16, offset at byte 20). It fills track, session,
    /// split, player-car and driver fields by line-oriented regex lookups rather than a YAML
    /// parser. A length outside 1..2,000,000 or a non-positive offset leaves every field as it was.
    /// </summary>
    private void LoadSessionInfo()
    {
        if (_view is null)
        {
            return;
        }

        int length = _view.ReadInt32(16);
        int offset = _view.ReadInt32(20);
        if (length <= 0 || length > 2_000_000 || offset <= 0)
        {
            return;
        }

        var bytes = new byte[length];
        _view.ReadArray(offset, bytes, 0, length);
        // Latin-1 maps each byte to one character, so no input byte fails to decode; trailing NUL
        // padding is trimmed.
        string yaml = Encoding.Latin1.GetString(bytes).TrimEnd('\0');

        // ReadYamlScalar returns the first matching line anywhere in the text, so a key that
        // appears in several sections resolves to its first occurrence.
        _trackAssetKey = ReadYamlScalar(yaml, "TrackName") ?? string.Empty;
        _trackCategory = ReadYamlScalar(yaml, "Category") ?? string.Empty;
        _trackId = int.TryParse(ReadYamlScalar(yaml, "TrackID"), out int parsedTrackId) ? parsedTrackId : 0;
        // Display name, then short name, then the asset key, then a fixed label.
        _trackName = ReadYamlScalar(yaml, "TrackDisplayName") ??
                     ReadYamlScalar(yaml, "TrackDisplayShortName") ??
                     (string.IsNullOrWhiteSpace(_trackAssetKey) ? "iRacing session" : _trackAssetKey);
        string? trackConfig = ReadYamlScalar(yaml, "TrackConfigName");
        _pitSpeedLimitMph = ParseSpeedMph(ReadYamlScalar(yaml, "PitSpeedLimit"));
        _trackLengthMeters = ParseTrackLengthMeters(ReadYamlScalar(yaml, "TrackLength"));
        _sessionId = int.TryParse(ReadYamlScalar(yaml, "SessionID"), out int parsedSessionId) ? parsedSessionId : 0;
        _subSessionId = int.TryParse(ReadYamlScalar(yaml, "SubSessionID"), out int parsedSubSessionId) ? parsedSubSessionId : 0;
        _eventType = ReadYamlScalar(yaml, "EventType") ?? string.Empty;
        _seriesName = ReadYamlScalar(yaml, "SeriesName") ?? string.Empty;
        _paceCarIdx = int.TryParse(ReadYamlScalar(yaml, "PaceCarIdx"), out int paceCar) ? paceCar : -1;
        // Unparsable or out-of-range fractions become NaN, so the snapshot reports
        // HasDriverPitTrackPct false.
        _driverPitTrackPct = double.TryParse(ReadYamlScalar(yaml, "DriverPitTrkPct"), NumberStyles.Float, CultureInfo.InvariantCulture, out double pitPct) && double.IsFinite(pitPct) && pitPct >= 0 && pitPct <= 1 ? pitPct : double.NaN;
        // Each key list is tried in order and the first positive integer wins; 0 means none was
        // found.
        _splitNumber = ReadPositiveIntScalar(yaml, "SplitNumber", "SplitNum", "SessionSplit", "RaceSplit", "RaceSplitNumber", "SessionSplitNumber", "EventSplit", "SplitID", "Split");
        _splitCount = ReadPositiveIntScalar(yaml, "SplitCount", "NumSplits", "TotalSplits", "RaceSplitCount", "SessionSplitCount", "EventSplitCount", "SplitTotal", "Splits");

        // Some iRacing sessions expose the active segment as prose rather than a
        // scalar, e.g. "Split 2 of 3" or "Split 2 / 3".
        // Only consume those names as fallback, and never overwrite explicit YAML.
        if (_splitNumber <= 0 || _splitCount <= 0)
        {
            // Example: "Split 2 of 3" or "Split #2 / 3" gives number 2 and count 3.
            Match slashSplit = Regex.Match(yaml, @"(?im)\bSplit\s*(?:#|No\.?\s*)?(?<n>\d+)\s*(?:/|of)\s*(?<c>\d+)\b");
            if (slashSplit.Success &&
                int.TryParse(slashSplit.Groups["n"].Value, out int derivedNumber) && derivedNumber > 0 &&
                int.TryParse(slashSplit.Groups["c"].Value, out int derivedCount) && derivedCount > 0)
            {
                if (_splitNumber <= 0) _splitNumber = derivedNumber;
                if (_splitCount <= 0) _splitCount = derivedCount;
            }

            if (_splitNumber <= 0)
            {
                // With no count in the text, a bare "Split 4" still supplies the number 4.
                Match ordinalOnly = Regex.Match(yaml, @"(?im)\bSplit\s*(?:#|No\.?\s*)?(?<n>\d+)\b");
                if (ordinalOnly.Success && int.TryParse(ordinalOnly.Groups["n"].Value, out int derivedOrdinal) && derivedOrdinal > 0)
                {
                    _splitNumber = derivedOrdinal;
                }
            }
        }
        // Fills the session type and lap tables that ReadSnapshot uses for ResolveSessionType and
        // the total-laps fallback.
        LoadSessionTypes(yaml);
        // Example: name "Oval" with config "Infield" becomes "Oval — Infield"; a config already
        // contained in the name is not appended again.
        if (!string.IsNullOrWhiteSpace(trackConfig) &&
            !_trackName.Contains(trackConfig, StringComparison.OrdinalIgnoreCase))
        {
            _trackName = $"{_trackName} — {trackConfig}";
        }

        // Every player-car field depends on DriverCarIdx. Without it they reset to defaults and
        // the qualifying standings are emptied, while the driver table from the last load is kept.
        if (int.TryParse(ReadYamlScalar(yaml, "DriverCarIdx"), out int playerIdx))
        {
            _playerCarIdx = playerIdx;
            _carName = ReadPlayerCarField(yaml, playerIdx, "CarScreenName") ??
                       ReadPlayerCarField(yaml, playerIdx, "CarScreenNameShort") ??
                       "Player car";
            _carPath = ReadPlayerCarField(yaml, playerIdx, "CarPath") ?? string.Empty;
            _carId = int.TryParse(ReadPlayerCarField(yaml, playerIdx, "CarID"), out int parsedCarId) ? parsedCarId : 0;
            _iracingCustomerId = int.TryParse(ReadPlayerCarField(yaml, playerIdx, "UserID"), out int parsedCustomerId) ? parsedCustomerId : 0;
            _iracingTeamId = int.TryParse(ReadPlayerCarField(yaml, playerIdx, "TeamID"), out int parsedTeamId) ? parsedTeamId : 0;
            _carNumber = ReadPlayerCarField(yaml, playerIdx, "CarNumber") ?? string.Empty;
            _teamName = ReadPlayerCarField(yaml, playerIdx, "TeamName") ?? string.Empty;
            // LoadDrivers must run before strength of field and qualifying standings, which both
            // read the newly built driver table.
            LoadDrivers(yaml);
            _strengthOfField = ReadStrengthOfField(yaml);
            _playerGridPosition = ReadQualifyingGridPosition(yaml, playerIdx);
            _qualifyingStandings = ReadQualifyingStandings(yaml);
        }
        else
        {
            _carName = "Player car";
            _carPath = string.Empty;
            _carId = 0;
            _iracingCustomerId = 0;
            _iracingTeamId = 0;
            _carNumber = string.Empty;
            _teamName = string.Empty;
            _strengthOfField = 0;
            _playerGridPosition = 0;
            _qualifyingStandings.Clear();
        }

        App.WriteDiagnostic($"Session metadata: {_trackName} / {_carName}");
    }

    /// <summary>
    /// Builds the full snapshot from the chosen data buffer out of player channels, per-car arrays,
    /// the cached relative and standings lists, and session-info metadata. Absent channels read as
    /// NaN or 0 and are mapped to neutral values, with the Has… flags set from whether the channel
    /// exists. Returns null until headers are loaded.
    /// </summary>
    private TelemetrySnapshot? ReadSnapshot(long baseOffset)
    {
        if (_view is null || _variables.Count == 0 || baseOffset <= 0)
        {
            return null;
        }

        double fuelLiters = ReadDouble("FuelLevel", baseOffset);
        int lap = ReadInt("Lap", baseOffset);
        // -1 signals that LapCompleted is not published, which is distinct from zero laps.
        int completedLaps = _variables.ContainsKey("LapCompleted")
            ? Math.Max(0, ReadInt("LapCompleted", baseOffset))
            : -1;
        // Fuel history advances on every snapshot, before FuelLapsRemaining is computed from it
        // further down.
        UpdateFuelEstimate(lap, fuelLiters);

        double bestLapTime = PositiveOrZero(ReadDouble("LapBestLapTime", baseOffset));
        double currentLapTime = PositiveOrZero(ReadDouble("LapCurrentLapTime", baseOffset));
        double lastLapTime = PositiveOrZero(ReadDouble("LapLastLapTime", baseOffset));

        int sessionNum = _variables.ContainsKey("SessionNum") ? ReadInt("SessionNum", baseOffset) : -1;
        int sessionState = _variables.ContainsKey("SessionState") ? ReadInt("SessionState", baseOffset) : 0;
        bool hasPaceMode = _variables.ContainsKey("PaceMode");
        // Defaults to 4 when PaceMode is absent; HasPaceMode then stays false.
        int paceMode = hasPaceMode ? ReadInt("PaceMode", baseOffset) : 4;
        // Delta falls back from the personal-best delta to the session-best delta and finally to
        // 0.
        double delta = ReadDouble("LapDeltaToBestLap", baseOffset);
        if (double.IsNaN(delta))
        {
            delta = ReadDouble("LapDeltaToSessionBestLap", baseOffset);
        }

        if (double.IsNaN(delta))
        {
            delta = 0;
        }

        double trackTempC = ReadDouble("TrackTemp", baseOffset);
        if (double.IsNaN(trackTempC))
        {
            trackTempC = ReadDouble("TrackSurfaceTemp", baseOffset);
        }

        double airTempC = ReadDouble("AirTemp", baseOffset);
        double windMps = ReadDouble("WindVel", baseOffset);
        double humidity = ReadDouble("RelativeHumidity", baseOffset);
        double sessionTimeRemainingSeconds = PositiveOrZero(ReadDouble("SessionTimeRemain", baseOffset));
        int sessionLapsRemaining = _variables.ContainsKey("SessionLapsRemainEx")
            ? ReadInt("SessionLapsRemainEx", baseOffset)
            : ReadInt("SessionLapsRemain", baseOffset);
        int sessionTotalLaps = _variables.ContainsKey("SessionLapsTotal")
            ? ReadInt("SessionLapsTotal", baseOffset)
            : 0;
        // Values of 32000 or more and negatives are reported as 0; for example, a raw 32767 gives
        // 0 laps remaining.
        int safeSessionLapsRemaining = sessionLapsRemaining >= 32000 ? 0 : Math.Max(0, sessionLapsRemaining);
        int safeSessionTotalLaps = sessionTotalLaps >= 32000 ? 0 : Math.Max(0, sessionTotalLaps);
        // Some official iRacing SDK sessions leave SessionLapsTotal empty/(-1)
        // even though SessionInfo.Sessions[].SessionLaps is valid. Use that
        // session-local value only when the live telemetry scalar is unavailable.
        if (safeSessionTotalLaps <= 0 && sessionNum >= 0 &&
            _sessionLapsByNum.TryGetValue(sessionNum, out int yamlSessionLaps) && yamlSessionLaps > 0)
        {
            safeSessionTotalLaps = yamlSessionLaps;
        }
        // Bitfield passed through raw and also turned into FlagText and HasRepairFlag.
        int flags = ReadInt("SessionFlags", baseOffset);
        int radioTransmitCarIdx = _variables.ContainsKey("RadioTransmitCarIdx") ? ReadInt("RadioTransmitCarIdx", baseOffset) : -1;
        bool hasCarLeftRight = _variables.ContainsKey("CarLeftRight");
        int carLeftRight = hasCarLeftRight ? ReadInt("CarLeftRight", baseOffset) : 0;
        string sessionType = ResolveSessionType(sessionNum);
        var inCarAdjustments = ReadInCarAdjustments(baseOffset, sessionNum);
        var now = DateTime.UtcNow;
        // Rebuilds at most every 200 ms, or at once when the session number or sub-session id
        // changes. Between rebuilds, consecutive snapshots carry the same list instances.
        if (_cachedFieldSessionNum != sessionNum || _cachedFieldSubSessionId != _subSessionId || now - _lastFieldSnapshotUtc >= FieldSnapshotCadence)
        {
            var rebuilt = BuildRelativeCars(baseOffset, sessionNum, sessionState, sessionType);
            // Qualifying sessions with parsed qualifying results use those rows. Otherwise
            // standings are the rebuilt cars with a known position, ordered by it. Either way each
            // row is copied, so standings rows are separate objects from relative rows.
            var cachedStandings = sessionType.Contains("qual", StringComparison.OrdinalIgnoreCase) && _qualifyingStandings.Count > 0
                ? _qualifyingStandings.Select(CloneStanding).ToList()
                : rebuilt.Where(x => x.Position > 0).OrderBy(x => x.Position).Select(CloneStanding).ToList();
            _cachedRelativeCars = rebuilt;
            _cachedStandingsCars = cachedStandings;
            _cachedFieldSessionNum = sessionNum;
            _cachedFieldSubSessionId = _subSessionId;
            _lastFieldSnapshotUtc = now;
        }
        var relativeCars = _cachedRelativeCars;
        var standingsCars = _cachedStandingsCars;

        double latitude = ReadDouble("Lat", baseOffset);
        double longitude = ReadDouble("Lon", baseOffset);
        bool hasYawNorth = _variables.ContainsKey("YawNorth");
        double yawNorth = hasYawNorth ? ReadDouble("YawNorth", baseOffset) : double.NaN;
        // GPS counts as present only when both channels exist and read finite values.
        bool hasGpsPosition = _variables.ContainsKey("Lat") && _variables.ContainsKey("Lon") &&
                              double.IsFinite(latitude) && double.IsFinite(longitude);

        double[] carIdxLapDistPct = ReadDoubleArray("CarIdxLapDistPct", baseOffset);
        // The player's fraction comes from the per-car array here; a value outside 0..1 marks it
        // absent.
        double playerLapDistPct = _playerCarIdx >= 0 && _playerCarIdx < carIdxLapDistPct.Length ? carIdxLapDistPct[_playerCarIdx] : double.NaN;
        bool hasLapDistPct = double.IsFinite(playerLapDistPct) && playerLapDistPct >= 0 && playerLapDistPct <= 1;
        double sessionDriverPitTrackPct = _driverPitTrackPct;
        bool hasDriverPitTrackPct = double.IsFinite(sessionDriverPitTrackPct) && sessionDriverPitTrackPct >= 0 && sessionDriverPitTrackPct <= 1;

        int[] trackSurfaces = ReadIntArray("CarIdxTrackSurface", baseOffset);
        // Per-car pit-road flags come back as doubles from the generic array reader, so on-road
        // means greater than 0.5.
        double[] onPitRoadByCar = ReadDoubleArray("CarIdxOnPitRoad", baseOffset);
        // -99 marks an unknown track location when the player index or the array is missing; the
        // pace car uses the same rule below.
        int playerTrackLocation = _playerCarIdx >= 0 && _playerCarIdx < trackSurfaces.Length
            ? trackSurfaces[_playerCarIdx]
            : -99;

        double paceCarLapDistPct = _paceCarIdx >= 0 && _paceCarIdx < carIdxLapDistPct.Length ? carIdxLapDistPct[_paceCarIdx] : double.NaN;
        bool hasPaceCarPosition = double.IsFinite(paceCarLapDistPct) && paceCarLapDistPct >= 0 && paceCarLapDistPct <= 1;
        int paceCarTrackLocation = _paceCarIdx >= 0 && _paceCarIdx < trackSurfaces.Length
            ? trackSurfaces[_paceCarIdx]
            : -99;
        bool paceCarOnPitRoad = _paceCarIdx >= 0 && _paceCarIdx < onPitRoadByCar.Length && onPitRoadByCar[_paceCarIdx] > 0.5;

        double pitSvFuelL = ReadDouble("PitSvFuel", baseOffset);
        bool hasInPitStall = _variables.ContainsKey("PlayerCarInPitStall");
        bool playerInPitStall = hasInPitStall && ReadInt("PlayerCarInPitStall", baseOffset) != 0;
        int playerPitServiceStatus = _variables.ContainsKey("PlayerCarPitSvStatus")
            ? ReadInt("PlayerCarPitSvStatus", baseOffset)
            : -1;
        // IsOnTrack wins when published; otherwise IsOnTrackCar counts only when not in the
        // garage.
        bool isInGarage = _variables.ContainsKey("IsInGarage") && ReadInt("IsInGarage", baseOffset) != 0;
        bool isOnTrack = _variables.ContainsKey("IsOnTrack")
            ? ReadInt("IsOnTrack", baseOffset) != 0
            : _variables.ContainsKey("IsOnTrackCar") && ReadInt("IsOnTrackCar", baseOffset) != 0 && !isInGarage;
        double lfTireWearPercent = ReadTireWearPercent("LF", baseOffset);
        double rfTireWearPercent = ReadTireWearPercent("RF", baseOffset);
        double lrTireWearPercent = ReadTireWearPercent("LR", baseOffset);
        double rrTireWearPercent = ReadTireWearPercent("RR", baseOffset);
        int tireSetsAvailable = ReadTireSetsAvailable(baseOffset);

        // A missing driver entry leaves ownDriver null, which OwnDisplayName turns into the
        // fallback name.
        _drivers.TryGetValue(_playerCarIdx, out var ownDriver);
        // Speed and wind go from m/s to mph at ×2.2369362921, so 20 m/s is about 44.7 mph. Fuel
        // goes from liters to US gallons at ×0.2641720524. Temperatures go from °C to °F, so 25
        // becomes 77. Pedals and humidity become percentages clamped to 0..100. Steering radians
        // become degrees with the sign flipped. EngineWarnings bit 0x0010 drives
        // PitSpeedLimiterActive, and only its low four bits are passed on.
        return new TelemetrySnapshot
        {
            Timestamp = DateTime.Now,
            TrackName = _trackName,
            TrackId = _trackId,
            TrackAssetKey = _trackAssetKey,
            TrackCategory = _trackCategory,
            TrackLengthMeters = _trackLengthMeters,
            CarName = _carName,
            CarPath = _carPath,
            CarId = _carId,
            IracingCustomerId = _iracingCustomerId,
            IracingTeamId = _iracingTeamId,
            CarNumber = _carNumber,
            TeamName = _teamName,
            SeriesName = _seriesName,
            DriverName = OwnDisplayName(ownDriver?.Name),
            Lap = Math.Max(0, lap),
            CompletedLaps = completedLaps,
            Position = Math.Max(0, ReadInt("PlayerCarPosition", baseOffset)),
            GridPosition = Math.Max(0, _playerGridPosition),
            SessionState = sessionState,
            PaceMode = paceMode,
            HasPaceMode = hasPaceMode && paceMode is >= 0 and <= 4,
            PaceCarIdx = _paceCarIdx,
            HasPaceCarPosition = hasPaceCarPosition,
            PaceCarLapDistPct = hasPaceCarPosition ? paceCarLapDistPct : 0,
            PaceCarTrackLocation = paceCarTrackLocation,
            PaceCarOnPitRoad = paceCarOnPitRoad,
            CurrentLapTime = currentLapTime,
            LastLapTime = lastLapTime,
            BestLapTime = bestLapTime,
            SessionNum = sessionNum,
            SessionId = _sessionId,
            SubSessionId = _subSessionId,
            StrengthOfField = _strengthOfField,
            SplitNumber = _splitNumber,
            SplitCount = _splitCount,
            SessionType = sessionType,
            Delta = delta,
            SpeedMph = Math.Max(0, ReadDouble("Speed", baseOffset) * 2.2369362921),
            IsOnTrack = isOnTrack,
            IsInGarage = isInGarage,
            OnPitRoad = ReadInt("OnPitRoad", baseOffset) != 0,
            PitSpeedLimiterActive = (ReadInt("EngineWarnings", baseOffset) & 0x0010) != 0,
            PitSpeedLimitMph = _pitSpeedLimitMph,
            PitServiceFlags = Math.Max(0, ReadInt("PitSvFlags", baseOffset)),
            PitServiceFuelGallons = double.IsNaN(pitSvFuelL) ? 0 : Math.Max(0, pitSvFuelL * 0.2641720524),
            PlayerTrackLocation = playerTrackLocation,
            TowTimeRemaining = PositiveOrZero(ReadDouble("PlayerCarTowTime", baseOffset)),
            HasTowTimeTelemetry = _variables.ContainsKey("PlayerCarTowTime"),
            PitRepairTimeRemaining = PositiveOrZero(ReadDouble("PitRepairLeft", baseOffset)),
            PitOptionalRepairTimeRemaining = PositiveOrZero(ReadDouble("PitOptRepairLeft", baseOffset)),
            HasRepairTimerTelemetry = _variables.ContainsKey("PitRepairLeft") || _variables.ContainsKey("PitOptRepairLeft"),
            HasEngineWarningTelemetry = _variables.ContainsKey("EngineWarnings"),
            EngineWarningFlags = _variables.ContainsKey("EngineWarnings") ? ReadInt("EngineWarnings", baseOffset) & 0x0F : 0,
            HasVerifiedComponentDamageTelemetry = false,
            HasFastRepairTelemetry = _variables.ContainsKey("FastRepairAvailable"),
            FastRepairsAvailable = _variables.ContainsKey("FastRepairAvailable") ? Math.Max(-1, ReadInt("FastRepairAvailable", baseOffset)) : -1,
            FastRepairsUsed = _variables.ContainsKey("FastRepairUsed") ? Math.Max(-1, ReadInt("FastRepairUsed", baseOffset)) : -1,
            HasRepairFlag = (flags & 0x100000) != 0,
            Rpm = Math.Max(0, (int)Math.Round(ReadDouble("RPM", baseOffset))),
            ShiftLightFirstRpm = PositiveOrZero(ReadDouble("PlayerCarSLFirstRPM", baseOffset)),
            ShiftLightShiftRpm = PositiveOrZero(ReadDouble("PlayerCarSLShiftRPM", baseOffset)),
            ShiftLightLastRpm = PositiveOrZero(ReadDouble("PlayerCarSLLastRPM", baseOffset)),
            ShiftLightBlinkRpm = PositiveOrZero(ReadDouble("PlayerCarSLBlinkRPM", baseOffset)),
            Gear = ReadInt("Gear", baseOffset),
            Throttle = ClampPercent(ReadDouble("Throttle", baseOffset)),
            Brake = ClampPercent(ReadDouble("Brake", baseOffset)),
            InCarAdjustments = inCarAdjustments,
            Clutch = ClampPercent(ReadDouble("Clutch", baseOffset)),
            Steering = -RadiansToDegrees(ReadDouble("SteeringWheelAngle", baseOffset)),
            SteeringMaxDegrees = PositiveOrZero(RadiansToDegrees(ReadDouble("SteeringWheelAngleMax", baseOffset))),
            FuelGallons = double.IsNaN(fuelLiters) ? 0 : Math.Max(0, fuelLiters * 0.2641720524),
            FuelLapsRemaining = CalculateFuelLapsRemaining(fuelLiters),
            LfTireWearPercent = lfTireWearPercent,
            RfTireWearPercent = rfTireWearPercent,
            LrTireWearPercent = lrTireWearPercent,
            RrTireWearPercent = rrTireWearPercent,
            TireSetsAvailable = tireSetsAvailable,
            TrackTempF = double.IsNaN(trackTempC) ? 0 : trackTempC * 9.0 / 5.0 + 32.0,
            AirTempF = double.IsNaN(airTempC) ? 0 : airTempC * 9.0 / 5.0 + 32.0,
            WindMph = double.IsNaN(windMps) ? 0 : Math.Max(0, windMps * 2.2369362921),
            HumidityPercent = double.IsNaN(humidity) ? 0 : Math.Clamp(humidity * 100.0, 0, 100),
            Latitude = double.IsNaN(latitude) ? 0 : latitude,
            Longitude = double.IsNaN(longitude) ? 0 : longitude,
            HasGpsPosition = hasGpsPosition,
            YawNorth = double.IsNaN(yawNorth) ? 0 : yawNorth,
            HasYawNorth = hasYawNorth && double.IsFinite(yawNorth),
            LapDistPct = hasLapDistPct ? playerLapDistPct : 0,
            HasLapDistPct = hasLapDistPct,
            DriverPitTrackPct = hasDriverPitTrackPct ? sessionDriverPitTrackPct : 0,
            HasDriverPitTrackPct = hasDriverPitTrackPct,
            PlayerCarInPitStall = playerInPitStall,
            HasPlayerCarInPitStall = hasInPitStall,
            PlayerCarPitServiceStatus = playerPitServiceStatus,
            IncidentCount = Math.Max(0, ReadInt("PlayerCarMyIncidentCount", baseOffset)),
            SessionTimeRemaining = sessionTimeRemainingSeconds,
            SessionTotalLaps = safeSessionTotalLaps,
            SessionLapsRemaining = safeSessionLapsRemaining,
            SessionFlags = flags,
            RadioTransmitCarIdx = radioTransmitCarIdx,
            CarLeftRight = carLeftRight,
            HasCarLeftRight = hasCarLeftRight && carLeftRight >= 0 && carLeftRight <= 6,
            FlagText = DecodeFlags(flags),
            RelativeCars = relativeCars,
            StandingsCars = standingsCars
        };
    }

    /// <summary>
    /// Scans buffer records from byte 48, 16 bytes each, with the tick at +0 and the buffer offset
    /// at +4. It reads up to the count at byte 32, clamped to 1..4, and returns the offset with the
    /// highest tick. Example: ticks 100, 103 and 101 return the second record's offset. Records
    /// with a non-positive offset are skipped; -1 means none qualified.
    /// </summary>
    private long GetLatestBufferOffset()
    {
        if (_view is null)
        {
            return -1;
        }

        int count = Math.Clamp(_view.ReadInt32(32), 1, MaxBuffers);
        int bestTick = int.MinValue;
        int bestOffset = -1;

        for (int i = 0; i < count; i++)
        {
            long record = 48 + (i * 16);
            int tick = _view.ReadInt32(record);
            int offset = _view.ReadInt32(record + 4);
            if (offset <= 0)
            {
                continue;
            }

            if (bestOffset < 0 || tick > bestTick)
            {
                bestTick = tick;
                bestOffset = offset;
            }
        }

        return bestOffset;
    }

    /// <summary>
    /// Produces one row per shown car with its gap in seconds to the player, pit-stop count, laps
    /// behind the leader and pace delta. Rows are sorted by gap, so cars behind (negative) come
    /// first. Each call also updates pit history and gap smoothing, so how often it runs changes
    /// both results.
    /// </summary>
    private List<RelativeCarSnapshot> BuildRelativeCars(long baseOffset, int sessionNum, int sessionState, string sessionType)
    {
        EnsurePitHistoryScope(sessionNum, sessionType);
        // Stops are counted only in race-type sessions whose SessionState is 4 or higher.
        bool raceLike = sessionType.Contains("race", StringComparison.OrdinalIgnoreCase)
                        && sessionState >= 4;
        bool loneQualifying = IsLoneQualifyingSession(sessionType);

        var lapDistPcts = ReadDoubleArray("CarIdxLapDistPct", baseOffset);
        var positions = ReadIntArray("CarIdxPosition", baseOffset);
        var classPositions = ReadIntArray("CarIdxClassPosition", baseOffset);
        var completedLapsByCar = ReadIntArray("CarIdxLapCompleted", baseOffset);
        var sessionTimesByCar = ReadDoubleArray("CarIdxEstTime", baseOffset);
        var bestLaps = ReadDoubleArray("CarIdxBestLapTime", baseOffset);
        var lastLaps = ReadDoubleArray("CarIdxLastLapTime", baseOffset);
        var surfaces = ReadIntArray("CarIdxTrackSurface", baseOffset);
        var onPitRoad = ReadDoubleArray("CarIdxOnPitRoad", baseOffset);
        // Without a valid player index in the fraction array the list is empty.
        if (_playerCarIdx is < 0 || _playerCarIdx >= lapDistPcts.Length)
        {
            return new List<RelativeCarSnapshot>();
        }

        // A negative fraction means the player's car is in the garage or not yet in the world.
        double playerLapDistPct = lapDistPcts[_playerCarIdx];
        if (double.IsNaN(playerLapDistPct) || playerLapDistPct < 0)
        {
            return new List<RelativeCarSnapshot>();
        }

        var result = new List<RelativeCarSnapshot>();
        for (int idx = 0; idx < lapDistPcts.Length; idx++)
        {
            double lapDistPct = lapDistPcts[idx];
            // Fractions slightly above 1, up to 1.01, are kept; NaN, negative and larger values
            // skip the car.
            if (double.IsNaN(lapDistPct) || lapDistPct < 0 || lapDistPct > 1.01)
            {
                continue;
            }

            bool hasDriverInfo = _drivers.TryGetValue(idx, out var driver);
            // Admin / pace / TV-camera cars (no driver info) are ignored, and in
            // lone/solo qualifying only the player's own car is kept.
            if (idx != _playerCarIdx && (!hasDriverInfo || loneQualifying))
            {
                continue;
            }

            int rawTrackLocation = idx < surfaces.Length ? surfaces[idx] : -99;
            // A track location of -1 removes the car from the list.
            if (rawTrackLocation == -1)
            {
                continue;
            }

            bool isOnPitRoad = idx < onPitRoad.Length && onPitRoad[idx] > 0.5;
            int completedLaps = idx < completedLapsByCar.Length
                ? Math.Max(-1, completedLapsByCar[idx])
                : -1;
            bool wasOnPitRoad = _previousPitRoadState.TryGetValue(idx, out bool previouslyOnPitRoad) && previouslyOnPitRoad;

            // During racing, require a prior on-track sample or a completed lap
            // so a connect directly on the pit road is not mistaken for a stop.
            if (raceLike)
            {
                if (!isOnPitRoad)
                {
                    _seenOnTrackSinceRaceStart.Add(idx);
                }
                // Example: a car seen on track earlier that reads on pit road now, after reading
                // off it last time, gets one more stop; staying on pit road on later rebuilds adds
                // nothing.
                if (isOnPitRoad && !wasOnPitRoad &&
                    (_seenOnTrackSinceRaceStart.Contains(idx) || completedLaps > 0))
                {
                    _pitStopCounts[idx] = _pitStopCounts.TryGetValue(idx, out int existing) ? existing + 1 : 1;
                }
            }
            // Recorded in every session type, though counting happens only when raceLike is true.
            _previousPitRoadState[idx] = isOnPitRoad;
            // Wraps the fraction difference into -0.5..0.5. Example: player at 0.95 and car at
            // 0.05 give -0.90, then +1.0 = 0.10, so the car is a tenth of a lap ahead.
            double delta = lapDistPct - playerLapDistPct;
            if (delta > 0.5)
            {
                delta -= 1.0;
            }

            if (delta < -0.5)
            {
                delta += 1.0;
            }

            double playerBest = PositiveOrZero(ReadDouble("LapBestLapTime", baseOffset));
            // Distance gap scaled by the player's best lap, or by 60 s when there is none.
            // Example: 0.10 × 90 s = 9 s; without a best lap, 6 s.
            double approximateSeconds = playerBest > 0 ? delta * playerBest : delta * 60.0;
            double gapSeconds = approximateSeconds;

            // Prefer the CarIdxEstTime difference when it is plausible; never let
            // an implausible estimate displace its distance-based fallback.
            if (_playerCarIdx < sessionTimesByCar.Length &&
                idx < sessionTimesByCar.Length &&
                !double.IsNaN(sessionTimesByCar[_playerCarIdx]) &&
                !double.IsNaN(sessionTimesByCar[idx]))
            {
                // Estimated-time differences are wrapped by half a best lap; with a 90 s best, +80
                // s becomes -10 s.
                double sessionTimeGap = sessionTimesByCar[idx] - sessionTimesByCar[_playerCarIdx];
                if (playerBest > 0)
                {
                    if (sessionTimeGap > playerBest / 2) sessionTimeGap -= playerBest;
                    if (sessionTimeGap < -playerBest / 2) sessionTimeGap += playerBest;
                }

                // Tolerance grows with distance. For a 9 s distance estimate it is max(1.25, 9 ×
                // 0.65 + 0.35) = 6.2 s, so an estimated-time gap between 2.8 s and 15.2 s is
                // accepted.
                double allowedDisagreement = Math.Max(1.25, Math.Abs(approximateSeconds) * 0.65 + 0.35);
                if (Math.Abs(sessionTimeGap - approximateSeconds) <= allowedDisagreement)
                {
                    gapSeconds = sessionTimeGap;
                }
            }

            // Smooth small gap changes so sampling jitter does not flip the order
            // of neighbouring cars; large jumps pass through unsmoothed.
            if (idx != _playerCarIdx && _smoothedRelativeGaps.TryGetValue(idx, out double previousGap) &&
                Math.Abs(gapSeconds - previousGap) < 8.0)
            {
                // Example: previous 2.0 s and new 3.0 s give 2.0 + 1.0 × 0.45 = 2.45 s; a change
                // of 8 s or more is taken unsmoothed, and the player's own gap is never smoothed.
                gapSeconds = previousGap + (gapSeconds - previousGap) * 0.45;
            }
            _smoothedRelativeGaps[idx] = gapSeconds;

            result.Add(new RelativeCarSnapshot
            {
                CarIdx = idx,
                DriverName = string.IsNullOrWhiteSpace(driver?.Name) ? AnonymousDriverName(idx, driver?.Number) : driver!.Name.Trim(),
                CarNumber = driver?.Number ?? string.Empty,
                Position = idx < positions.Length ? Math.Max(0, positions[idx]) : 0,
                ClassPosition = idx < classPositions.Length ? Math.Max(0, classPositions[idx]) : 0,
                ClassId = driver?.ClassId ?? 0,
                ClassName = driver?.ClassName ?? string.Empty,
                LapDistPct = lapDistPct,
                GapSeconds = gapSeconds,
                BestLapTime = idx < bestLaps.Length ? PositiveOrZero(bestLaps[idx]) : 0,
                LastLapTime = idx < lastLaps.Length ? PositiveOrZero(lastLaps[idx]) : 0,
                CompletedLaps = completedLaps,
                TrackLocation = rawTrackLocation,
                OnPitRoad = isOnPitRoad,
                PitStopCount = _pitStopCounts.TryGetValue(idx, out int stops) ? stops : 0,
                IsPlayer = idx == _playerCarIdx
            });
        }

        // The leader is the first car reporting position 1; without one, LapsBehindLeader stays at
        // its default.
        var leader = result.FirstOrDefault(x => x.Position == 1);
        if (leader is not null && leader.CompletedLaps >= 0)
        {
            foreach (RelativeCarSnapshot car in result)
            {
                // Example: leader on 10 completed laps and car on 8 gives 2; a car with an unknown
                // count (-1) gets 0.
                car.LapsBehindLeader = car.CompletedLaps >= 0 ? Math.Max(0, leader.CompletedLaps - car.CompletedLaps) : 0;
            }
        }

        // Pace uses the best lap, else the last lap; a car with neither gets NaN for
        // PaceDeltaToLeader.
        double leaderPace = leader is null ? 0 : leader.BestLapTime > 0 ? leader.BestLapTime : leader.LastLapTime;
        if (leaderPace > 0)
        {
            foreach (RelativeCarSnapshot car in result)
            {
                double carPace = car.BestLapTime > 0 ? car.BestLapTime : car.LastLapTime;
                car.PaceDeltaToLeader = carPace > 0 ? carPace - leaderPace : double.NaN;
            }
        }

        return result.OrderBy(x => x.GapSeconds).ToList();
    }

    /// <summary>
    /// Reads every element of an array channel as a double. The step is the element size implied by
    /// the type code: 8 for type 5, 4 for types 2 to 4, 1 otherwise. An absent channel or zero
    /// count gives an empty array, so callers bounds-check indexes. Unknown type codes give NaN per
    /// element.
    /// </summary>
    private double[] ReadDoubleArray(string name, long baseOffset)
    {
        if (_view is null || !_variables.TryGetValue(name, out VarHeader header) || header.Count <= 0)
        {
            return Array.Empty<double>();
        }

        var values = new double[header.Count];
        for (int i = 0; i < header.Count; i++)
        {
            int typeSize = header.Type switch
            {
                5 => 8,
                2 or 3 or 4 => 4,
                _ => 1
            };
            long position = baseOffset + header.Offset + (i * typeSize);
            values[i] = header.Type switch
            {
                0 => _view.ReadByte(position),
                1 => _view.ReadByte(position) != 0 ? 1 : 0,
                2 => _view.ReadInt32(position),
                3 => _view.ReadInt32(position),
                4 => _view.ReadSingle(position),
                5 => _view.ReadDouble(position),
                _ => double.NaN
            };
        }

        return values;
    }

    /// <summary>
    /// NaN becomes 0 and other values are rounded, so an integer array can also be read from a
    /// float channel.
    /// </summary>
    private int[] ReadIntArray(string name, long baseOffset)
    {
        return ReadDoubleArray(name, baseOffset)
            .Select(x => double.IsNaN(x) ? 0 : (int)Math.Round(x))
            .ToArray();
    }

    /// <summary>
    /// Walks the session-info text line by line. Each SessionNum line sets the current session, and
    /// later SessionType and SessionLaps lines are stored against it. Lines before the first
    /// SessionNum are ignored. Non-numeric laps and counts outside 1..31999 are not stored.
    /// </summary>
    private void LoadSessionTypes(string yaml)
    {
        _sessionTypes.Clear();
        _sessionLapsByNum.Clear();

        int? currentSessionNum = null;
        foreach (string rawLine in yaml.Replace("\r", string.Empty).Split('\n'))
        {
            Match numberMatch = Regex.Match(rawLine, @"^\s*-?\s*SessionNum:\s*(-?\d+)\s*$");
            if (numberMatch.Success && int.TryParse(numberMatch.Groups[1].Value, out int sessionNum))
            {
                currentSessionNum = sessionNum;
                continue;
            }

            if (!currentSessionNum.HasValue)
            {
                continue;
            }

            Match typeMatch = Regex.Match(rawLine, @"^\s*SessionType:\s*(.*?)\s*$");
            if (typeMatch.Success)
            {
                string sessionType = typeMatch.Groups[1].Value.Trim().Trim('"');
                if (!string.IsNullOrWhiteSpace(sessionType))
                {
                    _sessionTypes[currentSessionNum.Value] = sessionType;
                }
                continue;
            }

            Match lapsMatch = Regex.Match(rawLine, @"^\s*SessionLaps:\s*(.*?)\s*$");
            if (lapsMatch.Success &&
                int.TryParse(lapsMatch.Groups[1].Value.Trim().Trim('"'), out int sessionLaps) &&
                sessionLaps > 0 && sessionLaps < 32000)
            {
                _sessionLapsByNum[currentSessionNum.Value] = sessionLaps;
            }
        }
    }

    /// <summary>
    /// Unknown or negative numbers fall back to a generic label that contains neither "race" nor
    /// "qual", so race and qualifying handling stays off.
    /// </summary>
    private string ResolveSessionType(int sessionNum)
    {
        if (sessionNum >= 0 && _sessionTypes.TryGetValue(sessionNum, out string? sessionType) && !string.IsNullOrWhiteSpace(sessionType))
        {
            return sessionType;
        }

        return "iRacing Session";
    }

    /// <summary>
    /// Splits the text at each "- CarIdx:" list item. The first line of each piece is the index,
    /// and fields are found by anchored regex inside that piece. Missing fields become empty
    /// strings or 0, the short class name is preferred over the full one, and negative iRatings are
    /// stored as 0. A repeated index keeps the later entry.
    /// </summary>
    private void LoadDrivers(string yaml)
    {
        _drivers.Clear();
        var parts = Regex.Split(yaml, @"(?m)^\s*-\s+CarIdx:\s*");
        foreach (string block in parts.Skip(1))
        {
            string[] lines = block.Split('\n');
            if (!int.TryParse(lines[0].Trim(), out int carIdx))
            {
                continue;
            }

            string name = Regex.Match(block, @"(?m)^\s*UserName:\s*(.*?)\s*$").Groups[1].Value.Trim().Trim('"');
            string number = Regex.Match(block, @"(?m)^\s*CarNumber:\s*(.*?)\s*$").Groups[1].Value.Trim().Trim('"');
            string className = Regex.Match(block, @"(?m)^\s*CarClassShortName:\s*(.*?)\s*$").Groups[1].Value.Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(className))
            {
                className = Regex.Match(block, @"(?m)^\s*CarClassName:\s*(.*?)\s*$").Groups[1].Value.Trim().Trim('"');
            }
            string classIdRaw = Regex.Match(block, @"(?m)^\s*CarClassID:\s*(.*?)\s*$").Groups[1].Value.Trim().Trim('"');
            int.TryParse(classIdRaw, out int classId);
            string iratingRaw = Regex.Match(block, @"(?m)^\s*IRating:\s*(.*?)\s*$").Groups[1].Value.Trim().Trim('"');
            int.TryParse(iratingRaw, out int iRating);
            _drivers[carIdx] = new DriverInfo(name, number, classId, className, Math.Max(0, iRating));
        }
    }

    private int ReadStrengthOfField(string yaml)
    {
        // Prefer iRacing's field strength. If that is unavailable, average the
        // valid driver iRatings.
        if (int.TryParse(ReadYamlScalar(yaml, "StrengthOfField"), out int sessionValue) && sessionValue > 0)
        {
            return sessionValue;
        }

        int[] validRatings = _drivers.Values
            .Where(driver => driver.IRating > 0)
            .Select(driver => driver.IRating)
            .ToArray();

        // Example: ratings 1500 and 2000 average to 1750; half values round away from zero, and no
        // rated driver gives 0.
        return validRatings.Length > 0
            ? (int)Math.Round(validRatings.Average(), MidpointRounding.AwayFromZero)
            : 0;
    }

    /// <summary>
    /// Finds the QualifyResultsInfo block, cuts it at the next unindented key line, and returns the
    /// one-based grid slot of the player's row. Example: a row with Position 0 and the player's
    /// CarIdx gives 1. Returns 0 when the block, the row or the player index is missing.
    /// </summary>
    private static int ReadQualifyingGridPosition(string yaml, int playerCarIdx)
    {
        if (playerCarIdx < 0 || string.IsNullOrWhiteSpace(yaml))
        {
            return 0;
        }

        int start = yaml.IndexOf("QualifyResultsInfo:", StringComparison.Ordinal);
        if (start < 0) return 0;
        // Carriage returns are removed so the newline splits and line anchors below see plain \n
        // line ends.
        string block = yaml[start..].Replace("\r", string.Empty);
        int firstNewline = block.IndexOf('\n');
        if (firstNewline < 0) return 0;
        block = block[(firstNewline + 1)..];
        // The block ends at the first unindented line of the form "Key:" with nothing after the
        // colon.
        Match nextTopLevel = Regex.Match(block, @"(?m)^\S[^\r\n]*:\s*$");
        if (nextTopLevel.Success) block = block[..nextTopLevel.Index];

        // YAML list item fields can appear in any order within each item, so
        // resolve Position and CarIdx independently.
        foreach (string item in Regex.Split(block, @"(?m)^\s*-\s+Position:\s*").Skip(1))
        {
            if (!int.TryParse(item.Split('\n')[0].Trim(), out int position) || position < 0) continue;
            // Only digits match, so rows with CarIdx -1 never match the player.
            Match carMatch = Regex.Match(item, @"(?m)^\s*CarIdx:\s*(\d+)\s*$");
            if (carMatch.Success && int.TryParse(carMatch.Groups[1].Value, out int carIdx) && carIdx == playerCarIdx)
            {
                return position + 1;
            }
        }

        return 0;
    }

    /// <summary>
    /// Parses the same block into standings rows for cars found in the driver table, turning
    /// zero-based positions into one-based ones. Times are read in seconds, and the result is
    /// sorted by position. Example: Position 2, ClassPosition 0, FastestTime 92.5 and no LastTime
    /// give position 3, class position 1, and best and last lap 92.5.
    /// </summary>
    private List<RelativeCarSnapshot> ReadQualifyingStandings(string yaml)
    {
        var standings = new List<RelativeCarSnapshot>();
        if (string.IsNullOrWhiteSpace(yaml))
        {
            return standings;
        }

        // Qualifying rows (best lap, grid order) live under QualifyResultsInfo.
        int start = yaml.IndexOf("QualifyResultsInfo:", StringComparison.Ordinal);
        if (start < 0) return standings;

        string block = yaml[start..].Replace("\r", string.Empty);
        int firstNewline = block.IndexOf('\n');
        if (firstNewline < 0)
        {
            return standings;
        }

        block = block[(firstNewline + 1)..];
        Match nextTopLevel = Regex.Match(block, @"(?m)^\S[^\r\n]*:\s*$");
        if (nextTopLevel.Success)
        {
            block = block[..nextTopLevel.Index];
        }

        // Rows use a zero-based Position and a CarIdx; rows without a known
        // driver (including CarIdx -1 filler rows) are skipped.
        foreach (string item in Regex.Split(block, @"(?m)^\s*-\s+Position:\s*").Skip(1))
        {
            if (!int.TryParse(item.Split('\n')[0].Trim(), out int zeroBasedPosition) || zeroBasedPosition < 0) continue;

            Match carMatch = Regex.Match(item, @"(?m)^\s*CarIdx:\s*(\d+)\s*$");
            if (!carMatch.Success || !int.TryParse(carMatch.Groups[1].Value, out int carIdx) || !_drivers.TryGetValue(carIdx, out DriverInfo? driver))
            {
                continue;
            }

            // The class position is zero-based too; a row without one takes the overall position.
            Match classMatch = Regex.Match(item, @"(?m)^\s*ClassPosition:\s*(\d+)\s*$");
            int zeroBasedClassPosition = classMatch.Success && int.TryParse(classMatch.Groups[1].Value, out int parsedClass) ? parsedClass : zeroBasedPosition;

            double bestLap = ReadSeconds(item, "FastestTime");
            double lastLap = ReadSeconds(item, "LastTime");
            standings.Add(new RelativeCarSnapshot
            {
                CarIdx = carIdx,
                DriverName = string.IsNullOrWhiteSpace(driver.Name) ? AnonymousDriverName(carIdx, driver.Number) : driver.Name.Trim(),
                CarNumber = driver.Number ?? string.Empty,
                Position = zeroBasedPosition + 1,
                ClassPosition = zeroBasedClassPosition + 1,
                ClassId = driver.ClassId,
                ClassName = driver.ClassName ?? string.Empty,
                BestLapTime = bestLap,
                LastLapTime = lastLap > 0 ? lastLap : bestLap,
                IsPlayer = carIdx == _playerCarIdx
            });
        }

        return standings.OrderBy(x => x.Position).ToList();

        // Returns the positive number on the key's line, or 0 when the line is missing, unparsable
        // or not positive.
        double ReadSeconds(string itemBlock, string key)
        {
            Match match = Regex.Match(itemBlock, @"(?m)^\s*" + Regex.Escape(key) + @":\s*([-+]?\d+(?:\.\d+)?)\s*$");
            return match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) && seconds > 0
                ? seconds
                : 0;
        }
    }

    /// <summary>
    /// Field-by-field copy, so standings rows are new objects independent of the relative list; a
    /// field added to RelativeCarSnapshot is dropped from standings unless it is added here too.
    /// </summary>
    private static RelativeCarSnapshot CloneStanding(RelativeCarSnapshot x) => new()
    {
        CarIdx = x.CarIdx, DriverName = x.DriverName, CarNumber = x.CarNumber,
        Position = x.Position, ClassPosition = x.ClassPosition, ClassId = x.ClassId,
        ClassName = x.ClassName, LapDistPct = x.LapDistPct, GapSeconds = x.GapSeconds,
        BestLapTime = x.BestLapTime, LastLapTime = x.LastLapTime, CompletedLaps = x.CompletedLaps,
        LapsBehindLeader = x.LapsBehindLeader, PaceDeltaToLeader = x.PaceDeltaToLeader,
        TrackLocation = x.TrackLocation, OnPitRoad = x.OnPitRoad, PitStopCount = x.PitStopCount,
        IsPlayer = x.IsPlayer
    };


    /// <summary>
    /// Reads the three tread readings of one corner, keeps values in (0, 1.05] and reports the
    /// lowest as a percentage. Example: 0.92, 0.88 and 0.90 give 88. No usable reading gives 0.
    /// </summary>
    private double ReadTireWearPercent(string corner, long baseOffset)
    {
        var values = new[] { ReadDouble($"{corner}wearL", baseOffset), ReadDouble($"{corner}wearM", baseOffset), ReadDouble($"{corner}wearR", baseOffset) }
            .Select(PositiveOrZero)
            .Where(value => value > 0 && value <= 1.05)
            .ToList();
        return values.Count == 0 ? 0 : Math.Clamp(values.Min() * 100.0, 0, 100);
    }

    /// <summary>
    /// Prefers the overall set count, where 255 becomes -1. Otherwise it takes the minimum over
    /// per-corner counts that are non-negative and not 255. Example: LF 3, RF 2 and the others
    /// absent give 2. -1 means no usable channel.
    /// </summary>
    private int ReadTireSetsAvailable(long baseOffset)
    {
        if (_variables.ContainsKey("TireSetsAvailable"))
        {
            int setsAvailable = ReadInt("TireSetsAvailable", baseOffset);
            return setsAvailable == 255 ? -1 : Math.Max(0, setsAvailable);
        }

        var counts = new[] { "LFTiresAvailable", "RFTiresAvailable", "LRTiresAvailable", "RRTiresAvailable" }
            .Where(_variables.ContainsKey)
            .Select(x => ReadInt(x, baseOffset))
            .Where(x => x >= 0 && x != 255)
            .ToList();
        return counts.Count == 0 ? -1 : counts.Min();
    }

    /// <summary>
    /// Clears the cached in-car list and its keys so the next read samples at once.
    /// </summary>
    private void ResetInCarAdjustments()
    {
        _cachedInCarAdjustments = Array.Empty<InCarAdjustmentValue>();
        _lastInCarSampleUtc = DateTime.MinValue;
        _lastInCarSessionNum = int.MinValue;
        _lastInCarCarPath = string.Empty;
    }

    /// <summary>
    /// Returns the cached list between samples. Only numeric channels (types 2 to 5) are read, and
    /// non-finite values are left out, so the list length varies by car.
    /// </summary>
    private IReadOnlyList<InCarAdjustmentValue> ReadInCarAdjustments(long baseOffset, int sessionNum)
    {
        bool changed = _lastInCarSessionNum != sessionNum || !string.Equals(_lastInCarCarPath, _carPath, StringComparison.Ordinal);
        var now = DateTime.UtcNow;
        // Sample the in-car controls at 5 Hz unless the session or car changed.
        if (!changed && now - _lastInCarSampleUtc < TimeSpan.FromMilliseconds(200)) return _cachedInCarAdjustments;

        _lastInCarSampleUtc = now;
        _lastInCarSessionNum = sessionNum;
        _lastInCarCarPath = _carPath;
        var values = new List<InCarAdjustmentValue>();
        foreach ((string channel, string label) in InCarChannels)
        {
            if (!_variables.TryGetValue(channel, out VarHeader header) || header.Count < 1 || header.Type is not (2 or 3 or 4 or 5)) continue;
            double value = ReadDouble(channel, baseOffset);
            if (double.IsFinite(value)) values.Add(new InCarAdjustmentValue(channel, label, value));
        }
        _cachedInCarAdjustments = values;
        return _cachedInCarAdjustments;
    }

    /// <summary>
    /// Light frame read every loop pass. It prefers the LapDistPct scalar and falls back to the
    /// player's entry in the per-car array when the scalar is missing or outside 0..1.
    /// </summary>
    private HudTelemetryFrame? ReadHudFrame(long baseOffset)
    {
        if (_view is null || _variables.Count == 0 || baseOffset <= 0)
        {
            return null;
        }

        double lapDistPct = _variables.ContainsKey("LapDistPct") ? ReadDouble("LapDistPct", baseOffset) : double.NaN;
        if (!double.IsFinite(lapDistPct) || lapDistPct < 0 || lapDistPct > 1)
        {
            if (_playerCarIdx >= 0)
            {
                var carIdxLapDistPct = ReadDoubleArray("CarIdxLapDistPct", baseOffset);
                if (_playerCarIdx < carIdxLapDistPct.Length)
                {
                    lapDistPct = carIdxLapDistPct[_playerCarIdx];
                }
            }
        }

        bool hasCarLeftRight = _variables.ContainsKey("CarLeftRight");
        var carLapDistances = ReadDoubleArray("CarIdxLapDistPct", baseOffset);
        bool isInGarage = _variables.ContainsKey("IsInGarage") && ReadInt("IsInGarage", baseOffset) != 0;
        bool isOnTrack = _variables.ContainsKey("IsOnTrack")
            ? ReadInt("IsOnTrack", baseOffset) != 0
            : _variables.ContainsKey("IsOnTrackCar") && ReadInt("IsOnTrackCar", baseOffset) != 0 && !isInGarage;

        // Pedal fractions are clamped to 0..100 after scaling, and the spotter value is passed as
        // read whenever CarLeftRight exists.
        return new HudTelemetryFrame
        {
            Timestamp = DateTime.Now,
            SpeedMph = Math.Max(0, ReadDouble("Speed", baseOffset) * 2.2369362921),
            Rpm = Math.Max(0, ReadInt("RPM", baseOffset)),
            Gear = ReadInt("Gear", baseOffset),
            Throttle = Math.Clamp(PositiveOrZero(ReadDouble("Throttle", baseOffset)) * 100.0, 0, 100),
            Brake = Math.Clamp(PositiveOrZero(ReadDouble("Brake", baseOffset)) * 100.0, 0, 100),
            Clutch = Math.Clamp(PositiveOrZero(ReadDouble("Clutch", baseOffset)) * 100.0, 0, 100),
            Steering = -ReadDouble("SteeringWheelAngle", baseOffset) * 180.0 / Math.PI,
            SteeringMaxDegrees = Math.Abs(ReadDouble("SteeringWheelAngleMax", baseOffset) * 180.0 / Math.PI),
            LapDistPct = double.IsFinite(lapDistPct) && lapDistPct >= 0 && lapDistPct <= 1 ? lapDistPct : 0,
            HasLapDistPct = double.IsFinite(lapDistPct) && lapDistPct >= 0 && lapDistPct <= 1,
            IsOnTrack = isOnTrack,
            OnPitRoad = ReadInt("OnPitRoad", baseOffset) != 0,
            HasCarLeftRight = hasCarLeftRight,
            CarLeftRight = hasCarLeftRight ? ReadInt("CarLeftRight", baseOffset) : 0,
            RadioTransmitCarIdx = _variables.ContainsKey("RadioTransmitCarIdx") ? ReadInt("RadioTransmitCarIdx", baseOffset) : -1,
            TrackLengthMeters = _trackLengthMeters,
            CarLapDistPct = carLapDistances
        };
    }

    /// <summary>
    /// Returns the first label whose bits are set, tested in this fixed order, so earlier entries
    /// win. Example: flags with 0x0001 and 0x0008 both set yield YELLOW, because that mask is
    /// tested before CHECKERED; 0 yields GREEN.
    /// </summary>
    private static string DecodeFlags(int flags)
    {
        if ((flags & 0x100000) != 0)
        {
            return "MEATBALL";
        }

        if ((flags & 0x20000) != 0)
        {
            return "DISQUALIFIED";
        }

        if ((flags & 0x10000) != 0)
        {
            return "BLACK FLAG";
        }

        if ((flags & 0x0010) != 0)
        {
            return "RED";
        }

        if ((flags & (0x8000 | 0x4000 | 0x0100 | 0x0008)) != 0)
        {
            return "YELLOW";
        }

        if ((flags & 0x0001) != 0)
        {
            return "CHECKERED";
        }

        if ((flags & 0x0002) != 0)
        {
            return "WHITE";
        }

        if ((flags & 0x0020) != 0)
        {
            return "BLUE";
        }

        return "GREEN";
    }

    /// <summary>
    /// Reads the first element of a channel at its offset in the given buffer, widening byte, bool,
    /// int and float types to double. A missing channel returns NaN, which callers turn into 0 or a
    /// fallback.
    /// </summary>
    private double ReadDouble(string name, long baseOffset)
    {
        if (_view is null || !_variables.TryGetValue(name, out VarHeader header))
        {
            return double.NaN;
        }

        long position = baseOffset + header.Offset;
        return header.Type switch
        {
            0 => _view.ReadByte(position),
            1 => _view.ReadByte(position) != 0 ? 1 : 0,
            2 => _view.ReadInt32(position),
            3 => _view.ReadInt32(position),
            4 => _view.ReadSingle(position),
            5 => _view.ReadDouble(position),
            _ => double.NaN
        };
    }

    /// <summary>
    /// NaN from a missing channel becomes 0, which is why callers check ContainsKey where 0 would
    /// be a meaningful value.
    /// </summary>
    private int ReadInt(string name, long baseOffset)
    {
        double value = ReadDouble(name, baseOffset);
        return double.IsNaN(value) ? 0 : (int)Math.Round(value);
    }

    /// <summary>
    /// The first valid sample seeds the lap start, and each lap change records start minus current
    /// fuel. Example: 50.0 L at the start of lap 4 and 47.5 L when lap 5 begins queue 2.5 L. Only
    /// uses between 0.01 and 30 L are kept, so refuelling (negative use) is ignored, and only the
    /// last five laps remain.
    /// </summary>
    private void UpdateFuelEstimate(int lap, double fuelLiters)
    {
        if (double.IsNaN(fuelLiters) || fuelLiters <= 0 || lap <= 0)
        {
            return;
        }

        if (_lastLap < 0)
        {
            _lastLap = lap;
            _lapStartFuelLiters = fuelLiters;
            return;
        }

        if (lap != _lastLap)
        {
            if (!double.IsNaN(_lapStartFuelLiters))
            {
                double used = _lapStartFuelLiters - fuelLiters;
                if (used > 0.01 && used < 30)
                {
                    _recentLapFuelUse.Enqueue(used);
                    while (_recentLapFuelUse.Count > 5)
                    {
                        _recentLapFuelUse.Dequeue();
                    }
                }
            }

            _lastLap = lap;
            _lapStartFuelLiters = fuelLiters;
        }
    }

    /// <summary>
    /// Current fuel divided by the average recent use. Example: 47.5 L at 2.5 L per lap gives 19
    /// laps; no history gives 0.
    /// </summary>
    private double CalculateFuelLapsRemaining(double fuelLiters)
    {
        if (double.IsNaN(fuelLiters) || _recentLapFuelUse.Count == 0)
        {
            return 0;
        }

        double average = _recentLapFuelUse.Average();
        return average <= 0.001 ? 0 : fuelLiters / average;
    }

    /// <summary>
    /// Copies the delegate to a local and calls each subscriber separately. When one throws it is
    /// logged and the loop continues, so later subscribers still receive the frame.
    /// </summary>
    private void PublishHudFrame(HudTelemetryFrame frame)
    {
        var handler = HudFrameReceived;
        if (handler is null)
        {
            return;
        }

        foreach (EventHandler<HudTelemetryFrame> subscriber in handler.GetInvocationList().Cast<EventHandler<HudTelemetryFrame>>())
        {
            try
            {
                subscriber(this, frame);
            }
            catch (Exception ex)
            {
                App.WriteDiagnostic($"HUD telemetry consumer {subscriber.Method.DeclaringType?.Name}.{subscriber.Method.Name} failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Uses the same per-subscriber isolation as PublishHudFrame.
    /// </summary>
    private void PublishSnapshot(TelemetrySnapshot snapshot)
    {
        var handler = SnapshotReceived;
        if (handler is null)
        {
            return;
        }

        foreach (EventHandler<TelemetrySnapshot> subscriber in handler.GetInvocationList().Cast<EventHandler<TelemetrySnapshot>>())
        {
            try
            {
                subscriber(this, snapshot);
            }
            catch (Exception ex)
            {
                // One consumer's defect must not silence the complete shared provider.
                App.WriteDiagnostic($"Telemetry consumer {subscriber.Method.DeclaringType?.Name}.{subscriber.Method.Name} failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Raises StatusChanged only when the state, text or connected flag changes, so the loop can
    /// call it every pass without repeating events.
    /// </summary>
    private void SetStatus(TelemetryConnectionState state, string text, bool connected)
    {
        if (_state == state && _statusText == text && IsConnected == connected)
        {
            return;
        }

        _state = state;
        _statusText = text;
        IsConnected = connected;
        StatusChanged?.Invoke(this, new TelemetryStatusEventArgs(state, text));
    }

    /// <summary>
    /// Outside race sessions the pit history is cleared on every call, so counting starts fresh
    /// when a race begins. Inside a race it is cleared only when the session number or sub-session
    /// id differs from the recorded scope.
    /// </summary>
    private void EnsurePitHistoryScope(int sessionNum, string sessionType)
    {
        bool raceLike = sessionType.Contains("race", StringComparison.OrdinalIgnoreCase);
        if (!raceLike || _pitHistorySessionNum != sessionNum || _pitHistorySubSessionId != _subSessionId)
        {
            ResetPitHistory();
            if (raceLike)
            {
                _pitHistorySessionNum = sessionNum;
                _pitHistorySubSessionId = _subSessionId;
            }
        }
    }

    private void ResetPitHistory()
    {
        _previousPitRoadState.Clear();
        _pitStopCounts.Clear();
        _seenOnTrackSinceRaceStart.Clear();
        _pitHistorySessionNum = int.MinValue;
        _pitHistorySubSessionId = int.MinValue;
    }

    /// <summary>
    /// Disposes the view and mapping, ignoring dispose errors. It clears everything tied to the old
    /// block: headers, fuel history, gap smoothing, pit history, session types, laps and ids. Track
    /// and car names, the driver table and the cached field lists are left as they were.
    /// </summary>
    private void CloseMapping()
    {
        try { _view?.Dispose(); } catch { }
        try { _mmf?.Dispose(); } catch { }
        _view = null;
        _mmf = null;
        _variables.Clear();
        _lastDamageCapabilityFingerprint = string.Empty;
        ResetInCarAdjustments();
        _lastSessionInfoUpdate = int.MinValue;
        _lastLap = -1;
        _lapStartFuelLiters = double.NaN;
        _recentLapFuelUse.Clear();
        _smoothedRelativeGaps.Clear();
        ResetPitHistory();
        _sessionTypes.Clear();
        _sessionLapsByNum.Clear();
        _sessionId = 0;
        _subSessionId = 0;
        _eventType = string.Empty;
        _trackLengthMeters = 0;
    }

    /// <summary>
    /// Decodes ASCII up to the first NUL, or the whole buffer when there is none.
    /// </summary>
    private static string DecodeCString(byte[] bytes)
    {
        int nul = Array.IndexOf(bytes, (byte)0);
        if (nul < 0)
        {
            nul = bytes.Length;
        }

        return Encoding.ASCII.GetString(bytes, 0, nul);
    }

    /// <summary>
    /// Takes the first number followed by km, mi or m. Example: "5.81 km" gives 5810 m and "2.50
    /// mi" gives 4023.36 m; a missing or non-positive value gives 0.
    /// </summary>
    private static double ParseTrackLengthMeters(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return 0;
        Match match = Regex.Match(raw.Trim(), @"([-+]?\d+(?:\.\d+)?)\s*(km|mi|m)\b", RegexOptions.IgnoreCase);
        if (!match.Success || !double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || value <= 0) return 0;
        return match.Groups[2].Value.ToLowerInvariant() switch
        {
            "km" => value * 1000.0,
            "mi" => value * 1609.344,
            "m" => value,
            _ => 0
        };
    }

    /// <summary>
    /// Parses the first number and converts it by the unit text: kph or km/h × 0.6213711922 (72 kph
    /// ≈ 44.7 mph), m/s × 2.2369362921, anything else taken as mph. Negative results become 0.
    /// </summary>
    private static double ParseSpeedMph(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return 0;
        }

        Match match = Regex.Match(raw, @"[-+]?[0-9]*\.?[0-9]+");
        if (!match.Success ||
            !double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
        {
            return 0;
        }

        if (raw.Contains("kph", StringComparison.OrdinalIgnoreCase) ||
            raw.Contains("km/h", StringComparison.OrdinalIgnoreCase))
        {
            return Math.Max(0, value * 0.6213711922);
        }

        if (raw.Contains("m/s", StringComparison.OrdinalIgnoreCase))
        {
            return Math.Max(0, value * 2.2369362921);
        }

        return Math.Max(0, value);
    }

    /// <summary>
    /// Tries each key in order; the first one that parses to a positive integer wins, else 0.
    /// </summary>
    private static int ReadPositiveIntScalar(string yaml, params string[] keys)
    {
        foreach (string key in keys)
        {
            if (int.TryParse(ReadYamlScalar(yaml, key), out int value) && value > 0)
            {
                return value;
            }
        }

        return 0;
    }

    /// <summary>
    /// Matches the key at the start of a line after optional spaces or tabs, so "TrackName" does
    /// not match "TrackDisplayName". The first such line in the whole text wins; quotes are
    /// stripped and blank values return null.
    /// </summary>
    private static string? ReadYamlScalar(string yaml, string key)
    {
        Match match = Regex.Match(yaml, "(?m)^[ \\t]*" + Regex.Escape(key) + @":[ \t]*([^\r\n]*)$");
        if (!match.Success)
        {
            return null;
        }

        string value = match.Groups[1].Value.Trim().Trim('"');
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Every "CarIdx:" line, in any section, decides whether the lines after it belong to the
    /// player's car. The first matching field line after a CarIdx equal to playerIdx wins. The
    /// field name must be followed directly by a colon, so "CarScreenName" does not match
    /// "CarScreenNameShort".
    /// </summary>
    private static string? ReadPlayerCarField(string yaml, int playerIdx, string field)
    {
        string[] lines = yaml.Replace("\r", string.Empty).Split('\n');
        bool inPlayerCar = false;

        foreach (string lineRaw in lines)
        {
            string line = lineRaw.Trim();

            if (line.StartsWith("- CarIdx:", StringComparison.Ordinal) || line.StartsWith("CarIdx:", StringComparison.Ordinal))
            {
                inPlayerCar = int.TryParse(line[(line.IndexOf(':') + 1)..].Trim(), out int parsed) && parsed == playerIdx;
                continue;
            }

            if (inPlayerCar && line.StartsWith(field + ":", StringComparison.Ordinal))
            {
                string value = line[(field.Length + 1)..].Trim().Trim('"');
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }

        return null;
    }

    /// <summary>
    /// Fraction to percent: 0.42 gives 42; NaN gives 0.
    /// </summary>
    private static double ClampPercent(double value)
    {
        return double.IsNaN(value) ? 0 : Math.Clamp(value * 100.0, 0, 100);
    }

    /// <summary>
    /// π/2 gives 90; NaN gives 0.
    /// </summary>
    private static double RadiansToDegrees(double value)
    {
        return double.IsNaN(value) ? 0 : value * 180.0 / Math.PI;
    }

    /// <summary>
    /// Example: "Lone Qualify" and "Solo Qualifying" return true, "Open Qualify" false.
    /// </summary>
    private static bool IsLoneQualifyingSession(string sessionType)
    {
        if (string.IsNullOrWhiteSpace(sessionType))
        {
            return false;
        }

        string normalized = sessionType.Trim().ToUpperInvariant();
        bool lone = normalized.Contains("LONE") && normalized.Contains("QUAL");
        bool solo = normalized.Contains("SOLO") && normalized.Contains("QUAL");
        return lone || solo;
    }

    /// <summary>
    /// NaN and negatives become 0; zero is kept.
    /// </summary>
    private static double PositiveOrZero(double value)
    {
        return !double.IsNaN(value) && value >= 0 ? value : 0;
    }

    /// <summary>
    /// Waits on the token's handle, so cancellation ends the wait early; exceptions from the wait
    /// are ignored.
    /// </summary>
    private static void Sleep(CancellationToken token, int milliseconds)
    {
        try
        {
            token.WaitHandle.WaitOne(milliseconds);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Stops the worker before disposing the cancellation source it was using.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _cts?.Dispose();
    }
    /// <summary>
    /// Per-driver fields parsed from session info, stored in _drivers by car index.
    /// </summary>
    private sealed record DriverInfo(string Name, string Number, int ClassId, string ClassName, int IRating);
    /// <summary>
    /// Type code, byte offset within a data buffer, and element count of one channel.
    /// </summary>
    private readonly record struct VarHeader(int Type, int Offset, int Count);
}
