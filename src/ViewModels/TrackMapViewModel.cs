/*
 * Feeds a live track map view from two telemetry streams and a map geometry service. The event
 * handlers may fire on any thread; they only swap in the newest HUD frame or snapshot and bump a
 * sequence counter. A 16 ms render-priority DispatcherTimer then applies whatever is newest on the
 * UI thread and skips ticks where nothing changed, so a burst of events collapses into at most one
 * update per tick. Geometry changes only set a dirty flag, and the timer reloads geometry at most
 * once per 100 ms. HUD frames move cars already in the list, while a snapshot replaces the list.
 */
namespace SelreFen.ViewModels;

using System.Windows.Threading;
using System.Threading;
using System.Linq;
using SelreFen.Models;
using SelreFen.Services;

public sealed class TrackMapViewModel : ViewModelBase
{
    private readonly TrackMapService _maps;
    /// <summary>
    /// This starts at 1 and _lastGeometryRefresh starts at MinValue, so the first tick reloads
    /// geometry again after the constructor's load.
    /// </summary>
    private int _geometryDirty = 1;
    private DateTime _lastGeometryRefresh = DateTime.MinValue;
    private readonly DispatcherTimer _liveTimer;
    private HudTelemetryFrame? _latestHudFrame;
    /// <summary>
    /// The applied counters are touched only on the UI thread; comparing them with the latest
    /// counters tells whether a newer item has arrived.
    /// </summary>
    private long _latestHudSequence = 0;
    private long _appliedHudSequence = 0;

    private TelemetrySnapshot? _latestSnapshot;
    private long _latestSequence = 0;
    private long _appliedSequence = 0;

    private IReadOnlyList<TrackPoint> _points = Array.Empty<TrackPoint>();
    private StaticTrackMap? _baseMap;
    private string _baseMapStatus = "WAITING FOR TRACK";
    private IReadOnlyList<RelativeCarSnapshot> _cars = Array.Empty<RelativeCarSnapshot>();
    private double _playerLapPct;
    private int _playerPosition;
    private int _playerCarIdx = -1;
    private int _radioTransmitCarIdx = -1;
    private bool _playerOnTrack;
    private bool _playerOnPitRoad;
    private bool _mapReady;
    private double _mapCompleteness;
    private string _status = "WAITING FOR TRACK";
    private string _track = "Waiting for iRacing...";

    public IReadOnlyList<TrackPoint> Points { get => _points; private set => Set(ref _points, value); }
    public StaticTrackMap? BaseMap { get => _baseMap; private set => Set(ref _baseMap, value); }
    public string BaseMapStatus { get => _baseMapStatus; private set => Set(ref _baseMapStatus, value); }
    public IReadOnlyList<RelativeCarSnapshot> Cars { get => _cars; private set => Set(ref _cars, value); }
    public double PlayerLapPct { get => _playerLapPct; private set => Set(ref _playerLapPct, value); }
    public int PlayerPosition { get => _playerPosition; private set => Set(ref _playerPosition, value); }
    public int PlayerCarIdx { get => _playerCarIdx; private set => Set(ref _playerCarIdx, value); }
    public int RadioTransmitCarIdx { get => _radioTransmitCarIdx; private set => Set(ref _radioTransmitCarIdx, value); }
    public bool PlayerOnTrack { get => _playerOnTrack; private set => Set(ref _playerOnTrack, value); }
    public bool PlayerOnPitRoad { get => _playerOnPitRoad; private set => Set(ref _playerOnPitRoad, value); }
    public bool MapReady { get => _mapReady; private set => Set(ref _mapReady, value); }
    public double MapCompleteness { get => _mapCompleteness; private set => Set(ref _mapCompleteness, value); }
    public string Status { get => _status; private set => Set(ref _status, value); }
    public string Track { get => _track; private set => Set(ref _track, value); }

    public TrackMapViewModel(ITelemetryProvider telemetry, TrackMapService maps)
    {
        _maps = maps;
        maps.GeometryChanged += (_, _) => Interlocked.Exchange(ref _geometryDirty, 1);
        // The item is stored before the counter is bumped, so a tick that sees a new count finds
        // at least that item.
        telemetry.SnapshotReceived += (_, s) => { Interlocked.Exchange(ref _latestSnapshot, s); Interlocked.Increment(ref _latestSequence); };
        telemetry.HudFrameReceived += (_, h) => { Interlocked.Exchange(ref _latestHudFrame, h); Interlocked.Increment(ref _latestHudSequence); };

        _liveTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
        _liveTimer.Tick += (_, _) => ApplyLatestFrame();
        _liveTimer.Start();

        RefreshGeometry();
    }

