/*
 * Hosts the app shell: it builds each page view model once from shared services, tracks which page
 * is current with its title, and mirrors the telemetry status text. Navigation commands set
 * CurrentViewModel and PageTitle together and then re-raise the per-page active flags. The Analyze
 * and Setups commands first check an entitlement and show the Upgrade page when it is missing.
 * Status updates from the telemetry provider are marshalled onto the UI thread.
 */
using System.Windows;
using System.Windows.Input;
using SelreFen.Models;
using SelreFen.Services;

namespace SelreFen.ViewModels;

public sealed class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Holds whichever page view model is on screen, and starts as Drive.
    /// </summary>
    private object _currentViewModel;
    private string _pageTitle = "DRIVE";
    private string _telemetryStatus = "WAITING FOR iRACING";
    private string _telemetryDetail = "Live telemetry";

    public DriveViewModel Drive { get; }
    public OverlaysViewModel Overlays { get; }
    public BroadcastViewModel Broadcast { get; }
    public PlannerViewModel Planner { get; }
    public LeagueControlViewModel LeagueControl { get; }
    public CrewChiefViewModel CrewChief { get; }
    public AnalyzeViewModel Analyze { get; }
    public LogbookViewModel Logbook { get; }
    public ProfileViewModel Profile { get; }
    /// <summary>
    /// Setups is created by its initializer and takes no services.
    /// </summary>
    public SetupsViewModel Setups { get; } = new();
    public RaceCardViewModel RaceCard { get; }
    public SettingsViewModel Settings { get; }
    public SupportViewModel Support { get; }
    public UpgradeViewModel Upgrade { get; }

    public object CurrentViewModel
    {
        get => _currentViewModel;
        private set => Set(ref _currentViewModel, value);
    }

    public string PageTitle
    {
        get => _pageTitle;
        private set => Set(ref _pageTitle, value);
    }

    public string TelemetryStatus
    {
        get => _telemetryStatus;
        private set => Set(ref _telemetryStatus, value);
    }

    public string TelemetryDetail
    {
        get => _telemetryDetail;
        private set => Set(ref _telemetryDetail, value);
    }

    /// <summary>
    /// These flags compare by reference against the page instances; there is no flag for Support or
    /// Upgrade, so every flag reads false while either of those pages is shown.
    /// </summary>
    public bool IsDriveActive => CurrentViewModel == Drive;
    public bool IsAnalyzeActive => CurrentViewModel == Analyze;
    public bool IsLogbookActive => CurrentViewModel == Logbook;
    public bool IsProfileActive => CurrentViewModel == Profile;
    public bool IsSetupsActive => CurrentViewModel == Setups;
    public bool IsRaceCardActive => CurrentViewModel == RaceCard;
    public bool IsOverlaysActive => CurrentViewModel == Overlays;
    public bool IsBroadcastActive => CurrentViewModel == Broadcast;
    public bool IsPlannerActive => CurrentViewModel == Planner;
    public bool IsLeagueControlActive => CurrentViewModel == LeagueControl;
    public bool IsCrewChiefActive => CurrentViewModel == CrewChief;
    public bool IsSettingsActive => CurrentViewModel == Settings;

    public ICommand ShowDriveCommand { get; }
    public ICommand ShowAnalyzeCommand { get; }
    public ICommand ShowOverlaysCommand { get; }
    public ICommand ShowBroadcastCommand { get; }
    public ICommand ShowLogbookCommand { get; }
    public ICommand ShowProfileCommand { get; }
    public ICommand ShowSetupsCommand { get; }
    public ICommand ShowRaceCardCommand { get; }
    public ICommand ShowSettingsCommand { get; }
    public ICommand ShowSupportCommand { get; }
    public ICommand ShowPlannerCommand { get; }
    public ICommand ShowLeagueControlCommand { get; }
    public ICommand ShowCrewChiefCommand { get; }

    /// <summary>
    /// One storage instance and one recorder instance are handed to several pages rather than each
    /// page creating its own.
    /// </summary>
    public MainViewModel(
        ITelemetryProvider telemetry,
        SessionStorageService storage,
        SessionRecorderService recorder,
        OverlayManagerService overlayManager,
        TrackMapViewModel trackMap,
        AppSettingsService appSettings,
        EntitlementService entitlements,
        TrackMapService trackMapService,
        DiscordIntegrationService discord,
        DiscordResultService discordResults)
    {
        Drive = new DriveViewModel(telemetry, trackMap, appSettings);
        Settings = new SettingsViewModel(appSettings, entitlements, overlayManager, trackMapService, discord);
        Support = new SupportViewModel(telemetry, entitlements, discord, appSettings);
        Upgrade = new UpgradeViewModel(entitlements);
        Overlays = new OverlaysViewModel(overlayManager, entitlements);
        Broadcast = new BroadcastViewModel(telemetry, trackMap, appSettings);
        Planner = new PlannerViewModel(new PlannerStorageService(), storage);
        LeagueControl = new LeagueControlViewModel(new LeagueControlStorageService(), telemetry);
        // A single DriverDna memory instance is shared by CrewChief and Analyze.
        var driverDna = new DriverDnaSessionMemoryService(storage, recorder);
        CrewChief = new CrewChiefViewModel(telemetry, appSettings, driverDna);
        Analyze = new AnalyzeViewModel(storage, recorder, appSettings, driverDna);
        Logbook = new LogbookViewModel(storage, recorder);
        Profile = new ProfileViewModel(storage, recorder, appSettings);
        RaceCard = new RaceCardViewModel(storage, recorder, discordResults, discord, appSettings, entitlements, telemetry);
        // Assigns the field directly, so no change notification fires during construction; Drive
        // is the start page.
        _currentViewModel = Drive;
        TelemetryDetail = "Live telemetry";

        // Seeds the status from the provider's current text before any StatusChanged event
        // arrives.
        TelemetryStatus = telemetry.StatusText;
        // Routed through OnUi so the bound property is set on the UI thread even when the event is
        // raised on another thread.
        telemetry.StatusChanged += (_, e) => OnUi(() => TelemetryStatus = e.Message);

        ShowDriveCommand = new RelayCommand(() => Navigate(Drive, "DRIVE"));
        ShowOverlaysCommand = new RelayCommand(() => Navigate(Overlays, "OVERLAYS"));
        ShowBroadcastCommand = new RelayCommand(() => Navigate(Broadcast, "BROADCASTER STUDIO"));

        // Analyze and Setups are the only pages routed through NavigateProtected, each with its
        // feature and the tool name passed on to the Upgrade page.
        ShowAnalyzeCommand = new RelayCommand(() => NavigateProtected(
            Analyze,
            "ANALYZE",
            entitlements,
            AlviniaFeature.AnalyzePro,
            "Analyze Pro"));

        ShowLogbookCommand = new RelayCommand(() => Navigate(Logbook, "LOGBOOK"));
        ShowProfileCommand = new RelayCommand(() => Navigate(Profile, "RACER PROFILE"));

        ShowSetupsCommand = new RelayCommand(() => NavigateProtected(
            Setups,
            "SETUP VAULT",
            entitlements,
            AlviniaFeature.SetupVaultPro,
            "Setup Vault Pro"));

        ShowRaceCardCommand = new RelayCommand(() => Navigate(RaceCard, "RACE CARD"));
        ShowSettingsCommand = new RelayCommand(() => Navigate(Settings, "SETTINGS"));
        ShowSupportCommand = new RelayCommand(() => Navigate(Support, "SUPPORT"));

        ShowPlannerCommand = new RelayCommand(() => Navigate(Planner, "PLANNER"));
        ShowLeagueControlCommand = new RelayCommand(() => Navigate(LeagueControl, "LEAGUE CONTROL"));
        ShowCrewChiefCommand = new RelayCommand(() => Navigate(CrewChief, "RACE ENGINEER"));
    }

    private void NavigateComingSoon(EntitlementService entitlements, AlviniaFeature feature, string toolName)
    {
        Upgrade.Configure(feature, toolName, true);
        Navigate(Upgrade, "ALVINIA ACCESS");
    }

    /// <summary>
    /// Shows vm when entitlements grants the feature. Otherwise it configures Upgrade with the
    /// feature, the tool name and false, then shows Upgrade titled ALVINIA ACCESS. For example,
    /// without AnalyzePro, ShowAnalyzeCommand lands on Upgrade instead of Analyze.
    /// </summary>
    private void NavigateProtected(
        object vm,
        string title,
        EntitlementService entitlements,
        AlviniaFeature feature,
        string toolName)
    {
        if (entitlements.Has(feature))
        {
            Navigate(vm, title);
            return;
        }

        Upgrade.Configure(feature, toolName, false);
        Navigate(Upgrade, "ALVINIA ACCESS");
    }

    /// <summary>
    /// The page and title are set before RaiseNavState, so the re-raised flags are read against the
    /// new page; skipping RaiseNavState would leave nav highlights showing the previous page.
    /// </summary>
    private void Navigate(object vm, string title)
    {
        CurrentViewModel = vm;
        PageTitle = title;
        RaiseNavState();
    }

    /// <summary>
    /// Raises every active flag on each navigation, because a single page change can flip two of
    /// them at once.
    /// </summary>
    private void RaiseNavState()
    {
        Raise(nameof(IsDriveActive));
        Raise(nameof(IsAnalyzeActive));
        Raise(nameof(IsLogbookActive));
        Raise(nameof(IsProfileActive));
        Raise(nameof(IsSetupsActive));
        Raise(nameof(IsRaceCardActive));
        Raise(nameof(IsOverlaysActive));
        Raise(nameof(IsBroadcastActive));
        Raise(nameof(IsPlannerActive));
        Raise(nameof(IsLeagueControlActive));
        Raise(nameof(IsCrewChiefActive));
        Raise(nameof(IsSettingsActive));
    }

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // A null Application makes the comparison true, so the action runs inline, as it does on
        // the UI thread; otherwise BeginInvoke queues it.
        if (dispatcher?.CheckAccess() != false) action();
        else dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Disposes the Broadcast and CrewChief view models.
    /// </summary>
    public void Dispose()
    {
        Broadcast.Dispose();
        CrewChief.Dispose();
    }
}
