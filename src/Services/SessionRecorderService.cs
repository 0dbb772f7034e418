using SelreFen.Models;

namespace SelreFen.Services;

public sealed class SessionRecorderService : IDisposable
{
    private readonly ITelemetryProvider _telemetry;
    private readonly SessionStorageService _storage;
    private readonly object _gate = new();
    private SessionRecord? _current;
    private LapBuilder? _lap;
    private int _lastLap;
    private int _activeSessionNum = -1;
    private int _activeSessionId;
    private int _activeSubSessionId;
    private DateTime _lastSnapshotAt;
    private bool _connected;
    private CancellationTokenSource? _disconnectCts;
    private TelemetrySnapshot? _latestSnapshot;
    // A dedicated iRacing race has two race-finished states: checkered and
    // cooling down. Remember the finalized race while the shared memory map
    // remains valid, otherwise the next cooldown/disconnect snapshot starts
    // a ghost session for the same race.
    private int _finalizedRaceSessionNum = -1;
    private int _finalizedRaceSessionId;
    private int _finalizedRaceSubSessionId;
    private string _latestDriverName = string.Empty;

    public event EventHandler? SessionsChanged;
    public event EventHandler<SessionRecord>? SessionSaved;
    public event EventHandler<LapRecord>? LapCompleted;
    // The active iRacing driver name, raised when it first resolves or changes
    // (e.g. after switching accounts mid-session).
    public event Action<string>? DriverIdentityChanged;

    /// <summary>
    /// Reads the name under the gate because the snapshot thread writes it.
    /// </summary>
    public string LatestDriverName { get { lock (_gate) return _latestDriverName; } }

    public SessionRecorderService(ITelemetryProvider telemetry, SessionStorageService storage)
    {
        _telemetry = telemetry;
        _storage = storage;
        telemetry.SnapshotReceived += OnSnapshot;
        telemetry.StatusChanged += OnStatus;
    }

    private void OnStatus(object? sender, TelemetryStatusEventArgs e)
    {
        lock (_gate)
        {
            _connected = e.State is TelemetryConnectionState.Connected or TelemetryConnectionState.Live;
            if (_connected)
            {
                // Reconnected quickly (map went stale, iRacing still alive).
                // Cancel any pending disconnect-finalize.
                _disconnectCts?.Cancel();
                _disconnectCts?.Dispose();
                _disconnectCts = null;
            }
            else if (_current is not null && _disconnectCts is null)
            {
                // iRacing disconnected (crash, force-quit, etc.) — start a
                // short grace-period timer. If iRacing reconnects within 3s,
                // the timer is cancelled. Otherwise we finalize the session
                // so it's not permanently stuck as incomplete.
                _disconnectCts = new CancellationTokenSource();
                // The task is not awaited so the lock is not held across the 3 s delay. Cancelling
                // the token is what stops it on reconnect.
                FinalizeAfterDisconnectAsync(_disconnectCts.Token);
            }
        }
    }

    private async Task FinalizeAfterDisconnectAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(3000, token);
            // FinalizeSessionAsync takes the gate itself, so this runs safely off the telemetry
            // thread.
            await FinalizeSessionAsync();
        }
        catch (OperationCanceledException)
        {
            // Reconnected within the grace period — session continues.
        }
    }

    private void OnSnapshot(object? sender, TelemetrySnapshot s)
    {
        SessionRecord? finalized = null;
        lock (_gate)
        {
            _lastSnapshotAt = s.Timestamp;

            // Driver identity: iRacing switches accounts mid-session with no
            // disconnect, so this isn't gated on session start. It only updates
            // the live name and future saves — already-saved rows keep whoever
            // was driving at the time. Only announced when it actually changes.
            var incomingDriver = (s.DriverName ?? string.Empty).Trim();
            // Blank names are ignored, so a snapshot missing the name never clears a known driver.
            if (!string.IsNullOrWhiteSpace(incomingDriver) && !string.Equals(_latestDriverName, incomingDriver, StringComparison.Ordinal))
            {
                _latestDriverName = incomingDriver;
                DriverIdentityChanged?.Invoke(incomingDriver);
            }

            // The old session is detached before a new one can start from the same snapshot. Its
            // save is deferred until after the lock is released.
            if (_current is not null && (IsSessionTransition(s) || IsSessionCycleRestart(s)))
                finalized = DetachCurrentUnsafe();

            // A checkered race can still feed cooldown/disconnect snapshots
            // while the shared-memory map remains valid. Do not start a new
            // checkered ghost session for that same race afterwards.
            if (_current is null)
            {
                // A finished-state snapshot with no open session is ignored when it matches the
                // last finalized race. Each identity field only disqualifies the match when both
                // sides are known: ids above zero and session numbers of zero or more. Unknown
                // values therefore count as the same race.
                if (s.SessionState >= 5
                    && (_finalizedRaceSessionId <= 0 || s.SessionId <= 0 || s.SessionId == _finalizedRaceSessionId)
                    && (_finalizedRaceSubSessionId <= 0 || s.SubSessionId <= 0 || s.SubSessionId == _finalizedRaceSubSessionId)
                    && (_finalizedRaceSessionNum < 0 || s.SessionNum < 0 || s.SessionNum == _finalizedRaceSessionNum))
                {
                    // A session detached above by this same snapshot is still saved, off the gate.
                    if (finalized is not null) _ = Task.Run(() => PersistSessionAsync(finalized));
                    return;
                }

                StartSessionUnsafe(s, incomingDriver);
            }

            _latestSnapshot = s;
            _current!.Track = s.TrackName;
            _current.TrackCategory = s.TrackCategory;
            _current.Car = s.CarName;
            _current.CarPath = s.CarPath;
            _current.CarId = s.CarId;
            _current.IracingCustomerId = s.IracingCustomerId;
            _current.IracingTeamId = s.IracingTeamId;
            _current.CarNumber = s.CarNumber;
            _current.TeamName = s.TeamName;
            _current.SeriesName = s.SeriesName;
            _current.SessionType = string.IsNullOrWhiteSpace(s.SessionType) ? "iRacing Session" : s.SessionType;
            if (!string.IsNullOrWhiteSpace(incomingDriver)) _current.DriverName = incomingDriver;
            var isRaceSession = SessionTypeClassifier.IsRace(_current.SessionType);
            // Starting position is an pre-race grid spot only. s.GridPosition is iRacing's iRCamCarIdx class
            // position, which is still the grid spot during an active lap-1 race.
            // Finish position is always current, never first-observed.
            if (isRaceSession)
            {
                // The starting position is only taken the first time a positive grid value
                // appears, and later snapshots never overwrite it.
                if (_current.StartingPosition <= 0 && s.GridPosition > 0) _current.StartingPosition = s.GridPosition;
                if (s.Position > 0) _current.FinishingPosition = s.Position;
            }
            else
            {
                _current.StartingPosition = 0;
                _current.FinishingPosition = 0;
            }
            // SessionInfo incident/rating values are not reliable for the local driver on all
            // iRacing branches. Incident counts keep the maximum value seen locally; SoF and
            // split values only update when a positive value is reported.
            _current.Incidents = Math.Max(_current.Incidents, s.IncidentCount);
            if (s.StrengthOfField > 0) _current.StrengthOfField = s.StrengthOfField;
            if (s.SplitNumber > 0) _current.SplitNumber = s.SplitNumber;
            if (s.SplitCount > 0) _current.SplitCount = s.SplitCount;

            var hasCompletedLapCounter = s.CompletedLaps >= 0;

            // A race lap record can only start when live in-race control data is available.
            if (isRaceSession && s.SessionState != 0 && s.SessionState < 4)
            {
                // Get-in-car, warmup and parade states never become laps.
                _lap = null;
                _lastLap = s.Lap;
            }
            else
            {
                // Prefer the completed-lap counter when it is available; otherwise
                // a change of the lap number closes the current lap.
                var transitionedByCompletedLaps = hasCompletedLapCounter
                    && _lap is not null
                    && s.CompletedLaps >= _lap.LapNumber;

                var transitionedByLapChange = !hasCompletedLapCounter
                    && s.Lap > 0
                    && _lastLap > 0
                    && s.Lap != _lastLap;

                if (transitionedByCompletedLaps || transitionedByLapChange)
                {
                    CompleteCurrentLap(s);
                    _lap = null;
                }

                // With the counter available the next lap is counter + 1; otherwise the raw lap
                // number is used. A builder is only created while on track.
                var newLapNumber = hasCompletedLapCounter ? s.CompletedLaps + 1 : s.Lap;
                if (s.IsOnTrack && newLapNumber > 0 && _lap is null)
                    _lap = new LapBuilder(newLapNumber, s.FuelGallons, s.IncidentCount, s.OnPitRoad);

                _lastLap = s.Lap;

                if (_lap is not null && s.IsOnTrack)
                    _lap.Add(s);
            }

            // If this is a race and iRacing just reported the finished state, and we have
            // meaningful lap data, finalize immediately instead of waiting for the next
            // Waiting/session-cycle snapshot. That prevents a blank clean-up snapshot from
            // resetting the in-progress session (StartingPosition etc.) and creating a
            // ghost entry with no name, 0 laps, and 0 SoF.
            if (isRaceSession && s.SessionState >= 5 && _current is not null
                && (_current.LapRecords.Count > 0 || s.CompletedLaps > 0))
            {
                // These fields record which race was just finalized so the guard at the top of
                // OnSnapshot can reject its cooldown snapshots.
                _finalizedRaceSessionNum = s.SessionNum;
                _finalizedRaceSessionId = s.SessionId;
                _finalizedRaceSubSessionId = s.SubSessionId;
                // The ??= keeps a session already detached earlier in this same snapshot, rather
                // than detaching the one just started.
                finalized ??= DetachCurrentUnsafe();
            }
        }
        // Persistence runs outside the lock and is not awaited. Event handlers raised by the save
        // therefore never run while the gate is held.
        if (finalized is not null) _ = PersistSessionAsync(finalized);
    }

    private void StartSessionUnsafe(TelemetrySnapshot s, string incomingDriver)
    {
        // State <= 3 means we're back in Invalid/GetInCar/Warmup/ParadeLaps —
        // a genuinely new session (or a fresh plug/on-track moment). Clear the
        // race-finish guard so future race finalizations aren't blocked.
        if (s.SessionState <= 3)
        {
            _finalizedRaceSessionNum = -1;
            _finalizedRaceSessionId = 0;
            _finalizedRaceSubSessionId = 0;
        }

        _current = new SessionRecord
        {
            Date = s.Timestamp,
            Track = s.TrackName,
            TrackCategory = s.TrackCategory,
            Car = s.CarName,
            CarPath = s.CarPath,
            CarId = s.CarId,
            IracingCustomerId = s.IracingCustomerId,
            IracingTeamId = s.IracingTeamId,
            CarNumber = s.CarNumber,
            TeamName = s.TeamName,
            SeriesName = s.SeriesName,
            DriverName = incomingDriver,
            SessionType = string.IsNullOrWhiteSpace(s.SessionType) ? "iRacing Session" : s.SessionType,
            // Starting position is an pre-race grid spot only. GridPosition is iRacing's iRCamCarIdx class
            // position, which is still the grid spot during an active lap-1 race.
            // Finish position is always current, never first-observed.
            StartingPosition = SessionTypeClassifier.IsRace(s.SessionType) && s.GridPosition > 0 ? s.GridPosition : 0,
            FinishingPosition = SessionTypeClassifier.IsRace(s.SessionType) ? Math.Max(0, s.Position) : 0,
            Incidents = Math.Max(0, s.IncidentCount),
            StrengthOfField = Math.Max(0, s.StrengthOfField),
            SplitNumber = Math.Max(0, s.SplitNumber),
            SplitCount = Math.Max(0, s.SplitCount)
        };
        _activeSessionNum = s.SessionNum;
        _activeSessionId = s.SessionId;
        _activeSubSessionId = s.SubSessionId;
        _lastLap = s.Lap;
        _latestSnapshot = s;
        var hasCompletedLapCounter = s.CompletedLaps >= 0;
        var isRaceSession = SessionTypeClassifier.IsRace(_current.SessionType);
        // Mirrors the state gate in OnSnapshot: in race sessions, states 1 to 3 never open a lap.
        var shouldBuildLaps = !isRaceSession || s.SessionState == 0 || s.SessionState >= 4;
        var firstLap = hasCompletedLapCounter ? s.CompletedLaps + 1 : s.Lap;
        _lap = shouldBuildLaps && s.IsOnTrack && firstLap > 0
            ? new LapBuilder(firstLap, s.FuelGallons, s.IncidentCount, s.OnPitRoad)
            : null;
        App.WriteDiagnostic($"Session recorder started: {s.TrackName} / {s.CarName} / {_current.SessionType}");
    }

    /// <summary>
    /// True when this snapshot's session identity differs from the session being
    /// recorded. Any single identity value (session id, sub-session id or session
    /// number) that differs from the recorded one marks a transition.
    /// </summary>
    private bool IsSessionTransition(TelemetrySnapshot s)
    {
        // Primary: SessionUniqueID changes with every session.
        if (_activeSessionId > 0 && s.SessionId > 0 && s.SessionId != _activeSessionId)
            return true;

        // SubSessionID changes whenever iRacing joins or starts a new server-side
        // session. Check it regardless of the primary: if either changes, the
        // old session is finished.
        if (_activeSubSessionId > 0 && s.SubSessionId > 0 && s.SubSessionId != _activeSubSessionId)
            return true;

        if (_activeSessionNum >= 0 && s.SessionNum >= 0 && s.SessionNum != _activeSessionNum)
            return true;

        // No identity changed. If there is recorded lap data, a changed track is
        // also a transition; an empty pre-lap session is left to stabilize instead.
        if (_current?.LapRecords is { Count: > 0 } && !string.IsNullOrWhiteSpace(s.TrackName)
            && !string.Equals(_current.Track, s.TrackName, StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// Distinguishes an iRacing restart/new-session cycle from ordinary telemetry
    /// flicker. Restart proof lives in the numbers iRacing actually exposes: the
    /// session clock jumps back or the completed-lap counter goes backwards while
    /// the session state is in its pre-session lifecycle range.
    /// </summary>
    private bool IsSessionCycleRestart(TelemetrySnapshot s)
    {
        // Without recorded laps there is nothing to split off, so an empty session is never
        // treated as restarted.
        if (_current is null || _latestSnapshot is null || _current.LapRecords.Count == 0)
            return false;

        var previous = _latestSnapshot;

        // A finished session followed by a pre-session state means iRacing has
        // cycled into a new session.
        if (previous.SessionState >= 5 && s.SessionState is >= 1 and <= 3)
            return true;

        if (s.SessionState is >= 1 and <= 3)
        {
            // A completed-lap counter that drops by more than one lap means the
            // session restarted.
            if (previous.CompletedLaps > 1 && s.CompletedLaps >= 0 && s.CompletedLaps + 1 < previous.CompletedLaps)
                return true;

            // A session clock that jumps back by at least a minute means the
            // session restarted.
            if (previous.SessionTimeRemaining > 0 && s.SessionTimeRemaining > 0
                && s.SessionTimeRemaining - previous.SessionTimeRemaining >= 60)
                return true;
        }

        return false;
    }

    private void CompleteCurrentLap(TelemetrySnapshot boundary)
    {
        if (_current is null || _lap is null) return;
        var record = _lap.Build(boundary);
        // Laps under 5 s or with fewer than 10 stored samples are discarded. Such a lap is neither
        // saved nor announced.
        if (record.LapTime < 5 || record.Samples < 10) return;
        _current.LapRecords.Add(record);
        Recalculate(_current);

        // Persist a checkpoint after every completed lap. This is performed on a
        // background task to avoid blocking the telemetry polling loop.
        var checkpoint = new SessionRecord
        {
            Id = _current.Id,
            Date = _current.Date,
            Track = _current.Track,
            TrackCategory = _current.TrackCategory,
            Car = _current.Car,
            CarPath = _current.CarPath,
            CarId = _current.CarId,
            IracingCustomerId = _current.IracingCustomerId,
            IracingTeamId = _current.IracingTeamId,
            CarNumber = _current.CarNumber,
            TeamName = _current.TeamName,
            SeriesName = _current.SeriesName,
            DriverName = _current.DriverName,
            SessionType = _current.SessionType,
            StartingPosition = _current.StartingPosition,
            Incidents = _current.Incidents,
            StrengthOfField = _current.StrengthOfField,
            SplitNumber = _current.SplitNumber,
            SplitCount = _current.SplitCount,
            IsIncomplete = true,
            LapRecords = new List<LapRecord> { record }
        };
        _ = Task.Run(() => SaveCheckpointAsync(checkpoint));

        LapCompleted?.Invoke(this, record);
        App.WriteDiagnostic($"Recorded lap {record.LapNumber}: {record.LapTime:0.000} (iRacing completed-lap value: {boundary.LastLapTime:0.000})");
    }

    private static void Recalculate(SessionRecord session)
    {
        var laps = session.LapRecords.Where(x => x.LapTime > 0).ToList();
        session.Laps = laps.Count;
        session.BestLap = laps.Count == 0 ? 0 : laps.Min(x => x.LapTime);
        session.AverageLap = laps.Count == 0 ? 0 : laps.Average(x => x.LapTime);
        session.AverageFuelPerLap = laps.Where(x => x.FuelUsedGallons > 0).Select(x => x.FuelUsedGallons).DefaultIfEmpty(0).Average();
        if (laps.Count >= 2 && session.AverageLap > 0)
        {
            var variance = laps.Average(x => Math.Pow(x.LapTime - session.AverageLap, 2));
            var standardDeviation = Math.Sqrt(variance);
            // Consistency is 100 minus the standard deviation as a percentage of the average lap,
            // scaled by ten. Example: an average of 90 s with a standard deviation of 0.9 s gives
            // 100 - 10 = 90, and it is clamped to the range 0 to 100.
            session.Consistency = Math.Clamp(100 - ((standardDeviation / session.AverageLap) * 1000.0), 0, 100);
        }
        else session.Consistency = laps.Count == 1 ? 100 : 0;
    }

    private SessionRecord? DetachCurrentUnsafe()
    {
        if (_current is null) return null;

        // iRacing's checkered snapshot can roll CompletedLaps forward before SessionState
        // reaches 5. The completed lap can therefore be skipped by the normal state guard.
        // Close the open lap before marking the race finished. This no-ops when the
        // boundary was already captured.
        if (_lap is not null && _latestSnapshot is { CompletedLaps: >= 0 } latest
            && latest.CompletedLaps >= _lap.LapNumber)
        {
            CompleteCurrentLap(latest);
            _lap = null;
        }

        Recalculate(_current);
        if (SessionTypeClassifier.IsRace(_current.SessionType))
            // SessionState 5 and above are iRacing's checkered and cooldown
            // states, both of which count as a finished race.
            _current.IsIncomplete = (_latestSnapshot?.SessionState ?? 0) < 5;

        // A session with no laps is dropped rather than saved, yet the recorder state below is
        // still reset.
        var save = _current.LapRecords.Count > 0 ? _current : null;
        _current = null;
        _lap = null;
        _lastLap = 0;
        _latestSnapshot = null;

        // Resetting the active identity to its unknown values disables the identity checks in
        // IsSessionTransition until the next session starts.
        _activeSessionNum = -1;
        _activeSessionId = 0;
        _activeSubSessionId = 0;
        return save;
    }

    public async Task FinalizeSessionAsync()
    {
        SessionRecord? save;
        lock (_gate) save = DetachCurrentUnsafe();
        if (save is not null) await PersistSessionAsync(save);
    }

    /// <summary>
    /// Persist a partial session checkpoint so that a write failure on the
    /// final save never loses more than one lap of progress. Runs on the
    /// background so it never blocks the UI.
    /// </summary>
    private async Task SaveCheckpointAsync(SessionRecord snapshot)
    {
        try
        {
            await _storage.UpsertCheckpointAsync(snapshot);
        }
        catch (Exception ex)
        {
            // A checkpoint always holds exactly one lap, so index 0 is the lap being saved.
            App.WriteDiagnostic($"Session checkpoint failed on lap {snapshot.LapRecords[0].LapNumber}: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private async Task PersistSessionAsync(SessionRecord save)
    {
        try
        {
            await _storage.UpsertAsync(save);
            App.WriteDiagnostic($"Saved session {save.Id}: {save.Track}, {save.Laps} laps, {save.SessionType}.");
            // Incomplete sessions still raise SessionsChanged, but never SessionSaved.
            if (!save.IsIncomplete)
                SessionSaved?.Invoke(this, save);
            SessionsChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic($"Session save failed for {save.Id}: {ex.GetType().Name}: {ex.Message}");
        }
    }

    public void Dispose()
    {
        _telemetry.SnapshotReceived -= OnSnapshot;
        _telemetry.StatusChanged -= OnStatus;
        _disconnectCts?.Cancel();
        // Pending disconnect work is cancelled first, and the open session is then saved
        // synchronously. Any failure is swallowed so that disposal always completes.
        try { FinalizeSessionAsync().GetAwaiter().GetResult(); } catch { }
        _disconnectCts?.Dispose();
    }

    private sealed class LapBuilder
    {
        private readonly List<TelemetrySample> _samples = new();
        private readonly double _startFuel;
        private readonly int _startIncidents;
        private bool _touchedPitRoad;
        private bool _touchedCaution;
        private DateTime _lastStoredSampleAt = DateTime.MinValue;
        public int LapNumber { get; }
        public int Samples => _samples.Count;
        public double LastFuel => _samples.Count == 0 ? _startFuel : _samples[^1].FuelGallons;
        public LapBuilder(int lap, double fuel, int incidents, bool onPitRoad) { LapNumber = lap; _startFuel = fuel; _startIncidents = Math.Max(0, incidents); _touchedPitRoad = onPitRoad; }
        public void Add(TelemetrySnapshot s)
        {
            if (s.OnPitRoad) _touchedPitRoad = true;
            if (s.FlagText?.Contains("YELLOW", StringComparison.OrdinalIgnoreCase) == true) _touchedCaution = true;
            // Samples closer than 200 ms to the last stored one are dropped, but the pit-road and
            // caution flags above are still set from every snapshot, so a brief yellow or pit
            // touch is never lost to throttling.
            if (_lastStoredSampleAt != DateTime.MinValue && (s.Timestamp - _lastStoredSampleAt).TotalMilliseconds < 200) return;
            _lastStoredSampleAt = s.Timestamp;
            _samples.Add(new TelemetrySample { LapTime = s.CurrentLapTime, SpeedMph = s.SpeedMph, Throttle = s.Throttle, Brake = s.Brake, Steering = s.Steering, Rpm = s.Rpm, Gear = s.Gear, FuelGallons = s.FuelGallons, LapDistPct = s.LapDistPct, HasLapDistPct = s.HasLapDistPct });
            // Caps the buffer near 900 samples by trimming from the front, up to 100 at a time. At
            // one sample per 200 ms that keeps roughly the last three minutes of a lap, so a lap
            // longer than that keeps only its tail.
            if (_samples.Count > 900) _samples.RemoveRange(0, Math.Min(100, _samples.Count - 900));
        }
        public LapRecord Build(TelemetrySnapshot boundary)
        {
            var maxSampleTime = _samples.Where(x => x.LapTime > 0).Select(x => x.LapTime).DefaultIfEmpty(0).Max();
            var snapshotTime = boundary.LastLapTime;
            // The lap time reported at the boundary is preferred when it lies between 5 s and an
            // hour; otherwise the largest in-lap clock value seen is used. Example: a boundary
            // value of 0 with samples peaking at 92.4 gives a lap time of 92.4.
            var lapTime = snapshotTime >= 5 && snapshotTime < 3600 ? snapshotTime : maxSampleTime;
            return new LapRecord
            {
                LapNumber = LapNumber,
                LapTime = lapTime,
                FuelUsedGallons = _startFuel > 0 && boundary.FuelGallons > 0 ? Math.Max(0, _startFuel - boundary.FuelGallons) : 0,
                AverageSpeedMph = _samples.Count == 0 ? 0 : _samples.Average(x => x.SpeedMph),
                MaxSpeedMph = _samples.Count == 0 ? 0 : _samples.Max(x => x.SpeedMph),
                AverageThrottle = _samples.Count == 0 ? 0 : _samples.Average(x => x.Throttle),
                AverageBrake = _samples.Count == 0 ? 0 : _samples.Average(x => x.Brake),
                LfTireWearPercent = boundary.LfTireWearPercent,
                RfTireWearPercent = boundary.RfTireWearPercent,
                LrTireWearPercent = boundary.LrTireWearPercent,
                RrTireWearPercent = boundary.RrTireWearPercent,
                TireSetsAvailable = boundary.TireSetsAvailable,
                IncidentDelta = Math.Max(0, boundary.IncidentCount - _startIncidents),
                TouchedPitRoad = _touchedPitRoad || boundary.OnPitRoad,
                TouchedCaution = _touchedCaution || boundary.FlagText?.Contains("YELLOW", StringComparison.OrdinalIgnoreCase) == true,
                QualityMarkersCaptured = true,
                Samples = _samples.Count,
                Telemetry = _samples.ToList()
            };
        }
    }
}
