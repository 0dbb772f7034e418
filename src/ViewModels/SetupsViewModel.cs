/*
 * Lists setup files found under the user's Documents folder for binding to a view, and rebuilds
 * the whole list on each scan. The constructor creates the folder, tries to start a recursive
 * FileSystemWatcher, and runs a first scan. After that, every watcher event queues a fresh scan on
 * the UI dispatcher, and the refresh command runs the same scan directly. The scan owns Setups,
 * the count properties and the status text. When there is no watcher, a fixed warning stays in
 * place of the ready message.
 */
namespace SelreFen.ViewModels;

using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

public sealed class SetupsViewModel : ViewModelBase
{
    /// <summary>
    /// Null when the watcher could not be created; the scan checks this to keep the warning status.
    /// </summary>
    private readonly FileSystemWatcher? _watcher;

    public ObservableCollection<SetupFileItem> Setups { get; } = new();
    /// <summary>
    /// Computed on every read, so each use builds the path again.
    /// </summary>
    public string SetupFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "iRacing", "setups");

    public int SetupCount => Setups.Count;
    /// <summary>
    /// Only a count of exactly one uses the singular; for example, 0 gives "0 SETUPS FOUND".
    /// </summary>
    public string SetupCountText => SetupCount == 1 ? "1 SETUP FOUND" : SetupCount + " SETUPS FOUND";

    private string _statusText = "SCANNING SETUP FOLDER…";
    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    public ICommand RefreshCommand { get; }
    public ICommand OpenFolderCommand { get; }

    public SetupsViewModel()
    {
        RefreshCommand = new RelayCommand(RefreshSetups);
        OpenFolderCommand = new RelayCommand(OpenFolder);

        try
        {
            // The watcher constructor throws on a missing folder, so the folder is created first.
            // Any failure here drops to the catch and leaves _watcher null.
            Directory.CreateDirectory(SetupFolder);
            _watcher = new FileSystemWatcher(SetupFolder)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                Filter = "*.*",
                EnableRaisingEvents = true
            };
            _watcher.Created += OnFolderChanged;
            _watcher.Deleted += OnFolderChanged;
            _watcher.Changed += OnFolderChanged;
            _watcher.Renamed += OnFolderRenamed;
        }
        catch
        {
            StatusText = "SETUP FOLDER WATCHER UNAVAILABLE — USE REFRESH";
        }

        RefreshSetups();
    }

    private void OnFolderRenamed(object sender, RenamedEventArgs e) => OnFolderChanged(sender, e);

    /// <summary>
    /// FileSystemWatcher raises events on thread-pool threads while Setups is bound to the UI, so
    /// the rescan is queued on the dispatcher at Background priority. Each event queues its own
    /// full rescan, and with no Application the event is dropped.
    /// </summary>
    private void OnFolderChanged(object sender, FileSystemEventArgs e)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
            return;

        dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RefreshSetups));
    }

    private void RefreshSetups()
    {
        try
        {
            Directory.CreateDirectory(SetupFolder);
            // Extensions match case-insensitively, so "Fast.STO" counts; Path.GetExtension
            // includes the leading dot.
            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".sto", ".stp", ".setup" };

            var found = Directory.EnumerateFiles(SetupFolder, "*.*", SearchOption.AllDirectories)
                .Where(path => allowed.Contains(Path.GetExtension(path)))
                .Select(path =>
                {
                    var info = new FileInfo(path);
                    var relative = Path.GetRelativePath(SetupFolder, path);
                    // A file at the folder root has an empty directory, which becomes "GENERAL";
                    // "gt3\spa\fast.sto" gives "GT3 / SPA".
                    var directory = Path.GetDirectoryName(relative) ?? "";
                    // Sizes under 1024 bytes show as whole bytes, so 512 gives "512 B". Larger
                    // sizes show as kilobytes to one decimal, so 1536 gives "1.5 KB".
                    var size = info.Length < 1024
                        ? info.Length + " B"
                        : (info.Length / 1024d).ToString("0.0") + " KB";

                    return new SetupFileItem
                    {
                        Name = Path.GetFileNameWithoutExtension(path),
                        CarFolder = string.IsNullOrWhiteSpace(directory)
                            ? "GENERAL"
                            : directory.Replace("\\", " / ").ToUpperInvariant(),
                        RelativePath = relative,
                        ModifiedText = info.LastWriteTime.ToString("MMM d, yyyy  h:mm tt"),
                        SizeText = size,
                        FullPath = path
                    };
                })
                .OrderBy(x => x.CarFolder)
                .ThenBy(x => x.Name)
                .ToList();

            // The new list is built in full before Clear, so a scan that throws leaves the
            // previous items in place.
            Setups.Clear();
            foreach (var setup in found)
                Setups.Add(setup);

            // The count properties are computed and Setups changes do not notify them, so both are
            // raised by hand.
            Raise(nameof(SetupCount));
            Raise(nameof(SetupCountText));

            // Without a watcher the warning from the constructor stays in place.
            StatusText = _watcher is null ? "SETUP FOLDER WATCHER UNAVAILABLE — USE REFRESH"
                : found.Count == 0
                ? "NO .STO SETUPS FOUND YET — PRT IS WATCHING THIS FOLDER LIVE"
                : "READY — " + SetupCountText;
        }
        catch (Exception ex)
        {
            // An enumeration error, such as an unreadable subfolder, ends the whole scan here and
            // keeps the old list.
            StatusText = "SETUP SCAN FAILED — " + ex.Message;
        }
    }

    private void OpenFolder()
    {
        try
        {
            // The path is quoted for Explorer so spaces survive; any failure is ignored and no
            // status is set.
            Directory.CreateDirectory(SetupFolder);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + SetupFolder + "\"")
            {
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }
}
