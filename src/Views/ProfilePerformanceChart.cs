/*
 * Draws a two-panel timeline of session records straight onto the element in OnRender, with no
 * child visuals. Each assignment to Sessions triggers a redraw. RenderCore sorts the records by
 * date, draws the outer frame, then splits the height into a finishing-position panel above an
 * incident panel. DrawPanel draws each panel's frame, titles and grid, and the two series methods
 * map records into the shared Plot inset using common polyline and text helpers. Any exception
 * during rendering falls back to a framed message, so the host keeps a stable area.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using SelreFen.Models;

namespace SelreFen.Views;

/// <summary>
/// Compact two-panel performance timeline with explicit labels, drawn directly on the element.
/// </summary>
public sealed class ProfilePerformanceChart : FrameworkElement
{
    /// <summary>
    /// Typed as object so any value can be bound, but only an IEnumerable&lt;SessionRecord&gt; is
    /// drawn; anything else, including null, shows the empty-history message.
    /// </summary>
    public static readonly DependencyProperty SessionsProperty =
        DependencyProperty.Register(nameof(Sessions), typeof(object), typeof(ProfilePerformanceChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Brushes are frozen once and shared by every instance and render pass, so WPF does no change
    /// tracking on them.
    /// </summary>
    private static readonly Brush Bg = Frozen(Color.FromRgb(10, 12, 15));
    private static readonly Brush Panel = Frozen(Color.FromRgb(15, 18, 22));
    private static readonly Brush Border = Frozen(Color.FromArgb(66, 255, 255, 255));
    private static readonly Brush Grid = Frozen(Color.FromArgb(34, 255, 255, 255));
    private static readonly Brush White = Frozen(Color.FromRgb(242, 244, 247));
    private static readonly Brush Muted = Frozen(Color.FromRgb(122, 130, 140));
    private static readonly Brush Orange = Frozen(Color.FromRgb(255, 85, 0));
    private static readonly Brush Green = Frozen(Color.FromRgb(65, 211, 118));
    private static readonly Brush Red = Frozen(Color.FromRgb(226, 76, 76));

    public object? Sessions
    {
        get => GetValue(SessionsProperty);
        set => SetValue(SessionsProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        try
        {
            RenderCore(dc);
        }
        catch (Exception ex)
        {
            // A malformed record must never crash the hosting view.
            // Draw a stable empty panel instead of leaving a blank area.
            App.WriteDiagnostic($"Profile performance chart render skipped: {ex.Message}");
            // Uses the same inset as RenderCore: the half-pixel offset puts the 1px border on
            // pixel boundaries, and Max(0, …) keeps the size non-negative before layout has given
            // the element a size.
            var safe = new Rect(.5, .5, Math.Max(0, ActualWidth - 1), Math.Max(0, ActualHeight - 1));
            dc.DrawRoundedRectangle(Bg, new Pen(Border, 1), safe, 11, 11);
            Center(dc, "Performance graph unavailable for this session history.", safe);
        }
    }

    private void RenderCore(DrawingContext dc)
    {
        var outer = new Rect(.5, .5, Math.Max(0, ActualWidth - 1), Math.Max(0, ActualHeight - 1));
        dc.DrawRoundedRectangle(Bg, new Pen(Border, 1), outer, 11, 11);
        // Sorting by Date gives left-to-right chronological order. The incident panel spaces every
        // session across the width, but the finish panel spaces only sessions with a position, so
        // the two x axes line up only when none is filtered out.
        var rows = (Sessions as IEnumerable<SessionRecord>)?.OrderBy(x => x.Date).ToList() ?? new List<SessionRecord>();
        if (rows.Count == 0)
        {
            Center(dc, "Race history graphs will build automatically as PRT records sessions.", outer);
            return;
        }
        // Each panel gets half the height left after 13px top and bottom margins and a 10px gap
        // (36 in total), with floors of 100 by 80. For example, a 400×300 element gives two
        // 374×132 panels at y=13 and y=155.
        double width = Math.Max(100, ActualWidth - 26), height = Math.Max(80, (ActualHeight - 36) / 2);
        var top = new Rect(13, 13, width, height); var bottom = new Rect(13, top.Bottom + 10, width, height);
        DrawPanel(dc, top, "FINISHING POSITION", "Lower is better");
        DrawFinish(dc, top, rows);
        DrawPanel(dc, bottom, "INCIDENT TREND", "Incidents per recorded session");
        DrawIncidents(dc, bottom, rows);
    }

    private static void DrawPanel(DrawingContext dc, Rect r, string title, string sub)
    {
        dc.DrawRoundedRectangle(Panel, new Pen(Border, 1), r, 8, 8);
        Text(dc, title, 10, White, r.Left + 11, r.Top + 8, FontWeights.Bold);
        Right(dc, sub, 8, Muted, r.Right - 11, r.Top + 9, FontWeights.Normal);
        // The grid divides the plot inset, not the whole panel, into quarters; i runs from 1 to 3,
        // so the top and bottom edges get no line.
        var p = Plot(r);
        for (int i = 1; i < 4; i++)
        {
            double y = p.Top + p.Height * i / 4;
            dc.DrawLine(new Pen(Grid, 1), new Point(p.Left, y), new Point(p.Right, y));
        }
    }

    /// <summary>
    /// Leaves 11px at each side, 29px above for the title row and 11px below; the Max(1, …) floors
    /// keep the rectangle valid when the panel is tiny.
    /// </summary>
    private static Rect Plot(Rect r) => new Rect(r.Left + 11, r.Top + 29, Math.Max(1, r.Width - 22), Math.Max(1, r.Height - 40));

    private static void DrawFinish(DrawingContext dc, Rect panel, IReadOnlyList<SessionRecord> rows)
    {
        // Records without a positive finishing position are left out of this panel; if none
        // remain, the panel shows only its frame and grid.
        var data = rows.Where(x => x.FinishingPosition > 0).ToList();
        if (data.Count == 0) return;
        // The scale bottom is one past the worst finish but never below 10, so a worst finish of
        // P3 still plots on a P1–P10 scale, while a worst of P14 gives P15.
        var p = Plot(panel); int max = Math.Max(10, data.Max(x => x.FinishingPosition) + 1);
        var pts = new List<Point>();
        for (int i = 0; i < data.Count; i++)
        {
            // Points are spaced evenly by index, not by date. A single point is centred because
            // the divisor Count-1 would be zero.
            double x = data.Count == 1 ? p.Left + p.Width / 2 : p.Left + p.Width * i / (data.Count - 1);
            // Finish is the bounded, easy-to-scan Y value. Lower position draws higher.
            double normal = (data[i].FinishingPosition - 1.0) / Math.Max(1, max - 1);
            // normal is 0 for P1 and reaches 1 only at max, so P1 sits on the top edge; with max
            // 10, P4 lands a third of the way down, since (4-1)/9 = 1/3.
            double y = p.Top + normal * p.Height;
            pts.Add(new Point(x, y));
        }
        DrawPolyline(dc, pts, Orange, 2);
        for (int i = 0; i < pts.Count; i++)
        {
            // Top-five finishes get green markers. The markers are drawn after the line so they
            // sit on top of it.
            dc.DrawEllipse(data[i].FinishingPosition <= 5 ? Green : Orange, null, pts[i], 3.2, 3.2);
        }
        Text(dc, "P1", 7, Muted, p.Left, p.Top - 1, FontWeights.Normal);
        Text(dc, $"P{max:0}", 7, Muted, p.Left, p.Bottom - 10, FontWeights.Normal);
        Right(dc, $"BEST P{data.Min(x => x.FinishingPosition)}", 8, Green, p.Right, p.Bottom - 11, FontWeights.Bold);
    }

    private static void DrawIncidents(DrawingContext dc, Rect panel, IReadOnlyList<SessionRecord> rows)
    {
        // rows is never empty here because RenderCore returns early on zero, so Max cannot throw.
        // The scale top is one above the worst incident count, with a floor of 4; a worst of 6
        // gives a 7x scale.
        var p = Plot(panel); int max = Math.Max(4, rows.Max(x => x.Incidents) + 1);
        var pts = new List<Point>();
        for (int i = 0; i < rows.Count; i++)
        {
            double x = rows.Count == 1 ? p.Left + p.Width / 2 : p.Left + p.Width * i / (rows.Count - 1);
            // Zero incidents sit on the bottom edge. Clamp keeps a negative count from dropping
            // below the plot, and max always exceeds every count.
            double y = p.Bottom - p.Height * Math.Clamp(rows[i].Incidents / (double)max, 0, 1);
            pts.Add(new Point(x, y));
        }
        DrawPolyline(dc, pts, Red, 1.8);
        for (int i = 0; i < pts.Count; i++)
        {
            dc.DrawEllipse(rows[i].Incidents == 0 ? Green : Red, null, pts[i], 3.0, 3.0);
        }
        Text(dc, $"{max}x", 7, Muted, p.Left, p.Top - 1, FontWeights.Normal);
        Text(dc, "0x", 7, Muted, p.Left, p.Bottom - 10, FontWeights.Normal);
        // The label counts zero-incident sessions across all sorted records, not only those shown
        // in the finish panel.
        Right(dc, $"{rows.Count(x => x.Incidents == 0)} CLEAN", 8, Green, p.Right, p.Bottom - 11, FontWeights.Bold);
    }

    private static void DrawPolyline(DrawingContext dc, IReadOnlyList<Point> points, Brush brush, double thickness)
    {
        // A line needs at least two points; with one session, only its marker is drawn.
        if (points.Count < 2) return;
        var g = new StreamGeometry();
        using (StreamGeometryContext ctx = g.Open())
        {
            // The figure is unfilled and open, so it is not closed back to the first point; the
            // stroke flag on PolyLineTo draws every segment.
            ctx.BeginFigure(points[0], false, false);
            ctx.PolyLineTo(points.Skip(1).ToArray(), true, false);
        }
        // Freezing the geometry once it is built makes it read-only before it is handed to the
        // drawing context.
        g.Freeze();
        dc.DrawGeometry(null, new Pen(brush, thickness) { StartLineCap=PenLineCap.Round, EndLineCap=PenLineCap.Round, LineJoin=PenLineJoin.Round }, g);
    }

    private static void Text(DrawingContext dc, string value, double size, Brush brush, double x, double y, FontWeight weight)
    {
        var ft = new FormattedText(value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Bahnschrift"), FontStyles.Normal, weight, FontStretches.Normal), size, brush, 1);
        dc.DrawText(ft, new Point(x, y));
    }

    private static void Right(DrawingContext dc, string value, double size, Brush brush, double right, double y, FontWeight weight)
    {
        var ft = new FormattedText(value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Bahnschrift"), FontStyles.Normal, weight, FontStretches.Normal), size, brush, 1);
        // Subtracting the measured width right-aligns the text, so it ends at the given x.
        dc.DrawText(ft, new Point(right - ft.WidthIncludingTrailingWhitespace, y));
    }

    private static void Center(DrawingContext dc, string value, Rect rect)
    {
        var ft = new FormattedText(value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Bahnschrift"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 11, Muted, 1);
        // Centres the text both ways using its measured size; text wider than rect starts left of
        // it.
        dc.DrawText(ft, new Point(rect.Left + (rect.Width - ft.Width) / 2, rect.Top + (rect.Height - ft.Height) / 2));
    }

    private static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
}
