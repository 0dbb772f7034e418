/*
 * Keeps a shared DiscordConnectionState in step with the cloud service's view of whether this
 * device is linked to a Discord account. RefreshStatusAsync reads the server's configuration and
 * link status once. ConnectAsync asks for an authorization URL, opens it in the browser, then
 * starts a background poll that checks link status for up to five minutes. DisconnectAsync stops
 * any poll and resets the state locally even when the server call fails. ApplyLink is the one
 * place a link-status response is mapped onto State, and StateChanged is raised after the state
 * changes so listeners can reread it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SelreFen.Models;

namespace SelreFen.Services;

public sealed class DiscordIntegrationService : IDisposable
{
    /// <summary>
    /// One client for the object's lifetime, with the device credential applied once in the
    /// constructor so every request below carries it; disposed only in Dispose.
    /// </summary>
    private readonly HttpClient _http;
    private readonly DeviceIdentityService _identity;
    /// <summary>
    /// Case-insensitive matching is a fallback; the response classes below also name their
    /// snake_case JSON properties explicitly.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Controls the single background PollAsync loop. BeginPolling replaces it, and DisconnectAsync
    /// and Dispose cancel it. Null until the first poll starts.
    /// </summary>
    private CancellationTokenSource? _pollCts;

    /// <summary>
    /// Mutable object shared with listeners: its fields are changed in place, and StateChanged
    /// tells them to read it again.
    /// </summary>
    public DiscordConnectionState State { get; } = new();
    public string DeviceId => _identity.DeviceId;
    /// <summary>
    /// Exposes the device secret, which the live-session and result services copy into their own
    /// clients' request headers.
    /// </summary>
    public string DeviceToken => _identity.DeviceSecret;
    public event EventHandler? StateChanged;

    public DiscordIntegrationService()
    {
        _http = SecurityPolicy.CreateCloudHttpClient("https://cloud-service.example", "SelreFen/0.17.6.2", TimeSpan.FromSeconds(30));
        _identity = new DeviceIdentityService();
        // The credential is attached before any request, yet each operation below still awaits
        // EnsureRegisteredAsync first.
        _identity.ApplyCredential(_http);
    }

    public async Task RefreshStatusAsync(CancellationToken token = default)
    {
        try
        {
            await _identity.EnsureRegisteredAsync(_http, token);
            using var configResponse = await _http.GetAsync("/api/discord/status", token);
            // A failure here throws, skipping the link check and landing in the catch, which
            // reports the cloud as unavailable.
            configResponse.EnsureSuccessStatusCode();
            var config = await JsonSerializer.DeserializeAsync<DiscordConfigResponse>(await configResponse.Content.ReadAsStreamAsync(token), _json, token);
            State.Configured = config?.Configured ?? false;

            using var linkResponse = await _http.GetAsync($"/api/discord/link/status?device_id={Uri.EscapeDataString(DeviceId)}", token);
            // A non-success link response is ignored: State keeps its previous link fields and
            // only the Configured flag above changes.
            if (linkResponse.IsSuccessStatusCode)
            {
                var link = await JsonSerializer.DeserializeAsync<DiscordLinkResponse>(await linkResponse.Content.ReadAsStreamAsync(token), _json, token);
                ApplyLink(link);
                // After an identity migration, an unconnected result overrides ApplyLink's text
                // with a prompt to reconnect once.
                if (_identity.MigrationOccurred && !State.Connected)
                {
                    State.Status = "SECURITY UPGRADE COMPLETE";
                    State.DisplayName = "Not connected";
                    State.Detail = "Alvinia created a new protected device identity. Reconnect Discord once to finish the security upgrade.";
                }
            }

            // Runs after the link block, so a missing configuration overwrites whatever status and
            // detail the link produced, while Connected and DisplayName keep their values.
            if (!State.Configured)
            {
                State.Status = "CLOUD SETUP REQUIRED";
                State.Detail = "Alvinia Cloud is online, but Discord credentials have not been configured on Render yet.";
            }
        }
        catch (Exception ex)
        {
            State.Status = "CLOUD UNAVAILABLE";
            State.Detail = "Could not check Discord connection: " + ex.Message;
        }
        // Raised once per refresh, on success and on failure alike.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raises StateChanged before any network wait so the screen shows progress. Returns as soon as
    /// polling starts; the outcome of authorization arrives later through StateChanged.
    /// </summary>
    public async Task ConnectAsync()
    {
        State.Status = "STARTING DISCORD…";
        State.Detail = "Requesting a secure Discord authorization link from Alvinia Cloud.";
        StateChanged?.Invoke(this, EventArgs.Empty);

        try
        {
            await _identity.EnsureRegisteredAsync(_http);
            using var response = await _http.PostAsync($"/api/discord/link/start?device_id={Uri.EscapeDataString(DeviceId)}", null);
            // The body is read before the status check so an error body can be shown to the user
            // in the detail text.
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                State.Status = "SETUP REQUIRED";
                State.Detail = "Alvinia Cloud could not start Discord linking: " + body;
                StateChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            var start = JsonSerializer.Deserialize<DiscordStartResponse>(body, _json);
            // A response that deserializes to null and one with an empty URL both end here: the
            // raw body is logged, and the throw is caught below as CONNECTION FAILED.
            if (string.IsNullOrWhiteSpace(start?.AuthorizationUrl))
            {
                App.WriteDiagnostic("Discord link/start response could not be parsed. Raw response: " + body);
                throw new InvalidDataException("Alvinia Cloud did not return a Discord authorization URL.");
            }
            // Falls back to the local DeviceId when the response omits one; used only for the log
            // line.
            App.WriteDiagnostic("Discord authorization URL received for device " + (start.DeviceId ?? DeviceId) + ".");
            SafeLauncherService.OpenDiscordAuthorization(start.AuthorizationUrl);

            State.Status = "WAITING FOR DISCORD";
            State.Detail = "Authorize Alvinia in your browser. This screen will update automatically.";
            StateChanged?.Invoke(this, EventArgs.Empty);
            // Not awaited; ConnectAsync returns while the poll runs on its own.
            BeginPolling();
        }
        catch (Exception ex)
        {
            State.Status = "CONNECTION FAILED";
            State.Detail = ex.Message;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public async Task DisconnectAsync()
    {
        // Stops any running poll before the server call and the local reset below.
        _pollCts?.Cancel();
        try { await _identity.EnsureRegisteredAsync(_http); await _http.PostAsync($"/api/discord/link/disconnect?device_id={Uri.EscapeDataString(DeviceId)}", null); }
        catch { /* The local handoff can still be removed if Cloud is temporarily unavailable. */ }
        // The reset happens whether or not the server call succeeded.
        State.Connected = false;
        State.Status = "NOT CONNECTED";
        State.DisplayName = "Not connected";
        State.DiscordUserId = "";
        State.Detail = "Discord has been disconnected from this development device.";
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Cancels and disposes the previous source before creating a new one, so pressing Connect
    /// twice leaves only the newest poll loop running.
    /// </summary>
    private void BeginPolling()
    {
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = new CancellationTokenSource();
        _ = PollAsync(_pollCts.Token);
    }

    private async Task PollAsync(CancellationToken token)
    {
        // A registration failure ends the poll before any status request is made.
        try { await _identity.EnsureRegisteredAsync(_http, token); }
        catch (Exception ex)
        {
            State.Status = "DEVICE SECURITY ERROR";
            State.Detail = ex.Message;
            StateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        // A five-minute wall-clock window; with a two-second delay per pass that is at most about
        // 150 status requests, fewer when requests take time.
        var until = DateTime.UtcNow.AddMinutes(5);
        while (!token.IsCancellationRequested && DateTime.UtcNow < until)
        {
            try
            {
                // The delay comes first, so the first status check happens two seconds after
                // polling starts; cancellation during the delay throws and returns below.
                await Task.Delay(TimeSpan.FromSeconds(2), token);
                using var response = await _http.GetAsync($"/api/discord/link/status?device_id={Uri.EscapeDataString(DeviceId)}", token);
                // A non-success response skips to the next pass without touching State.
                if (!response.IsSuccessStatusCode) continue;
                var link = await JsonSerializer.DeserializeAsync<DiscordLinkResponse>(await response.Content.ReadAsStreamAsync(token), _json, token);
                ApplyLink(link);
                StateChanged?.Invoke(this, EventArgs.Empty);
                // Stops on a connection or a server-reported error; pending and any other status
                // keep the loop going.
                if (State.Connected || string.Equals(link?.Status, "error", StringComparison.OrdinalIgnoreCase)) return;
            }
            catch (OperationCanceledException) { return; }
            catch { /* Keep polling for the configured five-minute authorization window. */ }
        }

        // Reached when the loop ends without a connection, replacing the waiting status with a
        // retry prompt.
        if (!State.Connected)
        {
            State.Status = "AUTHORIZATION EXPIRED";
            State.Detail = "Discord linking timed out. Press Connect Discord to try again.";
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Checks in order: connected, then error, then pending, then a reset. The pending and reset
    /// branches apply only when not already connected, so an unknown or pending status never clears
    /// an existing connection. A null response changes nothing.
    /// </summary>
    private void ApplyLink(DiscordLinkResponse? link)
    {
        if (link is null) return;
        if (link.Connected)
        {
            State.Connected = true;
            State.Status = "CONNECTED";
            // Prefers the global name, then the username. Example: GlobalName "" and Username
            // "racer" gives "racer"; both null gives "Discord User".
            State.DisplayName = string.IsNullOrWhiteSpace(link.GlobalName) ? (link.Username ?? "Discord User") : link.GlobalName;
            State.DiscordUserId = link.DiscordUserId ?? "";
            State.Detail = "Discord identity verified through Alvinia Cloud.";
        }
        else if (string.Equals(link.Status, "error", StringComparison.OrdinalIgnoreCase))
        {
            State.Connected = false;
            State.Status = "CONNECTION FAILED";
            State.Detail = link.Error ?? "Discord authorization failed.";
        }
        else if (!State.Connected && link.Status == "pending")
        {
            State.Status = "WAITING FOR DISCORD";
        }
        else if (!State.Connected)
        {
            State.Status = "NOT CONNECTED";
            State.DisplayName = "Not connected";
            State.DiscordUserId = "";
            State.Detail = "Connect Discord to enable Alvinia sharing features.";
        }
    }

    public void Dispose()
    {
        // Cancels the poll before disposing the client it uses.
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _http.Dispose();
    }

    private sealed class DiscordConfigResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("configured")]
        public bool Configured { get; set; }
    }

    private sealed class DiscordStartResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("authorization_url")]
        public string? AuthorizationUrl { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("device_id")]
        public string? DeviceId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("status")]
        public string? Status { get; set; }
    }

    /// <summary>
    /// Shape of the link-status response read by both RefreshStatusAsync and PollAsync; Connected
    /// stays false when the field is absent.
    /// </summary>
    private sealed class DiscordLinkResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("status")]
        public string? Status { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("connected")]
        public bool Connected { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("discord_user_id")]
        public string? DiscordUserId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("username")]
        public string? Username { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("global_name")]
        public string? GlobalName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("error")]
        public string? Error { get; set; }
    }
}
