using JalroLia.State;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace JalroLia;

internal static class ChartDrawingMenus
{
    /// <summary>
    /// Built once and shared by the menu and the strip. GroupBy keeps families in the order their
    /// first member appears in the catalog, and members in catalog order within each family.
    /// </summary>
    private static readonly IGrouping<string, DrawingToolInfo>[] Groups = ChartDrawingCatalog.Tools
        .GroupBy(entry => entry.Group)
        .ToArray();

    internal static void Populate(IList<MenuFlyoutItemBase> items, Action<ChartDrawingTool> select)
    {
        foreach (var group in Groups)
        {
            var sub = new MenuFlyoutSubItem
            {
                Text = group.Key,
                Icon = GroupIcon(group.First().Tool, 14)
            };
            AddTools(sub.Items, group, select);
            items.Add(sub);
        }
    }

    private static void AddTools(IList<MenuFlyoutItemBase> items, IEnumerable<DrawingToolInfo> tools, Action<ChartDrawingTool> select)
    {
        foreach (var tool in tools)
        {
            // foreach gives each iteration its own variable, so each item's lambda selects its own
            // tool.
            var item = ChartMenu.Action(tool.Name, ChartMenu.DrawingIcon(tool.Tool), () => select(tool.Tool), true);
            // Enum member names become test ids, for example "draw.Trendline", so renaming a member
            // breaks UI tests that look up that id.
            AutomationProperties.SetAutomationId(item, "draw." + tool.Tool);
            if (tool.Tool is ChartDrawingTool.FixedVolume or ChartDrawingTool.AnchoredVolume)
            {
                ToolTipService.SetToolTip(item, "Estimates volume at price from each candle’s high–low range. POC marks the highest-volume row.");
            }
            else if (tool.Tool == ChartDrawingTool.AnchoredVwap)
            {
                ToolTipService.SetToolTip(item, "Volume-weighted average of candle typical prices, starting at the chosen bar.");
            }
            items.Add(item);
        }
    }

    // The drawing strip — one button per family, the member list drops out beneath it.
    internal static void PopulateStrip(StackPanel strip, Action<ChartDrawingTool> select)
    {
        foreach (var group in Groups)
        {
            // AddTools builds fresh items on every call, so the strip's flyouts never share item
            // instances with the context menu.
            var flyout = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
            AddTools(flyout.Items, group, select);
            var button = new Button
            {
                Style = (Style)Application.Current.Resources["MxToolButton"],
                Width = 28, Height = 28,
                Padding = new Thickness(0),
                Content = GroupIcon(group.First().Tool, 16),
                Tag = group.Key,
                Flyout = flyout
            };
            ToolTipService.SetToolTip(button, group.Key);
            AutomationProperties.SetName(button, group.Key);
            // Keyed on the first member, for example "drawing.group.LongPosition". Moving a different
            // tool to the front of a family changes this id.
            AutomationProperties.SetAutomationId(button, "drawing.group." + group.First().Tool);
            strip.Children.Add(button);
        }
    }

    // A few families show a member's glyph or a glyph of their own on the button.
    private static IconElement GroupIcon(ChartDrawingTool first, int size) => first switch
    {
        ChartDrawingTool.TimeEvent => ToolIcon(ChartDrawingTool.TrendEvent, size),
        ChartDrawingTool.AnchoredVwap => ToolIcon(ChartDrawingTool.FixedVolume, size),
        ChartDrawingTool.PriceRange => Ink("ruler-2", size),
        _ => ToolIcon(first, size)
    };

    private static Ico Ink(string kind, int size) => new()
    {
        Kind = kind,
        Tone = "teal",
        FontSize = size
    };

