using System;
using System.Windows;
using System.Windows.Controls;
using SelreFen.Models;
using SelreFen.Services;

namespace SelreFen.Views;

public partial class SetupWizardWindow : Window
{
    private readonly AppSettingsService _settings;
    private readonly OverlayManagerService _overlays;
    private int _step;
    private const int StepCount = 6;
    private readonly int _setupVersion;

    public SetupWizardWindow(Window owner, AppSettingsService settings, OverlayManagerService overlays, int setupVersion = 1)
    {
        InitializeComponent();
        Owner = owner;
        _settings = settings;
        _overlays = overlays;
        // Values below 1, such as 0 or -3, become 1, so a completed setup always records a version
        // of at least 1.
        _setupVersion = Math.Max(1, setupVersion);
        RenderStep();
    }

    private void RenderStep()
    {
        WelcomePanel.Visibility    = _step == 0 ? Visibility.Visible : Visibility.Collapsed;
        DisciplinePanel.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
        FocusPanel.Visibility      = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        DensityPanel.Visibility    = _step == 3 ? Visibility.Visible : Visibility.Collapsed;
        PreferencesPanel.Visibility = _step == 4 ? Visibility.Visible : Visibility.Collapsed;
        ReadyPanel.Visibility      = _step == 5 ? Visibility.Visible : Visibility.Collapsed;

        // The step shows 1-based, so _step 0 reads "1 / 6" and the last step, 5, reads "6 / 6".
        StepText.Text = $"{_step + 1} / {StepCount}";
        BackButton.Visibility = _step == 0 ? Visibility.Collapsed : Visibility.Visible;
        NextButton.Content = _step == StepCount - 1 ? "FINISH SETUP" : "NEXT";
        NextButton.Width = _step == StepCount - 1 ? 170 : 140;

        // The summary is rebuilt every time the last step is entered. Going back, changing an
        // answer and returning refreshes it.
        if (_step == StepCount - 1)
            BuildSummary();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Guards against stepping below the Welcome step, even though Back is hidden there.
        if (_step <= 0) return;
        _step--;
        RenderStep();
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // Only the last step's button applies anything. Earlier clicks just advance, so nothing is
        // saved if the window closes mid-way.
        if (_step < StepCount - 1)
        {
            _step++;
            RenderStep();
            return;
        }

        ApplySetup();
        // DialogResult is set before Close so the owner sees true only after ApplySetup has
        // completed without throwing.
        DialogResult = true;
        Close();
    }

    /// <summary>Writes the user's choices into settings + the overlay layout and applies them.</summary>
    private void ApplySetup()
    {
        // The "== true" checks below treat an unset (null) control the same as unchecked.
        var s = _settings.Current;

        // Units — Metric vs Imperial applies across all three, without a second prompt.
        bool metric = MetricRadio.IsChecked == true;
        s.SpeedUnit       = metric ? SpeedUnit.Kph : SpeedUnit.Mph;
        s.FuelUnit        = metric ? FuelUnit.Liters : FuelUnit.Gallons;
        s.TemperatureUnit = metric ? TemperatureUnit.Celsius : TemperatureUnit.Fahrenheit;

        s.AutoShowOverlays = AutoShowCheck.IsChecked == true;
        s.AutoLockOverlays = AutoLockCheck.IsChecked == true;

        // Overlay presentation defaults.
        s.OverlayOpacity = 0.92;
        s.OverlayScale = 1.0; // display size — 100% is the default

        // The completion flag and version are written into the same Save as the choices, so they
        // persist together.
        s.FirstRunSetupComplete = true;
        s.FirstRunSetupVersion  = _setupVersion;
        _settings.Save();

        // Flags must be set before ApplyEnabled, which opens overlays based on the flags as they
        // stand.
        ApplyOverlayPreset(_overlays.Settings);
        // These values come from app settings and are passed to the manager after the preset,
        // which writes its own Opacity and scale fields.
        _overlays.SetOpacity(s.OverlayOpacity);
        _overlays.SetOverlayScale(s.OverlayScale);
        _overlays.ApplyEnabled(); // re-open overlays that just got toggled on
        _overlays.Save();
    }

