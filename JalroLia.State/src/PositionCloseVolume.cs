using System;
using System.Globalization;

namespace JalroLia.State;

/// <summary>Partial-close volume rules — decisions the wire cannot honor are caught here.</summary>
public static class PositionCloseVolume
{
    /// <summary>What travels to the service: "" for a full close (empty or equal to the open
    /// volume), the typed volume for a partial one below the open volume; <c>null</c> for values
    /// the service would turn into a silent full close (0, garbage) or a rejected close (above
    /// the open volume).</summary>
    public static string? WireVolume(string text, string openVolume)
    {
        var typed = text.Trim();
        if (typed.Length == 0) return "";
        // Covers unparseable input as well as zero and negatives, since Compare yields null for
        // the former.
        if (DecimalStringOrder.Compare(typed, "0") is not > 0) return null;
        // With open volume "0.20": "0.1" is sent as typed, "0.2" becomes a full close, "0.3" is
        // refused.
        return DecimalStringOrder.Compare(typed, openVolume) switch { < 0 => typed, 0 => "", _ => null };
    }

    /// <summary>One quick-trade-style step (0.01, clamped to [minStep, openVolume]).</summary>
    public static string Step(string text, string openVolume, bool increase)
    {
        if (Parse(openVolume) is not { } open) return text;
        var minStep = Math.Min(0.01m, open);
        // Unparseable text restarts from the full open volume; out-of-range text is clamped first.
        var current = Parse(text) is { } value ? Math.Clamp(value, minStep, open) : open;
        var next = increase ? current + Math.Min(0.01m, open - current) : Math.Max(minStep, current - 0.01m);
        return next.ToString("0.00##########################", CultureInfo.InvariantCulture);
    }

    private static decimal? Parse(string value) =>
        decimal.TryParse(value.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var parsed) && parsed > 0 ? parsed : null;
}
