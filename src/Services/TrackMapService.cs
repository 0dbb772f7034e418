using System.IO;
using System.Text.Json;
using SelreFen.Models;

namespace SelreFen.Services;

/// <summary>
/// Learns the track line from the player's live telemetry into 720 lap-percentage buckets, stores
/// it per track under the data folder and loads it again on the next visit. Official outlines are
/// read only from the data folder; none ship with the app. Snapshots arrive on the provider's
/// thread, so every read and write of the map takes the same lock.
/// </summary>
public sealed class TrackMapService
{
    private const int Buckets = 720;
    /// <summary>
    /// Buckets skipped between two samples at most this far apart are filled in along the line
    /// between them; a longer jump (a reset or a tow) leaves them for a later lap.
    /// </summary>
    private const int MaxFillGap = 8;
    private const double ReadyCompleteness = 0.95;
    private const double EarthRadiusMeters = 6378137;
    private const int MaxMapBytes = 2 * 1024 * 1024;

    private readonly object _sync = new();
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true };
    private readonly TrackPoint?[] _points = new TrackPoint?[Buckets];
    private TrackGeometry _geometry = new();
    private StaticTrackMap? _baseMap;
    private string _baseMapStatus = "WAITING FOR TRACK";
    private TrackPoint? _previous;
    private int _filled;
    private bool _dirty;
    private double _perimeter = double.NaN;

    public bool LearningEnabled { get; set; } = true;
    public event EventHandler? GeometryChanged;

    public string BaseMapStatus { get { lock (_sync) return _baseMapStatus; } }
    public double Completeness => Volatile.Read(ref _filled) / (double)Buckets;
    public bool LivePositionMapReady => Completeness >= ReadyCompleteness;

    public TrackMapService(ITelemetryProvider telemetry)
    {
        telemetry.SnapshotReceived += (_, s) => OnSnapshot(s);
    }

    public IReadOnlyList<TrackPoint> GetPoints()
    {
        lock (_sync) return _points.OfType<TrackPoint>().ToList();
    }

    public StaticTrackMap? GetBaseMap()
    {
        lock (_sync) return _baseMap;
    }

    public void ClearCurrentMap()
    {
        lock (_sync)
        {
            ResetPoints();
            if (_geometry.TrackId > 0) DeleteMap(MapPath(_geometry.TrackId));
        }
        GeometryChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ClearAllMaps()
    {
        lock (_sync)
        {
            ResetPoints();
            var folder = SecurityPolicy.DataPath("track-maps");
            if (Directory.Exists(folder))
                foreach (var file in Directory.GetFiles(folder, "*.json")) DeleteMap(file);
        }
        GeometryChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Places another car relative to the player: forward along the player's direction of travel
    /// and right across it, in metres. Learned units are scaled so the learned lap is as long as
    /// the track; false until the live map is ready.
    /// </summary>
    public bool TryProjectRelative(double playerLapPct, double otherLapPct, double trackLengthMeters, out double rightMeters, out double forwardMeters)
    {
        rightMeters = forwardMeters = 0;
        lock (_sync)
        {
            if (!LivePositionMapReady || trackLengthMeters <= 0) return false;
            if (double.IsNaN(_perimeter)) _perimeter = Perimeter();
            var player = Locate(playerLapPct);
            var other = Locate(otherLapPct);
            var ahead = Locate(playerLapPct + 1.0 / Buckets);
            var behind = Locate(playerLapPct - 1.0 / Buckets);
            double fx = ahead.X - behind.X, fy = ahead.Y - behind.Y, length = Math.Sqrt(fx * fx + fy * fy);
            if (length < 1e-9 || _perimeter < 1e-9) return false;
            fx /= length; fy /= length;
            double scale = trackLengthMeters / _perimeter;
            double dx = (other.X - player.X) * scale, dy = (other.Y - player.Y) * scale;
            forwardMeters = dx * fx + dy * fy;
            // Y grows southwards as on screen, so (-fy, fx) points to the driver's right.
            rightMeters = dx * -fy + dy * fx;
            return true;
        }
    }

    private void OnSnapshot(TelemetrySnapshot s)
    {
        if (s.TrackId <= 0) return;
        bool changed = false;
        lock (_sync)
        {
            if (s.TrackId != _geometry.TrackId)
            {
                Save();
                LoadTrack(s);
                changed = true;
            }
            if (LearningEnabled && s.IsOnTrack && !s.OnPitRoad && s.HasLapDistPct && s.HasGpsPosition && s.HasYawNorth)
            {
                Learn(s);
                changed = true;
            }
            else _previous = null;
        }
        if (changed) GeometryChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Learn(TelemetrySnapshot s)
    {
        double lat = s.Latitude * Math.PI / 180;
        // Mercator keeps the track's shape; X grows eastwards and Y southwards, as on screen.
        var sample = new TrackPoint
        {
            Bucket = Math.Min(Buckets - 1, (int)(s.LapDistPct * Buckets)),
            X = EarthRadiusMeters * s.Longitude * Math.PI / 180,
            Y = -EarthRadiusMeters * Math.Log(Math.Tan(Math.PI / 4 + lat / 2)),
            HeadingSin = Math.Sin(s.YawNorth),
            HeadingCos = Math.Cos(s.YawNorth)
        };
        var previous = _previous;
        _previous = sample;
        int gap = previous is null ? 0 : (sample.Bucket - previous.Bucket + Buckets) % Buckets;
        if (previous is not null && gap is > 1 and <= MaxFillGap)
        {
            for (int k = 1; k < gap; k++)
            {
                double t = k / (double)gap;
                Add(new TrackPoint
                {
                    Bucket = (previous.Bucket + k) % Buckets,
                    X = previous.X + (sample.X - previous.X) * t,
                    Y = previous.Y + (sample.Y - previous.Y) * t,
                    HeadingSin = previous.HeadingSin + (sample.HeadingSin - previous.HeadingSin) * t,
                    HeadingCos = previous.HeadingCos + (sample.HeadingCos - previous.HeadingCos) * t
                });
            }
        }
        Add(sample);
        _dirty = true;
        // Crossing the line forwards stores the lap just driven.
        if (previous is not null && sample.Bucket < previous.Bucket && gap <= MaxFillGap) Save();
    }

    /// <summary>
    /// Averages a sample into its bucket. Points are replaced, never changed, so a list handed out
    /// by GetPoints keeps its values.
    /// </summary>
    private void Add(TrackPoint sample)
    {
        var old = _points[sample.Bucket];
        int n = old?.Samples ?? 0;
        _points[sample.Bucket] = new TrackPoint
        {
            Bucket = sample.Bucket,
            LapDistPct = (sample.Bucket + 0.5) / Buckets,
            X = ((old?.X ?? 0) * n + sample.X) / (n + 1),
            Y = ((old?.Y ?? 0) * n + sample.Y) / (n + 1),
            HeadingSin = ((old?.HeadingSin ?? 0) * n + sample.HeadingSin) / (n + 1),
            HeadingCos = ((old?.HeadingCos ?? 0) * n + sample.HeadingCos) / (n + 1),
            Samples = n + 1
        };
        if (old is null) _filled++;
        _perimeter = double.NaN;
    }

    private void LoadTrack(TelemetrySnapshot s)
    {
        ResetPoints();
        _geometry = new TrackGeometry { TrackId = s.TrackId, TrackAssetKey = s.TrackAssetKey, TrackName = s.TrackName };
        try
        {
            var path = MapPath(s.TrackId);
            var stored = File.Exists(path) ? JsonSerializer.Deserialize<TrackGeometry>(SecurityPolicy.ReadTextFile(path, MaxMapBytes), _json) : null;
            // Geometry stored in another layout is not mixed into this one; the track is learned again.
            if (stored is not null && stored.SchemaVersion == _geometry.SchemaVersion && stored.BucketCount == _geometry.BucketCount)
                foreach (var point in stored.Points.Where(p => p.Bucket is >= 0 and < Buckets))
                {
                    if (_points[point.Bucket] is null) _filled++;
                    _points[point.Bucket] = point;
                }
        }
        catch (Exception ex) { App.WriteDiagnostic("Track map load failed: " + ex.Message); }

        _baseMap = null;
        try
        {
            var outline = SecurityPolicy.DataPath("track-outlines", $"{s.TrackId}.json");
            if (File.Exists(outline))
                _baseMap = JsonSerializer.Deserialize<StaticTrackMap>(SecurityPolicy.ReadTextFile(outline, MaxMapBytes), _json);
        }
        catch (Exception ex) { App.WriteDiagnostic("Track outline load failed: " + ex.Message); }
        _baseMapStatus = _baseMap is null ? "NO OFFICIAL OUTLINE STORED • LEARNED MAP ONLY" : "OFFICIAL OUTLINE LOADED";
    }

    private void Save()
    {
        if (!_dirty || _geometry.TrackId <= 0) return;
        _dirty = false;
        _geometry.Points = _points.OfType<TrackPoint>().ToList();
        _geometry.Updated = DateTime.Now;
        try { SecurityPolicy.AtomicWriteText(MapPath(_geometry.TrackId), JsonSerializer.Serialize(_geometry, _json)); }
        catch (Exception ex) { App.WriteDiagnostic("Track map save failed: " + ex.Message); }
    }

    private void ResetPoints()
    {
        Array.Clear(_points);
        _filled = 0;
        _previous = null;
        _dirty = false;
        _perimeter = double.NaN;
    }

    /// <summary>
    /// Interpolates the learned line at a lap fraction between the nearest learned buckets on
    /// either side; points sit at bucket centres. Needs at least one learned point.
    /// </summary>
    private (double X, double Y) Locate(double pct)
    {
        double u = (pct - Math.Floor(pct)) * Buckets - 0.5;
        int before = (int)Math.Floor(u);
        int back = 0, ahead = 1;
        while (_points[Wrap(before - back)] is null) back++;
        while (_points[Wrap(before + ahead)] is null) ahead++;
        var a = _points[Wrap(before - back)]!;
        var b = _points[Wrap(before + ahead)]!;
        double t = (u - before + back) / (back + ahead);
        return (a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    }

    private double Perimeter()
    {
        var learned = _points.OfType<TrackPoint>().ToList();
        double total = 0;
        for (int i = 0; i < learned.Count; i++)
        {
            var a = learned[i];
            var b = learned[(i + 1) % learned.Count];
            total += Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        }
        return total;
    }

    private static void DeleteMap(string path)
    {
        try { SecurityPolicy.SafeDeleteFile(path); }
        catch (Exception ex) { App.WriteDiagnostic("Track map delete failed: " + ex.Message); }
    }

    private static string MapPath(int trackId) => SecurityPolicy.DataPath("track-maps", $"{trackId}.json");

    private static int Wrap(int bucket) => (bucket % Buckets + Buckets) % Buckets;
}
