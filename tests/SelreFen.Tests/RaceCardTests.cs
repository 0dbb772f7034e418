/*
 * Exercises the Discord link, result sharing, the live-session relay and car image capture against
 * local test servers. StartCloudAsync points SELREFEN_CLOUD_SERVICE_URL at a local CloudService,
 * and Dispose clears it after each test so the override does not carry into other tests.
 * ConnectAsync performs the link the way a user would: the app hands an address to xdg-open, the
 * script records it, and the test fetches it to approve. The capture tests start
 * IracingCarRenderer and write paint files under the Documents folder.
 */
using System.Runtime.Versioning;
using System.Security;
using System.Text;
using SelreFen.Models;
using SelreFen.Services;
using SelreFen.Stubs;

namespace SelreFen.Tests;

/// <summary>
/// The Discord relay jobs against the CloudService stand-in, and the livery capture against the
/// IracingCarRenderer stand-in. The user's browser is an xdg-open on PATH that notes the address
/// the app opens, which the test then opens as the user would.
/// </summary>
public class RaceCardTests : IDisposable
{
    /// <summary>
    /// The last address the xdg-open script was asked to open; ConnectAsync deletes it before each
    /// link and waits for it to reappear.
    /// </summary>
    private static readonly string BrowserLog = Path.Combine(TestDataFolder.Home, "browser-opened.txt");

