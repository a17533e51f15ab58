using System;
using System.Globalization;

namespace JalroLia.State;

/// <summary>Protective-level suggestions from a market snapshot — display-grade mids only,
/// never an executable order field.</summary>
public static class ProtectionSuggestion
{
    /// <summary>
    /// Scale 3 makes this 0.002, the 0.2% offset.
    /// </summary>
    private static readonly decimal Fraction = new(2, 0, 0, false, 3);

    /// <summary>A 0.2% stop/target pair around the quoted bid/ask mid, price-grade rounded and
    /// kept on the correct side of the market; <c>null</c> when no such pair exists. Sell-order
    /// pairs are swapped.</summary>
    public static (string StopLoss, string TakeProfit)? Make(string bid, string ask, int precision, bool isBuy)
    {
        if (!decimal.TryParse(bid, NumberStyles.Number, CultureInfo.InvariantCulture, out var bidPrice) ||
            !decimal.TryParse(ask, NumberStyles.Number, CultureInfo.InvariantCulture, out var askPrice) ||
            bidPrice <= 0 || askPrice <= 0 || askPrice < bidPrice) return null;
        // Example at precision 5, bid 1.10000 ask 1.10020: mid 1.10010, offset 0.0022002, stop
        // 1.09790, target 1.10230.
        var mid = bidPrice + (askPrice - bidPrice) / 2;
        var offset = mid * Fraction;
        var digits = Math.Clamp(precision, 0, 12);
        var tick = new decimal(1, 0, 0, false, (byte)digits);
        // Buys are judged against the bid and sells against the ask.
        var reference = isBuy ? bidPrice : askPrice;
        // Guards the later additions against decimal overflow.
        if (mid > decimal.MaxValue - offset || reference > decimal.MaxValue - tick) return null;
        var stop = Math.Round(mid - offset, digits, MidpointRounding.AwayFromZero);
        var target = Math.Round(mid + offset, digits, MidpointRounding.AwayFromZero);
        // After rounding, a level on the wrong side moves to one tick beyond the rounded
        // reference.
        if (stop >= reference) stop = Math.Round(reference, digits, MidpointRounding.AwayFromZero) - tick;
        if (target <= reference) target = Math.Round(reference, digits, MidpointRounding.AwayFromZero) + tick;
        // At tiny prices the stop can fall to zero or below; no pair is offered then.
        if (stop <= 0 || target <= reference) return null;
        return isBuy ? (Fixed(stop, digits), Fixed(target, digits)) : (Fixed(target, digits), Fixed(stop, digits));
    }

    /// <summary>Steps one pip (ten price ticks, or one whole unit at precision 0) up or down from
    /// <paramref name="level"/>, or from <paramref name="startFrom"/> when the level is empty;
    /// <c>null</c> at the 0 floor.</summary>
    public static string? Nudge(string level, string startFrom, int precision, bool up)
    {
        if (!decimal.TryParse(level.Trim().Length > 0 ? level : startFrom, NumberStyles.Number,
            CultureInfo.InvariantCulture, out var current) || current <= 0) return null;
        var digits = Math.Max(0, Math.Min(12, precision));
        // A pip is ten ticks: precision 5 gives 0.0001, precision 0 gives 1.
        var tick = digits == 0 ? 1m : 10m / (decimal)Math.Pow(10, digits);
        var next = up ? current + tick : current - tick;
        return next > 0 ? Fixed(next, digits) : null;
    }

    /// <summary>The stop-to-market distance in pips (0.1 pip per price tick, FX-style display).</summary>
    public static string? PipsBetween(string level, string price, int precision)
    {
        if (!decimal.TryParse(level, NumberStyles.Number, CultureInfo.InvariantCulture, out var levelValue) ||
            !decimal.TryParse(price, NumberStyles.Number, CultureInfo.InvariantCulture, out var priceValue) ||
            levelValue <= 0 || priceValue <= 0) return null;
        var digits = Math.Max(0, Math.Min(12, precision));
        // Example at precision 5: a 0.00123 gap is 12.3 pips.
        var pips = Math.Abs(levelValue - priceValue) * (decimal)Math.Pow(10, Math.Max(0, digits - 1));
        return pips.ToString("0.#", CultureInfo.InvariantCulture);
    }

    private static string Fixed(decimal value, int precision)
    {
        var digits = Math.Max(0, Math.Min(12, precision));
        return Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString($"F{digits}", CultureInfo.InvariantCulture);
    }
}
