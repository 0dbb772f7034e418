/*
 * Backs a settings screen. Unit and overlay options read from and write straight into the shared
 * Current settings object, raise their own change and are saved at once through the settings
 * service. Account, license and Discord fields read live service state, and the constructor
 * subscribes to each service's StateChanged event to re-raise those names on the UI thread.
 * Activation commands run asynchronously, with a busy flag per activation that disables its
 * command until the attempt ends. The constructor also pushes the stored map-learning and opacity
 * values into their services, so they match the settings before any edit.
 */
using System.Windows.Input;
using SelreFen.Services;
using SelreFen.Models;
using System.Collections.Generic;

namespace SelreFen.ViewModels;

public sealed class SettingsViewModel : ViewModelBase
{
    private readonly AppSettingsService _settings;
    private readonly EntitlementService _entitlements;
    private readonly OverlayManagerService _overlays;
    private readonly TrackMapService _maps;
    private readonly DiscordIntegrationService _discord;
    /// <summary>
    /// Form input for store activation; the status text starts as a prompt and is replaced by each
    /// attempt's result message.
    /// </summary>
    private string _shopifyOrderId = "";
    private string _shopifyEmail = "";
    private string _activationStatus = "Already subscribed? Activate your Shopify purchase on this PC.";
    private bool _isActivating;
    /// <summary>
    /// Held as RelayCommand rather than ICommand so the busy-flag setter can call Refresh to
    /// re-query whether the command can run.
    /// </summary>
    private readonly RelayCommand _activateShopifyCommand;
    private string _earlyAccessCode = "";
    private string _earlyAccessStatus = "Accepted tester? Enter the Early Access code from Alvinia.";
    private bool _isActivatingEarlyAccess;
    private readonly RelayCommand _activateEarlyAccessCommand;

    /// <summary>
    /// Enum.GetValues yields every member of the enum, which gives the pickers their choices.
    /// </summary>
    public IReadOnlyList<SpeedUnit> SpeedUnits { get; } = Enum.GetValues<SpeedUnit>();
    public IReadOnlyList<FuelUnit> FuelUnits { get; } = Enum.GetValues<FuelUnit>();
    public IReadOnlyList<TemperatureUnit> TemperatureUnits { get; } = Enum.GetValues<TemperatureUnit>();

