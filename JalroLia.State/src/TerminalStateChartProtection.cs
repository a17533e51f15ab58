/*
 * Places stop-loss and take-profit levels from the chart for open positions and pending orders.
 * ProtectionSuggestion builds each suggestion, from the live bid and ask for a position or from
 * the trigger price for a pending order. Only the requested side is replaced; if that side is
 * already set, a notice tells the user to drag its line instead. Position requests still in flight
 * are noted in _chartProtectionAwaitingBook until the book shows the level or the position
 * disappears.
 */
namespace JalroLia.State;

public sealed partial class TerminalState {
    /// <summary>
    /// Returns null without a quote, while price submission is blocked for the symbol, or for any
    /// direction other than LONG or SHORT.
    /// </summary>
    public (string StopLoss, string TakeProfit)? SuggestedProtection(PositionRow row) =>
        ChartQuote(row.Symbol) is { } quote && !MarketSubmissionBlockedByPrice(row.Symbol) &&
        row.Direction is "LONG" or "SHORT"
            ? ProtectionSuggestion.Make(quote.Bid, quote.Ask, quote.PricePrecision, row.Direction == "LONG") : null;
    public (string StopLoss, string TakeProfit)? SuggestedPendingProtection(string symbol, string trigger, string side) {
        // Both sides of the suggestion start from the trigger price. Plain and SIDE_ side names
        // are both accepted, and a trigger of zero or below gives null.
        return symbol is not null && SymbolPricePrecision(symbol) is { } precision &&
            side is "BUY" or "SELL" or "SIDE_BUY" or "SIDE_SELL" &&
            DecimalStringOrder.Compare(trigger, "0") > 0
            ? ProtectionSuggestion.Make(trigger, trigger, precision, side is "BUY" or "SIDE_BUY") : null;
    }
    public void PlaceChartProtection(PositionRow row, bool stopLoss) {
        if (!Positions.Contains(row) || !CanActOnRow(row.PositionId) || PositionBookReconciling) return;
        var stop = OptionalPrice(row.StopLoss);
        var take = OptionalPrice(row.TakeProfit);
        if (AlreadyPlaced(stopLoss, stop, take)) return;
        if (SuggestedProtection(row) is not var (suggestedStop, suggestedTake) || ChartQuote(row.Symbol) is not { } quote) {
            UpdateNotice("Wait for a live price before setting protection.");
            return;
        }
        if (stopLoss) stop = suggestedStop;
        else take = suggestedTake;
        // The levels are checked against the current bid and ask, and a returned message means no
        // request is sent.
        var error = ProtectionValidation.Validate(row.Direction, quote.Bid, quote.Ask, stop, take);
        if (error is not null) { UpdateNotice(error); return; }
        // The row's action order id is used when it has one; otherwise the position id is used.
        var modifyId = row.ActionOrderId.Length > 0 ? row.ActionOrderId : row.PositionId;
        ModifyProtection(row.PositionId, modifyId, stop, take, "");
        // The level is recorded only while a row action is still in flight after ModifyProtection.
        if (RowActionInFlight(row.PositionId)) {
            _chartProtectionAwaitingBook[row.PositionId] = stopLoss;
            UpdateNotice($"Submitting {(stopLoss ? "SL" : "TP")} at {(stopLoss ? stop : take)}.");
        }
    }
    public void PlaceChartProtection(PendingRow row, bool stopLoss) {
        if (!CanEditPendingOrder(row)) return;
        var stop = OptionalPrice(row.StopLoss);
        var take = OptionalPrice(row.TakeProfit);
        if (AlreadyPlaced(stopLoss, stop, take)) return;
        if (SuggestedPendingProtection(row.Symbol, row.TriggerPrice, row.Side) is not var (suggestedStop, suggestedTake)) {
            UpdateNotice("A valid trigger price is needed before setting protection."); return;
        }
        if (stopLoss) stop = suggestedStop;
        else take = suggestedTake;
        // The volume and trigger are passed unchanged with the new levels, and any returned
        // message becomes the notice.
        if (EditPendingOrder(row, row.Volume, row.TriggerPrice, stop, take) is { } error) UpdateNotice(error);
    }
    private bool AlreadyPlaced(bool stopLoss, string? stop, string? take) {
        if ((stopLoss ? stop : take) is not { Length: > 0 } value) return false;
        UpdateNotice((stopLoss ? "SL" : "TP") + " is set at " + value + ". Drag its chart line to adjust it.");
        return true;
    }
    private void ReconcileChartProtection() {
        // Entries are dropped when the position is gone or its book shows the price on the
        // requested side.
        foreach (var (positionId, stopLoss) in _chartProtectionAwaitingBook.ToArray()) if (Positions.FirstOrDefault(position => position.PositionId == positionId) is not { } live ||
            OptionalPrice(stopLoss ? live.StopLoss : live.TakeProfit).Length > 0) _chartProtectionAwaitingBook.Remove(positionId);
    }
}
