/*
 * Sends live telemetry snapshots to the cloud service while the device is linked to Discord and
 * the user has consented to sharing, and clears the published session when telemetry leaves the
 * Live state. OnSnapshot lets through at most one publish attempt every five seconds, and a
 * one-slot semaphore lets only one publish or clear run at a time. A flag set by a successful
 * publish tells ClearAsync whether there is anything to clear.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SelreFen.Models;

namespace SelreFen.Services;

public sealed class DiscordLiveSessionService : IDisposable
{
    private readonly ITelemetryProvider _telemetry;
    private readonly DiscordIntegrationService _discord;
    private readonly AppSettingsService _appSettings;
    private readonly HttpClient _http;
    /// <summary>
    /// One-slot gate shared by publish and clear: a publish skips when it is taken, a clear waits
    /// for it.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// MinValue lets the very first snapshot pass the five-second check.
    /// </summary>
    private DateTime _lastSentUtc = DateTime.MinValue;
    private bool _disposed;
    private bool _sessionPublished;

    public DiscordLiveSessionService(ITelemetryProvider telemetry, DiscordIntegrationService discord, AppSettingsService appSettings)
    {
        _telemetry = telemetry;
        _discord = discord;
        _appSettings = appSettings;
        _http = SecurityPolicy.CreateCloudHttpClient("https://cloud-service.example", "SelreFen/0.17.6.2", TimeSpan.FromSeconds(15));
        // The header value is read once here from the integration service and reused for every
        // request.
        _http.DefaultRequestHeaders.TryAddWithoutValidation(DeviceIdentityService.DeviceTokenHeader, _discord.DeviceToken);
        _telemetry.SnapshotReceived += OnSnapshot;
        _telemetry.StatusChanged += OnTelemetryStatusChanged;
    }

    private void OnTelemetryStatusChanged(object? sender, TelemetryStatusEventArgs e)
    {
        // Any state other than Live triggers a clear; ClearAsync itself does nothing when no
        // session was published.
        if (_disposed || e.State == TelemetryConnectionState.Live) return;
        _ = ClearAsync();
    }

    private void OnSnapshot(object? sender, TelemetrySnapshot snapshot)
    {
        if (_disposed || !_discord.State.Connected || !_appSettings.Current.AlviniaCloudTelemetrySharingConsent) return;
        // The timestamp is set before the publish runs, so a failed or skipped send still waits
        // five seconds. Example: snapshots at 0 s, 3 s and 6 s send at 0 s and 6 s.
        if (DateTime.UtcNow - _lastSentUtc < TimeSpan.FromSeconds(5)) return;
        _lastSentUtc = DateTime.UtcNow;
        _ = PublishAsync(snapshot);
    }

    private async Task PublishAsync(TelemetrySnapshot s)
    {
        // Zero timeout: if a clear or an earlier publish holds the gate, this snapshot is dropped
        // rather than queued.
        if (!await _sendGate.WaitAsync(0)) return;
        try
        {
            var payload = new
            {
                track = s.TrackName,
                car = s.CarName,
                lap = s.Lap,
                position = s.Position,
                current_lap = s.CurrentLapTime,
                best_lap = s.BestLapTime,
                delta = s.Delta,
                speed_mph = s.SpeedMph,
                gear = s.Gear,
                rpm = s.Rpm,
                fuel_gallons = s.FuelGallons,
                fuel_laps = s.FuelLapsRemaining,
                incidents = s.IncidentCount,
                flag = s.FlagText,
                track_temp_f = s.TrackTempF,
                laps_remaining = s.SessionLapsRemaining
            };
            using var response = await _http.PostAsJsonAsync($"/api/discord/session/update?device_id={Uri.EscapeDataString(_discord.DeviceId)}", payload);
            if (!response.IsSuccessStatusCode)
            {
                App.WriteDiagnostic($"Discord live session publish returned {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
                return;
            }
            // Only a success response marks the session as published; failures leave the flag as
            // it was.
            _sessionPublished = true;
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Discord live session publish failed: " + ex.Message);
        }
        finally { _sendGate.Release(); }
    }

    public async Task ClearAsync()
    {
        if (_disposed) return;
        // Waits for a publish still in flight, so its update can never reach the cloud after the
        // clear.
        await _sendGate.WaitAsync();
        try
        {
            // Clears only when something was actually published, so repeated non-Live status
            // changes send a single clear. The flag is reset before the call, so a clear that
            // fails is not sent again.
            if (!_sessionPublished) return;
            _sessionPublished = false;
            using var response = await _http.PostAsync($"/api/discord/session/clear?device_id={Uri.EscapeDataString(_discord.DeviceId)}", null);
            if (!response.IsSuccessStatusCode)
            {
                App.WriteDiagnostic($"Discord live session clear returned {(int)response.StatusCode}.");
            }
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Discord live session clear failed: " + ex.Message);
        }
        finally { _sendGate.Release(); }
    }

    public void Dispose()
    {
        // Repeated calls return here, so the handlers are removed and the client disposed once.
        // After this, ClearAsync returns at once.
        if (_disposed) return;
        _disposed = true;
        _telemetry.SnapshotReceived -= OnSnapshot;
        _telemetry.StatusChanged -= OnTelemetryStatusChanged;
        _http.Dispose();
    }
}
