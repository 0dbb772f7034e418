/*
 * Backs the Race Card screen. It loads the newest completed session from storage and exposes its
 * figures as formatted, bindable strings. It renders a PNG preview of the card from that session
 * and its per-session visual settings. Events from storage, the recorder, telemetry, Discord and
 * entitlements drive reloads, automatic car captures and command-state refreshes. The field
 * _latest is the state that every property, command and async path reads; each async operation
 * copies it first and sets a busy flag that also feeds its command's CanExecute. Sharing publishes
 * the result, then renders the card, then uploads it; saving locally asks for a path before
 * rendering.
 */
namespace SelreFen.ViewModels;

using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media.Imaging;
using SelreFen.Models;
using SelreFen.Services;

public sealed class RaceCardViewModel : ViewModelBase
{
    private readonly SessionStorageService _storage;
    private readonly SessionRecorderService _recorder;
    private readonly DiscordResultService _discordResults;
    private readonly DiscordIntegrationService _discord;
    /// <summary>
    /// These three services are constructed here rather than passed in, so each view model instance
    /// holds its own renderer, visual-settings service and car capturer.
    /// </summary>
    private readonly RaceCardRenderer _renderer = new();
    private readonly RaceCardVisualService _visualService = new();
    private readonly IracingCarImageCaptureService _carCapture = new();
    private readonly AppSettingsService _appSettings;
    private readonly EntitlementService _entitlements;
    private readonly ITelemetryProvider _telemetry;

    /// <summary>
    /// Shown until the first capture attempt replaces it. Both manual and automatic captures update
    /// it.
    /// </summary>
    private string _captureStatus = "Launch iRacing, and keep Trading Paints Downloader syncing your paint files before capturing.";
    private bool _isCapturingCar;
    /// <summary>
    /// Identifies the session, car, driver and team combination most recently auto-captured. When
    /// an incoming key differs, the success time is reset so the short retry interval applies
    /// again.
    /// </summary>
    private string _autoCaptureKey = string.Empty;
    /// <summary>
    /// Time of the last automatic capture attempt. It is recorded before the capture runs, so a
    /// failed attempt still throttles the next one.
    /// </summary>
    private DateTime _autoCaptureAttemptUtc = DateTime.MinValue;
    /// <summary>
    /// Stays MinValue until an automatic capture for the current key succeeds, which switches its
    /// retry interval from 15 seconds to 10 minutes.
    /// </summary>
    private DateTime _autoCaptureSuccessUtc = DateTime.MinValue;
    private bool _showProfilePhoto = true;
    private string _teamName = string.Empty;
    private double _carArtZoom = 100;
    private double _carArtHorizontalOffset;
    private double _carArtVerticalOffset;
    /// <summary>
    /// True while LoadVisualsForSession copies stored settings into the backing fields. The
    /// bindable setters check it so they don't write those values straight back to the visual
    /// service or start renders.
    /// </summary>
    private bool _isLoadingVisuals;
    /// <summary>
    /// Set when a render is requested while one is running. The running render starts exactly one
    /// more when it ends, so any burst of requests collapses into a single follow-up.
    /// </summary>
    private bool _previewQueued;
    private bool _isSavingSplit;
    private string _splitEntry = string.Empty;
    private string _splitStatus = "An official split isn't always included in iRacing telemetry.";

    /// <summary>
    /// With SplitNumber 3 and SplitCount 7 this shows "3/7", and with a count of 0 it shows just
    /// "3". With no session, or a split number of 0 or less, it shows a dash.
    /// </summary>
    public string Split => _latest is not { SplitNumber: > 0 } ? "—" : _latest.SplitCount > 0 ? $"{_latest.SplitNumber}/{_latest.SplitCount}" : _latest.SplitNumber.ToString();
    public string SplitSource => _latest is { SplitNumber: > 0 } ? _latest.SplitConfirmedByUser ? "Confirmed by you from iRacing results." : "Received from iRacing session metadata." : "No verified split available from this session.";
    public string SplitEntry { get => _splitEntry; set => Set(ref _splitEntry, value); }
    public string SplitStatus { get => _splitStatus; private set => Set(ref _splitStatus, value); }
    /// <summary>
    /// The newest session not flagged incomplete, replaced by LoadLatestAsync. When it is null,
    /// every command except the Discord destination refresh is disabled, through HasResult or
    /// HasCustomArtwork.
    /// </summary>
    private SessionRecord? _latest;
    private bool _isSharing;
    private bool _isLoadingDestinations;
    private bool _isRenderingPreview;
    private bool _isSavingLocal;
    private DiscordShareDestination? _selectedDestination;
    private System.Windows.Media.ImageSource? _previewImage;
    private string _shareStatus = "Finish a recorded iRacing session to create a Race Card.";
    private readonly RelayCommand _shareCommand;
    private readonly RelayCommand _refreshPreviewCommand;
    private readonly RelayCommand _saveLocalCommand;
    private readonly RelayCommand _saveSplitCommand;

    /// <summary>
    /// Cleared and refilled by LoadDestinationsAsync, and emptied when Discord disconnects.
    /// </summary>
    public ObservableCollection<DiscordShareDestination> ShareDestinations { get; } = new();

