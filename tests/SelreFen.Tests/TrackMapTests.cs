/*
 * Tests TrackMapService on top of the live provider. A simulated lap is driven, and the tests
 * check that the map is learned, stored per track id, loaded back, used for projection, cleared,
 * skipped with learning off, swapped on a track change and dropped when its schema is old. Each
 * tick waits for its own snapshot, so the steps run in a fixed order.
 */
using System.Text.Json;
using IracingSim;
using SelreFen.Models;
using SelreFen.Services;

namespace SelreFen.Tests;

/// <summary>
/// Drives the stand-in simulator clockwise round a 400 m circle; the provider reads its block and
/// the track map service learns from the provider's snapshots.
/// </summary>
public class TrackMapTests
{
    /// <summary>
    /// Lat0 and Lon0 are the circle's centre in degrees, and Length is its circumference, about
    /// 2513.27 m.
    /// </summary>
    private const double Radius = 400, Lat0 = 45, Lon0 = 7;
    private static readonly double Length = 2 * Math.PI * Radius;

    [Fact]
    public async Task ALapIsLearnedStoredAndLoadedBackForItsTrack()
    {
        using var sim = Sim("irsdk-map-learn.bin", 501);
        using var provider = new IracingTelemetryProvider(new AppSettingsService(), sim.Path);
        var maps = new TrackMapService(provider);
        provider.Start();

        await DriveLap(sim, provider);
        // Learning is off, so this service's points can only come from the file the first service
        // stored; the following tick gives it a snapshot of the same track id.
        var reloaded = new TrackMapService(provider) { LearningEnabled = false };
        await Tick(sim, provider, 0.3);

        Assert.True(maps.LivePositionMapReady);
        // Ninety samples eight buckets apart are expected to become a full 720-point map.
        Assert.Equal(720, reloaded.GetPoints().Count);
        Assert.True(reloaded.LivePositionMapReady);
        Assert.Equal("NO OFFICIAL OUTLINE STORED • LEARNED MAP ONLY", reloaded.BaseMapStatus);
    }

    [Fact]
    public async Task ACarJustAheadIsProjectedInFrontOfThePlayer()
    {
        using var sim = Sim("irsdk-map-radar.bin", 502);
        using var provider = new IracingTelemetryProvider(new AppSettingsService(), sim.Path);
        var maps = new TrackMapService(provider);
        provider.Start();

        await DriveLap(sim, provider);

        // The target is 10 m further round the lap, which is 0.025 rad on a 400 m circle. That
        // gives forward ≈ 400·sin 0.025 ≈ 9.999 m and right ≈ 400·(1 − cos 0.025) ≈ 0.125 m.
        Assert.True(maps.TryProjectRelative(0.25, 0.25 + 10 / Length, Length, out var right, out var forward));
        Assert.InRange(forward, 9.5, 10.5);
        // The circle bends right, so a car 10 m ahead sits a little to the right.
        Assert.InRange(right, 0.05, 1);
    }

    [Fact]
    public async Task ClearingRemovesTheCurrentTracksMapOrEveryStoredMap()
    {
        using var sim = Sim("irsdk-map-clear.bin", 503);
        using var provider = new IracingTelemetryProvider(new AppSettingsService(), sim.Path);
        var maps = new TrackMapService(provider);
        provider.Start();

        await DriveAcrossTheLine(sim, provider);
        sim.TrackId = 504;
        await DriveAcrossTheLine(sim, provider);
        Assert.True(File.Exists(MapFile(503)) && File.Exists(MapFile(504)));

        maps.ClearCurrentMap();
        Assert.Empty(maps.GetPoints());
        Assert.False(File.Exists(MapFile(504)));
        Assert.True(File.Exists(MapFile(503)));

        maps.ClearAllMaps();
        Assert.False(File.Exists(MapFile(503)));
    }

    [Fact]
    public async Task WithLearningOffNothingIsLearnedOrStored()
    {
        using var sim = Sim("irsdk-map-off.bin", 505);
        using var provider = new IracingTelemetryProvider(new AppSettingsService(), sim.Path);
        var maps = new TrackMapService(provider) { LearningEnabled = false };
        provider.Start();

        await DriveAcrossTheLine(sim, provider);

        Assert.Equal(0, maps.Completeness);
        Assert.False(File.Exists(MapFile(505)));
    }

