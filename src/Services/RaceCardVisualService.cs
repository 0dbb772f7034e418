/*
 * Keeps per-vehicle race-card artwork settings in one JSON file and decides which local PNG to
 * show for a session. Get is the single entry point to that state: it looks up an entry by
 * VehicleKey, creates it on first use, and repairs its values in place. Images come either from a
 * file the user picks (ImportArtwork) or from PNG bytes in memory (ImportCapturedImage). Both
 * write under a hashed name in the art folder and then call Save. Captured art is only used while
 * its stored identity matches the session's vehicle, customer and team, and
 * TrySaveSessionArtSnapshot copies it into a file kept for that session.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using SelreFen.Models;

namespace SelreFen.Services;

/// <summary>Local manual car artwork. Never fetched and never shared.</summary>
public sealed class RaceCardVisualService
{
    private readonly string _settingsFile = SecurityPolicy.DataPath("race-card", "visuals.json");
    /// <summary>
    /// Shared by every method, and Get changes entries in place, so any change reaches disk only
    /// when Save runs.
    /// </summary>
    private readonly RaceCardVisuals _visuals;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public RaceCardVisualService()
    {
        // Any exception while reading or deserializing falls back to empty settings, so a corrupt
        // file does not stop construction; the next Save overwrites it.
        try
        {
            _visuals = File.Exists(_settingsFile)
                ? JsonSerializer.Deserialize<RaceCardVisuals>(SecurityPolicy.ReadTextFile(_settingsFile, 262144)) ?? new()
                : new();
        }
        catch { _visuals = new(); }
        // The JSON may leave the dictionary out or set it to null, so it is recreated here with
        // case-insensitive keys.
        _visuals.Cars ??= new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Picks the first of these that is present: path, then a positive id, then the name. For
    /// example, an empty CarPath with CarId 42 gives "id:42". The result is then lowercased and
    /// every character is dropped except letters, digits, space, '-', '_', '/', ':' and '\\'.
    /// </summary>
    public static string VehicleKey(SessionRecord session)
    {
        var source = (!string.IsNullOrWhiteSpace(session.CarPath)
            ? "path:" + session.CarPath
            : session.CarId > 0
                ? "id:" + session.CarId
                : "name:" + session.Car);
        var key = new string(source.Trim().ToLowerInvariant().Where(c =>
            char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' or '/' or ':' or '\\').ToArray());
        return string.IsNullOrWhiteSpace(key) ? "name:unknown" : key;
    }

    /// <summary>
    /// Returns the stored entry itself, not a copy, and adds a new one for an unseen key without
    /// saving it. Non-finite numbers are reset, then clamped: a zoom of 3 becomes 2.5 and NaN
    /// becomes 1. Offsets are held within ±200 horizontally and ±150 vertically.
    /// </summary>
    public RaceCardCarVisual Get(SessionRecord session)
    {
        var key = VehicleKey(session);
        if (!_visuals.Cars.TryGetValue(key, out var visual) || visual is null)
            _visuals.Cars[key] = visual = new();
        if (!double.IsFinite(visual.Zoom)) visual.Zoom = 1;
        visual.Zoom = Math.Clamp(visual.Zoom, .65, 2.50);
        if (!double.IsFinite(visual.HorizontalOffset)) visual.HorizontalOffset = 0;
        if (!double.IsFinite(visual.VerticalOffset)) visual.VerticalOffset = 0;
        visual.HorizontalOffset = Math.Clamp(visual.HorizontalOffset, -200, 200);
        visual.VerticalOffset = Math.Clamp(visual.VerticalOffset, -150, 150);
        visual.TeamName ??= string.Empty;
        if (visual.PresentationMode is not ("Cinematic" or "Cutout")) visual.PresentationMode = "Cinematic";
        if (visual.TeamName.Length > 80) visual.TeamName = visual.TeamName[..80];
        return visual;
    }

    /// <summary>
    /// Adding the customer and team ids keeps a capture made for one driver or team from showing
    /// for another entry in the same car.
    /// </summary>
    private static string CaptureIdentity(SessionRecord session) =>
        VehicleKey(session) + ":" + session.IracingCustomerId + ":" + session.IracingTeamId;

    public bool AutoCaptureCarLivery
    {
        get => _visuals.AutoCaptureCarLivery;
        set { _visuals.AutoCaptureCarLivery = value; Save(); }
    }

    public bool ShowProfilePhoto
    {
        get => _visuals.ShowProfilePhoto;
        set { _visuals.ShowProfilePhoto = value; Save(); }
    }

    /// <summary>
    /// User artwork is tried first and the capture second. Each name must be a bare file name, so
    /// it equals its own Path.GetFileName, must end in .png, and the file must exist. If neither
    /// qualifies the result is "".
    /// </summary>
    public string GetArtworkPath(SessionRecord session)
    {
        var visual = Get(session);
        var captured = visual.CapturedIdentity == CaptureIdentity(session) ? visual.CapturedCarFile : string.Empty;
        foreach (var fileName in new[] { visual.ArtworkFile, captured })
        {
            if (string.IsNullOrWhiteSpace(fileName) || fileName != Path.GetFileName(fileName) ||
                !fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) continue;
            var path = SecurityPolicy.DataPath("race-card", "art", fileName);
            if (File.Exists(path)) return path;
        }
        return string.Empty;
    }

    /// <summary>
    /// Only checks that a name is recorded, not that the file exists, unlike HasCapturedArtwork.
    /// </summary>
    public bool HasUserArtwork(SessionRecord session) =>
        !string.IsNullOrWhiteSpace(Get(session).ArtworkFile);

    public bool HasCapturedArtwork(SessionRecord session) =>
        !string.IsNullOrWhiteSpace(CapturedArtworkPath(session));

    private string CapturedArtworkPath(SessionRecord session)
    {
        var visual = Get(session);
        if (visual.CapturedIdentity != CaptureIdentity(session)) return string.Empty;
        var fileName = visual.CapturedCarFile;
        if (string.IsNullOrWhiteSpace(fileName) || fileName != Path.GetFileName(fileName) ||
            !fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return string.Empty;
        var path = SecurityPolicy.DataPath("race-card", "art", fileName);
        return File.Exists(path) ? path : string.Empty;
    }

    /// <summary>
    /// Applies the same bare-name and .png checks to the name stored on the session, but looks in
    /// the sessions folder rather than the art folder.
    /// </summary>
    public string SessionArtworkPath(SessionRecord session)
    {
        var fileName = session.RaceCardCarSnapshotFile;
        if (string.IsNullOrWhiteSpace(fileName) || fileName != Path.GetFileName(fileName) ||
            !fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return string.Empty;
        var path = SecurityPolicy.DataPath("race-card", "sessions", fileName);
        return File.Exists(path) ? path : string.Empty;
    }

    /// <summary>
    /// Returns true at once if a snapshot name is already recorded, without checking the file.
    /// </summary>
    public bool TrySaveSessionArtSnapshot(SessionRecord session)
    {
        if (!string.IsNullOrWhiteSpace(session.RaceCardCarSnapshotFile))
            return true;
        var visual = Get(session);
        // The global card is persistent by vehicle. Never offer stale artwork for
        // historical sessions with unknown owner/team: it may belong to another
        // driver and must not be copied into Race Center.
        if (visual.LastCaptureUtc == default ||
            Math.Abs((visual.LastCaptureUtc - session.Date.ToUniversalTime()).TotalHours) > 3)
            return false;
        var source = CapturedArtworkPath(session);
        if (source.Length == 0) return false;
        // Named after the session id in "N" format, so copying again overwrites the same file.
        // Only the session's field is set here; saving the session record is not done by this
        // class.
        var name = session.Id.ToString("N") + ".png";
        var destination = SecurityPolicy.DataPath("race-card", "sessions", name);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(source, destination, true);
        session.RaceCardCarSnapshotFile = name;
        return true;
    }

    /// <summary>
    /// Accepts a file of more than 0 bytes and at most 16 MB, with one of four extensions, whose
    /// first frame is 64 to 8192 px on each side.
    /// </summary>
    public string ImportArtwork(SessionRecord session, string sourcePath)
    {
        var source = new FileInfo(sourcePath);
        if (!source.Exists || source.Length <= 0 || source.Length > 16L * 1024 * 1024)
            throw new InvalidDataException("Select a car PNG/JPG/BMP under 16 MB.");
        if (!(new[] { ".png", ".jpg", ".jpeg", ".bmp" }).Contains(source.Extension.ToLowerInvariant()))
            throw new InvalidDataException("Select a PNG, JPG, JPEG, or BMP image.");
        using var input = source.OpenRead();
        var frame = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad).Frames.FirstOrDefault()
                    ?? throw new InvalidDataException("Unreadable image.");
        if (frame.PixelWidth < 64 || frame.PixelHeight < 64 || frame.PixelWidth > 8192 || frame.PixelHeight > 8192)
            throw new InvalidDataException("Image dimensions must be between 64px and 8192px.");
        BitmapSource bitmap = frame;
        // Limits the longer side to 2560 px. For example, 5120×2880 gives a scale of 0.5, so the
        // output is 2560×1440. Min with 1.0 keeps smaller images at their own size.
        var scale = Math.Min(1.0, 2560.0 / Math.Max(frame.PixelWidth, frame.PixelHeight));
        if (scale < 1) { bitmap = new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale)); bitmap.Freeze(); }
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var output = new MemoryStream();
        encoder.Save(output);
        if (output.Length > 16L * 1024 * 1024) throw new InvalidDataException("Processed PNG is too large. Use a smaller image.");
        // Uses the first 24 hex characters of SHA-256 over the vehicle key, so a new import for
        // the same vehicle replaces the earlier file.
        var fileName = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(VehicleKey(session))))[..24] + ".png";
        var destination = SecurityPolicy.DataPath("race-card", "art", fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.WriteAllBytes(destination, output.ToArray());
        Get(session).ArtworkFile = fileName;
        // The mode is worked out from the bitmap that was encoded, so from the scaled copy when
        // the image was shrunk.
        Get(session).PresentationMode = HasTransparency(bitmap) ? "Cutout" : "Cinematic";
        Save();
        return destination;
    }

    public string ImportCapturedImage(SessionRecord session, byte[] png)
    {
        // Checks the byte length (256 bytes to 12 MB) and the first eight bytes against a fixed
        // header before decoding.
        if (png.Length < 256 || png.Length > 12 * 1024 * 1024 ||
            !png.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
            throw new InvalidDataException("Local iRacing render did not return a valid PNG.");
        using var input = new MemoryStream(png);
        var frame = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad).Frames.FirstOrDefault()
                    ?? throw new InvalidDataException("Invalid rendered car image.");
        if (frame.PixelWidth is < 128 or > 4096 || frame.PixelHeight is < 128 or > 4096)
            throw new InvalidDataException("Unexpected iRacing render resolution.");
        // Prefixing "capture:" to the capture identity keeps this name separate from the
        // user-artwork name for the same vehicle. The bytes are written as received, without
        // re-encoding.
        var fileName = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes("capture:" + CaptureIdentity(session))))[..24] + ".png";
        var destination = SecurityPolicy.DataPath("race-card", "art", fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.WriteAllBytes(destination, png);
        var visual = Get(session);
        visual.CapturedCarFile = fileName;
        visual.CapturedIdentity = CaptureIdentity(session);
        visual.LastCaptureUtc = DateTime.UtcNow;
        // Mode follows the capture only when there is no user artwork, since GetArtworkPath
        // prefers user artwork.
        if (string.IsNullOrWhiteSpace(visual.ArtworkFile))
            visual.PresentationMode = HasTransparency(frame) ? "Cutout" : "Cinematic";
        Save();
        return destination;
    }

    /// <summary>
    /// Shrinks each side to at most 64 px and converts to Bgra32. It then counts pixels in the top
    /// and bottom rows whose alpha is below 40. With a width of 64, total is 128, so more than 32
    /// clear pixels means transparent.
    /// </summary>
    private static bool HasTransparency(BitmapSource source)
    {
        var small = new FormatConvertedBitmap(new TransformedBitmap(source,
            new System.Windows.Media.ScaleTransform(Math.Min(1, 64.0 / source.PixelWidth),
                Math.Min(1, 64.0 / source.PixelHeight))), System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var width = small.PixelWidth;
        var height = small.PixelHeight;
        // Four bytes per pixel, so the stride is width × 4 and alpha sits at offset 3.
        var pixels = new byte[width * height * 4];
        small.CopyPixels(pixels, width * 4, 0);
        var clear = 0;
        var total = 0;
        for (var x = 0; x < width; x++)
        {
            if (pixels[x * 4 + 3] < 40) clear++; // top
            if (pixels[((height - 1) * width + x) * 4 + 3] < 40) clear++; // bottom
            total += 2;
        }
        return total > 0 && clear > total / 4;
    }

    /// <summary>
    /// The setting is cleared and saved before the delete, so the settings never name a file that
    /// is already gone. A failed delete is ignored.
    /// </summary>
    public void RemoveArtwork(SessionRecord session)
    {
        var fileName = Get(session).ArtworkFile;
        var path = !string.IsNullOrWhiteSpace(fileName)
            ? SecurityPolicy.DataPath("race-card", "art", fileName) : string.Empty;
        Get(session).ArtworkFile = string.Empty;
        Save();
        if (!string.IsNullOrEmpty(path)) try { SecurityPolicy.SafeDeleteFile(path); } catch { }
    }

    /// <summary>
    /// Writes every entry, including ones Get created only to read them.
    /// </summary>
    public void Save() => SecurityPolicy.AtomicWriteText(_settingsFile, JsonSerializer.Serialize(_visuals, JsonOptions));
}
