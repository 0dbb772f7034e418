using System.Diagnostics;
using System.Security;

namespace SelreFen.Services;

/// <summary>
/// Opens links and folders through the shell only when they are approved: https links on the
/// product's own and social hosts, the authorization address the Discord relay hands back, and
/// the app's data folder.
/// </summary>
public static class SafeLauncherService
{
    private static readonly HashSet<string> ApprovedHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "racetools.example", "app.racetools.example", "vendor.example", "prt.vendor.example",
        "apexlane.example", "racecenter.apexlane.example", "prt.apexlane.example", "support.iracing.com",
        "www.tiktok.com", "www.instagram.com", "www.facebook.com", "x.com", "discord.gg"
    };

    public static void OpenApprovedWebLink(string url)
    {
        var uri = SecurityPolicy.ValidateHttpsUri(url, HostOf(url));
        if (!ApprovedHosts.Contains(uri.Host))
            throw new SecurityException($"Refused to open a link to {uri.Host}.");
        Shell(uri.AbsoluteUri);
    }

    /// <summary>The relay answers with Discord's own authorization page.</summary>
    public static void OpenDiscordAuthorization(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            !(uri.Scheme == Uri.UriSchemeHttps || uri.IsLoopback && uri.Scheme == Uri.UriSchemeHttp))
            throw new SecurityException("Refused a Discord authorization address that is not HTTPS.");
        Shell(uri.AbsoluteUri);
    }

    public static void OpenAlviniaDataFolder()
    {
        SecurityPolicy.EnsureDataRoot();
        Shell(SecurityPolicy.DataPath());
    }

    private static string HostOf(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : string.Empty;

    private static void Shell(string target) =>
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
}
