/*
 * Drives the league control view model through its commands, as the UI does. Covers standings from
 * official results, capturing live results from a simulated iRacing session, the ruling revision
 * history, result removal and storage failures. Also connects an iRacing account through a local
 * data API stub. NewLeague resets the stored league file and builds a league with two drivers and
 * one event, so every test starts from the same state. Until polls for up to 10 seconds for work
 * the view model finishes in the background.
 */
using IracingSim;
using SelreFen.Services;
using SelreFen.Stubs.IracingDataApi;
using SelreFen.ViewModels;

namespace SelreFen.Tests;

public class LeagueControlTests
{
    [Fact]
    public void OfficialResultsGiveStandingsOrderedByPointsAndExportRows()
    {
        var vm = NewLeague();
        AddResult(vm, "Tom Baines", 1);
        AddResult(vm, "Ana Ruiz", 2, penalty: 6);
        AddResult(vm, "Lee Park", 3);
        // Results alone do not enter the standings until they are marked official.
        Assert.Empty(vm.Standings);

        vm.MarkOfficialCommand.Execute(null);

        // Base points 25/20/17 for places 1 to 3; the second-place finisher loses 6 and drops to
        // 14, below the third-place finisher's 17. Behind-leader values are 25 - 17 = 8 and 25 -
        // 14 = 11.
        Assert.Equal(new[] { ("Tom Baines", 25, 0), ("Lee Park", 17, 8), ("Ana Ruiz", 14, 11) },
            vm.Standings.Select(x => (x.DriverName, x.Points, x.BehindLeader)));
        vm.ExportStandingsCommand.Execute(null);
        // Row 1 is the first row after the header; ExportedPath takes the file path from the
        // status text.
        Assert.Equal("1,\"Tom Baines\",\"48\",\"Baines Racing\",1,1,1,0,0,0,0,25,0", File.ReadAllLines(ExportedPath(vm))[1]);
        vm.ExportResultsCommand.Execute(null);
        // The penalised result shows base 20, penalty 6, total 14 and status Official.
        Assert.Equal($"1,\"{DateTime.Today:yyyy-MM-dd}\",\"Round 1\",\"\",\"Ana Ruiz\",\"22\",0,2,0,0,\"\",20,0,6,14,\"Official\"", File.ReadAllLines(ExportedPath(vm))[2]);
    }

    [Fact]
    public async Task LiveStandingsAreCapturedAsUnofficialResults()
    {
        // The simulator writes a telemetry file, and the provider is pointed at that file through
        // sim.Path.
        using var sim = new IracingSimulator(Path.Combine(TestDataFolder.Home, "irsdk-league.bin"))
        {
            TrackDisplayName = "Lime Rock Park", PlayerCarIdx = 0, Position = 2, LapCompleted = 30, LapDistPct = 0.5
        };
        sim.Sessions.Add(new SimSession { SessionNum = 0, SessionType = "Race", SessionLaps = 30 });
        sim.Drivers.Add(new SimDriver { CarIdx = 0, UserName = "Ana Ruiz", CarNumber = "22" });
        // Car 48 leads on the same lap as the player; car 5 is a lap down in third.
        sim.Drivers.Add(new SimDriver { CarIdx = 1, UserName = "Thomas B.", CarNumber = "48", Position = 1, LapCompleted = 30, LapDistPct = 0.6 });
        sim.Drivers.Add(new SimDriver { CarIdx = 2, UserName = "Lee Park", CarNumber = "5", Position = 3, LapCompleted = 29, LapDistPct = 0.4 });
        sim.Write();
        using var provider = new IracingTelemetryProvider(new AppSettingsService(), sim.Path);
        var vm = NewLeague(provider);
        provider.Start();

        // Capture is retried until the provider has read telemetry and results appear.
        await Until(() => { vm.CaptureLiveResultsCommand.Execute(null); return vm.Results.Count > 0; });

        Assert.Equal(new[] { ("Thomas B.", "48", 1, 30, 25), ("Ana Ruiz", "22", 2, 30, 20), ("Lee Park", "5", 3, 29, 17) },
            vm.Results.Select(x => (x.DriverName, x.CarNumber, x.FinishPosition, x.LapsCompleted, x.BasePoints)));
        // The leader is matched to a roster driver by car number even though the names differ.
        Assert.Equal(vm.Drivers.Single(x => x.CarNumber == "48").Id, vm.Results[0].DriverId);
        // Car 5 is not on the roster, so its result has no driver id.
        Assert.Null(vm.Results[2].DriverId);
        Assert.All(vm.Results, x => Assert.Equal("Unofficial", x.Status));
        Assert.Equal(("Lime Rock Park", "Unofficial"), (vm.EventTrack, vm.EventStatus));
        // Unofficial results stay out of the standings.
        Assert.Empty(vm.Standings);
    }

