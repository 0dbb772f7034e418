/*
 * Publishes finished sessions and race cards to Discord through the cloud service and lists the
 * Discord servers a card can be sent to. Each saved session is published automatically when the
 * device is linked and cloud sharing consent is on; PublishAsync can also be called directly and
 * checks those conditions again. The two share methods never throw: they return a success flag
 * with a user-facing message, taking guild and channel names or a detail field from the JSON body
 * when present. GetShareDestinationsAsync reports failures through LastDestinationError, which it
 * resets on each call.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using SelreFen.Models;

namespace SelreFen.Services;

public sealed class DiscordResultService : IDisposable
{
    private readonly DiscordIntegrationService _discord;
    private readonly SessionRecorderService _recorder;
    private readonly AppSettingsService _appSettings;
    private readonly HttpClient _http;
    private bool _disposed;
    /// <summary>
    /// Raised only after the server accepts a result.
    /// </summary>
    public event EventHandler? ResultPublished;
    /// <summary>
    /// Message from the latest destination lookup; empty after a successful lookup or when not
    /// connected.
    /// </summary>
    public string LastDestinationError { get; private set; } = string.Empty;

    public DiscordResultService(DiscordIntegrationService discord, SessionRecorderService recorder, AppSettingsService appSettings)
    {
        _discord = discord;
        _recorder = recorder;
        _appSettings = appSettings;
        _http = SecurityPolicy.CreateCloudHttpClient("https://cloud-service.example", "SelreFen/0.17.6.2", TimeSpan.FromSeconds(20));
        // Device token read once from the integration service and sent on every request from this
        // client.
        _http.DefaultRequestHeaders.TryAddWithoutValidation(DeviceIdentityService.DeviceTokenHeader, _discord.DeviceToken);
        _recorder.SessionSaved += OnSessionSaved;
    }

    private void OnSessionSaved(object? sender, SessionRecord session)
    {
        // The same checks run again inside PublishAsync. Not awaited, so a failed publish is only
        // logged.
        if (_disposed || !_discord.State.Connected || !_appSettings.Current.AlviniaCloudTelemetrySharingConsent) return;
        _ = PublishAsync(session);
    }

    public async Task<bool> PublishAsync(SessionRecord session)
    {
        if (_disposed || !_discord.State.Connected || !_appSettings.Current.AlviniaCloudTelemetrySharingConsent) return false;
        try
        {
            var payload = new
            {
                source_id = session.Id.ToString("N"),
                started_utc = session.Date.ToUniversalTime().ToString("O"),
                track = session.Track,
                car = session.Car,
                driver_name = _appSettings.Current.IracingOwnDisplayNameSharingConsent ? session.DriverName : _appSettings.Current.RacerDisplayName,
                session_type = session.SessionType,
                laps = session.Laps,
                best_lap = session.BestLap,
                average_lap = session.AverageLap,
                starting_position = session.StartingPosition,
                finishing_position = session.FinishingPosition,
                incidents = session.Incidents,
                strength_of_field = session.StrengthOfField,
                split_number = session.SplitNumber,
                split_count = session.SplitCount,
                consistency = session.Consistency,
                average_fuel_per_lap = session.AverageFuelPerLap
            };
            using var response = await _http.PostAsJsonAsync($"/api/discord/result/publish?device_id={Uri.EscapeDataString(_discord.DeviceId)}", payload);
            if (!response.IsSuccessStatusCode)
            {
                App.WriteDiagnostic($"Discord result publish returned {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
                return false;
            }
            ResultPublished?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception ex) { App.WriteDiagnostic("Discord result publish failed: " + ex.Message); return false; }
    }

    public async Task<System.Collections.Generic.IReadOnlyList<DiscordShareDestination>> GetShareDestinationsAsync()
    {
        LastDestinationError = string.Empty;
        // When disconnected, the list is empty and LastDestinationError stays empty.
        if (_disposed || !_discord.State.Connected) return Array.Empty<DiscordShareDestination>();
        try
        {
            using var response = await _http.GetAsync($"/api/discord/share/destinations?device_id={Uri.EscapeDataString(_discord.DeviceId)}");
            if (!response.IsSuccessStatusCode)
            {
                var failureBody = await response.Content.ReadAsStringAsync();
                App.WriteDiagnostic($"Discord destination lookup returned {(int)response.StatusCode}: {failureBody}");
                // Uses the server's detail text when the body is JSON with a string detail; any
                // parse or type failure falls through to the generic message below.
                try
                {
                    using var detailDocument = System.Text.Json.JsonDocument.Parse(failureBody);
                    if (detailDocument.RootElement.TryGetProperty("detail", out var detailElement))
                        LastDestinationError = detailElement.GetString() ?? string.Empty;
                }
                catch { }
                if (string.IsNullOrWhiteSpace(LastDestinationError))
                    LastDestinationError = "Alvinia Cloud could not load your Discord server destinations.";
                return Array.Empty<DiscordShareDestination>();
            }
            var result = await response.Content.ReadFromJsonAsync<DestinationsResponse>();
            // A body of JSON null deserializes to null and becomes an empty list.
            return result is null ? Array.Empty<DiscordShareDestination>() : result.Destinations;
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Discord destination lookup failed: " + ex.Message);
            LastDestinationError = "Could not reach Alvinia Cloud to load Discord servers.";
            return Array.Empty<DiscordShareDestination>();
        }
    }

    public async Task<(bool Success, string Message)> ShareLatestRaceCardAsync(string? guildId = null)
    {
        if (_disposed) return (false, "Discord sharing is unavailable while Alvinia is closing.");
        if (!_discord.State.Connected) return (false, "Connect Discord in Settings first.");
        if (!_appSettings.Current.AlviniaCloudTelemetrySharingConsent)
            return (false, "Enable Alvinia Cloud telemetry/results sharing in Privacy Controls first.");

        try
        {
            var path = $"/api/discord/share/racecard?device_id={Uri.EscapeDataString(_discord.DeviceId)}";
            // The guild id is added only when given; otherwise the query carries just the device
            // id.
            if (!string.IsNullOrWhiteSpace(guildId)) path += $"&guild_id={Uri.EscapeDataString(guildId)}";
            using var response = await _http.PostAsync(path, null);
            var body = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    using var document = System.Text.Json.JsonDocument.Parse(body);
                    var guild = document.RootElement.TryGetProperty("guild_name", out var guildProperty) ? guildProperty.GetString() : null;
                    var channel = document.RootElement.TryGetProperty("channel_name", out var channelProperty) ? channelProperty.GetString() : null;
                    // Both names are needed for the detailed message. Example: guild "Team" and
                    // channel "results" gives "Race card shared to Team • #results.".
                    if (!string.IsNullOrWhiteSpace(guild) && !string.IsNullOrWhiteSpace(channel))
                        return (true, $"Race card shared to {guild} • #{channel}.");
                }
                catch { /* A successful response without metadata still means the card reached Discord. */ }
                return (true, "Race card shared to Discord.");
            }
            // Failure path: a detail field wins; otherwise the status code is shown, for example
            // 403 gives "Share failed (403).".
            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(body);
                if (document.RootElement.TryGetProperty("detail", out var detail))
                    return (false, detail.GetString() ?? "Discord rejected the race card share.");
            }
            catch { }
            return (false, $"Share failed ({(int)response.StatusCode}).");
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Share to Discord failed: " + ex.Message);
            return (false, "Could not reach Alvinia Cloud. Try again in a moment.");
        }
    }

    public async Task<(bool Success, string Message)> ShareRaceCardImageAsync(byte[] pngBytes, string? guildId = null)
    {
        if (_disposed) return (false, "Discord sharing is unavailable while Alvinia is closing.");
        if (!_discord.State.Connected) return (false, "Connect Discord in Settings first.");
        if (pngBytes is null || pngBytes.Length == 0) return (false, "The Race Card image could not be generated.");
        // 8 * 1024 * 1024 is 8,388,608 bytes; a larger image is rejected before any upload.
        if (pngBytes.Length > 8 * 1024 * 1024) return (false, "The Race Card image is too large to upload.");
        try
        {
            var path = $"/api/discord/share/racecard-image?device_id={Uri.EscapeDataString(_discord.DeviceId)}";
            if (!string.IsNullOrWhiteSpace(guildId)) path += $"&guild_id={Uri.EscapeDataString(guildId)}";
            using var form = new MultipartFormDataContent();
            using var image = new ByteArrayContent(pngBytes);
            image.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            // Sent as a multipart part named "file" with a fixed file name and the PNG content
            // type.
            form.Add(image, "file", "alvinia-race-card.png");
            using var response = await _http.PostAsync(path, form);
            var body = await response.Content.ReadAsStringAsync();
            // A 404 is checked before the success test and reported as the PNG endpoint being
            // absent on the server, with its own message instead of a detail.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                App.WriteDiagnostic("Race Card PNG endpoint is missing from Alvinia Cloud.");
                return (false, "Alvinia Cloud needs the Race Card PNG update before Discord sharing can continue.");
            }
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    using var document = System.Text.Json.JsonDocument.Parse(body);
                    var guild = document.RootElement.TryGetProperty("guild_name", out var guildProperty) ? guildProperty.GetString() : null;
                    var channel = document.RootElement.TryGetProperty("channel_name", out var channelProperty) ? channelProperty.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(guild) && !string.IsNullOrWhiteSpace(channel))
                        return (true, $"Official Alvinia Race Card shared to {guild} • #{channel}.");
                }
                catch { /* A successful response without metadata still means the card reached Discord. */ }
                return (true, "Official Alvinia Race Card shared to Discord.");
            }
            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(body);
                if (document.RootElement.TryGetProperty("detail", out var detail))
                    return (false, detail.GetString() ?? "Discord rejected the Race Card image.");
            }
            catch { }
            return (false, $"Share failed ({(int)response.StatusCode}).");
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Race Card image share failed: " + ex.Message);
            return (false, "Could not reach Alvinia Cloud. Try again in a moment.");
        }
    }

    /// <summary>
    /// Repeated calls return early; the handler is removed before the client is disposed, so no new
    /// automatic publishes start.
    /// </summary>
    public void Dispose() { if (_disposed) return; _disposed = true; _recorder.SessionSaved -= OnSessionSaved; _http.Dispose(); }

    /// <summary>
    /// A body without a destinations field leaves the empty list from the initializer.
    /// </summary>
    private sealed class DestinationsResponse
    {
        [JsonPropertyName("destinations")] public System.Collections.Generic.List<DiscordShareDestination> Destinations { get; set; } = new();
    }
}
