/*
 * Checks Race Engineer settings persistence, how the voice behaves where speech cannot be used,
 * and coaching from stored sessions by DriverDnaSessionMemoryService. The settings tests write
 * settings.json and read it through a fresh AppSettingsService, including hand-written older or
 * malformed values that must load leniently. The Driver DNA tests save sessions with
 * SessionStorageService, refresh the memory service from that store, and ask it for observations
 * on a lap described by Context.
 */
using SelreFen.Models;
using SelreFen.Services;

namespace SelreFen.Tests;

public class RaceEngineerTests
{
    [Fact]
    public void VoiceAndChatterChoicesAreSavedByNameAndReadBack()
    {
        var chatter = Enum.GetValues<CrewChiefChatterLevel>();
        var coaching = Enum.GetValues<CrewChiefCoachingLevel>();
        var encouragement = Enum.GetValues<CrewChiefEncouragementLevel>();
        // Each voice profile is saved once, paired with chatter, coaching and encouragement values
        // that cycle by index, so every value of the shorter enums is also exercised.
        foreach (var (profile, i) in Enum.GetValues<CrewChiefVoiceProfile>().Select((x, i) => (x, i)))
        {
            var settings = new AppSettingsService();
            settings.Current.CrewChiefVoiceProfile = profile;
            settings.Current.CrewChiefChatterLevel = chatter[i % chatter.Length];
            settings.Current.CrewChiefCoachingLevel = coaching[i % coaching.Length];
            settings.Current.CrewChiefEncouragementLevel = encouragement[i % encouragement.Length];
            // Saved and reloaded inside the loop; each pass overwrites the previous file, so each
            // profile is checked on its own.
            settings.Save();

            var stored = File.ReadAllText(SecurityPolicy.DataPath("settings.json"));
            // Enums must be written as their names, not as numbers.
            Assert.Contains($"\"CrewChiefVoiceProfile\": \"{profile}\"", stored);
            var reloaded = new AppSettingsService().Current;
            Assert.Equal(profile, reloaded.CrewChiefVoiceProfile);
            Assert.Equal(chatter[i % chatter.Length], reloaded.CrewChiefChatterLevel);
            Assert.Equal(coaching[i % coaching.Length], reloaded.CrewChiefCoachingLevel);
            Assert.Equal(encouragement[i % encouragement.Length], reloaded.CrewChiefEncouragementLevel);
        }
    }

    [Theory]
    [InlineData("\"Quiet\"", "\"light\"", "0", "\"3\"", CrewChiefChatterLevel.Off, CrewChiefCoachingLevel.Light, CrewChiefEncouragementLevel.Off, CrewChiefVoiceProfile.SystemFemale)]
    [InlineData("7", "{\"level\":[1,2]}", "\"Loud\"", "null", CrewChiefChatterLevel.Normal, CrewChiefCoachingLevel.Active, CrewChiefEncouragementLevel.Normal, CrewChiefVoiceProfile.Deep)]
    public void OlderAndUnknownStoredValuesLoadLeniently(string chatter, string coaching, string encouragement, string profile,
        CrewChiefChatterLevel expectedChatter, CrewChiefCoachingLevel expectedCoaching,
        CrewChiefEncouragementLevel expectedEncouragement, CrewChiefVoiceProfile expectedProfile)
    {
        // Written the way the app writes, with one unrelated field to show that the rest of the
        // file still loads.
        SecurityPolicy.AtomicWriteText(SecurityPolicy.DataPath("settings.json"),
            $"{{\"CrewChiefChatterLevel\":{chatter},\"CrewChiefCoachingLevel\":{coaching},\"CrewChiefEncouragementLevel\":{encouragement}," +
            $"\"CrewChiefVoiceProfile\":{profile},\"RacerDisplayName\":\"Read On\"}}");

        var loaded = new AppSettingsService().Current;

        Assert.Equal(expectedChatter, loaded.CrewChiefChatterLevel);
        Assert.Equal(expectedCoaching, loaded.CrewChiefCoachingLevel);
        Assert.Equal(expectedEncouragement, loaded.CrewChiefEncouragementLevel);
        Assert.Equal(expectedProfile, loaded.CrewChiefVoiceProfile);
        Assert.Equal("Read On", loaded.RacerDisplayName);
    }

