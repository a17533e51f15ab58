/*
 * Runs the main window's chart grid: it creates and removes secondary panes for grid cells,
 * detaches cells into floating chart windows and docks them back, reorders cells by drag and drop,
 * fits the cell list to a layout and links crosshairs across charts. The shared state is the
 * ordered _chartCells list plus two dictionaries keyed by cell id: _gridPanes for docked panes and
 * _chartWindows for floating windows. The caches _gridBars (keyed by symbol and timeframe),
 * _gridQuotes and _gridViewports seed each new pane or window so it shows data at once. Each
 * change to _chartCells here ends with UpdateChartGrid or ActivateChartCell.
 */
using Sylerex.Core.Bindings;
using Sylerex.Desktop.V1;
using JalroLia.State;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using UiPoint = Windows.Foundation.Point;

namespace JalroLia;

public sealed partial class MainWindow
{
    /// <summary>
    /// Builds the pane for one grid cell and restores its stored viewport, or the default when none
    /// is stored. It wires the pane's events back to this window, seeds it from the caches, then
    /// registers it in _gridPanes and adds it to ChartGridHost.
    /// </summary>
    private SecondaryChartPane CreateSecondaryPane(ChartGridCell cell)
    {
        var pane = new SecondaryChartPane(cell, true, true, this, _stateDir)
        {
            InitialViewport = _gridViewports.GetValueOrDefault(cell.Id)
        };
        pane.DrawingStarted += () => { OnDrawingInteraction(pane); };
        pane.DrawingEnded += SetPointerMode;
        // The cell id is passed as a delegate, so it is read when a drop happens rather than fixed
        // here.
        SetChartDropTarget(pane, () => cell.Id);
        pane.ActivateRequested += () => { ActivateChartCell(cell); };
        pane.CloseRequested += () => { CloseChartCell(cell.Id); };
        pane.DetachRequested += () => { DetachChartCell(cell); };
        pane.CrosshairToggleRequested += () => { SelectDrawingTool(ChartDrawingTool.Crosshair); };
        pane.ChartMenuRequested += (anchor, point) => ShowChartMenuAsync(anchor, point, pane.Host, cell.Symbol, pane);
        // The cell id goes along as the source, so SyncLinkedCrosshair updates every other chart
        // but not this pane.
        pane.CrosshairChanged += time => { SyncLinkedCrosshair(cell.Id, time); };
        pane.SetWorkspaceCrosshair(_showChartCrosshair, _linkedCrosshairs);
        pane.BackfillRequested += before => { State.LoadOlderChartBars(cell.Symbol, cell.Timeframe, before); };
        SetSecondaryAppearance(pane, DialogTheme == Microsoft.UI.Xaml.ElementTheme.Dark);
        // Cached bars win; in preview mode with nothing cached, a generated 5000-bar series is
        // used instead. Without either, the pane starts empty until bars arrive.
        if (_gridBars.TryGetValue((cell.Symbol, cell.Timeframe), out var bars)) pane.ApplyBars(bars);
        else if (State.IsPreview) pane.ApplyBars(PreviewSeries(cell.Symbol, cell.Timeframe));
        if (_gridQuotes.TryGetValue(cell.Symbol, out var quote)) pane.ApplyQuote(quote);
        _gridPanes.Add(cell.Id, pane);
        ChartGridHost.Children.Add(pane);
        return pane;
    }

    /// <summary>
    /// Does nothing for an id with no pane. Otherwise it takes the pane out of the host, resets its
    /// script streams and then disposes it.
    /// </summary>
    private void RemoveSecondaryPane(Guid id)
    {
        if (!_gridPanes.Remove(id, out var pane)) return;
        ChartGridHost.Children.Remove(pane);
        pane.ScriptStreams.Reset();
        pane.Dispose();
    }

