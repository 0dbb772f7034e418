/*
 * Builds the race overlay windows. Each window subclass sets an OverlayKey, a default size and
 * sometimes a minimum size, then hosts a content control: usually an AlviniaRaceHud for one
 * module, or a custom control for the track map, radar sides and pit box. The radar indicator
 * draws everything itself in OnRender from an OverlayLiveViewModel it follows through DataContext
 * changes, and repaints on the dispatcher when radar state or the frame sequence changes. The
 * flags window also watches that view model's Flag. It drives its own opacity with animations and
 * timers, and edit mode suspends all of that.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SelreFen.ViewModels;

namespace SelreFen.Views
{
    /// <summary>
    /// Pure layout with no state: a rounded frame sits beneath a three-row grid of header, map and
    /// footer, and nothing is updated after construction.
    /// </summary>
    internal sealed class AlviniaRaceTrackMap : Grid
    {
        public AlviniaRaceTrackMap()
        {
            ClipToBounds = true;
            Background = Brushes.Transparent;
            // The rounded clip is rebuilt on every resize because RectangleGeometry takes absolute
            // sizes. The zero-size check skips the first pass before measurement, when
            // ClipToBounds alone still trims to a plain rectangle.
            SizeChanged += (_, _) =>
            {
                if (ActualWidth > 0 && ActualHeight > 0)
                {
                    Clip = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight), 10, 10);
                }
            };

            // The frame is added first so it is drawn under the live grid; Grid children paint in
            // the order they are added.
            var frame = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(105, 90, 96, 103)),
                Background = new SolidColorBrush(Color.FromArgb(190, 10, 12, 14))
            };
            Children.Add(frame);

            // The 1 px margin keeps content inside the frame's 1 px border. The rows are a fixed
            // 26 header, a star map row that takes the rest, and a fixed 22 footer.
            var live = new Grid { Margin = new Thickness(1) };
            live.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });
            live.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            live.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });
            Children.Add(live);

            var header = new Grid { Background = new SolidColorBrush(Color.FromArgb(205, 15, 18, 21)) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The trailing star column absorbs the spare width so the two Auto title columns stay
            // packed to the left.
            header.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetRow(header, 0);
            live.Children.Add(header);

            header.Children.Add(new TextBlock
            {
                Text = "ALVINIA",
                Foreground = new SolidColorBrush(Color.FromRgb(255, 85, 0)),
                FontFamily = new FontFamily("Bahnschrift SemiCondensed"),
                FontSize = 10.3,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(8, 5, 0, 0)
            });
            var title = new TextBlock
            {
                Text = "• TRACK MAP",
                Foreground = new SolidColorBrush(Color.FromRgb(245, 246, 246)),
                FontFamily = new FontFamily("Bahnschrift SemiCondensed"),
                FontSize = 10.3,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(6, 5, 0, 0)
            };
            Grid.SetColumn(title, 1);
            header.Children.Add(title);

            var map = new TrackMapControl { Margin = new Thickness(4, 2, 4, 2) };
            Grid.SetRow(map, 1);
            live.Children.Add(map);

            var footer = new Grid { Margin = new Thickness(8, 0, 8, 0) };
            footer.ColumnDefinitions.Add(new ColumnDefinition());
            // The star column holds the left caption and the Auto column holds "LIVE LINE", which
            // pushes that label to the right edge.
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetRow(footer, 2);
            live.Children.Add(footer);
            footer.Children.Add(new TextBlock
            {
                Text = "VERIFIED iRACING MAP",
                Foreground = new SolidColorBrush(Color.FromRgb(142, 148, 154)),
                FontFamily = new FontFamily("Bahnschrift SemiCondensed"),
                FontSize = 8.2,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            var liveLine = new TextBlock
            {
                Text = "LIVE LINE",
                Foreground = new SolidColorBrush(Color.FromRgb(255, 85, 0)),
                FontFamily = new FontFamily("Bahnschrift SemiCondensed"),
                FontSize = 8.2,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(liveLine, 1);
            footer.Children.Add(liveLine);
        }
    }

    /// <summary>
    /// A control with no children: every visual comes from OnRender, reading the left or right
    /// radar properties of the attached view model. A null view model draws the idle "CLEAR" state.
    /// </summary>
    internal sealed class RadarSideIndicator : FrameworkElement, IOverlayTextScalable
    {
        /// <summary>
        /// Fixed at construction, this picks both the radar properties read and the "LEFT"/"RIGHT"
        /// label.
        /// </summary>
        private readonly bool _left;
        private double _textScale = 1d;
        private OverlayLiveViewModel? _live;
        /// <summary>
        /// The value is clamped to 0.85–2.0, so 3.0 becomes 2.0. Changes under 0.001 skip the
        /// repaint. Only the three text sizes scale; the lamps do not.
        /// </summary>
        public double TextScale
        {
            get => _textScale;
            set
            {
                var next = Math.Clamp(value, .85, 2.0);
                if (Math.Abs(_textScale - next) < .001) return;
                _textScale = next;
                InvalidateVisual();
            }
        }

        public RadarSideIndicator(bool left)
        {
            _left = left;
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;
            // Unsubscribing from the old view model matters, or it would keep invoking Changed on
            // this element after the DataContext moves on.
            DataContextChanged += (_, e) => Attach(e.OldValue as OverlayLiveViewModel, e.NewValue as OverlayLiveViewModel);
        }
        private static SolidColorBrush Solid(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
        private void Attach(OverlayLiveViewModel? oldVm, OverlayLiveViewModel? newVm)
        {
            if (oldVm != null) oldVm.PropertyChanged -= Changed;
            _live = newVm;
            if (_live != null) _live.PropertyChanged += Changed;
            InvalidateVisual();
        }
        private void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Radar properties and each applied telemetry frame (which moves the lamp pulse) trigger
            // a repaint, and it is queued at Render priority because PropertyChanged may come from
            // another thread.
            if (e.PropertyName is nameof(OverlayLiveViewModel.RadarLeftActive) or nameof(OverlayLiveViewModel.RadarRightActive) or nameof(OverlayLiveViewModel.RadarLeftTwoCars) or nameof(OverlayLiveViewModel.RadarRightTwoCars) or nameof(OverlayLiveViewModel.RadarDataAvailable) or nameof(OverlayLiveViewModel.DashFrameSequence))
                Dispatcher.BeginInvoke(new Action(InvalidateVisual), System.Windows.Threading.DispatcherPriority.Render);
        }
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            var active = _live != null && (_left ? _live.RadarLeftActive : _live.RadarRightActive);
            var two = _live != null && (_left ? _live.RadarLeftTwoCars : _live.RadarRightTwoCars);
            // Geometry is computed as if the element were at least 58×108, so a smaller element
            // still lays out the same shapes, and they overflow its bounds.
            var w = Math.Max(58, ActualWidth);
            var h = Math.Max(108, ActualHeight);
            var orange = Color.FromRgb(0xFF,0x55,0x00);
            var white = Color.FromRgb(0xF5,0xF6,0xF6);
            var alert = two ? Color.FromRgb(0xE0,0x52,0x4D) : orange;
            var off = Color.FromRgb(0x31,0xC5,0x6B);
            var clear = Color.FromRgb(0x8B,0x91,0x97);
            // The outer rectangle is inset by 0.75 on every side so the 0.75 px border stroke
            // stays inside the drawing area.
            var outer = new Rect(.75, .75, Math.Max(1, w - 1.5), Math.Max(1, h - 1.5));
            var glass = new RadialGradientBrush { Center = new Point(.5, .38), GradientOrigin = new Point(.5, .38), RadiusX = .82, RadiusY = .98 };
            glass.GradientStops.Add(new GradientStop(Color.FromArgb(218,10,12,14),0));
            glass.GradientStops.Add(new GradientStop(Color.FromArgb(198,10,12,14),.68));
            glass.GradientStops.Add(new GradientStop(Color.FromArgb(126,10,12,14),1));
            dc.DrawRoundedRectangle(glass, new Pen(new SolidColorBrush(Color.FromArgb(108,105,111,118)), .75), outer, 9, 9);
            // A 27 px header band under the title text; the thin bar drawn next starts at x 0 as a
            // left-edge accent.
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(205,15,18,21)), null, new Rect(1.5, 1.5, Math.Max(1, w - 3), 27), 8, 8);
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(220,orange.R,orange.G,orange.B)), null, new Rect(0, 7, 2.5, 15));
            var title = new FormattedText("ALVINIA", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Bahnschrift SemiCondensed"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 7.4 * TextScale, new SolidColorBrush(orange), 1.0);
            dc.DrawText(title, new Point(9, 8));
            var side = new FormattedText("• " + (_left ? "LEFT" : "RIGHT"), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Bahnschrift SemiCondensed"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 7.4 * TextScale, new SolidColorBrush(white), 1.0);
            dc.DrawText(side, new Point(42, 8));
            // The lamp track starts 36 below the top and leaves 14 at the bottom for the state
            // text. For example, h 158 gives 158 − 36 − 14 = 108, and the result never goes below
            // 58.
            const double top = 36, bottom = 14; var availableHeight = Math.Max(58, h - top - bottom);
            // The track width is 48% of w, clamped to 30–46; at the default width of 84 it is
            // 40.32.
            var trackWidth = Math.Clamp(w * .48, 30, 46);
            var track = new Rect((w - trackWidth) / 2, top, trackWidth, availableHeight);
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(232,4,5,6)), new Pen(new SolidColorBrush(Color.FromArgb(150,95,101,108)),.7), track, 8, 8);
            // Continuing w 84, h 158: trackWidth × 0.20 = 8.06 and 108 × 0.095 = 10.26. The
            // smaller, 8.06, already lies within 5.5–9, so the radius is 8.06.
            var radius = Math.Clamp(Math.Min(trackWidth * .20, availableHeight * .095), 5.5, 9.0);
            // Spacing = max(8.06 × 2.65 = 21.37, 108 × 0.26 = 28.08) = 28.08. Starting one spacing
            // above the track centre (36 + 54 = 90) places the lamps at 61.92, 90 and 118.08, with
            // the middle lamp centred.
            var spacing = Math.Max(radius * 2.65, availableHeight * .26);
            var first = track.Top + track.Height / 2 - spacing;
            // The pulse is driven by the wall-clock millisecond and advances with each telemetry
            // frame's repaint; phase stays in 0.58–1.0. Example: at 125 ms, sin(0.5π)
            // = 1 gives phase 1.0, and at 250 ms, sin(π) = 0 gives 0.58.
            var phase = 0.58 + 0.42 * Math.Abs(Math.Sin(DateTime.UtcNow.Millisecond / 1000.0 * Math.PI * 4));
            for (var i = 0; i < 3; i++)
            {
                var y = first + i * spacing;
                // The dark outer ring at 1.55× radius is drawn for every lamp whatever the state.
                // Active lamps then add a glow, a core and a highlight on top.
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(238,18,20,22)), new Pen(new SolidColorBrush(Color.FromArgb(175,100,106,112)),.7), new Point(w / 2, y), radius * 1.55, radius * 1.55);
                if (active)
                {
                    // Phase 0.58–1.0 gives glow alpha 45–78 and core alpha 242–255, so the byte
                    // casts stay in range; at phase 1 the core reaches exactly 255.
                    dc.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(78*phase),alert.R,alert.G,alert.B)), null, new Point(w/2,y), radius*1.35,radius*1.35);
                    dc.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(225+30*phase),alert.R,alert.G,alert.B)), null,new Point(w/2,y), radius,radius);
                    dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(125,255,255,255)), null,new Point(w/2-radius*.28,y-radius*.34), radius*.18,radius*.18);
                }
                else
                {
                    dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(72,clear.R,clear.G,clear.B)), null, new Point(w/2,y), radius,radius);
                }
            }
            // "2 CARS" outranks "ALERT". The text alpha depends only on active, so two cars
            // without active shows "2 CARS" dimmed at alpha 155 beside clear lamps.
            var stateText = two ? "2 CARS" : active ? "ALERT" : "CLEAR";
            var stateColor = two ? alert : active ? alert : off;
            var state = new FormattedText(stateText, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Bahnschrift SemiCondensed"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 7.2 * TextScale, new SolidColorBrush(Color.FromArgb(active ? (byte)235 : (byte)155, stateColor.R, stateColor.G, stateColor.B)), 1.0);
            // Centred horizontally, with the top of the text 11.5 above the bottom edge, inside
            // the 14 px reserved under the track.
            dc.DrawText(state, new Point((w - state.Width) / 2, h - 11.5));
        }
    }
    /// <summary>
    /// The minimum window size of 62×118 stays above the indicator's 58×108 drawing floor.
    /// </summary>
    public sealed class RadarLeftWarningWindow : OverlayWindowBase
    {
        public RadarLeftWarningWindow()
        {
            OverlayKey = "RadarLeftWarning";
            Width = 84; Height = 158; MinWidth = 62; MinHeight = 118;
            Content = new RadarSideIndicator(true);
        }
    }
    public sealed class RadarRightWarningWindow : OverlayWindowBase
    {
        public RadarRightWarningWindow()
        {
            OverlayKey = "RadarRightWarning";
            Width = 84; Height = 158; MinWidth = 62; MinHeight = 118;
            Content = new RadarSideIndicator(false);
        }
    }
    /// <summary>
    /// Each single-line window differs only in its key, its sizes and the module handed to
    /// AlviniaRaceHud.
    /// </summary>
    public sealed class InputsOverlayWindow : OverlayWindowBase
    { public InputsOverlayWindow() { OverlayKey="Inputs"; Width=265; Height=190; Content=new AlviniaRaceHud(AlviniaOverlayModule.Inputs); } }
    public sealed class DeltaOverlayWindow : OverlayWindowBase
    { public DeltaOverlayWindow() { OverlayKey="Delta"; Width=245; Height=132; Content=new AlviniaRaceHud(AlviniaOverlayModule.Delta); } }
    public sealed class RpmOverlayWindow : OverlayWindowBase
    { public RpmOverlayWindow() { OverlayKey="Rpm"; Width=485; Height=92; Content=new AlviniaRaceHud(AlviniaOverlayModule.Rpm); } }
    public sealed class SpeedometerOverlayWindow : OverlayWindowBase
    { public SpeedometerOverlayWindow() { OverlayKey="Speedometer"; Width=330; Height=205; MinWidth=285; MinHeight=185; Content=new AlviniaRaceHud(AlviniaOverlayModule.Speedometer); } }
    public sealed class SessionOverlayWindow : OverlayWindowBase
    { public SessionOverlayWindow() { OverlayKey="Session"; Width=285; Height=140; Content=new AlviniaRaceHud(AlviniaOverlayModule.Session); } }
    public sealed class RelativeOverlayWindow : OverlayWindowBase
    { public RelativeOverlayWindow() { OverlayKey="Relative"; Width=285; Height=225; Content=new AlviniaRaceHud(AlviniaOverlayModule.Relative); } }
    public sealed class StandingsOverlayWindow : OverlayWindowBase
    { public StandingsOverlayWindow() { OverlayKey="Standings"; Width=315; Height=255; Content=new AlviniaRaceHud(AlviniaOverlayModule.Standings); } }
    /// <summary>
    /// Green shows a short opacity pulse, then fades out after 10 s. Flags that match the flashing
    /// list stay fully visible. Any other flag stays visible for 10 s and then fades. In edit mode
    /// the window is shown at full opacity and flag changes are ignored.
    /// </summary>
    public sealed class FlagsOverlayWindow : OverlayWindowBase
    {
        private readonly AlviniaRaceHud _hud = new(AlviniaOverlayModule.Flags);
        /// <summary>
        /// The green timer lives for the window's lifetime and is restarted. A new hold timer is
        /// created for each non-green, non-flashing flag, and only the latest one is kept for
        /// stopping.
        /// </summary>
        private readonly DispatcherTimer _greenHideTimer;
        private DispatcherTimer? _holdTimer;
        private OverlayLiveViewModel? _live;

        public FlagsOverlayWindow()
        {
            OverlayKey = "Flags";
            Width = 225; Height = 96;
            Content = _hud;
            _greenHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            // The tick re-checks edit mode and the current flag, so it fades only if the flag is
            // still green when the 10 s elapse.
            _greenHideTimer.Tick += (_, _) =>
            {
                _greenHideTimer.Stop();
                if (!EditMode && IsGreen(_live?.Flag)) FadeTo(0, .75);
            };
            DataContextChanged += (_, e) => Attach(e.OldValue as OverlayLiveViewModel, e.NewValue as OverlayLiveViewModel);
        }

        /// <summary>
        /// Entering edit mode stops the green timer and shows the panel. A pending hold timer keeps
        /// running, but its tick checks EditMode. Leaving edit mode re-applies the current flag,
        /// which restarts its timers from zero.
        /// </summary>
        public override void SetEditMode(bool edit)
        {
            base.SetEditMode(edit);
            if (edit)
            {
                _greenHideTimer.Stop();
                // Clearing the animation is required before setting Opacity. Otherwise a held fade
                // keeps overriding the local value at 0.
                BeginAnimation(OpacityProperty, null);
                Opacity = 1;
                return;
            }
            ApplyFlagBehavior(_live?.Flag);
        }
        private void Attach(OverlayLiveViewModel? oldVm, OverlayLiveViewModel? newVm)
        {
            if (oldVm != null) oldVm.PropertyChanged -= LiveChanged;
            _live = newVm;
            if (_live != null) _live.PropertyChanged += LiveChanged;
            // Applying the flag immediately means a newly attached view model's current flag takes
            // effect without waiting for a change.
            ApplyFlagBehavior(_live?.Flag);
        }
        private void LiveChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Marshalled to the dispatcher because timers and BeginAnimation need the UI thread,
            // and PropertyChanged may arrive from another thread.
            if (e.PropertyName == nameof(OverlayLiveViewModel.Flag)) Dispatcher.BeginInvoke(new Action(() => ApplyFlagBehavior(_live?.Flag)));
        }
        private void ApplyFlagBehavior(string? flag)
        {
            // Flag changes during edit mode are dropped here; SetEditMode(false) applies whatever
            // flag is current then.
            if (EditMode) return;
            _greenHideTimer.Stop();
            _holdTimer?.Stop();
            BeginAnimation(OpacityProperty, null);
            Opacity = 1;
            // A null flag counts as green.
            var value = flag ?? "GREEN";
            if (IsGreen(value))
            {
                // The pulse goes 1 → 0.68 in 260 ms, reverses, and runs twice, so it lasts about
                // 1040 ms. Because of AutoReverse it ends back at 1.
                var pulse = new DoubleAnimation(1, .68, TimeSpan.FromMilliseconds(260))
                {
                    AutoReverse = true,
                    RepeatBehavior = new RepeatBehavior(2)
                };
                BeginAnimation(OpacityProperty, pulse);
                _greenHideTimer.Start();
                return;
            }
            // A flashing flag stays at full opacity with no timer, until the flag changes again.
            if (IsFlashingFlag(value))
            {
                BeginAnimation(OpacityProperty, null);
                Opacity = 1;
                return;
            }
            // For example, a "WHITE" flag stays visible for 10 s and then fades over 0.8 s. The
            // previous hold timer was already stopped above.
            var hold = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            hold.Tick += (_, _) => { hold.Stop(); if (!EditMode) FadeTo(0, .80); };
            hold.Start();
            _holdTimer = hold;
        }
        private void FadeTo(double target, double seconds)
        {
            // FillBehavior.HoldEnd keeps the faded value once the fade ends; the next flag change
            // or edit mode clears the animation and shows the panel again.
            var fade = new DoubleAnimation(target, TimeSpan.FromSeconds(seconds)) { FillBehavior = FillBehavior.HoldEnd };
            BeginAnimation(OpacityProperty, fade);
        }
        private static bool IsFlashingFlag(string flag)
        {
            // The match is exact after trimming and upper-casing, so " yellow " matches but a
            // string like "YELLOW WAVING" does not.
            var value = (flag ?? string.Empty).Trim().ToUpperInvariant();
            return value == "YELLOW" || value == "RED" || value == "BLUE" || value == "BLACK FLAG" || value == "MEATBALL" || value == "DISQUALIFIED";
        }
        /// <summary>
        /// Any text containing GREEN counts, as does a blank flag. Green is tested before the
        /// flashing list, so it always wins.
        /// </summary>
        private static bool IsGreen(string? flag) => string.IsNullOrWhiteSpace(flag) || flag.Contains("GREEN", StringComparison.OrdinalIgnoreCase);
    }
    public sealed class ConditionsOverlayWindow : OverlayWindowBase
    { public ConditionsOverlayWindow() { OverlayKey="Conditions"; Width=245; Height=145; Content=new AlviniaRaceHud(AlviniaOverlayModule.Conditions); } }
    public sealed class FuelOverlayWindow : OverlayWindowBase
    { public FuelOverlayWindow() { OverlayKey="Fuel"; Width=220; Height=155; Content=new AlviniaRaceHud(AlviniaOverlayModule.Fuel); } }
    public sealed class SteeringOverlayWindow : OverlayWindowBase
    { public SteeringOverlayWindow() { OverlayKey="Steering"; Width=275; Height=105; Content=new AlviniaRaceHud(AlviniaOverlayModule.Steering); } }
    /// <summary>
    /// The track map and pit box windows host dedicated controls instead of AlviniaRaceHud.
    /// </summary>
    public sealed class TrackMapOverlayWindow : OverlayWindowBase
    { public TrackMapOverlayWindow() { OverlayKey="TrackMap"; Width=226; Height=192; MinWidth=180; MinHeight=155; Content=new AlviniaRaceTrackMap(); } }
    public sealed class ProximityOverlayWindow : OverlayWindowBase
    { public ProximityOverlayWindow() { OverlayKey="Proximity"; Width=235; Height=135; MinWidth=165; MinHeight=105; Content=new AlviniaRaceHud(AlviniaOverlayModule.Proximity); } }
    public sealed class AdvancedPanelOverlayWindow : OverlayWindowBase
    { public AdvancedPanelOverlayWindow() { OverlayKey="AdvancedPanel"; Width=300; Height=112; MinWidth=260; MinHeight=98; Content=new AlviniaRaceHud(AlviniaOverlayModule.AdvancedPanel); } }
    public sealed class RaceInfoPanelOverlayWindow : OverlayWindowBase
    { public RaceInfoPanelOverlayWindow() { OverlayKey="RaceInfoPanel"; Width=270; Height=220; MinWidth=220; MinHeight=195; Content=new AlviniaRaceHud(AlviniaOverlayModule.RaceInfoPanel); } }
    public sealed class AroundMeOverlayWindow : OverlayWindowBase
    { public AroundMeOverlayWindow() { OverlayKey="AroundMe"; Width=315; Height=190; MinWidth=255; MinHeight=150; Content=new AlviniaRaceHud(AlviniaOverlayModule.AroundMe); } }
    public sealed class InCarAdjustmentsOverlayWindow : OverlayWindowBase
    { public InCarAdjustmentsOverlayWindow() { OverlayKey="InCarAdjustments"; Width=282; Height=230; MinWidth=245; MinHeight=170; Content=new AlviniaRaceHud(AlviniaOverlayModule.InCarAdjustments); } }
    public sealed class BlackBoxOverlayWindow : OverlayWindowBase
    { public BlackBoxOverlayWindow() { OverlayKey="BlackBox"; Width=390; Height=380; MinWidth=320; MinHeight=250; Content=new AlviniaRaceHud(AlviniaOverlayModule.BlackBox); } }
    public sealed class CarDamageOverlayWindow : OverlayWindowBase
    { public CarDamageOverlayWindow() { OverlayKey="CarDamage"; Width=410; Height=325; MinWidth=345; MinHeight=259; Content=new AlviniaRaceHud(AlviniaOverlayModule.CarDamage); } }
    public sealed class PitBoxOverlayWindow : OverlayWindowBase
    { public PitBoxOverlayWindow() { OverlayKey="PitBox"; Width=270; Height=275; MinWidth=240; MinHeight=250; Content=new PitBoxPanel(); } }
}
