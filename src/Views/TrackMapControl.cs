/*
 * Draws a track map panel for the TrackMapViewModel found in DataContext: the circuit outline, a
 * start/finish dot and numbered car markers placed by lap fraction. Bursts of view model property
 * changes are merged into one queued redraw, and changes to BaseMap, Points or MapReady, or a
 * resize, drop the cached pixel geometry. On render, EnsureGeometryCache rebuilds the scaled
 * outline from the static map's path strings and, once MapReady, a scaled telemetry polyline keyed
 * by lap bucket. It then matches the telemetry's turn profile against the outline to find a
 * lap-fraction offset and direction. Cars go on the outline only when that match succeeded;
 * otherwise the telemetry polyline is the fallback, and status text covers the remaining cases.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Threading;
using SelreFen.Models;
using SelreFen.ViewModels;

namespace SelreFen.Views
{
    public sealed class TrackMapControl : FrameworkElement, IOverlayTextScalable
    {
        private const double TrackUnderWidth = 7.2;
        private const double TrackTopWidth = 3.8;
        /// <summary>
        /// Count of lap-distance buckets a telemetry point's Bucket may fall in; points outside
        /// 0..719 are discarded, and bucket b stands for lap fraction (b + 0.5) / 720.
        /// </summary>
        private const int LapBuckets = 720;
        private const double Eps = 1e-9;
        /// <summary>
        /// Lower bound on the short side of the telemetry bounding box as a share of the long side,
        /// so a nearly straight trace cannot force an unbounded scale along its thin axis.
        /// </summary>
        private const double TrackAspectMinimum = 0.08;
        private const int MaxSegmentGap = 4;
        private const double StartFinishRadius = 3.5;
        private const int MaxDrawnCars = 64;

        /// <summary>
        /// Holds 0 or 1 and is swapped with Interlocked, so any burst of PropertyChanged events
        /// queues at most one pending dispatcher invalidation.
        /// </summary>
        private int _renderQueued;
        private static readonly Brush Orange = new SolidColorBrush(Color.FromRgb(255, 85, 0));
        private static readonly Brush White = new SolidColorBrush(Color.FromRgb(238, 239, 240));
        private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(115, 119, 124));
        private static readonly Brush RadioGreen = new SolidColorBrush(Color.FromRgb(49, 197, 107));
        private static readonly Pen TrackUnder = CreatePen(Color.FromArgb(235, 48, 52, 57), TrackUnderWidth);
        private static readonly Pen TrackTop = CreatePen(Color.FromArgb(252, 236, 238, 240), TrackTopWidth);
        private static readonly Pen PartialUnder = CreatePen(Color.FromArgb(190, 54, 58, 62), 5.2);
        private static readonly Pen PartialTop = CreatePen(Color.FromArgb(225, 255, 85, 0), 1.8);
        /// <summary>
        /// Cache keys: the BaseMap and Points instances and the MapReady value used for the last
        /// build. The official offset and reverse fields below hold meaning only while
        /// _cachedOfficialAlignmentReady is true.
        /// </summary>
        private StaticTrackMap? _cachedBaseMapSource;
        private IReadOnlyList<TrackPoint>? _cachedTelemetrySource;
        private bool _cachedMapReady;
        private bool _cachedOfficialAlignmentReady;
        private double _cachedOfficialOffset;
        private bool _cachedOfficialReverse;

        private TrackMapViewModel? Vm => DataContext as TrackMapViewModel;
        private double _textScale = 1.0;
        public double TextScale
        {
            get => _textScale;
            set
            {
                // Scale is kept within 0.85..1.6, and changes under 0.001 are ignored so that
                // setting the same value does not force a redraw.
                double v = Math.Clamp(value, 0.85, 1.6);
                if (Math.Abs(_textScale - v) < 0.001) return;
                _textScale = v;
                InvalidateVisual();
            }
        }
        /// <summary>
        /// The -1 sentinel guarantees a rebuild, because content sizes are at least 1 and so never
        /// fall within 0.25 of -1.
        /// </summary>
        private double _cachedWidth = -1, _cachedHeight = -1;
        private List<Point> _cachedOverview = new();
        private List<LapMapPoint> _cachedTelemetryMap = new();

        public TrackMapControl()
        {
            // Moves the PropertyChanged subscription from the old DataContext to the new one, so a
            // replaced view model no longer triggers redraws.
            DataContextChanged += (_, e) =>
            {
                if (e.OldValue is INotifyPropertyChanged oldVm) oldVm.PropertyChanged -= Changed;
                if (e.NewValue is INotifyPropertyChanged vm) vm.PropertyChanged += Changed;
                InvalidateVisual();
            };
        }
        private void Changed(object? sender, PropertyChangedEventArgs e)
        {
            // Only these three properties change geometry and clear the cache at once; every other
            // property only leads to a redraw.
            if (e.PropertyName is nameof(TrackMapViewModel.BaseMap) or nameof(TrackMapViewModel.Points) or nameof(TrackMapViewModel.MapReady)) InvalidateGeometryCache();
            // Only the caller that flips the flag from 0 to 1 queues work. The callback resets the
            // flag before invalidating, so a change that arrives after the reset queues a fresh
            // pass.
            if (Interlocked.Exchange(ref _renderQueued, 1) == 0)
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => { Interlocked.Exchange(ref _renderQueued, 0); InvalidateVisual(); }));
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Cached points are in pixel coordinates for the old size, so they must be rebuilt.
            InvalidateGeometryCache();
        }

        private void InvalidateGeometryCache()
        {
            _cachedBaseMapSource = null;
            _cachedTelemetrySource = null;
            // Resetting the size is what makes the next cache check fail even when the view
            // model's BaseMap or Points are null, since ReferenceEquals(null, null) is true.
            _cachedWidth = _cachedHeight = -1;
            _cachedOverview = new(); _cachedTelemetryMap = new();
            _cachedOfficialAlignmentReady = false;
        }

        private void EnsureGeometryCache(TrackMapViewModel vm, Rect content)
        {
            // Lists are compared by reference, not by content. An updated list therefore causes a
            // rebuild only if it is a new instance or a Points notification has already cleared
            // the cache.
            if (ReferenceEquals(_cachedBaseMapSource, vm.BaseMap) &&
                ReferenceEquals(_cachedTelemetrySource, vm.Points) &&
                Math.Abs(_cachedWidth - content.Width) < 0.25 &&
                Math.Abs(_cachedHeight - content.Height) < 0.25 &&
                _cachedMapReady == vm.MapReady) return;

            _cachedBaseMapSource = vm.BaseMap;
            _cachedTelemetrySource = vm.Points;
            _cachedWidth = content.Width;
            _cachedHeight = content.Height;
            _cachedMapReady = vm.MapReady;
            _cachedOverview = new();
            _cachedTelemetryMap = new();
            _cachedOfficialAlignmentReady = false;
            // On failure TryBuildBaseOverview leaves an empty list, which makes OnRender fall
            // through to the telemetry fallback or the status text.
            if (vm.BaseMap is { } map && map.ActivePaths is { Count: > 0 })
                TryBuildBaseOverview(map, content, out _cachedOverview);
            if (vm.MapReady) TryBuildTelemetryMap(vm.Points, content, out _cachedTelemetryMap);
            // Alignment needs both shapes; TryFitOfficialLapAxis also requires at least 24
            // telemetry points and 8 outline points.
            if (_cachedOverview.Count > 1 && _cachedTelemetryMap.Count > 1)
            {
                _cachedOfficialAlignmentReady = TryFitOfficialLapAxis(
                    _cachedTelemetryMap, _cachedOverview,
                    out _cachedOfficialOffset, out _cachedOfficialReverse);
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            if (Vm is not { } vm) return;
            // 24 px is kept free at the bottom while the map is not ready, for the status footer
            // drawn at the end of OnRender.
            double footerH = vm.MapReady ? 8 : 24;
            // A 4 px inset on each side, floored at 1 so that later fit divisions never see a zero
            // or negative size.
            Rect content = new(4, 4, Math.Max(1, ActualWidth - 8), Math.Max(1, ActualHeight - footerH));
            EnsureGeometryCache(vm, content);
            if (_cachedOverview.Count > 1)
            {
                DrawTrackLine(dc, _cachedOverview, close: false, TrackUnder, TrackTop);
                if (vm.MapReady && _cachedOfficialAlignmentReady)
                {
                    // Learned live layout supplies the official lap distance axis. Cars never use learned arc distances.
                    Point Locate(double pct) => SamplePolylineByFraction(
                        _cachedOverview,
                        Wrap01(_cachedOfficialOffset + (_cachedOfficialReverse ? -pct : pct)));
                    // Locate maps a lap fraction to a point along the outline's length. With
                    // offset 0.25 and reverse true, a car at 0.1 lands at 0.15 of the outline, and
                    // lap 0 (start/finish) lands at 0.25.
                    DrawStartFinish(dc, Locate(0));
                    DrawCars(dc, vm, Locate);
                }
                else if (ActualWidth >= 180 && ActualHeight >= 100)
                    DrawCentered(dc, $"TRACK READY • CALIBRATING LIVE POSITIONS {vm.MapCompleteness:P0}", 8.2, Muted, content.Bottom - 24);
            }
            else if (vm.MapReady && _cachedTelemetryMap.Count > 1)
            {
                // Last-resort fallback only when no track asset exists for a new track.
                DrawTrackLine(dc, _cachedTelemetryMap.Select(x => x.Point).ToList(), true, TrackUnder, TrackTop);
                // In this fallback, start/finish is interpolated at lap fraction 0, between the
                // last and first learned buckets.
                DrawStartFinish(dc, _cachedTelemetryMap);
                DrawCars(dc, vm, pct => SampleByLapPct(_cachedTelemetryMap, pct));
            }
            else if (ActualWidth >= 170 && ActualHeight >= 85)
            {
                // An empty track name, or one containing "Waiting" in any case, is taken to mean
                // no sim connection yet.
                bool waiting = string.IsNullOrWhiteSpace(vm.Track) || vm.Track.Contains("Waiting", StringComparison.OrdinalIgnoreCase);
                string title = waiting ? "WAITING FOR iRACING" : $"CALIBRATING TRACK MAP {vm.MapCompleteness:P0}";
                DrawCentered(dc, title, 10, Muted, content.Top + content.Height * 0.43);
                if (!waiting && ActualWidth >= 190 && ActualHeight >= 105)
                    DrawCentered(dc, "FULL CIRCUIT APPEARS WHEN VERIFIED", 7.2, Muted, content.Top + content.Height * 0.43 + 19);
            }
            if (!vm.MapReady) DrawFooter(dc, vm.Status);
        }

        private static bool DrawBaseOverview(DrawingContext dc, Rect content, StaticTrackMap map)
        {
            if (!TryBuildBaseOverview(map, content, out var mapped)) return false;
            DrawTrackLine(dc, mapped, close: false, TrackUnder, TrackTop);
            return true;
        }

        /// <summary>
        /// Parses each path string, skips any that fail to parse, flattens the rest into polylines
        /// and keeps only the longest one by length. It then scales that polyline uniformly to fit
        /// the content and centres it. Any exception yields an empty list and false.
        /// </summary>
        private static bool TryBuildBaseOverview(StaticTrackMap map, Rect content, out List<Point> mapped)
        {
            mapped = new();
            try
            {
                var geometries = map.ActivePaths.Select(path =>
                {
                    // Catching per path lets one malformed string be skipped without losing the
                    // others.
                    try { return Geometry.Parse(path); }
                    catch { return null; }
                }).Where(g => g is not null).Cast<Geometry>().ToList();
                if (geometries.Count == 0) return false;

                // Shorter figures from the same asset are dropped, so only one continuous line is
                // ever drawn or used for alignment.
                var longest = geometries
                    .SelectMany(FlattenGeometry)
                    .Where(points => points.Count > 1)
                    .OrderByDescending(PolylineLength)
                    .ToList();
                if (longest.Count == 0) return false;
                var raw = longest[0];
                double minX = raw.Min(p => p.X), maxX = raw.Max(p => p.X);
                double minY = raw.Min(p => p.Y), maxY = raw.Max(p => p.Y);
                // A floor of 1 avoids dividing by zero when the longest figure is a vertical or
                // horizontal line.
                double sw = Math.Max(1, maxX - minX), sh = Math.Max(1, maxY - minY);
                // Padding is 5.5% of the width and 6.5% of the height, each clamped to 7..14 px; a
                // 300 px width gives 16.5, which is clamped to 14.
                double padX = Math.Clamp(content.Width * 0.055, 7, 14), padY = Math.Clamp(content.Height * 0.065, 7, 14);
                double usableW = Math.Max(1, content.Width - padX * 2), usableH = Math.Max(1, content.Height - padY * 2);
                // Fit the complete source track inside the remaining panel.
                double scale = Math.Min(usableW / sw, usableH / sh);
                double mappedW = sw * scale, mappedH = sh * scale;
                // Slack on the axis that does not limit the scale is split evenly. For example, a
                // 200x100 source in a 300x180 panel has usable space 272x156.6, giving scale 1.36
                // and a 272x136 drawing with 22 px above and below.
                double ox = content.Left + (content.Width - mappedW) / 2 - minX * scale;
                double oy = content.Top + (content.Height - mappedH) / 2 - minY * scale;
                mapped = raw.Select(pt => new Point(pt.X * scale + ox, pt.Y * scale + oy)).ToList();
                return mapped.Count > 1;
            }
            catch { mapped = new(); return false; }
        }

        /// <summary>
        /// Samples by arc length: it sums the segment lengths, walks them until the running total
        /// reaches pct of the total, then interpolates inside that segment. With segments of 3 and
        /// 1 and pct 0.5, the target is 2, which is two thirds along the first segment.
        /// </summary>
        private static Point SamplePolylineByFraction(IReadOnlyList<Point> points, double pct)
        {
            if (points.Count == 0) return default;
            if (points.Count == 1) return points[0];
            pct = Wrap01(pct);
            double total = 0;
            var segmentLen = new double[points.Count - 1];
            for (int i = 0; i < points.Count - 1; i++)
            {
                double dx = points[i + 1].X - points[i].X;
                double dy = points[i + 1].Y - points[i].Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                segmentLen[i] = len;
                total += len;
            }
            if (total <= Eps) return points[0];
            double target = pct * total;
            double walked = 0;
            for (int i = 0; i < segmentLen.Length; i++)
            {
                double len = segmentLen[i];
                // Zero-length segments are passed over, so t never divides by zero.
                if (walked + len >= target && len > Eps)
                {
                    double t = (target - walked) / len;
                    return new Point(points[i].X + (points[i + 1].X - points[i].X) * t,
                                     points[i].Y + (points[i + 1].Y - points[i].Y) * t);
                }
                walked += len;
            }
            // Reached when rounding leaves the target just beyond the summed lengths.
            return points[^1];
        }

        private static IEnumerable<List<Point>> FlattenGeometry(Geometry geometry)
        {
            // Curves are flattened to lines within 0.8 source units. Only polyline and line
            // segments are read; other segment kinds add no points.
            var flattened = geometry.GetFlattenedPathGeometry(0.8, ToleranceType.Absolute);
            foreach (var figure in flattened.Figures)
            {
                var points = new List<Point> { figure.StartPoint };
                foreach (var segment in figure.Segments)
                {
                    if (segment is PolyLineSegment poly) points.AddRange(poly.Points);
                    else if (segment is LineSegment line) points.Add(line.Point);
                }
                if (points.Count > 1) yield return points;
            }
        }

        private static double PolylineLength(IReadOnlyList<Point> points)
        {
            double total = 0;
            for (int i = 1; i < points.Count; i++) total += (points[i] - points[i - 1]).Length;
            return total;
        }

        /// <summary>
        /// Round caps and joins keep thick polylines smooth at corners. Freezing makes the pen
        /// immutable, so the static instances can be shared by every render.
        /// </summary>
        private static Pen CreatePen(Color color, double thickness)
        {
            var pen = new Pen(new SolidColorBrush(color), thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            pen.Freeze();
            return pen;
        }

        /// <summary>
        /// Keeps points with a valid bucket and finite coordinates and sorts them by bucket, the
        /// order SampleByLapPct relies on. It then scales them around the bounding-box centre into
        /// the content, inset by a further 4 px. Each point records the lap fraction at the centre
        /// of its bucket.
        /// </summary>
        private static bool TryBuildTelemetryMap(IReadOnlyList<TrackPoint> points, Rect content, out List<LapMapPoint> mapped)
        {
            mapped = new();
            var learned = points.Where(p => p.Bucket is >= 0 and < LapBuckets && double.IsFinite(p.X) && double.IsFinite(p.Y)).OrderBy(p => p.Bucket).ToList();
            if (learned.Count < 2) return false;
            double minX = learned.Min(p => p.X), maxX = learned.Max(p => p.X), minY = learned.Min(p => p.Y), maxY = learned.Max(p => p.Y);
            double widthWorld = maxX - minX, heightWorld = maxY - minY;
            // If all points coincide there is nothing to scale, so the build fails.
            if (widthWorld < Eps && heightWorld < Eps) return false;
            double span = Math.Max(widthWorld, heightWorld);
            // For example, a trace 1000 wide and 20 tall has its height raised to 80, so the
            // vertical fit uses area.Height / 80 rather than / 20.
            widthWorld = Math.Max(widthWorld, span * TrackAspectMinimum);
            heightWorld = Math.Max(heightWorld, span * TrackAspectMinimum);
            var area = new Rect(content.Left + 4, content.Top + 4, Math.Max(1, content.Width - 8), Math.Max(1, content.Height - 8));
            double scale = Math.Min(area.Width / widthWorld, area.Height / heightWorld);
            double centerX = (minX + maxX) * 0.5;
            double centerY = (minY + maxY) * 0.5;
            double cx = area.Left + area.Width * 0.5;
            double cy = area.Top + area.Height * 0.5;
            foreach (var p in learned)
            {
                var point = new Point(cx + (p.X - centerX) * scale, cy + (p.Y - centerY) * scale);
                mapped.Add(new LapMapPoint((p.Bucket + 0.5) / LapBuckets, p.Bucket, point));
            }
            return mapped.Count > 1;
        }

        private static void DrawTrackLine(DrawingContext dc, IReadOnlyList<Point> points, bool close, Pen under, Pen top)
        {
            // The wide dark under-pen is stroked first and the narrow light top-pen is drawn over
            // the same geometry, which gives an outlined line.
            if (points.Count < 2) return;
            var geometry = BuildPolylineGeometry(points, close);
            dc.DrawGeometry(null, under, geometry);
            dc.DrawGeometry(null, top, geometry);
        }
        private static void DrawPartialTrack(DrawingContext dc, IReadOnlyList<LapMapPoint> points)
        {
            if (points.Count < 2) return;
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                bool open = false; LapMapPoint previous = default;
                foreach (var p in points)
                {
                    if (!open) { c.BeginFigure(p.Point, false, false); previous = p; open = true; continue; }
                    if (p.Bucket - previous.Bucket <= MaxSegmentGap) c.LineTo(p.Point, true, false); else c.BeginFigure(p.Point, false, false);
                    previous = p;
                }
            }
            g.Freeze();
            dc.DrawGeometry(null, PartialUnder, g);
            dc.DrawGeometry(null, PartialTop, g);
        }

        private static void DrawStartFinish(DrawingContext dc, Point point) => dc.DrawEllipse(Orange, new Pen(White, 1.25), point, StartFinishRadius, StartFinishRadius);
        private static void DrawStartFinish(DrawingContext dc, IReadOnlyList<LapMapPoint> points)
        {
            if (points.Count < 2) return;
            DrawStartFinish(dc, SampleByLapPct(points, 0));
        }

        /// <summary>
        /// Samples the telemetry at 96 evenly spaced lap fractions and records the signed turn
        /// angle at each. It tries every shift of 0..95 in both directions on the outline, sums the
        /// squared angle differences and keeps the lowest sum. Because only turn angles are
        /// compared, the result does not depend on where or at what size or rotation each shape is
        /// drawn.
        /// </summary>
        private static bool TryFitOfficialLapAxis(
            IReadOnlyList<LapMapPoint> learned,
            IReadOnlyList<Point> official,
            out double offset,
            out bool reverse)
        {
            offset = 0; reverse = false;
            if (learned.Count < 24 || official.Count < 8) return false;
            const int Buckets = 96;
            var learnedAngle = new double[Buckets];
            for (int i = 0; i < Buckets; i++)
            {
                var prev = SampleByLapPct(learned, Wrap01((i - 1d) / Buckets));
                var cur = SampleByLapPct(learned, i / (double)Buckets);
                var next = SampleByLapPct(learned, Wrap01((i + 1d) / Buckets));
                learnedAngle[i] = TurnAngle(prev, cur, next);
            }
            double best = double.PositiveInfinity; int bestShift = 0; bool bestReverse = false;
            foreach (bool rev in new[] { false, true })
            for (int shift = 0; shift < Buckets; shift++)
            {
                // Maps telemetry index i to an outline fraction: (i + shift) / 96 going forward,
                // or (shift − i) / 96 in reverse, wrapped into 0..1. With shift 10 in reverse, i =
                // 3 maps to 7/96.
                double F(int i) => rev ? Wrap01(shift / (double)Buckets - i / (double)Buckets) : Wrap01((i + shift) / (double)Buckets);
                double err = 0;
                for (int i = 0; i < Buckets; i++)
                {
                    double p0 = F(i - 1), p1 = F(i), p2 = F(i + 1);
                    var previous = SamplePolylineByFraction(official, p0);
                    var current = SamplePolylineByFraction(official, p1);
                    var next = SamplePolylineByFraction(official, p2);
                    double officialAngle = TurnAngle(previous, current, next);
                    // Normalising keeps a difference such as +179° against −179° at 2° instead of
                    // 358°.
                    double delta = NormalizeSignedAngle(learnedAngle[i] - officialAngle);
                    err += delta * delta;
                }
                // A strict less-than keeps the first minimum, so ties go to forward direction and
                // the smaller shift.
                if (err < best) { best = err; bestShift = shift; bestReverse = rev; }
            }
            // NaN errors never compare as less than best, so if no candidate gives a finite error,
            // best stays infinite and the fit fails.
            if (!double.IsFinite(best)) return false;
            // Offset resolution is one bucket, 1/96 of the outline.
            offset = bestShift / (double)Buckets;
            reverse = bestReverse;
            return true;
        }

        private static double TurnAngle(Point a, Point b, Point c)
        {
            // The turn at b is the change in heading from a→b to b→c; its sign tells a left bend
            // from a right bend.
            double first = Math.Atan2(b.Y - a.Y, b.X - a.X);
            double second = Math.Atan2(c.Y - b.Y, c.X - b.X);
            return NormalizeSignedAngle(second - first);
        }

        /// <summary>
        /// Moves the angle into −π..π by whole turns.
        /// </summary>
        private static double NormalizeSignedAngle(double angle)
        {
            while (angle > Math.PI) angle -= Math.PI * 2;
            while (angle < -Math.PI) angle += Math.PI * 2;
            return angle;
        }

/// <summary>
/// Draws up to 64 non-player cars first and the player last, so the player's marker is on top.
/// Markers are larger when a position number is shown. Each lap fraction is turned into a point by
/// the supplied locate function.
/// </summary>
private void DrawCars(DrawingContext dc, TrackMapViewModel vm, Func<double, Point> locate)
        {
            foreach (var car in vm.Cars.Where(c => !c.IsPlayer).Take(MaxDrawnCars))
            {
                var p = locate(car.LapDistPct);
                double r = car.Position > 0 ? 7.1 : 4.8;
                // A non-negative index is required, so two negative indices never count as a
                // match.
                bool transmitting = car.CarIdx >= 0 && car.CarIdx == vm.RadioTransmitCarIdx;
                if (transmitting) DrawRadioTransmitRing(dc, p, r);
                var fill = transmitting ? RadioGreen : new SolidColorBrush(Color.FromArgb(248, 20, 23, 26));
                var edge = transmitting ? RadioGreen : White;
                dc.DrawEllipse(fill, new Pen(edge, transmitting ? 1.9 : 1.45), p, r, r);
                if (car.Position > 0)
                {
                // Text is smaller for two-digit positions so it fits the marker, and it is centred
                // by its measured width and height.
                var text = new FormattedText(car.Position.ToString(), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Bahnschrift SemiCondensed"), FontStyles.Normal, FontWeights.Bold, FontStretches.SemiCondensed), (car.Position < 10 ? 7.6 : 6.5) * TextScale, White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                dc.DrawText(text, new Point(p.X - text.Width / 2, p.Y - text.Height / 2));
            }
            }
            // The player is drawn only while on track and off pit road.
            if (vm.PlayerOnTrack && !vm.PlayerOnPitRoad)
            {
                var p = locate(vm.PlayerLapPct);
                double r = vm.PlayerPosition > 0 ? 9.6 : 5.8;
                bool transmitting = vm.PlayerCarIdx >= 0 && vm.PlayerCarIdx == vm.RadioTransmitCarIdx;
                if (transmitting) DrawRadioTransmitRing(dc, p, r);
                dc.DrawEllipse(Orange, new Pen(transmitting ? RadioGreen : White, transmitting ? 2.1 : 1.45), p, r, r);
                if (vm.PlayerPosition > 0)
                {
                var text = new FormattedText(vm.PlayerPosition.ToString(), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Bahnschrift SemiCondensed"), FontStyles.Normal, FontWeights.Bold, FontStretches.SemiCondensed), (vm.PlayerPosition < 10 ? 10.0 : 8.0) * TextScale, White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                dc.DrawText(text, new Point(p.X - text.Width / 2, p.Y - text.Height / 2));
            }
            }
        }

        private static void DrawRadioTransmitRing(DrawingContext dc, Point center, double markerRadius)
        {
        // Subtle sonar-style pulse rendered by WPF itself.
        const double periodMs = 700.0;
        // Phase runs 0..1 over each 700 ms of wall-clock time, and the cosine eases pulse 0→1→0.
        // The ring sits 3 to 6.3 px outside the marker, with alpha 95..240. It is computed at
        // render time, so it changes only when the control redraws.
        double phase = (DateTime.UtcNow.TimeOfDay.TotalMilliseconds % periodMs) / periodMs;
        double pulse = 0.5 - 0.5 * Math.Cos(phase * Math.PI * 2.0);
        double ring = markerRadius + 3.0 + pulse * 3.3;
        var brush = new SolidColorBrush(Color.FromArgb((byte)Math.Clamp(95 + pulse * 145, 0, 255), 49, 197, 107));
        dc.DrawEllipse(null, new Pen(brush, 2.0), center, ring, ring);
    }

        /// <summary>
        /// Converts pct to a bucket coordinate, pct × 720 − 0.5, so that a bucket's own fraction
        /// maps back onto it. It finds the last learned bucket at or below that coordinate and
        /// interpolates towards the next one. For example, with buckets 10 and 20, pct 15.5/720
        /// gives 15 and t = 0.5.
        /// </summary>
        private static Point SampleByLapPct(IReadOnlyList<LapMapPoint> points, double pct)
        {
            if (points.Count == 0) return default;
            if (points.Count == 1) return points[0].Point;
            pct = Wrap01(pct);
            double bucket = pct * LapBuckets - 0.5;
            while (bucket < 0) bucket += LapBuckets;
            int index = 0;
            while (index + 1 < points.Count && points[index + 1].Bucket <= bucket) index++;
            LapMapPoint a, b;
            double x0, x1;
            if (bucket < points[0].Bucket || bucket >= points[^1].Bucket)
            {
                // Outside the learned range, it interpolates across the lap boundary from the last
                // point to the first. With first 5 and last 715, bucket 2 becomes 722 between 715
                // and 725, so t = 0.7.
                a = points[^1]; b = points[0]; x0 = a.Bucket; x1 = b.Bucket + LapBuckets;
                if (bucket < points[0].Bucket) bucket += LapBuckets;
            }
            else { a = points[index]; b = points[Math.Min(points.Count - 1, index + 1)]; x0 = a.Bucket; x1 = b.Bucket; }
            // The Eps floor keeps a duplicate bucket from dividing by zero, and the clamp holds t
            // within the segment.
            double span = Math.Max(Eps, x1 - x0); double t = Math.Clamp((bucket - x0) / span, 0, 1);
            return new Point(a.Point.X + (b.Point.X - a.Point.X) * t, a.Point.Y + (b.Point.Y - a.Point.Y) * t);
        }

        private void DrawFooter(DrawingContext dc, string status)
        {
            if (ActualWidth < 210 || ActualHeight < 130) return;
            // Long status text is cut to 58 characters plus an ellipsis.
            string text = status.Length > 58 ? status[..58] + "…" : status;
            var ft = new FormattedText(text.ToUpperInvariant(), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Bahnschrift SemiCondensed"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.SemiCondensed), 8.5 * TextScale, Muted, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(ft, new Point(9, Math.Max(4, ActualHeight - 18)));
        }

        private void DrawCentered(DrawingContext dc, string text, double size, Brush brush, double y)
        {
            var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Bahnschrift SemiCondensed"), size * TextScale, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Text is centred over the whole control width, not the content rectangle.
            dc.DrawText(ft, new Point((ActualWidth - ft.Width) / 2, y));
        }
        private static Geometry BuildPolylineGeometry(IReadOnlyList<Point> points, bool close)
        {
            var g = new StreamGeometry();
            if (points.Count == 0) return g;
            // StreamGeometry content only takes effect once the context is closed at the end of the
            // using block, so the geometry is frozen after it.
            using (var c = g.Open()) { c.BeginFigure(points[0], false, close); foreach (var p in points.Skip(1)) c.LineTo(p, true, false); }
            g.Freeze(); return g;
        }
        /// <summary>
        /// Returns the fractional part in [0, 1). The &gt;= 1 check catches rounding, where a tiny
        /// negative value minus its floor rounds to exactly 1.
        /// </summary>
        private static double Wrap01(double value) { var w = value - Math.Floor(value); return w >= 1 ? 0 : w; }

        /// <summary>
        /// A learned point with its lap fraction, the bucket it came from and its pixel position.
        /// </summary>
        private readonly record struct LapMapPoint(double Pct, int Bucket, Point Point);
    }
}
