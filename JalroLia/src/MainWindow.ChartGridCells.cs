/*
 * Keeps the main window's grid of chart cells in step with the app state, where each cell is a
 * symbol and timeframe scope. The active cell is drawn by the primary chart pane and every other
 * cell by its own secondary pane. ReconcileChartGrid runs on each catalog change: it drops cells
 * and detached windows whose symbol is no longer tradable, and restores a saved snapshot once.
 * ActivateChartCell moves the primary pane to another cell, swapping parked viewports and
 * indicator JSON between panes, and sets the _switchingGridChart flag so SyncActiveChartCell
 * ignores the state writes it makes. UpdateChartGrid then publishes the secondary scopes to State,
 * prunes the per-cell caches, adds or removes panes, lays out the grid and saves it. The same
 * class also builds basket summary cards and the chart colours dialog.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.UI;
using JalroLia.State;
using Windows.Graphics;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI;
using WinRT;
using WinRT.Interop;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
namespace JalroLia
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the card together with both of its buttons: an accent Manage button that calls
        /// OpenBaskets for this symbol, and a loss-coloured Close all button that awaits a
        /// confirmation flow for the symbol's positions.
        /// </summary>
        private BasketCardEntry CreateBasketCard(string symbol)
        {
            var actions = new StackPanel
            {
                Spacing = 4d,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var manage = AlgoHubWindow.ButtonFor("Manage…", () => OpenBaskets(symbol));
            manage.Background = Brush("MxAccent");
            manage.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
            manage.HorizontalAlignment = HorizontalAlignment.Stretch;
            var closeAll = new Button
            {
                Content = "Close all…",
                Foreground = Brush("MxLoss"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(5d, 3d, 5d, 3d),
            };
            closeAll.Click += async (_, _) => await ConfirmClosePositionsAsync(symbol);
            actions.Children.Add(manage);
            actions.Children.Add(closeAll);
            return new BasketCardEntry(new BasketSummaryCard(symbol, actions), manage, closeAll);
        }

        private void RefreshBasketToolboxHeight()
        {
            if (State?.ShowsToolboxPanel != true)
                return;
            // With both the positions pane and the basket strip visible, the row needs room for
            // both and gets 252; any other combination gets 104.
            ToolboxRow.MinHeight = PositionsPane.Visibility == Visibility.Visible && BasketStrip.Visibility == Visibility.Visible ? 252 : 104;
        }

        private void ApplyChartColors(bool dark)
        {
            // When no chart exists yet, only the secondary appearance is updated. The render
            // settings also carry whether State currently shows the grid.
            _chart?.Enqueue(_chartColors.RenderSettings(dark, State.ChartShowsGrid));
            ApplySecondaryAppearance(dark);
        }

        /// <summary>
        /// The handler is async void, so any failure while building or showing the dialog is logged
        /// here rather than escaping the event.
        /// </summary>
        private async void OnChartColors(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = BuildChartColorsDialog();
                _ = await dialog.ShowAsync();
            }
            catch (Exception exception)
            {
                RunLog.Line("chart colors control failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Native color control rooted in Sylerex tokens. Changes are applied without closing, while
        /// the backing store is switched with the dialog's actual theme.
        /// </summary>
        internal ContentDialog BuildChartColorsDialog()
        {
            // The theme is fixed when the dialog is built. Every read and write in this dialog
            // targets that theme's colours, even if the app theme changes.
            var dark = DialogTheme == ElementTheme.Dark;
            ComboBox? fieldPicker = null;
            ComboBox? style = null;
            ComboBox? priceLine = null;
            ColorPicker? color = null;
            fieldPicker = new ComboBox
            {
                Header = "Chart element",
                ItemsSource = ChartColors.Fields.Select(field => field.Label),
            };
            style = new ComboBox
            {
                Header = "Grid style",
                ItemsSource = new[] { "Solid", "Dashed", "Dotted" },
            };
            priceLine = new ComboBox
            {
                Header = "Price lines",
                ItemsSource = new[] { "Last price", "Bid and ask" },
            };
            // Alpha is on, so chart colours can be partly transparent.
            color = new ColorPicker
            {
                IsAlphaEnabled = true,
                IsAlphaSliderVisible = true,
            };
            var body = new StackPanel { Spacing = 8d };
            var palettes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6d };
            palettes.Children.Add(new TextBlock
            {
                Text = "Palette",
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brush("MxSecondaryText"),
            });
            var sylerexColors = new Button { Content = "Sylerex blue / coral" };
            var classicColors = new Button { Content = "Classic green / red" };
            palettes.Children.Add(sylerexColors);
            palettes.Children.Add(classicColors);
            body.Children.Add(palettes);
            body.Children.Add(fieldPicker);
            body.Children.Add(style);
            body.Children.Add(priceLine);
            body.Children.Add(color);

            // ContentDialog needs the window's XamlRoot to show in a desktop window.
            // RequestedTheme makes the dialog look like the theme whose colours it edits.
            var dialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                RequestedTheme = DialogTheme,
                Title = dark ? "Chart Colors · Dark" : "Chart Colors · Light",
                SecondaryButtonText = "Reset Both Themes",
                CloseButtonText = "Done",
                Content = body,
            };
            // The controls and the dialog's theme go to one ChartColorsDialog, whose handlers
            // read and write the colours, apply them to the charts and save them on close.
            var colors = new ChartColorsDialog { owner = this, dark = dark, fieldPicker = fieldPicker, style = style, priceLine = priceLine, color = color };
            // The first field is selected and the controls are filled before any handler is
            // attached, so this setup does not fire OnFieldChanged or OnColorChanged and write
            // colours back.
            fieldPicker.SelectedIndex = 0;
            colors.Refresh();
            fieldPicker.SelectionChanged += colors.OnFieldChanged;
            style.SelectionChanged += colors.OnGridStyleChanged;
            color.ColorChanged += colors.OnColorChanged;
            priceLine.SelectionChanged += colors.OnPriceLineChanged;
            // The Sylerex palette is the defaults, so it resets the dialog's colours.
            sylerexColors.Click += colors.OnReset;
            classicColors.Click += colors.OnClassicColors;
            dialog.SecondaryButtonClick += colors.OnResetButton;
            dialog.Closed += colors.OnClosed;
            return dialog;
        }

        private void InitializeChartGrid()
        {
            // Elsewhere the chart owns its drag (pan), so primary/secondary dragging lives on this
            // dedicated header strip instead, which carries the scope menus and close button.
            EnableChartDrag(PrimaryChartDragArea, () => _activeChartCell);
            // Both the drag source and the drop target look up the active cell id when they are
            // used, so they follow later activations.
            SetChartDropTarget(PrimaryChartPane, () => _activeChartCell);

            // Two separate items are built for each layout because the same item cannot sit in two
            // menus at once.
            ToggleMenuFlyoutItem MakeItem(ChartGridLayout layout, string label)
            {
                // Any layout other than the three named ones gets the grid icon.
                var icon = layout switch
                {
                    ChartGridLayout.Single => "square",
                    ChartGridLayout.TwoColumns => "layout-columns",
                    ChartGridLayout.TwoRows => "layout-rows",
                    _ => "layout-grid",
                };
                var item = new ToggleMenuFlyoutItem
                {
                    Text = label,
                    Tag = layout,
                    Icon = ChartMenu.Icon(icon),
                };
                item.Click += OnChartGridLayout;
                return item;
            }
            foreach (var (layout, label) in ChartLayouts)
            {
                ChartLayoutFlyout.Items.Add(MakeItem(layout, label));
                MenuChartLayout.Items.Add(MakeItem(layout, label));
            }
            SyncChartLayoutPicker();
            try
            {
                // The snapshot is only held here, not applied. ReconcileChartGrid restores it once
                // the symbol catalog is non-empty, because cells are checked against the tradable
                // symbols.
                var path = Path.Combine(_stateDir, "chart-grid.json");
                if (File.Exists(path))
                    _savedChartGrid = JsonSerializer.Deserialize<ChartGridSnapshot>(File.ReadAllText(path));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                RunLog.Line("chart grid restore: " + exception.Message);
            }
            State.ChartCatalogChanged += ReconcileChartGrid;
            // In preview, reconciliation also runs once now instead of waiting for the first
            // catalog change.
            if (State.IsPreview)
                ReconcileChartGrid();
        }

        /// <summary>
        /// Example: with cells for symbols A and B, a catalog that now holds only A removes B's
        /// cell. If B was active, A's cell is activated.
        /// </summary>
        private void ReconcileChartGrid()
        {
            var tradable = State.QuickTradeSymbols.ToHashSet();
            foreach (var window in _chartWindows.Values.Where(window => !tradable.Contains(window.Cell.Symbol)).ToArray())
            {
                window.DockOnClose = false;
                window.Close();
            }

            // The snapshot is cleared before RestoreChartGrid, so it is applied at most once and
            // later catalog changes take the normal path below.
            if (_savedChartGrid is { } saved && tradable.Count > 0)
            {
                _savedChartGrid = null;
                RestoreChartGrid(saved);
                return;
            }
            _chartCells.RemoveAll(cell => !tradable.Contains(cell.Symbol));
            // When the active cell was removed but others remain, the first remaining cell becomes
            // active. Otherwise the grid only re-syncs with the current selection.
            if (_chartCells.Count > 0 && !_chartCells.Any(cell => cell.Id == _activeChartCell))
                ActivateChartCell(_chartCells[0]);
            else
            {
                SyncActiveChartCell();
                UpdateChartGrid();
            }
        }

        private void SyncActiveChartCell()
        {
            // Returns while ActivateChartCell is pushing its own symbol and timeframe into State,
            // and when nothing is selected.
            if (_switchingGridChart || State.SelectedSymbolId is not { } symbol)
                return;
            var currentIndex = _chartCells.FindIndex(cell => cell.Id == _activeChartCell);
            // A cell that already shows the selected symbol at the current timeframe is reused
            // rather than duplicated.
            var existing = _chartCells.FirstOrDefault(cell => cell.Symbol == symbol && cell.Timeframe == State.TimeframeWire);
            if (existing is not null)
            {
                if (_activeChartCell != existing.Id)
                    ActivateChartCell(existing);
                return;
            }
            // With no active cell in the list, such as an empty grid, a new cell is created and
            // becomes active.
            if (currentIndex < 0)
            {
                _activeChartCell = Guid.NewGuid();
                _chartCells.Add(new ChartGridCell(_activeChartCell, symbol, State.TimeframeWire));
            }
            else
            {
                // The active cell is retargeted in place and keeps its Id. Its parked viewport
                // belonged to the old scope, so it is dropped. Example: active cell A·T, select B
                // with no B·T cell, and the same cell becomes B·T.
                _gridViewports.Remove(_activeChartCell);
                _chartCells[currentIndex] = _chartCells[currentIndex].WithScope(symbol, State.TimeframeWire);
            }
            UpdateChartGrid();
        }

        private void OpenChartSymbol(string symbol, bool replaceActive = false)
        {
            if (!State.QuickTradeSymbols.Contains(symbol))
                return;
            // The active cell wins when it already shows the symbol. After that any cell with the
            // symbol is taken; when replacing, only one at the current timeframe counts.
            var existing = _chartCells.FirstOrDefault(cell => cell.Symbol == symbol && cell.Id == _activeChartCell)
                ?? _chartCells.FirstOrDefault(cell => cell.Symbol == symbol && (!replaceActive || cell.Timeframe == State.TimeframeWire));
            if (existing is not null)
            {
                ActivateChartCell(existing);
                return;
            }
            // A new cell is added only when not replacing and the layout still has room. Otherwise
            // only the selected symbol in State changes, and no cell is added here.
            if (!replaceActive && _chartCells.Count < ChartGridLayouts.Capacity(_gridLayout))
            {
                var cell = new ChartGridCell(Guid.NewGuid(), symbol, State.TimeframeWire);
                _chartCells.Add(cell);
                ActivateChartCell(cell);
            }
            else
                State.SelectedSymbolId = symbol;
        }

        private void ActivateChartCell(ChartGridCell cell)
        {
            // Nothing to do when this cell is already active with the same symbol and timeframe in
            // State.
            if (_activeChartCell == cell.Id && State.SelectedSymbolId == cell.Symbol && State.TimeframeWire == cell.Timeframe)
                return;
            // Park the outgoing primary scope's view under its own cell, so switching symbols and
            // back keeps the viewport as it was left.
            if (_chart?.Viewport is { } parked && _smoother.Candles.Count > 0)
                _gridViewports[_activeChartCell] = parked;
            // The incoming cell's indicators and viewport are read from its secondary pane now,
            // because UpdateChartGrid removes that pane once the cell becomes active.
            var incomingIndicatorsJson = _gridPanes.GetValueOrDefault(cell.Id) is { Host: not null } slot
                ? slot.Indicators.StoredJson()
                : null;
            var previousCell = _activeChartCell;
            var outgoingIndicatorsJson = _indicators?.StoredJson();
            if (_gridPanes.GetValueOrDefault(cell.Id) is { Viewport: { } current })
                _gridViewports[cell.Id] = current;
            _activeChartCell = cell.Id;
            // The flag makes SyncActiveChartCell return during these State writes. The finally
            // block clears it even if a write throws.
            _switchingGridChart = true;
            try
            {
                State.SelectedSymbolId = cell.Symbol;
                OnTimeframeButton(cell.Timeframe);
            }
            finally
            {
                _switchingGridChart = false;
            }
            // After this rebuild, the previous active cell has its own secondary pane. That is why
            // the outgoing indicators can only be restored after this call.
            UpdateChartGrid();
            // The displaced primary scope keeps its indicators on its new pane, and the incoming
            // scope's overlays are restored from the pane it came from.
            if (outgoingIndicatorsJson is not null && _gridPanes.TryGetValue(previousCell, out var previous))
                RestorePaneIndicators(previous, outgoingIndicatorsJson);
            if (incomingIndicatorsJson is not null)
                _indicators?.ApplyStored(incomingIndicatorsJson);
            // The incoming scope's data is loaded first, and its parked viewport, if any, is
            // applied last.
            LoadActiveChartData();
            if (_gridViewports.TryGetValue(cell.Id, out var parkedViewport))
                _chart?.RestoreViewport(parkedViewport);
        }

        private void UpdateChartGrid()
        {
            // The secondary scopes are the non-active cells plus the cells of detached chart
            // windows; all of them go to State.
            var secondaryScopes = _chartCells.Where(cell => cell.Id != _activeChartCell).ToArray();
            var windowScopes = _chartWindows.Values.Select(window => window.Cell).ToArray();
            State.SetSecondaryChartScopes(secondaryScopes.Concat(windowScopes));
            // The scopes include the active cell and window cells, so bars stay cached for
            // anything still on screen, and quotes stay for any symbol still in use.
            var scopes = _chartCells.Concat(windowScopes)
                .Select(cell => (cell.Symbol, cell.Timeframe)).ToHashSet();
            var ids = _chartCells.Select(cell => cell.Id).ToHashSet();
            foreach (var id in _gridViewports.Keys.Where(id => !ids.Contains(id)).ToArray())
                _gridViewports.Remove(id);
            foreach (var scope in _gridBars.Keys.Where(scope => !scopes.Contains(scope)).ToArray())
                _gridBars.Remove(scope);
            var symbols = scopes.Select(scope => scope.Symbol).ToHashSet();
            foreach (var symbol in _gridQuotes.Keys.Where(symbol => !symbols.Contains(symbol)).ToArray())
                _gridQuotes.Remove(symbol);
            foreach (var (id, pane) in _gridPanes.ToArray())
            {
                // A pane whose cell is no longer among the secondary scopes is removed, for
                // example the pane of the cell that was just activated.
                if (!secondaryScopes.Contains(pane.Cell))
                    RemoveSecondaryPane(id);
            }
            foreach (var cell in secondaryScopes)
            {
                // Every non-active cell must have a pane before ArrangeChartGrid runs, because it
                // reads _gridPanes by indexer.
                if (!_gridPanes.ContainsKey(cell.Id))
                    CreateSecondaryPane(cell);
            }
            ArrangeChartGrid();
            SyncChartLayoutPicker();
            RefreshChartWindowMenus();
            // A saved workspace still waiting to be restored is not overwritten before the
            // catalog arrives.
            if (_chartCells.Count > 0 && _savedChartGrid is null && State.QuickTradeSymbols.Any())
                SaveChartGrid();
        }

        private void ArrangeChartGrid()
        {
            var cells = _chartCells;
            // The header appears once there is a cell. Closing and dragging the primary chart only
            // make sense with at least two cells.
            PrimaryChartHeader.Visibility = cells.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            PrimaryChartClose.Visibility = cells.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            PrimaryChartDragArea.CanDrag = cells.Count > 1;
            // A lone cell whose scope matches the single detached window is shown only in that
            // window, and a return control takes the primary pane's place.
            var detached = cells.Count == 1 && _singleDetached is { } window
                && cells[0].Symbol == window.Cell.Symbol && cells[0].Timeframe == window.Cell.Timeframe;
            PrimaryChartPane.Visibility = detached ? Visibility.Collapsed : Visibility.Visible;
            DetachedChartReturn.Visibility = detached ? Visibility.Visible : Visibility.Collapsed;
            if (cells.FirstOrDefault(cell => cell.Id == _activeChartCell) is { } activeCell)
            {
                PrimaryChartCaption.Text = $"{activeCell.Symbol} · {activeCell.Timeframe}";
                AutomationProperties.SetName(PrimaryChartClose, "Close chart " + activeCell.Symbol);
            }
            // Example: if the layout gives 2 columns and there are 3 cells, columns stays 2 and
            // rows is (3+1)/2 = 2. With 1 cell, columns is clamped to 1.
            var columns = Math.Clamp(ChartGridLayouts.Columns(_gridLayout), 1, Math.Max(1, cells.Count));
            var rows = Math.Max(1, (cells.Count + columns - 1) / columns);
            // Existing definitions are trimmed and then topped up to exact counts, so the ones
            // already there are reused.
            while (ChartGridHost.ColumnDefinitions.Count > columns)
                ChartGridHost.ColumnDefinitions.RemoveAt(ChartGridHost.ColumnDefinitions.Count - 1);
            while (ChartGridHost.RowDefinitions.Count > rows)
                ChartGridHost.RowDefinitions.RemoveAt(ChartGridHost.RowDefinitions.Count - 1);
            while (ChartGridHost.ColumnDefinitions.Count < columns)
                ChartGridHost.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition());
            while (ChartGridHost.RowDefinitions.Count < rows)
                ChartGridHost.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition());
            for (var index = 0; index < cells.Count; index++)
            {
                var cell = cells[index];
                var view = cell.Id == _activeChartCell ? PrimaryChartPane : _gridPanes[cell.Id];
                // Cells fill row by row: index 2 with 2 columns goes to column 0, row 1.
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(view, index % columns);
                Microsoft.UI.Xaml.Controls.Grid.SetRow(view, index / columns);
                if (view == PrimaryChartPane)
                {
                    // The return control takes the same grid slot as the primary pane it replaces.
                    Microsoft.UI.Xaml.Controls.Grid.SetColumn(DetachedChartReturn, index % columns);
                    Microsoft.UI.Xaml.Controls.Grid.SetRow(DetachedChartReturn, index / columns);
                }
            }
        }
    }
}
