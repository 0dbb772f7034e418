using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SelreFen.Models;
using SelreFen.Services;
using SelreFen.ViewModels;
using SelreFen.Views;

namespace SelreFen;

/// <summary>
/// Starts the program: diagnostics hooks, the data folder, update cleanup, settings, the privacy
/// consent and the licence gate, then the services, the main window and first-run setup.
/// </summary>
public partial class App : Application
{
    private AppSettingsService? _settings;
    private EntitlementService? _entitlements;
    private IracingTelemetryProvider? _telemetry;
    private OverlayManagerService? _overlays;
    private SessionRecorderService? _recorder;
    private DiscordIntegrationService? _discord;
    private DiscordResultService? _discordResults;
    private DiscordLiveSessionService? _discordLive;
    private MainViewModel? _main;

    private async void OnStartup(object sender, StartupEventArgs e)
    {
        DispatcherUnhandledException += (_, args) => WriteDiagnostic("Unhandled UI exception: " + args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) => WriteDiagnostic("Unhandled exception: " + args.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, args) => { WriteDiagnostic("Unobserved task exception: " + args.Exception); args.SetObserved(); };

        SecurityPolicy.EnsureDataRoot();
        UpdateService.CleanupUpdateArtifacts();
        _settings = new AppSettingsService();
        DiagnosticsEnabled = _settings.Current.DiagnosticsEnabled;
        _settings.SettingsChanged += (_, _) => DiagnosticsEnabled = _settings.Current.DiagnosticsEnabled;
        WriteDiagnostic("SelreFen starting.");

        if (_settings.Current.IracingPrivacyConsentVersion < IracingPrivacyConsentWindow.CurrentConsentVersion ||
            !_settings.Current.IracingLocalTelemetryConsent)
        {
            if (new IracingPrivacyConsentWindow(_settings).ShowDialog() != true)
            {
                Shutdown();
                return;
            }
        }

        _entitlements = new EntitlementService();
        await _entitlements.RefreshFromCloudAsync();
        if (!_entitlements.HasApplicationAccess &&
            new EarlyAccessGateWindow(_entitlements).ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        _telemetry = new IracingTelemetryProvider(_settings);
        var trackMapService = new TrackMapService(_telemetry);
        var trackMap = new TrackMapViewModel(_telemetry, trackMapService);
        _overlays = new OverlayManagerService(_telemetry, trackMap, trackMapService, _settings);
        _telemetry.StatusChanged += OnTelemetryStatusChanged;
        var storage = new SessionStorageService();
        _recorder = new SessionRecorderService(_telemetry, storage);
        _discord = new DiscordIntegrationService();
        _discordResults = new DiscordResultService(_discord, _recorder, _settings);
        _discordLive = new DiscordLiveSessionService(_telemetry, _discord, _settings);
        _main = new MainViewModel(_telemetry, storage, _recorder, _overlays, trackMap, _settings, _entitlements, trackMapService, _discord, _discordResults);

        var window = new MainWindow(_main);
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        if (_settings.Current.StartMinimized) window.WindowState = WindowState.Minimized;
        window.Show();

        // The wizard needs a shown owner, so it opens after the main window.
        if (!_settings.Current.FirstRunSetupComplete)
            new SetupWizardWindow(window, _settings, _overlays).ShowDialog();
        if (_settings.Current.IracingLocalTelemetryConsent)
            _telemetry.Start();
        _ = _discord.RefreshStatusAsync();
        await new UpdateService().CheckAndPromptAsync(window, startupCheck: true);
    }

    /// <summary>
    /// Shows the HUD when telemetry turns live and the settings ask for it, locked when they ask
    /// for that too. The provider raises this from its own thread.
    /// </summary>
    private void OnTelemetryStatusChanged(object? sender, TelemetryStatusEventArgs e)
    {
        if (e.State != TelemetryConnectionState.Live || _settings is not { Current.AutoShowOverlays: true } settings) return;
        Dispatcher.InvokeAsync(() =>
        {
            if (_overlays is null || _overlays.IsVisible) return;
            _overlays.Show();
            if (settings.Current.AutoLockOverlays) _overlays.SetEditMode(false);
        });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_telemetry is not null) _telemetry.StatusChanged -= OnTelemetryStatusChanged;
        _main?.Dispose();
        _discordLive?.Dispose();
        _discordResults?.Dispose();
        _discord?.Dispose();
        _recorder?.Dispose();
        _overlays?.Dispose();
        _telemetry?.Dispose();
        _entitlements?.Dispose();
        base.OnExit(e);
    }
}