    /// <summary>
    /// A catalog tool without a case of its own shows its catalog icon. Any other unlisted tool
    /// throws while the menus are being populated.
    /// </summary>
    internal static IconElement ToolIcon(ChartDrawingTool tool, int size = 14) => tool switch
    {
        // The intraday record pair shares the exact pivot rhythm of the
        // chart's main-menu lightning button (MxChartView.ManualRegimeButton), so
        // the drawing-tool entries and that button read as the same two actions
        // wherever they surface.
        ChartDrawingTool.BuyTradeEvent => Swing(size,
            new Point[] { new(1, 14), new(5, 3), new(9, 10), new(12, 5), new(16, 13) }, true),
        ChartDrawingTool.SellTradeEvent => Swing(size,
            new Point[] { new(1, 14), new(5, 5), new(9, 10), new(12, 2), new(16, 11) }, true),
        ChartDrawingTool.IntradayRegime => Swing(size,
            new Point[] { new(1, 12), new(5, 4), new(10, 10), new(16, 2) }),
        // Chart-mining's five-point wave on the same swing grammar.
        ChartDrawingTool.Abcd => Swing(size,
            new Point[] { new(1, 15), new(4, 10), new(6, 12), new(10, 4), new(12, 7), new(16, 1) }),
        ChartDrawingTool.ThreeDrives => Swing(size,
            new Point[] { new(1, 2), new(6, 11), new(10, 6), new(16, 14) }),
        // Chart-mining's structure points — N/M then W/V, the W/V taller.
        ChartDrawingTool.NMPattern => Swing(size,
            new Point[] { new(1, 14), new(4, 2), new(7, 12), new(10, 5), new(13, 10), new(16, 7) }),
        ChartDrawingTool.WVPattern => Swing(size,
            new Point[] { new(1, 13), new(4, 7), new(7, 10), new(10, 4), new(13, 7), new(16, 1) }),
        ChartDrawingTool.HeadShoulders => Swing(size,
            new Point[] { new(1, 13), new(3, 7), new(6, 11), new(9, 2), new(11, 11), new(14, 7), new(16, 13) }),
        ChartDrawingTool.TimeTrade or ChartDrawingTool.Crosshair => Ink("crosshair", size),
        ChartDrawingTool.LineChart => Ink("line", size),
        ChartDrawingTool.SupportRole => Ink("minus", size),
        ChartDrawingTool.VerticalLine => Ink("separator-vertical", size),
        ChartDrawingTool.Ray => Ink("slashes", size),
        ChartDrawingTool.ExtendedLine => Ink("menu-deep", size),
        ChartDrawingTool.Channel => Ink("polygon", size),
        ChartDrawingTool.Polyline => Ink("wave-saw-tool", size),
        ChartDrawingTool.Impulse => Ink("activity-heartbeat", size),
        ChartDrawingTool.MeasurePrice => Ink("spacing-horizontal", size),
        ChartDrawingTool.Fibonacci => Ink("chart-arcs", size),
        ChartDrawingTool.CyclicLines => Ink("wave-sine", size),
        ChartDrawingTool.TimeEvent => Ink("arrow-bar-up", size),
        ChartDrawingTool.PriceEvent => Ink("arrow-bar-down", size),
        ChartDrawingTool.TrendEvent => Ink("trending-up", size),
        ChartDrawingTool.Candlestick => Ink("chart-candle", size),
        ChartDrawingTool.Harmonic12345 => Ink("chart-dots-2", size),
        ChartDrawingTool.Harmonic => Ink("chart-pie", size),
        ChartDrawingTool.AnchoredVwap => Ink("chart-infographic", size),
        ChartDrawingTool.FixedVolume => VolumeProfile(size),
        ChartDrawingTool.AnchoredVolume => Ink("chart-bar-popular", size),
        ChartDrawingTool.PriceRange => Ink("arrows-vertical", size),
        ChartDrawingTool.DateRange => Ink("arrows-horizontal", size),
        ChartDrawingTool.DatePriceRange => Ink("dimensions", size),
        ChartDrawingTool.Brush => Ink("brush", size),
        ChartDrawingTool.Highlighter => Ink("highlight", size),
        ChartDrawingTool.Rectangle => Ink("rectangle", size),
        ChartDrawingTool.RotatedRectangle => Ink("square-rotated", size),
        ChartDrawingTool.Circle => Ink("circle", size),
        ChartDrawingTool.Ellipse => Ink("oval-vertical", size),
        ChartDrawingTool.Triangle => Ink("triangle", size),
        ChartDrawingTool.Path => Ink("route", size),
        ChartDrawingTool.Curve => Ink("vector-spline", size),
        ChartDrawingTool.DoubleCurve => Ink("vector-bezier-arc", size),
        ChartDrawingTool.ArrowCurve => Ink("vector-bezier-2", size),
        ChartDrawingTool.ArrowMarkedCurve => Ink("vector-bezier", size),
        ChartDrawingTool.ArrowMarker => Ink("arrow-up-right", size),
        ChartDrawingTool.ArrowUp => Ink("arrow-up", size),
        ChartDrawingTool.ArrowDown => Ink("arrow-down", size),
        ChartDrawingTool.ArrowLeft => Ink("arrow-left", size),
        ChartDrawingTool.ArrowRight => Ink("arrow-right", size),
        ChartDrawingTool.Text => Ink("text-size", size),
        ChartDrawingTool.Note => Ink("note", size),
        ChartDrawingTool.AnchoredText => Ink("report-money", size),
        ChartDrawingTool.Comment => Ink("tag", size),
        ChartDrawingTool.Callout => Ink("message-2", size),
        ChartDrawingTool.PriceNote => Ink("message-dots", size),
        ChartDrawingTool.PricePoint => Ink("map-pin", size),
        ChartDrawingTool.Signpost => Ink("sign-right", size),
        ChartDrawingTool.Table => Ink("table", size),
        ChartDrawingTool.Projection => Ink("text-resize", size),
        ChartDrawingTool.AnchoredImage => Ink("pinned", size),
        ChartDrawingTool.Flag => Ink("flag", size),
        _ when ChartDrawingCatalog.Find(tool) is { } info => Ink(info.Icon, size),
        _ => throw new ArgumentOutOfRangeException(nameof(tool))
    };