    [Fact]
    public void VoiceIsUnavailableWithTheReasonLoggedWhereWindowsSpeechCannotBeHad()
    {
        // On a host without Windows speech, construction must not throw; the failure is logged and
        // the voice is marked unavailable.
        using var voice = new RaceEngineerVoiceService(35, 85, true, CrewChiefVoiceProfile.Deep);

        // Waits up to 5 s, because the log line may be written after the constructor returns.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(App.CrashLogPath) &&
            File.ReadAllText(App.CrashLogPath).Contains("Race Engineer voice unavailable: PlatformNotSupportedException"), 5000));
        Assert.False(voice.IsAvailable);
        // An unavailable voice declines cues instead of throwing.
        Assert.False(voice.TrySpeakExactCue(RaceEngineerCue.PaceBest, "Best lap update."));
    }

    [Fact]
    public async Task DriverDnaCoachesARunningLapAgainstStoredSessionsOfTheSameTrackAndCar()
    {
        // Two sessions at the same track in different cars; the first one's laps 90.0 to 90.6 form
        // the history that is compared against.
        var memory = await MemoryOf(
            Session("Road Atlanta", "Mazda MX-5 Cup", 90.0, 90.4, 90.2, 90.6),
            Session("Road Atlanta", "Porsche 911 GT3 R", 80.0, 80.1, 80.2));

        // Track and car match despite different case and a doubled space.
        var slowLap = memory.GetObservations(Context("road  atlanta", "MAZDA MX-5 CUP", 91.5)).ToList();
        var otherCar = memory.GetObservations(Context("Road Atlanta", "Toyota GR86", 91.5)).ToList();

        // 91.5 against this history gives a baseline note and then an off-pace note, in that
        // order.
        Assert.Equal(new[] { "session-memory-baseline", "pace-vs-history-off" }, slowLap.Select(x => x.Key));
        Assert.Contains("1 prior session here", slowLap[0].Message);
        // The typical pace is 90.3 (the mean and the median of the four laps agree), and 91.5 −
        // 90.3 = 1.200.
        Assert.Contains("1.200s slower", slowLap[1].Message);
        // A different car at the same track has no history, so nothing is said, not even a
        // baseline.
        Assert.Empty(otherCar);
    }

    [Theory]
    [InlineData(90.5, null)]
    [InlineData(90.0, "That lap beat your historical typical pace by 0.300s.")]
    [InlineData(90.4, "That lap is inside your historical pace window here.")]
    public async Task DriverDnaStaysQuietForNormalVariationAndPraisesAQuickLap(double lastLap, string? remark)
    {
        var memory = await MemoryOf(Session("Spa", "BMW M4 GT3", 90.0, 90.4, 90.2, 90.6));

        // Keeps only the pace- observations, dropping the baseline note seen in the previous test.
        var pace = memory.GetObservations(Context("Spa", "BMW M4 GT3", lastLap)).Where(x => x.Key.StartsWith("pace-")).ToList();

        Assert.Equal(remark, pace.SingleOrDefault()?.Message);
    }

    [Fact]
    public async Task DriverDnaLeavesOutIncompleteSessionsAndPitLaps()
    {
        var incomplete = Session("Monza", "Ferrari 296 GT3", 100.0, 100.2, 100.4);
        incomplete.IsIncomplete = true;
        // The 130.0 lap is marked as touching pit road, so it must not count as pace.
        var withPitLap = Session("Monza", "Ferrari 296 GT3", 100.0, 100.2, 130.0);
        withPitLap.LapRecords[2].TouchedPitRoad = true;
        var memory = await MemoryOf(incomplete, withPitLap);

        // The incomplete session is left out entirely, and the pit lap as well, leaving two clean
        // laps that produce no observation even for 105.0.
        Assert.Empty(memory.GetObservations(Context("Monza", "Ferrari 296 GT3", 105.0)));
    }

    private static async Task<DriverDnaSessionMemoryService> MemoryOf(params SessionRecord[] sessions)
    {
        var storage = new SessionStorageService();
        await storage.SaveAsync(sessions);
        var memory = new DriverDnaSessionMemoryService(storage, new SessionRecorderService(new IracingTelemetryProvider(new AppSettingsService()), storage));
        // Must run before GetObservations so that the stored sessions are loaded.
        await memory.RefreshAsync();
        return memory;
    }

    /// <summary>
    /// Laps are numbered from 1 in the order given.
    /// </summary>
    private static SessionRecord Session(string track, string car, params double[] lapTimes) => new()
    {
        Date = DateTime.UtcNow,
        Track = track,
        Car = car,
        LapRecords = lapTimes.Select((t, i) => new LapRecord { LapNumber = i + 1, LapTime = t }).ToList()
    };

    /// <summary>
    /// Only track, car and last lap vary; the other positional values are the same for every test.
    /// </summary>
    private static SpotterCoachingContext Context(string track, string car, double lastLapSeconds)
        => new(track, car, 5, 3, 0, lastLapSeconds, 89.5, 80, 80, 80, 80, true, false, false);
}