    /// <summary>
    /// Returns null when the window limit is reached or the cell has no pane. The window is opened
    /// before the cell is removed, so OpenChartWindow can still find this pane in _gridPanes and
    /// copy its indicators and viewport. Because dockOnClose is true, OpenChartWindow skips the
    /// grid update, so the update here runs once, after the removal.
    /// </summary>
    internal FloatingChartWindow? DetachChartCell(ChartGridCell cell)
    {
        if (_chartWindows.Count >= MaxChartWindows || !_gridPanes.TryGetValue(cell.Id, out var pane)) return null;
        var window = OpenChartWindow(cell, pane.Viewport, dockOnClose: true);

        _chartCells.Remove(cell);
        UpdateChartGrid();
        return window;
    }

    internal FloatingChartWindow? DetachActiveChart()
    {
        var index = _chartCells.FindIndex(cell => cell.Id == _activeChartCell);
        if (index < 0) return null;
        var cell = _chartCells[index];
        // A cell that already has a floating window is only brought to the front.
        if (_chartWindows.TryGetValue(cell.Id, out var existing))
        {
            existing.Activate();
            return existing;
        }
        if (_chartWindows.Count >= MaxChartWindows) return null;
        // With a single cell, the cell stays in the grid. A full-screen window for the selected
        // symbol opens, is marked to dock on close and is remembered in _singleDetached for
        // OnShowDetachedChart.
        if (_chartCells.Count == 1)
        {
            var window = OpenActiveChartWindow();
            if (window == null) return null;
            window.DockOnClose = true;
            _singleDetached = window;
            window.SetChartFullScreen(true);
            UpdateChartGrid();
            return window;
        }
        // The active cell is drawn by the primary chart, so its viewport is taken from _chart
        // rather than from a grid pane.
        var detached = OpenChartWindow(cell, _chart?.Viewport, dockOnClose: true);
        _chartCells.RemoveAt(index);
        // The neighbour that takes over is clamped into range: with three cells, detaching index 2
        // leaves two, and Math.Min(2, 1) activates index 1.
        ActivateChartCell(_chartCells[Math.Min(index, _chartCells.Count - 1)]);
        return detached;
    }

