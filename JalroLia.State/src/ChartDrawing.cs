using System.Globalization;

namespace JalroLia.State;

/// <summary>An annotation anchor: a bar time and a price.</summary>
public readonly record struct ChartDrawingAnchor(double Time, double Price);

public readonly record struct DrawingViewportPoint(double X, double Y);

/// <summary>One chart annotation: which tool, on which anchors, and optionally a color (a hex string, or null for the pane's
/// default color at draw time), a text label, or explicit viewport coordinates.</summary>
public sealed record ChartDrawing(Guid Id, ChartDrawingTool Tool, ChartDrawingAnchor[] Anchors, string? Color = null, string? Text = null)
{
    public DrawingViewportPoint? Viewport { get; init; }
}

/// <summary>The drawing palette's swatch list: named color, hex value — the first swatch is the default, encoded as null meaning
/// "the pane's own tone". Hex is also exactly what gets stored on a drawing.</summary>
public static class ChartDrawingPalette
{
    /// <summary>
    /// The first entry's null hex is the default swatch. A drawing stored with null takes the
    /// pane's tone when drawn.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, string? Hex)> Colors =
    [
        ("Magenta (default)", null),
        ("Blue", "#2F8CFF"),
        ("Green", "#19B36B"),
        ("Amber", "#F5A524"),
        ("Red", "#F0503C"),
        ("Violet", "#8B5CF6"),
        ("Cyan", "#12B5CB"),
        ("Grey", "#8A8F98"),
    ];

