/*
 * A WPF overlay panel for queuing iRacing pit service (four tires, fuel, fast repair, tear-off and
 * two clears) that also shows a pit-speed lamp. It reads telemetry from an OverlayLiveViewModel
 * taken from DataContext and subscribes to its PropertyChanged, queuing each refresh onto the
 * panel's dispatcher. A click reads the current pit service flags, hands them to
 * IracingPitCommandService and writes in the status line whether the command was posted. Button
 * highlights change only when the view model reports new flags, not when the click happens. Fuel
 * is held in gallons and converted to litres for display when the view model uses metric fuel,
 * while a 340 ms timer drives the lamp's flash phase.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using SelreFen.Services;
using SelreFen.ViewModels;

namespace SelreFen.Views;

internal sealed class PitBoxPanel : Grid
{
    /// <summary>
    /// Static brushes are shared by every instance; the colours that change with state are built as
    /// new brushes on each update instead.
    /// </summary>
    private static readonly Brush Orange = new SolidColorBrush(Color.FromRgb(0xFF, 0x55, 0x00));
    private static readonly Brush Text = new SolidColorBrush(Color.FromRgb(0xF4, 0xF6, 0xF8));
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(0x8E, 0x94, 0x9A));
    private static readonly Brush Panel = new SolidColorBrush(Color.FromArgb(0xDA, 0x0A, 0x0C, 0x0E));
    private static readonly Brush ButtonBg = new SolidColorBrush(Color.FromArgb(0xE1, 0x18, 0x1B, 0x1F));
    private static readonly Brush Border = new SolidColorBrush(Color.FromArgb(0x69, 0x69, 0x6F, 0x76));

    private readonly TextBlock _fuelValue;
    private readonly TextBlock _status;
    private readonly Border _pitSpeedIndicator;
    private readonly Ellipse _pitSpeedLamp;
    private readonly TextBlock _pitSpeedText;
    private readonly DispatcherTimer _pitFlashTimer;
    private readonly Button _lfButton;
    private readonly Button _rfButton;
    private readonly Button _lrButton;
    private readonly Button _rrButton;
    private readonly Button _fastRepairButton;
    private readonly Button _tearOffButton;
    private OverlayLiveViewModel? _vm;
    /// <summary>
    /// Requested fuel, always in gallons whatever unit is shown; it starts at 0, is not read from
    /// telemetry, and ChangeFuel keeps it within 0 to 50.
    /// </summary>
    private double _fuelGallons;
    private readonly IracingPitCommandService _pit = new();
    /// <summary>
    /// Flash phase, flipped by the timer; UpdatePitSpeedIndicator only uses it while the lamp is
    /// flashing.
    /// </summary>
    private bool _flashOn = true;
    /// <summary>
    /// -1 marks that no flags have been seen yet, so the first sync does not overwrite the status
    /// line.
    /// </summary>
    private int _lastPitServiceFlags = -1;

    public PitBoxPanel()
    {
        ClipToBounds = true;
        Children.Add(new Border { Background = Panel, BorderBrush = Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10) });

        var stack = new StackPanel { Margin = new Thickness(12, 10, 12, 11) };
        Children.Add(stack);
        stack.Children.Add(new TextBlock { Text = "ALVINIA  •  PIT BOX", Foreground = Orange, FontFamily = new FontFamily("Bahnschrift SemiCondensed"), FontWeight = FontWeights.Bold, FontSize = 10.5 });

        _pitSpeedLamp = new Ellipse
        {
            Width = 9,
            Height = 9,
            Fill = new SolidColorBrush(Color.FromRgb(0x46, 0x4B, 0x50)),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        _pitSpeedText = new TextBlock
        {
            Text = "PIT SPEED · STANDBY",
            Foreground = Muted,
            FontFamily = new FontFamily("Bahnschrift SemiCondensed"),
            FontWeight = FontWeights.Bold,
            FontSize = 9.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        var pitSpeedRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        pitSpeedRow.Children.Add(_pitSpeedLamp);
        pitSpeedRow.Children.Add(_pitSpeedText);
        _pitSpeedIndicator = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x96, 0x0F, 0x12, 0x15)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x55, 0x64, 0x6A, 0x70)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(9, 6, 9, 6),
            Margin = new Thickness(0, 8, 0, 2),
            Child = pitSpeedRow,
            Opacity = .58
        };
        stack.Children.Add(_pitSpeedIndicator);
        stack.Children.Add(Label("QUEUE SERVICE", 8, 7));

        var service = new UniformGrid { Columns = 4, Margin = new Thickness(0, 5, 0, 8) };
        // The bit values 1, 2, 4 and 8 match the masks in UpdatePitServiceState, and each toggle
        // delegate receives the current flags.
        _lfButton = ActionButton("LF", () => ToggleTire(1, "Left-front", _pit.ToggleLeftFront));
        _rfButton = ActionButton("RF", () => ToggleTire(2, "Right-front", _pit.ToggleRightFront));
        _lrButton = ActionButton("LR", () => ToggleTire(4, "Left-rear", _pit.ToggleLeftRear));
        _rrButton = ActionButton("RR", () => ToggleTire(8, "Right-rear", _pit.ToggleRightRear));
        // Tag keeps the short name because SetTireState replaces Content with the name plus a
        // health line and reads Tag first to rebuild it.
        _lfButton.Tag = "LF";
        _rfButton.Tag = "RF";
        _lrButton.Tag = "LR";
        _rrButton.Tag = "RR";
        service.Children.Add(_lfButton);
        service.Children.Add(_rfButton);
        service.Children.Add(_lrButton);
        service.Children.Add(_rrButton);
        stack.Children.Add(service);

        var fuel = new Grid { Margin = new Thickness(0, 1, 0, 8) };
        fuel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fuel.ColumnDefinitions.Add(new ColumnDefinition());
        fuel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fuel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fuel.Children.Add(Label("FUEL", 9));
        _fuelValue = new TextBlock { Text = "0.0 gal", Foreground = Text, FontFamily = new FontFamily("Bahnschrift SemiCondensed"), FontWeight = FontWeights.Bold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(6, 0, 8, 0) };
        Grid.SetColumn(_fuelValue, 1);
        fuel.Children.Add(_fuelValue);
        // The step is in display units (litres or gallons); ChangeFuel converts it back to
        // gallons.
        var minus = ActionButton("−", () => ChangeFuel(-FuelStepDisplay()));
        var plus = ActionButton("+", () => ChangeFuel(FuelStepDisplay()));
        Grid.SetColumn(minus, 2);
        Grid.SetColumn(plus, 3);
        fuel.Children.Add(minus);
        fuel.Children.Add(plus);
        stack.Children.Add(fuel);

        var applyFuel = ActionButton("APPLY FUEL", ApplyFuel);
        applyFuel.HorizontalAlignment = HorizontalAlignment.Stretch;
        stack.Children.Add(applyFuel);

        var actions = new UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 8) };
        _fastRepairButton = ActionButton("FAST REPAIR", ToggleFastRepair);
        _tearOffButton = ActionButton("TEAR-OFF", ToggleTearOff);
        actions.Children.Add(_fastRepairButton);
        actions.Children.Add(_tearOffButton);
        actions.Children.Add(ActionButton("CLEAR TIRES", () => Send(_pit.ClearTires(), "Tire service clear sent")));
        actions.Children.Add(ActionButton("CLEAR ALL", () => Send(_pit.ClearAll(), "Clear-all sent")));
        stack.Children.Add(actions);

        _status = new TextBlock { Text = "Ready · commands apply in-car", Foreground = Muted, FontFamily = new FontFamily("Bahnschrift SemiCondensed"), FontSize = 8.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(1, 2, 0, 0) };
        stack.Children.Add(_status);

        // Moves the subscription from the old view model to the new one, so only one view model
        // drives the panel, then redraws every section at once.
        DataContextChanged += (_, e) =>
        {
            if (_vm is not null) _vm.PropertyChanged -= OnTelemetryChanged;
            _vm = e.NewValue as OverlayLiveViewModel;
            if (_vm is not null) _vm.PropertyChanged += OnTelemetryChanged;
            UpdatePitSpeedIndicator();
            UpdatePitServiceState();
            UpdateFuelDisplay();
        };
        _pitFlashTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(340) };
        _pitFlashTimer.Tick += (_, _) =>
        {
            _flashOn = !_flashOn;
            UpdatePitSpeedIndicator();
        };
        _pitFlashTimer.Start();
        // Stopping the timer and unsubscribing here lets an unloaded panel stop reacting to
        // telemetry; Loaded below reverses both.
        Unloaded += (_, _) =>
        {
            _pitFlashTimer.Stop();
            if (_vm is not null) _vm.PropertyChanged -= OnTelemetryChanged;
        };
        // Loading again undoes Unloaded: the handler is attached once more (removed first so it
        // never fires twice) and the timer restarts, with the displays refreshed right away.
        Loaded += (_, _) =>
        {
            if (_vm is not null) { _vm.PropertyChanged -= OnTelemetryChanged; _vm.PropertyChanged += OnTelemetryChanged; }
            _pitFlashTimer.Start();
            UpdatePitSpeedIndicator();
            UpdatePitServiceState();
            UpdateFuelDisplay();
        };
    }

    /// <summary>
    /// Routes each property name to the one display it affects; names not listed are ignored.
    /// BeginInvoke runs the refresh on the UI thread whatever thread raised the event.
    /// </summary>
    private void OnTelemetryChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(OverlayLiveViewModel.SpeedValue) or
            nameof(OverlayLiveViewModel.OnPitRoad) or
            nameof(OverlayLiveViewModel.PitLimiterActive) or
            nameof(OverlayLiveViewModel.PitSpeedLimitMph) or
            nameof(OverlayLiveViewModel.PitSpeedLimitValue) or
            nameof(OverlayLiveViewModel.SpeedUnitLabel))
            Dispatcher.BeginInvoke(UpdatePitSpeedIndicator);

        if (e.PropertyName is nameof(OverlayLiveViewModel.PitServiceFlags) or
            nameof(OverlayLiveViewModel.LfTireHealth) or
            nameof(OverlayLiveViewModel.RfTireHealth) or
            nameof(OverlayLiveViewModel.LrTireHealth) or
            nameof(OverlayLiveViewModel.RrTireHealth))
            Dispatcher.BeginInvoke(UpdatePitServiceState);

        // Fuel is raised again in the new unit when the fuel unit setting changes.
        if (e.PropertyName == nameof(OverlayLiveViewModel.Fuel))
            Dispatcher.BeginInvoke(UpdateFuelDisplay);
    }

    private void UpdatePitSpeedIndicator()
    {
        var vm = _vm;
        if (vm is null)
        {
            _pitSpeedText.Text = "PIT SPEED · STANDBY";
            _pitSpeedText.Foreground = Muted;
            _pitSpeedLamp.Fill = new SolidColorBrush(Color.FromRgb(0x46, 0x4B, 0x50));
            _pitSpeedIndicator.Opacity = .58;
            return;
        }

        // Negative speed or limit values are treated as 0, and a limit of 0 means unknown, which
        // turns off the near and over checks.
        var speed = Math.Max(0, vm.SpeedValue);
        var limit = Math.Max(0, vm.PitSpeedLimitValue);
        var onPit = vm.OnPitRoad;
        var limiter = vm.PitLimiterActive;
        // Tolerances depend on the unit. At a 72 km/h limit the lamp counts as near from 68.8 and
        // over above 72.8; at a 45 mph limit, near from 43 and over above 45.5.
        var speedMargin = vm.SpeedUnitLabel == "KM/H" ? 3.2 : 2d;
        var overMargin = vm.SpeedUnitLabel == "KM/H" ? .8 : .5;
        var nearLimit = onPit && limit > 0 && speed >= limit - speedMargin;
        var overLimit = onPit && limit > 0 && speed > limit + overMargin;

        Color lamp;
        string status;
        // Order sets precedence: speeding beats an active limiter, which beats near-limit, which
        // beats simply being on pit road.
        if (overLimit)
        {
            lamp = Color.FromRgb(0xFF, 0x48, 0x48);
            status = $"PIT SPEED · {speed:0} / {limit:0} {vm.SpeedUnitLabel} · SLOW";
        }
        else if (limiter)
        {
            lamp = Color.FromRgb(0x36, 0xD6, 0x74);
            status = limit > 0 ? $"PIT LIMITER · {limit:0} {vm.SpeedUnitLabel}" : "PIT LIMITER · ACTIVE";
        }
        else if (nearLimit)
        {
            lamp = Color.FromRgb(0xFF, 0xB3, 0x36);
            status = $"PIT SPEED · {speed:0} / {limit:0} {vm.SpeedUnitLabel}";
        }
        else if (onPit)
        {
            lamp = Color.FromRgb(0x5E, 0xA6, 0xFF);
            status = limit > 0 ? $"PIT ROAD · LIMIT {limit:0} {vm.SpeedUnitLabel}" : "PIT ROAD";
        }
        else
        {
            lamp = Color.FromRgb(0x5C, 0x61, 0x68);
            status = "PIT SPEED · STANDBY";
        }

        // A flashing lamp alternates between alpha 255 and 80 on each timer tick; a steady lamp
        // stays at 150.
        var flashing = limiter || nearLimit || overLimit;
        var alpha = flashing ? (_flashOn ? (byte)255 : (byte)80) : (byte)150;
        _pitSpeedLamp.Fill = new SolidColorBrush(Color.FromArgb(alpha, lamp.R, lamp.G, lamp.B));
        // Text alpha never drops below 145, so the label stays readable in the dim flash phase.
        _pitSpeedText.Foreground = new SolidColorBrush(Color.FromArgb(Math.Max(alpha, (byte)145), lamp.R, lamp.G, lamp.B));
        _pitSpeedIndicator.BorderBrush = new SolidColorBrush(Color.FromArgb(flashing ? alpha : (byte)70, lamp.R, lamp.G, lamp.B));
        // The panel is dimmed to 0.58 unless the car is on pit road or the limiter is on.
        _pitSpeedIndicator.Opacity = onPit || limiter ? 1d : .58;
        _pitSpeedText.Text = status;
    }

    /// <summary>
    /// With no view model this reads as 0, so every toggle then acts as if nothing were selected.
    /// </summary>
    private int CurrentPitServiceFlags => _vm?.PitServiceFlags ?? 0;

    /// <summary>
    /// The message is chosen from the bit's state before the toggle; the delegate returns whether
    /// the command was posted, which Send reports.
    /// </summary>
    private void ToggleTire(int serviceBit, string name, Func<int, bool> toggle)
    {
        var current = CurrentPitServiceFlags;
        var wasSelected = (current & serviceBit) != 0;
        Send(toggle(current),
            wasSelected ? $"{name} tire clear sent" : $"{name} tire queue sent");
    }

    private void ToggleFastRepair()
    {
        var current = CurrentPitServiceFlags;
        // Bit 64 is fast repair here and bit 32 is tear-off in ToggleTearOff, matching
        // UpdatePitServiceState.
        var wasSelected = (current & 64) != 0;
        Send(_pit.ToggleFastRepair(current),
            wasSelected ? "Fast repair clear sent" : "Fast repair request sent");
    }

    private void ToggleTearOff()
    {
        var current = CurrentPitServiceFlags;
        var wasSelected = (current & 32) != 0;
        Send(_pit.ToggleTearOff(current),
            wasSelected ? "Tear-off clear sent" : "Tear-off request sent");
    }

    private void ApplyFuel()
    {
        // The gallon value is what gets sent, and the converted amount is only used in the
        // message; anything at or below 0.001 gal is reported as a clear.
        var displayAmount = FuelDisplayAmount();
        Send(_pit.SetFuelGallons(_fuelGallons), _fuelGallons <= .001
            ? "Fuel clear sent"
            : $"Fuel request sent: {displayAmount:0.0} {_vm?.FuelUnitLabel ?? "gal"}");
    }

    private void UpdatePitServiceState()
    {
        var flags = CurrentPitServiceFlags;
        var vm = _vm;
        SetTireState(_lfButton, (flags & 1) != 0, vm?.LfTireHealth ?? 0);
        SetTireState(_rfButton, (flags & 2) != 0, vm?.RfTireHealth ?? 0);
        SetTireState(_lrButton, (flags & 4) != 0, vm?.LrTireHealth ?? 0);
        SetTireState(_rrButton, (flags & 8) != 0, vm?.RrTireHealth ?? 0);
        SetSelected(_fastRepairButton, (flags & 64) != 0);
        SetSelected(_tearOffButton, (flags & 32) != 0);
        // The status text changes only when the flags differ from the last seen value, and not on
        // the first read after -1.
        if (_lastPitServiceFlags >= 0 && flags != _lastPitServiceFlags)
            _status.Text = "Synced with iRacing pit service";
        _lastPitServiceFlags = flags;
    }

    private static void SetTireState(Button button, bool selected, double health)
    {
        // Zero, negative, NaN or infinite health counts as no reading; the button then shows a
        // dash on the default background.
        var hasHealth = double.IsFinite(health) && health > 0;
        var background = hasHealth ? TireHealthColor(health) : Color.FromArgb(0xE1, 0x18, 0x1B, 0x1F);
        // Falls back to the current Content, then to "TIRE", when Tag is empty.
        var tireName = button.Tag?.ToString() ?? button.Content?.ToString() ?? "TIRE";
        button.Content = hasHealth ? $"{tireName}\n{health:0.0}%" : $"{tireName}\n—";
        button.Background = new SolidColorBrush(background);
        button.BorderBrush = selected
            ? new SolidColorBrush(Color.FromRgb(0xFF, 0x8B, 0x4A))
            : Border;
        button.BorderThickness = selected ? new Thickness(2) : new Thickness(1);
        // Black text goes on bright backgrounds. The green end (49,197,107) gives about 0.62 and
        // gets black; the red end (224,82,77) gives about 0.44 and keeps light text.
        button.Foreground = hasHealth && RelativeLuminance(background) >= .5
            ? Brushes.Black
            : Text;
    }

    // Red means badly worn, yellow is the middle range, and green is healthy.
    private static Color TireHealthColor(double health)
    {
        // Three bands with a linear blend across each. For example, 58.5 falls in the middle band
        // with t = (58.5 − 45) / 27 = 0.5, halfway between orange and yellow.
        var value = Math.Clamp(health, 0, 100);
        if (value <= 45)
            return Lerp(Color.FromRgb(0xE0, 0x52, 0x4D), Color.FromRgb(0xF5, 0x7D, 0x23), value / 45);
        if (value <= 72)
            return Lerp(Color.FromRgb(0xF5, 0x7D, 0x23), Color.FromRgb(0xE3, 0xBA, 0x35), (value - 45) / 27);
        return Lerp(Color.FromRgb(0xE3, 0xBA, 0x35), Color.FromRgb(0x31, 0xC5, 0x6B), (value - 72) / 28);
    }

    private static Color Lerp(Color a, Color b, double t)
    {
        // Blend reads t when it is called, so the clamp on the next line still applies even though
        // it comes after this declaration.
        byte Blend(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);
        t = Math.Clamp(t, 0, 1);
        return Color.FromRgb(Blend(a.R, b.R), Blend(a.G, b.G), Blend(a.B, b.B));
    }

    private static double RelativeLuminance(Color c)
        => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;

    private static void SetSelected(Button button, bool selected)
    {
        // Used for the fast-repair and tear-off buttons, which have no health reading, so
        // selection is shown by an orange fill instead of a thicker border.
        button.Background = selected
            ? new SolidColorBrush(Color.FromArgb(0xEB, 0xFF, 0x55, 0x00))
            : ButtonBg;
        button.Foreground = selected ? Brushes.Black : Text;
        button.BorderBrush = selected
            ? new SolidColorBrush(Color.FromRgb(0xFF, 0x8B, 0x4A))
            : Border;
    }

    /// <summary>
    /// The step is 1 litre in metric mode and 0.5 gallon otherwise.
    /// </summary>
    private double FuelStepDisplay() => _vm?.UsesMetricFuel == true ? 1 : .5;

    /// <summary>
    /// 3.785411784 is litres per US gallon.
    /// </summary>
    private double FuelDisplayAmount() => _vm?.UsesMetricFuel == true ? _fuelGallons * 3.785411784 : _fuelGallons;

    private void UpdateFuelDisplay() => _fuelValue.Text = $"{FuelDisplayAmount():0.0} {_vm?.FuelUnitLabel ?? "gal"}";

    private void ChangeFuel(double deltaDisplay)
    {
        // A +1 L step adds about 0.264 gal; the 50 gal cap shows as about 189.3 L in metric mode.
        var gallons = _vm?.UsesMetricFuel == true ? deltaDisplay / 3.785411784 : deltaDisplay;
        _fuelGallons = Math.Clamp(_fuelGallons + gallons, 0, 50);
        UpdateFuelDisplay();
    }

    /// <summary>
    /// Only reports whether the command was posted; the buttons stay as they are until the view
    /// model's flags change.
    /// </summary>
    private void Send(bool posted, string message) => _status.Text = posted
        ? $"{message} · waiting for iRacing"
        : "Pit command could not be posted to iRacing";

    private static TextBlock Label(string text, double size, double top = 0) => new()
    {
        Text = text,
        Foreground = Muted,
        FontFamily = new FontFamily("Bahnschrift SemiCondensed"),
        FontWeight = FontWeights.SemiBold,
        FontSize = size,
        Margin = new Thickness(1, top, 0, 0)
    };

    /// <summary>
    /// Focusable and IsTabStop are off so a click does not take keyboard focus; the click handler
    /// just calls the given action.
    /// </summary>
    private static Button ActionButton(string label, Action action)
    {
        var button = new Button
        {
            Content = label,
            Foreground = Text,
            Background = ButtonBg,
            BorderBrush = Border,
            BorderThickness = new Thickness(1),
            FontFamily = new FontFamily("Bahnschrift SemiCondensed"),
            FontWeight = FontWeights.Bold,
            FontSize = 9.5,
            Padding = new Thickness(7, 6, 7, 6),
            Margin = new Thickness(2),
            Cursor = System.Windows.Input.Cursors.Hand,
            Focusable = false,
            IsTabStop = false
        };
        button.Click += (_, _) => action();
        return button;
    }
}