    // A by-price histogram: a left wall with rows of varying width running off it.
    // Same PathIcon ink as the swing pivots below.
    private static PathIcon VolumeProfile(int size)
    {
        // Nonzero fill unions the overlapping rectangles, so the wall and the rows render as one
        // solid shape.
        var ink = new GeometryGroup { FillRule = FillRule.Nonzero };
        ink.Children.Add(new RectangleGeometry { Rect = new(1, 1, 1.2, 16) });
        // Rows sit at y = 2, 5, 8, 11 and 14, each 1.4 high, and start at x = 2 to overlap the
        // wall, which spans 1 to 2.2.
        var rows = new[] { 6d, 11, 15, 9, 4 };
        for (var index = 0; index < rows.Length; index++)
            ink.Children.Add(new RectangleGeometry
            {
                Rect = new(2, 2 + 3 * index, rows[index], 1.4)
            });
        return InkPath(ink, size);
    }

    // A zigzag of round pivots at explicit points. WinUI's current face
    // has no trade-up/trade-down glyph, so the pair is drawn as ink rather than
    // swapped to a wrong substitute within one menu.
    private static PathIcon Swing(int size, Point[] pivots, bool triangles = false)
    {
        var ink = new GeometryGroup { FillRule = FillRule.Nonzero };
        // Draws one leg as a filled quad offset by halfStroke on each side, so the leg is 2 ×
        // halfStroke wide.
        void AddLeg(Point a, Point r, double halfStroke)
        {
            var dx = r.X - a.X;
            var dy = r.Y - a.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // This is the unit normal scaled to halfStroke. For (1,14)→(5,3): dx = 4, dy = −11,
            // length ≈ 11.70, n ≈ (0.583, 0.212). Consecutive pivots must differ, because a zero
            // length divides by zero.
            var nx = -dy * halfStroke / length;
            var ny = dx * halfStroke / length;
            var unit = new PathFigure
            {
                StartPoint = new(a.X + nx, a.Y + ny),
                IsClosed = true,
                IsFilled = true
            };
            unit.Segments.Add(new LineSegment { Point = new(a.X - nx, a.Y - ny) });
            unit.Segments.Add(new LineSegment { Point = new(r.X - nx, r.Y - ny) });
            unit.Segments.Add(new LineSegment { Point = new(r.X + nx, r.Y + ny) });
            var geometry = new PathGeometry();
            geometry.Figures.Add(unit);
            ink.Children.Add(geometry);
        }
        // Round pivots, thinned to the tool nav's pitch.
        foreach (var pivot in pivots)
            ink.Children.Add(new EllipseGeometry { Center = pivot, RadiusX = 1, RadiusY = 1 });
        // n pivots give n − 1 legs, each 1.24 wide.
        for (var leg = 1; leg < pivots.Length; leg++)
            AddLeg(pivots[leg - 1], pivots[leg], 0.62);
        // Requires at least five pivots, since it indexes 0, 2 and 4; both trade-pair shapes pass
        // exactly five.
        if (triangles)
        {
            // The trade pair adds thinner spans from pivot 0 to 2 and from 2 to 4.
            AddLeg(pivots[0], pivots[2], 0.36);
            AddLeg(pivots[2], pivots[4], 0.36);
        }
        return InkPath(ink, size);
    }

    /// <summary>
    /// Icons come out 2 smaller than the requested size: 14 gives 12 × 12 and 16 gives 14 × 14.
    /// </summary>
    private static PathIcon InkPath(Geometry ink, int size) => new()
    {
        Data = ink,
        Width = size - 2,
        Height = size - 2,
        Foreground = (Brush)Application.Current.Resources["MxIconTeal"]
    };
}
