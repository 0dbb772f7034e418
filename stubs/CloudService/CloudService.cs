// Replaces the Discord relay cloud (https://cloud-service.example) that DiscordIntegrationService,
// DiscordResultService and DiscordLiveSessionService call, with the device registration that
// DeviceIdentityService sends before their first call.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace SelreFen.Stubs;

/// <summary>
/// A loopback relay that keeps registered devices, Discord links, the configured share
/// destinations and everything posted to it in memory. A link is started by a device and
/// approved by opening the address the start answer gives, which stands in for Discord's own
/// authorization page. Every relay call but the configuration check needs a registered device
/// whose token matches its device_id; sharing and posting need a linked one.
/// </summary>
public sealed class CloudService : IAsyncDisposable
{
    private const string DeviceTokenHeader = "X-Alvinia-Device-Token";
    private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
    private readonly WebApplication _app;
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _deviceSecrets = new();
    private readonly Dictionary<string, string> _pendingLinks = new();
    private readonly Dictionary<string, DiscordUser> _links = new();
    private readonly List<Destination> _destinations = new();
    private readonly List<PostedResult> _results = new();
    private readonly List<SharedCard> _cards = new();
    private readonly Dictionary<string, JsonElement> _liveSessions = new();
    private int _approvals;

    public Uri Address { get; private set; } = null!;

    private CloudService(WebApplication app) => _app = app;

