/*
 * Consent dialog preloaded with the saved iRacing privacy choices. Saving requires local telemetry
 * consent; it then writes all three choices, the consent version and a UTC acceptance time to
 * settings, persists them, and closes with DialogResult true. Exit closes with false and saves
 * nothing.
 */
using System;
using System.Windows;
using SelreFen.Services;

namespace SelreFen.Views;

public partial class IracingPrivacyConsentWindow : Window
{
    /// <summary>
    /// Saved with each acceptance as IracingPrivacyConsentVersion.
    /// </summary>
    public const int CurrentConsentVersion = 1;
    private readonly AppSettingsService _settings;

    public IracingPrivacyConsentWindow(AppSettingsService settings)
    {
        InitializeComponent();
        _settings = settings;
        LocalTelemetryBox.IsChecked = settings.Current.IracingLocalTelemetryConsent;
        CloudSharingBox.IsChecked = settings.Current.AlviniaCloudTelemetrySharingConsent;
        IdentitySharingBox.IsChecked = settings.Current.IracingOwnDisplayNameSharingConsent;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so an indeterminate box counts as unchecked; nothing is
        // written and the window stays open.
        if (LocalTelemetryBox.IsChecked != true)
        {
            StatusText.Text = "Local telemetry processing consent is required for PRT to read the iRacing SDK. Nothing has been changed.";
            return;
        }
        _settings.Current.IracingLocalTelemetryConsent = true;
        // The optional boxes are stored as true only when checked; a null state becomes false.
        _settings.Current.AlviniaCloudTelemetrySharingConsent = CloudSharingBox.IsChecked == true;
        _settings.Current.IracingOwnDisplayNameSharingConsent = IdentitySharingBox.IsChecked == true;
        _settings.Current.IracingPrivacyConsentVersion = CurrentConsentVersion;
        // The "O" format stores a round-trip ISO 8601 timestamp.
        _settings.Current.IracingPrivacyConsentAcceptedUtc = DateTime.UtcNow.ToString("O");
        _settings.Save();
        DialogResult = true;
        Close();
    }

    private void Privacy_Click(object sender, RoutedEventArgs e)
        => SafeLauncherService.OpenApprovedWebLink("https://vendor.example/policies/privacy-policy");

    private void Terms_Click(object sender, RoutedEventArgs e)
        => SafeLauncherService.OpenApprovedWebLink("https://vendor.example/policies/terms-of-service");

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