    [Fact]
    public void RulingRevisionsAreKeptInOrderAndAnUnchangedRulingAddsNone()
    {
        var vm = NewLeague();
        vm.IncidentSummary = "Turn 1 contact";
        vm.AddIncidentCommand.Execute(null);

        vm.RulingStatus = "Under Review";
        vm.Steward = "Kim";
        // First revision; the next save changes status, penalty and deduction, and the one after
        // it changes nothing.
        vm.SaveRulingCommand.Execute(null);
        vm.RulingStatus = "Ruled";
        vm.Penalty = "Drive-Through";
        vm.PointsDeductionText = "3";
        vm.SaveRulingCommand.Execute(null);
        vm.SaveRulingCommand.Execute(null);

        Assert.Equal("No ruling changes to save.", vm.StatusText);
        // A fresh storage service reads what was persisted, oldest revision first; the view model
        // lists newest first.
        var stored = new LeagueControlStorageService().Load().Profiles.Single().Incidents.Single();
        Assert.Equal(new[] { ("Under Review", "", 0), ("Ruled", "Drive-Through", 3) }, stored.RulingHistory.Select(x => (x.Status, x.Penalty, x.PointsDeduction)));
        Assert.Equal(new[] { "Ruled", "Under Review" }, vm.RulingHistory.Select(x => x.Status));
    }

    [Fact]
    public void ARemovedResultLeavesTheStandings()
    {
        var vm = NewLeague();
        AddResult(vm, "Tom Baines", 1);
        AddResult(vm, "Ana Ruiz", 2);
        vm.MarkOfficialCommand.Execute(null);

        vm.SelectedResult = vm.Results.Single(x => x.DriverName == "Ana Ruiz");
        // Removing a result from an official event recomputes the standings without that driver.
        vm.RemoveResultCommand.Execute(null);

        Assert.Equal("Tom Baines", Assert.Single(vm.Standings).DriverName);
    }

    [Fact]
    public void LeagueDataThatCannotBeReadOrWrittenIsNeitherOverwrittenNorReportedSaved()
    {
        var file = SecurityPolicy.DataPath("league-control.json");
        // Truncated JSON: saving must report failure and leave the unreadable file as it was.
        File.WriteAllText(file, "{\"Profiles\": [");
        var unread = new LeagueControlViewModel(new LeagueControlStorageService()) { LeagueName = "Spring Cup" };
        unread.SaveLeagueCommand.Execute(null);
        Assert.StartsWith("League data could not be saved:", unread.StatusText);
        Assert.Equal("{\"Profiles\": [", File.ReadAllText(file));

        File.Delete(file);
        // A directory with the file's name makes the write itself fail.
        Directory.CreateDirectory(file);
        try
        {
            var unwritable = new LeagueControlViewModel(new LeagueControlStorageService()) { LeagueName = "Spring Cup" };
            unwritable.SaveLeagueCommand.Execute(null);
            Assert.StartsWith("League data could not be saved:", unwritable.StatusText);
        }
        finally { Directory.Delete(file, true); }
    }