    public static async Task<CloudService> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var service = new CloudService(builder.Build());
        service.Map();
        await service._app.StartAsync();
        service.Address = new Uri(service._app.Urls.First() + "/");
        return service;
    }

    /// <summary>What a server manager's setup in Discord does: offers a channel for sharing.</summary>
    public void AddDestination(string guildId, string guildName, string channelId, string channelName)
    {
        lock (_gate) _destinations.Add(new Destination(guildId, guildName, channelId, channelName));
    }

    public IReadOnlyList<PostedResult> PublishedResults { get { lock (_gate) return _results.ToList(); } }
    public IReadOnlyList<SharedCard> SharedCards { get { lock (_gate) return _cards.ToList(); } }

    public JsonElement? LiveSession(string deviceId)
    {
        lock (_gate) return _liveSessions.TryGetValue(deviceId, out var session) ? session : null;
    }

    private void Map()
    {
        _app.MapPost("/api/devices/register", async (HttpContext context) =>
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body);
            var id = Text(body, "device_id");
            var secret = Text(body, "device_secret");
            if (id.Length == 0 || secret.Length == 0) return Detail(400, "device_id and device_secret are required.");
            lock (_gate)
            {
                if (_deviceSecrets.TryGetValue(id, out var known) && known != secret)
                    return Detail(409, "This device id is registered with another secret.");
                _deviceSecrets[id] = secret;
            }
            return Results.Json(new { registered = true });
        });

        _app.MapGet("/api/discord/status", () => Results.Json(new { configured = true }));

        _app.MapPost("/api/discord/link/start", (HttpContext context) => Call(context, false, device =>
        {
            var state = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
            _pendingLinks[state] = device;
            return Results.Json(new { authorization_url = new Uri(Address, "discord/approve?state=" + state).AbsoluteUri, device_id = device, status = "pending" });
        }));

        _app.MapGet("/discord/approve", (string? state) =>
        {
            lock (_gate)
            {
                if (state is null || !_pendingLinks.Remove(state, out var device))
                    return Results.Text("This Discord authorization link is unknown or was already used.", "text/plain", statusCode: 404);
                var number = ++_approvals;
                // No Discord account is consulted here: the user is made up from a running
                // approval count, so the first approval links id 100000000000000001, driver1 and
                // Driver 1, and each later one counts up.
                _links[device] = new DiscordUser((100000000000000000L + number).ToString(), "driver" + number, "Driver " + number);
            }
            return Results.Text("Discord is linked to SelreFen. You can close this tab.", "text/plain");
        });

        _app.MapGet("/api/discord/link/status", (HttpContext context) => Call(context, false, device =>
            _links.TryGetValue(device, out var user)
                ? Results.Json(new { status = "connected", connected = true, discord_user_id = user.Id, username = user.Username, global_name = user.GlobalName })
                : Results.Json(new { status = _pendingLinks.ContainsValue(device) ? "pending" : "not_connected", connected = false })));

        _app.MapPost("/api/discord/link/disconnect", (HttpContext context) => Call(context, false, device =>
        {
            _links.Remove(device);
            _liveSessions.Remove(device);
            foreach (var state in _pendingLinks.Where(x => x.Value == device).Select(x => x.Key).ToList()) _pendingLinks.Remove(state);
            return Results.Json(new { status = "not_connected", connected = false });
        }));

        _app.MapGet("/api/discord/share/destinations", (HttpContext context) => Call(context, true, _ =>
            Results.Json(new { destinations = _destinations.Select(d => new { guild_id = d.GuildId, guild_name = d.GuildName, channel_id = d.ChannelId, channel_name = d.ChannelName }) })));

        _app.MapPost("/api/discord/result/publish", async (HttpContext context) =>
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body);
            return Call(context, true, device =>
            {
                _results.Add(new PostedResult(device, body));
                return Results.Json(new { id = _results.Count });
            });
        });

        _app.MapPost("/api/discord/share/racecard", (HttpContext context, string? guild_id) => Call(context, true, device =>
        {
            if (!_results.Any(r => r.DeviceId == device)) return Detail(409, "Publish a race result before sharing its card.");
            return Share(device, guild_id, null);
        }));

        _app.MapPost("/api/discord/share/racecard-image", async (HttpContext context, string? guild_id) =>
        {
            var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
            var file = form?.Files["file"];
            byte[]? png = null;
            if (file is not null && file.Length <= 8 * 1024 * 1024)
            {
                using var buffer = new MemoryStream();
                await file.CopyToAsync(buffer);
                png = buffer.ToArray();
            }
            return Call(context, true, device => png is null || png.Length < PngSignature.Length || !png.AsSpan(0, PngSignature.Length).SequenceEqual(PngSignature)
                ? Detail(400, "Upload one PNG image of at most 8 MiB as 'file'.")
                : Share(device, guild_id, png));
        });

        _app.MapPost("/api/discord/session/update", async (HttpContext context) =>
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body);
            return Call(context, true, device =>
            {
                _liveSessions[device] = body;
                return Results.Json(new { status = "live" });
            });
        });

        _app.MapPost("/api/discord/session/clear", (HttpContext context) => Call(context, false, device =>
            Results.Json(new { status = _liveSessions.Remove(device) ? "cleared" : "none" })));
    }

    /// <summary>Runs a relay call for the device the request names, under the lock.</summary>
    private IResult Call(HttpContext context, bool needsLink, Func<string, IResult> handle)
    {
        var device = context.Request.Query["device_id"].ToString();
        var token = context.Request.Headers[DeviceTokenHeader].ToString();
        lock (_gate)
        {
            if (!_deviceSecrets.TryGetValue(device, out var secret) || secret != token)
                return Detail(401, "Unknown device or device token.");
            if (needsLink && !_links.ContainsKey(device))
                return Detail(403, "Connect Discord first.");
            return handle(device);
        }
    }

    /// <summary>
    /// Without a guild id the only destination is used; several need a choice.
    /// </summary>
    private IResult Share(string device, string? guildId, byte[]? png)
    {
        var destination = string.IsNullOrWhiteSpace(guildId)
            ? _destinations.Count == 1 ? _destinations[0] : null
            : _destinations.FirstOrDefault(d => d.GuildId == guildId);
        if (destination is null)
            return Detail(400, _destinations.Count == 0 ? "No configured Alvinia server found." : "Choose one of your Discord servers.");
        _cards.Add(new SharedCard(device, destination.GuildId, destination.ChannelId, png));
        return Results.Json(new { guild_name = destination.GuildName, channel_name = destination.ChannelName });
    }

    private static IResult Detail(int status, string detail) => Results.Json(new { detail }, statusCode: status);

    private static string Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private sealed record DiscordUser(string Id, string Username, string GlobalName);
    private sealed record Destination(string GuildId, string GuildName, string ChannelId, string ChannelName);
    public sealed record PostedResult(string DeviceId, JsonElement Result);
    public sealed record SharedCard(string DeviceId, string GuildId, string ChannelId, byte[]? Png);
}