    public RaceCardViewModel(
        SessionStorageService storage,
        SessionRecorderService recorder,
        DiscordResultService discordResults,
        DiscordIntegrationService discord,
        AppSettingsService appSettings,
        EntitlementService entitlements,
        ITelemetryProvider telemetry)
    {
        _storage = storage;
        _recorder = recorder;
        _discordResults = discordResults;
        _discord = discord;
        _appSettings = appSettings;
        _entitlements = entitlements;
        _telemetry = telemetry;
        // Manual capture. The command is disabled while any capture, manual or automatic, is
        // running because it reads IsCapturingCar.
        CaptureCarLiveryCommand = new RelayCommand(() => CaptureLatestAsync(), () => HasResult && !IsCapturingCar);
        ImportCarArtworkCommand = new RelayCommand(ImportCarArtwork, () => HasResult);
        RemoveCarArtworkCommand = new RelayCommand(RemoveCarArtwork, () => HasCustomArtwork);
        _showProfilePhoto = _visualService.ShowProfilePhoto;
        _saveSplitCommand = new RelayCommand(() => SaveSplitAsync(), () => HasResult && !_isSavingSplit);
        // Sharing needs a result, the Pro entitlement, a connected Discord state and at least one
        // destination. With several destinations one must be selected; a lone destination is
        // accepted as is, and LoadDestinationsAsync also selects it automatically.
        _shareCommand = new RelayCommand(
            () => ShareAsync(),
            () => HasResult && !_isSharing && PremiumUnlocked && _discord.State.Connected && ShareDestinations.Count > 0 && (ShareDestinations.Count == 1 || SelectedDestination is not null));
        _refreshPreviewCommand = new RelayCommand(() => RenderPreviewAsync(), () => HasResult && !_isRenderingPreview);
        // Local export is blocked while a preview renders, as well as while a save is already
        // running.
        _saveLocalCommand = new RelayCommand(
            () => SaveLocalAsync(),
            () => HasResult && PremiumUnlocked && !_isSavingLocal && !_isRenderingPreview);

        RefreshDiscordDestinationsCommand = new RelayCommand(
            () => LoadDestinationsAsync(),
            () => PremiumUnlocked && _discord.State.Connected && !_isLoadingDestinations);

        // Each of these handlers routes UI work through OnUi, which runs inline on the dispatcher
        // thread and posts to the dispatcher otherwise.
        _recorder.SessionsChanged += OnSessionsChanged;
        _recorder.SessionSaved += OnSessionSaved;
        _telemetry.SnapshotReceived += OnTelemetrySnapshot;
        _recorder.DriverIdentityChanged += OnDriverIdentityChanged;
        _discord.StateChanged += OnDiscordStateChanged;
        // Entitlement changes affect the share, save and destination commands, so all three are
        // re-evaluated here together with the premium texts.
        _entitlements.StateChanged += (_, _) => OnUi(() =>
        {
            Raise(nameof(PremiumUnlocked));
            Raise(nameof(PremiumAccessText));
            _shareCommand.Refresh();
            _saveLocalCommand.Refresh();
            (RefreshDiscordDestinationsCommand as RelayCommand)?.Refresh();
        });
        // A settings change can alter the displayed racer name and the profile photo path, and
        // both feed the rendered card, so the preview is rebuilt.
        _appSettings.SettingsChanged += (_, _) =>
        {
            OnUi(() => Raise(nameof(RacerName)));
            RenderPreviewAsync();
        };
        // Not awaited. The constructor returns before the first load finishes, so bindings start
        // out showing the empty-state texts.
        RefreshAsync();
    }

    /// <summary>
    /// Runs in order: the latest session is loaded and its preview rendered first, then the Discord
    /// destinations are fetched.
    /// </summary>
    public async Task RefreshAsync()
    {
        await LoadLatestAsync();
        await LoadDestinationsAsync();
    }

    /// <summary>
    /// Any change to the stored sessions triggers a full reload, which may switch the card to a
    /// different, newer session.
    /// </summary>
    private void OnSessionsChanged(object? sender, EventArgs e) => RefreshAsync();

    private void OnSessionSaved(object? sender, SessionRecord session) =>
        OnUi(() => SaveArtSnapshotAsync(session));

    /// <summary>
    /// Only when TrySaveSessionArtSnapshot reports success is the session written back with
    /// UpsertAsync. The preview is re-rendered only if that session is the one on display. Failures
    /// are logged, not rethrown.
    /// </summary>
    private async Task SaveArtSnapshotAsync(SessionRecord session)
    {
        try
        {
            if (!_visualService.TrySaveSessionArtSnapshot(session))
                return;

            await _storage.UpsertAsync(session);
            if (_latest?.Id == session.Id)
                await RenderPreviewAsync();
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Race Card session paint snapshot failed: " + ex.Message);
        }
    }

