/*
 * Decides which app features this PC may use, from a license state that is fetched from a cloud
 * API, cached in a JSON file and reloaded at startup. The constructor loads the cache. The claim
 * methods and RefreshFromCloudAsync each register the device and call the cloud, then pass a good
 * response through ApplyCloudResponse, write it with SaveCache and raise StateChanged. Rejections
 * that mean the license is gone go through LockState, which cuts State down to a locked Free plan;
 * network failures keep the previous entitlement and change only the status text. Has and
 * HasApplicationAccess read State on every call, so any change to State takes effect at once.
 */
using SelreFen.Models;
using System.Net;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelreFen.Services;

public sealed class EntitlementService : IDisposable
{
    /// <summary>
    /// Base address handed to the HTTP client; every request below uses a relative path against it.
    /// </summary>
    public const string AlviniaCloudBaseUrl = "https://license-cloud.example";
    private readonly HttpClient _http;
    private readonly DeviceIdentityService _device = new();
    private readonly string _cachePath;
    /// <summary>
    /// Snake-case naming maps anonymous payload members and CloudEntitlementResponse properties to
    /// names such as display_name. The same options serialize the cache, so the cache file's keys
    /// are snake_case too.
    /// </summary>
    private readonly JsonSerializerOptions _json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true
    };
    /// <summary>
    /// Fallback gate used by Has when the cloud sent no flag for a feature. It compares plans by
    /// their enum values, so AlviniaPlan must be declared in rising tier order. Every feature
    /// passed to Has or MinimumPlan needs an entry here, or the indexer throws
    /// KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<AlviniaFeature, AlviniaPlan> _minimumPlan = new()
    {
        [AlviniaFeature.LiveTelemetry] = AlviniaPlan.Free,
        [AlviniaFeature.BasicOverlays] = AlviniaPlan.Free,
        [AlviniaFeature.TrackMap] = AlviniaPlan.Free,
        [AlviniaFeature.Logbook] = AlviniaPlan.Free,
        [AlviniaFeature.BasicRaceCard] = AlviniaPlan.Free,
        [AlviniaFeature.AdvancedOverlays] = AlviniaPlan.Pro,
        [AlviniaFeature.AnalyzePro] = AlviniaPlan.Pro,
        [AlviniaFeature.SetupVaultPro] = AlviniaPlan.Pro,
        [AlviniaFeature.RaceCardPro] = AlviniaPlan.Pro,
        [AlviniaFeature.Planner] = AlviniaPlan.Pro,
        [AlviniaFeature.CrewChief] = AlviniaPlan.LeagueTeam,
        [AlviniaFeature.LeagueTools] = AlviniaPlan.LeagueTeam
    };

    /// <summary>
    /// Always false in this build; cloud responses marked as development mode are locked out
    /// instead of honoured.
    /// </summary>
    public bool DevelopmentMode => false;
    /// <summary>
    /// LoadCache replaces this object as a whole, and every other method changes it in place.
    /// </summary>
    public EntitlementState State { get; private set; } = new();
    public string DeviceId => _device.DeviceId;
    public event EventHandler? StateChanged;

    /// <summary>
    /// Access requires an activated Early Access entitlement, a signed-in active license
    /// and an unexpired offline grace period.
    /// </summary>
    public bool HasApplicationAccess =>
        State.EarlyAccessActivated &&
        State.SignedIn &&
        IsActiveLicenseStatus(State.LicenseStatus) &&
        DateTime.UtcNow <= State.OfflineGraceUntilUtc;

    /// <summary>
    /// Order matters. The client and credential are set up first, and the data root is ensured
    /// before the cache path is used. LoadCache may swap in a new State, so DeviceId is stamped
    /// afterwards to land on whichever object remains.
    /// </summary>
    public EntitlementService()
    {
        _http = SecurityPolicy.CreateCloudHttpClient(AlviniaCloudBaseUrl, "SelreFen/0.17.6.2", TimeSpan.FromSeconds(30));
        _device.ApplyCredential(_http);
        SecurityPolicy.EnsureDataRoot();
        _cachePath = SecurityPolicy.DataPath("entitlements-cache.json");
        // A missing file, an unreadable file or a cache from another device leaves the fresh
        // default State.
        LoadCache();
        State.DeviceId = _device.DeviceId;
    }

    /// <summary>
    /// The access gate comes first, so with a locked or expired state every feature is off, even
    /// TrackMap. After that TrackMap is always on. A cloud flag under the feature's snake_case key
    /// wins over the plan in both directions: Plan=Pro with "planner": false gives false, while
    /// Plan=Free with "crew_chief": true gives true.
    /// </summary>
    public bool Has(AlviniaFeature feature)
    {
        if (!HasApplicationAccess) return false;
        if (feature == AlviniaFeature.TrackMap) return true;
        var key = FeatureKey(feature);
        if (State.Features.TryGetValue(key, out var enabled)) return enabled;
        // Example: a Pro state asking for CrewChief compares Pro >= LeagueTeam and gets false.
        return State.Plan >= _minimumPlan[feature];
    }

    public AlviniaPlan MinimumPlan(AlviniaFeature feature) => _minimumPlan[feature];

    /// <summary>
    /// Binds a purchase, found by order number and email, to this device. Server and network
    /// problems never throw; they come back as (false, message). Success means only that the cloud
    /// accepted the claim. Whether HasApplicationAccess becomes true depends on the source, status
    /// and grace date that the response carries.
    /// </summary>
    public async Task<(bool Success, string Message)> ClaimShopifyAsync(
        string orderId,
        string email,
        string displayName,
        CancellationToken cancellationToken = default)
    {
        // Null inputs become empty strings, so the whitespace check below rejects them instead of
        // throwing.
        orderId = (orderId ?? string.Empty).Trim();
        email = (email ?? string.Empty).Trim();
        displayName = string.IsNullOrWhiteSpace(displayName) ? "Alvinia Racer" : displayName.Trim();

        if (string.IsNullOrWhiteSpace(orderId) || string.IsNullOrWhiteSpace(email))
            return (false, "Enter the Shopify order number and purchase email.");

        try
        {
            // Runs before each cloud call in this class. Any exception it throws lands in the
            // catch below and is reported as a connection failure.
            await _device.EnsureRegisteredAsync(_http, cancellationToken);
            _device.ApplyCredential(_http);

            var payload = JsonSerializer.Serialize(new
            {
                device_id = _device.DeviceId,
                shopify_order_id = orderId,
                email,
                display_name = displayName
            }, _json);

            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync("/api/entitlements/claim-shopify", content, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                var errorText = await response.Content.ReadAsStringAsync(cancellationToken);
                // Only the numeric status is logged, never the response body or the user's email.
                App.WriteDiagnostic($"Shopify license claim rejected ({(int)response.StatusCode}).");
                var friendlyMessage = response.StatusCode switch
                {
                    HttpStatusCode.NotFound => "No matching PRT purchase was found. Check the order number and email.",
                    HttpStatusCode.Conflict => "That purchase is not currently active.",
                    HttpStatusCode.Unauthorized => "Alvinia could not authenticate this device.",
                    _ => string.IsNullOrWhiteSpace(errorText) ? "Alvinia Cloud could not activate that purchase." : "Alvinia Cloud could not activate that purchase."
                };
                return (false, friendlyMessage);
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var cloud = await JsonSerializer.DeserializeAsync<CloudEntitlementResponse>(stream, _json, cancellationToken);
            // A body of literal JSON null deserializes to null; State is left untouched.
            if (cloud is null)
                return (false, "Alvinia Cloud returned an empty activation response.");

            // ApplyCloudResponse also handles a development-mode response, by locking State
            // instead of applying it.
            ApplyCloudResponse(cloud);
            SaveCache();
            StateChanged?.Invoke(this, EventArgs.Empty);
            // Turns the enum name into display text: LeagueTeam gives "League / Team activated on
            // this PC.".
            return (true, $"{State.Plan.ToString().Replace("LeagueTeam", "League / Team")} activated on this PC.");
        }
        catch (Exception ex)
        {
            // The catch takes every exception, including caller cancellation, and reports all of
            // them as unreachable.
            App.WriteDiagnostic("Shopify license claim failed: " + ex.Message);
            return (false, "Could not reach Alvinia Cloud. Check your connection and try again.");
        }
    }

    /// <summary>
    /// Same flow as the purchase claim. In addition it refuses development-mode responses itself
    /// and requires full application access before it reports success.
    /// </summary>
    public async Task<(bool Success, string Message)> ClaimEarlyAccessAsync(
        string code,
        string displayName,
        CancellationToken cancellationToken = default)
    {
        // Upper-casing makes the code case-insensitive on the client side: "ab12" is sent as
        // "AB12".
        code = (code ?? string.Empty).Trim().ToUpperInvariant();
        displayName = string.IsNullOrWhiteSpace(displayName) ? "Alvinia Tester" : displayName.Trim();

        if (string.IsNullOrWhiteSpace(code))
            return (false, "Enter your PRT Early Access code.");

        try
        {
            await _device.EnsureRegisteredAsync(_http, cancellationToken);
            _device.ApplyCredential(_http);

            var payload = JsonSerializer.Serialize(new
            {
                device_id = _device.DeviceId,
                code,
                display_name = displayName
            }, _json);

            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync("/api/entitlements/claim-early-access", content, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                App.WriteDiagnostic($"Early Access activation rejected ({(int)response.StatusCode}).");
                var friendlyMessage = response.StatusCode switch
                {
                    HttpStatusCode.NotFound => "That Early Access code was not found.",
                    HttpStatusCode.Gone => "That Early Access code has expired. Contact Alvinia for a new invite.",
                    HttpStatusCode.Conflict => "That Early Access code is already used, revoked, or bound to another device.",
                    HttpStatusCode.Unauthorized => "Alvinia could not authenticate this device.",
                    _ => "Alvinia Cloud could not activate Early Access right now."
                };
                return (false, friendlyMessage);
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var cloud = await JsonSerializer.DeserializeAsync<CloudEntitlementResponse>(stream, _json, cancellationToken);
            if (cloud is null)
                return (false, "Alvinia Cloud returned an empty Early Access response.");
            // Checked here as well so the user gets a specific message. LockState wipes any
            // earlier entitlement, but nothing is saved, so the lock lives in memory until the
            // next load or refresh.
            if (cloud.DevelopmentMode)
            {
                App.WriteDiagnostic("Early Access activation rejected because Alvinia Cloud returned development access.");
                LockState("ACTIVATION REQUIRED", "A real Early Access entitlement is required for this release build.");
                return (false, "Alvinia Cloud did not return a production Early Access entitlement. Contact Alvinia support.");
            }

            ApplyCloudResponse(cloud);
            // ApplyCloudResponse sets this flag only for early-access sources. Forcing it true
            // lets a code claim that returns another source still pass the check below, as long as
            // the status is active and the grace date lies ahead.
            State.EarlyAccessActivated = true;
            // Example: a response with status "revoked", or an OfflineGraceUntil already past,
            // fails here. The lock is not written to the cache.
            if (!HasApplicationAccess)
            {
                LockState("ACTIVATION REQUIRED", "The Early Access entitlement is not active.");
                return (false, "That Early Access entitlement is not active.");
            }

            SaveCache();
            StateChanged?.Invoke(this, EventArgs.Empty);
            return (true, "Early Access activated on this PC. Tester features are unlocked.");
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Early Access activation failed: " + ex.Message);
            return (false, "Could not reach Alvinia Cloud. Check your connection and try again.");
        }
    }

    /// <summary>
    /// Checks the input against fixed lists, posts it, and leaves State unchanged. The body of a
    /// success response is never read.
    /// </summary>
    public async Task<(bool Success, string Message)> SubmitEarlyAccessFeedbackAsync(
        string kind,
        string severity,
        string title,
        string detail,
        CancellationToken cancellationToken = default)
    {
        // Lower-casing before the match means "Bug" or " HIGH " are accepted.
        kind = (kind ?? string.Empty).Trim().ToLowerInvariant();
        severity = (severity ?? string.Empty).Trim().ToLowerInvariant();
        title = (title ?? string.Empty).Trim();
        detail = (detail ?? string.Empty).Trim();

        if (kind is not ("bug" or "feedback" or "feature"))
            return (false, "Choose Bug, Feedback, or Feature Request.");
        if (severity is not ("low" or "normal" or "high" or "blocker"))
            return (false, "Choose a valid feedback severity.");
        if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(detail))
            return (false, "Add a title and details before sending feedback.");

        try
        {
            await _device.EnsureRegisteredAsync(_http, cancellationToken);
            _device.ApplyCredential(_http);

            var payload = JsonSerializer.Serialize(new
            {
                device_id = _device.DeviceId,
                kind,
                severity,
                title,
                detail
            }, _json);

            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync("/api/entitlements/feedback", content, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                App.WriteDiagnostic($"Early Access feedback rejected ({(int)response.StatusCode}).");
                var friendlyMessage = response.StatusCode switch
                {
                    HttpStatusCode.Forbidden => "Tester feedback is available to active PRT Early Access testers.",
                    HttpStatusCode.Unauthorized => "Alvinia could not authenticate this device.",
                    HttpStatusCode.TooManyRequests => "Too many feedback submissions right now. Try again in a few minutes.",
                    _ => "Alvinia Cloud could not accept that feedback right now."
                };
                return (false, friendlyMessage);
            }

            // Any 2xx status counts as delivered.
            return (true, "Sent to Alvinia. Your report is now in the PRT tester feedback queue.");
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Early Access feedback submit failed: " + ex.Message);
            return (false, "Could not reach Alvinia Cloud. Check your connection and try again.");
        }
    }

    /// <summary>
    /// Publishes CONNECTING first so listeners can show progress. Returns true only when a fresh
    /// response has been applied. The rejection statuses listed below lock State and save that
    /// lock, so a revocation survives a restart. Other error statuses and exceptions keep the
    /// previous entitlement, so offline grace still applies.
    /// </summary>
    public async Task<bool> RefreshFromCloudAsync(CancellationToken cancellationToken = default)
    {
        State.CloudStatus = "CONNECTING";
        State.CloudDetail = "Checking Alvinia account access…";
        StateChanged?.Invoke(this, EventArgs.Empty);

        try
        {
            await _device.EnsureRegisteredAsync(_http, cancellationToken);
            _device.ApplyCredential(_http);

            // The device ID is escaped because it sits in a path segment.
            using var response = await _http.GetAsync($"/api/entitlements/current/{Uri.EscapeDataString(_device.DeviceId)}", cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Conflict or HttpStatusCode.Gone)
                {
                    LockState("ACCESS REVOKED", "Alvinia Cloud no longer recognizes an active Early Access entitlement for this device.");
                    SaveCache();
                    StateChanged?.Invoke(this, EventArgs.Empty);
                    return false;
                }
                // Throws HttpRequestException for any other error status, such as 500. That lands
                // in the generic catch and leaves the entitlement as it was.
                response.EnsureSuccessStatusCode();
            }
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // An empty body throws, so it is handled like any other failure.
            var cloud = await JsonSerializer.DeserializeAsync<CloudEntitlementResponse>(stream, _json, cancellationToken)
                ?? throw new InvalidDataException("Alvinia Cloud returned an empty entitlement response.");

            ApplyCloudResponse(cloud);
            SaveCache();
            // The "u" format writes the grace date as a universal sortable timestamp.
            App.WriteDiagnostic($"Alvinia entitlement verified. Plan={State.Plan}; source={State.PurchaseSource}; grace={State.OfflineGraceUntilUtc:u}");
            StateChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter picks out cancellations the caller did not request, such as the 30-second
            // client timeout. A cancellation the caller did request falls through to the generic
            // catch and is reported as "Cloud unavailable".
            ApplyCloudFailure("Alvinia Cloud timed out. Using the last verified entitlement.");
        }
        catch (Exception ex)
        {
            ApplyCloudFailure("Cloud unavailable: " + ex.Message);
        }
        // Failure paths still notify listeners because CloudStatus and CloudDetail have changed.
        StateChanged?.Invoke(this, EventArgs.Empty);
        return false;
    }

    /// <summary>
    /// Copies the response into the existing State, using defaults where fields are blank. Features
    /// go into a new case-insensitive dictionary, so the cloud key "Planner" still matches
    /// "planner" in Has. EarlyAccessActivated is worked out again from the source: "early_access"
    /// with "active" gives true, but "alvinia_cloud" gives false, which turns HasApplicationAccess
    /// off.
    /// </summary>
    private void ApplyCloudResponse(CloudEntitlementResponse cloud)
    {
        if (cloud.DevelopmentMode)
        {
            LockState("ACTIVATION REQUIRED", "Development access is disabled in public Early Access builds.");
            return;
        }

        State.DeviceId = string.IsNullOrWhiteSpace(cloud.DeviceId) ? _device.DeviceId : cloud.DeviceId;
        // With no customer ID, the device ID stands in as the customer.
        State.CustomerId = string.IsNullOrWhiteSpace(cloud.CustomerId) ? State.DeviceId : cloud.CustomerId;
        State.CustomerDisplayName = string.IsNullOrWhiteSpace(cloud.DisplayName) ? "Alvinia Racer" : cloud.DisplayName;
        State.Plan = ParsePlan(cloud.Plan);
        State.SignedIn = true;
        State.LicenseStatus = string.IsNullOrWhiteSpace(cloud.Status) ? "ACTIVE" : cloud.Status.ToUpperInvariant();
        // Underscores become spaces, so "early_access" is stored as "early access".
        // IsEarlyAccessSource still accepts that form when the cache is reloaded.
        State.PurchaseSource = string.IsNullOrWhiteSpace(cloud.Source) ? "Alvinia Cloud" : cloud.Source.Replace('_', ' ');
        State.EarlyAccessActivated = IsEarlyAccessSource(cloud.Source) && IsActiveLicenseStatus(State.LicenseStatus);
        // If the field is missing, the default DateTime is earlier than any current time, so
        // HasApplicationAccess is false.
        State.OfflineGraceUntilUtc = cloud.OfflineGraceUntil.ToUniversalTime();
        State.Features = new Dictionary<string, bool>(cloud.Features ?? new(), StringComparer.OrdinalIgnoreCase);
        State.LastVerifiedUtc = DateTime.UtcNow;
        State.LoadedFromCloud = true;
        State.CloudStatus = "ONLINE";
        State.CloudDetail = $"License verified by Alvinia Cloud ({State.Plan}).";
    }

    /// <summary>
    /// Leaves the entitlement fields alone, so the cached plan keeps working until
    /// OfflineGraceUntilUtc passes.
    /// </summary>
    private void ApplyCloudFailure(string detail)
    {
        State.LoadedFromCloud = false;
        // The status reflects whether the cache file exists, not whether it was loaded.
        State.CloudStatus = File.Exists(_cachePath) ? "OFFLINE — CACHED" : "OFFLINE";
        State.CloudDetail = detail;
        App.WriteDiagnostic("Alvinia entitlement refresh failed: " + detail);
    }

    /// <summary>
    /// Called once from the constructor. Any exception is logged, and the default State stays in
    /// place.
    /// </summary>
    private void LoadCache()
    {
        try
        {
            if (!File.Exists(_cachePath)) return;
            var loaded = JsonSerializer.Deserialize<EntitlementState>(SecurityPolicy.ReadTextFile(_cachePath, 262144), _json);
            if (loaded is null) return;
            // A cache with a blank DeviceId is accepted; one whose ID differs from this device's,
            // ignoring case, is dropped.
            if (!string.IsNullOrWhiteSpace(loaded.DeviceId) &&
                !string.Equals(loaded.DeviceId, _device.DeviceId, StringComparison.OrdinalIgnoreCase))
            {
                App.WriteDiagnostic("Entitlement cache belongs to a different device and was ignored.");
                return;
            }
            // Caches saved without the flag get it worked out again by the same rule as
            // ApplyCloudResponse. Example: SignedIn, status "ACTIVE" and source "early access"
            // gives true.
            if (!loaded.EarlyAccessActivated && loaded.SignedIn && IsActiveLicenseStatus(loaded.LicenseStatus) && IsEarlyAccessSource(loaded.PurchaseSource))
            {
                loaded.EarlyAccessActivated = true;
                App.WriteDiagnostic("Migrated legacy Early Access entitlement cache marker.");
            }

            // These per-run fields are overwritten no matter what the file held.
            loaded.DeviceName = Environment.MachineName;
            loaded.LoadedFromCloud = false;
            loaded.CloudStatus = "CACHED";
            loaded.CloudDetail = "Loaded the last verified Alvinia entitlement from this PC.";
            // A null Features in the file becomes an empty dictionary, so Has and LockState's
            // Clear never meet null.
            loaded.Features ??= new(StringComparer.OrdinalIgnoreCase);
            State = loaded;
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Entitlement cache load failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Serializes the whole State, status text included. Failures are only logged, so the in-memory
    /// state still stands.
    /// </summary>
    private void SaveCache()
    {
        try
        {
            SecurityPolicy.AtomicWriteText(_cachePath, JsonSerializer.Serialize(State, _json));
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Entitlement cache save failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Trims and ignores case: "ACTIVE", "Early_Access" and "tester" pass, while "revoked",
    /// "LOCKED" or an empty value fail.
    /// </summary>
    private static bool IsActiveLicenseStatus(string status)
    {
        var normalized = (status ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is "active" or "early access" or "early_access" or "tester";
    }

    /// <summary>
    /// "EARLY_ACCESS" and " early access " both match; "early-access" does not.
    /// </summary>
    private static bool IsEarlyAccessSource(string source)
    {
        var normalized = (source ?? string.Empty).Trim().ToLowerInvariant().Replace('_', ' ');
        return normalized == "early access";
    }

    /// <summary>
    /// Changes State in place and neither saves nor raises StateChanged; each caller decides both.
    /// DateTime.MinValue makes the grace check fail at any time.
    /// </summary>
    private void LockState(string status, string detail)
    {
        State.SignedIn = false;
        State.EarlyAccessActivated = false;
        State.Plan = AlviniaPlan.Free;
        // Clears the existing dictionary, so Features must never be null here.
        State.Features.Clear();
        State.LicenseStatus = status;
        State.PurchaseSource = "None";
        State.OfflineGraceUntilUtc = DateTime.MinValue;
        State.LoadedFromCloud = false;
        State.CloudStatus = "LOCKED";
        State.CloudDetail = detail;
    }

    /// <summary>
    /// Gives the snake_case key Has looks up in State.Features. An enum member without a case falls
    /// back to its own name.
    /// </summary>
    private static string FeatureKey(AlviniaFeature feature) => feature switch
    {
        AlviniaFeature.LiveTelemetry => "live_telemetry",
        AlviniaFeature.BasicOverlays => "basic_overlays",
        AlviniaFeature.TrackMap => "track_map",
        AlviniaFeature.Logbook => "logbook",
        AlviniaFeature.BasicRaceCard => "basic_race_card",
        AlviniaFeature.AdvancedOverlays => "advanced_overlays",
        AlviniaFeature.AnalyzePro => "analyze_pro",
        AlviniaFeature.SetupVaultPro => "setup_vault_pro",
        AlviniaFeature.RaceCardPro => "race_card_pro",
        AlviniaFeature.Planner => "planner",
        AlviniaFeature.CrewChief => "crew_chief",
        AlviniaFeature.LeagueTools => "league_tools",
        _ => feature.ToString()
    };

    /// <summary>
    /// Null or unknown plans fall to Free: " PRO " gives Pro, while "enterprise" or null gives
    /// Free.
    /// </summary>
    private static AlviniaPlan ParsePlan(string? plan) => plan?.Trim().ToLowerInvariant() switch
    {
        "league_team" or "league" or "team" => AlviniaPlan.LeagueTeam,
        "pro" => AlviniaPlan.Pro,
        _ => AlviniaPlan.Free
    };

    /// <summary>
    /// Disposes the client created in the constructor; the service must not be used afterwards.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Shape of the cloud's entitlement JSON. The defaults apply when a property is missing: plan
    /// "free", status "active", source "alvinia_cloud". An explicit null is still possible, which
    /// is why ApplyCloudResponse checks strings for blanks and Features for null.
    /// </summary>
    private sealed class CloudEntitlementResponse
    {
        public string CustomerId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Plan { get; set; } = "free";
        public string Status { get; set; } = "active";
        public string Source { get; set; } = "alvinia_cloud";
        public string DeviceId { get; set; } = "";
        public DateTime OfflineGraceUntil { get; set; }
        public bool DevelopmentMode { get; set; }
        public Dictionary<string, bool> Features { get; set; } = new();
    }
}
