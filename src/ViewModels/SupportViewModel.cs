/*
 * Backs the support page: diagnostic reports, update checks, outside links, privacy controls and
 * Early Access tester feedback. Most commands are thin wrappers that run through Try, so a thrown
 * exception is logged and shown as one generic message box instead of escaping. The three service
 * status properties read straight from their services and have no backing fields. The constructor
 * therefore subscribes to each service's change event and raises the matching names through OnUi,
 * because those events may arrive off the UI thread. Tester feedback is gated on entitlement state
 * and on a busy flag, and both feed the submit command's can-execute check.
 */
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SelreFen.Models;
using SelreFen.Services;
using SelreFen.Views;
namespace SelreFen.ViewModels;
public sealed class SupportViewModel : ViewModelBase
{
    private readonly ITelemetryProvider _telemetry;
    private readonly EntitlementService _entitlements;
    private readonly DiscordIntegrationService _discord;
    private readonly SupportDiagnosticService _diagnostics = new();
    private readonly AppSettingsService _appSettings;
    private readonly UpdateService _updates = new();
    private string _reportStatus = "No diagnostic report created yet.";
    private string _updateStatus = "PRT checks Alvinia for signed release information and verifies update downloads with SHA-256.";
    private string _feedbackKind = "Feedback";
    private string _feedbackSeverity = "Normal";
    private string _feedbackTitle = "";
    private string _feedbackDetail = "";
    private string _testerFeedbackStatus = "Active Early Access testers can send feedback directly to Alvinia.";
    private bool _isSubmittingTesterFeedback;
    /// <summary>
    /// Kept as the concrete RelayCommand so Refresh can be called on it; the public property
    /// exposes it only as ICommand.
    /// </summary>
    private readonly RelayCommand _submitTesterFeedbackCommand;

    public IReadOnlyList<string> FeedbackKinds { get; } = new[] { "Bug", "Feedback", "Feature Request" };
    public IReadOnlyList<string> FeedbackSeverities { get; } = new[] { "Low", "Normal", "High", "Blocker" };

    public SupportViewModel(ITelemetryProvider telemetry, EntitlementService entitlements, DiscordIntegrationService discord, AppSettingsService appSettings)
    {
        _telemetry = telemetry;
        _entitlements = entitlements;
        _discord = discord;
        _appSettings = appSettings;
        ReportProblemCommand = new RelayCommand(ReportProblem);
        CreateDiagnosticCommand = new RelayCommand(CreateDiagnostic);
        OpenDataFolderCommand = new RelayCommand(() => Try(() => SafeLauncherService.OpenAlviniaDataFolder()));
        WebsiteCommand = new RelayCommand(() => Open("https://racetools.example/"));
        StoreCommand = new RelayCommand(() => Open("https://racetools.example/collections/all"));
        TikTokCommand = new RelayCommand(() => Open("https://www.tiktok.com/@exampleteam"));
        InstagramCommand = new RelayCommand(() => Open("https://www.instagram.com/exampleteam/"));
        FacebookCommand = new RelayCommand(() => Open("https://www.facebook.com/exampleteam"));
        XCommand = new RelayCommand(() => Open("https://x.com/exampleteam"));
        DiscordCommunityCommand = new RelayCommand(() => Open("https://discord.gg/example-invite"));
        PrivacyCommand = new RelayCommand(() => Open("https://racetools.example/policies/privacy-policy"));
        TermsCommand = new RelayCommand(() => Open("https://racetools.example/policies/terms-of-service"));
        PrivacyControlsCommand = new RelayCommand(OpenPrivacyControls);
        CheckUpdatesCommand = new RelayCommand(() => CheckForUpdatesAsync());
        // The can-execute predicate blocks non-testers and any second submission while one is
        // still in flight.
        _submitTesterFeedbackCommand = new RelayCommand(() => SubmitTesterFeedbackAsync(), () => CanSubmitTesterFeedback && !IsSubmittingTesterFeedback);
        _telemetry.StatusChanged += (_, _) => OnUi(() => Raise(nameof(TelemetryStatus)));
        // A change in entitlement state alters three derived properties and the submit command's
        // availability, so all are raised together.
        _entitlements.StateChanged += (_, _) => OnUi(() => { Raise(nameof(CloudStatus)); Raise(nameof(CanSubmitTesterFeedback)); Raise(nameof(TesterFeedbackAvailability)); _submitTesterFeedbackCommand.Refresh(); });
        _discord.StateChanged += (_, _) => OnUi(() => Raise(nameof(DiscordStatus)));
    }

    private void OpenPrivacyControls()
    {
        var window = new IracingPrivacyConsentWindow(_appSettings) { Owner = Application.Current.MainWindow };
        window.ShowDialog();
    }