    private void ApplyLatestFrame()
    {
        var hudSequence = Interlocked.Read(ref _latestHudSequence);
        if (hudSequence != _appliedHudSequence)
        {
            // The frame may be newer than the count just read. In that case the next tick sees a
            // changed count and applies the frame again, which does no harm.
            var frame = Volatile.Read(ref _latestHudFrame);
            if (frame != null)
            {
                _appliedHudSequence = hudSequence;
                // The previous lap position is kept when the frame has none, but on-track then
                // reads false.
                if (frame.HasLapDistPct) PlayerLapPct = frame.LapDistPct;
                PlayerOnTrack = frame.IsOnTrack && frame.HasLapDistPct;
                PlayerOnPitRoad = frame.OnPitRoad;
                RadioTransmitCarIdx = frame.RadioTransmitCarIdx;
                bool carPositionsChanged = false;

                if (frame.CarLapDistPct.Length > 0)
                {
                    foreach (var car in Cars)
                    {
                        if (car.CarIdx >= 0 && car.CarIdx < frame.CarLapDistPct.Length)
                        {
                            var lapDistPct = frame.CarLapDistPct[car.CarIdx];
                            // Non-finite values and values outside 0 to 1 are ignored, and changes
                            // smaller than 1e-7 are skipped so noise raises nothing.
                            if (double.IsFinite(lapDistPct) && lapDistPct >= 0 && lapDistPct <= 1 && Math.Abs(car.LapDistPct - lapDistPct) > 0.0000001)
                            {
                                // Cars are changed in place, so the list reference stays the same
                                // and Set would not notify; the manual Raise after the loop covers
                                // that.
                                car.LapDistPct = lapDistPct;
                                carPositionsChanged = true;
                            }
                        }
                    }
                }
                if (carPositionsChanged) Raise(nameof(Cars));
            }
        }

        var sequence = Interlocked.Read(ref _latestSequence);
        if (sequence != _appliedSequence)
        {
            var snapshot = Volatile.Read(ref _latestSnapshot);
            if (snapshot != null)
            {
                _appliedSequence=sequence;
                Track=snapshot.TrackName;
                // Until the first HUD frame arrives, the snapshot supplies lap position and the
                // on-track and pit flags; after that, they come only from HUD frames.
                if (_latestHudFrame == null)
                    PlayerLapPct=snapshot.LapDistPct;
                PlayerPosition=snapshot.Position;
                // Set to -1 when no car in the snapshot is marked as the player.
                PlayerCarIdx = snapshot.RelativeCars.FirstOrDefault(c => c.IsPlayer)?.CarIdx ?? -1;
                // Both streams set this value; in a tick that applies both, the snapshot writes
                // last and wins.
                RadioTransmitCarIdx = snapshot.RadioTransmitCarIdx;
                if (_latestHudFrame == null)
                {
                    PlayerOnTrack=snapshot.IsOnTrack && snapshot.HasLapDistPct;
                    PlayerOnPitRoad=snapshot.OnPitRoad;
                }
                // Only cars with location code 3, off pit road and with a lap fraction from 0 to 1
                // are kept; later HUD passes update just these.
                Cars = snapshot.RelativeCars.Where(c =>
                    c.TrackLocation == 3 &&
                    !c.OnPitRoad &&
                    c.LapDistPct >= 0 &&
                    c.LapDistPct <= 1).ToList();
                UpdateStatus();
            }
        }

        if (Volatile.Read(ref _geometryDirty) != 0 &&
            DateTime.UtcNow - _lastGeometryRefresh >= TimeSpan.FromMilliseconds(100))
        {
            // The flag is cleared before reloading, so a GeometryChanged raised during the reload
            // sets it again and is picked up later.
            Interlocked.Exchange(ref _geometryDirty, 0);
            _lastGeometryRefresh = DateTime.UtcNow;
            RefreshGeometry();
        }
    }

    private void RefreshGeometry()
    {
        Points = _maps.GetPoints();
        BaseMap = _maps.GetBaseMap();
        BaseMapStatus = _maps.BaseMapStatus;
        MapReady = _maps.LivePositionMapReady;
        MapCompleteness = _maps.Completeness;
        UpdateStatus();
    }

    /// <summary>
    /// The checks run in order, and a blank track or one containing "Waiting", like the initial
    /// text, wins over any map state. Percentages use Math.Round's default round-to-even rule, so a
    /// completeness of 0.625 shows as 62%.
    /// </summary>
    private void UpdateStatus()
    {
        if (string.IsNullOrWhiteSpace(Track) || Track.Contains("Waiting", StringComparison.OrdinalIgnoreCase))
            Status = "WAITING FOR TRACK";
        else if (MapReady)
            Status = "LIVE TRACK MAP READY";
        else if (BaseMap != null)
            Status = $"OVERVIEW READY • LEARNING LIVE POSITIONS {Math.Round(MapCompleteness * 100)}%";
        else
            Status = $"LEARNING TRACK {Math.Round(MapCompleteness * 100)}%";
    }
}
