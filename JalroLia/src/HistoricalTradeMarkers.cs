/*
 * Draws buy and sell markers for backtest fills as text glyphs on a canvas laid over the chart.
 * SetFills turns fills into markers, bumps a generation counter and starts a 100 ms timer. Each
 * tick asks the chart to project the markers into canvas points. The callback redraws the glyphs
 * only when the points come from the current generation and differ from the last drawn set. The
 * pending flag, the generation and the disposed flag are what tie the timer, the asynchronous
 * callback and the fill updates together.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sylerex.Desktop.V1;

namespace JalroLia;

/// <summary>Historical fill annotations projected as a lightweight overlay above the chart.</summary>
internal sealed class HistoricalTradeMarkers : IDisposable
{
    private readonly Canvas _overlay;
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _timer;
    private bool _pending, _disposed;
    private int _generation;
    private IReadOnlyList<HistoricalTradeMarker> _markers = [];
    private IReadOnlyList<(HistoricalTradeMarker Marker, Windows.Foundation.Point Point)> _projected = [];

    internal HistoricalTradeMarkers(SecondaryChartPane chart, Canvas overlay)
    {
        _overlay = overlay;
        _timer = overlay.DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(100);
        _timer.Tick += (_, _) =>
        {
            // The tick does nothing while a projection is in flight, when there are no markers,
            // before the overlay has a width, or before the chart has rendered a frame. It keeps
            // projecting on every later tick, so the glyphs follow any change in the returned
            // points.
            if (_pending || _markers.Count == 0 || _overlay.ActualWidth <= 0 || chart.RenderedFrames == 0) return;
            _pending = true;
            // Captured so the callback can tell whether SetFills ran after this request was
            // issued.
            var generation = _generation;
            chart.ProjectTrades(_markers, points =>
            {
                _pending = false;
                // Stale results and results after Dispose are dropped. The sequence comparison
                // skips rebuilding when every marker and point matches the last drawn set.
                if (_disposed || generation != _generation || _projected.SequenceEqual(points)) return;
                _projected = points; _overlay.Children.Clear();
                foreach (var (marker, point) in points)
                {
                    var glyph = new TextBlock
                    {
                        Text = marker.IsBuy ? "▲" : "▼", FontSize = 15,
                        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(marker.IsBuy ? Microsoft.UI.Colors.DeepSkyBlue : Microsoft.UI.Colors.OrangeRed)
                    };
                    Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(glyph, marker.Label);
                    // The offsets move each 15-point glyph so it sits roughly centred on the
                    // projected point rather than hanging from its top-left corner.
                    Canvas.SetLeft(glyph, point.X - 7); Canvas.SetTop(glyph, point.Y - 9);
                    _overlay.Children.Add(glyph);
                }
            });
        };
    }

    internal void SetFills(IEnumerable<BacktestFill> fills)
    {
        _generation++;
        // Fills whose price fails to parse or is NaN or infinite are dropped. Only a side exactly
        // equal to "BUY" counts as a buy. The accessible label joins side, kind and the raw price
        // string with " · ". Markers are sorted by bar.
        _markers = fills.Select(fill => ChartSeriesMapping.TryParsePrice(fill.Price, out var price) && double.IsFinite(price)
            ? new HistoricalTradeMarker(fill.Bar, price, fill.Side == "BUY", $"{fill.Side} · {fill.Kind} · {fill.Price}") : null).OfType<HistoricalTradeMarker>().OrderBy(marker => marker.Bar).ToArray();
        // Resetting the projected list means the next callback redraws even if the points equal
        // the ones drawn before.
        _overlay.Children.Clear(); _projected = [];
        if (_markers.Count > 0) _timer.Start();
        else _timer.Stop();
    }

    /// <summary>
    /// The flag stops a projection callback that arrives later from touching the overlay.
    /// </summary>
    public void Dispose() { _disposed = true; _timer.Stop(); }
}