    private void OnTelemetrySnapshot(object? sender, TelemetrySnapshot s)
    {
        // Auto-capture runs only if it is enabled, the customer id is positive and a car path is
        // present. Of the session states, only 1, 2, 5 and 6 pass the next check.
        if (!_visualService.AutoCaptureCarLivery || s.IracingCustomerId <= 0 || string.IsNullOrWhiteSpace(s.CarPath))
            return;
        if (s.SessionState is not 1 and not 2 and not 5 and not 6)
            return;
        // Any change to the session, subsession, car, customer or team produces a new key, which
        // counts as a new capture target.
        var key = s.SessionId + ":" + s.SubSessionId + ":" + s.CarPath + ":" + s.IracingCustomerId + ":" + s.IracingTeamId;
        var attemptedUtc = DateTime.UtcNow;
        if (key != _autoCaptureKey) _autoCaptureSuccessUtc = DateTime.MinValue;
        // Example for one key: a capture at t=0 fails, so a snapshot at t=10s is skipped and one
        // at t=16s retries. After a success, the same key waits 10 minutes. A new key always
        // passes the time check because the key comparison fails.
        var retryInterval = _autoCaptureSuccessUtc == DateTime.MinValue ? TimeSpan.FromSeconds(15) : TimeSpan.FromMinutes(10);
        if (_isCapturingCar || (key == _autoCaptureKey && attemptedUtc - _autoCaptureAttemptUtc < retryInterval)) return;
        _autoCaptureKey = key;
        _autoCaptureAttemptUtc = attemptedUtc;
        // A minimal record holding only the car and identity fields the capturer reads. It is not
        // stored.
        var session = new SessionRecord { Car = s.CarName, CarPath = s.CarPath, CarId = s.CarId, CarNumber = s.CarNumber, IracingCustomerId = s.IracingCustomerId, IracingTeamId = s.IracingTeamId };
        // Checked again inside the dispatched action because a capture may have started between
        // the check above and this action running.
        OnUi(() => { if (!IsCapturingCar) CaptureCarAsync(session, false); });
    }

    private async Task CaptureLatestAsync()
    {
        if (_latest is not null) await CaptureCarAsync(_latest, true);
    }

    /// <summary>
    /// When announce is true, the capture is manual and progress is reported in ShareStatus. When
    /// it is false, the capture is automatic, stays silent and requires a synced local paint.
    /// IsCapturingCar is set here and cleared in finally, which prevents overlapping captures.
    /// </summary>
    private async Task CaptureCarAsync(SessionRecord session, bool announce)
    {
        if (IsCapturingCar) return;
        IsCapturingCar = true;
        try
        {
            if (announce) ShareStatus = "Checking your local iRacing / Trading Paints paint and iRacing 3D renderer…";
            // Auto capture stays silent and only takes a car with a synced local paint. Only manual
            // captures write to ShareStatus.
            var (png, status) = await _carCapture.TryCaptureAsync(session, requireSyncedPaint: !announce);
            // No image came back. Only the capturer's explanation is shown, and the success time
            // is left untouched, so automatic retries keep the 15-second interval.
            if (png is null)
            {
                CaptureStatus = status;
                if (announce) ShareStatus = status;
                return;
            }
            _visualService.ImportCapturedImage(session, png);
            if (!announce)
                _autoCaptureSuccessUtc = DateTime.UtcNow;
            // For a manual capture, the new image is also snapshotted into the displayed session
            // when all of these hold: the session has no car snapshot file yet, it uses the same
            // vehicle key as the capture, and its date lies within 3 hours of now in either
            // direction.
            if (announce &&
                _latest is not null &&
                string.IsNullOrWhiteSpace(_latest.RaceCardCarSnapshotFile) &&
                RaceCardVisualService.VehicleKey(_latest) == RaceCardVisualService.VehicleKey(session) &&
                Math.Abs((_latest.Date.ToUniversalTime() - DateTime.UtcNow).TotalHours) < 3)
            {
                await SaveArtSnapshotAsync(_latest);
            }
            // Visuals are reloaded and the preview re-rendered only when the captured vehicle
            // matches the displayed session. Captures of other cars are stored for later sessions.
            if (_latest is not null && RaceCardVisualService.VehicleKey(_latest) == RaceCardVisualService.VehicleKey(session))
            {
                LoadVisualsForSession();
                await RenderPreviewAsync();
            }
            CaptureStatus = status;
            if (announce) ShareStatus = status + " Race Card preview updated. Imported car photos still take priority.";
        }
        catch (Exception ex)
        {
            // Exceptions are logged with their type name and replaced by a generic hint, so the
            // user never sees a raw exception.
            App.WriteDiagnostic("iRacing local car capture failed: " + ex.GetType().Name + ": " + ex.Message);
            CaptureStatus = "Car capture failed. Check that iRacing is running and Trading Paints is synced; otherwise import a 3D car viewer screenshot.";
            if (announce) ShareStatus = CaptureStatus;
        }
        finally
        {
            IsCapturingCar = false;
        }
    }

    /// <summary>
    /// The racer name getter prefers the recorder's live driver name, so an identity change can
    /// alter both the label and the rendered card.
    /// </summary>
    private void OnDriverIdentityChanged(string driverName)
    {
        OnUi(() => Raise(nameof(RacerName)));
        RenderPreviewAsync();
    }

    private void OnDiscordStateChanged(object? sender, EventArgs e) => OnUi(() =>
    {
        Raise(nameof(IsDiscordConnected));
        (RefreshDiscordDestinationsCommand as RelayCommand)?.Refresh();
        // Skipped with no result or during a share, so share progress messages aren't overwritten.
        if (HasResult && !_isSharing)
            ShareStatus = _discord.State.Connected ? "Loading your Alvinia-enabled Discord servers…" : "Connect Discord in Settings to share your Race Card.";
        if (_discord.State.Connected)
            LoadDestinationsAsync();
        else
        {
            // On disconnect, the destinations and the selection are dropped at once. The share
            // command's CanExecute also fails on the disconnected state.
            ShareDestinations.Clear();
            SelectedDestination = null;
            Raise(nameof(HasShareDestinations));
        }
    });

