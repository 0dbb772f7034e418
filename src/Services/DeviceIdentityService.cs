using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelreFen.Services;

/// <summary>
/// This PC's identity for the cloud services: a device id and a secret kept in the data folder,
/// sent as the device token header and registered with each service before its first call.
/// </summary>
public sealed class DeviceIdentityService
{
    public const string DeviceTokenHeader = "X-Alvinia-Device-Token";
    private readonly HashSet<string> _registeredHosts = new(StringComparer.OrdinalIgnoreCase);

    public string DeviceId { get; }
    public string DeviceSecret { get; }
    /// <summary>True when an older identity without a secret was replaced by a new one.</summary>
    public bool MigrationOccurred { get; }

    public DeviceIdentityService()
    {
        SecurityPolicy.EnsureDataRoot();
        var path = SecurityPolicy.DataPath("device-identity.json");
        StoredIdentity? stored = null;
        try
        {
            if (File.Exists(path))
                stored = JsonSerializer.Deserialize<StoredIdentity>(SecurityPolicy.ReadTextFile(path, 4096));
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Device identity could not be read: " + ex.Message);
        }

        if (stored is { DeviceId.Length: > 0, DeviceSecret.Length: > 0 })
        {
            DeviceId = stored.DeviceId;
            DeviceSecret = stored.DeviceSecret;
            return;
        }

        MigrationOccurred = stored is not null;
        DeviceId = Guid.NewGuid().ToString("N");
        DeviceSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        SecurityPolicy.AtomicWriteText(path, JsonSerializer.Serialize(new StoredIdentity { DeviceId = DeviceId, DeviceSecret = DeviceSecret }));
    }

    public void ApplyCredential(HttpClient http)
    {
        http.DefaultRequestHeaders.Remove(DeviceTokenHeader);
        http.DefaultRequestHeaders.TryAddWithoutValidation(DeviceTokenHeader, DeviceSecret);
    }

    /// <summary>Registers this device once per service host; a refusal throws.</summary>
    public async Task EnsureRegisteredAsync(HttpClient http, CancellationToken cancellationToken = default)
    {
        var host = http.BaseAddress?.Authority ?? string.Empty;
        if (_registeredHosts.Contains(host)) return;
        using var response = await http.PostAsJsonAsync("/api/devices/register",
            new { device_id = DeviceId, device_secret = DeviceSecret }, cancellationToken);
        response.EnsureSuccessStatusCode();
        _registeredHosts.Add(host);
    }

    private sealed class StoredIdentity
    {
        [JsonPropertyName("device_id")] public string DeviceId { get; set; } = "";
        [JsonPropertyName("device_secret")] public string DeviceSecret { get; set; } = "";
    }
}
