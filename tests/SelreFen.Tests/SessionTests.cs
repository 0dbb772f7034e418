/*
 * Records sessions from an IracingSimulator that feeds IracingTelemetryProvider and
 * SessionRecorderService, then checks what SessionStorageService holds. It also checks the logbook
 * filter, the session detail view model, zip export and race analysis. StartSim writes the
 * simulator file, DriveLapAsync moves it through a lap in timed ticks, and NextSaved turns the
 * recorder's SessionSaved event into a task the test can await. The later tests skip the recorder
 * and store a synthetic race from RecordedRace, whose laps each carry 21 evenly spaced samples.
 */
using System.IO.Compression;
using System.Text.Json;
using IracingSim;
using SelreFen.Models;
using SelreFen.Services;
using SelreFen.ViewModels;

namespace SelreFen.Tests;

public class SessionTests
{
    [Fact]
    public async Task ARaceDrivenOnTheStandInIsStoredAsOneSessionWithItsLaps()
    {
        using var sim = StartSim("Race Test Speedway", "Race");
        // The provider reads the simulator file at the path given here.
        using var provider = new IracingTelemetryProvider(new AppSettingsService(), sim.Path);
        using var recorder = new SessionRecorderService(provider, new SessionStorageService());
        // Subscribes before Start, so a save caused by the first events is not missed.
        var saved = NextSaved(recorder);
        provider.Start();

        await DriveLapAsync(sim, 61.2);
        await DriveLapAsync(sim, 60.8);
        // Read after two laps, to show that progress is already stored, marked incomplete.
        var checkpoint = (await new SessionStorageService().LoadAsync()).Single(x => x.Track == "Race Test Speedway");
        // The third lap crosses with stateAtLine 5 instead of the default 4, which is what makes
        // the recorder save the finished session.
        await DriveLapAsync(sim, 60.9, stateAtLine: 5);
        var session = await saved.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(checkpoint.IsIncomplete);
        Assert.NotEmpty(checkpoint.LapRecords);
        var stored = (await new SessionStorageService().LoadAsync()).Single(x => x.Id == session.Id);
        Assert.False(stored.IsIncomplete);
        // Finishing position 2 comes from the Position set in StartSim.
        Assert.Equal(("Race", 3, 2), (stored.SessionType, stored.Laps, stored.FinishingPosition));
        Assert.Equal([1, 2, 3], stored.LapRecords.Select(x => x.LapNumber));
        Assert.Equal([61.2, 60.8, 60.9], stored.LapRecords.Select(x => Math.Round(x.LapTime, 3)));
        Assert.Equal(60.8, stored.BestLap, 3);
        // Fuel drops 3 L per lap; 3 / 3.785 ≈ 0.79 US gallons.
        Assert.Equal(0.79, stored.AverageFuelPerLap, 2);
        // Each lap runs 16 ticks of 200 ms, which is enough for ten samples at one per 200 ms.
        Assert.All(stored.LapRecords, lap => Assert.True(lap.Samples >= 10));
    }

    [Fact]
    public async Task ABriefDisconnectKeepsOneSessionAndALongOneSavesItWithoutTheOpenLap()
    {
        using var sim = StartSim("Disconnect Test Park", "Practice");
        using var provider = new IracingTelemetryProvider(new AppSettingsService(), sim.Path);
        using var recorder = new SessionRecorderService(provider, new SessionStorageService());
        var saved = NextSaved(recorder);
        provider.Start();

        await DriveLapAsync(sim, 70.1);
        // A disconnect of about one second, after which driving resumes; this must stay the same
        // session.
        sim.Connected = false;
        sim.Write();
        await Task.Delay(1000);
        sim.Connected = true;
        await DriveLapAsync(sim, 69.7);
        // Partway into lap 3 when the final disconnect comes; that open lap must not be saved.
        sim.LapDistPct = 0.4;
        sim.Write();
        await Task.Delay(500);
        sim.Connected = false;
        sim.Write();
        // The long disconnect alone triggers the save; there is no finalize call.
        var session = await saved.WaitAsync(TimeSpan.FromSeconds(10));

        var stored = (await new SessionStorageService().LoadAsync()).Single(x => x.Track == "Disconnect Test Park");
        Assert.Equal(session.Id, stored.Id);
        Assert.False(stored.IsIncomplete);
        Assert.Equal([1, 2], stored.LapRecords.Select(x => x.LapNumber));
    }

