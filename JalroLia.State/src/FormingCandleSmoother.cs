using System;
using System.Collections.Generic;

namespace JalroLia.State;

/// <summary>Merges raw bid ticks into the newest forming candle so short frames keep visible life.</summary>
public sealed class FormingCandleSmoother
{
    private const double OutlierFraction = 0.1;

    private SmoothedCandle[] _candles = Array.Empty<SmoothedCandle>();
    private double? _latestQuote;

    /// <summary>The already-smoothed candle list for the chart.</summary>
    public IReadOnlyList<SmoothedCandle> Candles => _candles;

    /// <summary>The last (forming) candle, if any.</summary>
    public SmoothedCandle? LastCandle => _candles.Length == 0 ? null : _candles[^1];

    /// <summary>Forgets all candles and the remembered quote.</summary>
    public void Reset()
    {
        _candles = Array.Empty<SmoothedCandle>();
        _latestQuote = null;
    }

    /// <summary>Adopts <paramref name="candles"/>, re-applying the last known quote to the
    /// forming one.</summary>
    public void ApplySeries(SmoothedCandle[] candles)
    {
        // The array is kept, not copied; later ticks write into its last element.
        _candles = candles;
        // Re-applying the remembered tick keeps a reload from pulling the forming close back to an
        // older value.
        if (_latestQuote is { } latest && _candles.Length > 0 && _candles[^1].IsOpen)
            SmoothLast(latest);
        // With no forming candle the quote is dropped so it cannot leak into a later series.
        if (_candles.Length == 0 || !_candles[^1].IsOpen)
            _latestQuote = null;
    }

    /// <summary>Smooths one new bid tick into the forming candle; <c>false</c> if ignored.</summary>
    public bool SmoothQuote(double bid, bool isSnapshot)
    {
        if (isSnapshot || double.IsNaN(bid) || bid <= 0 || _candles.Length == 0 || !_candles[^1].IsOpen)
            return false;
        var reference = _candles[^1].Close;
        // Ticks more than 10% off the last close are dropped: close 100 rejects 111 but accepts
        // 109.
        if (reference > 0 && Math.Abs(bid - reference) / reference > OutlierFraction)
            return false;
        _latestQuote = bid;
        SmoothLast(bid);
        return true;
    }

    private void SmoothLast(double bid)
    {
        ref var last = ref _candles[^1];
        last.Close = bid;
        if (bid > last.High) last.High = bid;
        if (bid < last.Low) last.Low = bid;
    }
}