    /// <summary>Parse a <c>#RRGGBB</c> swatch or stored-drawing color; null for anything else.</summary>
    public static (byte R, byte G, byte B)? Parse(string? hex)
    {
        // Only '#' followed by exactly six hex digits is accepted. HexNumber allows no sign or
        // prefix.
        if (hex is null || hex.Length != 7 || hex[0] != '#'
            || !int.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            return null;
        // Each byte cast keeps the low 8 bits of the shift, so "#2F8CFF" gives R 0x2F, G 0x8C, B
        // 0xFF.
        return ((byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }
}

/// <summary>A drawing's per-anchor coordinate logic: how many endpoints each tool kind has, which endpoint a shift-straighten
/// pins against, whether a dragged endpoint straightens, and the conversion between bar times and bar indexes.</summary>
public static class ChartDrawingCoordinates
{
    /// <summary>The number of selectable/draggable endpoints a drawing kind has — looked up through its catalog entry.</summary>
    public static int AnchorCount(ChartDrawingTool tool)
        => ChartDrawingCatalog.Find(tool)?.Anchors ?? 0;

    /// <summary>For the two-point straight-line tools (trendline and channel), the index of the <em>other</em> endpoint a freehand
    /// endpoint snaps against while shift-straightening. Null for every other tool kind.</summary>
    public static int? StraightenPartner(ChartDrawingTool tool, int anchor)
        => tool is ChartDrawingTool.Trendline or ChartDrawingTool.Channel && anchor is 0 or 1 ? 1 - anchor : null;

    /// <summary>Straightens one freehand endpoint against the opposite endpoint. <paramref name="fromX"/>/<paramref name="fromY"/>
    /// is the opposite endpoint in viewport pixels; <paramref name="toX"/>/<paramref name="toY"/> is the raw pointer position.
    /// Returns the (possibly snapped) endpoint plus which axis snapped: horizontal when the vertical offset is within the
    /// tolerance and smaller than the horizontal one, vertical the other way round, and otherwise the raw position with
    /// <see cref="ChartLineSnap.None"/>.</summary>
    public static (double X, double Y, ChartLineSnap Snap) Straighten(double fromX, double fromY, double toX, double toY)
    {
        var dx = Math.Abs(toX - fromX);
        var dy = Math.Abs(toY - fromY);
        var distance = Math.Sqrt(dx * dx + dy * dy);
        // NaN or infinite coordinates also fail the finiteness check and return the raw point.
        if (!double.IsFinite(distance) || distance < 24) return (toX, toY, ChartLineSnap.None); // too close to judge an axis
        // One threshold scaling both ways: a shallow line stretched wide and the same span made short must snap identically.
        var tolerance = Math.Clamp(distance * 0.03, 4, 8);
        if (dy <= tolerance && dx > dy) return (toX, fromY, ChartLineSnap.Horizontal);
        if (dx <= tolerance && dy > dx) return (fromX, toY, ChartLineSnap.Vertical);
        return (toX, toY, ChartLineSnap.None);
    }

    /// <summary>The freehand endpoint once its straighten axis is chosen: snapped to the partner in the one pinned axis when
    /// constrained, or exactly the raw endpoint unchanged when not (<see cref="ChartLineSnap.None"/>).</summary>
    public static ChartDrawingAnchor Straightened(ChartDrawingAnchor end, ChartDrawingAnchor partner, ChartLineSnap snap) => snap switch
    {
        ChartLineSnap.Horizontal => end with { Price = partner.Price },
        ChartLineSnap.Vertical => end with { Time = partner.Time },
        _ => end,
    };

    /// <summary>A bar time as a fractional bar index: inside the span it interpolates between the bracketing bars; past either
    /// end it extrapolates at one trailing interval per index. A single bar only maps its own time. Null when there are no
    /// candles.</summary>
    public static double? BarIndex(IReadOnlyList<SmoothedCandle> candles, double time)
    {
        if (candles.Count == 0) return null;
        var lastIndex = candles.Count - 1;
        // A single bar has no interval, so any time other than its own cannot be placed.
        if (lastIndex == 0) return candles[0].Time == time ? 0 : null;

        var step = LastStep(candles);
        // Before the first bar the index is negative. With a first bar at 1000 and a step of 60,
        // time 880 maps to -2.
        if (time <= candles[0].Time) return (time - candles[0].Time) / step;
        if (time >= candles[lastIndex].Time) return lastIndex + (time - candles[lastIndex].Time) / step;

        // The search keeps candles[lower].Time <= time < candles[upper].Time, which relies on
        // times being ascending.
        var lower = 0;
        var upper = lastIndex;
        while (upper - lower > 1)
        {
            var middle = (lower + upper) / 2;
            if (candles[middle].Time <= time) lower = middle;
            else upper = middle;
        }

        // With bars at 100 and 160 and a time of 130, the result is lower + 0.5.
        double span = candles[upper].Time - candles[lower].Time;
        // Equal neighbouring times give a zero span, and the lower index is returned instead of
        // dividing by zero.
        return span > 0 ? lower + (time - candles[lower].Time) / span : lower;
    }

    /// <summary>The inverse of <see cref="BarIndex"/>: a fractional bar index as a bar time. Inside the span the fractional
    /// index interpolates the bars' times; past either end it extrapolates at one trailing interval per index.</summary>
    public static double? BarTime(IReadOnlyList<SmoothedCandle> candles, double index)
    {
        if (candles.Count == 0 || !double.IsFinite(index)) return null;
        var lastIndex = candles.Count - 1;
        // Any finite index maps to the single bar's time.
        if (lastIndex == 0) return candles[0].Time; // a single bar has no step; it is every extrapolated index's time

        // An index exactly at lastIndex goes through this branch and gives the last time. This
        // also keeps lower + 1 in range below.
        if (index <= 0 || index >= lastIndex)
        {
            // One bar interval per unit of index, outside the retained span.
            var edgeIndex = index <= 0 ? 0 : lastIndex;
            return candles[edgeIndex].Time + (index - edgeIndex) * LastStep(candles);
        }

        // Here 0 < index < lastIndex, so lower + 1 is at most lastIndex.
        var lower = (int)Math.Floor(index);
        return candles[lower].Time + (index - lower) * (candles[lower + 1].Time - candles[lower].Time);
    }

    /// <summary>The trailing interval used for past-the-ends extrapolation, clamped at 1 so a same-millisecond replay never
    /// freezes the projection.</summary>
    private static double LastStep(IReadOnlyList<SmoothedCandle> candles)
        => Math.Max(1.0, candles[candles.Count - 1].Time - candles[candles.Count - 2].Time);
}