    [Fact]
    public async Task ASessionChangeSavesTheOldSessionEvenWhenTheNewOneIsAlreadyFinished()
    {
        using var sim = StartSim("Change Test Circuit", "Practice", "Race");
        using var provider = new IracingTelemetryProvider(new AppSettingsService(), sim.Path);
        using var recorder = new SessionRecorderService(provider, new SessionStorageService());
        var saved = NextSaved(recorder);
        provider.Start();

        await DriveLapAsync(sim, 75.3);
        // Switches to session 1 already in state 6, so the new session is finished when first
        // seen, yet the old practice must still be saved.
        sim.SessionNum = 1;
        sim.SessionState = 6;
        sim.Write();
        var session = await saved.WaitAsync(TimeSpan.FromSeconds(10));

        var stored = (await new SessionStorageService().LoadAsync()).Single(x => x.Track == "Change Test Circuit");
        Assert.Equal(session.Id, stored.Id);
        Assert.False(stored.IsIncomplete);
        Assert.Equal(("Practice", 1), (stored.SessionType, stored.Laps));
    }

    [Fact]
    public async Task StoredSessionsThatCannotBeReadAreNotOverwrittenByTheNextSave()
    {
        // These are the real data files, so their contents are kept here and restored in finally.
        string[] files = [SecurityPolicy.DataPath("sessions.json"), SecurityPolicy.DataPath("sessions.backup.json")];
        var kept = files.Select(x => File.Exists(x) ? File.ReadAllText(x) : null).ToArray();
        try
        {
            // Truncated JSON in both the main file and the backup.
            foreach (var file in files) File.WriteAllText(file, "[{\"Track\": ");
            var storage = new SessionStorageService();

            // Load returns empty instead of throwing on unreadable files.
            Assert.Empty(await storage.LoadAsync());
            // Saving after a failed read must throw rather than replace the files with only the
            // new session.
            await Assert.ThrowsAsync<IOException>(() => storage.UpsertAsync(new SessionRecord { Track = "Unread Test Ring" }));
            Assert.All(files, file => Assert.Equal("[{\"Track\": ", File.ReadAllText(file)));
        }
        finally
        {
            for (int i = 0; i < files.Length; i++)
                if (kept[i] is null) File.Delete(files[i]); else File.WriteAllText(files[i], kept[i]);
        }
    }

    [Fact]
    public void TheLogbookFilterSortsSessionTypesIntoItsBuckets()
    {
        string[] types = ["Race", "RaceFeature", "Heat 2 Race", "Lone Qualify", "Open Qualify", "Practice", "Warmup", "Offline Testing", "Time Trial", "iRacing Session", "Racetrack Day"];
        IEnumerable<string> Filtered(string filter) => types.Where(x => SessionTypeClassifier.Matches(x, filter));

        Assert.Equal(["Race", "RaceFeature", "Heat 2 Race"], Filtered("race"));
        // Filter text is matched without regard to case, and QUALIFYING covers the 'Qualify'
        // types.
        Assert.Equal(["Lone Qualify", "Open Qualify"], Filtered("QUALIFYING"));
        Assert.Equal(["Practice", "Warmup"], Filtered("PRACTICE"));
        Assert.Equal(["Offline Testing"], Filtered("TEST"));
        Assert.Equal(["Time Trial"], Filtered("TIME TRIAL"));
        // OTHER takes only the types that fit no other bucket; 'Racetrack Day' contains 'Race' yet
        // lands here, so this is not a plain substring match.
        Assert.Equal(["iRacing Session", "Racetrack Day"], Filtered("OTHER"));
        // A blank filter matches every type.
        Assert.Equal(types, Filtered(" "));
    }

