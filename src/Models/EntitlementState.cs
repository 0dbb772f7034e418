/*
 * Carries the license and plan state, device identity and cloud-check status as mutable
 * properties, with defaults for a signed-out, unactivated machine. The feature map ignores key
 * case.
 */
namespace SelreFen.Models;

public sealed class EntitlementState
{
    public bool SignedIn { get; set; }
    public string CustomerId { get; set; } = "";
    public string CustomerDisplayName { get; set; } = "Alvinia Racer";
    public bool EarlyAccessActivated { get; set; }
    public string LicenseStatus { get; set; } = "ACTIVATION REQUIRED";
    public AlviniaPlan Plan { get; set; }
    public string PurchaseSource { get; set; } = "None";
    public DateTime LastVerifiedUtc { get; set; }
    public DateTime OfflineGraceUntilUtc { get; set; }
    public bool LoadedFromCloud { get; set; }
    public string DeviceId { get; set; } = "";
    /// <summary>
    /// Read from the machine name when the object is created.
    /// </summary>
    public string DeviceName { get; set; } = Environment.MachineName;
    public string CloudStatus { get; set; } = "NOT CHECKED";
    public string CloudDetail { get; set; } = "Alvinia Cloud has not been contacted yet.";
    public Dictionary<string, bool> Features { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
