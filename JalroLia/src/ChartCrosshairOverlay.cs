/*
 * Draws a pointer crosshair over a chart canvas: dashed guide lines, a small solid cross at the
 * pointer, a price tag at the right edge of the plot, a time tag below it and a card with the
 * candle's values and indicator values. Move places the lines at once, then queues a read on the
 * chart host; the result comes back through the canvas dispatcher and is shown only if no Hide ran
 * in between, which a generation counter tracks. Only one read is outstanding at a time, and a new
 * read follows if the pointer moved meanwhile. TimeChanged reports the hovered candle time, or
 * null, only when it changes. TryWheelZoom turns wheel input into an engine pinch and suspends the
 * crosshair for a short quiet time.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace JalroLia;

internal sealed class ChartCrosshairOverlay
{
    /// <summary>
    /// Width of the price axis strip on the right; the plot area is the canvas width minus this,
    /// both here and in TryWheelZoom.
    /// </summary>
    internal const double PriceAxisWidth = 64;
    private const double TimeAxisHeight = 22;
    /// <summary>
    /// After a wheel zoom, Move ignores pointer input until this many milliseconds of
    /// Environment.TickCount64 have passed.
    /// </summary>
    private const int WheelQuietTimeMs = 180;
    private readonly Canvas _canvas;
    private readonly Func<ChartHost?> _host;
    private readonly Func<IReadOnlyList<State.SmoothedCandle>> _candles;
    private readonly Func<int> _precision;
    private readonly Border _priceTag;
    private readonly Border _timeTag;
    private readonly Border _card;
    private readonly Line _vertical = Hairline(), _horizontal = Hairline();
    private readonly Line _markerX = Hairline(true), _markerY = Hairline(true);
    private readonly TextBlock _priceText = Text(), _timeText = Text();
    private readonly TextBlock _nearestCandle = Text(), _candleTime = Text(), _candleValues = Text(), _indicatorValues = Text();
    /// <summary>
    /// _point is the crosshair position in canvas units, or null while hidden; _gesturePoint is
    /// where a gesture suspended it, and a Move at exactly that spot is ignored so the crosshair
    /// stays away until the pointer really moves.
    /// </summary>
    private (double X, double Y)? _point, _gesturePoint;
    private long _resumeAfter;
    /// <summary>
    /// Increased by every Hide that actually hides; a queued read compares its captured copy to
    /// detect that its result is stale.
    /// </summary>
    private int _generation;
    /// <summary>
    /// True while a read is queued, so pointer moves never stack up more than one engine request.
    /// </summary>
    private bool _reading;
    private double? _publishedTime;
    internal event Action<double?>? TimeChanged;
    /// <summary>
    /// Static and shared by all overlays: once the engine lacks the crosshair-details entry point,
    /// every later read goes straight to the fallback path.
    /// </summary>
    private static volatile bool _legacyEngine;

    internal ChartCrosshairOverlay(Canvas canvas, Func<ChartHost?> host,
        Func<IReadOnlyList<State.SmoothedCandle>> candles, Func<int> precision)
    {
        _canvas = canvas;
        _host = host;
        _candles = candles;
        _precision = precision;
        _priceTag = Bubble(_priceText);
        _timeTag = Bubble(_timeText);
        _priceText.FontSize = _timeText.FontSize = 10;
        _nearestCandle.Text = "Nearest candle";
        _nearestCandle.Foreground = Brush("MxSecondaryText");
        _candleTime.FontWeight = FontWeights.SemiBold;
        _indicatorValues.Foreground = Brush("MxSecondaryText");
        var readout = new StackPanel { Spacing = 3 };
        readout.Children.Add(_nearestCandle);
        readout.Children.Add(_candleTime);
        readout.Children.Add(_candleValues);
        readout.Children.Add(_indicatorValues);
        _card = Bubble(readout);
        _card.Padding = new Thickness(9, 6, 9, 6);
        _card.MaxWidth = 210;
        AutomationProperties.SetAutomationId(_card, "chart.crosshair.details");
        // Children added later draw on top, so the tags and card cover the lines.
        foreach (UIElement item in new UIElement[] { _vertical, _horizontal, _markerX, _markerY, _priceTag, _timeTag, _card }) _canvas.Children.Add(item);
        _timeTag.Visibility = _card.Visibility = _priceTag.Visibility = Visibility.Collapsed;
        // The overlay is hidden through opacity; the lines stay in the canvas and are just
        // repositioned.
        _canvas.Opacity = 0;
        // A resize makes the stored positions meaningless, so the crosshair is hidden until the
        // next move.
        _canvas.SizeChanged += (_, _) =>
        {
            Hide();
        };
    }

    private double PlotWidth => Math.Max(0, _canvas.ActualWidth - PriceAxisWidth);
    private double PlotHeight => Math.Max(0, _canvas.ActualHeight - TimeAxisHeight);

    internal void Move(Windows.Foundation.Point point, bool enabled)
    {
        // Points on the axis strips hide the crosshair, e.g. any X greater than the canvas width
        // minus 64.
        if (!enabled || _candles().Count == 0 || point.X < 0 || point.X > PlotWidth || point.Y < 0 || point.Y > PlotHeight) { Hide(); return; }
        if (Environment.TickCount64 < _resumeAfter || _gesturePoint == (point.X, point.Y) || _point == (point.X, point.Y)) return;
        _gesturePoint = null;
        // First move after hiding: the engine's own crosshair is cleared and the tags stay
        // collapsed until fresh readout data arrives.
        if (_point is null)
        {
            _host()?.Enqueue(ChartEngineInterop.mfx_engine_clear_crosshair);
            _timeTag.Visibility = _card.Visibility = _priceTag.Visibility = Visibility.Collapsed;
            _canvas.Opacity = 1;
        }
        _point = (point.X, point.Y);
        SetLine(_vertical, point.X, 0, point.X, PlotHeight);
        SetLine(_horizontal, 0, point.Y, PlotWidth, point.Y);
        // These two lines form an 8-unit cross centred on the pointer.
        SetLine(_markerX, point.X - 4, point.Y, point.X + 4, point.Y);
        SetLine(_markerY, point.X, point.Y - 4, point.X, point.Y + 4);
        // Runs before the new read so tags still visible from the last readout follow the pointer
        // straight away.
        PlaceReadout(point);
        ReadAtPointer();
    }

    internal void Suspend(Windows.Foundation.Point point, bool wheel = false)
    {
        _gesturePoint = (point.X, point.Y);
        if (wheel) _resumeAfter = Environment.TickCount64 + WheelQuietTimeMs;
        Hide();
    }

    internal void Hide()
    {
        if (_point is null) return;
        _point = null;
        _generation++;
        _canvas.Opacity = 0;
        _timeTag.Visibility = _card.Visibility = _priceTag.Visibility = Visibility.Collapsed;
        PublishTime(null);
    }

    internal static bool TryWheelZoom(Microsoft.UI.Xaml.Controls.SwapChainPanel panel, ChartHost? host, PointerRoutedEventArgs args, ChartCrosshairOverlay? overlay)
    {
        var point = args.GetCurrentPoint(panel);
        int delta = point.Properties.MouseWheelDelta;
        double plotWidth = panel.ActualWidth - PriceAxisWidth;
        // Returning false without setting Handled leaves the event to other handlers.
        if (host is null || delta == 0 || point.Properties.IsHorizontalMouseWheel || plotWidth <= 0) return false;
        // One notch (delta 120) gives 1.1, minus one notch gives about 0.909; the notch count is
        // clamped to ±32. The centre is the plot-clamped X scaled by the composition scale, taken
        // as at least 1.
        float factor = (float)Math.Pow(1.1, Math.Clamp(delta / 120d, -32, 32));
        float center = (float)Math.Clamp(point.Position.X, 0, plotWidth) * Math.Max(1, panel.CompositionScaleX);
        overlay?.Suspend(point.Position, true);
        host.Enqueue(engine => ChartEngineInterop.mfx_engine_pinch(engine, factor, center));
        args.Handled = true;
        return true;
    }

    private void ReadAtPointer()
    {
        // Position and sizes are read here and passed by value, so the queued work uses the values
        // from the moment of the request.
        if (_reading || _point is not var (sourceX, sourceY)) return;
        var host = _host(); if (host is null) return;
        int generation = _generation;
        var candles = _candles();
        float height = (float)_canvas.ActualHeight; double width = PlotWidth;
        float scale = (float?)_canvas.XamlRoot?.RasterizationScale ?? 1;
        _reading = true;
        host.Enqueue(engine =>
        {
            Readout? data = Read(engine, new Windows.Foundation.Point(sourceX, sourceY), height, width, scale, candles);
            _canvas.DispatcherQueue.TryEnqueue(() =>
            {
                _reading = false;
                // If the crosshair was hidden meanwhile the result is dropped; _reading is already
                // cleared, so the next Move can start a new read.
                if (_point is not var (currentX, currentY)) return;
                if (generation == _generation) ShowReadout(data, new Windows.Foundation.Point(currentX, currentY));
                // A read for an old generation or an old position is followed by one for the
                // current position.
                if (generation != _generation || (currentX, currentY) != (sourceX, sourceY)) ReadAtPointer();
            });
        });
    }

    /// <summary>
    /// Tries the engine's structured details first and returns them if they include a candle;
    /// otherwise it derives the candle index from bar spacing.
    /// </summary>
    private static Readout? Read(IntPtr engine, Windows.Foundation.Point point, float height, double width, float scale,
        IReadOnlyList<State.SmoothedCandle> candles)
    {
        Readout? structured = null;
        if (!_legacyEngine)
        {
            try
            {
                structured = ChartScripts.Parse<Readout>(ChartEngineInterop.mfx_engine_crosshair_details(
                    engine, (float)point.X, (float)point.Y, height));
                if (structured?.Candle is not null) return structured;
            }
            catch (EntryPointNotFoundException) { _legacyEngine = true; }
        }
        // Bar spacing is divided by the rasterization scale to match the canvas units of the
        // pointer.
        double spacing = ChartEngineInterop.mfx_engine_bar_spacing(engine) / scale;
        if (candles.Count == 0 || !double.IsFinite(spacing) || spacing <= 0) return structured;
        // Example: right index 99, plot width 500, pointer X 450, spacing 10 gives 99 − 5 = 94.
        double index = Math.Round(ChartEngineInterop.mfx_engine_right_index(engine) - (width - point.X) / spacing);
        if (!double.IsFinite(index)) return structured;
        double? price = structured?.Price;
        // Without structured data, a price is read only when the pointer is at or above the Y of
        // the lowest visible price.
        if (structured is null)
        {
            double low = ChartEngineInterop.mfx_engine_price_min(engine);
            float plotLow = ChartEngineInterop.mfx_engine_price_to_y_h(engine, low, height);
            if (point.Y <= plotLow) price = ChartEngineInterop.mfx_engine_y_to_price_h(engine, (float)point.Y, height);
        }
        // Indices past either end are clamped to the first or last candle and marked as nearest;
        // fallback readouts carry no indicator values.
        var candle = candles[(int)Math.Clamp(index, 0, candles.Count - 1)];
        return new Readout(price, new Candle(candle.Time, candle.Open, candle.High, candle.Low, candle.Close, candle.Volume),
            Array.Empty<IndicatorValue>(), structured is not null || index < 0 || index >= candles.Count);
    }

    private void ShowReadout(Readout? data, Windows.Foundation.Point point)
    {
        int digits = _precision();
        string Price(double value) => ChartSeriesMapping.FormatPrice(value, digits);
        // The Price local function captures digits, so this default of 5 also applies to its
        // formatting.
        if (digits < 0) digits = 5;
        _priceTag.Visibility = data?.Price is double value && double.IsFinite(value) ? Visibility.Visible : Visibility.Collapsed;
        if (_priceTag.Visibility == Visibility.Visible) _priceText.Text = Price(data!.Price!.Value);
        _card.Visibility = data?.Candle is null ? Visibility.Collapsed : Visibility.Visible;
        // The time tag appears only for an exact candle, not a nearest one.
        _timeTag.Visibility = data is not null && data.Candle is not null && !data.IsNearest ? Visibility.Visible : Visibility.Collapsed;
        if (data?.Candle is { } candle)
        {
            // Candle time is read as Unix seconds and shown in UTC with invariant culture, like "5
            // Mar 14:30".
            var time = DateTimeOffset.FromUnixTimeSeconds((long)candle.Time);
            string label = time.ToString("d MMM HH:mm", CultureInfo.InvariantCulture);
            _nearestCandle.Visibility = data.IsNearest ? Visibility.Visible : Visibility.Collapsed;
            _timeText.Text = label;
            _candleTime.Text = label + " UTC";
            _candleValues.Text = $"O {Price(candle.Open)}   H {Price(candle.High)}\nL {Price(candle.Low)}   C {Price(candle.Close)}\nVol {candle.Volume.ToString("0.##", CultureInfo.InvariantCulture)}";
            // Indicator rows fit the plot height: 180 allows (180 − 105) / 15 = 5 rows, 150 allows
            // 3, below 120 none.
            int rows = Math.Clamp((int)((PlotHeight - 105) / 15), 0, 5);
            // Example: 2 price digits give "0.###"; the optional decimals are kept between 3 and
            // 6.
            string indicatorFormat = "0." + new string('#', Math.Clamp(digits + 1, 3, 6));
            _indicatorValues.Text = string.Join("\n", data.Indicators.Take(rows).Select(indicator =>
                indicator.Name + (indicator.Plot is null ? "" : " · " + indicator.Plot) + "   " + indicator.Value.ToString(
                    indicatorFormat, CultureInfo.InvariantCulture)));
            _indicatorValues.Visibility = _indicatorValues.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        PlaceReadout(point);
        // Only an exact candle publishes its time; a nearest candle or missing data publishes
        // null.
        PublishTime(data is not { IsNearest: false } ? null : data.Candle?.Time);
    }

    private void PlaceReadout(Windows.Foundation.Point point)
    {
        if (_priceTag.Visibility == Visibility.Visible)
        {
            var size = Measure(_priceTag, PriceAxisWidth);
            // Right-aligned 4 units inside the plot edge, centred on the pointer and kept within
            // the plot height.
            Canvas.SetLeft(_priceTag, Math.Max(0, PlotWidth - size.Width - 4));
            Canvas.SetTop(_priceTag, Math.Clamp(point.Y - size.Height * .5, 0, Math.Max(0, PlotHeight - size.Height)));
        }
        if (_timeTag.Visibility == Visibility.Visible)
        {
            var size = Measure(_timeTag, PlotWidth);
            Canvas.SetLeft(_timeTag, Math.Clamp(point.X - size.Width * .5, 0, Math.Max(0, PlotWidth - size.Width)));
            Canvas.SetTop(_timeTag, PlotHeight + 1);
        }
        if (_card.Visibility != Visibility.Visible) return;
        var cardSize = Measure(_card, PlotWidth);
        // The card prefers above-right of the pointer with a 12-unit gap, flips left or below when
        // it would leave the plot, and is then clamped.
        double left = point.X + 12 + cardSize.Width <= PlotWidth ? point.X + 12 : point.X - 12 - cardSize.Width;
        double top = point.Y - 12 - cardSize.Height >= 0 ? point.Y - 12 - cardSize.Height : point.Y + 12;
        Canvas.SetLeft(_card, Math.Clamp(left, 0, Math.Max(0, PlotWidth - cardSize.Width)));
        Canvas.SetTop(_card, Math.Clamp(top, 0, Math.Max(0, PlotHeight - cardSize.Height)));
    }

    private static Windows.Foundation.Size Measure(FrameworkElement element, double availableWidth)
    {
        // Height is unbounded, so the element's width limit and the available width decide the
        // wrapped size.
        element.Measure(new Windows.Foundation.Size(availableWidth, double.PositiveInfinity));
        return element.DesiredSize;
    }

    private void PublishTime(double? time)
    {
        // Repeated values are skipped, so listeners see only changes.
        if (_publishedTime == time) return;
        _publishedTime = time;
        TimeChanged?.Invoke(time);
    }

    private static void SetLine(Line line, double x1, double y1, double x2, double y2)
    { line.X1 = x1; line.Y1 = y1; line.X2 = x2; line.Y2 = y2; }
    /// <summary>
    /// Guide lines are dashed 4-on 4-off in the secondary colour at 0.75 opacity; markers are solid
    /// accent lines.
    /// </summary>
    private static Line Hairline(bool solid = false) => new()
    {
        Stroke = Brush(solid ? "MxAccent" : "MxSecondaryText"),
        StrokeThickness = solid ? 1.5 : 1,
        StrokeDashArray = solid ? new() : new() { 4, 4 },
        Opacity = solid ? 1 : .75
    };
    private static Border Bubble(UIElement content) => new()
    {
        Child = content, Background = Brush("MxSurfaceRaised"), BorderBrush = Brush("MxDivider"),
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(4, 1, 4, 1)
    };
    private static TextBlock Text() => new()
    {
        FontSize = 11, FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe UI Variable Text"), Foreground = Brush("MxPrimaryText"),
        TextTrimming = TextTrimming.CharacterEllipsis
    };
    /// <summary>
    /// Throws if the key is missing or the resource is not a Brush.
    /// </summary>
    private static Brush Brush(string key) => (Brush)Application.Current.Resources[key];
    private sealed record Candle(double Time, double Open, double High, double Low, double Close, double Volume);
    private sealed record IndicatorValue(string Name, string? Plot, double Value);
    /// <summary>
    /// IsNearest means the candle shown is not the one directly under the pointer.
    /// </summary>
    private sealed record Readout(double? Price, Candle? Candle, IndicatorValue[] Indicators, bool IsNearest = false);
}