    [Fact]
    public void SessionDetailRoundsAFloatLapTimeToTheMillisecond()
    {
        // A float widened to double sits just below 61.876, so the display has to round, not
        // truncate, to show .876.
        var lap = (double)61.876f;
        var detail = new SessionDetailViewModel(new SessionRecord { BestLap = lap, LapRecords = { new LapRecord { LapNumber = 1, LapTime = lap } } }, new AppSettings());

        Assert.Equal(("1:01.876", "1:01.876"), (detail.BestLap, detail.Laps[0].LapTime));
    }

    [Fact]
    public async Task SessionDetailExportsTheStoredSessionAsJsonAndCsvInAZip()
    {
        var stored = await StoreAsync(RecordedRace("Export Test Ring", 61.0, 60.5));
        var detail = new SessionDetailViewModel(stored, new AppSettings());
        var zipPath = Path.Combine(TestDataFolder.Home, "export.zip");
        // A stale file at the target shows that the export replaces an existing file.
        File.WriteAllText(zipPath, "an older export");

        SessionExportService.ExportZip(detail.Session, zipPath);

        Assert.Equal(("1:00.500", 2), (detail.BestLap, detail.Laps.Count));
        using var zip = ZipFile.OpenRead(zipPath);
        // The entries must appear in this order.
        Assert.Equal(["session.json", "laps.csv", "telemetry.csv"], zip.Entries.Select(x => x.Name));
        Assert.Equal(stored.Id, JsonSerializer.Deserialize<SessionRecord>(Read(zip, "session.json"))!.Id);
        var laps = Lines(zip, "laps.csv");
        // A header plus one row per lap.
        Assert.Equal(3, laps.Length);
        Assert.StartsWith("LapNumber,LapTime,", laps[0]);
        Assert.StartsWith("2,60.5,", laps[2]);
        var samples = Lines(zip, "telemetry.csv");
        // One header line plus 21 samples for each of 2 laps gives 43 lines.
        Assert.Equal(1 + 2 * 21, samples.Length);
        // Index 1 + 21 + 10 is step 10 of lap 2, so its lap time is 60.5 × 10 / 20 = 30.25.
        Assert.StartsWith("2,30.25,", samples[1 + 21 + 10]);
    }

    [Fact]
    public async Task AnalyzeReportsTheAutopsyAndTireDegradationOfAStoredRace()
    {
        // Ten laps, each 0.25 s slower than the last: 90.0, 90.25, and so on up to 92.25.
        var stored = await StoreAsync(RecordedRace("Analyze Test Raceway", Enumerable.Range(0, 10).Select(i => 90 + 0.25 * i).ToArray()));

        var autopsy = RaceAutopsyService.Analyze(stored, 10);
        var tires = TireDegradationAnalysisService.Analyze(stored);

        // All ten laps are clean, and the best lap is the first, 90.0.
        Assert.Equal(("FINALIZED SESSION", 10, 10, 90.0), (autopsy.Status, autopsy.CleanLaps, autopsy.Sections.Count, autopsy.BestLap));
        Assert.Equal(3, autopsy.Priorities.Count);
        Assert.True(tires.Available);
        Assert.Equal(("Heavy", 5), (tires.Level, tires.FalloffOnsetLap));
        // The falloff equals the 0.25 s step between laps.
        Assert.Equal(0.25, tires.PaceFalloffSecondsPerLap, 3);
    }

    [Fact]
    public void APitLapIsLeftOutOfTheAutopsyAndStopsTheTireEstimate()
    {
        var race = RecordedRace("Pit Test Oval", Enumerable.Range(0, 10).Select(i => 90 + 0.25 * i).ToArray());
        // The fifth lap (index 4) is marked as a pit lap.
        race.LapRecords[4].TouchedPitRoad = true;

        var autopsy = RaceAutopsyService.Analyze(race, 10);
        var tires = TireDegradationAnalysisService.Analyze(race);

        // The pit lap is counted as excluded, leaving nine clean laps.
        Assert.Equal((9, 1), (autopsy.CleanLaps, autopsy.ExcludedLaps));
        // A pit lap anywhere in the run makes the tyre estimate unavailable instead of just
        // skipping that lap.
        Assert.False(tires.Available);
    }