    [Fact]
    public async Task IracingAccountIsConnectedAndALeagueImported()
    {
        SecurityPolicy.SafeDeleteFile(SecurityPolicy.DataPath("league-control.json"));
        // Without an OAuth client id in the environment, connecting is not offered.
        Assert.Equal("OAUTH CLIENT REQUIRED", new LeagueControlViewModel(new LeagueControlStorageService()).IracingConnectButtonText);

        using var server = new IracingDataApiServer();
        server.Start();
        var browserDir = Directory.CreateDirectory(Path.Combine(TestDataFolder.Home, "browser")).FullName;
        var opened = Path.Combine(browserDir, "opened-url");
        // A fake xdg-open put first on PATH records the URL the app opens instead of launching a
        // browser. It relies on Unix file modes, so this test runs only on Unix-like systems.
        File.WriteAllText(Path.Combine(browserDir, "xdg-open"), $"#!/bin/sh\nprintf '%s' \"$1\" > '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(browserDir, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", browserDir + ":" + path);
        Environment.SetEnvironmentVariable("IRACING_OAUTH_CLIENT_ID", "selrefen-desktop");
        // Both sign-in and data calls go to the local stub server.
        Environment.SetEnvironmentVariable("IRACING_OAUTH_URL", server.BaseAddress);
        Environment.SetEnvironmentVariable("IRACING_DATA_URL", server.BaseAddress);
        try
        {
            var vm = new LeagueControlViewModel(new LeagueControlStorageService());
            Assert.Equal("CONNECT iRACING", vm.IracingConnectButtonText);
            vm.ConnectIracingCommand.Execute(null);
            await Until(() => File.Exists(opened));
            using var browser = new HttpClient();
            // The test plays the browser and completes sign-in on the stub.
            Assert.StartsWith("Signed in to iRacing.", await browser.GetStringAsync(File.ReadAllText(opened)));
            await Until(() => vm.IracingLeagues.Count > 0 && !vm.IracingBusy);

            Assert.Equal("iRACING CONNECTED", vm.IracingConnectButtonText);
            Assert.Equal("Connected as Sam Keller. Choose a league to import/sync.", vm.IracingStatusText);
            Assert.Equal(new[] { "Thursday Night Thunder • ADMIN", "Sunday Endurance Club" }, vm.IracingLeagues.Select(x => x.DisplayName));

            vm.ImportIracingLeagueCommand.Execute(null);
            await Until(() => !vm.IracingBusy);

            Assert.Equal("Synced 3 roster members and 2 scheduled sessions from iRacing.", vm.IracingStatusText);
            Assert.Equal("Thursday Night Thunder — 2025 Season 2", vm.SelectedLeague!.DisplayName);
            Assert.Equal(new[] { "22", "48", "7" }, vm.Drivers.Select(x => x.CarNumber));
            Assert.Equal(new[] { "R1 · Round 1 - Lime Rock", "R2 · Round 2 - Watkins Glen" }, vm.Events.Select(x => x.DisplayName));

            // Re-importing the selected league shows the roster as it now stands.
            vm.SelectedDriver = vm.Drivers.Single(x => x.CarNumber == "48");
            // The removed car returns on re-import, because the sync restores the roster as the
            // server has it.
            vm.RemoveDriverCommand.Execute(null);
            vm.ImportIracingLeagueCommand.Execute(null);
            await Until(() => !vm.IracingBusy);
            Assert.Equal(new[] { "22", "48", "7" }, vm.Drivers.Select(x => x.CarNumber));
        }
        finally
        {
            // Restores the environment so that later tests see no client id.
            Environment.SetEnvironmentVariable("PATH", path);
            foreach (var name in new[] { "IRACING_OAUTH_CLIENT_ID", "IRACING_OAUTH_URL", "IRACING_DATA_URL" })
                Environment.SetEnvironmentVariable(name, null);
        }
    }

    private static LeagueControlViewModel NewLeague(ITelemetryProvider? telemetry = null)
    {
        // Deleting the stored file first means every league starts empty.
        SecurityPolicy.SafeDeleteFile(SecurityPolicy.DataPath("league-control.json"));
        var vm = new LeagueControlViewModel(new LeagueControlStorageService(), telemetry) { LeagueName = "Spring Cup" };
        vm.SaveLeagueCommand.Execute(null);
        foreach (var (name, number) in new[] { ("Tom Baines", "48"), ("Ana Ruiz", "22") })
        {
            vm.DriverName = name;
            vm.DriverNumber = number;
            // The team is made from the second word of the name, so "first last" gives "last
            // Racing"; a one-word name would throw here.
            vm.DriverTeam = name.Split(' ')[1] + " Racing";
            vm.AddDriverCommand.Execute(null);
        }
        // One event, which the export shows as "Round 1".
        vm.AddEventCommand.Execute(null);
        return vm;
    }

    private static void AddResult(LeagueControlViewModel vm, string driver, int finish, int penalty = 0)
    {
        vm.ResultDriver = driver;
        vm.ResultFinishText = finish.ToString();
        vm.ResultPenaltyText = penalty.ToString();
        vm.AddResultCommand.Execute(null);
    }

    /// <summary>
    /// For a status such as "Saved: /tmp/a.csv" this returns "/tmp/a.csv"; everything after the
    /// first ": " is taken as the path.
    /// </summary>
    private static string ExportedPath(LeagueControlViewModel vm) => vm.StatusText[(vm.StatusText.IndexOf(": ") + 2)..];

    private static async Task Until(Func<bool> done)
    {
        // At most 200 tries × 50 ms = 10 s. The condition is evaluated once more in the assert, so
        // a condition with side effects, such as running a command, runs one extra time.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }
}
