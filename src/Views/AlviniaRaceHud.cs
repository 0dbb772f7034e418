/*
 * Draws one of several racing telemetry HUD panels by hand in OnRender, with the layout chosen by
 * the module value passed to the constructor. When the DataContext changes, Attach subscribes to
 * the view model's property events and, for the list-based modules, to the matching collections.
 * Relevant changes go through QueueInvalidate, which folds a burst of events into one
 * render-priority repaint. OnRender draws a shared shell and title, then calls the module's Draw
 * method, which reads the view model and places text and shapes at fixed coordinates. All text
 * goes through Text, Right or Center, which shrink fonts to fit the space left and apply
 * TextScale. Only the Flags module runs a timer, which keeps its lamps flashing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using SelreFen.Models;
using SelreFen.Services;
using SelreFen.ViewModels;

namespace SelreFen.Views;

/// <summary>
/// Each instance renders a single module, which is stored in a readonly field at construction and
/// never switched afterwards. TextScale is the member that satisfies IOverlayTextScalable.
/// </summary>
internal sealed class AlviniaRaceHud : FrameworkElement, IOverlayTextScalable
{
    /// <summary>
    /// These static brushes are shared by every instance. The translucent ones are built from
    /// explicit ARGB values so that their alpha stays part of the definition.
    /// </summary>
    private static readonly Brush Orange = Solid("#FF5500");
    private static readonly Brush OrangeDim = new SolidColorBrush(Color.FromArgb(105, 255, 85, 0));
    private static readonly Brush White = Solid("#F5F6F6");
    private static readonly Brush Soft = Solid("#C8CBCE");
    private static readonly Brush Muted = Solid("#8B9197");
    private static readonly Brush Faint = Solid("#52575D");
    private static readonly Brush Green = Solid("#31C56B");
    private static readonly Brush RadioGreenDim = new SolidColorBrush(Color.FromArgb(78, 49, 197, 107));
    private static readonly Brush Yellow = Solid("#E3BA35");
    private static readonly Brush Red = Solid("#E0524D");
    private static readonly Brush Blue = Solid("#4FA3FF");
    private static readonly Brush HeaderSurface = new SolidColorBrush(Color.FromArgb(205, 15, 18, 21));
    private static readonly Brush Border = new SolidColorBrush(Color.FromArgb(105, 105, 111, 118));
    private static readonly Brush Divider = new SolidColorBrush(Color.FromArgb(115, 70, 76, 82));
    private static readonly Brush Row = new SolidColorBrush(Color.FromArgb(95, 25, 28, 31));

    /// <summary>
    /// The module drives four things: which collections Attach subscribes to, which property names
    /// trigger a repaint, the shell title, and which Draw method OnRender calls.
    /// </summary>
    private readonly AlviniaOverlayModule _module;
    private double _textScale = 1;
    /// <summary>
    /// These fields keep the currently subscribed sources so that Attach can unhook them on the
    /// next DataContext change. The three collection fields stay null for modules that do not draw
    /// those lists.
    /// </summary>
    private INotifyPropertyChanged? _vm;
    private INotifyCollectionChanged? _relative;
    private INotifyCollectionChanged? _standings;
    private INotifyCollectionChanged? _proximity;
    /// <summary>
    /// This timer is assigned only for the Flags module. No other module starts, stops or reads it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _flagAnimationTimer;
    /// <summary>
    /// This field is 0 when no repaint is pending and 1 when one is queued. It is an int so that
    /// Interlocked.Exchange can set and test it in one atomic step.
    /// </summary>
    private int _renderQueued;

    public double TextScale
    {
        get => _textScale;
        set
        {
            // Values are clamped to 0.85–2.0, so 2.5 becomes 2.0 and 0.5 becomes 0.85. A change
            // smaller than 0.001 is ignored, which avoids a pointless redraw.
            var clamped = Math.Clamp(value, .85, 2.0);
            if (Math.Abs(_textScale - clamped) < .001) return;
            _textScale = clamped;
            // The scale is read only by MakeText, so the new value shows up only after this
            // redraw.
            InvalidateVisual();
        }
    }

    public AlviniaRaceHud(AlviniaOverlayModule module)
    {
        _module = module;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        // Attach takes the old value but unhooks events through its own stored fields. This means
        // the element never has to inspect the previous context.
        DataContextChanged += (_, e) => Attach(e.OldValue, e.NewValue);

        if (_module == AlviniaOverlayModule.Flags)
        {
            // The 140 ms interval is less than half of the 320 ms flash phase used in DrawFlags.
            // Each on or off phase therefore gets at least two repaints, so the blink does not
            // skip a phase.
            _flagAnimationTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(140)
            };
            _flagAnimationTimer.Tick += (_, _) =>
            {
                // A tick repaints only while the current flag is one of the flashing kinds. Steady
                // flags cost nothing between data changes.
                if (DataContext is OverlayLiveViewModel vm && IsFlashingFlag(vm.Flag))
                    QueueInvalidate();
            };
            // The timer runs only while the element is loaded, so a removed overlay stops ticking.
            Loaded += (_, _) => _flagAnimationTimer.Start();
            Unloaded += (_, _) => _flagAnimationTimer.Stop();
        }
    }

    /// <summary>
    /// This parses a hex colour through the WPF ColorConverter. The static brushes use it, and so
    /// does the blue flag brush that DrawFlags builds on every render.
    /// </summary>
    private static SolidColorBrush Solid(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    private void Attach(object oldValue, object newValue)
    {
        // Unhooking before subscribing again stops an old view model from repainting this element.
        // It also avoids a double subscription when the same object is attached a second time.
        if (_vm != null) _vm.PropertyChanged -= Changed;
        if (_relative != null) _relative.CollectionChanged -= CollectionChanged;
        if (_standings != null) _standings.CollectionChanged -= CollectionChanged;
        if (_proximity != null) _proximity.CollectionChanged -= CollectionChanged;
        // Any INotifyPropertyChanged context gets its property events hooked. The collection
        // subscriptions below need the concrete OverlayLiveViewModel, though.
        _vm = newValue as INotifyPropertyChanged;
        _relative = null;
        _standings = null;
        _proximity = null;
        if (_vm != null) _vm.PropertyChanged += Changed;
        if (newValue is OverlayLiveViewModel vm)
        {
            // Relative, AroundMe and BlackBox read RelativeCars. BlackBox also subscribes to
            // Standings below, because its current page may show either list.
            if (_module is AlviniaOverlayModule.Relative or AlviniaOverlayModule.AroundMe or AlviniaOverlayModule.BlackBox)
            {
                _relative = vm.RelativeCars;
                _relative.CollectionChanged += CollectionChanged;
            }
            if (_module is AlviniaOverlayModule.Standings or AlviniaOverlayModule.BlackBox)
            {
                _standings = vm.Standings;
                _standings.CollectionChanged += CollectionChanged;
            }
            // Only the radar module follows the blip collection.
            if (_module == AlviniaOverlayModule.Proximity)
            {
                _proximity = vm.RadarBlips;
                _proximity.CollectionChanged += CollectionChanged;
            }
        }
        // The redraw is requested at once because a new context can change everything on screen.
        // DataContextChanged is raised on the element's own thread, so no dispatching is needed
        // here.
        InvalidateVisual();
    }

    private void Changed(object sender, PropertyChangedEventArgs e)
    {
        // Property changes the current module does not draw are dropped, so unrelated telemetry
        // updates do not repaint every panel.
        if (IsRelevantProperty(e.PropertyName)) QueueInvalidate();
    }

    /// <summary>
    /// Every collection change, whether add, remove, replace or reset, leads to a repaint. Row
    /// order and content are recomputed from the whole list on each render.
    /// </summary>
    private void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => QueueInvalidate();

    private bool IsRelevantProperty(string? propertyName)
    {
        // A null or empty property name means that all properties changed, under the
        // INotifyPropertyChanged convention, so it always repaints.
        if (string.IsNullOrWhiteSpace(propertyName)) return true;
        // Each branch lists the properties its Draw method reads. A property that a Draw method
        // starts reading must be added to that branch, or it will refresh only when some other
        // listed property changes. Standings lists only the radio car, because its rows arrive
        // through collection events. Modules that are not listed repaint on every change.
        return _module switch
        {
            AlviniaOverlayModule.Delta => propertyName is nameof(OverlayLiveViewModel.Delta)
                or nameof(OverlayLiveViewModel.Current)
                or nameof(OverlayLiveViewModel.Best),
            AlviniaOverlayModule.Inputs => propertyName is nameof(OverlayLiveViewModel.Throttle)
                or nameof(OverlayLiveViewModel.Brake)
                or nameof(OverlayLiveViewModel.Gear)
                or nameof(OverlayLiveViewModel.Speed),
            AlviniaOverlayModule.Rpm => propertyName is nameof(OverlayLiveViewModel.Rpm)
                or nameof(OverlayLiveViewModel.RpmValue)
                or nameof(OverlayLiveViewModel.FirstShiftRpm)
                or nameof(OverlayLiveViewModel.ShiftRpmValue)
                or nameof(OverlayLiveViewModel.LastShiftRpm),
            AlviniaOverlayModule.Speedometer => propertyName is nameof(OverlayLiveViewModel.Speed)
                or nameof(OverlayLiveViewModel.Gear)
                or nameof(OverlayLiveViewModel.Rpm)
                or nameof(OverlayLiveViewModel.RpmValue)
                or nameof(OverlayLiveViewModel.FirstShiftRpm)
                or nameof(OverlayLiveViewModel.ShiftRpmValue)
                or nameof(OverlayLiveViewModel.BlinkRpm)
                or nameof(OverlayLiveViewModel.Throttle)
                or nameof(OverlayLiveViewModel.Brake)
                or nameof(OverlayLiveViewModel.Clutch)
                or nameof(OverlayLiveViewModel.Steering)
                or nameof(OverlayLiveViewModel.DashFrameSequence),
            AlviniaOverlayModule.Steering => propertyName is nameof(OverlayLiveViewModel.SteeringText)
                or nameof(OverlayLiveViewModel.Steering)
                or nameof(OverlayLiveViewModel.SteeringRangeDegrees),
            AlviniaOverlayModule.Fuel => propertyName is nameof(OverlayLiveViewModel.Fuel)
                or nameof(OverlayLiveViewModel.FuelLaps),
            AlviniaOverlayModule.Session => propertyName is nameof(OverlayLiveViewModel.Track)
                or nameof(OverlayLiveViewModel.Lap)
                or nameof(OverlayLiveViewModel.Remaining)
                or nameof(OverlayLiveViewModel.Current)
                or nameof(OverlayLiveViewModel.Best)
                or nameof(OverlayLiveViewModel.Delta),
            AlviniaOverlayModule.Flags => propertyName == nameof(OverlayLiveViewModel.Flag),
            AlviniaOverlayModule.Conditions => propertyName is nameof(OverlayLiveViewModel.Air)
                or nameof(OverlayLiveViewModel.Humidity)
                or nameof(OverlayLiveViewModel.Temp)
                or nameof(OverlayLiveViewModel.Wind),
            AlviniaOverlayModule.Relative => propertyName == nameof(OverlayLiveViewModel.RelativeCars),
            AlviniaOverlayModule.AroundMe => propertyName is nameof(OverlayLiveViewModel.RelativeCars)
                or nameof(OverlayLiveViewModel.Position)
                or nameof(OverlayLiveViewModel.Delta),
            AlviniaOverlayModule.Standings => propertyName == nameof(OverlayLiveViewModel.RadioTransmitCarIdx),
            AlviniaOverlayModule.Proximity => propertyName is nameof(OverlayLiveViewModel.RadarLeftActive)
                or nameof(OverlayLiveViewModel.RadarLeftTwoCars)
                or nameof(OverlayLiveViewModel.RadarRightActive)
                or nameof(OverlayLiveViewModel.RadarRightTwoCars)
                or nameof(OverlayLiveViewModel.RadarDataAvailable)
                or nameof(OverlayLiveViewModel.RadarGeometryReady),
            AlviniaOverlayModule.AdvancedPanel => propertyName is nameof(OverlayLiveViewModel.Gear)
                or nameof(OverlayLiveViewModel.SpeedValue)
                or nameof(OverlayLiveViewModel.Speed)
                or nameof(OverlayLiveViewModel.FirstShiftRpm)
                or nameof(OverlayLiveViewModel.ShiftRpmValue)
                or nameof(OverlayLiveViewModel.RpmValue)
                or nameof(OverlayLiveViewModel.Rpm)
                or nameof(OverlayLiveViewModel.Position)
                or nameof(OverlayLiveViewModel.Delta)
                or nameof(OverlayLiveViewModel.Temp)
                or nameof(OverlayLiveViewModel.Incidents)
                or nameof(OverlayLiveViewModel.Remaining)
                or nameof(OverlayLiveViewModel.OnPitRoad)
                or nameof(OverlayLiveViewModel.PitLimiterActive)
                or nameof(OverlayLiveViewModel.PitSpeedLimitMph),
            AlviniaOverlayModule.RaceInfoPanel => propertyName is nameof(OverlayLiveViewModel.Lap)
                or nameof(OverlayLiveViewModel.Position)
                or nameof(OverlayLiveViewModel.Delta)
                or nameof(OverlayLiveViewModel.Best)
                or nameof(OverlayLiveViewModel.Fuel)
                or nameof(OverlayLiveViewModel.Incidents)
                or nameof(OverlayLiveViewModel.Remaining)
                or nameof(OverlayLiveViewModel.FuelLaps)
                or nameof(OverlayLiveViewModel.StrengthOfField)
                or nameof(OverlayLiveViewModel.Split)
                or nameof(OverlayLiveViewModel.SessionType)
                or nameof(OverlayLiveViewModel.Flag),
            AlviniaOverlayModule.InCarAdjustments => propertyName == nameof(OverlayLiveViewModel.InCarAdjustments),
            AlviniaOverlayModule.CarDamage => propertyName is nameof(OverlayLiveViewModel.DamageTelemetryConnected)
                or nameof(OverlayLiveViewModel.HasRepairTimerTelemetry)
                or nameof(OverlayLiveViewModel.HasFastRepairTelemetry)
                or nameof(OverlayLiveViewModel.PitRepairTimeRemaining)
                or nameof(OverlayLiveViewModel.HasTowTimeTelemetry)
                or nameof(OverlayLiveViewModel.HasEngineWarningTelemetry)
                or nameof(OverlayLiveViewModel.EngineWarningFlags)
                or nameof(OverlayLiveViewModel.HasRepairFlag)
                or nameof(OverlayLiveViewModel.FastRepairsAvailable)
                or nameof(OverlayLiveViewModel.FastRepairsUsed)
                or nameof(OverlayLiveViewModel.TowTimeRemaining)
                or nameof(OverlayLiveViewModel.PitOptionalRepairTimeRemaining),
            AlviniaOverlayModule.BlackBox => propertyName is nameof(OverlayLiveViewModel.BlackBoxPage)
                or nameof(OverlayLiveViewModel.Fuel)
                or nameof(OverlayLiveViewModel.Flag)
                or nameof(OverlayLiveViewModel.FuelLaps)
                or nameof(OverlayLiveViewModel.Position)
                or nameof(OverlayLiveViewModel.Car)
                or nameof(OverlayLiveViewModel.InCarAdjustments)
                or nameof(OverlayLiveViewModel.PitLimiterActive)
                or nameof(OverlayLiveViewModel.RaceControl)
                or nameof(OverlayLiveViewModel.OnPitRoad)
                or nameof(OverlayLiveViewModel.PitServiceFlags)
                or nameof(OverlayLiveViewModel.PitServiceFuelGallons)
                or nameof(OverlayLiveViewModel.PitServiceFuelValue)
                or nameof(OverlayLiveViewModel.PitServiceCountdown)
                or nameof(OverlayLiveViewModel.PitSpeedLimitValue)
                or nameof(OverlayLiveViewModel.SpeedUnitLabel),
            _ => true
        };
    }

    private void QueueInvalidate()
    {
        // Exchange returns the previous value. If it was already 1, a repaint is queued and this
        // call adds nothing. For example, fifty property events before the dispatcher runs produce
        // one BeginInvoke and one render.
        if (Interlocked.Exchange(ref _renderQueued, 1) != 0) return;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
        {
            // The flag is cleared before InvalidateVisual. A change that arrives while this render
            // is pending can then queue a fresh repaint instead of being lost.
            Interlocked.Exchange(ref _renderQueued, 0);
            InvalidateVisual();
        }));
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Below 48×34 the shell and any content would not fit, so nothing at all is drawn.
        if (ActualWidth < 48 || ActualHeight < 34) return;
        // Without an OverlayLiveViewModel the element stays blank, with no shell or title.
        if (DataContext is not OverlayLiveViewModel vm) return;
        // The Black Box title carries the current page in upper case, so the page "Fuel" gives
        // "BLACK BOX · FUEL".
        var title = _module == AlviniaOverlayModule.BlackBox
            ? $"BLACK BOX · {vm.BlackBoxPage.ToUpperInvariant()}"
            : ModuleName(_module);
        DrawShell(dc, title);
        // A module with no case here gets only the shell.
        switch (_module)
        {
            case AlviniaOverlayModule.Delta: DrawDelta(dc, vm); break;
            case AlviniaOverlayModule.Inputs: DrawInputs(dc, vm); break;
            case AlviniaOverlayModule.Rpm: DrawRpm(dc, vm); break;
            case AlviniaOverlayModule.Speedometer: DrawSpeedometer(dc, vm); break;
            case AlviniaOverlayModule.Steering: DrawSteering(dc, vm); break;
            case AlviniaOverlayModule.Fuel: DrawFuel(dc, vm); break;
            case AlviniaOverlayModule.Session: DrawSession(dc, vm); break;
            case AlviniaOverlayModule.Relative: DrawRelative(dc, vm); break;
            case AlviniaOverlayModule.Standings: DrawStandings(dc, vm); break;
            case AlviniaOverlayModule.Flags: DrawFlags(dc, vm); break;
            case AlviniaOverlayModule.Conditions: DrawConditions(dc, vm); break;
            case AlviniaOverlayModule.Proximity: DrawProximity(dc, vm); break;
            case AlviniaOverlayModule.AdvancedPanel: DrawAdvancedPanel(dc, vm); break;
            case AlviniaOverlayModule.RaceInfoPanel: DrawRaceInfoPanel(dc, vm); break;
            case AlviniaOverlayModule.AroundMe: DrawAroundMe(dc, vm); break;
            case AlviniaOverlayModule.BlackBox: DrawBlackBox(dc, vm); break;
            case AlviniaOverlayModule.InCarAdjustments: DrawInCarAdjustments(dc, vm); break;
            case AlviniaOverlayModule.CarDamage: DrawCarDamage(dc, vm); break;
        }
    }

    /// <summary>
    /// Any module without its own label shows "HUD".
    /// </summary>
    private static string ModuleName(AlviniaOverlayModule module) => module switch
    {
        AlviniaOverlayModule.Delta => "DELTA",
        AlviniaOverlayModule.Inputs => "INPUTS",
        AlviniaOverlayModule.Rpm => "RPM",
        AlviniaOverlayModule.Speedometer => "DASH",
        AlviniaOverlayModule.Steering => "STEERING",
        AlviniaOverlayModule.Fuel => "FUEL",
        AlviniaOverlayModule.Session => "SESSION",
        AlviniaOverlayModule.Relative => "RELATIVE",
        AlviniaOverlayModule.Standings => "STANDINGS",
        AlviniaOverlayModule.Flags => "FLAG STATUS",
        AlviniaOverlayModule.Conditions => "CONDITIONS",
        AlviniaOverlayModule.Proximity => "RADAR",
        AlviniaOverlayModule.AdvancedPanel => "ADVANCED",
        AlviniaOverlayModule.RaceInfoPanel => "RACE INFO",
        AlviniaOverlayModule.AroundMe => "AROUND ME",
        AlviniaOverlayModule.BlackBox => "BLACK BOX",
        AlviniaOverlayModule.InCarAdjustments => "IN-CAR ADJUSTMENTS",
        AlviniaOverlayModule.CarDamage => "CAR DAMAGE / REPAIRS",
        _ => "HUD"
    };

    private void DrawShell(DrawingContext dc, string title)
    {
        // Insetting by 0.75 keeps the 0.75-wide border stroke fully inside the element. The
        // Math.Max guards keep the width and height at least 1 on tiny sizes.
        var bounds = new Rect(.75, .75, Math.Max(1, ActualWidth - 1.5), Math.Max(1, ActualHeight - 1.5));
        // The gradient is centred a little above the middle. Its alpha drops from 216 at the
        // centre to 112 at the rim, so the panel fades toward its edges.
        var central = new RadialGradientBrush
        {
            Center = new Point(.5, .4),
            GradientOrigin = new Point(.5, .4),
            RadiusX = .78,
            RadiusY = .95
        };
        central.GradientStops.Add(new GradientStop(Color.FromArgb(216, 10, 12, 14), 0));
        central.GradientStops.Add(new GradientStop(Color.FromArgb(194, 10, 12, 14), .66));
        central.GradientStops.Add(new GradientStop(Color.FromArgb(112, 10, 12, 14), 1));
        dc.DrawRoundedRectangle(central, new Pen(Border, .75), bounds, 10, 10);
        // The header band is capped at 30 px, but on a short panel it shrinks to the element
        // height minus 3.
        dc.DrawRoundedRectangle(HeaderSurface, null, new Rect(1.5, 1.5, Math.Max(1, ActualWidth - 3), Math.Min(30, ActualHeight - 3)), 9, 9);
        // The accent bar is at most 17 px high. Math.Max(0, …) stops a negative height on very
        // short panels, because a Rect cannot have one.
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(215, 255, 85, 0)), null, new Rect(0, 7, 2.5, Math.Min(17, Math.Max(0, ActualHeight - 14))));
        // The brand text has no width cap but is still fitted to the space left by Text. The title
        // starts at x 57 and is trimmed to the width minus 73.
        Text(dc, "ALVINIA", 9.7, Orange, 11, 8, FontWeights.Bold, double.PositiveInfinity);
        Text(dc, "• " + title, 9.7, White, 57, 8, FontWeights.SemiBold, Math.Max(10, ActualWidth - 73));
        if (ActualWidth > 90) dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(160, 255, 85, 0)), null, new Point(ActualWidth - 11, 15), 2.1, 2.1);
        // The resize grip appears only while the owning overlay window is in edit mode with the
        // mouse over it, and only on panels larger than 74×58.
        if (Window.GetWindow(this) is OverlayWindowBase { EditMode: true } window && window.IsMouseOver && ActualWidth > 74 && ActualHeight > 58)
        {
            var pen = new Pen(new SolidColorBrush(Color.FromArgb(220, 255, 85, 0)), 1.5);
            dc.DrawLine(pen, new Point(ActualWidth - 19, ActualHeight - 7), new Point(ActualWidth - 7, ActualHeight - 19));
            dc.DrawLine(pen, new Point(ActualWidth - 13, ActualHeight - 7), new Point(ActualWidth - 7, ActualHeight - 13));
        }
    }

    private void DrawDelta(DrawingContext dc, OverlayLiveViewModel vm)
    {
        const double top = 38;
        // A blank delta shows as a dash, and the dash keeps the white brush below.
        var delta = Safe(vm.Delta, "—");
        // Colour comes from the leading sign alone. "-0.21" is green, "+0.35" is red, and anything
        // else is white.
        var deltaBrush = delta.StartsWith("-") ? Green : delta.StartsWith("+") ? Red : White;
        // The font size is 30% of the height, clamped to 24–42. A height of 120 gives 36.
        Text(dc, delta, Math.Clamp(ActualHeight * .30, 24, 42), deltaBrush, 14, top, FontWeights.Bold, ActualWidth - 28);
        // The LAST and BEST block is anchored 43 px above the bottom edge, with its divider 7 px
        // above the labels.
        var divider = ActualHeight - 43;
        Line(dc, 12, divider - 7, ActualWidth - 12, divider - 7);
        Text(dc, "LAST", 8.5, Muted, 14, divider, FontWeights.SemiBold);
        Text(dc, Safe(vm.Current, "—"), 14, White, 14, divider + 12, FontWeights.SemiBold);
        Right(dc, "BEST", 8.5, Muted, ActualWidth - 14, divider, FontWeights.SemiBold);
        Right(dc, Safe(vm.Best, "—"), 14, White, ActualWidth - 14, divider + 12, FontWeights.SemiBold);
    }

    private void DrawInputs(DrawingContext dc, OverlayLiveViewModel vm)
    {
        var leftEdge = 14;
        var rightEdge = ActualWidth - 14;
        // The bar leaves 82 px on the right for the percentage text and never gets narrower than
        // 28 px.
        var barWidth = Math.Max(28, ActualWidth - 82);
        Text(dc, "THROTTLE", 8.8, Muted, leftEdge, 43, FontWeights.SemiBold);
        Bar(dc, leftEdge, 58, barWidth, 7, vm.Throttle, Orange);
        // The "0" format rounds to a whole percent, so 72.6 shows as "73%". Bar clamps the fill on
        // its own.
        Right(dc, $"{vm.Throttle:0}%", 13, White, rightEdge, 51, FontWeights.Bold);

        Text(dc, "BRAKE", 8.8, Muted, leftEdge, 80, FontWeights.SemiBold);
        Bar(dc, leftEdge, 95, barWidth, 7, vm.Brake, Red);
        Right(dc, $"{vm.Brake:0}%", 13, White, rightEdge, 88, FontWeights.Bold);

        // The footer normally starts at y 122. On a short panel it moves up so that 52 px remain
        // for the gear and speed figures.
        var footerTop = Math.Min(122, ActualHeight - 52);
        Line(dc, 12, footerTop, ActualWidth - 12, footerTop);
        Text(dc, Safe(vm.Gear, "N"), 31, White, 17, footerTop + 8, FontWeights.Bold);
        Text(dc, "GEAR", 8.0, Muted, 18, footerTop + 41, FontWeights.SemiBold);
        Right(dc, Safe(vm.Speed, "0"), 31, White, ActualWidth - 17, footerTop + 8, FontWeights.Bold);
        Right(dc, vm.SpeedUnitLabel, 8.0, Muted, ActualWidth - 18, footerTop + 41, FontWeights.SemiBold);
    }

    private void DrawRpm(DrawingContext dc, OverlayLiveViewModel vm)
    {
        const double top = 44;
        Text(dc, Safe(vm.Rpm, "0"), 27, White, 15, top, FontWeights.Bold);
        Text(dc, "RPM", 8.5, Muted, 16, top + 31, FontWeights.SemiBold);
        // The shift point is printed as a whole number next to the current RPM.
        Right(dc, vm.ShiftRpmValue.ToString("0"), 23, White, ActualWidth - 15, top + 3, FontWeights.SemiBold);
        Right(dc, "SHIFT", 8.5, Muted, ActualWidth - 16, top + 31, FontWeights.SemiBold);

        const double x = 105;
        var trackRight = ActualWidth - 96;
        // If the panel is too narrow for any lights, only the readouts are drawn.
        if (trackRight <= x) return;
        const int segments = 12;
        // Twelve shift lights share the space between x = 105 and ActualWidth − 96. Example: width
        // 400 ends the track at 304, leaving 199 after x, so each light gets about 16.6 px.
        var segmentTrackWidth = (trackRight - x) / segments;
        // With no shift telemetry the lights span 4800–7200. The upper bound also falls back to
        // 7200 when the last shift point is not above the first.
        var shiftMin = vm.FirstShiftRpm > 0 ? vm.FirstShiftRpm : 4800;
        var shiftMax = vm.LastShiftRpm > shiftMin ? vm.LastShiftRpm : 7200;
        for (var i = 0; i < segments; i++)
        {
            // The thresholds step evenly from shiftMin to shiftMax. With 4800 and 7200 the step is
            // 2400/11 ≈ 218.2, so light 0 lights at 4800, light 1 at about 5018, and light 11 at
            // 7200.
            var threshold = shiftMin + ((shiftMax - shiftMin) * i / Math.Max(1, segments - 1));
            var active = vm.RpmValue >= threshold;
            // The lights form four colour bands: lights 0–4, lights 5–8, lights 9–10, and light 11
            // on its own.
            var baseColor = i switch { < 5 => Color.FromRgb(49, 197, 97), < 9 => Color.FromRgb(223, 187, 56), < 11 => Color.FromRgb(245, 125, 35), _ => Color.FromRgb(226, 72, 63) };
            // An unlit light keeps its band colour at alpha 68, so the whole strip stays visible.
            var fill = new SolidColorBrush(active ? baseColor : Color.FromArgb(68, baseColor.R, baseColor.G, baseColor.B));
            var centerX = x + (segmentTrackWidth * i) + (segmentTrackWidth / 2);
            // The radius is capped at 5.3 px and at 30% of a slot, so neighbouring lights never
            // overlap on narrow panels.
            dc.DrawEllipse(fill, null, new Point(centerX, top + 17), Math.Min(5.3, segmentTrackWidth * .3), Math.Min(5.3, segmentTrackWidth * .3));
        }
    }

    private void DrawSpeedometer(DrawingContext dc, OverlayLiveViewModel vm)
    {
        var centerX = ActualWidth / 2;
        const double top = 39;
        // Only "N" and "R" count as non-forward, in any case. A blank gear string also counts as
        // forward here.
        var isForward = !string.Equals(vm.Gear, "N", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(vm.Gear, "R", StringComparison.OrdinalIgnoreCase);
        var redline = vm.BlinkRpm;
        var shiftRpm = vm.ShiftRpmValue;
        var firstShiftRpm = vm.FirstShiftRpm;
        // The gear colour is picked by priority: red at or above BlinkRpm, then red at or above
        // the shift RPM, then yellow at or above the first shift RPM, then green for a forward
        // gear, otherwise orange. Each RPM test is skipped when its threshold is 0 or below.
        var gearBrush = vm.RpmValue >= redline && redline > 0 ? Red
            : vm.RpmValue >= shiftRpm && shiftRpm > 0 ? Red
            : vm.RpmValue >= firstShiftRpm && firstShiftRpm > 0 ? Yellow
            : isForward ? Green
            : Orange;
        Text(dc, Safe(vm.Gear, "N"), 39, gearBrush, 16, top, FontWeights.Bold);
        Text(dc, "GEAR", 7.8, Muted, 18, top + 43, FontWeights.SemiBold);
        Right(dc, Safe(vm.Speed, "0"), 39, White, ActualWidth - 16, top, FontWeights.Bold);
        Right(dc, vm.SpeedUnitLabel, 7.8, Muted, ActualWidth - 18, top + 43, FontWeights.SemiBold);

        // The RPM bar covers the middle half of the width but keeps at least 62 px clear on each
        // side for the gear and speed figures.
        var barLeft = Math.Max(62, ActualWidth * .25);
        var barRight = Math.Min(ActualWidth - 62, ActualWidth * .75);
        const double barY = 92;
        dc.DrawRoundedRectangle(Faint, null, new Rect(barLeft, barY, Math.Max(20, barRight - barLeft), 4), 2, 2);
        // The bar's full scale is 18% above the shift point, with a floor of 8500. A shift point
        // of 8000 gives 9440, and at 4720 RPM the bar is half full.
        var displayMax = shiftRpm > 0 ? Math.Max(8500, shiftRpm * 1.18) : 8500;
        var ratio = Math.Clamp(vm.RpmValue / displayMax, 0, 1);
        // This uses the same thresholds as the gear colour minus the BlinkRpm step. Below the
        // first shift point the bar is orange.
        var rpmBrush = vm.RpmValue >= shiftRpm && shiftRpm > 0 ? Red : vm.RpmValue >= firstShiftRpm && firstShiftRpm > 0 ? Yellow : Orange;
        dc.DrawRoundedRectangle(rpmBrush, null, new Rect(barLeft, barY, Math.Max(0, (barRight - barLeft) * ratio), 4), 2, 2);
        // The RPM caption sits 16 px above the bar, centred on the panel.
        Center(dc, $"{Safe(vm.Rpm, "0")} RPM", 9.2, Soft, centerX, barY - 16, FontWeights.SemiBold);

        // Compact telemetry trace area. It labels the channels being used:
        // throttle, brake, clutch, steering angle.
        const double telemetryTop = 111;
        // The telemetry area is forced to at least 54 px tall and 80 px wide, even when the panel
        // is smaller.
        var telemetryBottom = Math.Max(telemetryTop + 54, ActualHeight - 10);
        const double telemetryLeft = 40;
        var telemetryRight = Math.Max(telemetryLeft + 80, ActualWidth - 10);
        // Four lanes share the area, each at least 13 px tall. A panel 200 px high gives a bottom
        // at 190, so each lane is (190 − 111) / 4 ≈ 19.75 px.
        var telemetryLaneHeight = Math.Max(13, (telemetryBottom - telemetryTop) / 4);
        // The history supplies the four sample lists drawn below: throttle, brake, clutch and
        // steering.
        var history = vm.GetDashHistory();
        var steeringBrush = new SolidColorBrush(Color.FromRgb(0x4C, 0xB4, 0xDC));
        const double labelX = 13;
        Text(dc, "T", 7.0, Orange, labelX, telemetryTop + 2, FontWeights.Bold);
        Text(dc, "B", 7.0, Red, labelX, telemetryTop + telemetryLaneHeight + 2, FontWeights.Bold);
        Text(dc, "C", 7.0, Yellow, labelX, telemetryTop + telemetryLaneHeight * 2 + 2, FontWeights.Bold);
        Text(dc, "S", 7.0, steeringBrush, labelX, telemetryTop + telemetryLaneHeight * 3 + 2, FontWeights.Bold);
        // Each lane gets a dark rounded backing and a faint centre line. For the steering trace
        // that line marks zero.
        for (var lane = 0; lane < 4; lane++)
        {
            var laneTop = telemetryTop + lane * telemetryLaneHeight;
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(92, 15, 18, 21)), null,
                new Rect(telemetryLeft, laneTop, telemetryRight - telemetryLeft, Math.Max(10, telemetryLaneHeight - 2)), 3, 3);
            dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(80, 82, 87, 93)), .7),
                new Point(telemetryLeft, laneTop + (telemetryLaneHeight - 2) / 2), new Point(telemetryRight, laneTop + (telemetryLaneHeight - 2) / 2));
        }
        // The pedal traces use a fixed 0–100 scale. Steering goes through its own auto-scaling
        // method.
        DrawTrace(dc, history.Throttle, telemetryLeft, telemetryRight, telemetryTop, telemetryLaneHeight, Orange, signed: false);
        DrawTrace(dc, history.Brake, telemetryLeft, telemetryRight, telemetryTop + telemetryLaneHeight, telemetryLaneHeight, Red, signed: false);
        DrawTrace(dc, history.Clutch, telemetryLeft, telemetryRight, telemetryTop + telemetryLaneHeight * 2, telemetryLaneHeight, Yellow, signed: false);
        DrawSteeringTrace(dc, history.Steering, telemetryLeft, telemetryRight, telemetryTop + telemetryLaneHeight * 3, telemetryLaneHeight, steeringBrush);
    }

    private static void DrawSteeringTrace(DrawingContext dc, IReadOnlyList<double> samples, double left, double right, double top, double laneHeight, Brush brush)
    {
        // At least two samples are needed to draw a line segment.
        if (samples.Count < 2 || right <= left) return;
        // The largest absolute steering value sets the scale, so small corrections are not drawn
        // as a flat line.
        var observedMax = samples.DefaultIfEmpty(0).Select(Math.Abs).Max();
        // The scale is 18% above the observed peak, clamped to 12–120. A peak of 50 gives 59, so a
        // sample of +29.5 maps to three quarters of the lane height, above the centre line.
        var scaleMax = Math.Clamp(Math.Max(12, observedMax * 1.18), 12, 120);
        var usableHeight = Math.Max(8, laneHeight - 4);
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        for (var i = 0; i < samples.Count; i++)
        {
            // The samples spread evenly across the width whatever their count, with the first at
            // the left edge and the last at the right.
            var x = left + ((right - left) * i / Math.Max(1, samples.Count - 1));
            // Values are mapped from −scale…+scale to 0…1, with 0 at the bottom of the lane and 1
            // at the top.
            var normalized = (Math.Clamp(samples[i] / scaleMax, -1, 1) + 1) / 2;
            var y = top + 1 + (usableHeight * (1 - normalized));
            var point = new Point(x, y);
            // The figure is open and unfilled, so only the polyline stroke is drawn.
            if (i == 0) context.BeginFigure(point, false, false);
            else context.LineTo(point, isStroked: true, isSmoothJoin: false);
        }
        // Freezing the geometry after it is built makes it read-only, and WPF can then render it
        // without tracking changes.
        geometry.Freeze();
        dc.DrawGeometry(null, new Pen(brush, 1.55), geometry);
    }

    private static void DrawTrace(DrawingContext dc, IReadOnlyList<double> samples, double left, double right, double top, double laneHeight, Brush brush, bool signed)
    {
        if (samples.Count < 2 || right <= left) return;
        // Four pixels of the lane are kept as margin, with at least 8 px left to draw in.
        var usableHeight = Math.Max(8, laneHeight - 4);
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        for (var i = 0; i < samples.Count; i++)
        {
            var x = left + ((right - left) * i / Math.Max(1, samples.Count - 1));
            // Unsigned samples map 0–100 to 0–1. Signed samples map −100…100 the same way. For
            // example, a throttle of 40 in a 20 px lane leaves 16 px of height and gives y = top +
            // 1 + 9.6.
            var normalized = signed
                ? (Math.Clamp(samples[i], -100, 100) + 100) / 200
                : Math.Clamp(samples[i], 0, 100) / 100;
            var y = top + 1 + (usableHeight * (1 - normalized));
            var point = new Point(x, y);
            if (i == 0) context.BeginFigure(point, false, false);
            else context.LineTo(point, isStroked: true, isSmoothJoin: false);
        }
        geometry.Freeze();
        dc.DrawGeometry(null, new Pen(brush, 1.35), geometry);
    }

    private void DrawSteering(DrawingContext dc, OverlayLiveViewModel vm)
    {
        const double top = 43;
        Text(dc, Safe(vm.SteeringText, "0°"), 28, White, 15, top, FontWeights.Bold);
        // The RANGE caption shows the raw steering range, while the scale labels below use the
        // clamped value.
        Right(dc, $"±{vm.SteeringRangeDegrees:0}° RANGE", 8.0, Muted, ActualWidth - 15, top + 9, FontWeights.SemiBold);
        Text(dc, "ANGLE", 8.5, Muted, 16, top + 32, FontWeights.SemiBold);

        // The scale starts at 34% of the width, or at 92 if that is further right, so the angle
        // readout stays clear.
        var left = Math.Max(92, ActualWidth * .34);
        var right = ActualWidth - 18;
        var y = 61;
        dc.DrawLine(new Pen(Faint, 2), new Point(left, y), new Point(right, y));
        // This loop draws nine ticks, at both ends and at every eighth between them.
        for (var i = 0; i <= 8; i++)
        {
            var tickX = left + ((right - left) * i / 8);
            dc.DrawLine(new Pen(Divider, 1), new Point(tickX, y - 7), new Point(tickX, y + 7));
        }
        // The range is kept at 30° or more, which limits how far small or zero ranges can push the
        // handle.
        var range = Math.Max(30, vm.SteeringRangeDegrees);
        var ratio = Math.Clamp(vm.Steering / range, -1, 1);
        // The handle moves from the scale's centre by the ratio times half its width. Steering of
        // 90 with a range of 450 gives 0.2, so the handle sits 20% of the half-width to the right.
        var handleX = ((left + right) / 2) + (ratio * ((right - left) / 2));
        dc.DrawRectangle(Orange, null, new Rect(handleX - 2, y - 13, 4, 26));
        // The end labels show the clamped range, with the left one negated.
        var label = $"{range:0}°";
        Text(dc, "-" + label, 7.8, Muted, left, y + 13, FontWeights.Normal);
        Right(dc, label, 7.8, Muted, right, y + 13, FontWeights.Normal);
    }

    private void DrawFuel(DrawingContext dc, OverlayLiveViewModel vm)
    {
        Text(dc, Safe(vm.Fuel, "—"), 28, White, 15, 44, FontWeights.Bold, ActualWidth - 30);
        Text(dc, "REMAINING", 8.5, Muted, 16, 77, FontWeights.SemiBold);

        Line(dc, 14, 96, ActualWidth - 14, 96);
        // A blank lap estimate shows as "LEARNING" instead of a dash.
        Text(dc, Safe(vm.FuelLaps, "LEARNING"), 17, White, 15, 106, FontWeights.SemiBold, ActualWidth - 30);
        Text(dc, "EST. LAPS", 8.5, Muted, 16, 129, FontWeights.SemiBold);
    }

    private void DrawConditions(DrawingContext dc, OverlayLiveViewModel vm)
    {
        const double leftX = 15;
        // The right column starts just past the centre line drawn at the end of this method.
        var rightX = ActualWidth / 2 + 3;
        const double line1 = 44;
        const double line2 = 93;
        Metric(dc, leftX, line1, "TRACK", Safe(vm.Temp, "—"));
        Metric(dc, rightX, line1, "AIR", Safe(vm.Air, "—"));
        Metric(dc, leftX, line2, "WIND", Safe(vm.Wind, "—"));
        Metric(dc, rightX, line2, "HUMIDITY", Safe(vm.Humidity, "—"));
        Line(dc, ActualWidth / 2, 40, ActualWidth / 2, ActualHeight - 12);
    }

    private void DrawSession(DrawingContext dc, OverlayLiveViewModel vm)
    {
        var timingRight = ActualWidth - 14;
        Text(dc, "TIMING", 8.5, Orange, 14, 40, FontWeights.Bold);
        Right(dc, Safe(vm.Remaining, "—"), 11.5, White, timingRight, 38, FontWeights.Bold);
        Line(dc, 12, 58, ActualWidth - 12, 58);
        var firstColumn = 14;
        var rightLimit = ActualWidth - 14;
        // The three mini stats split the space between the 14 px margins into equal thirds.
        var width = (rightLimit - firstColumn) / 3;
        MiniStat(dc, firstColumn, 69, "CURRENT", Safe(vm.Current, "—"));
        MiniStat(dc, firstColumn + width, 69, "BEST", Safe(vm.Best, "—"));
        MiniStat(dc, firstColumn + width * 2, 69, "DELTA", Safe(vm.Delta, "—"));
        // The footer is trimmed to the panel width, and a blank track name falls back to the
        // literal shown.
        Text(dc, "Lap " + Safe(vm.Lap, "—") + "  ·  " + Safe(vm.Track, "iRacing"), 8, Muted, 14, 121, FontWeights.SemiBold, ActualWidth - 28);
    }

    private static bool IsFlashingFlag(string? flag)
    {
        // Trimming and upper-casing let " yellow " match the same way as "YELLOW".
        var normalized = (flag ?? string.Empty).Trim().ToUpperInvariant();
        return normalized is "YELLOW" or "RED" or "BLUE" or "BLACK FLAG" or "MEATBALL" or "DISQUALIFIED";
    }

    private void DrawFlags(DrawingContext dc, OverlayLiveViewModel vm)
    {
        // A blank flag is treated as GREEN. Any unknown name gets the Soft colour and the "TRACK
        // STATUS" message.
        var flag = Safe(vm.Flag, "GREEN").Trim().ToUpperInvariant();
        var colour = flag switch
        {
            "YELLOW" => Yellow,
            "RED" => Red,
            "BLUE" => Solid("#4DA3FF"),
            "GREEN" => Green,
            "WHITE" => White,
            "CHECKERED" => White,
            "BLACK FLAG" => Orange,
            "MEATBALL" => Red,
            "DISQUALIFIED" => Red,
            _ => Soft
        };
        var message = flag switch
        {
            "YELLOW" => "CAUTION",
            "RED" => "STOP",
            "BLUE" => "FASTER CAR",
            "WHITE" => "FINAL LAP",
            "CHECKERED" => "RACE COMPLETE",
            "BLACK FLAG" => "SERVE PENALTY",
            "MEATBALL" => "REPAIRS REQUIRED",
            "DISQUALIFIED" => "DISQUALIFIED",
            "GREEN" => "RACING",
            _ => "TRACK STATUS"
        };

        // TickCount64 / 320 switches parity every 320 ms. During the odd phases a flashing flag
        // drops to 16% opacity. At tick 1000, 1000 / 320 = 3 is odd, so the lamps are dim.
        var flash = IsFlashingFlag(flag) && Environment.TickCount64 / 320 % 2 == 1 ? .16 : 1;
        // The cast holds because every brush in the colour switch is a SolidColorBrush.
        var activeColour = ((SolidColorBrush)colour).Color;
        var activeDot = new SolidColorBrush(Color.FromArgb((byte)(255 * flash), activeColour.R, activeColour.G, activeColour.B));
        var inertDot = new SolidColorBrush(Color.FromArgb(48, activeColour.R, activeColour.G, activeColour.B));

        // The lamp housing is 82 px wide and fills the height below the header, with a minimum of
        // 42 px.
        var light = new Rect(12, 39, 82, Math.Max(42, ActualHeight - 49));
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(225, 4, 5, 6)), new Pen(new SolidColorBrush(Color.FromArgb(125, 95, 101, 108)), .8), light, 8, 8);
        var centerY = light.Top + light.Height / 2;
        // All three lamps show the same colour, at fixed offsets inside the housing.
        foreach (var x in new[] { light.Left + 19, light.Left + 41, light.Left + 63 })
        {
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(240, 18, 20, 22)), new Pen(new SolidColorBrush(Color.FromArgb(175, 100, 106, 112)), .7), new Point(x, centerY), 8.6, 8.6);
            // Each lamp is built in layers: a dark socket, a halo whose alpha scales with the
            // flash, the lit core, and a small white highlight offset up and to the left.
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(82 * flash), activeColour.R, activeColour.G, activeColour.B)), null, new Point(x, centerY), 7.2, 7.2);
            dc.DrawEllipse(activeDot, null, new Point(x, centerY), 5.5, 5.5);
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)), null, new Point(x - 1.8, centerY - 2), 1.25, 1.25);
        }

        // The flag name is sized at 19% of the height, clamped to 15–21, and trimmed to the space
        // right of the housing.
        Text(dc, flag, Math.Clamp(ActualHeight * .19, 15, 21), White, 104, 43, FontWeights.Bold, ActualWidth - 116);
        Text(dc, message, 9.5, colour, 105, 68, FontWeights.SemiBold, ActualWidth - 117);
        var statusTop = ActualHeight - 13;
        // The three status dots always use the dim 48-alpha colour and do not flash.
        for (var i = 0; i < 3; i++) dc.DrawEllipse(inertDot, null, new Point(105 + i * 10, statusTop), 2.1, 2.1);
    }

    private void DrawStandings(DrawingContext dc, OverlayLiveViewModel vm)
    {
        const double topInset = 38;
        const double bottomInset = 11;
        var bottomLimit = ActualHeight - bottomInset;
        // The rows get the height between the header and the bottom margin, with at least 35 px.
        var available = Math.Max(35, bottomLimit - topInset);
        // The height is split into six, clamped to 24–34 px. A panel 250 px high gives 201 / 6 =
        // 33.5 px rows, so six rows fit.
        var rowHeight = Math.Clamp(available / 6, 24, 34);
        var maximumRows = Math.Max(1, Math.Min(8, (int)(available / rowHeight)));

        // Rows are ordered by Position, whatever order the collection holds.
        var ordered = vm.Standings.OrderBy(c => c.Position).ToList();
        var displayed = ordered.Take(maximumRows).ToList();
        var player = ordered.FirstOrDefault(c => c.IsPlayer);
        // If the player is not in the top rows, the last slot goes to the player. With six rows
        // and the player in P14, the list shows P1–P5 and then P14.
        if (player != null && displayed.All(c => !c.IsPlayer))
        {
            displayed = ordered.Take(Math.Max(0, maximumRows - 1)).ToList();
            displayed.Add(player);
        }

        for (var row = 0; row < maximumRows; row++)
        {
            var y = topInset + (row * rowHeight);
            // Odd rows get the striped backing whether or not a car fills them.
            if (row % 2 == 1) dc.DrawRectangle(Row, null, new Rect(5, y, ActualWidth - 10, rowHeight - 1));
            if (row < displayed.Count)
            {
                var car = displayed[row];
                // The radio highlight is drawn before the player overlay, so the player's orange
                // tint sits on top when both apply. A CarIdx below 0 never matches.
                var isRadioCar = car.CarIdx >= 0 && car.CarIdx == vm.RadioTransmitCarIdx;
                if (isRadioCar) dc.DrawRectangle(RadioGreenDim, new Pen(Green, 1.15), new Rect(5.5, y + .5, ActualWidth - 11, rowHeight - 2));
                if (car.IsPlayer)
                {
                    dc.DrawRectangle(OrangeDim, null, new Rect(5, y, ActualWidth - 10, rowHeight - 1));
                    dc.DrawRectangle(Orange, null, new Rect(5, y, 3, rowHeight - 1));
                }
                Text(dc, car.Position.ToString(), 11.5, car.IsPlayer ? Orange : Soft, 14, y + 7, FontWeights.Bold);
                // The car number prefix is left out when the number is blank.
                var number = string.IsNullOrWhiteSpace(car.CarNumber) ? "" : $"#{car.CarNumber} ";
                Text(dc, number + ShortName(car.DriverName), 11.2, White, 39, y + 7, car.IsPlayer ? FontWeights.Bold : FontWeights.SemiBold, ActualWidth - 142);
                if (isRadioCar)
                {
                    var microphoneCenterX = ActualWidth - 91;
                    var microphoneCenterY = y + rowHeight * 0.5;
                    dc.DrawEllipse(Green, new Pen(White, 0.7), new Point(microphoneCenterX, microphoneCenterY), 3.8, 3.8);
                    // The MIC label is capped at 23 px so it does not run into the lap time.
                    Text(dc, "MIC", 6.8, Green, microphoneCenterX + 7, y + 9, FontWeights.Bold, 23);
                }
                // The last lap is preferred, and the best lap is used when no last lap is
                // recorded.
                var lastTime = car.LastLapTime > 0 ? car.LastLapTime : car.BestLapTime;
                // A lapped car shows its deficit, such as "-2L", instead of a time. With no valid
                // time the placeholder "--.---" appears.
                var time = car.LapsBehindLeader > 0 ? $"-{car.LapsBehindLeader}L" : lastTime > 0 ? FormatLapSeconds(lastTime) : "--.---";
                // The time colour follows this priority: yellow for lapped cars, orange for the
                // player, green for P1, and Soft for everyone else.
                var timeBrush = car.LapsBehindLeader > 0 ? Yellow : car.IsPlayer ? Orange : car.Position == 1 ? Green : Soft;
                Right(dc, time, 9.5, timeBrush, ActualWidth - 12, y + 8, FontWeights.Bold);
            }
            else
            {
                // Unfilled rows still show a faint row number, so the table keeps its fixed
                // height.
                Text(dc, (row + 1).ToString(), 10.5, Faint, 14, y + 8, FontWeights.Normal);
                Text(dc, "—", 10.5, Faint, 39, y + 8, FontWeights.Normal);
            }
        }
    }

    private void DrawRelative(DrawingContext dc, OverlayLiveViewModel vm)
    {
        // The player may be absent. The YOU row then draws as an empty "CLEAR" row with the player
        // highlight.
        var player = vm.RelativeCars.FirstOrDefault(c => c.IsPlayer);
        // A positive gap means the car is ahead. The three smallest positive gaps are kept, then
        // put in descending order so the farthest car is at the top and the nearest sits just
        // above YOU.
        var ahead = vm.RelativeCars
            .Where(c => !c.IsPlayer && c.GapSeconds > 0)
            .OrderBy(c => c.GapSeconds)
            .Take(3)
            .OrderByDescending(c => c.GapSeconds)
            .ToList();
        // Negative gaps are behind. Sorting them descending puts the one closest to zero first, so
        // -0.5 is listed before -3.2.
        var behind = vm.RelativeCars
            .Where(c => !c.IsPlayer && c.GapSeconds < 0)
            .OrderByDescending(c => c.GapSeconds)
            .Take(3)
            .ToList();

        // The ahead side is padded at the front, which keeps the player row at index 3 in every
        // case. With one car ahead the rows run empty, empty, car, YOU.
        var rows = new List<(RelativeCarSnapshot? Car, string Side, bool IsPlayer)>();
        foreach (var car in ahead) rows.Add((car, "AHEAD", false));
        while (rows.Count < 3) rows.Insert(0, (null, "AHEAD", false));
        rows.Add((player, "YOU", true));
        foreach (var car in behind) rows.Add((car, "BEHIND", false));
        while (rows.Count < 7) rows.Add((null, "BEHIND", false));

        const double top = 35;
        // Seven rows share the height below the header, each clamped to 23–31 px.
        var rowHeight = Math.Clamp((ActualHeight - top - 6) / 7, 23, 31);
        for (var i = 0; i < 7; i++)
        {
            var y = top + (i * rowHeight);
            var row = rows[i];
            // The player row gets the outlined orange highlight and replaces the odd-row stripe.
            if (row.IsPlayer)
                dc.DrawRoundedRectangle(OrangeDim, new Pen(Orange, .9), new Rect(5, y + 1, ActualWidth - 10, rowHeight - 2), 3, 3);
            else if (i % 2 == 1)
                dc.DrawRectangle(Row, null, new Rect(5, y, ActualWidth - 10, rowHeight - 1));
            // Empty rows show which side they belong to and the word CLEAR.
            if (row.Car == null)
            {
                Text(dc, row.Side, 6.8, Muted, 12, y + 4, FontWeights.SemiBold);
                Right(dc, "CLEAR", 8.5, Faint, ActualWidth - 12, y + 5, FontWeights.SemiBold);
                continue;
            }
            var car = row.Car;
            var lapState = RelativeLapState(car, player);
            // Lap difference decides the colour first: red for a car laps ahead, blue for one laps
            // behind, then orange for the player or white. The gap uses a three-part format, so
            // +1.234 becomes "+1.23" and zero becomes "0.00".
            var gapBrush = lapState > 0 ? Red : lapState < 0 ? Blue : row.IsPlayer ? Orange : White;
            var lapText = lapState > 0 ? $"+{lapState}L" : lapState < 0 ? $"{lapState}L" : "";
            var lapColour = lapState > 0 ? Red : lapState < 0 ? Blue : Soft;
            Text(dc, row.Side, 6.7, row.IsPlayer ? Orange : Muted, 12, y + 3, FontWeights.Bold, 42);

            var number = string.IsNullOrWhiteSpace(car.CarNumber) ? "" : $"#{car.CarNumber} ";
            var driver = row.IsPlayer ? "YOU" : number + ShortName(car.DriverName);
            // Space is kept on the right for the gap, with 34 px more when a lap tag is shown. The
            // driver name is never squeezed below 62 px.
            var rightReserved = row.IsPlayer ? 58 : 74;
            if (!string.IsNullOrWhiteSpace(lapText)) rightReserved += 34;
            Text(dc, driver, 9.3, row.IsPlayer ? Orange : White, 54, y + 3, FontWeights.SemiBold, Math.Max(62, ActualWidth - 64 - rightReserved));
            if (!string.IsNullOrWhiteSpace(lapText)) Right(dc, lapText, 7.2, lapColour, ActualWidth - 65, y + 4, FontWeights.Bold);
            // The player's own gap is always shown as a fixed "0.00s".
            if (row.IsPlayer)
                Right(dc, "0.00s", 9.8, Orange, ActualWidth - 11, y + 3, FontWeights.Bold);
            else
                Right(dc, car.GapSeconds.ToString("+0.00;-0.00;0.00") + "s", 9.8, gapBrush, ActualWidth - 11, y + 3, FontWeights.Bold);
        }
    }

    private static int RelativeLapState(RelativeCarSnapshot car, RelativeCarSnapshot? player)
    {
        // Negative lap counts mean the count is unknown, so the comparison is skipped and the row
        // uses normal colours.
        if (player is null || car.IsPlayer || player.CompletedLaps < 0 || car.CompletedLaps < 0)
            return 0;
        // The result is the difference in completed laps. A car on 12 against a player on 10 gives
        // +2, shown as a red "+2L".
        return car.CompletedLaps - player.CompletedLaps;
    }

    private static string ClassLabel(RelativeCarSnapshot car)
    {
        // A blank class name falls back to the class id, or to plain "CLASS".
        var label = string.IsNullOrWhiteSpace(car.ClassName)
            ? car.ClassId > 0 ? $"CLASS {car.ClassId}" : "CLASS"
            : car.ClassName.Trim();
        // Labels are cut to 10 characters and then get the class position. A long name at class
        // position 4 becomes its first 10 characters followed by " C4".
        if (label.Length > 10) label = label[..10];
        return car.ClassPosition > 0 ? $"{label} C{car.ClassPosition}" : label;
    }

    private void DrawProximity(DrawingContext dc, OverlayLiveViewModel vm)
    {
        const double centerY = 79;
        // The radar centre sits at 42% of the width, which leaves the right side for the status
        // text.
        var playerX = ActualWidth * .42;
        // This value is used as the outer ring's radius. It is the smaller of 22% of the width and
        // 30% of the height, and at least 22.
        var diameter = Math.Max(22, Math.Min(ActualWidth * .22, ActualHeight * .30));
        dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(80, 190, 195, 200)), .75), new Point(playerX, centerY), diameter, diameter);
        dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(54, 190, 195, 200)), .6), new Point(playerX, centerY), diameter * .58, diameter * .58);
        dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(55, 190, 195, 200)), .6), new Point(playerX, centerY - diameter), new Point(playerX, centerY + diameter));
        dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(55, 190, 195, 200)), .6), new Point(playerX - diameter, centerY), new Point(playerX + diameter, centerY));
        var playerCar = new StreamGeometry();
        using (var context = playerCar.Open())
        {
            // The player marker is a filled triangle pointing up, which is the forward direction.
            context.BeginFigure(new Point(playerX - 5, centerY + 7), true, true);
            context.LineTo(new Point(playerX, centerY - 8), true, false);
            context.LineTo(new Point(playerX + 5, centerY + 7), true, false);
        }
        playerCar.Freeze();
        dc.DrawGeometry(White, null, playerCar);

        // A forward distance of ±25 m reaches the outer ring vertically, and a lateral distance of
        // ±12 m reaches it horizontally. Blips farther out are clamped onto the ring.
        var forwardScale = diameter / 25;
        var lateralScale = diameter / 12;
        // At most eight blips are drawn, in collection order.
        foreach (var blip in vm.RadarBlips.Take(8))
        {
            var blipX = playerX + Math.Clamp(blip.RightMeters, -12, 12) * lateralScale;
            var blipY = centerY - Math.Clamp(blip.ForwardMeters, -25, 25) * forwardScale;
            // A car within 8 m forward or back counts as alongside and is drawn larger and in
            // orange.
            var alongside = Math.Abs(blip.ForwardMeters) <= 8;
            Brush fill = alongside ? Orange : new SolidColorBrush(Color.FromArgb(235, 226, 228, 230));
            var size = alongside ? 4.8 : 3.8;
            dc.DrawEllipse(fill, new Pen(new SolidColorBrush(Color.FromArgb(220, 20, 23, 26)), 1), new Point(blipX, blipY), size, size);
        }

        // The pulse is computed from the millisecond within the current second, and |sin| repeats
        // every 250 ms. At 125 ms the pulse is 1 and the alpha is 255. This module has no timer,
        // so the pulse only moves when a data change repaints the panel.
        var pulse = .45 + (.55 * Math.Abs(Math.Sin((DateTime.UtcNow.Millisecond / 1000.0) * Math.PI * 4)));
        // An inactive side is a faint grey. An active side is red when two cars are reported and
        // orange otherwise, with an alpha between 211 and 255 that follows the pulse.
        Brush SideBrush(bool active, bool twoCars)
        {
            if (!active) return new SolidColorBrush(Color.FromArgb(42, 82, 88, 94));
            var color = twoCars ? ((SolidColorBrush)Red).Color : Color.FromRgb(255, 103, 31);
            return new SolidColorBrush(Color.FromArgb((byte)(175 + 80 * pulse), color.R, color.G, color.B));
        }
        var left = SideBrush(vm.RadarLeftActive, vm.RadarLeftTwoCars);
        var right = SideBrush(vm.RadarRightActive, vm.RadarRightTwoCars);
        // Each side shows a column of three indicator dots, 18 px apart.
        for (var row = 0; row < 3; row++)
        {
            dc.DrawEllipse(left, null, new Point(13, 54 + row * 18), 5, 5);
            dc.DrawEllipse(right, null, new Point(ActualWidth - 13, 54 + row * 18), 5, 5);
        }

        // The first matching case wins. Missing data comes first, then a car on both sides, then
        // two-car warnings, then single sides, then a count of nearby blips, and finally CLEAR.
        var status = !vm.RadarDataAvailable ? "WAITING FOR TRACK"
            : vm.RadarLeftActive && vm.RadarRightActive ? "CAR LEFT + RIGHT"
            : vm.RadarLeftTwoCars ? "TWO CARS LEFT"
            : vm.RadarRightTwoCars ? "TWO CARS RIGHT"
            : vm.RadarLeftActive ? "CAR LEFT"
            : vm.RadarRightActive ? "CAR RIGHT"
            : vm.RadarBlips.Count > 0 ? $"{vm.RadarBlips.Count} NEARBY"
            : "CLEAR";
        // Orange is used for any side warning, green only for CLEAR, and white for a count of
        // nearby blips.
        var statusBrush = !vm.RadarDataAvailable ? Muted
            : vm.RadarLeftActive || vm.RadarRightActive ? Orange
            : status == "CLEAR" ? Green : White;
        var textLeft = ActualWidth * .69;
        Text(dc, "PROXIMITY", 7.3, Muted, textLeft, 54, FontWeights.SemiBold);
        Text(dc, status, 10.4, statusBrush, textLeft, 71, FontWeights.Bold, ActualWidth - textLeft - 8);
        // The caption switches once the radar geometry reports that it is ready.
        Text(dc, vm.RadarGeometryReady ? "THREAT ZONE • 25 M" : "SPOTTER STATE • LEARNING SHAPE", 6.6, Faint, textLeft, 98, FontWeights.SemiBold, ActualWidth - textLeft - 8);
    }

    private void DrawAdvancedPanel(DrawingContext dc, OverlayLiveViewModel vm)
    {
        const double top = 36;
        var bottom = ActualHeight - 25;
        var gearX = 39.0;
        // The gear circle is centred vertically at 48% of the space between the header and the
        // footer.
        var gearY = top + (bottom - top) * .48;
        // The circle radius is 40% of that space, clamped to 22–31 px.
        var diameter = Math.Clamp((bottom - top) * .40, 22, 31);
        // A forward gear also needs a speed above 1, so a car standing still in gear shows orange.
        var isForward = !string.Equals(vm.Gear, "N", StringComparison.OrdinalIgnoreCase) && vm.SpeedValue > 1;
        // Red at or above the shift RPM, yellow at or above the first shift RPM, then green or
        // orange by gear. Unlike the speedometer, no threshold is skipped when it is zero.
        var gearBrush = vm.RpmValue >= vm.ShiftRpmValue ? Red : vm.RpmValue >= vm.FirstShiftRpm ? Yellow : isForward ? Green : Orange;
        dc.DrawEllipse(
            new SolidColorBrush(Color.FromArgb(210, 22, 25, 28)),
            new Pen(new SolidColorBrush(Color.FromArgb(165, 134, 140, 146)), 1),
            new Point(gearX, gearY), diameter, diameter);
        dc.DrawEllipse(null, new Pen(gearBrush, 2.6), new Point(gearX, gearY), diameter - 2, diameter - 2);
        Center(dc, Safe(vm.Gear, "N"), Math.Clamp(diameter * .92, 22, 29), gearBrush, gearX, gearY - 14, FontWeights.Bold);

        const double valueLeft = 79;
        Text(dc, vm.SpeedUnitLabel, 7.0, Muted, valueLeft, top + 3, FontWeights.SemiBold);
        Text(dc, Safe(vm.Speed, "0"), 19, White, valueLeft, top + 15, FontWeights.Bold);
        Text(dc, "RPM", 7.0, Muted, valueLeft + 54, top + 3, FontWeights.SemiBold);
        Text(dc, Safe(vm.Rpm, "0"), 15, White, valueLeft + 54, top + 18, FontWeights.Bold);
        var rightEdge = ActualWidth - 12;
        Right(dc, "POS", 7, Muted, rightEdge, top + 3, FontWeights.SemiBold);
        Right(dc, Safe(vm.Position, "—"), 21, White, rightEdge, top + 15, FontWeights.Bold);
        // The delta colour comes from its leading sign, the same way as in the Delta module.
        Right(dc, Safe(vm.Delta, "—"), 10, vm.Delta.StartsWith("-") ? Green : vm.Delta.StartsWith("+") ? Red : Soft, rightEdge, top + 42, FontWeights.Bold);

        // SLOW applies on pit road with a known limit when speed is within 3.2 (KM/H) or 2.0
        // (other units) of the limit. With a 60 km/h limit, 57 ≥ 56.8, so it triggers.
        var slowSpeed = vm.OnPitRoad && vm.PitSpeedLimitMph > 0 && vm.SpeedValue >= Math.Max(0, vm.PitSpeedLimitValue - (vm.SpeedUnitLabel == "KM/H" ? 3.2 : 2.0));
        // This is the same 250 ms pulse as the radar, advanced only by repaints.
        var slowPulse = .45 + (.55 * Math.Abs(Math.Sin((DateTime.UtcNow.Millisecond / 1000.0) * Math.PI * 4)));
        // The tone follows this priority: green for the limiter, red for SLOW, yellow for pit
        // road, and muted otherwise.
        var slowTone = ((SolidColorBrush)(vm.PitLimiterActive ? Green : slowSpeed ? Red : vm.OnPitRoad ? Yellow : Muted)).Color;
        // The limiter and SLOW pulse at full strength. Other states use a steady alpha of 120.
        var slowBrush = new SolidColorBrush(Color.FromArgb((byte)((vm.PitLimiterActive || slowSpeed) ? 255 * slowPulse : 120), slowTone.R, slowTone.G, slowTone.B));
        var footerTop = ActualHeight - 29;
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(150, 7, 9, 11)), null, new Rect(5, footerTop, ActualWidth - 10, 24), 8, 8);
        Text(dc, "TEMP", 8.2, Soft, 12, footerTop + 2, FontWeights.Bold);
        Text(dc, Safe(vm.Temp, "—"), 11.2, White, 12, footerTop + 12, FontWeights.Bold);
        Text(dc, "INC", 8.2, Soft, 72, footerTop + 2, FontWeights.Bold);
        Text(dc, Safe(vm.Incidents, "0"), 11.2, White, 72, footerTop + 12, FontWeights.Bold);
        Text(dc, "LEFT", 8.2, Soft, 116, footerTop + 2, FontWeights.Bold);
        Text(dc, Safe(vm.Remaining, "—"), 11.2, White, 116, footerTop + 12, FontWeights.Bold, 72);
        // The badge text follows the same priority as the tone, and no badge is drawn off pit
        // road.
        var pitWarning = vm.PitLimiterActive ? "LIMITER" : slowSpeed ? "SLOW" : vm.OnPitRoad ? "PIT ROAD" : "";
        if (!string.IsNullOrWhiteSpace(pitWarning))
        {
            var badgeWidth = 56.0;
            var badgeLeft = ActualWidth - badgeWidth - 8;
            dc.DrawRoundedRectangle(
                new SolidColorBrush(Color.FromArgb((byte)((vm.PitLimiterActive || slowSpeed) ? 70 * slowPulse : 32), slowTone.R, slowTone.G, slowTone.B)),
                new Pen(slowBrush, .8),
                new Rect(badgeLeft, footerTop + 4, badgeWidth, 16), 7, 7);
            Center(dc, pitWarning, 8.5, slowBrush, badgeLeft + badgeWidth / 2, footerTop + 4.5, FontWeights.Bold);
        }
    }

    private void DrawRaceInfoPanel(DrawingContext dc, OverlayLiveViewModel vm)
    {
        const double firstTop = 41;
        var center = ActualWidth / 2;
        // There are four rows of two metrics, 40 px apart. The right column starts just past the
        // centre divider.
        Metric(dc, 13, firstTop, "LAP", Safe(vm.Lap, "—"));
        Metric(dc, center + 2, firstTop, "REMAINING", Safe(vm.Remaining, "—"));

        const double secondTop = 81;
        Metric(dc, 13, secondTop, "FUEL", Safe(vm.Fuel, "—"));
        Metric(dc, center + 2, secondTop, "FUEL RANGE", Safe(vm.FuelLaps, "—"));

        const double thirdTop = 121;
        Metric(dc, 13, thirdTop, "SOF", Safe(vm.StrengthOfField, "—"));
        Metric(dc, center + 2, thirdTop, "SPLIT", Safe(vm.Split, "—"));

        const double fourthTop = 161;
        Metric(dc, 13, fourthTop, "SESSION", Safe(vm.SessionType, "SESSION"));
        Metric(dc, center + 2, fourthTop, "INC / FLAG", Safe(vm.Incidents, "0") + " · " + Safe(vm.Flag, "GREEN"));

        Line(dc, center, 36, center, ActualHeight - 10);
    }

    private void DrawInCarAdjustments(DrawingContext dc, OverlayLiveViewModel vm)
    {
        var all = vm.InCarAdjustments;
        // Brake bias is singled out by its key and shown large in the header. It is greyed out as
        // a dash when not reported.
        var brakeBias = all.FirstOrDefault(x => x.Key == "dcBrakeBias");
        Text(dc, "BRAKE BIAS", 10.5, Muted, 15, 40, FontWeights.Bold);
        Right(dc, brakeBias?.DisplayValue ?? "—", 26, brakeBias is null ? Muted : Orange, ActualWidth - 16, 32, FontWeights.Bold);
        Line(dc, 15, 73, ActualWidth - 15, 73);

        // With no adjustments at all, a waiting message replaces the list.
        if (all.Count == 0)
        {
            Text(dc, "NO IN-CAR VALUES REPORTED", 12, White, 15, 88, FontWeights.Bold);
            Text(dc, "Waiting for supported iRacing", 10.5, Muted, 15, 115, FontWeights.Normal);
            Text(dc, "car telemetry (dc* fields).", 10.5, Muted, 15, 131, FontWeights.Normal);
            return;
        }

        // The brake bias entry is removed so it is not listed twice.
        var values = all.Where(x => x.Key != "dcBrakeBias").ToList();

        const double rowTop = 82;
        var rowsHeight = Math.Max(0, ActualHeight - rowTop - 21);
        // The rows are 24 px each in the height below 82, keeping 21 px for the footer. A 250 px
        // panel gives 147 px, so six rows.
        var maxRows = Math.Min(values.Count, (int)(rowsHeight / 24));
        for (var i = 0; i < maxRows; i++)
        {
            var value = values[i];
            Text(dc, value.Label, 11, Soft, 15, rowTop + i * 24, FontWeights.SemiBold, Math.Max(40, ActualWidth - 100));
            Right(dc, value.DisplayValue, 14, White, ActualWidth - 16, rowTop + i * 24 - 2, FontWeights.Bold);
        }

        // When rows are hidden, the footer reports how many, for example "+3 MORE".
        if (values.Count > maxRows)
            Text(dc, $"+{values.Count - maxRows} MORE · RESIZE PANEL", 9.4, Muted, 15, Math.Max(75, ActualHeight - 23), FontWeights.Bold);
        else
            Text(dc, "READ-ONLY · LIVE IRSDK", 9.4, Muted, 15, Math.Max(75, ActualHeight - 20), FontWeights.Bold);
    }

    private void DrawBlackBox(DrawingContext dc, OverlayLiveViewModel vm)
    {
        // The page is matched as an exact, case-sensitive string. Any other value, including the
        // strategy page, falls through to the pit strategy layout.
        switch (vm.BlackBoxPage)
        {
            case "Relative": DrawRelative(dc, vm); break;
            case "Standings": DrawStandings(dc, vm); break;
            case "Fuel": DrawBlackBoxFuel(dc, vm); break;
            case "Tires": DrawBlackBoxTires(dc, vm); break;
            case "Adjustments": DrawInCarAdjustments(dc, vm); break;
            default: DrawBlackBoxPitStrategy(dc, vm); break;
        }
    }

    private void DrawBlackBoxFuel(DrawingContext dc, OverlayLiveViewModel vm)
    {
        Text(dc, "LIVE FUEL", 12, Orange, 16, 47, FontWeights.Bold);
        Text(dc, Safe(vm.Fuel, "—"), 27, White, 16, 77, FontWeights.Bold);
        Text(dc, "ESTIMATED LAPS", 11, Muted, 16, 141, FontWeights.SemiBold);
        Text(dc, Safe(vm.FuelLaps, "—"), 24, White, 16, 169, FontWeights.Bold);
        Line(dc, 15, 225, ActualWidth - 15, 225);
        Text(dc, "PIT ADD FUEL", 11, Muted, 16, 243, FontWeights.SemiBold);
        // Bit 16 of the pit service flags marks fuel as selected. The amount is shown with at most
        // one decimal.
        Text(dc, (vm.PitServiceFlags & 16) != 0
            ? $"SELECTED · {vm.PitServiceFuelValue:0.#} {vm.FuelUnitLabel}"
            : "NOT SELECTED", 17, White, 16, 267, FontWeights.Bold);
        Text(dc, "READ-ONLY · MANAGE IN iRACING", 9.5, Muted, 16, ActualHeight - 28, FontWeights.SemiBold);
    }

    private void DrawBlackBoxTires(DrawingContext dc, OverlayLiveViewModel vm)
    {
        Text(dc, "PIT TIRE SELECTIONS", 12, Orange, 16, 47, FontWeights.Bold);
        string[] labels = ["LEFT FRONT", "RIGHT FRONT", "LEFT REAR", "RIGHT REAR"];
        var left = 16.0;
        var right = ActualWidth - 16;
        for (var i = 0; i < labels.Length; i++)
        {
            // Bits 0–3 of the pit service flags, in that order, match the four tyre labels above.
            var selected = (vm.PitServiceFlags & (1 << i)) != 0;
            var rowTop = 84.0 + i * 48;
            Text(dc, labels[i], 12, Soft, left, rowTop, FontWeights.SemiBold);
            Right(dc, selected ? "[X] CHANGE" : "[ ] KEEP", 14, selected ? Green : White, right, rowTop, FontWeights.Bold);
            Line(dc, left, rowTop + 30, right, rowTop + 30);
        }
        Text(dc, "READ-ONLY · NO PIT COMMANDS SENT", 9.5, Muted, left, ActualHeight - 28, FontWeights.SemiBold);
    }

    private void DrawBlackBoxPitStrategy(DrawingContext dc, OverlayLiveViewModel vm)
    {
        static string Box(bool value) => value ? "[X]" : "[ ]";
        // This layout reads the same flag bits as the other Black Box pages: 1, 2, 4 and 8 for
        // tyres, 16 for fuel, and here also 32 and 64 for tear-off and fast repair.
        var flags = vm.PitServiceFlags;
        const double left = 16;
        var right = ActualWidth - 16;
        const double top = 43;
        // Race control text is preferred, then the flag, then WAITING.
        var state = Safe(vm.RaceControl, Safe(vm.Flag, "WAITING"));
        // The colour comes from case-insensitive substring tests checked in order, so a state
        // mentioning both YELLOW and GREEN is yellow.
        var stateBrush = state.Contains("YELLOW", StringComparison.OrdinalIgnoreCase) ? Yellow
            : state.Contains("RED", StringComparison.OrdinalIgnoreCase) ? Red
            : state.Contains("GREEN", StringComparison.OrdinalIgnoreCase) ? Green
            : state.Contains("PACE", StringComparison.OrdinalIgnoreCase) ? Yellow : Soft;
        Text(dc, "PIT STOP ADJUSTMENTS", 11.5, Orange, left, top, FontWeights.Bold);
        Right(dc, state, 12.5, stateBrush, right, top, FontWeights.Bold);
        Line(dc, 15, top + 22, ActualWidth - 15, top + 22);

        var tires = $"{Box((flags & 1) != 0)} LF    {Box((flags & 2) != 0)} RF    {Box((flags & 4) != 0)} LR    {Box((flags & 8) != 0)} RR";
        Text(dc, "TIRES", 10, Muted, left, top + 35, FontWeights.SemiBold);
        Text(dc, tires, 13, White, left, top + 53, FontWeights.Bold, Math.Max(120, ActualWidth - left * 2));

        var fuelSelected = (flags & 16) != 0;
        // The amount is shown only when fuel is selected and the amount is above 0.01. Otherwise
        // the line shows just the checkbox.
        var fuel = fuelSelected && vm.PitServiceFuelValue > .01
            ? $"{Box(true)} ADD {vm.PitServiceFuelValue:0.#} {vm.FuelUnitLabel}"
            : Box(fuelSelected) + " ADD FUEL";
        Text(dc, "FUEL", 10, Muted, left, top + 81, FontWeights.SemiBold);
        Text(dc, fuel, 13.5, fuelSelected ? Green : White, left, top + 99, FontWeights.Bold);

        var tearOff = (flags & 32) != 0;
        var fastRepair = (flags & 64) != 0;
        Text(dc, Box(tearOff) + " TEAR-OFF", 12.5, tearOff ? Green : Soft, left, top + 131, FontWeights.Bold);
        Right(dc, Box(fastRepair) + " FAST REPAIR", 12.5, fastRepair ? Green : Soft, right, top + 131, FontWeights.Bold);

        Line(dc, 15, top + 155, ActualWidth - 15, top + 155);
        // A countdown other than the dash placeholder takes priority, followed by the limiter,
        // then pit road, then TRACK. The colour test on the next line follows the same order.
        var timer = vm.PitServiceCountdown != "—" ? vm.PitServiceCountdown
            : vm.PitLimiterActive ? "LIMITER ACTIVE"
            : vm.OnPitRoad ? "ON PIT ROAD" : "TRACK";
        Text(dc, timer, 13, vm.PitServiceCountdown != "—" ? Orange : vm.PitLimiterActive ? Green : vm.OnPitRoad ? Yellow : Soft, left, top + 168, FontWeights.Bold);
        // The pit speed limit appears only when a positive limit is known.
        if (vm.PitSpeedLimitValue > 0)
            Right(dc, $"LIMIT {vm.PitSpeedLimitValue:0} {vm.SpeedUnitLabel}", 12.5, White, right, top + 168, FontWeights.SemiBold);

        Line(dc, 15, top + 198, ActualWidth - 15, top + 198);
        Text(dc, "PIT OPTIONS · iRACING BLACK BOX SOURCE", 10.5, Muted, left, top + 212, FontWeights.Bold, ActualWidth - left * 2);
        Text(dc, "READ ONLY · ADJUST IN iRACING", 9.5, Soft, left, Math.Max(285, ActualHeight - 28), FontWeights.SemiBold, ActualWidth - left * 2);
    }

    private static string DamageClock(double seconds)
    {
        // Values at or below 0.05 s, and NaN or infinite values, show as a dash.
        if (seconds <= .05 || double.IsNaN(seconds) || double.IsInfinity(seconds)) return "—";
        // Seconds are rounded up and printed as minutes:seconds without an hours field. 61.2
        // becomes 62, giving "01:02", and 3700 gives "61:40".
        var total = (long)Math.Ceiling(Math.Clamp(seconds, 0, 10000000));
        return $"{total / 60:00}:{total % 60:00}";
    }

    private void DrawDamageWireframe(DrawingContext dc, int carId, string? carPath, string? carName)
    {
        // The diagram box is 40% of the width minus 18, kept between 90 and 185 px. It gets the
        // height below the header minus 106, with at least 100.
        var imageWidth = Math.Max(90, Math.Min(185, ActualWidth * .40 - 18));
        var availableHeight = Math.Max(100, ActualHeight - 106);
        // The diagram is drawn only when the catalog returns an image for this car id or path.
        // Otherwise a text notice fills the box.
        if (DamageWireframeCatalog.TryGetWireframe(carId, carPath, out var image))
        {
            // The image is scaled uniformly to fit the box and centred. A 400×200 image in a
            // 185×150 box scales by min(0.4625, 0.75), giving 185×92.5 with a vertical offset of
            // 28.75.
            var scale = Math.Min(imageWidth / Math.Max(1, image.PixelWidth), availableHeight / Math.Max(1, image.PixelHeight));
            var width = image.PixelWidth * scale;
            var height = image.PixelHeight * scale;
            dc.DrawImage(image, new Rect(12 + (imageWidth - width) / 2, 39 + (availableHeight - height) / 2, width, height));
        }
        else
        {
            Text(dc, "NO VERIFIED CAR DIAGRAM", 10.3, Orange, 16, 116, FontWeights.Bold, Math.Max(90, imageWidth - 4));
            Text(dc, carId > 0 ? $"iRacing car #{carId}" : "Waiting for car identity", 9.1, Soft, 16, 145, FontWeights.Normal, Math.Max(92, imageWidth - 4));
            Text(dc, "PRT drawing not yet available", 9.1, Muted, 16, 163, FontWeights.Normal, Math.Max(90, imageWidth - 4));
        }
    }

    private void DrawCarDamage(DrawingContext dc, OverlayLiveViewModel vm)
    {
        DrawDamageWireframe(dc, vm.CarId, vm.CarPath, vm.Car);
        Text(dc, "VEHICLE DIAGRAM • DAMAGE UNKNOWN", 8.2, Muted, 13, ActualHeight - 61, FontWeights.SemiBold, Math.Max(95, ActualWidth * .40 - 7));

        // The data column starts at 40.5% of the width, and never before x 155, to the right of
        // the diagram.
        var left = Math.Max(155, ActualWidth * .405);
        var right = ActualWidth - 15;
        // Until damage telemetry connects, only a waiting message is shown in place of the timers.
        if (!vm.DamageTelemetryConnected)
        {
            Text(dc, "WAITING FOR iRACING", 12, White, left, 50, FontWeights.Bold);
            Text(dc, "Connect to see pit repair data", 10, Muted, left, 73, FontWeights.Normal, Math.Max(80, ActualWidth - left - 12));
        }
        else
        {
            // A timer above 0.05 s counts as an active repair, matching the cutoff DamageClock
            // uses.
            var repairing = vm.PitRepairTimeRemaining > .05 || vm.PitOptionalRepairTimeRemaining > .05;
            var engineAlert = vm.HasEngineWarningTelemetry && vm.EngineWarningFlags != 0;
            // The status follows this priority: an engine warning, then the repair flag, then an
            // active repair. The first two turn the heading red.
            var status = engineAlert ? "ENGINE WARNING"
                : vm.HasRepairFlag ? "REPAIR FLAG ACTIVE"
                : repairing ? "REPAIR IN PROGRESS" : "PIT REPAIR STATUS";
            Text(dc, status, 11.5, engineAlert || vm.HasRepairFlag ? Red : Orange, left, 47, FontWeights.Bold);
            Line(dc, left, 70, ActualWidth - 15, 70);
            Text(dc, "REQUIRED", 10.2, Muted, left, 82, FontWeights.SemiBold);
            // N/A means no timer telemetry exists. A dash from DamageClock means the timer is
            // present but zero.
            Right(dc, vm.HasRepairTimerTelemetry ? DamageClock(vm.PitRepairTimeRemaining) : "N/A", 14.5, vm.PitRepairTimeRemaining > 0 ? Yellow : White, right, 99, FontWeights.Bold);
            Text(dc, "OPTIONAL", 10.2, Muted, left, 127, FontWeights.SemiBold);
            Right(dc, vm.HasRepairTimerTelemetry ? DamageClock(vm.PitOptionalRepairTimeRemaining) : "N/A", 14.5, vm.PitOptionalRepairTimeRemaining > 0 ? Yellow : White, right, 144, FontWeights.Bold);
            Text(dc, "FAST REPAIRS", 10.2, Muted, left, 172, FontWeights.SemiBold);
            // A count of 255 is shown as UNLIMITED. Negative counts show a dash, and the whole
            // value is N/A without fast-repair telemetry.
            var fast = vm.HasFastRepairTelemetry
                ? vm.FastRepairsAvailable == 255 ? "UNLIMITED" : vm.FastRepairsAvailable >= 0 ? vm.FastRepairsAvailable.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—"
                : "N/A";
            Right(dc, fast, 13.2, White, right, 189, FontWeights.Bold);
            // An active tow shows its clock in yellow. Otherwise the text says whether tow
            // telemetry exists at all.
            if (vm.TowTimeRemaining > .05) Text(dc, "TOW " + DamageClock(vm.TowTimeRemaining), 12, Yellow, left, 215, FontWeights.Bold);
            else Text(dc, vm.HasTowTimeTelemetry ? "TOW NOT ACTIVE" : "TOW UNAVAILABLE", 9.1, Muted, left, 218, FontWeights.Normal, Math.Max(80, ActualWidth - left - 12));
            Line(dc, left, 237, ActualWidth - 15, 237);
            if (vm.HasEngineWarningTelemetry)
            {
                // Each of the four low bits adds one label, joined with " · ". A value of 5 gives
                // "HOT WATER · OIL PRESS".
                var flags = vm.EngineWarningFlags;
                if (flags == 0) Text(dc, "ENGINE LIGHTS: NO ALERT", 9.2, Soft, left, 245, FontWeights.SemiBold, Math.Max(80, ActualWidth - left - 12));
                else
                {
                    Text(dc, "ENGINE WARNING", 9.2, Red, left, 244, FontWeights.Bold);
                    var labels = new System.Collections.Generic.List<string>();
                    if ((flags & 1) != 0) labels.Add("HOT WATER");
                    if ((flags & 2) != 0) labels.Add("FUEL PRESS");
                    if ((flags & 4) != 0) labels.Add("OIL PRESS");
                    if ((flags & 8) != 0) labels.Add("STALLED");
                    Text(dc, string.Join(" · ", labels), 9.2, Red, left, 261, FontWeights.SemiBold, Math.Max(80, ActualWidth - left - 12));
                }
            }
            else Text(dc, "ENGINE WARNINGS: N/A", 9.2, Muted, left, 246, FontWeights.Normal, Math.Max(80, ActualWidth - left - 12));
        }

        Line(dc, 15, ActualHeight - 36, ActualWidth - 15, ActualHeight - 36);
        Text(dc, vm.DamageTelemetryConnected
            ? "Repair timers and warnings are LIVE · component damage unknown"
            : "Wireframe is a reference, not a damage assessment", 9.1, Soft, 15, ActualHeight - 29, FontWeights.Normal, Math.Max(80, ActualWidth - 28));
    }

    private void DrawAroundMe(DrawingContext dc, OverlayLiveViewModel vm)
    {
        var player = vm.RelativeCars.FirstOrDefault(x => x.IsPlayer);
        var playerPos = player?.Position ?? 0;
        // If the player snapshot has no position, the view model's position string is parsed
        // instead.
        if (playerPos <= 0 && int.TryParse(vm.Position, out var parsed)) playerPos = parsed;
        List<RelativeCarSnapshot> aheadCars, behindCars;
        // By position, the two cars just ahead are taken as the highest positions below the player
        // and then reversed. A player in P5 gets P3 then P4, so P4 sits directly above YOU. The
        // two cars behind are the next positions up.
        if (playerPos > 0)
        {
            // Use the position order around the player's row.
            aheadCars = vm.RelativeCars
                .Where(x => !x.IsPlayer && x.Position > 0 && x.Position < playerPos)
                .OrderByDescending(x => x.Position)
                .Take(2)
                .Reverse()
                .ToList();
            behindCars = vm.RelativeCars
                .Where(x => !x.IsPlayer && x.Position > playerPos)
                .OrderBy(x => x.Position)
                .Take(2)
                .ToList();
        }
        else
        {
            // Without a known position, split the field by gap.
            aheadCars = vm.RelativeCars.Where(x => !x.IsPlayer && x.GapSeconds > 0).OrderBy(x => x.GapSeconds).Take(2).Reverse().ToList();
            // Without a position, gap decides. The nearest two on each side are kept, and the
            // ahead pair is reversed so the nearer car is just above YOU.
            behindCars = vm.RelativeCars.Where(x => !x.IsPlayer && x.GapSeconds < 0).OrderBy(x => Math.Abs(x.GapSeconds)).Take(2).ToList();
        }

        // As in the relative view, the ahead side is padded at the front, so YOU is always the
        // middle of five rows.
        var rows = new List<(RelativeCarSnapshot? Car, bool IsPlayer)>();
        foreach (var car in aheadCars) rows.Add((car, false));
        while (rows.Count < 2) rows.Insert(0, (null, false));
        rows.Add((player, true));
        foreach (var car in behindCars) rows.Add((car, false));
        while (rows.Count < 5) rows.Add((null, false));

        const double top = 35;
        // Five rows share the height with a 24 px minimum and no upper limit, so rows grow with
        // tall panels.
        var rowHeight = Math.Max(24, (ActualHeight - top - 7) / 5);
        for (var i = 0; i < 5; i++)
        {
            var y = top + i * rowHeight;
            var row = rows[i];
            // The player row shows the view model's position and delta instead of snapshot data.
            if (row.IsPlayer)
            {
                dc.DrawRectangle(OrangeDim, null, new Rect(5, y, ActualWidth - 10, rowHeight - 2));
                dc.DrawRectangle(Orange, null, new Rect(5, y, 3, rowHeight - 2));
                Text(dc, Safe(vm.Position, "—"), 10.5, Orange, 13, y + 7, FontWeights.Bold);
                Text(dc, "YOU", 10.5, White, 44, y + 7, FontWeights.Bold);
                Right(dc, Safe(vm.Delta, "—"), 9.5, Soft, ActualWidth - 11, y + 8, FontWeights.SemiBold);
                continue;
            }
            // Empty slots show OPEN and are not striped.
            if (row.Car == null)
            {
                Text(dc, "—", 10, Faint, 13, y + 8, FontWeights.Normal);
                Text(dc, "OPEN", 9.5, Faint, 44, y + 8, FontWeights.SemiBold);
                continue;
            }
            var car = row.Car;
            // The stripe is drawn only under occupied odd rows.
            if (i % 2 == 1) dc.DrawRectangle(Row, null, new Rect(5, y, ActualWidth - 10, rowHeight - 2));
            Text(dc, car.Position > 0 ? car.Position.ToString() : "—", 10.5, Soft, 13, y + 7, FontWeights.Bold);
            var number = string.IsNullOrWhiteSpace(car.CarNumber) ? "" : $"#{car.CarNumber} ";
            Text(dc, number + ShortName(car.DriverName), 10.5, White, 44, y + 7, FontWeights.SemiBold, ActualWidth - 125);
            // Gaps to cars ahead are yellow. Gaps to cars behind, and a zero gap, use Soft.
            Right(dc, car.GapSeconds.ToString("+0.00;-0.00;0.00"), 9.5, car.GapSeconds > 0 ? Yellow : Soft, ActualWidth - 11, y + 8, FontWeights.Bold);
        }
    }

    private void Metric(DrawingContext dc, double x, double y, string label, string value)
    {
        Text(dc, label, 8.0, Muted, x, y, FontWeights.SemiBold);
        // The value is trimmed to just under half the panel width, so the two metric columns do
        // not overlap.
        Text(dc, value, 15.5, White, x, y + 14, FontWeights.Bold, Math.Max(20, ActualWidth / 2 - 28));
    }

    private void MiniStat(DrawingContext dc, double x, double y, string label, string value)
    {
        Text(dc, value, 17, White, x, y, FontWeights.Bold);
        Text(dc, label, 7.8, Muted, x, y + 23, FontWeights.SemiBold);
    }

    private void MiniStatCompact(DrawingContext dc, double x, double y, double width, string label, string value)
    {
        Text(dc, value, 12.5, White, x, y + 2, FontWeights.Bold, Math.Max(24, width));
        Text(dc, label, 7.6, Muted, x, y + 23, FontWeights.SemiBold, Math.Max(24, width));
    }

    private void Bar(DrawingContext dc, double x, double y, double width, double height, double pct, Brush fill)
    {
        dc.DrawRoundedRectangle(Faint, null, new Rect(x, y, width, height), 2, 2);
        // The fill is the percentage, clamped to 0–100, of the track width. 150 draws a full bar
        // and −5 draws none.
        dc.DrawRoundedRectangle(fill, null, new Rect(x, y, width * Math.Clamp(pct, 0, 100) / 100, height), 2, 2);
    }

    /// <summary>
    /// Whitespace-only strings fall back as well as null and empty ones.
    /// </summary>
    private static string Safe(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;

    private static string FormatLapSeconds(double seconds)
    {
        if (seconds <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) return "—";
        var span = TimeSpan.FromSeconds(seconds);
        // Times of a minute or more use minutes, seconds and milliseconds, so 83.456 gives
        // "1:23.456". Shorter times print plain seconds, so 59.9 gives "59.900".
        return span.TotalMinutes >= 1
            ? span.ToString(@"m\:ss\.fff")
            : seconds.ToString("0.000");
    }

    private static string ShortName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Driver";
        var parts = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Multi-word names become the first initial plus the last word, so "ab cd ef" gives "a.
        // ef". A single word is returned as given, untrimmed.
        return parts.Length <= 1 ? name : $"{parts[0][0]}. {parts[^1]}";
    }

    private void Line(DrawingContext dc, double x1, double y1, double x2, double y2, double thickness = .75)
        => dc.DrawLine(new Pen(Divider, thickness), new Point(x1, y1), new Point(x2, y2));

    private void Text(DrawingContext dc, string value, double size, Brush brush, double x, double y, FontWeight weight, double maxWidth = double.PositiveInfinity)
    {
        // Text never runs past 8 px from the right edge. With no maxWidth it is only shrunk to
        // fit, and with one it is also trimmed below.
        var available = double.IsInfinity(maxWidth)
            ? Math.Max(1, ActualWidth - x - 8)
            : Math.Max(1, Math.Min(maxWidth, ActualWidth - x - 8));
        // The height left below y, minus 5, also limits the font size, so text near the bottom
        // shrinks rather than clipping.
        var availableHeight = Math.Max(1, ActualHeight - y - 5);
        var ft = MakeTextFitted(value, size, brush, weight, available, availableHeight);
        // Trimming with an ellipsis only takes effect when the 5-unit font floor in MakeTextFitted
        // still leaves the text too wide.
        if (!double.IsInfinity(maxWidth))
        {
            ft.MaxTextWidth = available;
            ft.Trimming = TextTrimming.CharacterEllipsis;
        }
        dc.DrawText(ft, new Point(x, y));
    }

    private void Right(DrawingContext dc, string value, double size, Brush brush, double x, double y, FontWeight weight)
    {
        // The right edge is clamped 8 px inside the element, and the text may fill everything from
        // there back to x 8.
        var boundedRight = Math.Min(x, ActualWidth - 8);
        var maxWidth = Math.Max(1, boundedRight - 8);
        var availableHeight = Math.Max(1, ActualHeight - y - 5);
        var ft = MakeTextFitted(value, size, brush, weight, maxWidth, availableHeight);
        // The left edge is x minus the measured width, kept at 8 or more in case fitting hit the
        // font floor.
        dc.DrawText(ft, new Point(Math.Max(8, boundedRight - ft.WidthIncludingTrailingWhitespace), y));
    }

    private void Center(DrawingContext dc, string value, double size, Brush brush, double x, double y, FontWeight weight)
    {
        // The centred text may be twice as wide as the distance from x to the nearer margin, so it
        // stays symmetric about x.
        var maxWidth = Math.Max(1, 2 * Math.Min(Math.Max(1, x - 8), Math.Max(1, ActualWidth - x - 8)));
        var availableHeight = Math.Max(1, ActualHeight - y - 5);
        var ft = MakeTextFitted(value, size, brush, weight, maxWidth, availableHeight);
        // After centring, the left edge is clamped so the text stays between the 8 px margins when
        // it sits near an edge.
        dc.DrawText(ft, new Point(Math.Clamp(x - ft.WidthIncludingTrailingWhitespace / 2, 8, Math.Max(8, ActualWidth - 8 - ft.WidthIncludingTrailingWhitespace)), y));
    }

    private FormattedText MakeTextFitted(string value, double size, Brush brush, FontWeight weight, double maxWidth, double maxHeight)
    {
        var text = MakeText(value, size, brush, weight);
        var fixedWidth = Math.Max(1, text.WidthIncludingTrailingWhitespace);
        var fixedHeight = Math.Max(1, text.Height);
        // The fit factor is the tighter of the width and height ratios, capped at 1, so text only
        // ever shrinks. Text 200 px wide in 100 px gives 0.5.
        var fit = Math.Min(1, Math.Min(maxWidth / fixedWidth, maxHeight / fixedHeight));
        if (fit < .999)
            text.SetFontSize(Math.Max(5, size * TextScale * fit));
        return text;
    }

    /// <summary>
    /// The font size is multiplied by TextScale, and PixelsPerDip comes from this element's DPI so
    /// text measures correctly on scaled displays. A null value renders as a dash.
    /// </summary>
    private FormattedText MakeText(string value, double size, Brush brush, FontWeight weight)
        => new(value ?? "—", CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Bahnschrift SemiCondensed"), FontStyles.Normal, weight, FontStretches.SemiCondensed),
            size * TextScale, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
}
