/*
 * Turns a stored chart drawing into pixel-space strokes and captions, which collect in the Strokes
 * and Captions lists. Make works from anchor points that are already projected to pixels and picks
 * the geometry by tool. It handles harmonic patterns first, then incomplete drawings, then chart
 * and wave patterns, then the per-tool switch. FromSeries instead maps each anchor's time to a bar
 * index and uses the loaded bars with the x/y projections to build content drawn from the bars.
 * For series tools, Make draws only a placeholder polyline when no data artwork is given, and any
 * data artwork's strokes and captions are appended after Make's own. Every shape goes through the
 * small private helpers at the end, which only append to the two lists.
 */
using System.Linq;
using Windows.Foundation;
using JalroLia.State;

namespace JalroLia;

// Pure model of what a stored drawing looks like on the chart.
internal sealed class DrawingArtwork {
    /// <summary>
    /// An empty point array yields an empty artwork. When fewer points are given, b and c fall back
    /// to the previous point, so early shapes can still index them.
    /// </summary>
    internal static DrawingArtwork Make(JalroLia.State.ChartDrawingTool tool, Point[] p, double width, double height,
        JalroLia.State.ChartDrawing drawing = null, DrawingArtwork data = null) {
        var result = new DrawingArtwork();
        if (p.Length == 0)
            return result;
        var info = JalroLia.State.ChartDrawingCatalog.Find(tool);
        var a = p[0];
        var b = p.Length > 1 ? p[1] : a;
        var c = p.Length > 2 ? p[2] : b;
        var prices = drawing?.Anchors;
        // Catalog labels are space-separated, and each is placed beside its point up to the
        // shorter of the two counts.
        var labels = info.Labels?.Split(' ');
        if (labels != null)
            for (var i = 0; i < System.Math.Min(labels.Length, p.Length); i++)
                result.Label(new Point(p[i].X + 3, p[i].Y + (i > 0 && p[i].Y > p[i - 1].Y ? 3 : -19)), labels[i]);
        // Harmonic tools return before the anchor-count check, so a partly placed pattern still
        // shows its guides and ratios.
        if (tool is ChartDrawingTool.Xabcd or ChartDrawingTool.Cypher or ChartDrawingTool.Abcd) {
            result.Harmonic(tool, p, prices);
            return result;
        }
        // Until the catalog's anchor count is reached, any tool that gets here draws as a plain
        // polyline preview.
        if (p.Length < info.Anchors) {
            result.Line(p);
            return result;
        }
        // The pattern itself is not one closed polygon.
        if (info.Group == "Chart patterns" || tool is ChartDrawingTool.Impulse or ChartDrawingTool.Correction
            or ChartDrawingTool.WaveTriangle or ChartDrawingTool.DoubleCombo or ChartDrawingTool.TripleCombo) {
            result.Line(p);
            // TrianglePattern adds guides from point 0 to point 2 and from point 1 to point 3.
            // HeadShoulders adds one guide from point 2 to point 4.
            if (tool == ChartDrawingTool.TrianglePattern) { result.Guide(a, c); result.Guide(b, p[3]); }
            else if (tool == ChartDrawingTool.HeadShoulders) result.Guide(c, p[4]);
            return result;
        }
        switch (tool) {
            case ChartDrawingTool.Brush:
            case ChartDrawingTool.Highlighter:
                // The highlighter uses width 12 with 0.36 as the fifth argument, while the brush
                // uses width 2.5 with 1.
                result.Strokes.Add(new DrawingStroke(p, tool == ChartDrawingTool.Highlighter ? 12 : 2.5,
                    false, null, tool == ChartDrawingTool.Highlighter ? 0.36 : 1, false));
                break;
            case ChartDrawingTool.Path:
            case ChartDrawingTool.Polyline:
                result.Line(p);
                // The arrow head sits on the last segment, and the length check keeps a single
                // point from reading p[^2] out of range.
                if (tool == ChartDrawingTool.Path && p.Length >= 2)
                    result.ArrowHead(p[^2], p[^1]);
                break;
            case ChartDrawingTool.Rectangle:
                result.Area(Box(a, b));
                break;
            case ChartDrawingTool.RotatedRectangle:
                // Builds the unit normal to a→b, with the length floored at .001 so equal points
                // don't divide by zero. secondSkew is the signed distance of c along that normal.
                // For a(0,0), b(10,0) and c(5,4), the normal is (0,1) and the skew is 4, giving
                // corners (10,4) and (0,4).
                var sideLength = System.Math.Max(.001, System.Math.Sqrt(System.Math.Pow(b.X - a.X, 2)
                    + System.Math.Pow(b.Y - a.Y, 2)));
                var normalX = (a.Y - b.Y) / sideLength;
                var normalY = (b.X - a.X) / sideLength;
                var secondSkew = (c.X - b.X) * normalX + (c.Y - b.Y) * normalY;
                result.Area(new[] { a, b, new Point(b.X + normalX * secondSkew, b.Y + normalY * secondSkew),
                                    new Point(a.X + normalX * secondSkew, a.Y + normalY * secondSkew) });
                break;
            case ChartDrawingTool.Triangle:
                result.Area(new[] { a, b, c }); break;
            case ChartDrawingTool.Circle:
            case ChartDrawingTool.Ellipse:
                // A circle is centred on a with radius |ab|. An ellipse is inscribed in the box
                // a–b, so a(0,0) and b(40,20) give centre (20,10), rx 20 and ry 10.
                var center = tool == ChartDrawingTool.Circle ? a : Mid(a, b);
                var rx = tool == ChartDrawingTool.Circle
                    ? System.Math.Sqrt(System.Math.Pow(b.X - a.X, 2) + System.Math.Pow(b.Y - a.Y, 2))
                    : System.Math.Abs(b.X - a.X) / 2;
                var ry = tool == ChartDrawingTool.Circle ? rx : System.Math.Abs(b.Y - a.Y) / 2;
                // Sixty-four steps give 65 samples, and the first and last samples coincide at t=0
                // and t=1.
                result.Area(Trace(64, t => new Point(center.X + rx * System.Math.Cos(t * System.Math.PI * 2),
                    center.Y + ry * System.Math.Sin(t * System.Math.PI * 2))));
                break;
            case ChartDrawingTool.Arc: case ChartDrawingTool.Curve: case ChartDrawingTool.DoubleCurve:
                if (tool == ChartDrawingTool.Arc)
                    result.Line(ArcThrough(a, b, c));
                else
                    result.Line(Trace(48, t => { var d = 1 - t;
                        return tool == ChartDrawingTool.Curve
                            ? new Point(d * d * a.X + 2 * d * t * b.X + t * t * c.X, d * d * a.Y + 2 * d * t * b.Y + t * t * c.Y)
                            : new Point(d*d*d*a.X + 3*d*d*t*b.X + 3*d*t*t*c.X + t*t*t*p[3].X,
                                  d*d*d*a.Y + 3*d*d*t*b.Y + 3*d*t*t*c.Y + t*t*t*p[3].Y); })); break;
            case ChartDrawingTool.Arrow:
            case ChartDrawingTool.Forecast:
                result.Line(a, b); result.ArrowHead(a, b);
                break;
            case ChartDrawingTool.Flag:
                result.Line(a, new Point(a.X, a.Y - 22));
                result.Area(new[] { new Point(a.X, a.Y - 22), new Point(a.X + 15, a.Y - 18), new Point(a.X, a.Y - 13) });
                break;
            case ChartDrawingTool.ArrowUp: case ChartDrawingTool.ArrowDown:
            case ChartDrawingTool.ArrowLeft: case ChartDrawingTool.ArrowRight:
                // Each fixed arrow has an 18 px tail that ends at a. ArrowUp starts at a larger Y,
                // and the default case covers ArrowLeft.
                var origin = tool switch { ChartDrawingTool.ArrowUp => new Point(a.X, a.Y + 18),
                    ChartDrawingTool.ArrowDown => new Point(a.X, a.Y - 18),
                    ChartDrawingTool.ArrowRight => new Point(a.X - 18, a.Y), _ => new Point(a.X + 18, a.Y) };
                result.Line(origin, a); result.ArrowHead(origin, a); break;
            case ChartDrawingTool.PriceRange:
            case ChartDrawingTool.DateRange:
            case ChartDrawingTool.DatePriceRange:
                // PriceRange draws a vertical leg then a horizontal one. DateRange draws a
                // horizontal leg then a vertical one.
                if (tool == ChartDrawingTool.PriceRange)
                    result.Line(a, new Point(a.X, b.Y), b);
                else if (tool == ChartDrawingTool.DateRange)
                    result.Line(a, new Point(b.X, a.Y), b);
                else
                    result.Area(Box(a, b));
                // This reads the first two anchor prices, so it assumes at least two anchors. For
                // 100 → 105, the label is "5 (+5%)", and a zero starting price drops the
                // percentage so nothing divides by zero.
                if (prices != null && tool != ChartDrawingTool.DateRange) {
                    var change = prices[1].Price - prices[0].Price;
                    var percent = prices[0].Price != 0 ? $" ({change / prices[0].Price:+0.##%;-0.##%;0%})" : "";
                    result.Label(new Point(b.X + 4, b.Y - 18), Number(change) + percent, true);
                }
                break;
            case ChartDrawingTool.LongPosition: case ChartDrawingTool.ShortPosition: {
                // In screen space the long reward box lies toward smaller Y. When b sits straight
                // above or below a, c's X supplies the width instead.
                var rewardSign = tool == ChartDrawingTool.LongPosition ? -1 : 1;
                var rightEdge = b.X == a.X ? c.X : b.X;
                result.Area(Box(a, new Point(rightEdge, a.Y + rewardSign * System.Math.Abs(b.Y - a.Y))), "green");
                result.Area(Box(a, new Point(rightEdge, a.Y - rewardSign * System.Math.Abs(c.Y - a.Y))), "coral");
                // Anchor 1 is used as the reward price and anchor 2 as the risk price. For entry
                // 100, reward 110 and risk 95, the ratio is |10 / -5| = 2. Equal risk and entry
                // prices skip the label.
                if (prices != null && prices[2].Price != prices[0].Price)
                {
                    var rewardRisk = System.Math.Abs((prices[1].Price - prices[0].Price) / (prices[2].Price - prices[0].Price));
                    result.Label(new Point(a.X + 4, a.Y + 2),
                        $"Reward/risk {rewardRisk:0.##}", true);
                }
                break;
            }
            case ChartDrawingTool.Sector:
                var angle = System.Math.Atan2(c.Y - a.Y, c.X - a.X);
                var initial = System.Math.Atan2(b.Y - a.Y, b.X - a.X);
                // IEEERemainder folds the sweep into [-π, π], so the sector takes the shorter way
                // round. A start of 0 and an end of 3π/2 give a sweep of -π/2.
                var sweep = System.Math.IEEERemainder(angle - initial, System.Math.PI * 2);
                var radius = System.Math.Sqrt(System.Math.Pow(b.X - a.X, 2) + System.Math.Pow(b.Y - a.Y, 2));
                // The polygon starts at the centre a, then follows 33 arc samples, which makes a
                // closed wedge.
                result.Area(new[] { a }.Concat(Trace(32, t => new Point(a.X + radius*System.Math.Cos(initial+t*sweep),
                    a.Y + radius*System.Math.Sin(initial+t*sweep)))).ToArray());
                break;
            case ChartDrawingTool.CyclicLines:
            case ChartDrawingTool.TimeCycles:
            case ChartDrawingTool.SineLine:
                // The period is floored at 4 px. first is the cycle start at or left of x=0 that
                // lines up with a.X. For a.X=130 and period 50, that gives 130 + floor(-2.6)·50 =
                // -20. The loop then runs past the full width.
                var period = System.Math.Max(4, System.Math.Abs(b.X - a.X));
                var first = a.X + System.Math.Floor(-a.X / period) * period;
                for (var k = 0; k <= System.Math.Ceiling(width / period) + 1; k++) {
                    var left = first + k * period;
                    if (tool == ChartDrawingTool.CyclicLines)
                        result.Line(new Point(left, 0), new Point(left, height));
                    else
                        result.Line(Trace(24, t => new Point(left + t * period,
                            a.Y - (tool == ChartDrawingTool.TimeCycles ? System.Math.Sin(System.Math.PI * t) : System.Math.Sin(System.Math.PI * 2 * t))
                                * (tool == ChartDrawingTool.TimeCycles ? period / 2 : a.Y - b.Y))));
                }
                break;
            case ChartDrawingTool.GhostFeed: case ChartDrawingTool.BarsPattern:
            case ChartDrawingTool.AnchoredVwap: case ChartDrawingTool.FixedVolume:
            case ChartDrawingTool.AnchoredVolume:
                // The placeholder polyline appears only while no data artwork was passed in.
                if (data == null) result.Line(p); break;
            default:
                if (JalroLia.State.ChartDrawingCatalog.IsAnnotation(tool))
                {
                    // The caption sits at the last point, and a leader line joins it to the first
                    // point when there are two or more points.
                    var end = p[^1];
                    if (p.Length > 1) result.Line(a, end);
                    var label = drawing?.Text ?? info.Name;
                    // Price notes and labels start with the first anchor's price and append any
                    // non-blank text after two spaces.
                    if (tool is ChartDrawingTool.PriceNote or ChartDrawingTool.PriceLabel && prices != null)
                        label = Number(prices[0].Price) + (string.IsNullOrWhiteSpace(drawing?.Text) ? "" : "  " + drawing.Text);
                    if (tool is ChartDrawingTool.Pin or ChartDrawingTool.Signpost or ChartDrawingTool.ThumbUp or ChartDrawingTool.ThumbDown)
                    {
                        // These marker tools move the caption to a fixed offset of (8,−26) from a
                        // and draw a stalk to it. This adds to any leader line already drawn.
                        end = new Point(a.X + 8, a.Y - 26);
                        result.Line(a, end);
                    }
                    // The third flag is false only for Callout and Comment, and the fourth is true
                    // only for Note.
                    result.Captions.Add(new DrawingCaption(end, label, tool != ChartDrawingTool.Callout && tool != ChartDrawingTool.Comment, tool == ChartDrawingTool.Note));
                }
                break;
        }
        if (data != null) { result.Strokes.AddRange(data.Strokes); result.Captions.AddRange(data.Captions); }
        return result;
    }
    /// <summary>
    /// Each ratio is |Δ numerator prices / Δ denominator prices|, captioned at the midpoint of its
    /// guide with invariant formatting. Missing or too few prices, or a zero denominator, skip the
    /// caption. For X=100, A=120 and B=108, AB/XA = 12/20 = 0.6.
    /// </summary>
    private void Harmonic(ChartDrawingTool tool, Point[] p, JalroLia.State.ChartDrawingAnchor[] prices)
    {
        void Ratio(int from, int to, int numA, int numB, int denA, int denB, string name)
        {
            if (prices == null || prices.Length <= System.Math.Max(System.Math.Max(numA, numB),
                System.Math.Max(denA, denB))) return;
            var denominator = prices[denB].Price - prices[denA].Price;
            if (denominator == 0) return;
            var value = System.Math.Abs((prices[numB].Price - prices[numA].Price) / denominator);
            Captions.Add(new DrawingCaption(Mid(p[from], p[to]), System.FormattableString.Invariant($"{name} {value:0.###}"), true, false, true));
        }
        void RatioGuide(int from, int to, int numA, int numB, int denA, int denB, string name)
        {
            // The guide and its ratio appear only once the end point exists.
            if (to >= p.Length) return;
            Guide(p[from], p[to]);
            Ratio(from, to, numA, numB, denA, denB, name);
        }
        if (tool == ChartDrawingTool.Abcd)
        {
            RatioGuide(0, 2, 1, 2, 0, 1, "BC/AB");
            RatioGuide(1, 3, 2, 3, 1, 2, "CD/BC");
            if (p.Length >= 4) Ratio(2, 3, 2, 3, 0, 1, "CD/AB");
        }
        else
        {
            // These add the two filled triangles through points 0–2 and 2–4, each with width 0.
            if (p.Length >= 3) Strokes.Add(new DrawingStroke(new[] { p[0], p[1], p[2] }, 0, true));
            if (p.Length >= 5) Strokes.Add(new DrawingStroke(new[] { p[2], p[3], p[4] }, 0, true));
            RatioGuide(0, 2, 1, 2, 0, 1, "AB/XA");
            if (tool == ChartDrawingTool.Cypher) RatioGuide(1, 3, 0, 3, 0, 1, "XC/XA");
            else RatioGuide(1, 3, 2, 3, 1, 2, "BC/AB");
            RatioGuide(2, 4, 3, 4, 2, 3, "CD/BC");
            if (tool == ChartDrawingTool.Cypher) RatioGuide(0, 4, 3, 4, 0, 3, "CD/XC");
            else RatioGuide(0, 4, 1, 4, 0, 1, "AD/XA");
        }
        // The full polyline is appended after the guides and triangles.
        Strokes.Add(new DrawingStroke(p, 1.8));
    }
    private void ArrowHead(Point from, Point to)
    {
        // The wings are 9 px back from the tip, at ±0.48 rad (about 27.5°) from the shaft
        // direction.
        var angle = System.Math.Atan2(to.Y - from.Y, to.X - from.X);
        Point Wing(double turn) => new(to.X - 9 * System.Math.Cos(angle + turn),
            to.Y - 9 * System.Math.Sin(angle + turn));
        Line(Wing(-.48), to, Wing(.48));
    }
    private static Point[] ArcThrough(Point a, Point b, Point c)
    {
        // Positive maps an angle into [0, 2π), which is enough for the differences of two Atan2
        // results.
        static double Positive(double radians) => (radians + System.Math.PI * 2) % (System.Math.PI * 2);
        var ax = b.X - a.X; var ay = b.Y - a.Y; var bx = c.X - a.X; var by = c.Y - a.Y;
        // This is the circumcentre of a, b and c, measured relative to a. A determinant near zero
        // means the points are almost collinear, and then the method returns a simple polyline.
        var determinant = 2 * (ax * by - ay * bx);
        if (System.Math.Abs(determinant) < .001) return new[] { a, b, c };
        var cx = a.X + ((ax * ax + ay * ay) * by - (bx * bx + by * by) * ay) / determinant;
        var cy = a.Y + ((bx * bx + by * by) * ax - (ax * ax + ay * ay) * bx) / determinant;
        double Angle(Point point) => System.Math.Atan2(point.Y - cy, point.X - cx);
        var start = Angle(a);
        var sweep = Positive(Angle(c) - start);
        // The sweep runs from a to c and is reversed when b's angle from the start lies outside
        // it, so the arc always passes through b.
        if (Positive(Angle(b) - start) > sweep) sweep -= System.Math.PI * 2;
        var radius = System.Math.Sqrt(System.Math.Pow(a.X-cx,2)+System.Math.Pow(a.Y-cy,2));
        return Trace(48, t => new Point(cx + radius * System.Math.Cos(start + t * sweep),
            cy + radius * System.Math.Sin(start + t * sweep)));
    }
    internal static bool UsesSeries(JalroLia.State.ChartDrawingTool tool) => tool is ChartDrawingTool.Forecast
        or ChartDrawingTool.GhostFeed or ChartDrawingTool.BarsPattern or ChartDrawingTool.AnchoredVwap
        or ChartDrawingTool.FixedVolume or ChartDrawingTool.AnchoredVolume
        or ChartDrawingTool.DateRange or ChartDrawingTool.DatePriceRange;
    /// <summary>
    /// x maps a fractional bar index to a pixel, and y maps a price to a pixel. An anchor whose
    /// time has no bar index gets index 0. With a single anchor, the range runs to the last loaded
    /// bar.
    /// </summary>
    internal static DrawingArtwork FromSeries(JalroLia.State.ChartDrawing drawing,
        System.Collections.Generic.IReadOnlyList<JalroLia.State.SmoothedCandle> bars,
        System.Func<double,double> x, System.Func<double,double> y, double width, double spacing)
    {
        var result=new DrawingArtwork(); var tool=drawing.Tool; var anchors=drawing.Anchors;
        var indices=anchors.Select(a=>JalroLia.State.ChartDrawingCoordinates.BarIndex(bars,a.Time).GetValueOrDefault()).ToArray();
        var start=indices[0]; var end=indices.Length>1?indices[1]:bars.Count-1; var range=JalroLia.State.ChartDrawingVolume.Range(bars,start,end);
        Point Point(int i)=>new(x(indices[i]),y(anchors[i].Price));
        if(tool is ChartDrawingTool.DateRange or ChartDrawingTool.DatePriceRange)
        {
            // The thresholds treat times as seconds, so 5400 is shown as "1.5 h".
            var duration=System.Math.Abs(anchors[1].Time-anchors[0].Time);
            var label = duration>=86400 ? $"{duration/86400:0.##} d"
                : duration>=3600 ? $"{duration/3600:0.##} h" : $"{duration/60:0.##} min";
            var count=System.Math.Round(System.Math.Abs(end-start));
            result.Label(new Point(Point(0).X,Point(0).Y+4),
                $"{count} bars · {label}",true); return result;
        }
        if(tool==ChartDrawingTool.Forecast)
        {
            // Only bars strictly after the entry time and no later than the target time are
            // checked. The target counts as reached when High meets it for a rising target, or Low
            // for a falling one.
            var status="Pending";
            if(end<start) status="Target precedes entry";
            else if(range is {} candidate)
            {
                bool targetAbove=anchors[1].Price>=anchors[0].Price;
                for(var bar=candidate.First;bar<=candidate.Last;bar++) if(!(bars[bar].Time<=anchors[0].Time||bars[bar].Time>anchors[1].Time)
                    && (targetAbove? bars[bar].High>=anchors[1].Price : bars[bar].Low<=anchors[1].Price))
                    {status="Target reached";break;}
                // An unreached target becomes Expired once the last loaded bar is at or past the
                // target time. Without a range, the status stays Pending.
                if(status=="Pending" && bars[bars.Count-1].Time>=anchors[1].Time) status="Expired";
            }
            result.Label(new Point(Point(1).X,Point(1).Y+12),Number(anchors[1].Price)+" · "+status,true); return result;
        }
        if(tool==ChartDrawingTool.BarsPattern)
        {
            // Builds 1–200 synthetic candles from entry to target, cycling through the shapes of
            // up to 24 bars that end at the start bar. Because length ≤ firstBar+1, the sample
            // index never goes below 0.
            var firstBar=System.Math.Clamp((int)System.Math.Round(start),0,bars.Count-1);
            var length=System.Math.Min(24,firstBar+1);
            var count=(int)System.Math.Clamp(System.Math.Round(System.Math.Abs(end-start)),1,200);
            var anchorDelta=anchors[1].Price-anchors[0].Price;
            double previousClose=anchors[0].Price;
            for(int step=1;step<=count;step++)
            {
                var sample=bars[firstBar-length+1+((step-1)%length)];
                double target=anchors[0].Price+anchorDelta*step/count;
                // Each close is the linear target plus 0.4 of the sample's body, and the final
                // close is pinned to the target price. With four steps and a delta of 8, the
                // targets are +2, +4 and +6, and the last close is exact.
                var close=step==count?anchors[1].Price:target+(sample.Close-sample.Open)*.4;
                var high=System.Math.Max(close,previousClose)+System.Math.Max(0,sample.High-System.Math.Max(sample.Open,sample.Close));
                var low=System.Math.Min(close,previousClose)-System.Math.Max(0,System.Math.Min(sample.Open,sample.Close)-sample.Low);
                result.Candle(x(start+(end-start)*step/count),y,previousClose,high,low,close,spacing);
                previousClose=close;
            }
            return result;
        }
        // This label is used when there is no range, or when a lone anchor lies beyond the loaded
        // bars.
        if(range==null || (indices.Length==1 && start>bars.Count-1)){result.Label(Point(0),"Outside loaded bars",true);return result;}
        int first=range?.First ?? 0,last=range?.Last ?? bars.Count-1;
        if(tool==ChartDrawingTool.GhostFeed)
        {
            // Bars first..last are replayed starting at anchor 2's index and shifted so the first
            // open lands on anchor 2's price. The step thins them to about one per pixel, so 3000
            // samples across 1000 px give a step of 3.
            var samples=last-first+1; var step=System.Math.Max(1,(int)System.Math.Ceiling(samples/System.Math.Max(1.0,width)));
            var delta=anchors[2].Price-bars[first].Open;
            for(var bar=first;bar<=last;bar+=step)
            {
                var source=bars[bar]; var pixel=x(indices[2]+bar-first);
                // Candles more than one spacing outside the visible width are skipped.
                if(pixel<-spacing||pixel>width+spacing)continue;
                result.Candle(pixel,y,source.Open+delta,source.High+delta,source.Low+delta,source.Close+delta,spacing);
            }
            return result;
        }
        if(tool==ChartDrawingTool.AnchoredVwap)
        {
            var vwapLine=new System.Collections.Generic.List<Point>();
            foreach(var sample in ChartDrawingVolume.Vwap(bars,first,last))
            {
                var pixel=x(sample.Bar);
                if(pixel<-spacing||pixel>width+spacing) continue;
                var point=new Point(pixel,y(sample.Value));
                // When the new pixel shares a whole-pixel column with the second-to-last point, it
                // replaces the last point instead of being added. This keeps dense runs from
                // adding a point per bar.
                if(vwapLine.Count>1 && System.Math.Floor(vwapLine[^2].X)==System.Math.Floor(pixel)) vwapLine[^1]=point;
                else vwapLine.Add(point);
            }
            if(vwapLine.Count>0)
            {
                result.Line(vwapLine.ToArray());
                result.Label(vwapLine[^1],"VWAP",false);
            }
            else if(!bars.Skip(first).Take(last-first+1).Any(b=>b.Volume>0))
                result.Label(Point(0),"No volume",true);
            return result;
        }
        var profile=ChartDrawingVolume.Profile(bars,first,last,24);
        if(profile is {} distribution)
        {
            var maximum=distribution.Bins.Max(); var left=x(first);
            // The widest bin is 35% of the range's pixel span, clamped between 12 px and the
            // larger of 12 px and 45% of the width. Each other bin scales to its share of the
            // maximum.
            var rightLimit=System.Math.Clamp(System.Math.Abs(x(last)-left)*.35,12,System.Math.Max(12,width*.45));
            var step=(distribution.High-distribution.Low)/distribution.Bins.Length;
            // IndexOf picks the first bin with the maximum, which gets the amber tone and the POC
            // label.
            int poc=System.Array.IndexOf(distribution.Bins,maximum);
            for(int b=0;b<distribution.Bins.Length;b++) if(distribution.Bins[b]>0)
            {
                var bottom=distribution.Low+b*step; var top=bottom+step;
                double topY=y(top),bottomY=y(bottom); var binRight=left+rightLimit*distribution.Bins[b]/maximum;
                // Bins are given at least 1 px of height so thin bins stay visible.
                result.Area(Box(new Point(left,topY),new Point(binRight,System.Math.Max(topY+1,bottomY))),b==poc?"amber":null);
                if(b==poc)result.Label(new Point(binRight+3,(topY+bottomY)/2),"POC",false);
            }
        }
        else result.Label(Point(0),"No volume",true);
        return result;
    }
    private void Candle(double pixel,System.Func<double,double>y,double open,double high,double low,double close,double spacing)
    {
        // The body half-width is 30% of the bar spacing, clamped to 1–6 px. A candle is green when
        // close ≥ open and coral otherwise.
        var body=System.Math.Clamp(spacing*.3,1,6);
        var tone=close>=open?"green":"coral";
        Strokes.Add(new DrawingStroke(new[]{new Point(pixel,y(high)),new Point(pixel,y(low))},1.3,false,tone));
        Area(Box(new Point(pixel-body,y(open)),new Point(pixel+body,y(close))),tone);
    }
    private static Point Mid(Point a,Point b)=>new((a.X+b.X)/2,(a.Y+b.Y)/2);
    /// <summary>
    /// The corners come in order round the rectangle, from a through (b.X,a.Y), b and (a.X,b.Y).
    /// </summary>
    private static Point[] Box(Point a,Point b)=>new[]{a,new Point(b.X,a.Y),b,new Point(a.X,b.Y)};
    /// <summary>
    /// This returns steps+1 samples with t running from 0 to 1 inclusive.
    /// </summary>
    private static Point[] Trace(int steps,System.Func<double,Point> sample)=>System.Linq.Enumerable.Range(0,steps+1).Select(i=>sample((double)i/steps)).ToArray();
    internal System.Collections.Generic.List<DrawingStroke> Strokes { get; } = new();
    internal System.Collections.Generic.List<DrawingCaption> Captions { get; } = new();
    private void Line(params Point[]points)=>Strokes.Add(new DrawingStroke(points,1.3));
    private void Guide(Point from,Point to)=>Strokes.Add(new DrawingStroke(new[]{from,to},1,false,null,1,true));
    private void Area(Point[] points,string tone=null)=>Strokes.Add(new DrawingStroke(points,1.3,true,tone));
    private void Label(Point at,string text,bool card=false)=>Captions.Add(new DrawingCaption(at,text,card));
    /// <summary>
    /// Prints up to eight decimals with invariant culture and no trailing zeros.
    /// </summary>
    private static string Number(double n)=>n.ToString("0.########",System.Globalization.CultureInfo.InvariantCulture);
}
