/*
 * Connects the watchlist, the chart panel, the incoming engine data and the chart toolbar to the
 * shared State and the native chart engine. The watchlist filters State rows by the search text
 * and offers up to six catalog symbols to add; picking or adding one opens it in the chart. A
 * change of selected symbol clears the overlays and the candle buffer before data for the new
 * symbol loads. Bar series and quotes are fanned out to grid panes and floating chart windows, and
 * only the selected scope goes through the smoother into the primary chart. Engine commands are
 * posted as lambdas through the chart host's Enqueue, capturing values read beforehand on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalroLia.State;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Sylerex.Desktop.V1;
using WinRT;

namespace JalroLia;

public sealed partial class MainWindow
{
    /// <summary>
    /// Rebuilds the visible list from State.WatchRows, reselects the current symbol and fills the
    /// add-results panel. It runs on every search keystroke and after a row is removed.
    /// </summary>
    private void RefreshWatchlist()
    {
        // Null text becomes empty, and an empty filter shows every row and skips the add-results
        // section.
        var filter = WatchlistSearch.Text?.Trim() ?? "";
        // Matches the id or the display name, ignoring case; for example the filter "eur" keeps a
        // row whose id is "EURUSD".
        var rows = State.WatchRows
            .Where(r => filter.Length == 0
                        || r.SymbolId.Contains(filter, StringComparison.OrdinalIgnoreCase)
                        || r.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Read before the list is replaced so the rebuilt list can reselect the same symbol.
        var selected = State.SelectedSymbolId;
        WatchlistView.ItemsSource = rows;
        // Null when the selected symbol is filtered out, so no row shows as selected.
        WatchlistView.SelectedItem = rows.FirstOrDefault(r => r.SymbolId == selected);
        // Uses the unfiltered count, so a search with no hits shows an empty list but not the
        // empty-watchlist hint.
        WatchlistEmpty.Visibility = State.WatchRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        WatchlistAddResults.Children.Clear();
        if (filter.Length > 0)
        {
            // Catalog symbols matching the same filter, capped at six buttons.
            var matches = State.AvailableWatchlistSymbols
                .Where(s => s.SymbolId.Contains(filter, StringComparison.OrdinalIgnoreCase)
                            || s.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase))
                .Take(6)
                .ToList();
            // A full watchlist shows a single notice instead of buttons. No matches adds nothing,
            // so the panel is hidden below.
            if (matches.Count > 0 && !State.CanAddWatchlistSymbol)
            {
                WatchlistAddResults.Children.Add(new TextBlock
                {
                    Text = $"Market Watch is full ({WatchlistSelectionPolicy.MaximumCount}). Remove a symbol to add another.",
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brush("MxTertiaryText"),
                });
            }
            else
            {
                foreach (var symbol in matches)
                {
                    // Copied into a local so each button's handler adds its own symbol.
                    var id = symbol.SymbolId;
                    var button = new Button
                    {
                        Content = $"+  {symbol.SymbolId}   {symbol.DisplayName}",
                        FontSize = 11,
                        Padding = new Thickness(8, 3, 8, 3),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                    };
                    button.Click += (_, _) =>
                    {
                        // Only a successful add clears the search, which re-runs RefreshWatchlist
                        // through the TextChanged handler, and then opens the new symbol.
                        if (State.AddWatchlistSymbol(id)) { WatchlistSearch.Text = ""; OpenChartSymbol(id); }
                    };
                    WatchlistAddResults.Children.Add(button);
                }
            }
        }
        // Hidden whenever nothing was added, including the empty-filter case.
        WatchlistAddResults.Visibility = WatchlistAddResults.Children.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnWatchRowRemove(object sender, RoutedEventArgs e)
    {
        // The row comes from the sender's DataContext, so the remove button must live inside a
        // WatchRow item.
        if (sender is FrameworkElement { DataContext: WatchRow row })
        {
            State.RemoveWatchlistSymbol(row.SymbolId);
            RefreshWatchlist();
        }
    }

    private void OnWatchlistSearch(object sender, TextChangedEventArgs e) => RefreshWatchlist();

    private void OnWatchlistSelection(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, for example after the selected symbol is filtered out, opens nothing.
        if (WatchlistView.SelectedItem is WatchRow row)
            OpenChartSymbol(row.SymbolId);
    }

    private void OnSelectedSymbolChanged(string? symbolId)
    {
        // All resets run first, including for null, so nothing from the previous symbol survives.
        // A null symbol then leaves the chart empty.
        ClearTicketPrices();
        RefreshChrome();
        ResetChartForSessionChange();
        SyncActiveChartCell();
        if (symbolId is null) return;

        // Match the chart's price axis decimals to the broker's digits.
        var precision = State.ChartQuote(symbolId)?.PricePrecision ?? -1;
        // The precision local is captured, so the queued command uses the value read here.
        _chart?.Enqueue(engine => ChartEngineInterop.mfx_engine_set_price_digits(engine, precision));
        _indicators?.LoadFor(symbolId);
        LoadActiveChartData();
    }

    // ---------------------------------------------------------------------
    // Chart panel lifecycle
    // ---------------------------------------------------------------------

    private void OnChartPanelLoaded(object sender, RoutedEventArgs e)
    {
        // Everything below runs only on the first load. A later load would otherwise create a
        // second host and attach every handler twice.
        if (_chart is not null) return;   // re-load after unloading tab

        // The native panel interface is kept so SetSwapChainFromRenderThread can attach the
        // engine's swap chain.
        _panelNative = ChartPanel.As<ISwapChainPanelNative>();
        var (w, h, sx, sy) = PanelPixelSize();
        // The host starts at the panel's current physical pixel size and scale.
        _chart = new ChartHost(w, h, sx, sy, SetSwapChainFromRenderThread);

        // Getters such as () => _chart let the overlays read the field's current value each time
        // they use it, rather than a value fixed here.
        _tradeOverlay = new ChartTradingOverlay(this, TradeOverlayCanvas, State,
            () => _chart, QuickTradePanel.CardBounds);
        _drawingOverlay = new ChartDrawingOverlay(
            DrawingCanvas, _chart, () => ChartScaleX, () => _smoother.Candles, DrawingStore);
        // When the drawing tool finishes, the pointer mode is updated.
        _drawingOverlay.ToolEnded += SetPointerMode;
        _drawingOverlay.InteractionStarted += () => OnDrawingInteraction(null);
        _drawingOverlay.Reset(State.SelectedSymbolId);
        _crosshairOverlay = new ChartCrosshairOverlay(CrosshairCanvas, () => _chart,
            () => _smoother.Candles,
            () => State.ChartQuote(State.SelectedSymbolId ?? "")?.PricePrecision ?? -1);

        // Linked crosshair: report time over to other charts and hide the crosshair
        // as soon as the window is deactivated.
        _crosshairOverlay.TimeChanged += time => SyncLinkedCrosshair(_activeChartCell, time);
        // Passing true for handledEventsToo means pointer moves still reach this handler after a
        // child element marks them handled.
        TradeOverlayCanvas.AddHandler(UIElement.PointerMovedEvent,
            new PointerEventHandler(OnTradeOverlayPointerMoved), true);
        TradeOverlayCanvas.PointerPressed += OnChartPointerPressed;
        Activated += (_, args) =>
        {
            if (args.WindowActivationState == WindowActivationState.Deactivated)
                _crosshairOverlay.Hide();
        };
        // Indicators read the chart host lazily and build a script host on demand.
        _indicators = new IndicatorManager(_stateDir, () => _chart, DispatcherQueue,
            () => BuildScriptHost());
        // Both handlers run on every indicator change, keeping the toolbar chips and the script
        // dock in step.
        _indicators.Changed += SyncIndicatorChips;
        _indicators.Changed += RefreshScriptDock;
        ApplyTheme();
        ApplyChartSettings();
        BuildQuickIndicatorChips();
        // _indicators is null until this point, so an earlier OnSelectedSymbolChanged could not
        // load indicators for the stored symbol.
        if (State.SelectedSymbolId is { } stored) _indicators.LoadFor(stored);
        RefreshScriptStatus();

        // Starts the timer through the dispatcher queue instead of inline.
        DispatcherQueue.TryEnqueue(StartChartStatsTimer);

        // In preview mode the full symbol-change path runs immediately for the stored symbol, so
        // its data loads without a selection event.
        if (State.IsPreview)
        {
            if (State.SelectedSymbolId is { } s)
                OnSelectedSymbolChanged(s);
        }
    }

    /// <summary>
    /// Converts the panel's size to physical pixels. For example, 800 by 600 at scale 1.5 gives
    /// 1200 by 900.
    /// </summary>
    private (int w, int h, float sx, float sy) PanelPixelSize()
    {
        var sx = ChartPanel.CompositionScaleX;
        var sy = ChartPanel.CompositionScaleY;
        // A scale of zero or less counts as 1, so the size is never zeroed or negative.
        if (sx <= 0) sx = 1;
        if (sy <= 0) sy = 1;
        // Each side is at least 64 pixels; a 30-wide panel at scale 1 still gives 64.
        var w = Math.Max(64, (int)(ChartPanel.ActualWidth * sx));
        var h = Math.Max(64, (int)(ChartPanel.ActualHeight * sy));
        return (w, h, sx, sy);
    }

    /// <summary>The engine hands its swap chain over from the render thread; the panel takes it on the UI thread.</summary>
    private void SetSwapChainFromRenderThread(nint swapChain)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // Logs -1 when the native panel was never acquired; the result is printed as eight hex
            // digits.
            var hr = _panelNative?.SetSwapChain(swapChain) ?? -1;
            RunLog.Line($"SetSwapChain hr=0x{hr:X8}");
        });
    }

    private void StartChartStatsTimer()
    {
        // The timer belongs to this window's dispatcher queue, so Tick runs where ChartStats can
        // be set.
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(500);
        timer.Tick += (_, _) =>
        {
            // Twice a second it shows the last frame time padded to width five, for example " 16.7
            // ms/frame".
            if (_chart is { } c) ChartStats.Text = $"{c.LastFrameMs,5:0.0} ms/frame";
        };
        timer.Start();
    }

    // ---------------------------------------------------------------------
    // Engine data fills
    // ---------------------------------------------------------------------

    private void OnBarSeries(BarSeriesChanged series)
    {
        // Script bars get every series, before the check for a chart that shows it.
        ApplyScriptBars(series);
        // Every chart that shows this series refreshes together — grid cells and any
        // floating windows included.
        var scope = (series.SymbolId, series.Timeframe);
        // Tuple equality compares both the symbol and the timeframe.
        var isSelected = scope == (State.SelectedSymbolId, State.TimeframeWire);
        var hasReceiver = isSelected
            || _chartCells.Any(cell => (cell.Symbol, cell.Timeframe) == scope)
            || _chartWindows.Values.Any(window => (window.Cell.Symbol, window.Cell.Timeframe) == scope);
        // A series that no chart shows is dropped and not cached.
        if (!hasReceiver) return;

        // Retain the series so a chart switched to this scope afterwards still has its data.
        _gridBars[scope] = series;
        // Every pane and floating window gets the series, whatever scope it shows.
        foreach (var pane in _gridPanes.Values) pane.ApplyBars(series);
        foreach (var window in _chartWindows.Values) window.Pane.ApplyBars(series);
        if (!isSelected) return;
        ApplyPrimaryBars(series);
    }

    /// <summary>The primary engine's ingest: the series is smoothed and pushed as candles.</summary>
    private void ApplyPrimaryBars(BarSeriesChanged series)
    {
        // The time of the current first candle. An empty buffer yields the default, which the
        // check below treats as a first load.
        var previous = _smoother.Candles.FirstOrDefault().Time;
        _smoother.ApplySeries(ChartSeriesMapping.ToSmoothed(series));
        var candles = ChartSeriesMapping.ToCCandles(_smoother.Candles);
        // Only candles older than the chart's previous first one are a true older backfill;
        // a first load counts as no prepend.
        var historyPrepend = previous > 0
            ? _smoother.Candles.TakeWhile(c => c.Time < previous).Count()
            : 0;
        // Example: the previous first candle has time 1000 and the new series starts 700, 800,
        // 900, 1000, so historyPrepend is 3.
        _chart?.SetCandles(candles, historyPrepend);
        // The empty overlay shows exactly when the smoothed series has no candles.
        ChartEmpty.Visibility = candles.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnShapedQuote(ShapedQuoteUpdated quote)
    {
        // Quotes are cached only for symbols a grid cell or window shows, but every pane and
        // window still receives them.
        if (_chartCells.Any(cell => cell.Symbol == quote.SymbolId)
            || _chartWindows.Values.Any(window => window.Cell.Symbol == quote.SymbolId))
            _gridQuotes[quote.SymbolId] = quote;
        foreach (var pane in _gridPanes.Values) pane.ApplyQuote(quote);
        foreach (var window in _chartWindows.Values) window.Pane.ApplyQuote(quote);
        if (quote.SymbolId != State.SelectedSymbolId) return;

        if (ChartSeriesMapping.TryParseQuote(quote, out var bid, out var ask))
        {
            // Returns whether the last candle changed; the snapshot flag is passed through to the
            // smoother.
            var smoothed = _smoother.SmoothQuote(bid, quote.IsSnapshot);
            // The candle is converted here, so the queued command carries the state as of this
            // quote.
            var last = smoothed && _smoother.LastCandle is { } updated
                ? ChartSeriesMapping.ToCCandle(updated) : default;
            _chart?.Enqueue(engine =>
            {
                ChartEngineInterop.mfx_engine_set_bid_ask(engine, bid, ask);
                if (smoothed) ChartEngineInterop.mfx_engine_update_last(engine, last);
            });
        }
        else
        {
            // An unparsable quote zeroes bid and ask, so the chart shows no quote at all rather
            // than a stale one.
            _chart?.Enqueue(engine => ChartEngineInterop.mfx_engine_set_bid_ask(engine, 0, 0));
        }

        // The chrome refreshes only for the selected symbol's quotes.
        RefreshChrome();
    }

    /// <summary>New series on a chart scope: clear overlays and the candle buffer.</summary>
    private void ResetChartForSessionChange()
    {
        // Incremented on every scope change, so the value differs for each new view.
        _chartViewGeneration++;
        ResetScriptChartScopes();
        _lastPrimaryBackfill = 0;   // fresh scope: the first refresh must not be throttled
        _tradeOverlay?.Reset();
        _drawingOverlay?.Reset(State.SelectedSymbolId);
        SyncDrawingToolButtons(null);
        _crosshairOverlay?.Hide();
        // Clearing the smoother and pushing no candles with zero prepend makes ApplyPrimaryBars
        // treat the next series as a first load.
        _smoother.Reset();
        _priceScaleDrag = null;
        _chart?.SetCandles([], 0);
        _chart?.Enqueue(engine =>
        {
            ChartEngineInterop.mfx_engine_reset_auto_price(engine);
            // Back to following the leading edge.
            ChartEngineInterop.mfx_engine_set_follow(engine, true);
            // A new scope starts with no trusted quote.
            ChartEngineInterop.mfx_engine_set_bid_ask(engine, 0, 0);
        });
        // Visible until ApplyPrimaryBars receives a non-empty series.
        ChartEmpty.Visibility = Visibility.Visible;
    }

    private void ApplyChartSettings()
    {
        // The stored index is clamped to 0..9 for the picker, while the engine is sent the stored
        // value unchanged.
        ChartTypePicker.SelectedIndex = Math.Clamp(State.ChartTypeIndex, 0, 9);
        VolumeToggle.IsChecked = State.ChartShowsVolume;
        GridToggle.IsChecked = State.ChartShowsGrid;
        // Read into locals so the queued command uses the settings as they are now.
        var type = State.ChartTypeIndex;
        var volume = State.ChartShowsVolume;
        _chart?.Enqueue(engine =>
        {
            ChartEngineInterop.mfx_engine_set_chart_type(engine, type);
            ChartEngineInterop.mfx_engine_set_volume(engine, volume);
        });
    }

    // ---------------------------------------------------------------------
    // Chart toolbar
    //
    // Quick favorites plus an Indicators menu built from the engine catalog —
    // the whole catalog lives under the menu, grouped by category.
    // ---------------------------------------------------------------------

    private void OnChartTypeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns while State or the chart host does not exist yet, so early selection events
        // change nothing.
        if (State is null || _chart is null) return;
        State.ChartTypeIndex = ChartTypePicker.SelectedIndex;
        var type = State.ChartTypeIndex;
        _chart.Enqueue(engine => ChartEngineInterop.mfx_engine_set_chart_type(engine, type));
        // Secondary appearance is re-applied for the current dialog theme after a chart type
        // change.
        ApplySecondaryAppearance(DialogTheme == ElementTheme.Dark);
    }

    private void OnVolumeToggle(object sender, RoutedEventArgs e)
    {
        // A null (indeterminate) check state counts as off.
        State.ChartShowsVolume = VolumeToggle.IsChecked == true;
        var visible = State.ChartShowsVolume;
        _chart?.Enqueue(engine => ChartEngineInterop.mfx_engine_set_volume(engine, visible));
        ApplySecondaryAppearance(DialogTheme == ElementTheme.Dark);
    }

    private void OnGridToggle(object sender, RoutedEventArgs e)
    {
        State.ChartShowsGrid = GridToggle.IsChecked == true;
        // Engine grid colors are instance state: re-push them.
        ApplyChartColors(DialogTheme == ElementTheme.Dark);
    }

    private void BuildQuickIndicatorChips()
    {
        RunLog.Line($"indicator catalog: {IndicatorManager.Catalog.Schemas.Count} schemas");

        // The host panel is cleared first, so calling this again leaves only one Indicators
        // button.
        QuickIndicators.Children.Clear();
        _quickChips.Clear();
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(new Ico { Kind = "math-function", FontSize = 15 });
        content.Children.Add(new TextBlock { Text = "Indicators" });
        content.Children.Add(new Ico { Kind = "chevron-down", FontSize = 11 });
        var button = new Button
        {
            Content = content,
            Style = (Style)Application.Current.Resources["MxToolButton"],
        };
        // The button content is icons plus text, so an explicit automation name is set.
        AutomationProperties.SetName(button, "Indicators");
        var flyout = new MenuFlyout { Placement = FlyoutPlacementMode.Bottom };
        // Rebuild on open: the menu keeps every indicator's submenu state fresh, including
        // ones added or removed elsewhere (custom-script dock).
        flyout.Opening += (_, _) =>
        {
            // The menu is cleared and rebuilt first; the favorites are then inserted at the top,
            // above the applied instances and the catalog.
            RebuildIndicatorsMenu(flyout);
            AddQuickIndicatorItems(flyout);
        };
        button.Flyout = flyout;
        QuickIndicators.Children.Add(button);
        SyncIndicatorChips();
    }

    /// <summary>Checkable favorites at the top of the menu: add a type, or remove every instance of it.</summary>
    private void AddQuickIndicatorItems(MenuFlyout flyout)
    {
        // Adds nothing until the indicator manager exists.
        if (_indicators is not { } manager) return;
        var index = 0;
        foreach (var (type, _, label) in QuickIndicatorSet)
        {
            // Favorites missing from the catalog are skipped, so index counts only inserted items
            // and the separator appears only after at least one.
            if (IndicatorManager.Catalog.Schema(type) is null) continue;
            var item = new ToggleMenuFlyoutItem
            {
                Text = label,
                Icon = ChartMenu.Icon("chart-dots"),
                IsChecked = manager.HasType(type),
            };
            item.Click += (_, _) =>
            {
                // Acts as a toggle by type: with two RSI instances applied, one click removes
                // both.
                if (manager.HasType(type)) manager.RemoveAllOfType(type);
                else manager.Add(type);
            };
            flyout.Items.Insert(index++, item);
        }
        if (index > 0) flyout.Items.Insert(index, new MenuFlyoutSeparator());
    }

    private void SyncIndicatorChips()
    {
        foreach (var (type, toggle) in _quickChips)
            toggle.IsChecked = _indicators?.HasType(type) == true;
    }

    /// <summary>
    /// Indicators flyout: one submenu per applied instance (show/hide, remove),
    /// then every catalog indicator grouped by category.
    /// </summary>
    private void RebuildIndicatorsMenu(MenuFlyout flyout)
    {
        // Cleared first so each opening shows the current state from scratch.
        flyout.Items.Clear();
        if (_indicators is not { } manager) return;

        if (manager.Applied.Count > 0)
        {
            // Iterates a snapshot of the applied instances; the remove handlers run later, when
            // the user clicks.
            foreach (var instance in manager.Applied.ToList())
            {
                var submenu = ChartMenu.Group(manager.Label(instance), "chart-dots");
                var toggle = new MenuFlyoutItem
                {
                    Text = instance.Visible ? "Hide" : "Show",
                    Icon = ChartMenu.Icon(instance.Visible ? "eye-off" : "eye"),
                };
                // The local id is captured so each submenu acts on its own instance.
                var id = instance.LocalId;
                toggle.Click += (_, _) => manager.ToggleVisible(id);
                var remove = new MenuFlyoutItem { Text = "Remove", Icon = ChartMenu.Icon("x") };
                remove.Click += (_, _) => manager.Remove(id);
                submenu.Items.Add(toggle);
                submenu.Items.Add(remove);
                flyout.Items.Add(submenu);
            }
            var removeAll = new MenuFlyoutItem { Text = "Remove All", Icon = ChartMenu.Icon("trash") };
            removeAll.Click += (_, _) => manager.RemoveAll();
            flyout.Items.Add(removeAll);
            flyout.Items.Add(new MenuFlyoutSeparator());
        }

        foreach (var (categoryId, category) in IndicatorManager.Catalog.Categories)
        {
            var submenu = ChartMenu.Group(category, "folder");
            // A category with no schemas still gets an empty submenu.
            foreach (var schema in IndicatorManager.Catalog.Schemas.Where(s => s.Category == categoryId))
            {
                var item = new MenuFlyoutItem { Text = schema.Name, Icon = ChartMenu.Icon("plus") };
                var type = schema.Id;
                item.Click += (_, _) => manager.Add(type);
                submenu.Items.Add(item);
            }
            flyout.Items.Add(submenu);
        }
        // An empty catalog adds a disabled placeholder after any category submenus.
        if (IndicatorManager.Catalog.Schemas.Count == 0)
        {
            flyout.Items.Add(new MenuFlyoutItem { Text = "No indicators in this engine build", IsEnabled = false });

        }
    }

    private void OnChartSizeChanged(object sender, SizeChangedEventArgs e) => PushChartResize();
    private void OnChartScaleChanged(SwapChainPanel sender, object args) => PushChartResize();

    private void PushChartResize()
    {
        // Size and scale changes both recompute the pixel size; nothing is sent before the host
        // exists.
        if (_chart is not { } host) return;
        var (w, h, sx, sy) = PanelPixelSize();
        host.EnqueueResize(w, h, sx, sy);
    }
}
