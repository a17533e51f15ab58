/*
 * Converts bar events, whose prices are strings, into the numeric candle shapes used by the engine
 * and by smoothed candles. Also parses quotes and prices and formats prices, always in invariant
 * culture.
 */
using System.Globalization;
using Sylerex.Desktop.V1;
using JalroLia.State;

namespace JalroLia;

internal static class ChartSeriesMapping
{
    /// <summary>
    /// A bar with any unparsable price is skipped, so the output can be shorter than the input.
    /// Start times change from milliseconds to seconds: 1700000000500 becomes 1700000000.5.
    /// </summary>
    internal static ChartEngineInterop.CCandle[] ToCandles(BarSeriesChanged series)
    {
        var output = new List<ChartEngineInterop.CCandle>(series.Bars.Count);
        foreach (DisplayBar bar in series.Bars)
        {
            if (!TryParse(bar.Open, out double open) || !TryParse(bar.High, out double high)
                || !TryParse(bar.Low, out double low) || !TryParse(bar.Close, out double close)) continue;
            output.Add(new ChartEngineInterop.CCandle
            {
                Time = bar.BarStartUnixMs / 1000.0,
                Open = open,
                High = high,
                Low = low,
                Close = close,
                Volume = bar.TickVolume,
                IsOpen = bar.IsOpen ? (byte)1 : (byte)0
            });
        }
        return [.. output];
    }

    /// <summary>
    /// Uses the same skipping and time conversion as ToCandles but keeps IsOpen as a bool.
    /// </summary>
    internal static SmoothedCandle[] ToSmoothed(BarSeriesChanged series)
    {
        var output = new List<SmoothedCandle>(series.Bars.Count);
        foreach (DisplayBar bar in series.Bars)
        {
            if (!TryParse(bar.Open, out double open) || !TryParse(bar.High, out double high)
                || !TryParse(bar.Low, out double low) || !TryParse(bar.Close, out double close)) continue;
            output.Add(new SmoothedCandle
            {
                Time = bar.BarStartUnixMs / 1000.0,
                Open = open,
                High = high,
                Low = low,
                Close = close,
                Volume = bar.TickVolume,
                IsOpen = bar.IsOpen
            });
        }
        return [.. output];
    }

    internal static ChartEngineInterop.CCandle ToCCandle(SmoothedCandle candle) => new()
    {
        Time = candle.Time,
        Open = candle.Open,
        High = candle.High,
        Low = candle.Low,
        Close = candle.Close,
        Volume = candle.Volume,
        IsOpen = candle.IsOpen ? (byte)1 : (byte)0
    };

    internal static ChartEngineInterop.CCandle[] ToCCandles(IReadOnlyList<SmoothedCandle> candles)
    {
        var output = new ChartEngineInterop.CCandle[candles.Count];
        for (int index = 0; index < candles.Count; index++) output[index] = ToCCandle(candles[index]);
        return output;
    }

    internal static bool TryParseQuote(ShapedQuoteUpdated quote, out double bid, out double ask)
    {
        // Both values are zeroed first. If only Ask fails to parse, the result is false but bid
        // may still hold the parsed value.
        bid = ask = 0;
        return quote.Available && TryParse(quote.Bid, out bid) && TryParse(quote.Ask, out ask);
    }

    private static bool TryParse(string value, out double result)
    {
        // Float style allows a sign, an exponent and surrounding whitespace but not thousands
        // separators. Invariant culture means "1.25" always uses a dot.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    }

    internal static bool TryParsePrice(string value, out double result) => TryParse(value, out result);

    internal static string FormatPrice(double value, int precision) =>
        value.ToString($"F{Math.Clamp(precision, 0, 12)}", CultureInfo.InvariantCulture);
}
