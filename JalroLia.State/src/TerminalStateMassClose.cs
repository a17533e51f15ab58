/*
 * Picks the positions to mass-close by symbol and filter, always skipping rows that can't be acted
 * on.
 */
namespace JalroLia.State;

public sealed partial class TerminalState {
    /// <summary>
    /// Profit and Loss follow the row's PnlTone, and any other filter value matches only when it is
    /// All.
    /// </summary>
    public IEnumerable<PositionRow> PositionsToClose(PositionCloseFilter filter,
        string? symbol = null) => Positions.Where(row => (symbol is null || row.Symbol == symbol) &&
            CanActOnRow(row.PositionId) && filter switch {
                PositionCloseFilter.Long => row.Direction == "LONG",
                PositionCloseFilter.Short => row.Direction == "SHORT",
                PositionCloseFilter.Profit => row.PnlTone == PnlTone.Profit,
                PositionCloseFilter.Loss => row.PnlTone == PnlTone.Loss,
                _ => filter == PositionCloseFilter.All
            });
}