    public string Track => _latest?.Track ?? "NO COMPLETED SESSION";
    public string Car => _latest?.Car ?? "Waiting for a recorded result";
    public string SessionType => _latest?.SessionType ?? "iRacing Session";
    /// <summary>
    /// Formatted with the current culture from the session's stored date, with no time zone
    /// conversion.
    /// </summary>
    public string SessionDate => _latest is null ? "—" : _latest.Date.ToString("MMM d, yyyy · h:mm tt");
    public string RacerName
    {
        get
        {
            // With sharing consent, the order is: the trimmed live telemetry name, then the
            // recorded session name. Without consent, or when both are blank, the settings display
            // name is used. A blank value or the default placeholder name, compared
            // case-insensitively, becomes a generic driver label.
            if (_appSettings.Current.IracingOwnDisplayNameSharingConsent)
            {
                var telemetryName = (_recorder.LatestDriverName ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(telemetryName)) return telemetryName;
                var recordedName = (_latest?.DriverName ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(recordedName)) return recordedName;
            }

            var name = (_appSettings.Current.RacerDisplayName ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(name) || string.Equals(name, "Alvinia Racer", StringComparison.OrdinalIgnoreCase)
                ? "iRacing Driver"
                : name;
        }
    }
    public string StartPosition => FormatPosition(_latest?.StartingPosition ?? 0);
    public string FinishPosition => FormatPosition(_latest?.FinishingPosition ?? 0);
    /// <summary>
    /// Start minus finish, so gaining places is positive. P8 to P3 gives "+5", P3 to P8 gives "-5",
    /// and an unchanged position gives "+0". A missing or non-positive position gives a dash.
    /// </summary>
    public string PositionsChanged
    {
        get
        {
            if (_latest is null || _latest.StartingPosition <= 0 || _latest.FinishingPosition <= 0) return "—";
            var change = _latest.StartingPosition - _latest.FinishingPosition;
            return change < 0 ? change.ToString() : $"+{change}";
        }
    }
    public string Laps => (_latest?.Laps ?? 0).ToString();
    public string BestLap => FormatLap(_latest?.BestLap ?? 0);
    public string Incidents => $"{_latest?.Incidents ?? 0}x";
    /// <summary>
    /// N0 adds culture-specific group separators with no decimals, so 2345 reads "2,345" under an
    /// English culture.
    /// </summary>
    public string StrengthOfField => _latest is null || _latest.StrengthOfField <= 0 ? "—" : _latest.StrengthOfField.ToString("N0");
    public string Consistency => _latest is null ? "—" : $"{_latest.Consistency:0}%";
    public string ShareStatus
    {
        get => _shareStatus;
        private set => Set(ref _shareStatus, value);
    }
    public System.Windows.Media.ImageSource? PreviewImage
    {
        get => _previewImage;
        private set => Set(ref _previewImage, value);
    }
    public bool HasResult => _latest is not null;
    public string VehicleIdentity => _latest is null ? "Waiting for session" : string.IsNullOrWhiteSpace(_latest.CarPath) ? _latest.Car : _latest.CarPath;
    public string CaptureStatus { get => _captureStatus; private set => Set(ref _captureStatus, value); }
    /// <summary>
    /// Precedence matches BuildVisualOptions: a user photo wins over a 3D capture, which wins over
    /// the class art fallback.
    /// </summary>
    public string CustomArtworkStatus => _latest is null
        ? "Complete a session to customize this car."
        : _visualService.HasUserArtwork(_latest)
            ? "YOUR CAR PHOTO ACTIVE · " + Car
            : _visualService.HasCapturedArtwork(_latest)
                ? "iRACING 3D CAR CAPTURE ACTIVE · " + Car
                : "CLASS ART FALLBACK · Capture with iRacing running, or upload a car screenshot.";
    public bool HasCustomArtwork => _latest is not null && _visualService.HasUserArtwork(_latest);
    /// <summary>
    /// The capture command is refreshed only when the value actually changes, because Set returns
    /// false on an unchanged value.
    /// </summary>
    public bool IsCapturingCar { get => _isCapturingCar; private set { if (!Set(ref _isCapturingCar, value)) return; (CaptureCarLiveryCommand as RelayCommand)?.Refresh(); } }
    public bool AutoCaptureCarLivery
    {
        get => _visualService.AutoCaptureCarLivery;
        set { if (_visualService.AutoCaptureCarLivery == value) return; _visualService.AutoCaptureCarLivery = value; Raise(nameof(AutoCaptureCarLivery)); }
    }
    /// <summary>
    /// Reads as true when there is no session. The setter stores "Cinematic" or "Cutout" in the
    /// visual record for the current session, saves it and re-renders. It ignores writes during
    /// visual loading or with no session.
    /// </summary>
    public bool UseCinematicLayout
    {
        get => _latest is null || _visualService.Get(_latest).PresentationMode == "Cinematic";
        set
        {
            if (_isLoadingVisuals || _latest is null) return;
            var visual = _visualService.Get(_latest);
            var mode = value ? "Cinematic" : "Cutout";
            if (visual.PresentationMode == mode) return;
            visual.PresentationMode = mode;
            _visualService.Save();
            Raise(nameof(UseCinematicLayout));
            RenderPreviewAsync();
        }
    }
    /// <summary>
    /// A single global flag rather than a per-session one. It is still written to the service when
    /// no session exists, unlike the per-session setters below.
    /// </summary>
    public bool ShowProfilePhoto { get => _showProfilePhoto; set { if (!Set(ref _showProfilePhoto, value) || _isLoadingVisuals) return; _visualService.ShowProfilePhoto = value; RenderPreviewAsync(); } }
    /// <summary>
    /// The backing field keeps the full text, but at most 80 characters are stored and rendered. A
    /// 100-character name shows in full in the box until the next visual load, which shows the
    /// stored 80.
    /// </summary>
    public string TeamName { get => _teamName; set { if (!Set(ref _teamName, value) || _isLoadingVisuals || _latest is null) return; _visualService.Get(_latest).TeamName = value.Length > 80 ? value[..80] : value; _visualService.Save(); RenderPreviewAsync(); } }
    /// <summary>
    /// The slider percentage is stored as a factor clamped to 0.65–2.5. For example, 300 stores 2.5
    /// and 50 stores 0.65. The backing field keeps the raw value until LoadVisualsForSession clamps
    /// it back into 65–250.
    /// </summary>
    public double CarArtZoom { get => _carArtZoom; set { if (!Set(ref _carArtZoom, value) || _isLoadingVisuals || _latest is null) return; _visualService.Get(_latest).Zoom = Math.Clamp(value / 100.0, 0.65, 2.5); _visualService.Save(); RenderPreviewAsync(); } }
    /// <summary>
    /// The offsets are stored as given, with no clamping in this class.
    /// </summary>
    public double CarArtHorizontalOffset { get => _carArtHorizontalOffset; set { if (!Set(ref _carArtHorizontalOffset, value) || _isLoadingVisuals || _latest is null) return; _visualService.Get(_latest).HorizontalOffset = value; _visualService.Save(); RenderPreviewAsync(); } }
    public double CarArtVerticalOffset { get => _carArtVerticalOffset; set { if (!Set(ref _carArtVerticalOffset, value) || _isLoadingVisuals || _latest is null) return; _visualService.Get(_latest).VerticalOffset = value; _visualService.Save(); RenderPreviewAsync(); } }
    public System.Windows.Input.ICommand CaptureCarLiveryCommand { get; }
    public System.Windows.Input.ICommand ImportCarArtworkCommand { get; }
    public System.Windows.Input.ICommand RemoveCarArtworkCommand { get; }
    public bool IsDiscordConnected => _discord.State.Connected;
    public bool PremiumUnlocked => _entitlements.Has(AlviniaFeature.RaceCardPro);
    public string PremiumAccessText => PremiumUnlocked
        ? "PRO RACE CARD EXPORT & SHARING UNLOCKED"
        : "FREE includes Race Card preview. Pro unlocks local PNG export and Discord sharing.";
    /// <summary>
    /// A changed selection re-evaluates the share command, since choosing among several
    /// destinations is one of its conditions.
    /// </summary>
    public DiscordShareDestination? SelectedDestination
    {
        get => _selectedDestination;
        set
        {
            if (!Set(ref _selectedDestination, value)) return;
            _shareCommand.Refresh();
        }
    }
    public bool HasShareDestinations => ShareDestinations.Count > 0;
    public System.Windows.Input.ICommand ShareToDiscordCommand => _shareCommand;
    public System.Windows.Input.ICommand RefreshDiscordDestinationsCommand { get; }
    public System.Windows.Input.ICommand RefreshPreviewCommand => _refreshPreviewCommand;
    public System.Windows.Input.ICommand SaveLocalCommand => _saveLocalCommand;
    public System.Windows.Input.ICommand SaveSplitCommand => _saveSplitCommand;


    /// <summary>
    /// The newest session wins by Date, and incomplete sessions are skipped. _latest is assigned
    /// before the UI block, so every getter raised there reads the new session.
    /// </summary>
    private async Task LoadLatestAsync()
    {
        var sessions = await _storage.LoadAsync();
        _latest = sessions.Where(x => !x.IsIncomplete).OrderByDescending(x => x.Date).FirstOrDefault();
        OnUi(() =>
        {
            Raise(nameof(Track));
            Raise(nameof(Car));
            Raise(nameof(SessionType));
            Raise(nameof(SessionDate));
            Raise(nameof(RacerName));
            Raise(nameof(StartPosition));
            Raise(nameof(FinishPosition));
            Raise(nameof(PositionsChanged));
            Raise(nameof(Laps));
            Raise(nameof(BestLap));
            Raise(nameof(Incidents));
            Raise(nameof(StrengthOfField));
            Raise(nameof(Split));
            Raise(nameof(SplitSource));
            // The entry box is pre-filled in the same format as Split, and left empty when there
            // is no positive split number.
            SplitEntry = _latest is { SplitNumber: > 0 } ? _latest.SplitCount > 0 ? $"{_latest.SplitNumber}/{_latest.SplitCount}" : _latest.SplitNumber.ToString() : string.Empty;
            SplitStatus = _latest is null ? "Complete a session first." : _latest.SplitConfirmedByUser ? "Split saved with this result." : "If iRacing did not supply the split, enter it from your official results.";
            _saveSplitCommand.Refresh();
            Raise(nameof(Consistency));
            Raise(nameof(HasResult));
            (CaptureCarLiveryCommand as RelayCommand)?.Refresh();
            // Visuals load before ShareStatus is set and the commands refresh, so the artwork and
            // layout properties already reflect the new session.
            LoadVisualsForSession();
            ShareStatus = _latest is null
                ? "Finish a recorded iRacing session to create a Race Card."
                : _discord.State.Connected
                    ? "Official Alvinia Race Card ready."
                    : "Race Card ready. Connect Discord in Settings when you want to share it.";
            _shareCommand.Refresh();
            _refreshPreviewCommand.Refresh();
            _saveLocalCommand.Refresh();
        });
        await RenderPreviewAsync();
    }


    /// <summary>
    /// An optional case-insensitive "split" prefix is accepted, then a number from 1 to 9999, then
    /// an optional "/" or "of" with a total in the same range. "Split 2 of 5" and "2/5" give 2 and
    /// 5, "3" gives 3 and 0, and "6/5", "0" and "02" fail. Blank text returns true with both values
    /// zero, which means clear.
    /// </summary>
    private static bool TryParseVerifiedSplit(string text, out int number, out int count)
    {
        number = 0;
        count = 0;
        if (string.IsNullOrWhiteSpace(text)) return true; // explicit clear
        var m = System.Text.RegularExpressions.Regex.Match(text.Trim(), @"^(?:split[ \t]+)?(?<n>[1-9][0-9]{0,3})(?:[ \t]*(?:/|of)[ \t]*(?<c>[1-9][0-9]{0,3}))?$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!m.Success || !int.TryParse(m.Groups["n"].Value, out number)) return false;
        if (m.Groups["c"].Success && !int.TryParse(m.Groups["c"].Value, out count)) return false;
        return count == 0 || number <= count;
    }

    private async Task SaveSplitAsync()
    {
        var session = _latest;
        // The busy flag is also part of the command's CanExecute. This check covers direct calls
        // made while a save is running.
        if (session is null || _isSavingSplit) return;
        if (!TryParseVerifiedSplit(SplitEntry, out var number, out var count))
        {
            SplitStatus = "Enter a valid split like 2 or 2/5 (split cannot exceed total).";
            return;
        }

        _isSavingSplit = true;
        OnUi(_saveSplitCommand.Refresh);
        try
        {
            // A false result from storage is treated as the session having disappeared. The
            // message asks the user to refresh.
            if (!await _storage.SetVerifiedSplitAsync(session.Id, number, count))
            {
                OnUi(() => SplitStatus = "Session not found. Refresh your Race Card and try again.");
                return;
            }
            OnUi(() =>
            {
                // Skipped if _latest was replaced during the await, so a newer session never
                // receives this split.
                if (_latest?.Id != session.Id)
                    return;
                _latest.SplitNumber = number;
                _latest.SplitCount = count;
                // Only a non-zero split counts as confirmed. Clearing still marks the record as
                // manually edited, so SplitSource then reports no verified split.
                _latest.SplitConfirmedByUser = number > 0;
                _latest.SplitManuallyEdited = true;
                Raise(nameof(Split));
                Raise(nameof(SplitSource));
                SplitStatus = number == 0
                    ? "Split cleared for this result."
                    : "Confirmed split saved. The Race Card image and export now use it.";
                RenderPreviewAsync();
            });
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Race Card split update failed: " + ex.GetType().Name + ": " + ex.Message);
            OnUi(() => SplitStatus = "Could not save your split. The previous result was kept.");
        }
        finally
        {
            _isSavingSplit = false;
            OnUi(_saveSplitCommand.Refresh);
        }
    }

    /// <summary>
    /// Copies _latest first, so a reload during the await can't change which session this render
    /// draws. No session clears the preview.
    /// </summary>
    private async Task RenderPreviewAsync()
    {
        var session = _latest;
        if (session is null)
        {
            OnUi(() => PreviewImage = null);
            return;
        }

        // Rendering never overlaps. A concurrent request only sets the queue flag.
        if (_isRenderingPreview)
        {
            _previewQueued = true;
            return;
        }

        _isRenderingPreview = true;
        OnUi(_refreshPreviewCommand.Refresh);
        try
        {
            // The render, including the RacerName and visual-option reads, runs on the dispatcher
            // thread. LoadImage freezes the bitmap, so it can be assigned from a UI callback
            // afterwards.
            var png = await OnUiAsync(() => _renderer.Render(session, RacerName, BuildVisualOptions(session)));
            var image = LoadImage(png);
            OnUi(() => PreviewImage = image);
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Race Card preview render failed: " + ex.Message);
            OnUi(() => ShareStatus = "The Race Card preview could not be rendered.");
        }
        finally
        {
            _isRenderingPreview = false;
            OnUi(_refreshPreviewCommand.Refresh);
            // Starts the queued render only after the busy flag has been cleared, otherwise that
            // render would just queue itself again.
            if (_previewQueued)
            {
                _previewQueued = false;
                RenderPreviewAsync();
            }
        }
    }

    private async Task LoadDestinationsAsync()
    {
        // Returns early without Pro access or a Discord connection, leaving the current
        // destination list untouched.
        if (_isLoadingDestinations || !PremiumUnlocked || !_discord.State.Connected) return;
        _isLoadingDestinations = true;
        OnUi(() => (RefreshDiscordDestinationsCommand as RelayCommand)?.Refresh());
        var destinations = await _discordResults.GetShareDestinationsAsync();
        OnUi(() =>
        {
            var previousGuild = SelectedDestination?.GuildId;
            ShareDestinations.Clear();
            foreach (var destination in destinations) ShareDestinations.Add(destination);
            // Keeps the previously chosen server if it is still listed, otherwise selects the only
            // entry, otherwise selects none. For example, if servers A and B are listed and A was
            // chosen, reloading with A, B and C keeps A.
            SelectedDestination = ShareDestinations.FirstOrDefault(x => x.GuildId == previousGuild) ?? (ShareDestinations.Count == 1 ? ShareDestinations[0] : null);
            Raise(nameof(HasShareDestinations));
            ShareStatus = ShareDestinations.Count switch
            {
                0 => string.IsNullOrWhiteSpace(_discordResults.LastDestinationError)
                    ? "No configured Alvinia server found. A server manager must run /alvinia setup in Discord."
                    : _discordResults.LastDestinationError,
                1 => "Ready to generate and share to " + ShareDestinations[0].DisplayName + ".",
                _ => "Choose a Discord server, then generate and share your Race Card."
            };
            _shareCommand.Refresh();
        });
        _isLoadingDestinations = false;
        OnUi(() => (RefreshDiscordDestinationsCommand as RelayCommand)?.Refresh());
    }

    /// <summary>
    /// Three stages in order: publish the result, render the PNG, upload it. Each failure ends the
    /// share early, clears _isSharing and refreshes the command, so the button becomes usable
    /// again.
    /// </summary>
    private async Task ShareAsync()
    {
        var session = _latest;
        if (session is null || _isSharing) return;

        _isSharing = true;
        OnUi(() =>
        {
            ShareStatus = "Publishing race result to Alvinia Cloud…";
            _shareCommand.Refresh();
        });

        // Publishing comes first, so no image is rendered or uploaded for a result the service
        // rejected.
        if (!await _discordResults.PublishAsync(session))
        {
            OnUi(() => ShareStatus = _discord.State.Connected
                ? "Could not publish the result to Alvinia Cloud. Try again."
                : "Connect Discord in Settings first.");
            _isSharing = false;
            OnUi(_shareCommand.Refresh);
            return;
        }

        OnUi(() => ShareStatus = "Generating the official Alvinia Race Card PNG…");
        byte[] png;
        try
        {
            // A fresh render, not the cached preview, so the upload reflects the current name and
            // visual settings. The preview is then replaced with the same image.
            png = await OnUiAsync(() => _renderer.Render(session, RacerName, BuildVisualOptions(session)));
            var preview = LoadImage(png);
            OnUi(() => PreviewImage = preview);
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Race Card render failed: " + ex.Message);
            OnUi(() => ShareStatus = "Could not render the Race Card image.");
            _isSharing = false;
            OnUi(_shareCommand.Refresh);
            return;
        }

        OnUi(() => ShareStatus = "Uploading Race Card to Discord…");
        // The guild id is null when nothing is selected. In that case the result service decides
        // the target.
        var result = await _discordResults.ShareRaceCardImageAsync(png, SelectedDestination?.GuildId);
        OnUi(() => ShareStatus = result.Message);
        _isSharing = false;
        OnUi(_shareCommand.Refresh);
    }


    private async Task SaveLocalAsync()
    {
        var session = _latest;
        if (session is null || _isSavingLocal) return;

        // Characters not allowed in file names become underscores; for example, a track named
        // "A/B" becomes "A_B". A null track, or a name that trims to blank, falls back to "Race".
        var invalid = Path.GetInvalidFileNameChars();
        var fileSafeTrack = new string((session.Track ?? "Race")
            .Select(ch => invalid.Contains(ch) ? '_' : ch)
            .ToArray()).Trim();

        if (string.IsNullOrWhiteSpace(fileSafeTrack))
            fileSafeTrack = "Race";

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save Alvinia Race Card",
            Filter = "PNG Image (*.png)|*.png",
            DefaultExt = ".png",
            AddExtension = true,
            FileName = $"Alvinia_RaceCard_{session.Date:yyyy-MM-dd}_{fileSafeTrack}.png"
        };

        // Cancelling the dialog returns before the busy flag is set, so nothing needs to be reset.
        if (dialog.ShowDialog() != true) return;

        _isSavingLocal = true;

        OnUi(() =>
        {
            ShareStatus = "Generating the official Alvinia Race Card PNG…";
            _saveLocalCommand.Refresh();
            _refreshPreviewCommand.Refresh();
        });

        try
        {
            // The image is rendered after the path is chosen and written exactly as rendered. A
            // render or write failure is logged and reported, and leaves any existing file
            // untouched only if the write never started.
            var png = await OnUiAsync(() => _renderer.Render(session, RacerName, BuildVisualOptions(session)));
            await File.WriteAllBytesAsync(dialog.FileName, png);

            var preview = LoadImage(png);

            OnUi(() =>
            {
                PreviewImage = preview;
                ShareStatus = "Race Card saved to " + dialog.FileName;
            });
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Race Card local save failed: " + ex.Message);
            OnUi(() => ShareStatus = "Could not save the Race Card image.");
        }
        finally
        {
            _isSavingLocal = false;

            OnUi(() =>
            {
                _saveLocalCommand.Refresh();
                _refreshPreviewCommand.Refresh();
            });
        }
    }

    /// <summary>
    /// Car art priority: the user's imported photo, then the session's stored art snapshot if one
    /// exists, then the general artwork path for the car. The profile photo path is passed only
    /// when the global toggle is on.
    /// </summary>
    private RaceCardVisualOptions BuildVisualOptions(SessionRecord session)
    {
        var visual = _visualService.Get(session);
        var path = _appSettings.Current.RacerProfileImagePath;
        return new RaceCardVisualOptions
        {
            CarArtworkPath = _visualService.HasUserArtwork(session) ? _visualService.GetArtworkPath(session)
                : string.IsNullOrWhiteSpace(_visualService.SessionArtworkPath(session)) ? _visualService.GetArtworkPath(session)
                : _visualService.SessionArtworkPath(session),
            PresentationMode = visual.PresentationMode,
            ProfilePhotoPath = _visualService.ShowProfilePhoto ? path : null,
            TeamName = visual.TeamName,
            Zoom = visual.Zoom,
            HorizontalOffset = visual.HorizontalOffset,
            VerticalOffset = visual.VerticalOffset
        };
    }

    /// <summary>
    /// The backing fields are written directly and then raised. Because _isLoadingVisuals is true,
    /// the bindings' write-back doesn't save or re-render. The finally block guarantees the flag is
    /// cleared.
    /// </summary>
    private void LoadVisualsForSession()
    {
        _isLoadingVisuals = true;
        try
        {
            _showProfilePhoto = _visualService.ShowProfilePhoto;
            var visual = _latest is null ? new RaceCardCarVisual() : _visualService.Get(_latest);
            _teamName = visual.TeamName;
            // The stored factor is turned back into a percentage for the slider; for example, 1.2
            // shows as 120. The value is clamped to 65–250 to match the range the setter stores.
            _carArtZoom = Math.Clamp(visual.Zoom * 100.0, 65, 250);
            _carArtHorizontalOffset = visual.HorizontalOffset;
            _carArtVerticalOffset = visual.VerticalOffset;
            Raise(nameof(ShowProfilePhoto));
            Raise(nameof(TeamName));
            Raise(nameof(CarArtZoom));
            Raise(nameof(CarArtHorizontalOffset));
            Raise(nameof(CarArtVerticalOffset));
            Raise(nameof(VehicleIdentity));
            Raise(nameof(HasCustomArtwork));
            Raise(nameof(CustomArtworkStatus));
            Raise(nameof(UseCinematicLayout));
            Raise(nameof(AutoCaptureCarLivery));
            (ImportCarArtworkCommand as RelayCommand)?.Refresh();
            (RemoveCarArtworkCommand as RelayCommand)?.Refresh();
        }
        finally
        {
            _isLoadingVisuals = false;
        }
    }

    private void ImportCarArtwork()
    {
        var session = _latest; if (session is null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Choose artwork for " + session.Car, Filter = "Car images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp", Multiselect = false, CheckFileExists = true };
        if (dialog.ShowDialog() != true) return;
        // Import errors are shown to the user with the exception message and also logged. Success
        // reloads the visuals so HasCustomArtwork and the remove command update.
        try { _visualService.ImportArtwork(session, dialog.FileName); ShareStatus = "Saved car-specific image. PRT will automatically use it for future races in this vehicle."; LoadVisualsForSession(); RenderPreviewAsync(); }
        catch (Exception ex) { App.WriteDiagnostic("Race Card image import failed: " + ex.Message); ShareStatus = "Car artwork import failed: " + ex.Message; }
    }

    private void RemoveCarArtwork()
    {
        var session = _latest;
        if (session is null)
            return;

        // After removal, the artwork precedence in BuildVisualOptions falls through to the
        // captured or class art on the next render.
        _visualService.RemoveArtwork(session);
        ShareStatus = "Uploaded photo removed. The 3D car render (if available) is now active; otherwise original Alvinia class art.";
        LoadVisualsForSession();
        RenderPreviewAsync();
    }

    /// <summary>
    /// With OnLoad, the whole stream is read during EndInit, so disposing the MemoryStream
    /// afterwards is fine. Freeze makes the bitmap read-only and usable from any thread.
    /// </summary>
    private static BitmapImage LoadImage(byte[] png)
    {
        using var ms = new MemoryStream(png);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = ms;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Zero or negative positions mean unknown and show a dash; 3 shows "P3".
    /// </summary>
    private static string FormatPosition(int value) => value <= 0 ? "—" : $"P{value}";

    /// <summary>
    /// The lap time is split into whole minutes and remaining seconds. 83.456 gives "1:23.456",
    /// 65.05 gives "1:05.050", and 45.2 gives "45.200". Zero or less shows a dash.
    /// </summary>
    private static string FormatLap(double seconds)
    {
        if (seconds <= 0)
            return "—";

        var minutes = (int)(seconds / 60.0);
        var remainder = seconds - (minutes * 60);

        return minutes > 0
            ? $"{minutes}:{remainder:00.000}"
            : $"{remainder:0.000}";
    }

    /// <summary>
    /// Runs the action inline when there is no application dispatcher or the caller is already on
    /// it; otherwise it awaits a dispatcher InvokeAsync. On the inline path, an exception is thrown
    /// directly rather than as a faulted task, and awaiting callers inside try blocks catch it
    /// either way.
    /// </summary>
    private static Task<T> OnUiAsync<T>(Func<T> action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        return dispatcher is null || dispatcher.CheckAccess()
            ? Task.FromResult(action())
            : dispatcher.InvokeAsync(action).Task;
    }

    /// <summary>
    /// Off the dispatcher thread, BeginInvoke posts the action without waiting. Code after an OnUi
    /// call may therefore run before the action does; for example, the busy flags cleared after
    /// OnUi in LoadDestinationsAsync are cleared before the posted refresh runs.
    /// </summary>
    private static void OnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}
