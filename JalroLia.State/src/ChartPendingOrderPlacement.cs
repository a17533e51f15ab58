/*
 * Works out which pending order types may sit at a price level, given the current bid and ask as
 * decimal strings, and explains why a moved order's type no longer fits its level.
 */
namespace JalroLia.State;

/// <summary>Broker-directional order types the chart can open from a clicked management line.</summary>
public static class ChartPendingOrderPlacement
{
    public static IReadOnlyList<string> Options(string level, string bid, string ask)
    {
        static int? Compare(string left, string right) =>
            DecimalStringOrder.Compare(left, right);
        // A null comparison result also fails the > 0 pattern, so such a level gets no options.
        if (Compare(level, "0") is not > 0) return [];
        var quoted = Compare(bid, "0") is > 0 && Compare(ask, "0") is > 0;
        if (!quoted) return PendingTicketTypes.Labels;
        if (Compare(bid, ask) is > 0) return [];
        // With a bid of 1.1000 and an ask of 1.1002, level 1.0990 allows Buy Limit and Sell Stop,
        // 1.1010 allows Sell Limit and Buy Stop, and 1.1001, inside the spread, allows none.
        if (Compare(level, bid) is < 0) return ["Buy Limit", "Sell Stop"];
        return Compare(level, ask) is > 0 ? ["Sell Limit", "Buy Stop"] : [];
    }

    public static string? MoveError(string typeLabel, string level, string bid, string ask)
    {
        var label = PendingTicketTypes.Labels.FirstOrDefault(value =>
            string.Equals(value, typeLabel, StringComparison.OrdinalIgnoreCase));
        // An unknown type label, or a type allowed at the level, gives no error. Without a
        // positive bid and ask, every label is allowed.
        if (label is null || Options(level, bid, ask).Contains(label)) return null;
        return label is "Buy Limit" or "Sell Stop"
            ? $"A {label} must stay below the bid ({bid})."
            : $"A {label} must stay above the ask ({ask}).";
    }
}
