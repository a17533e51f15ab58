/*
 * Lets one hedging position be closed against an opposite one on the same symbol.
 * CloseByCandidates and RaisePositions apply the same gate: the catalog marks the symbol tradable
 * with close-by allowed, the book is not reconciling, the row is actionable and it is a hedging
 * row. A pair is previewed first, and the preview is applied only if it answers the latest request
 * and the pair still selects identically. SubmitCloseBy then needs an available preview and clears
 * it before sending.
 */
namespace JalroLia.State;

using Sylerex.Desktop.V1;

public sealed partial class TerminalState {
    /// <summary>
    /// Holds the preview for the pair stored in _closeByRequest, and is null while none is shown.
    /// </summary>
    public CloseByPreview? CloseByQuote { get; private set; }

    public IReadOnlyList<PositionRow> CloseByCandidates(string rowId) {
        var row = Positions.FirstOrDefault(item => item.PositionId == rowId);
        if (row is null || PositionBookReconciling || !CanActOnRow(rowId) || !IsHedgingPosition(row) ||
            _catalog is null || !_catalog.Symbols.Any(item => item.SymbolId == row.Symbol &&
                item.IsTradable && item.CloseByAllowed)) return [];
        var oppositeSide = row.Direction == "LONG" ? "SHORT" : "LONG";
        // Rows sharing the same action order id are excluded, so a position is never paired with
        // itself.
        return Positions.Where(other => other.Symbol == row.Symbol && other.Direction == oppositeSide &&
            other.ActionOrderId != row.ActionOrderId && IsHedgingPosition(other) && CanActOnRow(other.PositionId)).ToArray();
    }
    /// <summary>
    /// Rows whose ids start with netpos_ are never treated as hedging rows.
    /// </summary>
    private static bool IsHedgingPosition(PositionRow row) => row.Direction is "LONG" or "SHORT" &&
        row.ActionOrderId.Length > 0 && !row.PositionId.StartsWith("netpos_", StringComparison.Ordinal) &&
        !row.ActionOrderId.StartsWith("netpos_", StringComparison.Ordinal);

    private void RaisePositions() {
        var enabled = _catalog?.Symbols.Where(symbol => symbol.IsTradable && symbol.CloseByAllowed)
            .Select(symbol => symbol.SymbolId).ToHashSet(StringComparer.Ordinal) ?? [];
        var candidates = Positions.Where(row => !PositionBookReconciling && enabled.Contains(row.Symbol) && IsHedgingPosition(row) && CanActOnRow(row.PositionId)).ToHashSet();
        // With a LONG and a SHORT candidate on symbol S, this set holds (S, LONG) and (S, SHORT),
        // so both rows are offered; a lone LONG row is not.
        var oppositeExists = candidates.Select(row => (row.Symbol, row.Direction)).ToHashSet();
        foreach (var row in Positions) {
            row.SetCloseByOffered(candidates.Contains(row) && oppositeExists.Contains((row.Symbol,
                row.Direction == "LONG" ? "SHORT" : "LONG")));
        }
        Raise(nameof(Positions));
    }
    public CloseByPair? SelectCloseByPair(string rowId, string otherRowId) =>
        CloseByCandidates(rowId).FirstOrDefault(item => item.PositionId == otherRowId) is not { } other ? null
            : new CloseByPair(rowId, otherRowId, Positions.First(item => item.PositionId == rowId).ActionOrderId,
                other.ActionOrderId, Positions.First(item => item.PositionId == rowId).Volume, other.Volume);
    public void RequestCloseByPreview(CloseByPair pair) {
        ClearCloseByPreview();
        // Record equality: if the volumes or order ids changed since selection, the pair no longer
        // matches and nothing is sent.
        if (SelectCloseByPair(pair.RowId, pair.OtherRowId) != pair) return;
        var id = _commander.Send(new CoreCommand { PreviewCloseBy = new PreviewCloseBy {
            OrderId = pair.OrderId, OppositeOrderId = pair.OppositeOrderId } });
        _closeByRequest = (id, pair);
        // A failed send becomes a local CORE_UNAVAILABLE refusal, applied through the same path,
        // and it matches because the stored id is also 0.
        if (id == 0) ApplyCloseByPreview(id, new CloseByPreview { OrderId = pair.OrderId,
            OppositeOrderId = pair.OppositeOrderId, RefusalCode = "CORE_UNAVAILABLE" });
    }
    private void ApplyCloseByPreview(ulong commandId, CloseByPreview preview) {
        if (_closeByRequest is not var (id, pair) || id != commandId || preview.OrderId != pair.OrderId ||
            preview.OppositeOrderId != pair.OppositeOrderId || SelectCloseByPair(pair.RowId, pair.OtherRowId) != pair) return;
        CloseByQuote = preview;
        Raise(nameof(CloseByQuote));
    }
    public bool SubmitCloseBy(CloseByPair pair) {
        if (_closeByRequest?.Pair != pair || CloseByQuote is not { Available: true } || SelectCloseByPair(pair.RowId, pair.OtherRowId) != pair) return false;
        // Clearing first means a second submit with the same pair fails the request check.
        ClearCloseByPreview();
        var id = _commander.Send(new CoreCommand { ClosePositionBy = new ClosePositionByCommand {
            OrderId = pair.OrderId, OppositeOrderId = pair.OppositeOrderId } });
        // BeginRowAction gets the id as returned, including 0.
        BeginRowAction(id, new TradeAction(TradeKind.CloseBy, pair.RowId, pair.OtherRowId));
        return id != 0;
    }
    public void ClearCloseByPreview() {
        _closeByRequest = null;
        if (CloseByQuote is null) return;
        CloseByQuote = null;
        Raise(nameof(CloseByQuote));
    }
}