    [Fact]
    public async Task ADifferentTrackStartsEmptyAndTheFirstComesBackOnReturn()
    {
        using var sim = Sim("irsdk-map-switch.bin", 506);
        using var provider = new IracingTelemetryProvider(new AppSettingsService(), sim.Path);
        var maps = new TrackMapService(provider);
        provider.Start();
        // Sim only clears the map for 506, so any leftover map for 507 is removed here to keep the
        // later empty check meaningful.
        SecurityPolicy.SafeDeleteFile(MapFile(507));

        await DriveAcrossTheLine(sim, provider);
        int learned = maps.GetPoints().Count;
        sim.IsOnTrack = false;
        sim.TrackId = 507;
        await Tick(sim, provider, 0.5);

        Assert.Empty(maps.GetPoints());
        Assert.False(maps.TryProjectRelative(0.5, 0.51, Length, out _, out _));

        sim.TrackId = 506;
        await Tick(sim, provider, 0.6);
        Assert.Equal(learned, maps.GetPoints().Count);
    }

    [Fact]
    public async Task AMapStoredInAnOlderLayoutIsLearnedAgain()
    {
        var old = new TrackGeometry { TrackId = 508, SchemaVersion = 4, Points = [new TrackPoint { Bucket = 10, X = 1, Y = 2 }] };
        SecurityPolicy.AtomicWriteText(MapFile(508), JsonSerializer.Serialize(old));
        using var sim = Sim("irsdk-map-old.bin", 508);
        sim.IsOnTrack = false;
        using var provider = new IracingTelemetryProvider(new AppSettingsService(), sim.Path);
        var maps = new TrackMapService(provider);
        provider.Start();

        await Tick(sim, provider, 0.2);

        Assert.Empty(maps.GetPoints());
    }

    private static IracingSimulator Sim(string file, int trackId)
    {
        // Each test starts without a stored map for its own track id, so a file left from an
        // earlier run cannot satisfy the assertions.
        SecurityPolicy.SafeDeleteFile(MapFile(trackId));
        return new IracingSimulator(Path.Combine(TestDataFolder.Home, file)) { TrackId = trackId, TrackLengthKm = Length / 1000 };
    }

    private static string MapFile(int trackId) => SecurityPolicy.DataPath("track-maps", $"{trackId}.json");

    /// <summary>Ninety ticks eight buckets apart, then over the line, where the lap is stored.</summary>
    private static async Task DriveLap(IracingSimulator sim, IracingTelemetryProvider provider)
    {
        // k = 0 gives 4.5/720 = 0.00625, k = 89 gives 0.995, and k = 90 wraps through % 1 back to
        // 0.00625, closing the lap across the line.
        for (int k = 0; k <= 90; k++) await Tick(sim, provider, (8 * k + 4.5) / 720 % 1);
    }

    private static async Task DriveAcrossTheLine(IracingSimulator sim, IracingTelemetryProvider provider)
    {
        // k = 86 to 89 run from 0.962 to 0.995, and k = 90 to 92 wrap to 0.006, 0.017 and 0.028,
        // so the car crosses the line once.
        for (int k = 86; k <= 92; k++) await Tick(sim, provider, (8 * k + 4.5) / 720 % 1);
    }

    /// <summary>Publishes one tick at the lap fraction and waits until the provider has passed it on.</summary>
    private static async Task Tick(IracingSimulator sim, IracingTelemetryProvider provider, double pct)
    {
        double bearing = 2 * Math.PI * pct;
        sim.LapDistPct = pct;
        // 111,320 m per degree turns the north offset into latitude, and longitude also divides by
        // cos 45° because degrees of longitude shrink with latitude. Bearing 0 lies north of
        // centre and 0.25 lies east, so a rising pct moves clockwise.
        sim.Latitude = Lat0 + Radius * Math.Cos(bearing) / 111_320;
        sim.Longitude = Lon0 + Radius * Math.Sin(bearing) / (111_320 * Math.Cos(Lat0 * Math.PI / 180));
        // Adding π/2 points the yaw along the tangent, for example due east at the northern point.
        sim.YawNorth = bearing + Math.PI / 2;
        var seen = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<TelemetrySnapshot> handler = (_, s) =>
        {
            // Matching both the track id and the lap fraction ensures the snapshot comes from this
            // write, not from an earlier block.
            if (s.TrackId == sim.TrackId && Math.Abs(s.LapDistPct - pct) < 1e-6) seen.TrySetResult();
        };
        // The handler is subscribed before Write so the matching snapshot cannot be raised before
        // the handler exists.
        provider.SnapshotReceived += handler;
        sim.Write();
        await seen.Task.WaitAsync(TimeSpan.FromSeconds(10));
        provider.SnapshotReceived -= handler;
    }
}
