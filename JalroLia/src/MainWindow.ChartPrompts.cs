/*
 * Handles the main window's chart-workspace prompts and events: dropping a dragged pane onto a
 * grid cell, re-docking a closed detached chart window, adding charts through a modal dialog,
 * confirming a close-all for one symbol's positions, and adding a quick-trade card. These methods
 * share the grid cell list, the detached-window registry, the grid layout and the active cell with
 * the rest of the window. Most prompts check state again after their dialog returns, because the
 * await lets the symbol pool, the selection or the chart session change in the meantime.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Linq;
using System.Threading.Tasks;
using JalroLia.State;

namespace JalroLia
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// The target cell is passed as a function and read only after the format check. The
        /// payload must parse as a Guid naming the source pane; any other payload is ignored.
        /// </summary>
        private async void OnGridChartDrop(Func<Guid> cell, DragEventArgs e)
        {
            if (e.DataView.Contains(PaneDragFormat))
            {
                var target = cell();
                // The deferral keeps the drop open across the await. The finally block completes
                // it even if reading the data throws.
                var deferral = e.GetDeferral();
                e.Handled = true;
                try
                {
                    var payload = await e.DataView.GetDataAsync(PaneDragFormat) as string;
                    if (payload != null && Guid.TryParse(payload, out var sourceId))
                        MoveChartCellOnto(sourceId, target);
                }
                finally { deferral.Complete(); }
            }
        }

        /// <summary>A closed detached chart leaves the window registry and, when it docks on close,
        /// returns to the grid (reusing a matching cell), carrying its viewport and indicators.</summary>
        private void OnChartWindowClosed(FloatingChartWindow window, ChartGridCell cell)
        {
            _chartWindows.Remove(cell.Id);
            if (ReferenceEquals(_singleDetached, window)) _singleDetached = null;
            // The window is always removed from the registry first. While the main window itself
            // is closing, re-docking and subscription updates are skipped.
            if (_closingWindow) return;
            UpdateScriptSubscriptions();
            // A chart re-docks only if its symbol is still in the quick-trade pool.
            if (window.DockOnClose && State.QuickTradeSymbols.Contains(cell.Symbol))
            {
                // An existing cell with the same symbol and timeframe is reused. Otherwise the
                // window's own cell is added, and only while the grid holds fewer cells than the
                // TwoByTwo capacity.
                var docked = _chartCells.FirstOrDefault(item => item.Symbol == cell.Symbol && item.Timeframe == cell.Timeframe);
                if (docked is null && _chartCells.Count < ChartGridLayouts.Capacity(ChartGridLayout.TwoByTwo))
                {
                    docked = cell;
                    _chartCells.Add(docked);
                    if (window.ClosingViewport is { } viewport) _gridViewports[docked.Id] = viewport;
                    // If the current layout holds fewer cells than the new count, a layout fitting
                    // that count is chosen instead.
                    if (_chartCells.Count > ChartGridLayouts.Capacity(_gridLayout)) _gridLayout = ChartGridLayouts.Fitting(_chartCells.Count);
                    UpdateChartGrid();
                }
                // The docked cell becomes active if it was already the active cell or the window
                // had indicators applied. The indicators and viewport then go to the main chart.
                // Otherwise the indicators are restored on the cell's grid pane. If no cell could
                // be found or added, a warning is shown.
                if (docked is not null && (docked.Id == _activeChartCell || window.Indicators.Applied.Count > 0))
                {
                    ActivateChartCell(docked);
                    _indicators?.ApplyStored(window.Indicators.StoredJson());
                    if (window.ClosingViewport is { } restored) _chart?.RestoreViewport(restored);
                }
                else if (docked is not null && _gridPanes.TryGetValue(docked.Id, out var pane))
                    RestorePaneIndicators(pane, window.Indicators.StoredJson());
                else if (docked is null)
                    ShowAlert("Chart workspace", "Close a docked chart before docking another.", InfoBarSeverity.Warning);
            }
            // Runs on every path except the early return while the main window is closing.
            UpdateChartGrid();
        }

        private async void OpenChartColorsDialog()
        {
            await BuildChartColorsDialog().ShowAsync();
        }

        /// <summary>
        /// The modal new-chart dialog: <b>Symbol</b> from the quick-trade pool (the selected symbol
        /// preselected) and <b>Timeframe</b>, prefilled from the current workspace. Opens a detached
        /// window, or adds (or reuses a matching) grid cell when docked; nothing opens once the
        /// six-window or grid cap is reached or the pool is empty.
        /// </summary>
        private async Task PromptNewChartAsync(bool inWindow = false)
        {
            if (inWindow ? _chartWindows.Count >= MaxChartWindows : _chartCells.Count >= ChartGridLayouts.Capacity(ChartGridLayout.TwoByTwo)) return;
            var symbols = State.QuickTradeSymbols.ToArray();
            if (symbols.Length == 0) return;
            var picker = new ComboBox { Header = "Symbol", ItemsSource = symbols,
                SelectedIndex = Math.Max(0, Array.IndexOf(symbols, State.SelectedSymbolId)) };
            var frames = HistoricalChartInputs.Timeframes(State.TimeframeWire);
            string id = null, wire = null;
            var content = new StackPanel { Spacing = 8, Children = { picker, frames } };
            var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, RequestedTheme = DialogTheme,
                Title = inWindow ? "New Chart Window" : "Add Chart",
                PrimaryButtonText = "Open Chart", CloseButtonText = "Cancel", Content = content };
            // The chosen symbol must still be in the pool, since it may have been removed while
            // the dialog was open.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary
                && picker.SelectedItem is string chosenSymbol && frames.SelectedIndex >= 0
                && State.QuickTradeSymbols.Contains(chosenSymbol))
            {
                id = chosenSymbol; wire = HistoricalChartInputs.Wire(frames);
                if (inWindow)
                {
                    if (_chartWindows.Count < MaxChartWindows)
                        OpenChartWindow(new ChartGridCell(Guid.NewGuid(), id, wire), null, false);
                    return;
                }
                ChartGridCell cell;
                // Picking a symbol and timeframe that already has a cell activates that cell
                // rather than adding a duplicate.
                if (_chartCells.FirstOrDefault(candidate => candidate.Symbol == id && candidate.Timeframe == wire) is { } existing)
                    cell = existing;
                else
                {
                    cell = new ChartGridCell(Guid.NewGuid(), id, wire);
                    _chartCells.Add(cell);
                    if (ChartGridLayouts.Capacity(_gridLayout) < _chartCells.Count) _gridLayout = ChartGridLayouts.Fitting(_chartCells.Count);
                }
                ActivateChartCell(cell);
            }
        }

        private async Task ConfirmClosePositionsAsync(string symbol)
        {
            // Targets are captured before the dialog opens. Only these position ids are submitted,
            // so positions opened while the dialog is showing are not part of the batch.
            var targets = State.PositionsToClose(PositionCloseFilter.All, symbol).ToArray();
            if (targets.Length == 0) return;
            ulong generation = State.ChartSessionGeneration; // reconnect must not turn an armed confirmation into a new batch
            var confirm = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                RequestedTheme = DialogTheme,
                Title = $"Close all · {symbol}",
                Content = $"Submit a full close for each of the {targets.Length} open positions on {symbol}?",
                PrimaryButtonText = "Close positions",
                CloseButtonText = "Cancel",
            };
            // Cancelling, or a change in session generation, leaves the positions untouched.
            if (await confirm.ShowAsync() != ContentDialogResult.Primary || State.ChartSessionGeneration != generation) return;
            State.ClosePositions(PositionCloseFilter.All, symbol, targets.Select(row => row.PositionId).ToHashSet());
            RefreshBasketStrip();
        }

        private async void PromptAddQuickTradeCardAsync()
        {
            var selectedBefore = State.SelectedSymbolId;
            // Lists pool symbols that have no card yet. Default ids come first, and Distinct keeps
            // each symbol's first occurrence, so the remaining symbols follow the defaults.
            var available = State.QuickTradeSymbols.Except(State.QuickTradeCards.Select(card => card.SymbolId)).ToArray();
            var ordered = WatchlistSelectionPolicy.DefaultIds(available).Concat(available)
                .Distinct().ToArray();
            var search = new TextBox { PlaceholderText = "Search symbols" };
            var picker = new ListView { MaxHeight = 250, ItemsSource = ordered };
            var content = new StackPanel { Spacing = 8, Children = { search, picker } };
            var dialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                RequestedTheme = DialogTheme,
                Title = "Add Quick Trade Card",
                PrimaryButtonText = "Add",
                CloseButtonText = "Cancel",
                IsPrimaryButtonEnabled = false,
                Content = content
            };
            picker.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = picker.SelectedItem is string;
            // Replacing ItemsSource can drop the current selection, so the Add button state is
            // recomputed after each filter change.
            search.TextChanged += (_, _) =>
            {
                var text = search.Text.Trim();
                picker.ItemsSource = string.IsNullOrWhiteSpace(text) ? ordered
                    : ordered.Where(symbol => symbol.Contains(text, StringComparison.OrdinalIgnoreCase)).ToArray();
                dialog.IsPrimaryButtonEnabled = picker.SelectedItem is string;
            };

            // The card is added only if the selected symbol did not change while the dialog was
            // open.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary
                && picker.SelectedItem is string chosen && State.SelectedSymbolId == selectedBefore)
            {
                State.AddQuickTradeCard(chosen);
            }
        }
    }
}
