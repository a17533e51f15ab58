/*
 * Lets a vertical drag over the price axis rescale the chart's visible price range around its
 * midpoint. The constructor reads the starting range on the engine side, and each Move queues a
 * new range derived from that starting range and the total drag distance.
 */
using JalroLia.State;

namespace JalroLia;

// Vertical drag over the price axis rescales it.
internal sealed class ChartPriceScaleDrag
{
    readonly ChartHost _chart;
    readonly double _startY;
    readonly double _height;
    double _lastY;
    double _startMin;
    double _startMax;

    internal ChartPriceScaleDrag(ChartHost chart, double startY, double height)
    {
        _chart = chart;
        _startY = _lastY = startY;
        _height = height;
        chart.Enqueue(engine =>
        {
            _startMin = ChartEngineInterop.mfx_engine_price_min(engine);
            _startMax = ChartEngineInterop.mfx_engine_price_max(engine);
        });
    }

    /// <summary>
    /// The point must fall in the rightmost PriceAxisWidth pixels, and a panel no wider than the
    /// axis never counts as a hit.
    /// </summary>
    internal static bool IsOnAxis(double panelWidth, double x) => panelWidth > ChartCrosshairOverlay.PriceAxisWidth && x > panelWidth - ChartCrosshairOverlay.PriceAxisWidth;

    internal void Move(double y)
    {
        if (_height <= 0 || y == _lastY) return;
        _lastY = y;
        // Dragging down widens the range and dragging up narrows it; with height 200, a 50-pixel
        // drag down gives 1 + 0.25 * 1.6 = 1.4, while a 125-pixel drag up would give 0 and is
        // clamped to 0.2.
        double factor = Math.Clamp(1 + (y - _startY) / _height * 1.6, 0.2, 6.0);
        _chart.Enqueue(engine =>
        {
            double range = _startMax - _startMin;
            // Start values still at their default zero give a range of 0, so nothing is applied.
            if (!double.IsFinite(range) || range <= 0) return;
            double mid = _startMin + range * 0.5;
            double half = range * factor * 0.5;
            ChartEngineInterop.mfx_engine_set_price_range(engine, mid - half, mid + half);
        });
    }
}
