/*
 * Keeps a set of HUD overlay windows in step with saved layout settings, live telemetry and a VR
 * mirror. The constructor loads Settings, runs version migrations and clamps values. Show builds
 * windows from the enabled flags and saved placements, but only when none exist yet. Hide, edit
 * mode and the setters change the windows, save Settings, push state to the VR service and raise
 * StateChanged. Telemetry events hide the HUD when the feed drops or the car leaves the track,
 * restore it on return, and raise windows to topmost again on session changes, sending window work
 * through the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SelreFen.ViewModels;
using SelreFen.Models;
using SelreFen.Views;

namespace SelreFen.Services;

public sealed class OverlayManagerService : IDisposable
{
    private readonly OverlaySettingsService _store = new();
    private readonly OverlayLayoutLibraryService _library = new();
    private readonly SteamVrOverlayService _vr = new();
    /// <summary>
    /// Holds only the windows for enabled panels, in creation order; CreateWindows fills it and
    /// DisposeWindows empties it, and an empty list makes Show rebuild.
    /// </summary>
    private readonly List<OverlayWindowBase> _windows = new();
    private readonly OverlayLiveViewModel _live;
    private readonly ITelemetryProvider _telemetry;
    private readonly TrackMapViewModel _trackMap;
    /// <summary>
    /// int.MinValue means no snapshot has been seen yet, so the first snapshot always counts as a
    /// session change.
    /// </summary>
    private int _lastSessionNum = int.MinValue;
    private int _lastSubSessionId;
    /// <summary>
    /// Source for the single pending delayed topmost refresh; each session transition replaces it,
    /// and CancelTopmostRefresh cancels, disposes and nulls it.
    /// </summary>
    private CancellationTokenSource? _topmostRefreshCts;
    private bool _telemetryLive;
    /// <summary>
    /// True while the HUD is hidden because the car left the track rather than by the user;
    /// _restoreAfterOutOfCar records that it should come back, and both are cleared when telemetry
    /// stops being live.
    /// </summary>
    private bool _suppressedForOutOfCar;
    private bool _restoreAfterOutOfCar;

    public OverlayLayoutSettings Settings { get; }
    public bool IsVisible { get; private set; }
    public bool EditMode { get; private set; }
    public string VrStatus => _vr.Status;
    public OverlayLiveViewModel LivePreview => _live;
    public TrackMapViewModel TrackMapPreview => _trackMap;
    public event EventHandler? StateChanged;

    public OverlayManagerService(ITelemetryProvider telemetry, TrackMapViewModel trackMap, TrackMapService trackMapService, AppSettingsService appSettings)
    {
        _telemetry = telemetry;
        _live = new OverlayLiveViewModel(telemetry, trackMapService, appSettings);
        _telemetry.StatusChanged += OnTelemetryStatusChanged;
        _telemetry.SnapshotReceived += OnTelemetrySnapshot;
        _trackMap = trackMap;
        Settings = _store.Load();
        // Pushes the saved black-box page into the live view model before any window exists.
        _live.SelectBlackBoxPage(Settings.BlackBoxPage);
        // VR status changes are forwarded as StateChanged so listeners can read VrStatus again.
        _vr.StatusChanged += (_, _) => StateChanged?.Invoke(this, EventArgs.Empty);

        // The migration blocks run in order and each bumps LayoutVersion, so a file below 15 ends
        // at 16 here and then passes through the <17 and <18 blocks.
        if (Settings.LayoutVersion < 15)
        {
            // Keep the user's race-info choice, but drop saved placements and reset
            // opacity and sizing to their defaults.
            bool raceInfoEnabled = Settings.AdvancedPanelEnabled;
            // Writing 16 here means the <16 block below is skipped for these files.
            Settings.LayoutVersion = 16;
            Settings.RaceInfoPanelEnabled = raceInfoEnabled;
            // With no saved placements, every window falls back to its computed default position
            // in CreateWindows.
            Settings.Placements.Clear();
            Settings.Opacity = 0.92; Settings.Scale = 1.0; Settings.TextScale = 1.15; Settings.OverlayScale = 1.0;
            _store.Save(Settings);
        }

        // Only a version-15 file reaches this block, since lower versions were already raised to
        // 16; dropping the two placements makes those panels reappear at their defaults.
        if (Settings.LayoutVersion < 16)
        {
            Settings.LayoutVersion = 16;
            Settings.AroundMeEnabled = true;
            Settings.Placements.Remove("AdvancedPanel");
            Settings.Placements.Remove("AroundMe");
            _store.Save(Settings);
        }

        if (Settings.LayoutVersion < 17)
        {
            // Shrink track map placements saved at the older default size.
            if (Settings.Placements.TryGetValue("TrackMap", out var trackMapPlacement) &&
                trackMapPlacement.Width is >= 278 and <= 305 && trackMapPlacement.Height is >= 222 and <= 248)
            {
                // Example: a saved 290×230 map becomes 226×192, while a 310-wide map is left
                // alone.
                trackMapPlacement.Width = 226;
                trackMapPlacement.Height = 192;
            }
            Settings.LayoutVersion = 17;
            _store.Save(Settings);
        }

        // One global HUD multiplier at v18+ (v16/v17 had independent text_scale + overlay_scale).
        if (Settings.LayoutVersion < 18)
        {
            // The old Scale becomes the single HUD multiplier, e.g. Scale 2.0 clamps to 1.7 and
            // Scale itself resets to 1.0.
            Settings.OverlayScale = Math.Clamp(Settings.Scale, 0.7, 1.7);
            Settings.TextScale = 1.15;
            Settings.Scale = 1.0;
            Settings.LayoutVersion = 18;
            _store.Save(Settings);
        }
        // These clamps run on every load whatever the version, using the same ranges as the
        // setters, so out-of-range values in the file are pulled back.
        Settings.Opacity = Math.Clamp(Settings.Opacity, 0.35, 1.0);
        Settings.TextScale = Math.Clamp(Settings.TextScale, 0.85, 2.0);
        Settings.OverlayScale = Math.Clamp(Settings.OverlayScale, 0.7, 1.7);
        Settings.VrPlaneWidthMeters = Math.Clamp(Settings.VrPlaneWidthMeters, 0.8, 4.5);
        Settings.VrDistanceMeters = Math.Clamp(Settings.VrDistanceMeters, 0.45, 3.0);
        Settings.VrVerticalOffsetMeters = Math.Clamp(Settings.VrVerticalOffsetMeters, -1.0, 1.0);

        // One-time migration for windows saved at older default sizes.
        if (Settings.Placements.TryGetValue("CarDamage", out var damagePlacement) &&
            Math.Abs(damagePlacement.Width - 385) < 2 && Math.Abs(damagePlacement.Height - 277) < 2)
        {
            // The match is on size, so once resized it never matches again; example: a 385×277
            // window at Top 30 becomes 410×325 at Top 0, as Top is floored at 0.
            damagePlacement.Top = Math.Max(0, damagePlacement.Top - 48);
            damagePlacement.Width = 410;
            damagePlacement.Height = 325;
            _store.Save(Settings);
        }
        if (Settings.Placements.TryGetValue("BlackBox", out var blackBoxPlacement) &&
            Math.Abs(blackBoxPlacement.Width - 360) < 2 && Math.Abs(blackBoxPlacement.Height - 250) < 2)
        {
            // Same size-matched step for the black box: a 360×250 panel grows to 390×380 and moves
            // up 130, floored at 0.
            blackBoxPlacement.Top = Math.Max(0, blackBoxPlacement.Top - 130);
            blackBoxPlacement.Width = 390;
            blackBoxPlacement.Height = 380;
            _store.Save(Settings);
        }
    }

    public void Show()
    {
        // Windows are built only when none exist, so a Show after Hide reuses the same windows and
        // their current positions.
        if (_windows.Count == 0) CreateWindows();
        foreach (var w in _windows)
        {
            w.Show();
            w.EnsureTopmost();
        }
        IsVisible = true;
        // IsVisible is set before the VR update so the VR service sees the HUD as shown.
        _vr.UpdateState(_windows, IsVisible, Settings);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnTelemetryStatusChanged(object? sender, TelemetryStatusEventArgs e)
    {
        // Live marks the feed live and raises windows; Waiting or Error clears the out-of-car
        // flags so no automatic restore follows, cancels any pending refresh and tears the HUD
        // down; other states are ignored.
        if (e.State == TelemetryConnectionState.Live)
        {
            _telemetryLive = true;
            ReassertTopmostForSessionTransition();
            return;
        }

        if (e.State is TelemetryConnectionState.Waiting or TelemetryConnectionState.Error)
        {
            _telemetryLive = false;
            _suppressedForOutOfCar = false;
            _restoreAfterOutOfCar = false;
            CancelTopmostRefresh();
            void TearDownHud()
            {
                // A visible HUD goes through Hide so placements are saved and VR and listeners are
                // updated; otherwise any windows still shown, such as after out-of-car hiding, are
                // just hidden.
                if (IsVisible) { Hide(); return; }
                foreach (var window in _windows) window.Hide();
            }

            var dispatcher = Application.Current?.Dispatcher;
            // Without a running Application there is no dispatcher, and nothing is torn down.
            if (dispatcher is null) return;
            if (dispatcher.CheckAccess()) TearDownHud();
            else dispatcher.BeginInvoke((Action)TearDownHud);
        }
    }

    private void OnTelemetrySnapshot(object? sender, TelemetrySnapshot snapshot)
    {
        // A change is the first snapshot, a different session number when both are non-negative,
        // or a different subsession id when both are positive; example: 2 then 3 is a change, -1
        // then 3 is not.
        bool sessionChanged = _lastSessionNum == int.MinValue ||
            (snapshot.SessionNum >= 0 && _lastSessionNum >= 0 && snapshot.SessionNum != _lastSessionNum) ||
            (_lastSubSessionId > 0 && snapshot.SubSessionId > 0 && snapshot.SubSessionId != _lastSubSessionId);
        _lastSessionNum = snapshot.SessionNum;
        _lastSubSessionId = snapshot.SubSessionId;

        // Edit mode keeps the panels shown even out of the car so they can still be arranged.
        // Snapshots may arrive off the UI thread, so the windows are hidden or shown through the
        // dispatcher.
        var dispatcher = Application.Current?.Dispatcher;
        if (_telemetryLive && !EditMode && dispatcher is not null)
        {
            // The on-track value is copied into a local so a deferred dispatcher call acts on this
            // snapshot's value.
            bool onTrack = snapshot.IsOnTrack;
            void ApplyOutOfCar() { if (!onTrack) SuppressForOutOfCar(); else RestoreAfterOutOfCar(); }
            if (dispatcher.CheckAccess()) ApplyOutOfCar();
            else dispatcher.BeginInvoke((Action)ApplyOutOfCar);
        }

        // ReassertTopmostForSessionTransition itself returns early unless the feed is live.
        if (sessionChanged) ReassertTopmostForSessionTransition();
    }

    private void SuppressForOutOfCar()
    {
        // Repeated off-track snapshots do nothing after the first, and a HUD the user already hid
        // is left hidden and will not be shown by RestoreAfterOutOfCar.
        if (_suppressedForOutOfCar || !IsVisible) return;
        _restoreAfterOutOfCar = true;
        _suppressedForOutOfCar = true;
        // Placements are written before the windows are hidden, as in Hide.
        SavePlacements();
        foreach (var window in _windows) window.Hide();
        IsVisible = false;
        _vr.UpdateState(_windows, IsVisible, Settings);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RestoreAfterOutOfCar()
    {
        if (!_suppressedForOutOfCar) return;
        // The restore flag is read before both flags are cleared; Show then reuses the existing
        // windows.
        bool wasVisible = _restoreAfterOutOfCar;
        _suppressedForOutOfCar = false;
        _restoreAfterOutOfCar = false;
        if (wasVisible) Show();
    }

    /// <summary>
    /// Raises windows now and again 850 ms later, replacing any earlier pending refresh so at most
    /// one delayed call is outstanding.
    /// </summary>
    private void ReassertTopmostForSessionTransition()
    {
        if (!_telemetryLive) return;
        ReassertTopmost();
        CancelTopmostRefresh();
        _topmostRefreshCts = new CancellationTokenSource();
        // The task is not awaited; it catches its own exceptions, so none go unobserved.
        _ = ReassertTopmostAfterDelayAsync(_topmostRefreshCts.Token);
    }

    private async Task ReassertTopmostAfterDelayAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(850, token);
            // The token and live flag are checked again because telemetry may have dropped during
            // the wait.
            if (!token.IsCancellationRequested && _telemetryLive) ReassertTopmost();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            App.WriteDiagnostic($"Overlay topmost refresh failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void CancelTopmostRefresh()
    {
        // Errors from Cancel are swallowed so the Dispose and the null reset always run.
        try { _topmostRefreshCts?.Cancel(); } catch { }
        _topmostRefreshCts?.Dispose();
        _topmostRefreshCts = null;
    }

    private void ReassertTopmost()
    {
        void Apply()
        {
            // Only acts while the HUD is visible, and then only on windows that are currently
            // shown.
            if (!IsVisible) return;
            foreach (var window in _windows.Where(x => x.IsVisible)) window.EnsureTopmost();
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        if (dispatcher.CheckAccess()) Apply();
        else dispatcher.BeginInvoke((Action)Apply);
    }

    public void Hide()
    {
        // The delayed refresh is cancelled first so it cannot raise windows after they are hidden.
        CancelTopmostRefresh();
        SavePlacements();
        foreach (var w in _windows) w.Hide();
        IsVisible = false;
        _vr.UpdateState(_windows, IsVisible, Settings);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ToggleVisibility()
    {
        if (IsVisible) Hide(); else Show();
    }

    public void ToggleEditMode()
    {
        var next = !EditMode;
        // Entering edit mode shows the HUD first so there are windows to arrange; leaving it saves
        // placements and settings.
        if (next && !IsVisible) Show();
        SetEditMode(next);
        if (!next) Save();
    }

    public void SetEditMode(bool edit)
    {
        EditMode = edit;
        // Only existing windows are updated here; CreateWindows applies EditMode to windows built
        // later.
        foreach (var w in _windows) w.SetEditMode(edit);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ApplyEnabled()
    {
        bool visible = IsVisible;
        // Windows are rebuilt so changed enabled flags take effect: current placements are saved,
        // all windows closed, and Show recreates them only if the HUD was visible.
        DisposeWindows(savePlacements: true);
        if (visible) Show();
        _store.Save(Settings);
        // This update covers the hidden case, where Show did not run.
        _vr.UpdateState(_windows, IsVisible, Settings);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Save()
    {
        SavePlacements();
        _store.Save(Settings);
    }

    public void SetBlackBoxPage(string page)
    {
        _live.SelectBlackBoxPage(page);
        // The page is read back from the view model rather than stored straight from the argument.
        Settings.BlackBoxPage = _live.BlackBoxPage;
        _store.Save(Settings);
    }

    public void SetOpacity(double opacity)
    {
        Settings.Opacity = Math.Clamp(opacity, 0.35, 1.0);
        foreach (var w in _windows) w.Opacity = Settings.Opacity;
        _store.Save(Settings);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetTextScale(double scale)
    {
        Settings.TextScale = Math.Clamp(scale, 0.85, 2.00);
        foreach (var w in _windows) w.SetTextScale(Settings.TextScale);
        _store.Save(Settings);
        _vr.UpdateState(_windows, IsVisible, Settings);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetOverlayScale(double scale)
    {
        // Clamping the old value keeps the ratio finite and non-zero; example: 1.0 to 1.2 gives
        // ratio 1.2.
        double oldScale = Math.Clamp(Settings.OverlayScale, 0.7, 1.7);
        double newScale = Math.Clamp(scale, 0.7, 1.7);
        double ratio = newScale / oldScale;
        Settings.OverlayScale = newScale;
        foreach (var w in _windows)
        {
            // ActualWidth is preferred and Width is used before layout has produced one.
            double oldWidth = w.ActualWidth > 0 ? w.ActualWidth : w.Width;
            double oldHeight = w.ActualHeight > 0 ? w.ActualHeight : w.Height;
            double newWidth = Math.Max(w.MinWidth, oldWidth * ratio);
            double newHeight = Math.Max(w.MinHeight, oldHeight * ratio);
            // Shifting by half the growth keeps each window centred; example: 300×200 at ratio 1.2
            // becomes 360×240 and moves 30 left and 20 up.
            w.Left -= (newWidth - oldWidth) / 2.0;
            w.Top -= (newHeight - oldHeight) / 2.0;
            w.Width = newWidth;
            w.Height = newHeight;
            ClampToVirtualScreen(w);
        }
        _store.Save(Settings);
        _vr.UpdateState(_windows, IsVisible, Settings);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetVrOverlayEnabled(bool enabled)
    {
        Settings.VrOverlayEnabled = enabled;
        _store.Save(Settings);
        _vr.UpdateState(_windows, IsVisible, Settings);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetVrPlaneWidthMeters(double meters)
    {
        // Each VR setter clamps to the same range as the constructor, saves, and pushes the new
        // state to the VR service.
        Settings.VrPlaneWidthMeters = Math.Clamp(meters, 0.8, 4.5);
        _store.Save(Settings);
        _vr.UpdateState(_windows, IsVisible, Settings);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetVrDistanceMeters(double meters)
    {
        Settings.VrDistanceMeters = Math.Clamp(meters, 0.45, 3.0);
        _store.Save(Settings);
        _vr.UpdateState(_windows, IsVisible, Settings);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetVrVerticalOffsetMeters(double meters)
    {
        Settings.VrVerticalOffsetMeters = Math.Clamp(meters, -1.0, 1.0);
        _store.Save(Settings);
        _vr.UpdateState(_windows, IsVisible, Settings);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public IReadOnlyList<string> LayoutProfiles() => _library.List();

    public void SaveProfile(string name)
    {
        // Placements are refreshed first so the profile captures the current window positions.
        SavePlacements();
        _library.Save(name, Settings);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool LoadProfile(string name)
    {
        var loaded = _library.Load(name);
        // An unknown profile returns false and changes nothing.
        if (loaded is null) return false;
        CopySettings(loaded);
        bool visible = IsVisible;
        // Windows are closed without saving so current positions do not overwrite the loaded
        // placements.
        DisposeWindows(savePlacements: false);
        if (visible) Show();
        _store.Save(Settings);
        StateChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void DeleteProfile(string name)
    {
        _library.Delete(name);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void CopySettings(OverlayLayoutSettings source)
    {
        // The version is forced to 18 because the scale values of older sources are converted
        // below.
        Settings.LayoutVersion = 18;
        Settings.Name = source.Name;
        Settings.InputsEnabled = source.InputsEnabled;
        Settings.DeltaEnabled = source.DeltaEnabled;
        Settings.RpmEnabled = source.RpmEnabled;
        Settings.SpeedometerEnabled = source.SpeedometerEnabled;
        Settings.SteeringEnabled = source.SteeringEnabled;
        Settings.FuelEnabled = source.FuelEnabled;
        Settings.SessionEnabled = source.SessionEnabled;
        Settings.RelativeEnabled = source.RelativeEnabled;
        Settings.StandingsEnabled = source.StandingsEnabled;
        Settings.FlagsEnabled = source.FlagsEnabled;
        Settings.ConditionsEnabled = source.ConditionsEnabled;
        Settings.TrackMapEnabled = source.TrackMapEnabled;
        Settings.ProximityEnabled = source.ProximityEnabled;
        Settings.AdvancedPanelEnabled = source.AdvancedPanelEnabled;
        Settings.RaceInfoPanelEnabled = source.RaceInfoPanelEnabled;
        Settings.AroundMeEnabled = source.AroundMeEnabled;
        Settings.BlackBoxEnabled = source.BlackBoxEnabled;
        Settings.BlackBoxPage = source.BlackBoxPage;
        _live.SelectBlackBoxPage(Settings.BlackBoxPage);
        Settings.PitBoxEnabled = source.PitBoxEnabled;
        Settings.InCarAdjustmentsEnabled = source.InCarAdjustmentsEnabled;
        Settings.CarDamageEnabled = source.CarDamageEnabled;
        Settings.Opacity = source.Opacity;
        // A pre-18 source is converted like the constructor's migration: its Scale becomes the HUD
        // multiplier and text size resets.
        if (source.LayoutVersion < 18)
        {
            Settings.TextScale = 1.15;
            Settings.OverlayScale = Math.Clamp(source.Scale, 0.7, 1.7);
        }
        else
        {
            Settings.TextScale = Math.Clamp(source.TextScale, 0.85, 2.0);
            Settings.OverlayScale = Math.Clamp(source.OverlayScale, 0.7, 1.7);
        }
        Settings.Scale = 1.0;
        Settings.VrOverlayEnabled = source.VrOverlayEnabled;
        Settings.VrPlaneWidthMeters = source.VrPlaneWidthMeters;
        Settings.VrDistanceMeters = source.VrDistanceMeters;
        Settings.VrVerticalOffsetMeters = source.VrVerticalOffsetMeters;
        // Each placement is copied into a new object, so later edits to Settings do not write into
        // the source's placements.
        Settings.Placements = source.Placements.ToDictionary(
            x => x.Key,
            x => new OverlayWindowPlacement { Left = x.Value.Left, Top = x.Value.Top, Width = x.Value.Width, Height = x.Value.Height });
        // Shrink track map placements saved at the older default size.
        if (Settings.Placements.TryGetValue("TrackMap", out var trackMapPlacement) &&
            trackMapPlacement.Width is >= 278 and <= 305 && trackMapPlacement.Height is >= 222 and <= 248)
        {
            trackMapPlacement.Width = 226;
            trackMapPlacement.Height = 192;
        }
    }

    public void ResetLayout()
    {
        // Factory layout (v18): one global HUD multiplier + built-in text size.
        Settings.Opacity = 0.92;
        Settings.TextScale = 1.15; Settings.OverlayScale = 1.0; Settings.Scale = 1.0;
        // Enabled panel flags are kept; only appearance, VR values and placements are reset.
        Settings.VrOverlayEnabled = false;
        Settings.VrPlaneWidthMeters = 2.4;
        Settings.VrDistanceMeters = 1.35;
        Settings.VrVerticalOffsetMeters = 0;
        Settings.LayoutVersion = 18;
        bool visible = IsVisible;
        DisposeWindows(savePlacements: false);
        // Must come before Show so AddIf finds no saved placement and uses the computed defaults;
        // DisposeWindows was told not to save, so nothing refills the dictionary.
        Settings.Placements.Clear();
        if (visible) Show();
        _store.Save(Settings);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void CreateWindows()
    {
        var area = SystemParameters.WorkArea;
        // Defaults are laid out in the primary work area with an 18-unit margin; the Math.Max
        // terms keep lower panels from rising above a fixed offset on short screens, e.g. a
        // 0..1040 area gives proximity top max(608, 872) = 872.
        double leftX = area.Left + 18, rightX = area.Right - 18, topY = area.Top + 18, bottomY = area.Bottom - 18;
        AddIf(Settings.DeltaEnabled, new DeltaOverlayWindow(), leftX, topY);
        AddIf(Settings.InputsEnabled, new InputsOverlayWindow(), leftX, topY + 148);
        // Track map sits in the lower-left gap (below inputs, above bottom telemetry dock)
        AddIf(Settings.TrackMapEnabled, new TrackMapOverlayWindow(), leftX, topY + 354);
        AddIf(Settings.ProximityEnabled, new ProximityOverlayWindow(), leftX, Math.Max(topY + 590, bottomY - 150));
        // One Proximity flag adds three windows; the two warnings centre a 158-unit-tall box
        // vertically at mirrored horizontal positions.
        AddIf(Settings.ProximityEnabled, new RadarLeftWarningWindow(), area.Left + area.Width * .18, area.Top + (area.Height - 158) / 2);
        AddIf(Settings.ProximityEnabled, new RadarRightWarningWindow(), area.Right - area.Width * .18 - 84, area.Top + (area.Height - 158) / 2);
        AddIf(Settings.AdvancedPanelEnabled, new AdvancedPanelOverlayWindow(), area.Left + (area.Width - 360) / 2, topY + 110);
        AddIf(Settings.RaceInfoPanelEnabled, new RaceInfoPanelOverlayWindow(), leftX + 300, Math.Max(topY + 500, bottomY - 195));
        AddIf(Settings.AroundMeEnabled, new AroundMeOverlayWindow(), rightX - 650, topY + 165);
        AddIf(Settings.RpmEnabled, new RpmOverlayWindow(), area.Left + (area.Width - 485) / 2, topY);
        AddIf(Settings.FlagsEnabled, new FlagsOverlayWindow(), rightX - 525, topY);
        AddIf(Settings.SessionEnabled, new SessionOverlayWindow(), rightX - 295, topY);
        AddIf(Settings.StandingsEnabled, new StandingsOverlayWindow(), rightX - 325, topY + 158);
        AddIf(Settings.RelativeEnabled, new RelativeOverlayWindow(), rightX - 295, Math.Max(topY + 430, bottomY - 225));
        AddIf(Settings.BlackBoxEnabled, new BlackBoxOverlayWindow(), rightX - 585, Math.Max(topY + 220, bottomY - 405));
        AddIf(Settings.InCarAdjustmentsEnabled, new InCarAdjustmentsOverlayWindow(), rightX - 950, topY + 165);
        AddIf(Settings.CarDamageEnabled, new CarDamageOverlayWindow(), rightX - 940, Math.Max(topY + 395, bottomY - 295));
        AddIf(Settings.PitBoxEnabled, new PitBoxOverlayWindow(), rightX - 845, Math.Max(topY + 390, bottomY - 275));
        AddIf(Settings.ConditionsEnabled, new ConditionsOverlayWindow(), area.Left + area.Width * .34 - 245, bottomY - 145);
        AddIf(Settings.SpeedometerEnabled, new SpeedometerOverlayWindow(), area.Left + (area.Width - 330) / 2, bottomY - 215);
        AddIf(Settings.FuelEnabled, new FuelOverlayWindow(), area.Left + area.Width * .66, bottomY - 155);
        AddIf(Settings.SteeringEnabled, new SteeringOverlayWindow(), area.Left + (area.Width - 275) / 2, bottomY - 255);
        foreach (var w in _windows)
        {
            // The track map window binds to the track map view model; all others share the one
            // live view model.
            w.DataContext = w is TrackMapOverlayWindow ? _trackMap : _live;
            w.Opacity = Settings.Opacity;
            w.SetTextScale(Settings.TextScale);
            w.SetEditMode(EditMode);
        }
    }

    private void AddIf(bool enabled, OverlayWindowBase w, double left, double top)
    {
        // The caller builds the window before this check; a disabled one is simply not added.
        if (!enabled) return;
        if (Settings.Placements.TryGetValue(w.OverlayKey, out var p))
        {
            w.Left = p.Left; w.Top = p.Top;
            // Saved sizes apply only above 75×45, otherwise the window keeps its own default size.
            if (p.Width > 75) w.Width = p.Width;
            if (p.Height > 45) w.Height = p.Height;
        }
        else { w.Left = left; w.Top = top; w.Width *= Settings.OverlayScale; w.Height *= Settings.OverlayScale; }
        ClampToVirtualScreen(w);
        _windows.Add(w);
    }

    /// <summary>
    /// Keeps at least 48 units of each window on the virtual screen; example: a 0..1920 screen and
    /// a 400-wide window clamp Left to between -352 and 1872.
    /// </summary>
    private static void ClampToVirtualScreen(OverlayWindowBase w)
    {
        // Width, height and position may be NaN or 0; Math.Max(minWidth, NaN) returns NaN,
        // so normalize every value independently before comparing it.
        double width = double.IsFinite(w.Width) && w.Width > 0 ? Math.Max(w.MinWidth, w.Width) : Math.Max(w.MinWidth, 120);
        double height = double.IsFinite(w.Height) && w.Height > 0 ? Math.Max(w.MinHeight, w.Height) : Math.Max(w.MinHeight, 80);
        double left = double.IsFinite(w.Left) ? w.Left : SystemParameters.VirtualScreenLeft;
        double top = double.IsFinite(w.Top) ? w.Top : SystemParameters.VirtualScreenTop;
        double minX = SystemParameters.VirtualScreenLeft;
        double minY = SystemParameters.VirtualScreenTop;
        // Math.Max keeps the span at least 48 even if the reported screen size is smaller.
        double maxX = minX + Math.Max(48, SystemParameters.VirtualScreenWidth);
        double maxY = minY + Math.Max(48, SystemParameters.VirtualScreenHeight);
        w.Left = Math.Clamp(left, minX - width + 48, maxX - 48);
        w.Top = Math.Clamp(top, minY - height + 48, maxY - 48);
        w.Width = width;
        w.Height = height;
    }

    private void SavePlacements()
    {
        foreach (var w in _windows)
        {
            ClampToVirtualScreen(w);
            // Entries are keyed by OverlayKey and overwritten; entries for windows not in the list
            // stay in the dictionary.
            Settings.Placements[w.OverlayKey] = new OverlayWindowPlacement { Left = w.Left, Top = w.Top, Width = w.Width, Height = w.Height };
        }
        _store.Save(Settings);
    }

    private void DisposeWindows(bool savePlacements = true)
    {
        if (savePlacements) SavePlacements();
        // Close errors are swallowed so one failing window does not stop the rest from closing.
        foreach (var w in _windows) { try { w.Close(); } catch { } }
        _windows.Clear();
        // The VR service is told nothing is visible, whatever IsVisible says.
        _vr.UpdateState(_windows, false, Settings);
    }

    public void Dispose()
    {
        // Clearing the live flag first makes any delayed refresh skip; handlers are detached
        // before the windows close, and DisposeWindows saves placements by default.
        _telemetryLive = false;
        CancelTopmostRefresh();
        _telemetry.StatusChanged -= OnTelemetryStatusChanged;
        _telemetry.SnapshotReceived -= OnTelemetrySnapshot;
        DisposeWindows();
        _vr.Dispose();
        _live.Dispose();
    }
}
