/*
 * Pairs this device with a remote race service through a device-code flow. It keeps the resulting
 * bearer token encrypted for the current Windows user and uploads filtered session summaries.
 * BeginLinkAsync returns the codes, and PollAsync exchanges the device code but does not store any
 * token it gets back; SaveToken does that. Authorized reads the token for each request, so status,
 * upload and revoke calls throw until a token is stored. ReadAsync turns any non-success status or
 * null body into an exception.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelreFen.Models;

namespace SelreFen.Services;

public sealed class RaceCenterLinkService
{
    /// <summary>
    /// One client is shared by all instances, with a 20-second timeout; relative request paths
    /// resolve against its base address.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri("https://racecenter.example/"),
        Timeout = TimeSpan.FromSeconds(20)
    };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly string CredentialPath = SecurityPolicy.DataPath("profile", "racecenter-device.dat");

    /// <summary>
    /// True only when a token can be read and decrypted, because LoadToken returns "" on any
    /// failure.
    /// </summary>
    public static bool HasLocalPairing => !string.IsNullOrEmpty(LoadToken());
    public sealed class LinkStart
    {
        [JsonPropertyName("device_code")] public string DeviceCode { get; set; } = "";
        [JsonPropertyName("user_code")] public string UserCode { get; set; } = "";
        [JsonPropertyName("verification_url")] public string VerificationUrl { get; set; } = "";
    }

    public sealed class LinkPoll
    {
        /// <summary>
        /// Stays "pending" when the response leaves the field out.
        /// </summary>
        public string Status { get; set; } = "pending";
        [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
        [JsonPropertyName("private_history_allowed")] public bool PrivateHistoryAllowed { get; set; }
    }

    public sealed class DeviceStatus
    {
        public bool Connected { get; set; }
        public string Handle { get; set; } = "";
        [JsonPropertyName("session_count")] public int SessionCount { get; set; }
        [JsonPropertyName("can_upload_private_history")] public bool CanUploadPrivateHistory { get; set; }
    }

    public async Task<LinkStart> BeginLinkAsync(CancellationToken ct = default)
    {
        using var resp = await Http.PostAsJsonAsync(
            "api/public/race-center/prt/link/start", new { }, Json, ct);
        return await ReadAsync<LinkStart>(resp, ct);
    }

    public async Task<LinkPoll> PollAsync(string deviceCode, CancellationToken ct = default)
    {
        using var resp = await Http.PostAsJsonAsync(
            "api/public/race-center/prt/link/token", new { device_code = deviceCode }, Json, ct);
        return await ReadAsync<LinkPoll>(resp, ct);
    }

    public async Task<DeviceStatus> GetStatusAsync(CancellationToken ct = default)
    {
        using var request = Authorized(HttpMethod.Get, "api/public/race-center/prt/device");
        using var resp = await Http.SendAsync(request, ct);
        return await ReadAsync<DeviceStatus>(resp, ct);
    }

    public async Task<int> UploadSessionsAsync(
        IEnumerable<SessionRecord> sessions, string localDriverName, CancellationToken ct = default)
    {
        // Client-side privacy gate: completed sessions of the local driver only.
        var eligible = sessions
            .Where(s => !s.IsIncomplete && s.Laps > 0 && s.Id != Guid.Empty
                        && !string.IsNullOrWhiteSpace(s.DriverName)
                        && string.Equals(s.DriverName.Trim(), localDriverName.Trim(),
                            StringComparison.OrdinalIgnoreCase))
            .GroupBy(s => s.Id).Select(g => g.First())   // de-duplicate across driver copies
            .ToList();
        var sent = 0;
        // Sent in chunks of 50, so 120 sessions go as 50, 50 and 20. A failure on a later chunk
        // throws after the earlier chunks were accepted, and no count is returned.
        foreach (var chunk in eligible.Chunk(50))
        {
            // Null strings become empty and are cut to 160 characters (the driver name to 100).
            // Numbers are clamped, and a non-finite best lap is sent as 0.
            var body = chunk.Select(s => new
            {
                ext_id = s.Id.ToString("D"),
                date = s.Date.ToUniversalTime().ToString("O"),
                track = (s.Track ?? "")[..Math.Min((s.Track ?? "").Length, 160)],
                car = (s.Car ?? "")[..Math.Min((s.Car ?? "").Length, 160)],
                series = (s.SeriesName ?? "")[..Math.Min((s.SeriesName ?? "").Length, 160)],
                driver = (s.DriverName ?? "")[..Math.Min((s.DriverName ?? "").Length, 100)],
                laps = Math.Clamp(s.Laps, 0, 20_000),
                incidents = Math.Clamp(s.Incidents, 0, 5_000),
                finish = Math.Clamp(s.FinishingPosition, 0, 1_500),
                start = Math.Clamp(s.StartingPosition, 0, 1_500),
                best = double.IsFinite(s.BestLap) ? Math.Clamp(s.BestLap, 0, 86_400) : 0,
                sof = Math.Clamp(s.StrengthOfField, 0, 20_000)
            });
            using var request = Authorized(HttpMethod.Put, "api/public/race-center/prt/sessions");
            request.Content = JsonContent.Create(new { sessions = body }, options: Json);
            using var resp = await Http.SendAsync(request, ct);
            // The body is parsed only so that errors surface; the value is discarded.
            await ReadAsync<JsonElement>(resp, ct);
            sent += chunk.Length;
        }
        return sent;
    }

    /// <summary>
    /// ForgetToken runs in finally, so the local pairing is removed even if the revoke call fails
    /// or is cancelled. The response status is not checked.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        if (!HasLocalPairing) return;
        try
        {
            using var request = Authorized(HttpMethod.Post, "api/public/race-center/prt/device/revoke");
            using var resp = await Http.SendAsync(request, ct);
        }
        finally { ForgetToken(); }
    }

    public static void SaveToken(string token)
    {
        // Reject obvious truncation/malformed input before trying to protect it.
        if (string.IsNullOrWhiteSpace(token) || !token.StartsWith("prt_", StringComparison.Ordinal))
            throw new InvalidDataException("Invalid Race Center credential.");
        // Only this byte copy is zeroed after protection; the token string itself stays in memory.
        // CurrentUser scope means only the same Windows account can decrypt the file.
        var plaintext = Encoding.UTF8.GetBytes(token);
        try
        {
            var protectedBytes = ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);
            SecurityPolicy.AtomicWriteText(CredentialPath, Convert.ToBase64String(protectedBytes));
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    /// <summary>
    /// A missing file, bad base64 or a failed decrypt all return "".
    /// </summary>
    public static string LoadToken()
    {
        try
        {
            if (!File.Exists(CredentialPath)) return "";
            var protectedBytes = Convert.FromBase64String(
                SecurityPolicy.ReadTextFile(CredentialPath, 4096));
            var raw = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            try { return Encoding.UTF8.GetString(raw); }
            finally { CryptographicOperations.ZeroMemory(raw); }
        }
        catch { return ""; }
    }
    public static void ForgetToken()
    {
        // Delete errors are swallowed, so disconnecting never throws from here.
        try { if (File.Exists(CredentialPath)) SecurityPolicy.SafeDeleteFile(CredentialPath); }
        catch { }
    }

    /// <summary>
    /// Takes ownership of the response and disposes it, whether it succeeds or throws.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Race Center returned {(int)response.StatusCode} ({response.ReasonPhrase})");
            var result = await response.Content.ReadFromJsonAsync<T>(Json, ct);
            return result ?? throw new InvalidDataException("Race Center returned an empty response.");
        }
    }

    private static HttpRequestMessage Authorized(HttpMethod method, string path)
    {
        // Reading the token for each request means a newly saved or forgotten token applies to the
        // next call.
        var token = LoadToken();
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("Connect Race Center first.");
        return new HttpRequestMessage(method, path)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
        };
    }
}
