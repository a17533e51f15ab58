using System;

namespace JalroLia.State;

/// <summary>Client-side mirror of the service's stop/target guards so a bad
/// level is caught on the order form instead of after a round trip.</summary>
public static class ProtectionValidation
{
    /// <summary>The first problem with the draft levels, or <c>null</c> when submittable.
    /// <paramref name="direction"/> is "LONG" or "SHORT"; <paramref name="bid"/>/<paramref name="ask"/>
    /// the instrument's current quote ("" or non-numeric when unknown).</summary>
    public static string? Validate(string direction, string bid, string ask, string stopLoss, string takeProfit)
    {
        // Any direction other than "SHORT" is checked as a buy.
        var isBuy = direction != "SHORT";
        var reference = isBuy ? bid : ask;
        // An unknown quote or the "—" placeholder skips all checks, so the draft counts as
        // submittable.
        if (reference == "—" || reference.Length == 0) return null;
        // Stop is checked before target; only the first problem is reported.
        if (stopLoss.Trim().Length > 0)
        {
            if (DecimalStringOrder.Compare(stopLoss.Trim(), reference) is not { } stopCompare)
                return "Stop Loss is not a valid price.";
            // A level equal to the reference is refused as well.
            if (isBuy && stopCompare >= 0)
                return $"Stop Loss must be BELOW the current price for a buy position — this level would close it immediately.";
            if (!isBuy && stopCompare <= 0)
                return $"Stop Loss must be ABOVE the current price for a sell position — this level would close it immediately.";
        }

        if (takeProfit.Trim().Length > 0)
        {
            if (DecimalStringOrder.Compare(takeProfit.Trim(), reference) is not { } takeCompare)
                return "Take Profit is not a valid price.";
            if (isBuy && takeCompare <= 0)
                return "Take Profit must be ABOVE the current price for a buy position — this level would close it immediately.";
            if (!isBuy && takeCompare >= 0)
                return "Take Profit must be BELOW the current price for a sell position — this level would close it immediately.";
        }

        return null;
    }
}