    // ─────────────────────────────  Overlay presets  ───────────────────────────── //
    // The Density answer (minimal/balanced/full) picks a *base* set, the Focus answer
    // (pace/strategy/racecraft/everything) adds a focus-specific group on top, and the
    // Discipline answer (oval/road/mixed) adds its own emphasis last.

    /// <summary>
    /// Resets every overlay flag to off, then turns on exactly the set this wizard's choices
    /// imply. Run once per apply, so changing answers + re-running replaces (doesn't stack) the
    /// previous preset. Everything not in the preset stays off — nothing else from the old
    /// layout lingers.
    /// </summary>
    private void ApplyOverlayPreset(OverlayLayoutSettings s)
    {
        // ── Reset everything off ──────────────────────────────────────────────────
        s.InputsEnabled       = false;
        s.DeltaEnabled        = false;
        s.RpmEnabled          = false;
        s.SpeedometerEnabled  = false;
        s.SteeringEnabled     = false;
        s.FuelEnabled         = false;
        s.SessionEnabled      = false;
        s.RelativeEnabled     = false;
        s.StandingsEnabled    = false;
        s.FlagsEnabled        = false;
        s.ConditionsEnabled   = false;
        s.TrackMapEnabled     = false;
        s.ProximityEnabled    = false;
        s.AdvancedPanelEnabled = false;
        s.RaceInfoPanelEnabled = false;
        s.AroundMeEnabled     = false;
        s.BlackBoxEnabled     = false;
        s.PitBoxEnabled       = false;
        // Clearing placements means any overlay the preset turns on opens at its default position
        // rather than a stale one.
        s.Placements.Clear();         // back to default placement for anything re-enabled later

        // ── Global render defaults for a fresh preset ─────────────────────────────
        s.LayoutVersion = 18;
        s.Opacity = 0.92;
        s.TextScale = 1.15;
        s.OverlayScale = 1.0;
        s.Scale   = 1.0;

        // ── 1. Pick a base from Density (minimal / full), with a Balanced fallback ──
        if (MinimalRadio.IsChecked == true)
        {
            // Minimal HUD — relative positions + flag state + fuel + delta + track map.
            s.RelativeEnabled   = true;
            s.FlagsEnabled      = true;
            s.FuelEnabled       = true;
            s.DeltaEnabled      = true;
            s.TrackMapEnabled   = true;
        }
        else if (FullRadio.IsChecked == true)
        {
            // "Full" — the richest telemetry/track set.
            s.InputsEnabled      = true;
            s.DeltaEnabled       = true;
            s.RpmEnabled         = true;
            s.SpeedometerEnabled = true;
            s.SteeringEnabled    = true;
            s.FuelEnabled        = true;
            s.SessionEnabled     = true;
            s.RelativeEnabled    = true;
            s.StandingsEnabled   = true;
            s.FlagsEnabled       = true;
            s.ConditionsEnabled  = true;
            s.TrackMapEnabled    = true;
        }
        else
        {
            // Balanced (or unanswered).
            s.InputsEnabled    = true;
            s.DeltaEnabled     = true;
            s.RpmEnabled       = true;
            s.FuelEnabled      = true;
            s.SessionEnabled   = true;
            s.RelativeEnabled  = true;
            s.FlagsEnabled     = true;
            s.ConditionsEnabled = true;
            s.TrackMapEnabled  = true;
        }

        // ── 2. Layer the Focus add-ons on top of whichever base was chosen ────────
        // These only ADD overlays; focus never unticks anything the base already turned on.
        if (PaceRadio.IsChecked == true)
        {
            s.DeltaEnabled    = true;
            s.InputsEnabled   = true;
            s.RpmEnabled      = true;
            s.SteeringEnabled = true;
        }
        else if (StrategyRadio.IsChecked == true)
        {
            s.FuelEnabled      = true;
            s.SessionEnabled   = true;
            s.ConditionsEnabled = true;
            s.RelativeEnabled  = true;
        }
        else if (RacecraftRadio.IsChecked == true)
        {
            s.RelativeEnabled   = true;
            s.StandingsEnabled  = true;
            s.FlagsEnabled      = true;
            s.SessionEnabled    = true;
        }
        // EverythingRadio: no focus add-ons.

        // ── 3. Discipline tie-in for the Standings/Relative emphasis (oval beats road) ──
        if (OvalRadio.IsChecked == true)
        {
            s.RelativeEnabled  = true;
            s.StandingsEnabled = true;
            s.FlagsEnabled     = true;
        }
        else if (RoadRadio.IsChecked == true)
        {
            s.DeltaEnabled  = true;
            s.TrackMapEnabled = true;
            s.InputsEnabled = true;
        }

        // Name it after the dominant choice so "Manage presets" shows something meaningful.
        s.Name = BuildPresetName();
    }

