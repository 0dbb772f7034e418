using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SelreFen.Models;

namespace SelreFen.Services;

/// <summary>
/// Builds a PNG of the driver's car by calling the simulator's local renderer, passing a synced
/// team or personal paint TGA when one is found on disk.
/// </summary>
public sealed class IracingCarImageCaptureService
{
    private const string Endpoint = "http://127.0.0.1:32034/pk_car.png";
    private const int MaxRenderBytes = 12 * 1024 * 1024;
    private const long MaxTgaBytes = 24L * 1024 * 1024;
    private static readonly byte[] PngHeader = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
    /// <summary>
    /// Redirects and proxies are disabled so the request only ever reaches the loopback renderer;
    /// the 8 second timeout surfaces as TaskCanceledException, which the catch below handles.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false, Proxy = null }) { Timeout = TimeSpan.FromSeconds(8) };
    private const string MissingPaintHelp = "No matching local custom TGA was found. If you use Trading Paints, open its Downloader, enable 'Update my own paints' and 'Keep my paints synced from website', then allow it to sync and retry. For custom-number paints, enable 'Hide car numbers' in iRacing graphics settings.";

    public async Task<(byte[]? Png, string Reason)> TryCaptureAsync(SessionRecord session, bool requireSyncedPaint = false)
    {
        // The renderer's yaml argument is the driver's car ID, which iRacing
        // records in SessionInfo.DriverInfo.Drivers.CarPath.
        if (session.IracingCustomerId <= 0 || string.IsNullOrWhiteSpace(session.CarPath))
            return (null, "No confirmed driver/car identity from iRacing telemetry. Join a session with your car and retry, or import a car screenshot.");

        // Looked up before the request so every failure message can say whether a local paint
        // existed.
        var paint = FindPaintSelection(session);
        if (paint is null && requireSyncedPaint) return (null, MissingPaintHelp);

        var query = new Dictionary<string, string>
        {
            ["carPath"] = session.CarPath.Replace('\\', '/'),
            ["number"] = session.CarNumber ?? string.Empty
        };
        if (paint is not null) query["carCustPaint"] = paint.Path;
        // Each key and value is escaped separately, so a car path such as "a/b c" is sent as
        // "a%2Fb%20c" rather than splitting the query.
        var url = Endpoint + "?" + string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));

        try
        {
            // Headers only are awaited so the body can be size-checked while streaming instead of
            // buffered whole.
            using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (response.StatusCode != HttpStatusCode.OK)
                return (null, $"iRacing car renderer returned HTTP {(int)response.StatusCode}. " + (paint is null ? MissingPaintHelp : $"The local {paint.Type} paint was found, but the 3D renderer did not accept the request."));
            // A declared length is rejected early, but the loop below still enforces the cap when
            // the length is absent or untrue.
            if (response.Content.Headers.ContentLength is > MaxRenderBytes) return (null, "iRacing's car renderer returned an image larger than 12 MB.");
            using var input = await response.Content.ReadAsStreamAsync();
            using MemoryStream output = new();
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                // Checked before writing, so the buffer never holds more than 12 MB; with 64 KB
                // chunks the overrun is caught on the chunk that would cross it.
                if (output.Length + read > MaxRenderBytes) return (null, "iRacing car render exceeded the 12 MB limit.");
                output.Write(buffer, 0, read);
            }
            var png = output.ToArray();
            // Anything under 256 bytes or without the eight-byte PNG signature is treated as an
            // error page or empty body, not an image.
            if (png.Length < 256 || !png.AsSpan(0, 8).SequenceEqual(PngHeader)) return (null, "iRacing renderer responded, but did not supply a usable PNG. Try its 3D car viewer screenshot instead.");
            // Success without a paint still returns the image, but the reason warns it is not a
            // confirmed custom livery.
            if (paint is null) return (png, "Captured iRacing's 3D car design (NOT a confirmed Trading Paints/custom livery). " + MissingPaintHelp);
            return (png, "Captured iRacing's 3D car with your local " + paint.Type + " paint (" + Path.GetFileName(paint.Path) + ").");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return (null, "Cannot connect to iRacing's local 3D car-image service (127.0.0.1:32034). Keep the iRacing simulator open and try again. " + (paint is null ? MissingPaintHelp : $"Your {paint.Type} paint was located locally; no PNG was rendered."));
        }
    }

    public static string? FindPaint(SessionRecord session) => FindPaintSelection(session)?.Path;

    private static PaintSelection? FindPaintSelection(SessionRecord session)
    {
        if (session.IracingCustomerId <= 0 || string.IsNullOrWhiteSpace(session.CarPath)) return null;
        // YAML cars can contain several segments. Preserve real spaces inside
        // segment names while rejecting separators, dot-traversal and control or
        // Windows-invalid characters before combining the path with Documents.
        var parts = session.CarPath.Replace('\\', '/').Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Only one to four segments of letters, digits, space, hyphen or underscore, each up to 80
        // characters, are accepted, so the combined path stays under the paint folder.
        if (parts.Length is < 1 or > 4 || parts.Any(s => s == "." || s == ".." || s.Length > 80 || s.Any(c => !char.IsLetterOrDigit(c) && c is not ' ' and not '-' and not '_'))) return null;
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var paintRoot = Path.GetFullPath(Path.Combine(docs, "iRacing", "paint"));
        // Try the nested form as well as space- and underscore-joined names.
        var exactDir = Path.Combine(parts.Prepend(paintRoot).ToArray());
        var spacedDir = Path.Combine(paintRoot, string.Join(' ', parts));
        var underscoredDir = Path.Combine(paintRoot, string.Join('_', parts));
        // Duplicates among these, such as a single-segment car where all three match, are removed
        // later, case-insensitively.
        var dirs = new[] { exactDir, spacedDir, underscoredDir };
        // A user's "Hide car numbers" preference determines whether the
        // custom-number file is tried before the unprefixed file.
        var hideNumbers = IsHideCarNumbersEnabled(docs);
        var prefixes = hideNumbers ? new[] { "car_num", "car" } : new[] { "car" };
        var files = new List<(string Name, string Type)>();
        // Team files come first, so a team paint wins over a personal one; within each, "car_num"
        // precedes "car" only when numbers are hidden.
        if (session.IracingTeamId > 0) files.AddRange(prefixes.Select(p => ($"{p}_team_{session.IracingTeamId}.tga", "team")));
        files.AddRange(prefixes.Select(p => ($"{p}_{session.IracingCustomerId}.tga", "personal")));
        // Reject placeholders and half-written TGA files.
        PaintSelection? Pick(string dir)
        {
            if (!Directory.Exists(dir)) return null;
            foreach (var file in files)
            {
                var path = Path.Combine(dir, file.Name);
                try
                {
                    var info = new FileInfo(path);
                    if (!info.Exists) continue;
                    var length = info.Length;
                    // A TGA header alone is 18 bytes, so files of that size or less cannot hold
                    // image data.
                    if (length <= 18 || length > MaxTgaBytes) continue;
                    // Files modified within the last two seconds are skipped as possibly still
                    // being written by a sync.
                    if (info.LastWriteTimeUtc >= DateTime.UtcNow.AddSeconds(-2)) continue;
                    return new PaintSelection(path, file.Type + (file.Name.StartsWith("car_num_", StringComparison.Ordinal) ? " custom-number" : ""));
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return null;
        }

        // Directories are tried in order exact, spaced, underscored; the first one yielding a file
        // wins.
        return dirs.Distinct(StringComparer.OrdinalIgnoreCase).Select(Pick).OfType<PaintSelection>().FirstOrDefault();
    }

    private static bool IsHideCarNumbersEnabled(string docs)
    {
        try
        {
            var app = Path.Combine(docs, "iRacing", "app.ini");
            if (!File.Exists(app)) return false;
            var inGraphics = false;
            foreach (var raw in File.ReadLines(app))
            {
                var line = raw.Trim();
                // Any section header resets the flag, so only keys under [Graphics] are read.
                if (line.StartsWith("[", StringComparison.Ordinal)) { inGraphics = line.Equals("[Graphics]", StringComparison.OrdinalIgnoreCase); continue; }
                if (!inGraphics || !line.StartsWith("hideCarNum", StringComparison.OrdinalIgnoreCase)) continue;
                // The prefix test alone would also match longer keys, so the exact key name is
                // confirmed after splitting on the first '='.
                var kv = line.Split('=', 2); if (kv.Length != 2 || !kv[0].Trim().Equals("hideCarNum", StringComparison.OrdinalIgnoreCase)) continue;
                // Text after ';' is dropped as an inline comment before comparing.
                var value = kv[1].Split(';', 2)[0].Trim();
                return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        return false;
    }

    private sealed record PaintSelection(string Path, string Type);
}
