/*
 * Backs a racer profile screen by holding the driver's display name, an optional avatar photo and
 * career statistics as change-notifying properties. The display name starts from saved settings
 * and is replaced when the session recorder reports a driver name, either live or from recorded
 * sessions, and each accepted name is saved back to settings. RefreshAsync recomputes every
 * statistic from the stored sessions when the object is built, when the refresh command runs, and
 * when the recorder reports a session change. A chosen photo is decoded, turned upright from its
 * EXIF orientation, re-encoded as PNG into the data folder, and its path is saved so the
 * constructor can reload it next time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SelreFen.Models;
using SelreFen.Services;

namespace SelreFen.ViewModels;

public sealed class ProfileViewModel : ViewModelBase
{
    /// <summary>
    /// _storage supplies the saved sessions for statistics, and _recorder supplies the live driver
    /// name and the change events that trigger refreshes.
    /// </summary>
    private readonly SessionStorageService _storage;
    private readonly SessionRecorderService _recorder;
    private readonly AppSettingsService _settings;
    /// <summary>
    /// Placeholder shown until a saved, live or recorded driver name replaces it.
    /// </summary>
    private string _displayName = "Waiting for iRacing";
    private string _profileImagePath = string.Empty;
    private ImageSource? _profileImageSource;
    private string _profileStatus = "Driver identity is supplied by iRacing.";
    private int _sessions;
    private int _laps;
    /// <summary>
    /// A dash marks a text statistic with no data, and RefreshAsync sets the dash again whenever
    /// its category becomes empty.
    /// </summary>
    private string _bestLap = "—";
    private string _averageFinish = "—";
    private string _favoriteTrack = "—";
    private int _cleanSessions;
    private int _wins;
    private int _topFives;
    private string _averageIncidents = "—";
    private string _bestFinish = "—";
    /// <summary>
    /// History is kept oldest first, while RecentSessions holds the newest eight, newest first.
    /// </summary>
    private IReadOnlyList<SessionRecord> _history = Array.Empty<SessionRecord>();

    public ObservableCollection<SessionRecord> RecentSessions { get; } = new();
    public int Sessions { get => _sessions; private set => Set(ref _sessions, value); }
    public int Laps { get => _laps; private set => Set(ref _laps, value); }
    public string BestLap { get => _bestLap; private set => Set(ref _bestLap, value); }
    public string AverageFinish { get => _averageFinish; private set => Set(ref _averageFinish, value); }
    public string FavoriteTrack { get => _favoriteTrack; private set => Set(ref _favoriteTrack, value); }
    public int CleanSessions { get => _cleanSessions; private set => Set(ref _cleanSessions, value); }
    public int Wins { get => _wins; private set => Set(ref _wins, value); }
    public int TopFives { get => _topFives; private set => Set(ref _topFives, value); }
    public string AverageIncidents { get => _averageIncidents; private set => Set(ref _averageIncidents, value); }
    public string BestFinish { get => _bestFinish; private set => Set(ref _bestFinish, value); }
    public IReadOnlyList<SessionRecord> History { get => _history; private set => Set(ref _history, value); }
    public string DisplayName { get => _displayName; private set => Set(ref _displayName, value); }
    public string ProfileImagePath
    {
        get => _profileImagePath;
        // HasCustomPhoto has no backing field, so its change has to be raised by hand whenever
        // either photo property changes.
        private set { if (Set(ref _profileImagePath, value)) Raise(nameof(HasCustomPhoto)); }
    }
    public ImageSource? ProfileImageSource
    {
        get => _profileImageSource;
        private set { if (Set(ref _profileImageSource, value)) Raise(nameof(HasCustomPhoto)); }
    }
    /// <summary>
    /// True only when an image actually decoded, so a saved path whose file fails to decode still
    /// counts as no photo.
    /// </summary>
    public bool HasCustomPhoto => ProfileImageSource is not null;
    public string ProfileStatus { get => _profileStatus; private set => Set(ref _profileStatus, value); }
    /// <summary>
    /// Read from settings on each get rather than cached in a field.
    /// </summary>
    public bool IsRaceCenterAutoSyncEnabled => _settings.Current.RaceCenterAutoSyncEnabled;

    /// <summary>
    /// Each call writes the flag and saves settings immediately.
    /// </summary>
    public void SetRaceCenterAutoSyncEnabled(bool value)
    {
        _settings.Current.RaceCenterAutoSyncEnabled = value;
        _settings.Save();
    }

    public ICommand RefreshCommand { get; }
    public ICommand ChangePhotoCommand { get; }
    public ICommand RemovePhotoCommand { get; }

    public ProfileViewModel(SessionStorageService storage, SessionRecorderService recorder, AppSettingsService settings)
    {
        _storage = storage;
        _recorder = recorder;
        _settings = settings;
        // The saved name is used unless it is blank or the "Alvinia Racer" name, compared without
        // case; in those cases the waiting text stays until the sim or recorded sessions supply a
        // name.
        var savedProfileName = (settings.Current.RacerDisplayName ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(savedProfileName) &&
            !string.Equals(savedProfileName, "Alvinia Racer", StringComparison.OrdinalIgnoreCase))
        {
            _displayName = savedProfileName;
        }

        // Only a file that still exists is kept, as a full path; otherwise the path is empty and
        // no image is loaded.
        _profileImagePath = File.Exists(settings.Current.RacerProfileImagePath)
            ? Path.GetFullPath(settings.Current.RacerProfileImagePath)
            : string.Empty;
        // The fields are assigned directly, so no change notifications fire during construction.
        _profileImageSource = LoadProfileImage(_profileImagePath);
        // The command starts a refresh and does not wait for it to finish.
        RefreshCommand = new RelayCommand(() => RefreshAsync());
        ChangePhotoCommand = new RelayCommand(ChangePhoto);
        RemovePhotoCommand = new RelayCommand(RemovePhoto);
        recorder.DriverIdentityChanged += OnDriverIdentityChanged;
        // Every recorder session change recomputes all statistics from storage, on the UI thread
        // because RecentSessions is bound to the view.
        recorder.SessionsChanged += (_, _) => OnUi(() => RefreshAsync());
        // A constructor cannot await, so the first statistics load is started and its task
        // discarded.
        _ = RefreshAsync();
    }

    private void OnDriverIdentityChanged(string driverName)
    {
        // The recorder event may arrive on another thread, so the name is applied through the
        // dispatcher.
        OnUi(() => ApplyIracingIdentity(driverName, live: true));
    }

    /// <summary>
    /// Blank names are ignored, so an empty reading never clears the name already shown. Longer
    /// names are cut to 60 characters, so a 75-character name keeps its first 60. Each accepted
    /// name is saved so the next start shows it, and live only chooses the status text.
    /// </summary>
    private void ApplyIracingIdentity(string driverName, bool live)
    {
        var value = (driverName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
            return;
        if (value.Length > 60)
            value = value[..60];
        DisplayName = value;
        _settings.Current.RacerDisplayName = value;
        _settings.Save();
        ProfileStatus = live
            ? "Driver identity synced live from iRacing."
            : "Driver identity loaded from your recorded iRacing sessions.";
    }

    /// <summary>
    /// The steps run in this order: size check, extension check, re-encode to the fixed PNG path,
    /// decode that file back to prove it displays, remove other avatar files, then update
    /// properties and settings. Any exception skips the property and settings updates and shows the
    /// failure text.
    /// </summary>
    private void ChangePhoto()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose racer profile photo",
            Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
            Multiselect = false,
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true)
            return;
        try
        {
            var source = new FileInfo(dialog.FileName);
            // The limit is 12,582,912 bytes, so a file one byte larger is refused before any
            // decoding starts.
            if (source.Length > 12 * 1024 * 1024)
            {
                ProfileStatus = "That image is too large. Choose one under 12 MB.";
                return;
            }
            // The extension is lower-cased first, so a name ending in .JPG passes.
            var extension = source.Extension.ToLowerInvariant();
            if (extension is not (".png" or ".jpg" or ".jpeg" or ".bmp"))
            {
                ProfileStatus = "Use a PNG, JPG/JPEG, or BMP image.";
                return;
            }
            SecurityPolicy.EnsureDataRoot();
            var folder = SecurityPolicy.DataPath("profile");
            Directory.CreateDirectory(folder);
            // Every photo is stored under this one PNG name whatever its source format, so a new
            // photo overwrites the previous one.
            var destination = Path.GetFullPath(SecurityPolicy.DataPath("profile", "racer-avatar.png"));
            NormalizeAndSaveProfileImage(source.FullName, destination);
            // A null result becomes an exception so the shared catch below reports it.
            var image = LoadProfileImage(destination)
                ?? throw new InvalidDataException("WPF could not decode the selected image.");
            // Other earlier avatar files are cleared only once the new photo is proven; a failed
            // delete is ignored so one locked file does not block the new photo.
            foreach (var old in Directory.EnumerateFiles(folder, "racer-avatar.*").Where(x => !string.Equals(Path.GetFullPath(x), destination, StringComparison.OrdinalIgnoreCase)))
            {
                try { SecurityPolicy.SafeDeleteFile(old); }
                catch { }
            }
            ProfileImagePath = destination;
            ProfileImageSource = image;
            _settings.Current.RacerProfileImagePath = destination;
            _settings.Save();
            ProfileStatus = "Profile photo updated.";
        }
        catch (Exception ex)
        {
            // Only the message is logged, and the photo properties and settings keep their earlier
            // values.
            App.WriteDiagnostic($"Profile image update failed: {ex.Message}");
            ProfileStatus = "Couldn't display that image. Try another PNG or JPG.";
        }
    }

    /// <summary>
    /// Delete failures are swallowed so the photo is still cleared from the view and settings when
    /// the file is locked or already gone.
    /// </summary>
    private void RemovePhoto()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(ProfileImagePath))
                SecurityPolicy.SafeDeleteFile(ProfileImagePath);
        }
        catch { }
        ProfileImagePath = string.Empty;
        ProfileImageSource = null;
        _settings.Current.RacerProfileImagePath = string.Empty;
        _settings.Save();
        ProfileStatus = "Profile photo removed.";
    }

    /// <summary>
    /// Only the first frame is decoded, with OnLoad caching so the pixels are read before the input
    /// stream is disposed. Because the pixels themselves are turned, the saved PNG displays upright
    /// without relying on orientation metadata.
    /// </summary>
    private static void NormalizeAndSaveProfileImage(string sourcePath, string destinationPath)
    {
        // These share flags let the source open even while another program has it open for writing
        // or deletion.
        using var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var frame = decoder.Frames.FirstOrDefault()
            ?? throw new InvalidDataException("The selected image could not be decoded.");
        var orientation = ReadExifOrientation(sourcePath, frame);
        // These are EXIF orientation values: 2 mirrors horizontally, 3 turns 180 degrees, 4
        // mirrors vertically, and 6 and 8 turn 90 and 270 degrees. Values 5 and 7 mirror first and
        // then rotate, because a group applies its children in order. Value 1 and anything else
        // get no transform.
        Transform? transform = orientation switch
        {
            2 => new ScaleTransform(-1, 1),
            3 => new RotateTransform(180),
            4 => new ScaleTransform(1, -1),
            5 => BuildTransform(new ScaleTransform(-1, 1), new RotateTransform(270)),
            6 => new RotateTransform(90),
            7 => BuildTransform(new ScaleTransform(-1, 1), new RotateTransform(90)),
            8 => new RotateTransform(270),
            _ => null
        };
        // For the landscape case below, a 1200x800 image with orientation 1 gives 1200 > 960, so
        // it is turned to 800x1200, while a 1100x1000 image is left as it is. Orientation 1 is
        // also returned when no tag is found, so images without metadata are affected too.
        BitmapSource normalized = frame;
        if (transform != null)
        {
            var transformed = new TransformedBitmap(frame, transform);
            transformed.Freeze();
            normalized = transformed;
        }
        else if (orientation == 1 && frame.PixelWidth > frame.PixelHeight * 1.2)
        {
            // Guards against old/web exporters that lost rotation metadata but
            // still produced a landscape version of a vertical profile image.
            var corrected = new TransformedBitmap(frame, new RotateTransform(90));
            corrected.Freeze();
            normalized = corrected;
            App.WriteDiagnostic("Profile image had no EXIF rotation but was strongly landscape; normalized to portrait.");
        }
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(normalized));
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        // FileMode.Create truncates any earlier avatar, and FileShare.None keeps other readers out
        // while the file is written.
        using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
        encoder.Save(output);
    }

    /// <summary>
    /// Returns an orientation from 1 to 8, and falls back to 1 for a missing, out-of-range or
    /// unreadable value. WPF metadata is tried first; the value may come back as ushort, short or
    /// byte, so each type is accepted. A query error on one path is swallowed so the next path and
    /// the raw byte scan still run.
    /// </summary>
    private static ushort ReadExifOrientation(string sourcePath, BitmapFrame frame)
    {
        if (frame.Metadata is BitmapMetadata metadata)
        {
            // The first path matches the JPEG APP1 layout and the second a TIFF-style layout; 274
            // is the EXIF orientation tag.
            foreach (var query in new[] { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}" })
            {
                try
                {
                    var value = metadata.GetQuery(query);
                    if (value is ushort orientation && orientation is >= 1 and <= 8)
                        return orientation;
                    if (value is short signedOrientation && signedOrientation is >= 1 and <= 8)
                        return (ushort)signedOrientation;
                    if (value is byte byteOrientation && byteOrientation is >= 1 and <= 8)
                        return byteOrientation;
                }
                catch { }
            }
        }
        try
        {
            var bytes = File.ReadAllBytes(sourcePath);
            // Only data that starts with the JPEG start-of-image bytes FF D8 is scanned, so PNG or
            // BMP files return 1 here.
            if (bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8)
                return 1;
            var offset = 2;
            while (offset + 4 <= bytes.Length)
            {
                // Bytes other than FF between segments are skipped one at a time until the next
                // marker is found.
                if (bytes[offset] != 0xFF)
                {
                    offset++;
                    continue;
                }
                var marker = bytes[offset + 1];
                offset += 2;
                // Start and end markers carry no length field, so the scan moves straight on past
                // them.
                if (marker == 0xD8 || marker == 0xD9)
                    continue;
                if (offset + 2 > bytes.Length)
                    break;
                // The length is big-endian and includes its own two bytes. For example, the bytes
                // 00 10 give 16, so the next marker starts 16 bytes after offset, and a value
                // under 2 is malformed.
                var segmentLength = (bytes[offset] << 8) | bytes[offset + 1];
                if (segmentLength < 2 || offset + segmentLength > bytes.Length)
                    break;
                // An APP1 segment must begin with "Exif" followed by two zero bytes, so the TIFF
                // header starts eight bytes past offset: two length bytes plus six header bytes.
                if (marker == 0xE1 && segmentLength >= 10 &&
                    bytes[offset + 2] == (byte)'E' && bytes[offset + 3] == (byte)'x' &&
                    bytes[offset + 4] == (byte)'i' && bytes[offset + 5] == (byte)'f' &&
                    bytes[offset + 6] == 0 && bytes[offset + 7] == 0)
                {
                    var tiff = offset + 8;
                    if (tiff + 8 > bytes.Length)
                        return 1;
                    // "II" means little-endian and "MM" big-endian; any other pair returns 1.
                    var little = bytes[tiff] == (byte)'I' && bytes[tiff + 1] == (byte)'I';
                    if (!little && !(bytes[tiff] == (byte)'M' && bytes[tiff + 1] == (byte)'M'))
                        return 1;
                    // These readers follow that byte order, so the bytes 2A 00 read as 42 when
                    // little-endian.
                    ushort U16(int pos) => little
                        ? (ushort)(bytes[pos] | (bytes[pos + 1] << 8))
                        : (ushort)((bytes[pos] << 8) | bytes[pos + 1]);
                    uint U32(int pos) => little
                        ? (uint)(bytes[pos] | (bytes[pos + 1] << 8) | (bytes[pos + 2] << 16) | (bytes[pos + 3] << 24))
                        : (uint)((bytes[pos] << 24) | (bytes[pos + 1] << 16) | (bytes[pos + 2] << 8) | bytes[pos + 3]);
                    if (U16(tiff + 2) != 42)
                        return 1;
                    // The IFD offset is relative to the TIFF header. Inside checked, a value above
                    // int.MaxValue throws, and the catch below logs it and yields 1.
                    var ifd = checked(tiff + (int)U32(tiff + 4));
                    if (ifd + 2 > bytes.Length)
                        return 1;
                    var entries = U16(ifd);
                    for (var i = 0; i < entries; i++)
                    {
                        // Each entry is 12 bytes (tag, type, count, value), and a SHORT value sits
                        // at the start of the value field, eight bytes in.
                        var entry = ifd + 2 + (i * 12);
                        if (entry + 12 > bytes.Length)
                            break;
                        if (U16(entry) == 274)
                        {
                            var orientation = U16(entry + 8);
                            return orientation is >= 1 and <= 8 ? orientation : (ushort)1;
                        }
                    }
                    // Only the first IFD is searched, so a file without the tag there is treated
                    // as upright.
                    return 1;
                }
                offset += segmentLength;
            }
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic($"EXIF orientation read failed: {ex.Message}");
        }
        return 1;
    }

    /// <summary>
    /// Children are applied in the order passed, so the first transform acts first.
    /// </summary>
    private static Transform BuildTransform(params Transform[] transforms)
    {
        var group = new TransformGroup();
        foreach (var transform in transforms)
            group.Children.Add(transform);
        return group;
    }

    /// <summary>
    /// Returns null for a blank path, a missing file, no frame or a decode error, and callers treat
    /// null as no photo. OnLoad reads the whole image, so the file is not held open afterwards and
    /// ChangePhoto can overwrite it.
    /// </summary>
    private static ImageSource? LoadProfileImage(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            var frame = decoder.Frames.FirstOrDefault();
            if (frame is null)
                return null;
            // Frozen bitmap sources can be assigned and reused without locks.
            frame.Freeze();
            return frame;
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic($"Profile image load failed: {ex.Message}");
            return null;
        }
    }

    private async Task RefreshAsync()
    {
        // Incomplete sessions are dropped and the rest are sorted newest first, and every
        // statistic below comes from this one list.
        var all = (await _storage.LoadAsync())
            .Where(x => !x.IsIncomplete)
            .OrderByDescending(x => x.Date)
            .ToList();
        // The live recorder name wins; otherwise the newest recorded session with a non-blank
        // driver name is used, and live is true only in the first case.
        var identity = (_recorder.LatestDriverName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(identity))
        {
            identity = all
                .Select(x => (x.DriverName ?? string.Empty).Trim())
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
        }
        if (!string.IsNullOrWhiteSpace(identity))
            OnUi(() => ApplyIracingIdentity(identity, !string.IsNullOrWhiteSpace(_recorder.LatestDriverName)));

        Sessions = all.Count;
        Laps = all.Sum(x => x.Laps);
        // Zero or negative times are ignored. Example: 83.4567 seconds rounds to 83457 ms and is
        // shown as 1:23.457.
        var best = all.Where(x => x.BestLap > 0).Select(x => x.BestLap).DefaultIfEmpty(0).Min();
        BestLap = best <= 0
            ? "—"
            : TimeSpan.FromMilliseconds(Math.Round(best * 1000))
                .ToString(@"m\:ss\.fff");
        // Groups keep the order of first appearance in the newest-first list and the sort is
        // stable, so a tie goes to the most recently driven track.
        FavoriteTrack = all
            .GroupBy(x => CleanTrackName(x.Track))
            .OrderByDescending(x => x.Count())
            .Select(x => x.Key)
            .FirstOrDefault() ?? "—";
        // Race statistics use only race sessions, and a position of 0 or less counts as unknown.
        var races = all.Where(x => SessionTypeClassifier.IsRace(x.SessionType)).ToList();
        var finishes = races.Where(x => x.FinishingPosition > 0).Select(x => x.FinishingPosition).ToList();
        // Example: finishes 1, 4 and 6 average 3.667 and are shown as P3.7.
        AverageFinish = finishes.Count == 0 ? "—" : $"P{finishes.Average():0.0}";
        // Clean sessions and average incidents count every session type, not only races. For
        // example, incidents 0, 2 and 4 average to 2.0x.
        CleanSessions = all.Count(x => x.Incidents == 0);
        Wins = races.Count(x => x.FinishingPosition == 1);
        TopFives = races.Count(x => x.FinishingPosition is > 0 and <= 5);
        AverageIncidents = all.Count == 0 ? "—" : $"{all.Average(x => x.Incidents):0.0}x";
        var bestFinish = races.Where(x => x.FinishingPosition > 0).Select(x => x.FinishingPosition).DefaultIfEmpty(0).Min();
        BestFinish = bestFinish <= 0 ? "—" : $"P{bestFinish}";
        History = all.OrderBy(x => x.Date).ToList();
        // The view holds this same collection instance, so it is cleared and refilled rather than
        // replaced.
        RecentSessions.Clear();
        foreach (var session in all.Take(8)) RecentSessions.Add(session);
    }

    /// <summary>
    /// Blank names become "Unknown Track", so those sessions group together. Both suffixes are cut
    /// wherever they appear, so "Road Course — TrackCity: A — TrackCountry: B" becomes "Road
    /// Course".
    /// </summary>
    private static string CleanTrackName(string? value)
    {
        var name = string.IsNullOrWhiteSpace(value) ? "Unknown Track" : value.Trim();
        var city = name.IndexOf(" — TrackCity:", StringComparison.OrdinalIgnoreCase);
        if (city >= 0) name = name[..city].Trim();
        var country = name.IndexOf(" — TrackCountry:", StringComparison.OrdinalIgnoreCase);
        if (country >= 0) name = name[..country].Trim();
        return name;
    }

    /// <summary>
    /// The action runs at once when there is no dispatcher or the caller is already on its thread;
    /// otherwise it is queued, and the caller carries on before it runs.
    /// </summary>
    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}
