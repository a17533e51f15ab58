using System;
using System.Globalization;

namespace JalroLia.State;

/// <summary>The quick-trade ticket's volume stepper.</summary>
public static class QuickTradeVolume
{
    /// <summary>One increase/decrease step (0.01), clamped to the range 0.01 to 100.</summary>
    public static string Step(string text, bool increase)
    {
        // Unparseable or signed text starts at 0.01; values above 100 are capped so one decrease
        // gives 100.
        var current = decimal.TryParse(text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var parsed) ? Math.Min(parsed, 100.01m) : 0.01m;
        return Math.Clamp(current + (increase ? 0.01m : -0.01m), 0.01m, 100m).ToString("0.00##########################", CultureInfo.InvariantCulture);
    }
}
