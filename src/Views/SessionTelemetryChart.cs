/*
 * Draws a recorded session's telemetry as four stacked panels: pace across the completed laps,
 * then speed, driver inputs and RPM with gear for one lap. Session and Lap are dependency
 * properties marked AffectsRender, so assigning either one redraws the control through OnRender.
 * OnRender wraps RenderCore and falls back to a framed message if drawing throws. Each lap lane
 * takes at most 420 samples from Downsample, maps them into a PlotRect with ScaleY and strokes
 * them with DrawPolyline. Speeds are stored in mph and are multiplied into km/h when the saved
 * settings choose Kph.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using SelreFen.Models;

namespace SelreFen.Views;

public sealed class SessionTelemetryChart : FrameworkElement
{
    /// <summary>
    /// AffectsRender invalidates the visual when a different record is assigned, which is what
    /// makes OnRender run again.
    /// </summary>
    public static readonly DependencyProperty SessionProperty =
        DependencyProperty.Register(nameof(Session), typeof(SessionRecord), typeof(SessionTelemetryChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LapProperty =
        DependencyProperty.Register(nameof(Lap), typeof(LapRecord), typeof(SessionTelemetryChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly Brush BackgroundBrush = Frozen(Color.FromRgb(8, 10, 12));
    private static readonly Brush PanelBrush = Frozen(Color.FromRgb(14, 17, 20));
    private static readonly Brush GridBrush = Frozen(Color.FromArgb(36, 255, 255, 255));
    private static readonly Brush BorderBrush = Frozen(Color.FromArgb(68, 255, 255, 255));
    private static readonly Brush WhiteBrush = Frozen(Color.FromRgb(241, 243, 246));
    private static readonly Brush MutedBrush = Frozen(Color.FromRgb(123, 131, 141));
    private static readonly Brush OrangeBrush = Frozen(Color.FromRgb(255, 85, 0));
    private static readonly Brush GreenBrush = Frozen(Color.FromRgb(65, 211, 118));
    private static readonly Brush BrakeBrush = Frozen(Color.FromRgb(226, 76, 76));
    private static readonly Brush SteeringBrush = Frozen(Color.FromRgb(76, 180, 220));
    /// <summary>
    /// Read once, when the chart instance is constructed; Kph switches the speed header and the
    /// speed lane to km/h, and any other unit keeps mph.
    /// </summary>
    private readonly bool _metricSpeed = new Services.AppSettingsService().Current.SpeedUnit == SpeedUnit.Kph;

    public SessionRecord? Session
    {
        get => (SessionRecord?)GetValue(SessionProperty);
        set => SetValue(SessionProperty, value);
    }

    public LapRecord? Lap
    {
        get => (LapRecord?)GetValue(LapProperty);
        set => SetValue(LapProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        try
        {
            RenderCore(dc);
        }
        catch (Exception exception)
        {
            // Whatever RenderCore drew before the failure is painted over by the full-size
            // background, so only the message shows.
            App.WriteDiagnostic($"Session telemetry graph render skipped: {exception.Message}");
            var fallbackRect = new Rect(0.5, 0.5, Math.Max(0, ActualWidth - 1), Math.Max(0, ActualHeight - 1));
            dc.DrawRoundedRectangle(BackgroundBrush, new Pen(BorderBrush, 1), fallbackRect, 12, 12);
            DrawCentered(dc, "Telemetry graph unavailable for this recorded session.", fallbackRect);
        }
    }

    private void RenderCore(DrawingContext dc)
    {
        // The half-pixel offset and 1px shrink keep the 1px border on pixel boundaries, and
        // Math.Max stops a negative size before layout, when ActualWidth is 0.
        var full = new Rect(0.5, 0.5, Math.Max(0, ActualWidth - 1), Math.Max(0, ActualHeight - 1));
        dc.DrawRoundedRectangle(BackgroundBrush, new Pen(BorderBrush, 1), full, 12, 12);

        var session = Session;
        if (session == null || session.LapRecords.Count == 0)
        {
            DrawCentered(dc, "No visual telemetry was recorded for this session.", full);
            return;
        }

        // Without an explicit Lap, the fastest lap with a positive time is used, falling back to
        // the first lap when no time is positive; for times 0, 92.4 and 90.1 it picks 90.1.
        var lap = Lap ?? session.LapRecords.Where(x => x.LapTime > 0).OrderBy(x => x.LapTime).FirstOrDefault()
                      ?? session.LapRecords.FirstOrDefault();
        // The 28 is the 14px margin above and below and the 30 is three 10px gaps; with
        // ActualHeight 600 the chart is 542, pace 124.66 and each lane 139.11, and the 300 floor
        // can push the panels past a short control.
        var chartHeight = Math.Max(300, ActualHeight - 28 - 30);
        var paceHeight = chartHeight * .23;
        var laneHeight = (chartHeight - paceHeight) / 3;
        var width = Math.Max(120, ActualWidth - 28);

        var paceRect = new Rect(14, 14, width, paceHeight);
        var speedRect = new Rect(14, paceRect.Bottom + 10, width, laneHeight);
        var inputsRect = new Rect(14, speedRect.Bottom + 10, width, laneHeight);
        var rpmRect = new Rect(14, inputsRect.Bottom + 10, width, laneHeight);

        DrawPanel(dc, paceRect, "LAP PACE", "Completed laps · lower is faster");
        DrawLapPace(dc, paceRect, session);

        // Without a lap only the pace panel is drawn and the three lap lanes stay empty.
        if (lap == null) return;
        // 1.609344 is the number of kilometres in a mile.
        var speedScale = _metricSpeed ? 1.609344 : 1;
        var speedUnit = _metricSpeed ? "km/h" : "mph";
        DrawPanel(dc, speedRect, $"LAP {lap.LapNumber} · SPEED", $"{lap.AverageSpeedMph * speedScale:0.0} avg · {lap.MaxSpeedMph * speedScale:0.0} max {speedUnit}");
        DrawSpeed(dc, speedRect, lap);

        DrawPanel(dc, inputsRect, $"LAP {lap.LapNumber} · DRIVER INPUTS", "");
        DrawInputs(dc, inputsRect, lap);

        // DefaultIfEmpty keeps Max from throwing on a lap without telemetry, so the header then
        // reads 0 peak rpm.
        var peakRpm = lap.Telemetry.Select(x => x.Rpm).DefaultIfEmpty(0).Max();
        DrawPanel(dc, rpmRect, $"LAP {lap.LapNumber} · RPM / GEAR", $"{peakRpm:N0} peak rpm");
        DrawRpm(dc, rpmRect, lap);
    }

    private static void DrawPanel(DrawingContext dc, Rect rect, string title, string subtitle)
    {
        dc.DrawRoundedRectangle(PanelBrush, new Pen(BorderBrush, 1), rect, 9, 9);
        DrawText(dc, title, 10.2, WhiteBrush, rect.Left + 11, rect.Top + 8, FontWeights.Bold);
        if (!string.IsNullOrWhiteSpace(subtitle))
            DrawRight(dc, subtitle, 8.5, MutedBrush, rect.Right - 11, rect.Top + 9, FontWeights.Normal);

        // The grid uses three horizontal lines that quarter the plot and five vertical lines that
        // split it into sixths.
        var plot = PlotRect(rect);
        for (var i = 1; i < 4; i++)
        {
            var y = plot.Top + plot.Height * i / 4;
            dc.DrawLine(new Pen(GridBrush, 1), new Point(plot.Left, y), new Point(plot.Right, y));
        }

        for (var i = 1; i < 6; i++)
        {
            var x = plot.Left + plot.Width * i / 6;
            dc.DrawLine(new Pen(GridBrush, 1), new Point(x, plot.Top), new Point(x, plot.Bottom));
        }
    }

    /// <summary>
    /// Leaves 11px at each side, 29px at the top for the header text and 10px at the bottom; both
    /// sizes are kept at least 1.
    /// </summary>
    private static Rect PlotRect(Rect panel) => new(panel.Left + 11, panel.Top + 29, Math.Max(1, panel.Width - 22), Math.Max(1, panel.Height - 39));

    private static void DrawLapPace(DrawingContext dc, Rect panel, SessionRecord session)
    {
        // Laps without a positive time are left out, and ordering by lap number makes x follow the
        // order in which the laps were driven.
        var laps = session.LapRecords.Where(x => x.LapTime > 0).OrderBy(x => x.LapNumber).ToList();
        if (laps.Count == 0) return;
        var plot = PlotRect(panel);
        var min = laps.Min(x => x.LapTime);
        var max = laps.Max(x => x.LapTime);
        // When every time is equal the range is widened to one second so ScaleY has a span; the
        // padding is then 15% of the range but at least 0.2 s, so 90 to 92 becomes 89.7 to 92.3.
        if (Math.Abs(max - min) < 0.001) max = min + 1;
        var pad = Math.Max(0.2, (max - min) * .15);
        min -= pad;
        max += pad;

        var points = new List<Point>(laps.Count);
        for (var i = 0; i < laps.Count; i++)
        {
            // A single lap sits in the middle; otherwise the laps are spread evenly from the left
            // edge to the right edge.
            var x = laps.Count == 1 ? plot.Left + plot.Width / 2 : plot.Left + plot.Width * i / (laps.Count - 1.0);
            points.Add(new Point(x, ScaleY(laps[i].LapTime, min, max, plot)));
        }

        DrawPolyline(dc, points, OrangeBrush, 2.1);
        var bestTime = laps.Min(x => x.LapTime);
        for (var i = 0; i < laps.Count; i++)
        {
            // Every lap within half a millisecond of the best time gets the larger green dot, so
            // ties are all marked.
            var best = Math.Abs(laps[i].LapTime - bestTime) < 0.0005;
            dc.DrawEllipse(best ? GreenBrush : OrangeBrush, null, points[i], best ? 4 : 2.8, best ? 4 : 2.8);
            // With more than 14 laps only the first, last and best laps are labelled, to keep the
            // labels from overlapping.
            if (laps.Count <= 14 || i == 0 || i == laps.Count - 1 || best)
                DrawText(dc, $"L{laps[i].LapNumber}", 7, MutedBrush, points[i].X - 7, plot.Bottom + 1, FontWeights.SemiBold);
        }

        DrawRight(dc, "BEST " + FormatLap(bestTime), 8, GreenBrush, plot.Right, plot.Bottom - 12, FontWeights.Bold);
    }

    private void DrawSpeed(DrawingContext dc, Rect panel, LapRecord lap)
    {
        var samples = Downsample(lap.Telemetry, 420);
        if (samples.Count < 2) { DrawNoTrace(dc, panel, "No high-frequency speed trace for this lap."); return; }
        var plot = PlotRect(panel);
        var scale = _metricSpeed ? 1.609344 : 1;
        // The top of the axis leaves 8% headroom above the fastest sample and never drops below 20
        // mph or 32 km/h, so an almost stationary trace does not fill the lane.
        var max = Math.Max(_metricSpeed ? 32 : 20, samples.Max(x => x.SpeedMph) * scale * 1.08);
        var points = new List<Point>(samples.Count);
        for (var i = 0; i < samples.Count; i++)
        {
            var x = plot.Left + plot.Width * i / (samples.Count - 1.0);
            points.Add(new Point(x, ScaleY(samples[i].SpeedMph * scale, 0, max, plot)));
        }
        DrawPolyline(dc, points, WhiteBrush, 1.8);
        DrawText(dc, $"{max:0} {(_metricSpeed ? "km/h" : "mph")}", 7, MutedBrush, plot.Left, plot.Top - 1, FontWeights.Normal);
    }

    private static void DrawInputs(DrawingContext dc, Rect panel, LapRecord lap)
    {
        var samples = Downsample(lap.Telemetry, 420);
        if (samples.Count < 2) { DrawNoTrace(dc, panel, "No high-frequency input trace for this lap."); return; }
        var plot = PlotRect(panel);
        var throttle = new List<Point>(samples.Count);
        var brake = new List<Point>(samples.Count);
        var steering = new List<Point>(samples.Count);
        // Steering is divided by its largest absolute value and moved from -1..1 to 0..1, so
        // straight ahead sits mid-lane; -0.25 with a peak of 0.5 gives (-0.5 + 1) / 2 = 0.25, a
        // quarter of the way up.
        var maxSteer = samples.Select(x => Math.Abs(x.Steering)).DefaultIfEmpty(1).Max();
        if (maxSteer < .001) maxSteer = 1;

        for (var i = 0; i < samples.Count; i++)
        {
            var x = plot.Left + plot.Width * i / (samples.Count - 1.0);
            throttle.Add(new Point(x, ScaleY(Math.Clamp(samples[i].Throttle, 0, 1), 0, 1, plot)));
            brake.Add(new Point(x, ScaleY(Math.Clamp(samples[i].Brake, 0, 1), 0, 1, plot)));
            var steer = (samples[i].Steering / maxSteer + 1) / 2;
            steering.Add(new Point(x, ScaleY(Math.Clamp(steer, 0, 1), 0, 1, plot)));
        }

        DrawPolyline(dc, throttle, GreenBrush, 1.7);
        DrawPolyline(dc, brake, BrakeBrush, 1.7);
        DrawPolyline(dc, steering, SteeringBrush, 1.25);
        // The legend starts 190px in from the right edge but never closer than 150px to the plot's
        // left edge, so it stays clear of the title.
        var x0 = Math.Max(plot.Left + 150, plot.Right - 190);
        Legend(dc, x0, panel.Top + 9, GreenBrush, "THROTTLE");
        Legend(dc, x0 + 72, panel.Top + 9, BrakeBrush, "BRAKE");
        Legend(dc, x0 + 126, panel.Top + 9, SteeringBrush, "STEER");
    }

    private static void DrawRpm(DrawingContext dc, Rect panel, LapRecord lap)
    {
        var samples = Downsample(lap.Telemetry, 420);
        if (samples.Count < 2) { DrawNoTrace(dc, panel, "No high-frequency RPM trace for this lap."); return; }
        var plot = PlotRect(panel);
        // The 1000 floor keeps a lap with very low RPM from being stretched to the full lane
        // height.
        var max = Math.Max(1000, samples.Max(x => x.Rpm) * 1.08);
        var points = new List<Point>(samples.Count);
        for (var i = 0; i < samples.Count; i++)
        {
            var x = plot.Left + plot.Width * i / (samples.Count - 1.0);
            points.Add(new Point(x, ScaleY(samples[i].Rpm, 0, max, plot)));
        }
        DrawPolyline(dc, points, OrangeBrush, 1.8);

        // Starting from null marks the first sample's gear; after that a tick and label appear
        // only where the gear changes.
        int? lastGear = null;
        for (var i = 0; i < samples.Count; i++)
        {
            if (lastGear == samples[i].Gear) continue;
            lastGear = samples[i].Gear;
            var x = plot.Left + plot.Width * i / Math.Max(1, samples.Count - 1.0);
            dc.DrawLine(new Pen(BorderBrush, 1), new Point(x, plot.Bottom - 9), new Point(x, plot.Bottom));
            DrawText(dc, GearText(samples[i].Gear), 7, MutedBrush, x + 2, plot.Bottom - 11, FontWeights.Bold);
        }
    }

    private static void DrawNoTrace(DrawingContext dc, Rect panel, string message)
    {
        var plot = PlotRect(panel);
        DrawCentered(dc, message, plot);
    }

    /// <summary>
    /// Picks samples at evenly spaced indices rather than averaging them, so a short spike can be
    /// skipped; 1000 samples give a stride of about 2.381, so i = 1 reads index 2 and i = 419 reads
    /// index 997.
    /// </summary>
    private static List<TelemetrySample> Downsample(IReadOnlyList<TelemetrySample> source, int maxPoints)
    {
        // When the source fits, a new list is returned, so callers get a List whatever the source
        // type is.
        if (source.Count <= maxPoints) return source.ToList();
        var result = new List<TelemetrySample>(maxPoints);
        var stride = source.Count / (double)maxPoints;
        for (var i = 0; i < maxPoints; i++)
            result.Add(source[Math.Min(source.Count - 1, (int)Math.Floor(i * stride))]);
        return result;
    }

    private static double ScaleY(double value, double min, double max, Rect rect)
    {
        // WPF y grows downward, so min maps to the bottom edge; out-of-range values are clamped to
        // the edges, and an empty range puts everything on the bottom.
        if (max <= min) return rect.Bottom;
        var ratio = Math.Clamp((value - min) / (max - min), 0, 1);
        return rect.Bottom - rect.Height * ratio;
    }

    private static void DrawPolyline(DrawingContext dc, IReadOnlyList<Point> points, Brush brush, double thickness)
    {
        // One point cannot form a line, so nothing is drawn; each polyline is a single open,
        // unfilled figure.
        if (points.Count < 2) return;
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(points[0], false, false);
            context.PolyLineTo(points.Skip(1).ToArray(), true, false);
        }
        // Freezing the finished geometry makes it read-only, so it cannot change after it is
        // handed to the drawing context.
        geometry.Freeze();
        var pen = new Pen(brush, thickness) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.DrawGeometry(null, pen, geometry);
    }

    private static void Legend(DrawingContext dc, double x, double y, Brush brush, string label)
    {
        dc.DrawRoundedRectangle(brush, null, new Rect(x, y + 3, 8, 3), 2, 2);
        DrawText(dc, label, 6.6, MutedBrush, x + 11, y, FontWeights.SemiBold);
    }

    private static void DrawText(DrawingContext dc, string value, double size, Brush brush, double x, double y, FontWeight weight)
    {
        var text = new FormattedText(
            value ?? string.Empty,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Bahnschrift"), FontStyles.Normal, weight, FontStretches.Normal),
            size,
            brush,
            1.0);
        dc.DrawText(text, new Point(x, y));
    }

    private static void DrawRight(DrawingContext dc, string value, double size, Brush brush, double right, double y, FontWeight weight)
    {
        var text = new FormattedText(
            value ?? string.Empty,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Bahnschrift"), FontStyles.Normal, weight, FontStretches.Normal),
            size,
            brush,
            1.0);
        // Moving left by the measured width, trailing spaces included, makes the text end exactly
        // at right.
        dc.DrawText(text, new Point(right - text.WidthIncludingTrailingWhitespace, y));
    }

    private static void DrawCentered(DrawingContext dc, string value, Rect rect)
    {
        var text = new FormattedText(
            value,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Bahnschrift"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
            11,
            MutedBrush,
            1.0);
        // Centering uses the measured text size; text wider than the rect starts left of it
        // instead of wrapping.
        dc.DrawText(text, new Point(rect.Left + (rect.Width - text.Width) / 2, rect.Top + (rect.Height - text.Height) / 2));
    }

    private static string FormatLap(double seconds)
    {
        // Times of zero or less show a dash; 83.456 s becomes 1:23.456, while 58.2 s, under a
        // minute, becomes 58.200.
        if (seconds <= 0) return "—";
        var span = TimeSpan.FromSeconds(seconds);
        return span.TotalMinutes >= 1 ? span.ToString("m\\:ss\\.fff") : $"{seconds:0.000}";
    }

    /// <summary>
    /// Negative gears show as R and zero as N.
    /// </summary>
    private static string GearText(int gear) => gear < 0 ? "R" : gear == 0 ? "N" : gear.ToString(CultureInfo.InvariantCulture);

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen brushes are immutable, so the static instances can be shared by every chart
        // instance.
        brush.Freeze();
        return brush;
    }
}
