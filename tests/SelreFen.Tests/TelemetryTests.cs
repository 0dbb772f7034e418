/*
 * Runs IracingTelemetryProvider against an IracingSimulator that writes a telemetry block to a
 * file, then waits on the provider's events for the first snapshot and HUD frame. The first test
 * checks connection states, unit conversions, the joined track name, flag text and standings
 * order. The second checks that qualifying standings carry each driver's overall and class
 * position from the session data.
 */
using IracingSim;
using SelreFen.Models;
using SelreFen.Services;

namespace SelreFen.Tests;

public class TelemetryTests
{
    [Fact]
    public async Task ProviderPublishesTheSimulatorsBlock()
    {
        using var sim = new IracingSimulator(Path.Combine(TestDataFolder.Home, "irsdk-live.bin"))
        {
            TrackDisplayName = "Stand-in Raceway",
            TrackConfigName = "Grand Prix",
            SessionId = 41,
            PlayerCarIdx = 0,
            Lap = 3,
            LapCompleted = 2,
            LapDistPct = 0.25,
            SpeedMetersPerSecond = 50,
            FuelLiters = 40,
            Position = 2,
            SessionFlags = 0x8000,
            OnPitRoad = true
        };
        sim.Sessions.Add(new SimSession { SessionNum = 0, SessionType = "Race", SessionLaps = 20 });
        sim.Drivers.Add(new SimDriver { CarIdx = 0, UserName = "Pat Player", CarNumber = "7", CarScreenName = "Stand-in GT" });
        sim.Drivers.Add(new SimDriver { CarIdx = 1, UserName = "Rita Rival", CarNumber = "12", Position = 1, LapDistPct = 0.3 });
        // Write publishes the block to sim.Path, and the provider is created afterwards on the
        // same path, so the data is already there when Start runs.
        sim.Write();

        using var provider = new IracingTelemetryProvider(new AppSettingsService(), sim.Path);
        var states = new List<TelemetryConnectionState>();
        // RunContinuationsAsynchronously keeps the test's awaits from running on the thread that
        // raises the provider's events.
        var snapshot = new TaskCompletionSource<TelemetrySnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        var frame = new TaskCompletionSource<HudTelemetryFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The list is locked because events arrive on the provider's thread while the test reads
        // the list later.
        provider.StatusChanged += (_, e) => { lock (states) states.Add(e.State); };
        provider.SnapshotReceived += (_, s) => snapshot.TrySetResult(s);
        provider.HudFrameReceived += (_, f) => frame.TrySetResult(f);
        provider.Start();

        var s = await snapshot.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var f = await frame.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // Only the first two states are compared, so any later status change does not affect the
        // test.
        lock (states) Assert.Equal([TelemetryConnectionState.Connected, TelemetryConnectionState.Live], states.Take(2));
        Assert.Equal("Stand-in Raceway — Grand Prix", s.TrackName);
        Assert.Equal("Stand-in GT", s.CarName);
        Assert.Equal("Race", s.SessionType);
        Assert.Equal((3, 2, 2), (s.Lap, s.CompletedLaps, s.Position));
        // 50 m/s × 3600 / 1609.344 ≈ 111.85 mph, and the fuel below is 40 L / 3.785 ≈ 10.57 US
        // gallons.
        Assert.Equal(111.85, s.SpeedMph, 2);
        Assert.Equal(10.57, s.FuelGallons, 2);
        Assert.Equal("YELLOW", s.FlagText);
        Assert.True(s.OnPitRoad);
        // Rita Rival comes first because her Position is 1 and the player's is 2.
        Assert.Equal(["Rita Rival", "Pat Player"], s.StandingsCars.Select(c => c.DriverName));
        Assert.Equal(111.85, f.SpeedMph, 2);
        Assert.Equal(0.25, f.LapDistPct, 3);
    }

    [Fact]
    public async Task QualifyingStandingsKeepEachCarsClassPosition()
    {
        using var sim = new IracingSimulator(Path.Combine(TestDataFolder.Home, "irsdk-qualify.bin")) { TrackDisplayName = "Stand-in Raceway", PlayerCarIdx = 0 };
        sim.Sessions.Add(new SimSession { SessionNum = 0, SessionType = "Open Qualify" });
        sim.Drivers.Add(new SimDriver { CarIdx = 0, UserName = "Pat Player", CarClassId = 2, QualifyPosition = 1, QualifyClassPosition = 1 });
        sim.Drivers.Add(new SimDriver { CarIdx = 1, UserName = "Rita Rival", CarClassId = 1, QualifyPosition = 2, QualifyClassPosition = 1 });
        sim.Drivers.Add(new SimDriver { CarIdx = 2, UserName = "Lee Park", CarClassId = 2, QualifyPosition = 3, QualifyClassPosition = 2 });
        sim.Write();

        using var provider = new IracingTelemetryProvider(new AppSettingsService(), sim.Path);
        var snapshot = new TaskCompletionSource<TelemetrySnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        provider.SnapshotReceived += (_, s) => snapshot.TrySetResult(s);
        provider.Start();
        var s = await snapshot.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // Pat Player and Rita Rival both hold class position 1 in different classes, so class
        // positions are expected to be kept per driver rather than renumbered down one list.
        Assert.Equal([("Pat Player", 1, 1), ("Rita Rival", 2, 1), ("Lee Park", 3, 2)], s.StandingsCars.Select(c => (c.DriverName, c.Position, c.ClassPosition)));
    }
}