    private static IracingSimulator StartSim(string track, params string[] sessionTypes)
    {
        // Each simulator writes its own file named after the track, so tests do not share a feed.
        var sim = new IracingSimulator(Path.Combine(TestDataFolder.Home, track + ".bin"))
        {
            TrackDisplayName = track,
            SessionId = 7,
            Position = 2,
            FuelLiters = 40,
            Throttle = 0.8
        };
        // One sim session per requested type, numbered from 0 in order.
        for (int i = 0; i < sessionTypes.Length; i++)
            sim.Sessions.Add(new SimSession { SessionNum = i, SessionType = sessionTypes[i] });
        sim.Drivers.Add(new SimDriver { CarIdx = 0, UserName = "Pat Player", CarScreenName = "Stand-in GT" });
        sim.Write();
        return sim;
    }

    /// <summary>
    /// Drives one lap over about 3.2 s of ticks (the recorder keeps a sample per 200 ms and needs
    /// ten), then crosses the line with the lap's time and 3 L less fuel.
    /// </summary>
    private static async Task DriveLapAsync(IracingSimulator sim, double lapTime, int stateAtLine = 4)
    {
        // Sixteen ticks spread LapDistPct from 0 to 15/16, with the running lap time in proportion
        // and speed climbing from 50 to 65 m/s.
        for (int step = 0; step < 16; step++)
        {
            sim.LapDistPct = step / 16.0;
            sim.LapCurrentLapTime = lapTime * step / 16;
            sim.SpeedMetersPerSecond = 50 + step;
            sim.Write();
            await Task.Delay(200);
        }

        // Crossing the line advances both counters, reports the finished time, resets distance and
        // time, and takes 3 L of fuel.
        sim.LapCompleted++;
        sim.Lap++;
        sim.LapLastLapTime = lapTime;
        sim.LapDistPct = 0;
        sim.LapCurrentLapTime = 0;
        sim.FuelLiters -= 3;
        sim.SessionState = stateAtLine;
        sim.Write();
        // The pause lets the provider read the crossing before the next lap overwrites it.
        await Task.Delay(100);
    }

    private static Task<SessionRecord> NextSaved(SessionRecorderService recorder)
    {
        // RunContinuationsAsynchronously stops the awaiting test from running inline on the
        // recorder's event thread.
        var saved = new TaskCompletionSource<SessionRecord>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult ignores later saves, so the task holds only the first one.
        recorder.SessionSaved += (_, session) => saved.TrySetResult(session);
        return saved.Task;
    }

    /// <summary>A finished race whose laps carry full distance traces of 21 samples.</summary>
    private static SessionRecord RecordedRace(string track, params double[] lapTimes)
    {
        // Laps and BestLap are filled in below to match the lap list.
        var race = new SessionRecord { Track = track, SessionType = "Race", Date = DateTime.Now };
        for (int i = 0; i < lapTimes.Length; i++)
        {
            // Samples = 21 matches the telemetry points added below.
            var lap = new LapRecord { LapNumber = i + 1, LapTime = lapTimes[i], FuelUsedGallons = 0.8, Samples = 21, QualityMarkersCaptured = true };
            // Steps 0 to 20 inclusive give 21 samples at 5% distance intervals, the last one at
            // the full lap time.
            for (int step = 0; step <= 20; step++)
                lap.Telemetry.Add(new TelemetrySample { LapTime = lapTimes[i] * step / 20, LapDistPct = step / 20.0, HasLapDistPct = true, Throttle = 80, Brake = 10, SpeedMph = 120 });
            race.LapRecords.Add(lap);
        }
        race.Laps = lapTimes.Length;
        race.BestLap = lapTimes.Min();
        return race;
    }

    private static async Task<SessionRecord> StoreAsync(SessionRecord session)
    {
        await new SessionStorageService().UpsertAsync(session);
        // Returns the copy read back from storage, so tests work with what serialization kept.
        return (await new SessionStorageService().LoadAsync()).Single(x => x.Id == session.Id);
    }

    private static string Read(ZipArchive zip, string name)
    {
        using var reader = new StreamReader(zip.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Splitting on '\n' with TrimEntries drops any '\r', and RemoveEmptyEntries drops a trailing
    /// blank line.
    /// </summary>
    private static string[] Lines(ZipArchive zip, string name) => Read(zip, name).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
