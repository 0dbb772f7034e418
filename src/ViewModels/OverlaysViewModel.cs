/*
 * Binds the overlay settings screen to the settings object and live previews owned by the overlay
 * manager service. Most toggles write one flag into the manager's settings, notify bindings, ask
 * the manager to apply enabled flags, then reset the quick-preset label to CUSTOM. Pro toggles
 * pass through an entitlement check, and the entitlement service's change event strips those flags
 * when the feature is not held. Presets set many toggles in one pass while a flag stops each
 * setter from relabelling, then save. The manager's own state event re-raises every derived
 * display property and reloads the profile list.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using SelreFen.Models;
using SelreFen.Services;
using System.Linq;

namespace SelreFen.ViewModels;

public sealed class OverlaysViewModel : ViewModelBase
{
    private readonly OverlayManagerService _manager;
    private readonly EntitlementService _entitlements;
    private string _layoutProfileName = "Race Layout";
    private string? _selectedLayoutProfile;
    private string _selectedQuickPreset = "CUSTOM";
    /// <summary>
    /// True only while ApplyPreset runs, so that each toggle setter it calls leaves
    /// SelectedQuickPreset alone instead of setting it to CUSTOM.
    /// </summary>
    private bool _applyingPreset;
    public IReadOnlyList<string> BlackBoxPages { get; } = new[] { "Relative", "Standings", "Fuel", "Tires", "Adjustments", "Pit Strategy" };
    public ObservableCollection<string> LayoutProfiles { get; } = new();
    public string LayoutName => _manager.Settings.Name;
    public string VisibilityStatus => _manager.IsVisible ? "OVERLAYS VISIBLE" : "OVERLAYS HIDDEN";
    public string LockStatus => _manager.EditMode ? "EDIT MODE — DRAG · RESIZE · WHEEL SCALE" : "LOCKED — CLICK-THROUGH";
    public string VisibilityActionText => _manager.IsVisible ? "HIDE OVERLAYS" : "SHOW OVERLAYS";
    public string EditActionText => _manager.EditMode ? "LOCK OVERLAYS" : "EDIT OVERLAYS";
    public OverlayLiveViewModel PreviewData => _manager.LivePreview;
    public TrackMapViewModel TrackMapPreviewData => _manager.TrackMapPreview;
    public string SelectedQuickPreset { get => _selectedQuickPreset; private set => Set(ref _selectedQuickPreset, value); }
    /// <summary>
    /// Order matters: the flag is written before ApplyEnabled reads the settings, and
    /// MarkPresetCustom runs last so a manual toggle shows CUSTOM.
    /// </summary>
    public bool Inputs { get => _manager.Settings.InputsEnabled; set { _manager.Settings.InputsEnabled = value; Raise(); _manager.ApplyEnabled(); MarkPresetCustom(); } }
    public bool Delta { get => _manager.Settings.DeltaEnabled; set { _manager.Settings.DeltaEnabled = value; Raise(); _manager.ApplyEnabled(); MarkPresetCustom(); } }
    public bool Rpm { get => _manager.Settings.RpmEnabled; set { _manager.Settings.RpmEnabled = value; Raise(); _manager.ApplyEnabled(); MarkPresetCustom(); } }
    public bool Speedometer { get => _manager.Settings.SpeedometerEnabled; set { _manager.Settings.SpeedometerEnabled = value; Raise(); _manager.ApplyEnabled(); MarkPresetCustom(); } }
    public bool Steering { get => _manager.Settings.SteeringEnabled; set { _manager.Settings.SteeringEnabled = value; Raise(); _manager.ApplyEnabled(); MarkPresetCustom(); } }
    public bool Fuel { get => _manager.Settings.FuelEnabled; set { _manager.Settings.FuelEnabled = value; Raise(); _manager.ApplyEnabled(); MarkPresetCustom(); } }
    public bool Session { get => _manager.Settings.SessionEnabled; set { _manager.Settings.SessionEnabled = value; Raise(); _manager.ApplyEnabled(); MarkPresetCustom(); } }
    public bool Relative { get => _manager.Settings.RelativeEnabled; set { _manager.Settings.RelativeEnabled = value; Raise(); _manager.ApplyEnabled(); MarkPresetCustom(); } }
    public bool Standings { get => _manager.Settings.StandingsEnabled; set { _manager.Settings.StandingsEnabled = value; Raise(); _manager.ApplyEnabled(); MarkPresetCustom(); } }
    public bool Flags { get => _manager.Settings.FlagsEnabled; set { _manager.Settings.FlagsEnabled = value; Raise(); _manager.ApplyEnabled(); MarkPresetCustom(); } }
    public bool Conditions { get => _manager.Settings.ConditionsEnabled; set { _manager.Settings.ConditionsEnabled = value; Raise(); _manager.ApplyEnabled(); MarkPresetCustom(); } }
    public bool TrackMap { get => _manager.Settings.TrackMapEnabled; set { _manager.Settings.TrackMapEnabled = value; Raise(); _manager.ApplyEnabled(); MarkPresetCustom(); } }
    /// <summary>
    /// Pro toggles route through SetAdvanced, which refuses to turn them on without the
    /// entitlement.
    /// </summary>
    public bool Proximity { get => _manager.Settings.ProximityEnabled; set => SetAdvanced(value, v => _manager.Settings.ProximityEnabled = v); }
    public bool AdvancedPanel { get => _manager.Settings.AdvancedPanelEnabled; set => SetAdvanced(value, v => _manager.Settings.AdvancedPanelEnabled = v); }
    public bool RaceInfoPanel { get => _manager.Settings.RaceInfoPanelEnabled; set => SetAdvanced(value, v => _manager.Settings.RaceInfoPanelEnabled = v); }
    public bool AroundMe { get => _manager.Settings.AroundMeEnabled; set => SetAdvanced(value, v => _manager.Settings.AroundMeEnabled = v); }
    public bool BlackBox { get => _manager.Settings.BlackBoxEnabled; set => SetAdvanced(value, v => _manager.Settings.BlackBoxEnabled = v); }
    /// <summary>
    /// Changing the page goes through the manager and does not alter the preset label.
    /// </summary>
    public string BlackBoxPage { get => _manager.Settings.BlackBoxPage; set { _manager.SetBlackBoxPage(value); Raise(); } }
    public bool PitBox { get => _manager.Settings.PitBoxEnabled; set => SetAdvanced(value, v => _manager.Settings.PitBoxEnabled = v); }
    public bool InCarAdjustments { get => _manager.Settings.InCarAdjustmentsEnabled; set { _manager.Settings.InCarAdjustmentsEnabled = value; Raise(); _manager.ApplyEnabled(); MarkPresetCustom(); } }
    public bool CarDamage { get => _manager.Settings.CarDamageEnabled; set { _manager.Settings.CarDamageEnabled = value; Raise(); _manager.ApplyEnabled(); MarkPresetCustom(); } }
    /// <summary>
    /// Settings keep a 0–1 fraction while the slider works in percent: a stored 0.85 reads as 85,
    /// and setting 60 stores 0.6. OpacityText is raised too because it is derived from this value.
    /// </summary>
    public double Opacity { get => _manager.Settings.Opacity * 100.0; set { _manager.SetOpacity(value / 100.0); Raise(); Raise(nameof(OpacityText)); } }
    public string OpacityText => $"{Opacity:0}%";

    public bool AdvancedUnlocked => _entitlements.Has(AlviniaFeature.AdvancedOverlays);
    public string AdvancedAccessText => AdvancedUnlocked ? "PRO OVERLAYS UNLOCKED" : "PRO · Upgrade to unlock Radar, Advanced Panel, Race Info, Around Me, Black Box, Pit Box, and layout profiles.";
    public double TextScale { get => _manager.Settings.TextScale * 100.0; set { _manager.SetTextScale(value / 100.0); Raise(); Raise(nameof(TextScaleText)); } }
    public string TextScaleText => $"{TextScale:0}%";
    public double OverlayScale { get => _manager.Settings.OverlayScale * 100.0; set { _manager.SetOverlayScale(value / 100.0); Raise(); Raise(nameof(OverlayScaleText)); } }
    public string OverlayScaleText => $"{OverlayScale:0}%";
    public bool VrOverlayEnabled { get => _manager.Settings.VrOverlayEnabled; set { _manager.SetVrOverlayEnabled(value); Raise(); Raise(nameof(VrStatus)); } }
    public double VrPlaneWidthMeters { get => _manager.Settings.VrPlaneWidthMeters; set { _manager.SetVrPlaneWidthMeters(value); Raise(); Raise(nameof(VrPlaneWidthText)); } }
    public string VrPlaneWidthText => $"{VrPlaneWidthMeters:0.0} m";
    public double VrDistanceMeters { get => _manager.Settings.VrDistanceMeters; set { _manager.SetVrDistanceMeters(value); Raise(); Raise(nameof(VrDistanceText)); } }
    public string VrDistanceText => $"{VrDistanceMeters:0.00} m";
    public double VrVerticalOffsetMeters { get => _manager.Settings.VrVerticalOffsetMeters; set { _manager.SetVrVerticalOffsetMeters(value); Raise(); Raise(nameof(VrVerticalOffsetText)); } }
    /// <summary>
    /// The three-part format puts a sign on nonzero values: 0.1 shows "+0.10 m", -0.05 shows "-0.05
    /// m", and zero shows "0.00 m".
    /// </summary>
    public string VrVerticalOffsetText => $"{VrVerticalOffsetMeters:+0.00;-0.00;0.00} m";
    public string VrStatus => _manager.VrStatus;
    public string LayoutProfileName { get => _layoutProfileName; set => Set(ref _layoutProfileName, value); }
    public string? SelectedLayoutProfile { get => _selectedLayoutProfile; set => Set(ref _selectedLayoutProfile, value); }
    public ICommand ToggleVisibilityCommand { get; }
    public ICommand ToggleLockCommand { get; }
    public ICommand SaveLayoutCommand { get; }
    public ICommand ResetLayoutCommand { get; }
    public ICommand SaveProfileCommand { get; }
    public ICommand LoadProfileCommand { get; }
    public ICommand DeleteProfileCommand { get; }
    public ICommand MinimalPresetCommand { get; }
    public ICommand RacePresetCommand { get; }
    public ICommand StrategyPresetCommand { get; }
    public ICommand EverythingPresetCommand { get; }
    public ICommand BuildTestPresetCommand { get; }

    public OverlaysViewModel(OverlayManagerService manager, EntitlementService entitlements)
    {
        _manager = manager;
        _entitlements = entitlements;
        // Entitlement changes can happen at any time, so pro flags and profile commands are
        // rechecked whenever the service reports a change.
        _entitlements.StateChanged += (_, _) => OnEntitlementChanged();
        // Only derived text, scale, VR values and profiles are re-raised here; the individual
        // overlay toggles are not notified from this event.
        _manager.StateChanged += (_, _) => { Raise(nameof(VisibilityStatus)); Raise(nameof(LockStatus)); Raise(nameof(VisibilityActionText)); Raise(nameof(EditActionText)); Raise(nameof(Opacity)); Raise(nameof(OpacityText)); Raise(nameof(TextScale)); Raise(nameof(TextScaleText)); Raise(nameof(OverlayScale)); Raise(nameof(OverlayScaleText)); Raise(nameof(VrOverlayEnabled)); Raise(nameof(VrPlaneWidthMeters)); Raise(nameof(VrPlaneWidthText)); Raise(nameof(VrDistanceMeters)); Raise(nameof(VrDistanceText)); Raise(nameof(VrVerticalOffsetMeters)); Raise(nameof(VrVerticalOffsetText)); Raise(nameof(VrStatus)); RefreshProfiles(); };
        ToggleVisibilityCommand = new RelayCommand(() => _manager.ToggleVisibility());
        ToggleLockCommand = new RelayCommand(() => _manager.ToggleEditMode());
        SaveLayoutCommand = new RelayCommand(() => _manager.Save());
        ResetLayoutCommand = new RelayCommand(() => _manager.ResetLayout());
        SaveProfileCommand = new RelayCommand(() =>
        {
            // Blank or whitespace-only names are ignored; otherwise the name is trimmed, so "
            // Qualy " is saved and selected as "Qualy". The command can run only while pro
            // overlays are unlocked.
            if (string.IsNullOrWhiteSpace(LayoutProfileName)) return;
            _manager.SaveProfile(LayoutProfileName.Trim());
            SelectedLayoutProfile = LayoutProfileName.Trim();
            RefreshProfiles();
        }, () => AdvancedUnlocked);
        LoadProfileCommand = new RelayCommand(() => { if (!string.IsNullOrWhiteSpace(SelectedLayoutProfile)) _manager.LoadProfile(SelectedLayoutProfile); }, () => AdvancedUnlocked);
        DeleteProfileCommand = new RelayCommand(() =>
        {
            if (string.IsNullOrWhiteSpace(SelectedLayoutProfile)) return;
            // The name is read before the selection is cleared, since clearing it would leave
            // nothing to delete.
            var name = SelectedLayoutProfile!;
            _manager.DeleteProfile(name);
            SelectedLayoutProfile = null;
            RefreshProfiles();
        }, () => AdvancedUnlocked);
        MinimalPresetCommand = new RelayCommand(() => ApplyPreset(minimal: true));
        RacePresetCommand = new RelayCommand(() => ApplyPreset(race: true));
        StrategyPresetCommand = new RelayCommand(() => ApplyPreset(strategy: true));
        EverythingPresetCommand = new RelayCommand(() => ApplyPreset(everything: true));
        BuildTestPresetCommand = new RelayCommand(() => ApplyPreset(buildTest: true));
        // Runs at construction so flags loaded from saved settings are switched off when the pro
        // entitlement is absent.
        EnforceAdvancedEntitlement();
        RefreshProfiles();
    }

    /// <summary>
    /// Each preset command passes exactly one flag as true, and every toggle becomes the OR of the
    /// presets that include it. For race: inputs, delta, RPM, speedometer, fuel, session, relative,
    /// flags, track map, in-car adjustments and damage on; steering, standings and conditions off;
    /// with pro unlocked, radar and around-me on and the other pro panels off.
    /// </summary>
    private void ApplyPreset(bool minimal = false, bool race = false, bool strategy = false, bool everything = false, bool buildTest = false)
    {
        // The finally block clears the flag even if a setter throws, so later manual toggles still
        // mark the preset CUSTOM.
        _applyingPreset = true;
        try
        {
            Inputs = race || everything || buildTest;
            Delta = minimal || race || everything || buildTest;
            Rpm = race || everything || buildTest;
            Speedometer = race || everything;
            Steering = everything || buildTest;
            Fuel = strategy || race || everything || buildTest;
            Session = minimal || race || strategy || everything || buildTest;
            Relative = minimal || race || everything;
            Standings = strategy || everything;
            Flags = minimal || race || strategy || everything || buildTest;
            Conditions = strategy || everything || buildTest;
            TrackMap = race || strategy || everything || buildTest;
            InCarAdjustments = race || strategy || everything || buildTest;
            CarDamage = race || strategy || everything || buildTest;
            // Without the entitlement the pro flags are not touched at all.
            if (AdvancedUnlocked)
            {
                Proximity = race || everything;
                AdvancedPanel = everything || buildTest;
                RaceInfoPanel = strategy || everything || buildTest;
                AroundMe = race || everything;
                BlackBox = strategy || everything || buildTest;
                PitBox = strategy || everything;
            }
        }
        finally { _applyingPreset = false; }
        // The label follows the first true flag in this order; if all are false it stays CUSTOM.
        SelectedQuickPreset = minimal ? "MINIMAL" : race ? "RACE" : strategy ? "STRATEGY" : everything ? "EVERYTHING" : buildTest ? "BUILD/TEST" : "CUSTOM";
        // A preset is persisted straight away, unlike individual toggles, which only apply.
        _manager.Save();
    }

    private void MarkPresetCustom()
    {
        if (!_applyingPreset) SelectedQuickPreset = "CUSTOM";
    }

    /// <summary>
    /// propertyName is filled in by the compiler with the calling property's name, for example
    /// "Proximity", so the right binding is notified.
    /// </summary>
    private void SetAdvanced(bool value, Action<bool> setter, [CallerMemberName] string? propertyName = null)
    {
        // Only enabling is blocked: turning a pro overlay off always goes through. A refused
        // request leaves the setting unchanged and re-raises the upgrade text.
        if (value && !AdvancedUnlocked)
        {
            Raise(nameof(AdvancedAccessText));
            return;
        }
        setter(value);
        Raise(propertyName);
        _manager.ApplyEnabled();
        MarkPresetCustom();
    }

    /// <summary>
    /// Flags are stripped first so bindings read the final state; the three profile commands are
    /// then refreshed so their can-execute check sees the new entitlement.
    /// </summary>
    private void OnEntitlementChanged()
    {
        EnforceAdvancedEntitlement();
        Raise(nameof(AdvancedUnlocked));
        Raise(nameof(AdvancedAccessText));
        (SaveProfileCommand as RelayCommand)?.Refresh();
        (LoadProfileCommand as RelayCommand)?.Refresh();
        (DeleteProfileCommand as RelayCommand)?.Refresh();
    }

    private void EnforceAdvancedEntitlement()
    {
        // When the entitlement is present nothing changes, so pro overlays switched off earlier
        // are not turned back on.
        if (AdvancedUnlocked) return;
        // Settings are written directly rather than through the properties, so this neither goes
        // through SetAdvanced nor changes the preset label.
        _manager.Settings.ProximityEnabled = false;
        _manager.Settings.AdvancedPanelEnabled = false;
        _manager.Settings.RaceInfoPanelEnabled = false;
        _manager.Settings.AroundMeEnabled = false;
        _manager.Settings.BlackBoxEnabled = false;
        _manager.Settings.PitBoxEnabled = false;
        _manager.ApplyEnabled();
        Raise(nameof(Proximity)); Raise(nameof(AdvancedPanel)); Raise(nameof(RaceInfoPanel));
        Raise(nameof(AroundMe)); Raise(nameof(BlackBox)); Raise(nameof(PitBox));
    }

    private void RefreshProfiles()
    {
        var items = _manager.LayoutProfiles();
        // Rebuilding is skipped when names and order already match; any difference, including
        // order alone, clears and refills the collection.
        if (LayoutProfiles.SequenceEqual(items)) return;
        LayoutProfiles.Clear();
        foreach (var item in items) LayoutProfiles.Add(item);
    }
}