    /// <summary>
    /// Runs once for the class before any test, and only off Windows, because it writes a POSIX
    /// shell script and sets Unix file modes.
    /// </summary>
    [UnsupportedOSPlatform("windows")]
    static RaceCardTests()
    {
        var bin = Directory.CreateDirectory(Path.Combine(TestDataFolder.Home, "bin")).FullName;
        var script = Path.Combine(bin, "xdg-open");
        // Writes to a temp file and then renames it, so a waiting test never reads a half-written
        // address.
        File.WriteAllText(script, $"#!/bin/sh\nprintf '%s' \"$1\" > '{BrowserLog}.tmp' && mv '{BrowserLog}.tmp' '{BrowserLog}'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Prepended so this script is found before any real xdg-open; PATH is process-wide and is
        // not restored.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// xUnit builds a new instance per test and disposes it afterwards, so the relay override is
    /// cleared after every test.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("SELREFEN_CLOUD_SERVICE_URL", null);

    [Fact]
    public async Task DiscordConnectsWhenTheUserApprovesAndDisconnects()
    {
        await using var cloud = await StartCloudAsync();
        using var discord = new DiscordIntegrationService();

        await ConnectAsync(discord);
        Assert.Equal("CONNECTED", discord.State.Status);
        // Only the 'Driver ' prefix is checked, not a full name.
        Assert.StartsWith("Driver ", discord.State.DisplayName);

        await discord.DisconnectAsync();
        // Status is read again after disconnecting, so the expectations also cover what a refresh
        // reports.
        await discord.RefreshStatusAsync();
        Assert.False(discord.State.Connected);
        Assert.Equal("NOT CONNECTED", discord.State.Status);
    }

    [Fact]
    public async Task DestinationsAreListedAndACardImageIsShared()
    {
        await using var cloud = await StartCloudAsync();
        // Registers one guild and channel; the share message below names both.
        cloud.AddDestination("g1", "Sunday League", "c1", "race-results");
        using var discord = new DiscordIntegrationService();
        using var telemetry = new TestTelemetry();
        using var recorder = new SessionRecorderService(telemetry, new SessionStorageService());
        using var results = new DiscordResultService(discord, recorder, new AppSettingsService());
        await ConnectAsync(discord);

        var destination = Assert.Single(await results.GetShareDestinationsAsync());
        // Arbitrary bytes after the first eight; the SharedCards check shows the image reaches the
        // relay unchanged.
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
        // Only the guild id is passed; the channel in the message comes from the destination
        // registered above.
        var (success, message) = await results.ShareRaceCardImageAsync(png, destination.GuildId);

        Assert.True(success);
        Assert.Equal("Official Alvinia Race Card shared to Sunday League • #race-results.", message);
        Assert.Equal(png, Assert.Single(cloud.SharedCards).Png);
    }

    [Fact]
    public async Task SavedSessionIsPostedToTheRelayWithItsFields()
    {
        await using var cloud = await StartCloudAsync();
        using var discord = new DiscordIntegrationService();
        using var telemetry = new TestTelemetry();
        using var recorder = new SessionRecorderService(telemetry, new SessionStorageService());
        var settings = new AppSettingsService();
        // Consents are set before DiscordResultService is built and before any telemetry arrives.
        settings.Current.AlviniaCloudTelemetrySharingConsent = true;
        settings.Current.IracingOwnDisplayNameSharingConsent = true;
        using var results = new DiscordResultService(discord, recorder, settings);
        SessionRecord? saved = null;
        // Keeps the saved session so its Id can be compared with the posted source_id.
        recorder.SessionSaved += (_, session) => saved = session;
        await ConnectAsync(discord);

        var start = DateTime.Now;
        // Twelve snapshots 250 ms apart form a running lap 1; the next snapshot completes it.
        for (var i = 0; i < 12; i++)
            telemetry.Send(new TelemetrySnapshot { Timestamp = start.AddMilliseconds(250 * i), TrackName = "Road Atlanta", CarName = "Mazda MX-5", DriverName = "Sam Driver", SessionType = "Practice", IsOnTrack = true, Lap = 1, CompletedLaps = 0, CurrentLapTime = 0.25 * i + 1, FuelGallons = 10 });
        // Completes the lap at 90.5 with fuel going from 10 to 9, which gives the expected average
        // of 1.0 per lap.
        telemetry.Send(new TelemetrySnapshot { Timestamp = start.AddSeconds(4), TrackName = "Road Atlanta", CarName = "Mazda MX-5", DriverName = "Sam Driver", SessionType = "Practice", IsOnTrack = true, Lap = 2, CompletedLaps = 1, LastLapTime = 90.5, FuelGallons = 9 });
        // The session is saved here; the relay post arrives later, hence the polling wait below.
        await recorder.FinalizeSessionAsync();

        await Eventually(() => cloud.PublishedResults.Count > 0);
        var posted = Assert.Single(cloud.PublishedResults);
        Assert.Equal(discord.DeviceId, posted.DeviceId);
        // The "N" format is 32 hex digits without hyphens.
        Assert.Equal(saved!.Id.ToString("N"), posted.Result.GetProperty("source_id").GetString());
        Assert.Equal("Road Atlanta", posted.Result.GetProperty("track").GetString());
        Assert.Equal("Sam Driver", posted.Result.GetProperty("driver_name").GetString());
        Assert.Equal("Practice", posted.Result.GetProperty("session_type").GetString());
        Assert.Equal(1, posted.Result.GetProperty("laps").GetInt32());
        Assert.Equal(90.5, posted.Result.GetProperty("best_lap").GetDouble());
        // Compared to six decimal places to allow for floating-point error in the fuel average.
        Assert.Equal(1.0, posted.Result.GetProperty("average_fuel_per_lap").GetDouble(), 6);
    }

    [Fact]
    public async Task LiveSessionIsUpdatedWhileDrivingAndClearedAtTheEnd()
    {
        await using var cloud = await StartCloudAsync();
        using var discord = new DiscordIntegrationService();
        using var telemetry = new TestTelemetry();
        var settings = new AppSettingsService();
        settings.Current.AlviniaCloudTelemetrySharingConsent = true;
        using var live = new DiscordLiveSessionService(telemetry, discord, settings);
        await ConnectAsync(discord);

        // A single snapshot is enough for a live session keyed by the device id to appear.
        telemetry.Send(new TelemetrySnapshot { TrackName = "Spa", CarName = "Porsche 911 GT3 R", Lap = 4, Position = 3, SpeedMph = 151.5, FlagText = "GREEN" });
        await Eventually(() => cloud.LiveSession(discord.DeviceId) is not null);
        var session = cloud.LiveSession(discord.DeviceId)!.Value;
        Assert.Equal("Spa", session.GetProperty("track").GetString());
        Assert.Equal(3, session.GetProperty("position").GetInt32());
        Assert.Equal(151.5, session.GetProperty("speed_mph").GetDouble());

        // Waiting means the sim has dropped out, and that must remove the live session.
        telemetry.Status(TelemetryConnectionState.Waiting);
        await Eventually(() => cloud.LiveSession(discord.DeviceId) is null);

        // Leaving Live while an update is still on its way clears the session after the update.
        using var nextTelemetry = new TestTelemetry();
        // A second live service on the same Discord link; Status follows Send with no pause, so
        // the clear is issued while the Monza update may still be in flight.
        using var next = new DiscordLiveSessionService(nextTelemetry, discord, settings);
        nextTelemetry.Send(new TelemetrySnapshot { TrackName = "Monza" });
        nextTelemetry.Status(TelemetryConnectionState.Waiting);
        // A fixed wait instead of Eventually: null may already hold before the late update lands,
        // so polling could pass too early.
        await Task.Delay(1000);
        Assert.Null(cloud.LiveSession(discord.DeviceId));
    }

    [Fact]
    public async Task RelayAddressOverrideIsLoopbackOnlyAndNeverReplacesTheLicenceServer()
    {
        await using var cloud = await StartCloudAsync();

        // The licence client keeps its fixed base address even though StartCloudAsync has set the
        // override.
        using (var licence = SecurityPolicy.CreateCloudHttpClient(EntitlementService.AlviniaCloudBaseUrl, "SelreFen/0.17.6.2", TimeSpan.FromSeconds(1)))
            Assert.Equal("https://license-cloud.example/", licence.BaseAddress!.AbsoluteUri);
        // The relay client's default address is replaced by the local override.
        using (var relay = SecurityPolicy.CreateCloudHttpClient("https://cloud-service.example", "SelreFen/0.17.6.2", TimeSpan.FromSeconds(1)))
            Assert.Equal(cloud.Address, relay.BaseAddress);

        // A non-loopback override must be refused with SecurityException rather than used.
        Environment.SetEnvironmentVariable("SELREFEN_CLOUD_SERVICE_URL", "http://relay.example:8080");
        Assert.Throws<SecurityException>(() => SecurityPolicy.CreateCloudHttpClient("https://cloud-service.example", "SelreFen/0.17.6.2", TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public async Task CaptureReturnsTheRendererPngDrawnWithTheSessionsPaint()
    {
        await using var renderer = await IracingCarRenderer.StartAsync();
        // A complete 1x1 TGA: the header plus three bytes for the one pixel.
        var session = PaintedSession(TgaHeader().Concat(new byte[] { 0, 0, 255 }).ToArray());

        // requireSyncedPaint demands a local paint file; PaintedSession supplies one, so the
        // capture succeeds.
        var (png, reason) = await new IracingCarImageCaptureService().TryCaptureAsync(session, requireSyncedPaint: true);

        Assert.NotNull(png);
        // Only the PNG signature is checked, not the pixels.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, png![..8]);
        // The reason names the paint file, whose number matches IracingCustomerId 4242.
        Assert.Equal("Captured iRacing's 3D car with your local personal paint (car_4242.tga).", reason);
    }

    [Fact]
    public async Task CaptureIsRefusedWhenTheRendererAnswersWithoutAPng()
    {
        await using var renderer = await IracingCarRenderer.StartAsync();
        // The paint file is text, not a TGA, so the renderer answers without a usable PNG.
        var session = PaintedSession(Encoding.ASCII.GetBytes("this paint file is not a targa image at all"));

        // Without requireSyncedPaint, so the refusal comes from the renderer's reply and not from
        // the paint check.
        var (png, reason) = await new IracingCarImageCaptureService().TryCaptureAsync(session);

        Assert.Null(png);
        Assert.StartsWith("iRacing renderer responded, but did not supply a usable PNG.", reason);
    }

    [Fact]
    public async Task BackgroundCaptureNeedsASyncedPaintWhileAManualOneWarnsWithout()
    {
        await using var renderer = await IracingCarRenderer.StartAsync();
        // No paint file is written for this car path, so no local TGA can match.
        var session = new SessionRecord { IracingCustomerId = 77, CarPath = "unpainted car", CarNumber = "7" };
        var capture = new IracingCarImageCaptureService();

        // The same session is captured both ways: the background call refuses, while the manual
        // call still returns an image with a warning in the reason.
        var background = await capture.TryCaptureAsync(session, requireSyncedPaint: true);
        var manual = await capture.TryCaptureAsync(session);

        Assert.Null(background.Png);
        Assert.StartsWith("No matching local custom TGA was found.", background.Reason);
        Assert.NotNull(manual.Png);
        Assert.StartsWith("Captured iRacing's 3D car design (NOT a confirmed", manual.Reason);
    }

    private static async Task<CloudService> StartCloudAsync()
    {
        var cloud = await CloudService.StartAsync();
        // Set before any service under test is constructed; every test calls this first.
        Environment.SetEnvironmentVariable("SELREFEN_CLOUD_SERVICE_URL", cloud.Address.AbsoluteUri);
        return cloud;
    }

    /// <summary>Starts the link, opens the address the app handed the browser, and waits for the poll.</summary>
    private static async Task ConnectAsync(DiscordIntegrationService discord)
    {
        // Removes the previous test's address, so the wait below sees only this link's address.
        File.Delete(BrowserLog);
        await discord.ConnectAsync();
        await Eventually(() => File.Exists(BrowserLog));
        using var browser = new HttpClient();
        (await browser.GetAsync(File.ReadAllText(BrowserLog))).EnsureSuccessStatusCode();
        await Eventually(() => discord.State.Connected);
    }

    /// <summary>A session whose personal paint (older than a sync in progress) holds these bytes.</summary>
    private static SessionRecord PaintedSession(byte[] paint)
    {
        // The folder name must equal CarPath below for the capture service to find the file.
        var folder = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "iRacing", "paint", "testcar gt3")).FullName;
        // The file name carries the same customer id that is set on the returned session.
        var file = Path.Combine(folder, "car_4242.tga");
        File.WriteAllBytes(file, paint);
        // Set after writing, because writing the bytes updates the timestamp.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-1));
        return new SessionRecord { IracingCustomerId = 4242, CarPath = "testcar gt3", CarNumber = "42" };
    }

    /// <summary>An uncompressed 1x1 24-bit TGA header.</summary>
    private static byte[] TgaHeader() => new byte[] { 0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 1, 0, 24, 0 };

    private static async Task Eventually(Func<bool> condition)
    {
        // Polls every 50 ms up to 200 times (about 10 s), then asserts once more, so a timeout
        // fails on the condition's final value.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// A telemetry source driven by hand: Send and Status raise the events the services subscribe
    /// to, synchronously on the caller's thread.
    /// </summary>
    private sealed class TestTelemetry : ITelemetryProvider
    {
        public event EventHandler<TelemetrySnapshot>? SnapshotReceived;
        /// <summary>
        /// HUD frames are never raised; the empty accessors discard any subscription.
        /// </summary>
        public event EventHandler<HudTelemetryFrame>? HudFrameReceived { add { } remove { } }
        public event EventHandler<TelemetryStatusEventArgs>? StatusChanged;
        public string Name => "Test";
        /// <summary>
        /// Always reports connected, so services treat it as live from the start.
        /// </summary>
        public bool IsConnected => true;
        public string StatusText => "Live";
        public void Start() { }
        public void Stop() { }
        public void Dispose() { }
        public void Send(TelemetrySnapshot snapshot) => SnapshotReceived?.Invoke(this, snapshot);
        public void Status(TelemetryConnectionState state) => StatusChanged?.Invoke(this, new TelemetryStatusEventArgs(state, state.ToString()));
    }
}