    /// <summary>
    /// The status shows the check's own message. Only a successful check that reports an update and
    /// carries a manifest goes on to the prompting call, which gets the main window and is marked
    /// as a manual check.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        UpdateStatus = "Checking Alvinia for updates…";
        var result = await _updates.CheckAsync();
        UpdateStatus = result.Message;
        if (result.Success && result.UpdateAvailable && result.Manifest != null)
            await _updates.CheckAndPromptAsync(Application.Current.MainWindow, startupCheck: false);
    }

    private async Task SubmitTesterFeedbackAsync()
    {
        // Raising the busy flag first disables the submit command until the finally block clears
        // it, even if sending throws.
        IsSubmittingTesterFeedback = true;
        TesterFeedbackStatus = "Sending directly to Alvinia Control Center…";
        try
        {
            // Display labels map to lowercase codes; any other value, including null, becomes
            // "feedback".
            var type = FeedbackKind switch { "Bug" => "bug", "Feature Request" => "feature", _ => "feedback" };
            // A null severity falls back to "normal"; for example, "High" becomes "high".
            var severity = (FeedbackSeverity ?? "Normal").Trim().ToLowerInvariant();
            // For example, version 1.4.2 on plan LeagueTeam gives "PRT v1.4.2 | Plan: League /
            // Team | Cloud: …". This line is appended below the user's text after a marker line.
            var diagnostics = $"PRT v{AppVersion} | Plan: {_entitlements.State.Plan.ToString().Replace("LeagueTeam", "League / Team")} | Cloud: {_entitlements.State.CloudStatus}";
            var detail = FeedbackDetail.Trim() + "\n\n--- PRT AUTO CONTEXT ---\n" + diagnostics;
            var result = await _entitlements.SubmitEarlyAccessFeedbackAsync(type, severity, FeedbackTitle, detail);
            TesterFeedbackStatus = result.Message;
            // The fields are cleared only on success, so after a failed send the user's text stays
            // for a retry.
            if (result.Success)
            {
                FeedbackTitle = "";
                FeedbackDetail = "";
            }
        }
        finally { IsSubmittingTesterFeedback = false; }
    }
    /// <summary>
    /// Runs inline when already on the UI thread or when there is no Application; otherwise it
    /// queues the action on the dispatcher without waiting.
    /// </summary>
    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    public string AppVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "Unknown";
    public string TelemetryStatus => _telemetry.StatusText;
    public string CloudStatus => _entitlements.State.CloudStatus;
    public string DiscordStatus => _discord.State.Status;
    public string ReportStatus { get => _reportStatus; private set => Set(ref _reportStatus, value); }
    public string UpdateStatus { get => _updateStatus; private set => Set(ref _updateStatus, value); }
    public string FeedbackKind { get => _feedbackKind; set => Set(ref _feedbackKind, value); }
    public string FeedbackSeverity { get => _feedbackSeverity; set => Set(ref _feedbackSeverity, value); }
    public string FeedbackTitle { get => _feedbackTitle; set => Set(ref _feedbackTitle, value); }
    public string FeedbackDetail { get => _feedbackDetail; set => Set(ref _feedbackDetail, value); }
    public string TesterFeedbackStatus { get => _testerFeedbackStatus; private set => Set(ref _testerFeedbackStatus, value); }
    /// <summary>
    /// Set returns true only when the value actually changed, so the command is refreshed only on
    /// real transitions.
    /// </summary>
    public bool IsSubmittingTesterFeedback
    {
        get => _isSubmittingTesterFeedback;
        private set { if (Set(ref _isSubmittingTesterFeedback, value)) _submitTesterFeedbackCommand?.Refresh(); }
    }
    /// <summary>
    /// The comparison ignores case, so "Early Access" in the entitlement state also qualifies.
    /// </summary>
    public bool CanSubmitTesterFeedback => string.Equals(_entitlements.State.PurchaseSource, "early access", StringComparison.OrdinalIgnoreCase);
    public string TesterFeedbackAvailability => CanSubmitTesterFeedback
        ? "Your tester identity and device are attached automatically. App version and plan are included with the report."
        : "Activate a PRT Early Access tester code on this device to submit directly to the tester queue.";
    public ICommand ReportProblemCommand { get; }
    public ICommand CreateDiagnosticCommand { get; }
    public ICommand OpenDataFolderCommand { get; }
    public ICommand WebsiteCommand { get; }
    public ICommand StoreCommand { get; }
    public ICommand TikTokCommand { get; }
    public ICommand InstagramCommand { get; }
    public ICommand FacebookCommand { get; }
    public ICommand XCommand { get; }
    public ICommand DiscordCommunityCommand { get; }
    public ICommand PrivacyCommand { get; }
    public ICommand TermsCommand { get; }
    public ICommand PrivacyControlsCommand { get; }
    public ICommand CheckUpdatesCommand { get; }
    public ICommand SubmitTesterFeedbackCommand => _submitTesterFeedbackCommand;
    /// <summary>
    /// The diagnostic runs first, and any failure in it is caught inside Try, so the support page
    /// opens either way.
    /// </summary>
    private void ReportProblem()
    {
        CreateDiagnostic();
        Open("https://app.racetools.example/support");
    }

    private void CreateDiagnostic() => Try(() =>
    {
        // The report's path, not its contents, goes to the clipboard; on any failure ReportStatus
        // keeps its old text.
        var path = _diagnostics.CreateReport(_telemetry, _entitlements, _discord);
        Clipboard.SetText(path);
        ReportStatus = "Diagnostic report created. Its file path was copied to your clipboard.";
    });

    private static void Open(string url)
    {
        // Every web link from this page goes through the launcher service's approved-link call,
        // wrapped in Try.
        Try(() => SafeLauncherService.OpenApprovedWebLink(url));
    }

    /// <summary>
    /// Catches every exception, writes its message to the app diagnostic log and shows a fixed
    /// informational box; the caller gets no signal that the action failed.
    /// </summary>
    private static void Try(Action action)
    {
        try { action(); } catch (Exception ex)
        {
            App.WriteDiagnostic("Support action blocked/failed: " + ex.Message);
            MessageBox.Show("Alvinia couldn't complete that action. No system changes were made.", "SelreFen", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
