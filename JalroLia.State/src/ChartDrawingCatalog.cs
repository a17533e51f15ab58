/*
 * Holds a fixed catalog of chart drawing tools and answers questions about a tool from it. Each
 * entry gives a display name, a menu group, an icon key, the number of anchor points and optional
 * point labels. Lookups go through a dictionary built once from the list, so Find, IsAnnotation
 * and Accepts give null or false for a tool the list does not contain. Stroke, path and
 * viewport-pinned tools are decided by fixed tool sets rather than by catalog fields. Accepts uses
 * both kinds of check to decide whether a point count is valid for a tool.
 */
namespace JalroLia.State;

/// <summary>
/// Anchors is the exact number of points a finished drawing needs, except for stroke and path
/// tools, whose point count Accepts checks against a range instead. Labels, when set, is a
/// space-separated list with one entry per anchor, such as "0 A B C" for the four anchors of the
/// Elliott correction. Entries can repeat, as "Neck" does in head and shoulders, so they cannot
/// serve as keys.
/// </summary>
public sealed record DrawingToolInfo(ChartDrawingTool Tool, string Name, string Group, string Icon, int Anchors, string? Labels = null);

public static class ChartDrawingCatalog
{
    /// <summary>
    /// Entries in the same group also share an icon key. The list is not strictly ordered by group:
    /// Flag Mark comes last but belongs to "Brushes and shapes", so code that builds menus must
    /// group by the Group string, not by position.
    /// </summary>
    public static readonly IReadOnlyList<DrawingToolInfo> Tools =
    [
        new(ChartDrawingTool.Trendline, "Trendline", "Lines and Fibonacci", "line", 2), new(ChartDrawingTool.HorizontalLine, "Horizontal Line", "Lines and Fibonacci", "line", 1), new(ChartDrawingTool.VerticalLine, "Vertical Line", "Lines and Fibonacci", "line", 1),
        new(ChartDrawingTool.Channel, "Equidistant Channel", "Lines and Fibonacci", "line", 3), new(ChartDrawingTool.Fibonacci, "Fibonacci Retracement", "Lines and Fibonacci", "line", 2),
        new(ChartDrawingTool.Xabcd, "XABCD Pattern", "Chart patterns", "chart-dots", 5, "X A B C D"), new(ChartDrawingTool.Cypher, "Cypher Pattern", "Chart patterns", "chart-dots", 5, "X A B C D"), new(ChartDrawingTool.Abcd, "ABCD Pattern", "Chart patterns", "chart-dots", 4, "A B C D"), new(ChartDrawingTool.TrianglePattern, "Triangle Pattern", "Chart patterns", "chart-dots", 4, "A B C D"), new(ChartDrawingTool.ThreeDrives, "Three Drives", "Chart patterns", "chart-dots", 5, "1 A 2 B 3"), new(ChartDrawingTool.HeadShoulders, "Head and Shoulders", "Chart patterns", "chart-dots", 7, "Start LS Neck Head Neck RS End"),
        new(ChartDrawingTool.Impulse, "Elliott Impulse (1–5)", "Elliott waves and cycles", "chart-area-line", 6, "0 1 2 3 4 5"), new(ChartDrawingTool.Correction, "Elliott Correction (ABC)", "Elliott waves and cycles", "chart-area-line", 4, "0 A B C"), new(ChartDrawingTool.WaveTriangle, "Elliott Triangle (ABCDE)", "Elliott waves and cycles", "chart-area-line", 6, "0 A B C D E"), new(ChartDrawingTool.DoubleCombo, "Elliott Double Combo (WXY)", "Elliott waves and cycles", "chart-area-line", 4, "0 W X Y"), new(ChartDrawingTool.TripleCombo, "Elliott Triple Combo (WXYXZ)", "Elliott waves and cycles", "chart-area-line", 6, "0 W X Y X Z"),
        new(ChartDrawingTool.CyclicLines, "Cyclic Lines", "Elliott waves and cycles", "chart-area-line", 2), new(ChartDrawingTool.TimeCycles, "Time Cycles", "Elliott waves and cycles", "chart-area-line", 2), new(ChartDrawingTool.SineLine, "Sine Line", "Elliott waves and cycles", "chart-area-line", 2),
        new(ChartDrawingTool.LongPosition, "Long Position", "Forecasting", "trending-up", 3, "Entry Target Stop"), new(ChartDrawingTool.ShortPosition, "Short Position", "Forecasting", "trending-up", 3, "Entry Target Stop"), new(ChartDrawingTool.Forecast, "Position Forecast", "Forecasting", "trending-up", 2, "Entry Target"), new(ChartDrawingTool.BarsPattern, "Bars Pattern", "Forecasting", "trending-up", 3, "From To Destination"), new(ChartDrawingTool.GhostFeed, "Ghost Feed", "Forecasting", "trending-up", 2), new(ChartDrawingTool.Sector, "Sector", "Forecasting", "trending-up", 3),
        new(ChartDrawingTool.AnchoredVwap, "Anchored VWAP", "Volume tools", "chart-histogram", 1), new(ChartDrawingTool.FixedVolume, "Fixed Range Volume Profile", "Volume tools", "chart-histogram", 2), new(ChartDrawingTool.AnchoredVolume, "Anchored Volume Profile", "Volume tools", "chart-histogram", 1), new(ChartDrawingTool.PriceRange, "Price Range", "Measurements", "adjustments-horizontal", 2), new(ChartDrawingTool.DateRange, "Date Range", "Measurements", "adjustments-horizontal", 2), new(ChartDrawingTool.DatePriceRange, "Date and Price Range", "Measurements", "adjustments-horizontal", 2),
        new(ChartDrawingTool.Brush, "Brush", "Brushes and shapes", "pencil", 2), new(ChartDrawingTool.Highlighter, "Highlighter", "Brushes and shapes", "pencil", 2), new(ChartDrawingTool.Rectangle, "Rectangle", "Brushes and shapes", "pencil", 2), new(ChartDrawingTool.RotatedRectangle, "Rotated Rectangle", "Brushes and shapes", "pencil", 3), new(ChartDrawingTool.Circle, "Circle", "Brushes and shapes", "pencil", 2), new(ChartDrawingTool.Ellipse, "Ellipse", "Brushes and shapes", "pencil", 2), new(ChartDrawingTool.Triangle, "Triangle", "Brushes and shapes", "pencil", 3), new(ChartDrawingTool.Path, "Path", "Brushes and shapes", "pencil", 2), new(ChartDrawingTool.Polyline, "Polyline", "Brushes and shapes", "pencil", 2), new(ChartDrawingTool.Arc, "Arc", "Brushes and shapes", "pencil", 3), new(ChartDrawingTool.Curve, "Curve", "Brushes and shapes", "pencil", 3), new(ChartDrawingTool.DoubleCurve, "Double Curve", "Brushes and shapes", "pencil", 4), new(ChartDrawingTool.Arrow, "Arrow", "Brushes and shapes", "pencil", 2), new(ChartDrawingTool.ArrowUp, "Arrow Mark Up", "Brushes and shapes", "pencil", 1), new(ChartDrawingTool.ArrowDown, "Arrow Mark Down", "Brushes and shapes", "pencil", 1), new(ChartDrawingTool.ArrowLeft, "Arrow Mark Left", "Brushes and shapes", "pencil", 1), new(ChartDrawingTool.ArrowRight, "Arrow Mark Right", "Brushes and shapes", "pencil", 1), new(ChartDrawingTool.Text, "Text", "Text and notes", "file-plus", 1), new(ChartDrawingTool.Note, "Note", "Text and notes", "file-plus", 1), new(ChartDrawingTool.PriceNote, "Price Note", "Text and notes", "file-plus", 2), new(ChartDrawingTool.PriceLabel, "Price Label", "Text and notes", "file-plus", 1), new(ChartDrawingTool.Callout, "Callout", "Text and notes", "file-plus", 2), new(ChartDrawingTool.Comment, "Comment", "Text and notes", "file-plus", 1), new(ChartDrawingTool.Pin, "Pin", "Text and notes", "file-plus", 1), new(ChartDrawingTool.Signpost, "Signpost", "Text and notes", "file-plus", 1), new(ChartDrawingTool.Table, "Table", "Text and notes", "file-plus", 1), new(ChartDrawingTool.AnchoredText, "Anchored Text", "Text and notes", "file-plus", 1), new(ChartDrawingTool.AnchoredNote, "Anchored Note", "Text and notes", "file-plus", 1), new(ChartDrawingTool.Flag, "Flag Mark", "Brushes and shapes", "pencil", 1)
    ];

