/*
 * Checks a basket rule's string fields in a fixed order and returns the first failing message, or
 * null when every check passes. Each numeric test compares the text with "0" through
 * DecimalStringOrder.Compare, and a null comparison result counts as invalid.
 */
using Sylerex.Desktop.V1;

namespace JalroLia.State;

/// Client-side validation of a basket request. It rejects obvious input
/// before a command is sent.
public static class BasketRules
{
    public static string Validate(BasketRule rule)
    {
        // A rule with every field empty is rejected first, so each later check sees at least one
        // field set.
        if (rule.CloseAbovePrice.Length == 0
            && rule.CloseBelowPrice.Length == 0
            && rule.TakeProfitMoney.Length == 0
            && rule.StopLossMoney.Length == 0
            && rule.TrailingDistance.Length == 0)
        {
            return "Set at least one level or trailing distance.";
        }

        if (rule.CloseAbovePrice.Length > 0
            && (DecimalStringOrder.Compare(rule.CloseAbovePrice, "0") is not { } o || o <= 0))
        {
            return "Close-above price must be positive.";
        }

        if (rule.CloseBelowPrice.Length > 0
            && (DecimalStringOrder.Compare(rule.CloseBelowPrice, "0") is not { } b || b <= 0))
        {
            return "Close-below price must be positive.";
        }

        if (rule.TakeProfitMoney.Length > 0
            && (DecimalStringOrder.Compare(rule.TakeProfitMoney, "0") is not { } p || p <= 0))
        {
            return "A profit target in money must be positive.";
        }

        // The sign is reversed here: "-50" passes, while "0" or "25" fails.
        if (rule.StopLossMoney.Length > 0
            && (DecimalStringOrder.Compare(rule.StopLossMoney, "0") is not { } l || l >= 0))
        {
            return "A loss limit in money must be negative.";
        }
        // Price and money may not both be set on the upper side (above and profit) or on the lower
        // side (below and loss).
        if ((rule.CloseAbovePrice.Length > 0 && rule.TakeProfitMoney.Length > 0)
            || (rule.CloseBelowPrice.Length > 0 && rule.StopLossMoney.Length > 0))
        {
            return "Choose price or money for each level.";
        }

        // Only a non-null result of zero or below fails; for example above "1.10" with below
        // "1.20" is rejected.
        if (DecimalStringOrder.Compare(
            rule.CloseAbovePrice, rule.CloseBelowPrice) is { } d && d <= 0)
        {
            return "Close-above must be higher than close-below.";
        }

        if (rule.TrailingDistance.Length > 0
            && (DecimalStringOrder.Compare(rule.TrailingDistance, "0") is not { } t || t <= 0
                || TrailingStopValidation.Validate(rule.TrailingDistance, "") is not null))
        {
            return "Trailing distance must be a positive whole number of points.";
        }

        return null;
    }

    /// <summary>
    /// Only the exact, case-sensitive statuses "ACTIVE" and "ERROR" allow edits.
    /// </summary>
    public static bool IsEditable(BasketState basket) =>
        basket.Status is "ACTIVE" or "ERROR";
}
