/*
 * Turns two bar positions from a drawing into a clamped bar range, then computes either a running
 * volume-weighted average price or a volume-by-price histogram over that inclusive range. Both
 * calculators index bars directly, so they expect indices such as those Range returns.
 */
namespace JalroLia.State;

/// <summary>Pure chart-side volume arithmetic; no view, clock, broker, or core-domain dependencies.</summary>
public static class ChartDrawingVolume
{
    /// <summary>
    /// Rounds and orders the two positions, then clamps them to existing bars. With 5 bars, 7.6 and
    /// -3.2 give (0, 4); 10 and 12 give a low of 10 above a high of 4, and so null.
    /// </summary>
    public static (int First, int Last)? Range(IReadOnlyList<SmoothedCandle> bars, double first, double last)
    {
        if (bars.Count == 0 || !double.IsFinite(first) || !double.IsFinite(last)) return null;
        double low = Math.Max(0, Math.Round(Math.Min(first, last)));
        double high = Math.Min(bars.Count - 1, Math.Round(Math.Max(first, last)));
        return low <= high ? ((int)low, (int)high) : null;
    }

    public static IEnumerable<(int Bar, double Value)> Vwap(IReadOnlyList<SmoothedCandle> bars, int start, int end)
    {
        double cumulative = 0, volume = 0;
        for (int index = start; index <= end; index++)
        {
            var candle = bars[index];
            if (candle.Volume > 0 && double.IsFinite(candle.Volume) && double.IsFinite(candle.High + candle.Low + candle.Close))
            {
                cumulative += (candle.High + candle.Low + candle.Close) / 3 * candle.Volume;
                volume += candle.Volume;
            }
            // Yields nothing until the first bar with usable volume. After that, bars without
            // usable volume still yield the unchanged running average.
            if (volume > 0) yield return (index, cumulative / volume);
        }
    }

    public static (double Low, double High, double[] Bins)? Profile(IReadOnlyList<SmoothedCandle> bars, int start, int end, int bins = 24)
    {
        static bool Usable(SmoothedCandle candle) => candle.Volume > 0 && double.IsFinite(candle.Volume) &&
            double.IsFinite(candle.Low) && double.IsFinite(candle.High) && candle.High >= candle.Low;

        double low = double.PositiveInfinity, high = double.NegativeInfinity;
        for (int index = start; index <= end; index++) if (Usable(bars[index])) { low = Math.Min(low, bars[index].Low); high = Math.Max(high, bars[index].High); }
        if (!double.IsFinite(low) || bins < 1) return null;

        // When every usable price is the same, a single bin holds all the volume and step is 0.
        var counts = new double[high == low ? 1 : bins];
        var step = (high - low) / counts.Length;
        // A price equal to high would give index counts.Length, so the clamp puts it in the top
        // bin.
        int Bin(double price) => step == 0 ? 0 : Math.Clamp((int)((price - low) / step), 0, counts.Length - 1);
        for (int index = start; index <= end; index++)
        {
            var candle = bars[index];
            if (!Usable(candle)) continue;
            if (candle.High == candle.Low) counts[Bin(candle.Low)] += candle.Volume;
            else
            {
                for (int bin = Bin(candle.Low); bin <= Bin(candle.High); bin++)
                {
                    // Shares a candle's volume out by how much of its range falls in each bin.
                    // With low 10 and step 1, a candle from 11.5 to 13 with volume 30 adds 10 to
                    // bin 1, 20 to bin 2 and 0 to bin 3.
                    var overlap = Math.Min(candle.High, low + (bin + 1) * step) - Math.Max(candle.Low, low + bin * step);
                    counts[bin] += candle.Volume * Math.Max(0, overlap) / (candle.High - candle.Low);
                }
            }
        }
        return (low, high, counts);
    }
}