    /// <summary>
    /// ToDictionary throws on a duplicate Tool, so a second entry for the same tool makes the class
    /// fail to initialize on first use.
    /// </summary>
    private static readonly Dictionary<ChartDrawingTool, DrawingToolInfo> ByTool = Tools.ToDictionary(entry => entry.Tool);

    /// <summary>
    /// Returns null for any enum value that has no catalog entry.
    /// </summary>
    public static DrawingToolInfo? Find(ChartDrawingTool tool) => ByTool.GetValueOrDefault(tool);

    public static bool IsStroke(ChartDrawingTool tool) => tool is ChartDrawingTool.Brush or ChartDrawingTool.Highlighter;

    public static bool IsPath(ChartDrawingTool tool) => tool is ChartDrawingTool.Path or ChartDrawingTool.Polyline;

    /// <summary>
    /// Compares the group string exactly, so Pin and Signpost count as annotations, while Flag
    /// Mark, filed under "Brushes and shapes", does not. A tool missing from the catalog gives
    /// null, which never equals the group name.
    /// </summary>
    public static bool IsAnnotation(ChartDrawingTool tool) => Find(tool)?.Group == "Text and notes";
    /// <summary>
    /// Both tools are also in the "Text and notes" group, so they pass IsAnnotation too.
    /// </summary>
    public static bool IsViewportPinned(ChartDrawingTool tool) => tool is ChartDrawingTool.Pin or ChartDrawingTool.Signpost;

    /// <summary>
    /// Brush, Highlighter, Path and Polyline accept any count from 2 to 2048 and ignore their
    /// catalog Anchors of 2. A 500-point stroke passes; a 1-point or 2049-point stroke fails. Every
    /// other tool needs exactly its Anchors, so a Trendline accepts 2 and rejects 3. A tool without
    /// an entry is rejected, because null never equals an int.
    /// </summary>
    public static bool Accepts(ChartDrawingTool tool, int count) => IsStroke(tool) || IsPath(tool) ? count >= 2 && count <= 2048 : Find(tool)?.Anchors == count;
}
