/*
 * Tracks which symbol and timeframe pairs the charts show and keeps quote rows for chart symbols.
 * The selected symbol at the current timeframe comes first. Secondary grid cells are deduplicated
 * and, once a catalog is loaded, limited to tradable symbols. Changing the secondary set refreshes
 * the quote rows and, while a session is commanded, resends the bar and watchlist subscriptions.
 */
namespace JalroLia.State;

using Sylerex.Desktop.V1;

public sealed partial class TerminalState {
    public event Action? ChartCatalogChanged;
    public WatchRow? ChartQuote(string symbol) => RowFor(symbol);
    /// <summary>
    /// Catalog precision wins, and the quote row's precision is used when the catalog is missing or
    /// lacks the symbol.
    /// </summary>
    public int? SymbolPricePrecision(string symbol) =>
        _catalog?.Symbols.FirstOrDefault(item => item.SymbolId == symbol)?.PricePrecision ?? RowFor(symbol)?.PricePrecision;
    public void SetSecondaryChartScopes(IEnumerable<ChartGridCell> charts) {
        var scopes = charts.DistinctBy(chart => (chart.Symbol, chart.Timeframe)).Select(chart => new BarScope { SymbolId = chart.Symbol, Timeframe = chart.Timeframe }).ToArray();
        if (_secondaryChartScopes.SequenceEqual(scopes)) return;
        _secondaryChartScopes.Clear(); _secondaryChartScopes.AddRange(scopes);
        UpdateChartQuotes();
        if (SessionCommanded) { SendBarSubscriptions(); SendWatchlist(false); }
    }
    public void LoadOlderChartBars(string symbol, string timeframe, long beforeUnixMs) {
        // Older bars are requested only for a scope currently shown and a positive cutoff;
        // otherwise the call does nothing.
        if (IsPreview || !IsConnectedForTrading || beforeUnixMs <= 0 || !ChartScopes().Any(scope =>
            scope.SymbolId == symbol && scope.Timeframe == timeframe)) return;
        _commander.Send(new CoreCommand { LoadOlderBars = new LoadOlderBars { SymbolId = symbol, Timeframe = timeframe, BeforeUnixMs = beforeUnixMs } });
    }
    private IEnumerable<BarScope> ChartScopes() {
        if (SelectedSymbolId is { Length: > 0 } selected) yield return new BarScope { SymbolId = selected, Timeframe = TimeframeWire };
        // Cells equal to the selected scope are skipped so that scope isn't yielded twice.
        foreach (var secondary in _secondaryChartScopes.Where(secondary => secondary.SymbolId != SelectedSymbolId || secondary.Timeframe != TimeframeWire)
            .Where(secondary => _catalog is null || _catalog.Symbols.Any(symbol => symbol.IsTradable && symbol.SymbolId == secondary.SymbolId))) yield return secondary;
    }
    private void UpdateChartQuotes() {
        // Only chart symbols that are also quick-trade symbols get quote rows, and rows for other
        // symbols are dropped even when no catalog is loaded.
        var selected = ChartScopes().Select(scope => scope.SymbolId).Intersect(QuickTradeSymbols).ToHashSet(StringComparer.Ordinal);
        foreach (var stale in _chartQuotes.Keys.Where(symbol => !selected.Contains(symbol)).ToArray()) _chartQuotes.Remove(stale);
        if (_catalog is null) return;
        foreach (var catalog in _catalog.Symbols.Where(symbol => symbol.IsTradable && selected.Contains(symbol.SymbolId))) {
            if (!_chartQuotes.TryGetValue(catalog.SymbolId, out var row)) _chartQuotes.Add(catalog.SymbolId, row = new WatchRow(catalog.SymbolId));
            UpdateWatchRow(row, catalog);
        }
    }
}