    /// <summary>
    /// Each option setter writes into Current, raises its own name and then saves all settings, so
    /// every edit is persisted immediately.
    /// </summary>
    public SpeedUnit SpeedUnit { get => _settings.Current.SpeedUnit; set { _settings.Current.SpeedUnit = value; Raise(); Save(); } }
    public FuelUnit FuelUnit { get => _settings.Current.FuelUnit; set { _settings.Current.FuelUnit = value; Raise(); Save(); } }
    public TemperatureUnit TemperatureUnit { get => _settings.Current.TemperatureUnit; set { _settings.Current.TemperatureUnit = value; Raise(); Save(); } }
    public bool AutoShowOverlays { get => _settings.Current.AutoShowOverlays; set { _settings.Current.AutoShowOverlays = value; Raise(); Save(); } }
    public bool AutoLockOverlays { get => _settings.Current.AutoLockOverlays; set { _settings.Current.AutoLockOverlays = value; Raise(); Save(); } }
    public bool StartMinimized { get => _settings.Current.StartMinimized; set { _settings.Current.StartMinimized = value; Raise(); Save(); } }
    public bool DiagnosticsEnabled { get => _settings.Current.DiagnosticsEnabled; set { _settings.Current.DiagnosticsEnabled = value; Raise(); Save(); } }
    /// <summary>
    /// Also sets learning on the map service directly, so the service follows the change at once
    /// rather than only at the next construction.
    /// </summary>
    public bool TrackMapLearningEnabled { get => _settings.Current.TrackMapLearningEnabled; set { _settings.Current.TrackMapLearningEnabled = value; _maps.LearningEnabled = value; Raise(); Save(); } }
    /// <summary>
    /// Shown as a percentage but stored as a 0–1 fraction clamped to 0.35–1. Entering 20 stores
    /// 0.35, and the raised getter then reports 35, so the control snaps back. The clamped value is
    /// applied to the overlays before saving.
    /// </summary>
    public double OverlayOpacity { get => _settings.Current.OverlayOpacity * 100; set { _settings.Current.OverlayOpacity = Math.Clamp(value / 100, .35, 1); _overlays.SetOpacity(_settings.Current.OverlayOpacity); Raise(); Save(); } }
    public string AccountName => _entitlements.State.CustomerDisplayName;
    /// <summary>
    /// Shows the plain enum name, except that the LeagueTeam member is spaced out for display.
    /// </summary>
    public string Plan => _entitlements.State.Plan.ToString().Replace("LeagueTeam", "League / Team");
    public string LicenseStatus => _entitlements.State.LicenseStatus;
    public string PurchaseSource => _entitlements.State.PurchaseSource;
    public string DeviceName => _entitlements.State.DeviceName;
    public string DeviceId => _entitlements.State.DeviceId;
    /// <summary>
    /// Remaining grace in whole days, rounded by the format and floored at 0 once the deadline has
    /// passed; for example, 2.6 days left shows "3 days".
    /// </summary>
    public string OfflineGrace => $"{Math.Max(0, (_entitlements.State.OfflineGraceUntilUtc - DateTime.UtcNow).TotalDays):0} days";
    public string CloudStatus => _entitlements.State.CloudStatus;
    public string CloudDetail => _entitlements.State.CloudDetail;
    /// <summary>
    /// An unset DateTime means no verification has happened yet; otherwise the UTC time is shown in
    /// local short format.
    /// </summary>
    public string LastVerified => _entitlements.State.LastVerifiedUtc == default ? "Never" : _entitlements.State.LastVerifiedUtc.ToLocalTime().ToString("g");
    public string CloudEndpoint => "https://cloud.vendor.example";
    public string DiscordStatus => _discord.State.Status;
    public string DiscordDisplayName => _discord.State.DisplayName;
    public string DiscordDetail => _discord.State.Detail;
    public string DiscordActionLabel => _discord.State.Connected ? "DISCONNECT DISCORD" : "CONNECT DISCORD";
    public bool DiscordConnected => _discord.State.Connected;
    public string ShopifyOrderId { get => _shopifyOrderId; set => Set(ref _shopifyOrderId, value); }
    public string ShopifyEmail { get => _shopifyEmail; set => Set(ref _shopifyEmail, value); }
    public string ActivationStatus { get => _activationStatus; private set => Set(ref _activationStatus, value); }
    /// <summary>
    /// Refreshing the command makes its not-busy CanExecute check run again; the null check covers
    /// calls made before the constructor creates the command.
    /// </summary>
    public bool IsActivating { get => _isActivating; private set { if (Set(ref _isActivating, value)) _activateShopifyCommand?.Refresh(); } }
    public string EarlyAccessCode { get => _earlyAccessCode; set => Set(ref _earlyAccessCode, value); }
    public string EarlyAccessStatus { get => _earlyAccessStatus; private set => Set(ref _earlyAccessStatus, value); }
    public bool IsActivatingEarlyAccess { get => _isActivatingEarlyAccess; private set { if (Set(ref _isActivatingEarlyAccess, value)) _activateEarlyAccessCommand?.Refresh(); } }
    /// <summary>
    /// Empty outside development mode, so a bound label shows nothing.
    /// </summary>
    public string DevelopmentNotice => _entitlements.DevelopmentMode ? "Alvinia access is currently unlocked for testing." : "";
    public ICommand SaveCommand { get; }
    public ICommand ResetOverlayLayoutCommand { get; }
    public ICommand ClearCurrentMapCommand { get; }
    public ICommand ClearAllMapsCommand { get; }
    public ICommand OpenDataFolderCommand { get; }
    public ICommand RefreshCloudCommand { get; }
    public ICommand DiscordActionCommand { get; }
    public ICommand RefreshDiscordCommand { get; }
    public ICommand ActivateShopifyCommand => _activateShopifyCommand;
    public ICommand ActivateEarlyAccessCommand => _activateEarlyAccessCommand;
    public ICommand ViewPlansCommand { get; }

    public SettingsViewModel(AppSettingsService settings, EntitlementService entitlements, OverlayManagerService overlays, TrackMapService maps, DiscordIntegrationService discord)
    {
        _settings = settings; _entitlements = entitlements; _overlays = overlays; _maps = maps; _discord = discord;
        // The property setters push these values only on user edits, so the services are set from
        // the stored values here at construction.
        _maps.LearningEnabled = _settings.Current.TrackMapLearningEnabled;
        _overlays.SetOpacity(_settings.Current.OverlayOpacity);
        // OnUi lets these handlers run on whichever thread raises the event while property changes
        // are still raised on the UI thread.
        _entitlements.StateChanged += (_, _) => OnUi(RefreshEntitlementProperties);
        _discord.StateChanged += (_, _) => OnUi(RefreshDiscordProperties);
        SaveCommand = new RelayCommand(Save);
        ResetOverlayLayoutCommand = new RelayCommand(_overlays.ResetLayout);
        ClearCurrentMapCommand = new RelayCommand(_maps.ClearCurrentMap);
        ClearAllMapsCommand = new RelayCommand(_maps.ClearAllMaps);
        OpenDataFolderCommand = new RelayCommand(OpenDataFolder);
        // The async work is started and its task discarded, so the synchronous command returns at
        // once.
        RefreshCloudCommand = new RelayCommand(() => _ = RefreshCloudAsync());
        DiscordActionCommand = new RelayCommand(() => _ = DiscordActionAsync());
        RefreshDiscordCommand = new RelayCommand(() => _ = _discord.RefreshStatusAsync());
        // The second delegate is CanExecute: the command is disabled while an activation is in
        // flight, which blocks a second submission.
        _activateShopifyCommand = new RelayCommand(() => _ = ActivateShopifyAsync(), () => !IsActivating);
        _activateEarlyAccessCommand = new RelayCommand(() => _ = ActivateEarlyAccessAsync(), () => !IsActivatingEarlyAccess);
        ViewPlansCommand = new RelayCommand(OpenPlans);
    }

