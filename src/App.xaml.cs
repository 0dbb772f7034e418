using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SelreFen.Services;
using SelreFen.Views;

namespace SelreFen;

/// <summary>
/// Starts the program: diagnostics hooks, the data folder, update cleanup, settings, the privacy
/// consent and the licence gate.
/// </summary>
public partial class App : Application
{
    private AppSettingsService? _settings;
    private EntitlementService? _entitlements;

    private async void OnStartup(object sender, StartupEventArgs e)
    {
        DispatcherUnhandledException += (_, args) => WriteDiagnostic("Unhandled UI exception: " + args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) => WriteDiagnostic("Unhandled exception: " + args.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, args) => { WriteDiagnostic("Unobserved task exception: " + args.Exception); args.SetObserved(); };

        SecurityPolicy.EnsureDataRoot();
        UpdateService.CleanupUpdateArtifacts();
        _settings = new AppSettingsService();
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

        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _entitlements?.Dispose();
        base.OnExit(e);
    }
}