    private void OnDetachActiveChart(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => DetachActiveChart();
    private void OnShowDetachedChart(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => _singleDetached?.Activate();

    /// <summary>
    /// The drag payload is the cell id as text under PaneDragFormat, and Move is the only allowed
    /// operation. The id delegate is read when the drag starts.
    /// </summary>
    internal static void EnableChartDrag(Microsoft.UI.Xaml.FrameworkElement caption, Func<Guid> cell)
    {
        caption.CanDrag = true;
        caption.DragStarting += (_, e) =>
        {
            e.Data.SetData(PaneDragFormat, cell().ToString());
            e.AllowedOperations = global::Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
            e.Data.RequestedOperation = global::Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
        };
    }

    private void SetChartDropTarget(Microsoft.UI.Xaml.FrameworkElement pane, Func<Guid> cell)
    {
        pane.AllowDrop = true;
        // Only drags that carry PaneDragFormat are accepted and marked handled; other drags pass
        // through untouched.
        pane.DragOver += (_, e) =>
        {
            if (!e.DataView.Contains(PaneDragFormat)) return;
            e.AcceptedOperation = global::Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
            e.Handled = true;
        };
        pane.Drop += async (_, e) =>
        {
            if (!e.DataView.Contains(PaneDragFormat)) return;
            var text = await e.DataView.GetDataAsync(PaneDragFormat);
            // Text that does not parse as a Guid is ignored.
            if (Guid.TryParse(text as string, out var id)) MoveChartCellOnto(id, cell());
        };
    }

    /// <summary>
    /// Removes the moving cell and reinserts it at the target's original index. With [A,B,C,D],
    /// moving A onto C gives [B,C,A,D], so a cell lands after the target when moving right. Moving
    /// D onto B gives [A,D,B,C], so it lands before the target when moving left. The method returns
    /// false for unknown ids or when a cell is dropped on itself.
    /// </summary>
    internal bool MoveChartCellOnto(Guid id, Guid target)
    {
        var from = _chartCells.FindIndex(cell => cell.Id == id);
        var to = _chartCells.FindIndex(cell => cell.Id == target);
        if (from < 0 || to < 0 || to >= _chartCells.Count || to == from) return false;
        var moving = _chartCells[from];
        _chartCells.RemoveAt(from);
        _chartCells.Insert(to, moving);
        UpdateChartGrid();
        return true;
    }

    /// <summary>
    /// Both test accessors return copies, so tests cannot change the live list.
    /// </summary>
    internal IReadOnlyList<Guid> ChartCellOrderForTests => _chartCells.Select(cell => cell.Id).ToArray();
    internal Guid ActiveChartCellForTests => _activeChartCell;

    /// <summary>
    /// Registers the window under the cell id, then wires menu, crosshair and backfill events like
    /// a grid pane, but the workspace crosshair stays off. Bars, quote, indicators and theme are
    /// applied before the window is activated.
    /// </summary>
    internal FloatingChartWindow OpenChartWindow(ChartGridCell cell, ChartViewport? viewport = null,
        bool dockOnClose = false)
    {
        var window = new FloatingChartWindow(this, cell, viewport, dockOnClose);
        _chartWindows.Add(cell.Id, window);
        window.Pane.ChartMenuRequested += (anchor, point) => ShowChartMenuAsync(anchor, point, window.Pane.Host, cell.Symbol, window.Pane);
        window.Pane.SetWorkspaceCrosshair(false, _linkedCrosshairs);
        SetSecondaryAppearance(window.Pane, DialogTheme == Microsoft.UI.Xaml.ElementTheme.Dark);
        if (_gridBars.TryGetValue((cell.Symbol, cell.Timeframe), out var bars)) window.Pane.ApplyBars(bars);
        else if (State.IsPreview) window.Pane.ApplyBars(PreviewSeries(cell.Symbol, cell.Timeframe));
        if (_gridQuotes.TryGetValue(cell.Symbol, out var quote)) window.Pane.ApplyQuote(quote);
        window.Pane.CrosshairChanged += time => { SyncLinkedCrosshair(cell.Id, time); };
        window.Pane.BackfillRequested += before => { State.LoadOlderChartBars(cell.Symbol, cell.Timeframe, before); };
        // Indicators come from the cell's grid pane if there is one. Otherwise they come from the
        // primary chart's _indicators when the cell matches the selected symbol and timeframe;
        // else none are restored.
        var saved = _gridPanes.GetValueOrDefault(cell.Id)?.Indicators
            ?? (State.SelectedSymbolId == cell.Symbol && State.TimeframeWire == cell.Timeframe ? _indicators : null);
        if (saved != null) RestorePaneIndicators(window.Pane, saved.StoredJson());
        ThemeManager.Apply(State.ThemeMode, window);
        window.Closed += (_, _) => OnChartWindowClosed(window, cell);
        window.Activate();
        // Detach callers remove the cell and update the grid themselves, so the update here runs
        // only for plain new windows.
        if (!dockOnClose) UpdateChartGrid();
        return window;
    }

    /// <summary>
    /// The indicator set can only be applied once the pane has a host; before that, the apply is
    /// deferred to HostReady.
    /// </summary>
    private static void RestorePaneIndicators(SecondaryChartPane pane, string stored)
    {
        if (pane.Host != null) pane.Indicators.ApplyStored(stored);
        else pane.HostReady += () => pane.Indicators.ApplyStored(stored);
    }

    /// <summary>
    /// Add Chart needs quick-trade symbols and fewer cells than the 2x2 layout holds. Close Chart
    /// needs at least two cells, matching CloseChartCell's guard.
    /// </summary>
    private void RefreshChartWindowMenus()
    {
        var haveSymbol = State.SelectedSymbolId != null;
        var canOpen = _chartWindows.Count < MaxChartWindows;
        MenuAddChart.IsEnabled = State.QuickTradeSymbols.Any() && _chartCells.Count < ChartGridLayouts.Capacity(ChartGridLayout.TwoByTwo);
        MenuCloseChart.IsEnabled = _chartCells.Count > 1;
        NewChartWindowButton.IsEnabled = MenuNewChartWindow.IsEnabled = State.QuickTradeSymbols.Any() && canOpen;
        // This stays enabled at the window limit if a window for the selected symbol and timeframe
        // exists, because OpenActiveChartWindow then only focuses it.
        ChartWindowButton.IsEnabled = MenuActiveChartWindow.IsEnabled = haveSymbol
            && (canOpen || _chartWindows.Values.Any(window =>
                window.Cell.Symbol == State.SelectedSymbolId
                && window.Cell.Timeframe == State.TimeframeWire));
        // The list of open windows is rebuilt only when its item count differs from the number of
        // windows.
        if (MenuOpenChartWindows.Items.Count != _chartWindows.Count)
        {
            MenuOpenChartWindows.Items.Clear();
            foreach (var window in _chartWindows.Values)
            {
                var item = new MenuFlyoutItem { Text = window.ChartLabel };
                item.Click += (_, _) => window.Activate();
                MenuOpenChartWindows.Items.Add(item);
            }
        }
        MenuOpenChartWindows.IsEnabled = _chartWindows.Count > 0;
    }

    private void CloseChartWindows()
    {
        // The loop runs over a ToArray copy, so it stays valid even if closing a window changes
        // _chartWindows. DockOnClose is cleared first so the windows close instead of returning to
        // the grid.
        foreach (var window in _chartWindows.Values.ToArray())
        {
            window.DockOnClose = false;
            window.Close();
        }
    }

    internal void DockChartWindow(FloatingChartWindow window)
    {
        var scope = (window.Cell.Symbol, window.Cell.Timeframe);
        // Docking is refused when the grid is at 2x2 capacity, unless a cell with the same symbol
        // and timeframe already exists. The dialog is not awaited.
        if (_chartCells.Count >= ChartGridLayouts.Capacity(ChartGridLayout.TwoByTwo)
            && !_chartCells.Any(cell => (cell.Symbol, cell.Timeframe) == scope))
        {
            new ContentDialog
            {
                XamlRoot = window.Content.XamlRoot,
                Title = "Chart workspace is full",
                Content = "Close a docked chart before moving this window into the workspace.",
                CloseButtonText = "OK"
            }.ShowAsync();
            return;
        }
        // Docking itself happens as a result of closing the window with DockOnClose set.
        window.DockOnClose = true;
        window.Close();
    }

    /// <summary>
    /// Chart type, volume and colours are read once into locals. The stored Appearance delegate
    /// therefore reapplies these values until this method runs again. PricePrecision is -1 when the
    /// symbol has no quote.
    /// </summary>
    private void SetSecondaryAppearance(SecondaryChartPane pane, bool dark)
    {
        var colours = _chartColors.RenderSettings(dark, State.ChartShowsGrid);
        var type = State.ChartTypeIndex;
        var volume = State.ChartShowsVolume;
        pane.PricePrecision = State.ChartQuote(pane.Cell.Symbol)?.PricePrecision ?? -1;
        pane.Appearance = engine =>
        {
            colours(engine);
            ChartEngineInterop.mfx_engine_set_chart_type(engine, type);
            ChartEngineInterop.mfx_engine_set_volume(engine, volume);
        };
        pane.ApplyAppearance();
    }

    /// <summary>
    /// Reapplies appearance to every docked pane and floating window, and reapplies the theme to
    /// floating windows.
    /// </summary>
    private void ApplySecondaryAppearance(bool dark)
    {
        foreach (var pane in _gridPanes.Values) SetSecondaryAppearance(pane, dark);
        foreach (var window in _chartWindows.Values)
        {
            SetSecondaryAppearance(window.Pane, dark);
            ThemeManager.Apply(State.ThemeMode, window);
        }
    }

    private void OnChartGridLayout(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        if (sender is MenuFlyoutItem { Tag: ChartGridLayout layout }) SetChartGridLayout(layout);
    }

    private void SyncChartLayoutPicker()
    {
        // Check marks in both the toolbar flyout and the menu follow _gridLayout, and the tooltip
        // and help text name the current layout.
        foreach (var item in ChartLayoutFlyout.Items.Concat(MenuChartLayout.Items).OfType<ToggleMenuFlyoutItem>())
            item.IsChecked = item.Tag is ChartGridLayout layout && layout == _gridLayout;
        var description = "Chart layout · " + ChartLayouts.FirstOrDefault(choice => choice.Value == _gridLayout).Label;
        ToolTipService.SetToolTip(ChartLayoutPicker, description);
        AutomationProperties.SetHelpText(ChartLayoutPicker, description);
    }

    /// <summary>
    /// When the list is too long, the active cell is kept by writing it into the last surviving
    /// slot before trimming. Capacity 2 with [A,B,C,D] and D active becomes [A,D,C,D], then [A,D].
    /// Free slots are then filled from watchlist symbols followed by quick-trade symbols, with
    /// duplicates and open symbols skipped, each using the current timeframe.
    /// </summary>
    internal void SetChartGridLayout(ChartGridLayout layout)
    {
        _gridLayout = layout;
        var capacity = ChartGridLayouts.Capacity(layout);
        if (_chartCells.Count > capacity)
        {
            var active = _chartCells.FirstOrDefault(cell => cell.Id == _activeChartCell);
            if (active != null && _chartCells.IndexOf(active) >= capacity) _chartCells[capacity - 1] = active;
            _chartCells.RemoveRange(capacity, _chartCells.Count - capacity);
        }
        var opened = _chartCells.Select(cell => cell.Symbol).ToHashSet();
        var additions = State.WatchRows.Select(row => row.SymbolId).Concat(State.QuickTradeSymbols)
            .Distinct().Where(symbol => !opened.Contains(symbol)).Take(Math.Max(0, capacity - _chartCells.Count));
        _chartCells.AddRange(additions.Select(symbol => new ChartGridCell(Guid.NewGuid(), symbol, State.TimeframeWire)));
        // With no active cell yet, the first cell is activated; otherwise the grid is only
        // redrawn.
        if (_activeChartCell == Guid.Empty && _chartCells.Count > 0) ActivateChartCell(_chartCells[0]);
        else UpdateChartGrid();
    }

    private async void OnAddChartCell(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) =>
        await ChooseChartAsync(inWindow: false);

    private async void OnNewChartWindow(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) =>
        await ChooseChartAsync(inWindow: true);

    private void OnActiveChartWindow(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => OpenActiveChartWindow();

    /// <summary>
    /// Returns null when nothing is selected or the window limit is reached. An existing window for
    /// the same symbol and timeframe is focused and returned instead of opening another.
    /// </summary>
    internal FloatingChartWindow? OpenActiveChartWindow()
    {
        if (State.SelectedSymbolId is not { } symbol) return null;
        var timeframe = State.TimeframeWire;
        if (_chartWindows.Values.FirstOrDefault(window => window.Cell.Symbol == symbol && window.Cell.Timeframe == timeframe)
            is { } existing)
        {
            existing.Activate();
            return existing;
        }
        return _chartWindows.Count < MaxChartWindows
            ? OpenChartWindow(new ChartGridCell(Guid.NewGuid(), symbol, timeframe), _chart?.Viewport, dockOnClose: false)
            : null;
    }

    private Task ChooseChartAsync(bool inWindow) => PromptNewChartAsync(inWindow);

    private void OnCloseActiveChart(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => CloseChartCell(_activeChartCell);

    private void CloseChartCell(Guid id)
    {
        // The last remaining cell is never closed.
        if (_chartCells.Count <= 1) return;
        var index = _chartCells.FindIndex(cell => cell.Id == id);
        if (index < 0) return;
        _chartCells.RemoveAt(index);
        // The layout shrinks only when removing the cell crosses into a smaller fitting layout;
        // otherwise the chosen layout stays.
        if (ChartGridLayouts.Fitting(_chartCells.Count) != ChartGridLayouts.Fitting(_chartCells.Count + 1))
            _gridLayout = ChartGridLayouts.Fitting(_chartCells.Count);
        if (id == _activeChartCell) ActivateChartCell(_chartCells[Math.Min(index, _chartCells.Count - 1)]);
        else UpdateChartGrid();
    }

    private void OnLinkCrosshairs(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        // The clear runs while _linkedCrosshairs still holds its old value. Once linking is off,
        // SyncLinkedCrosshair would skip every call.
        if (_linkedCrosshairs) SyncLinkedCrosshair(Guid.Empty, null);
        _linkedCrosshairs = MenuLinkCrosshair.IsChecked;
        UpdateCrosshairMode();
        SaveChartGrid();
    }

    private void SyncLinkedCrosshair(Guid source, double? time)
    {
        // Nothing happens when linking is off, or when the source is not empty, not the active
        // cell and has no pane or window. Guid.Empty means no source, so every chart is updated; a
        // null time clears the crosshairs.
        if (!_linkedCrosshairs || (_activeChartCell != source && source != Guid.Empty
            && !_gridPanes.ContainsKey(source) && !_chartWindows.ContainsKey(source))) return;
        foreach (var (id, pane) in _gridPanes)
            if (id != source) pane.SetLinkedCrosshair(time);
        foreach (var (id, window) in _chartWindows)
            if (id != source) window.Pane.SetLinkedCrosshair(time);
        // The primary chart is updated unless it is the source. The width excludes the price axis
        // and is in physical pixels: 900 wide, a 60 axis and scale 1.5 give 1260.
        if (source == _activeChartCell) return;
        var bars = _smoother.Candles;
        var scale = PanelPixelSize().sx;
        var viewportWidth = Math.Max(0, ChartPanel.ActualWidth - ChartCrosshairOverlay.PriceAxisWidth) * scale;
        _chart?.Enqueue(engine => SecondaryChartPane.SetLinkedCrosshair(engine, bars, viewportWidth, time));
    }

    private static Sylerex.Desktop.V1.BarSeriesChanged PreviewSeries(string symbol, string timeframe)
        => MockTradingData.PreviewBarSeries(symbol, 5000, timeframe);

    /// <summary>
    /// Skipped while the grid is switching charts or when no symbol is selected. Cached bars go
    /// straight to ApplyPrimaryBars; the preview series goes through the OnBarSeries handler.
    /// </summary>
    private void LoadActiveChartData()
    {
        if (_switchingGridChart || State.SelectedSymbolId is not { } symbol) return;
        var timeframe = State.TimeframeWire;
        if (_gridBars.TryGetValue((symbol, timeframe), out var bars)) ApplyPrimaryBars(bars);
        else if (State.IsPreview) OnBarSeries(PreviewSeries(symbol, timeframe));
        if (_gridQuotes.TryGetValue(symbol, out var quote)) OnShapedQuote(quote);
    }

    /// <summary>
    /// Clears the caches and resets the docked panes but keeps them. It closes floating windows
    /// without docking them back.
    /// </summary>
    private void ResetChartGridSession()
    {
        _gridBars.Clear();
        _gridQuotes.Clear();
        _gridViewports.Clear();
        foreach (var pane in _gridPanes.Values) pane.Reset();
        CloseChartWindows();
    }

    private void RequestPrimaryBackfill()
    {
        // The first candle's time in seconds becomes milliseconds, so 12.5 becomes 12500. No
        // candles give 0, which the guard below rejects, as does a repeat of the last request.
        var before = (long)(_smoother.Candles.FirstOrDefault().Time * 1000);
        if (State.IsPreview || !State.IsConnectedForTrading || before <= 0
            || before == _lastPrimaryBackfill || State.SelectedSymbolId is not { } symbol) return;
        var timeframe = State.TimeframeWire;
        var generation = _chartViewGeneration;
        _chart?.Enqueue(engine =>
        {
            // The engine check runs through the chart's queue; a request only goes ahead when the
            // leftmost visible index is 12 or less.
            if (ChartEngineInterop.mfx_engine_leftmost_visible_index(engine) > 12) return;
            DispatcherQueue.TryEnqueue(() =>
            {
                // The request is back on the window's DispatcherQueue here. It is dropped if the
                // chart view changed since it was queued, or if another request for the same time
                // already went out.
                if (generation != _chartViewGeneration || before == _lastPrimaryBackfill) return;
                _lastPrimaryBackfill = before;
                State.LoadOlderChartBars(symbol, timeframe, before);
            });
        });
    }

    /// <summary>
    /// The snapshot holds a copy of the cell list, so later grid changes do not alter it.
    /// </summary>
    private ChartGridSnapshot CaptureChartGrid() =>
        new(_gridLayout, _chartCells.ToArray(), _activeChartCell, _linkedCrosshairs);
}