    /// <summary>
    /// Sets the busy flag and a progress message, awaits the claim and shows its message, and
    /// clears the entered code on success. The flag is cleared in finally, so an exception does not
    /// leave the command disabled.
    /// </summary>
    private async Task ActivateEarlyAccessAsync()
    {
        IsActivatingEarlyAccess = true;
        EarlyAccessStatus = "Checking your tester code with Alvinia Cloud…";
        try
        {
            // Falls back to a fixed tester name when the racer display name is null, empty or
            // whitespace.
            var name = string.IsNullOrWhiteSpace(_settings.Current.RacerDisplayName) ? "Alvinia Tester" : _settings.Current.RacerDisplayName;
            var result = await _entitlements.ClaimEarlyAccessAsync(EarlyAccessCode, name);
            EarlyAccessStatus = result.Message;
            if (result.Success)
            {
                EarlyAccessCode = "";
                Raise(nameof(EarlyAccessCode));
            }
        }
        finally
        {
            IsActivatingEarlyAccess = false;
        }
    }

    private async Task ActivateShopifyAsync()
    {
        IsActivating = true;
        ActivationStatus = "Checking your Shopify purchase with Alvinia Cloud…";
        try
        {
            // In development mode the claim uses a fixed name instead of the current account name.
            var result = await _entitlements.ClaimShopifyAsync(
                ShopifyOrderId,
                ShopifyEmail,
                _entitlements.DevelopmentMode ? "Alvinia Racer" : AccountName);
            ActivationStatus = result.Message;
            if (result.Success)
            {
                // Only the order number is cleared on success; the email stays filled in.
                ShopifyOrderId = "";
                Raise(nameof(ShopifyOrderId));
            }
        }
        finally
        {
            IsActivating = false;
        }
    }

    /// <summary>
    /// Any exception from the launcher is logged as a diagnostic instead of escaping the command.
    /// </summary>
    private static void OpenPlans()
    {
        try
        {
            SafeLauncherService.OpenApprovedWebLink("https://prt.vendor.example/#plans");
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("PRT plans link blocked/failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Toggles based on the current connection state; the label and flag update when the service
    /// raises StateChanged.
    /// </summary>
    private async Task DiscordActionAsync()
    {
        if (_discord.State.Connected)
            await _discord.DisconnectAsync();
        else
            await _discord.ConnectAsync();
    }

    /// <summary>
    /// These properties read live service state, so raising their names is enough for bindings to
    /// fetch the new values.
    /// </summary>
    private void RefreshDiscordProperties()
    {
        Raise(nameof(DiscordStatus)); Raise(nameof(DiscordDisplayName)); Raise(nameof(DiscordDetail)); Raise(nameof(DiscordActionLabel)); Raise(nameof(DiscordConnected));
    }
    private async Task RefreshCloudAsync() => await _entitlements.RefreshFromCloudAsync();
    private void RefreshEntitlementProperties()
    {
        Raise(nameof(AccountName)); Raise(nameof(Plan)); Raise(nameof(LicenseStatus)); Raise(nameof(PurchaseSource)); Raise(nameof(DeviceName)); Raise(nameof(DeviceId)); Raise(nameof(OfflineGrace)); Raise(nameof(CloudStatus)); Raise(nameof(CloudDetail)); Raise(nameof(LastVerified)); Raise(nameof(DevelopmentNotice));
    }
    /// <summary>
    /// Runs the action inline when there is no application dispatcher or the caller is already on
    /// its thread. Otherwise it queues the action with BeginInvoke without waiting, so the caller
    /// does not block.
    /// </summary>
    private static void OnUi(Action action)
    {
        var dispatcher = App.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }
        dispatcher.BeginInvoke(action);
    }
    /// <summary>
    /// Persists the whole Current settings object; every setter and SaveCommand use it.
    /// </summary>
    private void Save() => _settings.Save();
    private static void OpenDataFolder()
    {
        try
        {
            SafeLauncherService.OpenAlviniaDataFolder();
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Open data folder blocked/failed: " + ex.Message);
        }
    }
}

/// <summary>
/// Plain data holder whose init-only strings default to empty rather than null.
/// </summary>
public sealed class SetupFileItem
{
    public string Name { get; init; } = "";
    public string CarFolder { get; init; } = "";
    public string RelativePath { get; init; } = "";
    public string ModifiedText { get; init; } = "";
    public string SizeText { get; init; } = "";
    public string FullPath { get; init; } = "";
}