    private string BuildPresetName()
    {
        // Anything other than Oval or Road, including no answer, is named "Mixed". Likewise any
        // density other than Minimal or Full is named "Balanced".
        string discipline = OvalRadio.IsChecked == true ? "Oval" : RoadRadio.IsChecked == true ? "Road" : "Mixed";
        string density = MinimalRadio.IsChecked == true ? "Minimal" : FullRadio.IsChecked == true ? "Full" : "Balanced";
        return $"Alvinia {discipline} {density}";
    }

    private void BuildSummary()
    {
        // The preset is applied to a throwaway instance so the summary can list overlays without
        // touching the live layout before Finish.
        var preview = new OverlayLayoutSettings();
        ApplyOverlayPreset(preview);

        string disciplineLabel = OvalRadio.IsChecked == true ? "Oval / Dirt Oval" : RoadRadio.IsChecked == true ? "Road / Sports Car / Formula" : "Mixed disciplines";
        string focusLabel = PaceRadio.IsChecked == true ? "Pace" : StrategyRadio.IsChecked == true ? "Strategy" : RacecraftRadio.IsChecked == true ? "Racecraft" : "Balanced";
        string densityLabel = MinimalRadio.IsChecked == true ? "Minimal" : FullRadio.IsChecked == true ? "Full" : "Balanced";

        string units = MetricRadio.IsChecked == true ? "Metric (KPH, liters, °C)" : "Imperial (MPH, gallons, °F)";
        string show  = AutoShowCheck.IsChecked == true ? "Overlays will follow your in-car / out-of-car state" : "You'll show overlays manually";

        SummaryText.Text = $"{disciplineLabel} · {focusLabel} focus · {densityLabel} HUD\n{units} · {show}.";

        // A quick "what you walked away with" line so new users see concrete consequences
        // of their picks — which widgets just turned on, without digging through a list.
        var names = EnabledOverlayNames(preview);
        // If no flag is set, this produces an empty string rather than a placeholder.
        OverlaySummaryText.Text = string.Join("  ·  ", names);
    }

    /// <summary>
    /// Names come back in this fixed order regardless of choice order. Only these twelve flags are
    /// listed, so the other flags never appear here.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> EnabledOverlayNames(OverlayLayoutSettings s)
    {
        if (s.RelativeEnabled)      yield return "Relative";
        if (s.StandingsEnabled)     yield return "Standings";
        if (s.FlagsEnabled)          yield return "Flags";
        if (s.DeltaEnabled)          yield return "Delta";
        if (s.InputsEnabled)         yield return "Inputs";
        if (s.RpmEnabled)            yield return "RPM";
        if (s.SpeedometerEnabled)   yield return "Speed";
        if (s.SteeringEnabled)      yield return "Steering";
        if (s.FuelEnabled)           yield return "Fuel";
        if (s.SessionEnabled)        yield return "Session";
        if (s.ConditionsEnabled)    yield return "Conditions";
        if (s.TrackMapEnabled)      yield return "Track Map";
    }
}
