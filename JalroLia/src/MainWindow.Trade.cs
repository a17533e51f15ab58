/*
 * Drives the chart's pointer gestures (pan, price-scale drag, drawing, crosshair, wheel zoom and
 * double-tap-to-order), the bottom tab panes, the trade ticket's enablement and mode layout,
 * One-Touch switch syncing, order submission, row actions and the View-menu panel layout. A chart
 * gesture is owned from press to release or capture loss by the pointer id in
 * _chartGesturePointer. While it is owned, _priceScaleDrag or _dragging decides what each move
 * does. Engine work is handed to _chart.Enqueue rather than called directly, so reading a price
 * back needs a TaskCompletionSource and a timeout. After panning or zooming,
 * RequestPrimaryBackfill is called, and after pans and zooms the trade overlay is refreshed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using JalroLia.State;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;

namespace JalroLia;

public sealed partial class MainWindow
{
    /// <summary>
    /// Each move goes to exactly one action: a price-scale drag takes it, otherwise with no pan in
    /// progress only the crosshair moves, otherwise the DIP delta is scaled to panel pixels and
    /// panned. For example, moving 10 DIPs with scaleX 1.5 pans by dx = 15.
    /// </summary>
    private void OnChartPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // While a gesture is owned, moves from any other pointer are ignored, so a second touch
        // cannot disturb it; with no owner, every pointer passes.
        if (_chart is null || (_chartGesturePointer is { } owner && owner != e.Pointer.PointerId)) return;
        var point = e.GetCurrentPoint(ChartPanel).Position;
        // The cursor is not re-tracked while the price scale is being dragged.
        if (_priceScaleDrag is null) ChartCursor.Track(ChartPanel, ChartPanel.ActualWidth, point.X);
        _drawingOverlay?.Move(point);
        // The return keeps a scale drag from also panning the chart.
        if (_priceScaleDrag is { } scaleDrag) { scaleDrag.Move(point.Y); _tradeOverlay?.Refresh(); return; }
        if (!_dragging) { MoveChartCrosshair(point); return; }
        var (_, _, scaleX, scaleY) = PanelPixelSize();
        var dx = (float)((point.X - _lastDrag.X) * scaleX);
        var dy = (float)((point.Y - _lastDrag.Y) * scaleY);
        // Storing the point makes each pan an increment since the last move, not a total since the
        // press.
        _lastDrag = point;
        _chart.Enqueue(engine => ChartEngineInterop.mfx_engine_pan(engine, dx, dy));
        _tradeOverlay?.Refresh();
    }

    private void OnChartPointerExited(object sender, PointerRoutedEventArgs e)
    {
        _crosshairOverlay?.Hide();
        _drawingOverlay?.Leave();
    }

    private void OnTradeOverlayPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // An overlay element that already handled the move hides the crosshair instead of moving
        // it.
        if (e.Handled) { _crosshairOverlay?.Hide(); return; }
        MoveChartCrosshair(e.GetCurrentPoint(ChartPanel).Position);
    }

    private void MoveChartCrosshair(Point point)
    {
        if (_crosshairOverlay is null) return;
        // Drawing is true only when neither crosshair mode is on and a drawing tool other than
        // Crosshair is selected; in that case the crosshair is still shown.
        var drawing = !_showChartCrosshair && !_linkedCrosshairs && _drawingOverlay is { Tool: not ChartDrawingTool.Crosshair };
        _crosshairOverlay.Move(point, _showChartCrosshair || _linkedCrosshairs || drawing);
    }

    private async void OnChartDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        var point = e.GetPosition(ChartPanel);
        // A double-tap on the price axis resets automatic price scaling and never opens an order.
        if (ChartPriceScaleDrag.IsOnAxis(ChartPanel.ActualWidth, point.X))
        {
            _chart?.Enqueue(ChartEngineInterop.mfx_engine_reset_auto_price);
            e.Handled = true;
            return;
        }
        // A visible chart crosshair or a tap on a drawing suppresses the order, as does a
        // disconnected session or no symbol.
        if (_showChartCrosshair || _drawingOverlay?.UsesPoint(point) == true) return;
        if (!State.IsConnectedForTrading || State.SelectedSymbolId is null) return;
        // The view generation is captured before the await; if the view changed or the session
        // dropped meanwhile, the level belongs to a stale view and is discarded.
        var generation = _chartViewGeneration;
        var level = await ChartLevelAtAsync(point.Y);
        if (_chartViewGeneration != generation || !State.IsConnectedForTrading) return;
        // The first option that ChartPendingOrderPlacement offers for the level against the ticket
        // bid and ask becomes the draft type; with no level or no option the plain New Order popup
        // opens instead.
        var type = level is null ? null : ChartPendingOrderPlacement.Options(level, State.TicketBid, State.TicketAsk).FirstOrDefault();
        if (type is not null) ShowChartPendingDraft(type, level);
        else ShowNewOrderPopup();
    }

    /// <summary>
    /// Without a quote the price is formatted with 5 decimals.
    /// </summary>
    private Task<string?> ChartLevelAtAsync(double y) => ReadChartLevelAsync(
        _chart, y, (float)ChartPanel.ActualHeight,
        State.ChartQuote(State.SelectedSymbolId ?? "")?.PricePrecision ?? 5);

    private static async Task<string?> ReadChartLevelAsync(
            ChartHost? chart, double y, float height, int precision)
    {
        // Taps outside the panel height, or a panel with no height, give null without touching the
        // engine.
        if (chart is null || height <= 0 || y < 0 || y >= height) return null;
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // engine callback that sets the result.
        var projected = new TaskCompletionSource<double>(TaskCreationOptions.RunContinuationsAsynchronously);
        chart.Enqueue(engine =>
        {
            var min = ChartEngineInterop.mfx_engine_price_min(engine);
            var lowY = ChartEngineInterop.mfx_engine_price_to_y_h(engine, min, height);
            // Screen y grows downward, so y at or above the lowest price's y maps to a price; a
            // tap below it yields NaN.
            var price = y <= lowY ? ChartEngineInterop.mfx_engine_y_to_price_h(engine, (float)y, height) : double.NaN;
            projected.TrySetResult(price);
        });
        try
        {
            // If the engine does not answer within 450 ms, WaitAsync throws TimeoutException and
            // the level is null.
            var raw = await projected.Task.WaitAsync(TimeSpan.FromMilliseconds(450));
            // NaN, infinite, zero and negative prices all become null; others are formatted with
            // the symbol's precision.
            return double.IsFinite(raw) && raw > 0 ? ChartSeriesMapping.FormatPrice(raw, precision) : null;
        }
        catch (TimeoutException) { return null; }
    }

    private void ShowChartPendingDraft(string type, string level) =>
        ShowNewOrderPopup(false, type, level);

    internal ContentDialog? OpenNewOrderDialogForTests => _newOrderDialog;

    /// <summary>
    /// The New Order dialog (TradeDialogs.BuildNewOrder); a request while one is in flight is
    /// dropped.
    /// </summary>
    internal void ShowNewOrderPopup(bool pending = false, string? pendingType = null,
        string? triggerLevel = null) =>
        ShowNewOrderDialog(pending, pendingType, triggerLevel);

    private void OnChartPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        _tradeOverlay?.DismissTradeDial();
        var point = e.GetCurrentPoint(ChartPanel);
        // A middle-button press switches to the Crosshair tool and shows the crosshair without
        // capturing the pointer or starting a gesture.
        if (point.Properties.PointerUpdateKind == Microsoft.UI.Input.PointerUpdateKind.MiddleButtonPressed)
        {
            SelectDrawingTool(ChartDrawingTool.Crosshair);
            _crosshairOverlay?.Move(
                point.Position, _showChartCrosshair || _linkedCrosshairs);
            e.Handled = true;
            return;
        }
        // A left press claims the gesture only when no other pointer owns one and capture
        // succeeds; otherwise the event is left unhandled.
        if (_chart is null || _chartGesturePointer is not null
            || !point.Properties.IsLeftButtonPressed
            || !ChartPanel.CapturePointer(e.Pointer)) return;
        _chartGesturePointer = e.Pointer.PointerId;
        e.Handled = true;
        // The press picks one mode: a price-scale drag on the axis, a drawing the overlay accepts,
        // or a pan.
        if (ChartPriceScaleDrag.IsOnAxis(ChartPanel.ActualWidth, point.Position.X))
        {
            _crosshairOverlay?.Suspend(point.Position);
            _priceScaleDrag = new ChartPriceScaleDrag(_chart, point.Position.Y, ChartPanel.ActualHeight);
            return;
        }
        if (_drawingOverlay?.Begin(point.Position) == true) return;
        _crosshairOverlay?.Suspend(point.Position);
        _dragging = true;
        _lastDrag = point.Position;
    }

    private void OnChartPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // Releases from pointers that do not own the gesture are ignored.
        if (_chartGesturePointer != e.Pointer.PointerId) return;
        var point = e.GetCurrentPoint(ChartPanel);
        // A release can arrive while the left button is still down; the
        // gesture ends only when it is up.
        if (point.Properties.IsLeftButtonPressed) return;
        _chartGesturePointer = null;
        var releasePoint = point.Position;
        if (_drawingOverlay?.End(releasePoint) == true) e.Handled = true;
        // The release position is applied to the scale drag once more before it is dropped, so the
        // final scale matches where the pointer stopped.
        _priceScaleDrag?.Move(releasePoint.Y);
        // Only pans and scale drags suspend the crosshair at the release point; drawings do not.
        if (_dragging || _priceScaleDrag is not null)
            _crosshairOverlay?.Suspend(releasePoint);
        _dragging = false;
        _priceScaleDrag = null;
        ChartPanel.ReleasePointerCapture(e.Pointer);
        // Backfill is requested after every owned gesture ends, drawings included.
        RequestPrimaryBackfill();
    }

    internal void PanChartFromTradeLine(double dx)
    {
        // The trader moves the chart exactly as a horizontal chart
        // gesture; levels remain unchanged.
        var pixels = (float)dx * ChartScaleX;
        _chart?.Enqueue(engine => ChartEngineInterop.mfx_engine_pan(engine, pixels, 0));
        _tradeOverlay?.Refresh();
    }

    internal void FinishChartPan() => RequestPrimaryBackfill();

    /// <summary>
    /// Losing capture clears the same gesture state as a release, but cancels a drawing instead of
    /// ending it and requests no backfill.
    /// </summary>
    private void OnChartPointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        if (_chartGesturePointer != e.Pointer.PointerId) return;
        _chartGesturePointer = null;
        _dragging = false;
        _priceScaleDrag = null;
        _drawingOverlay?.CancelPointer();
        _crosshairOverlay?.Suspend(e.GetCurrentPoint(ChartPanel).Position);
    }

    private void OnChartPointerWheel(object sender, PointerRoutedEventArgs e)
    {
        // When TryWheelZoom reports no zoom, neither backfill nor overlay refresh happens.
        if (!ChartCrosshairOverlay.TryWheelZoom(
            ChartPanel, _chart, e, _crosshairOverlay)) return;
        RequestPrimaryBackfill();
        _tradeOverlay?.Refresh();
    }

    // ── Bottom tab bar / panes ─────────────────────────────────

    private void OnBottomTabChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        // Returns while AccountPane or State is still null, so selection changes then touch no
        // pane.
        if (AccountPane is null || State is null) return;
        // With no selected item the Trade tab is used.
        SelectBottomTab(sender.SelectedItem?.Text ?? "Trade");
    }

    public void SelectBottomTab(string tab)
    {
        // Positions and Pending Orders share the Trade pane; an unknown name collapses every pane
        // and leaves no tab selected.
        if (tab is "Positions" or "Pending Orders") tab = "Trade";
        PositionsPane.Visibility = tab == "Trade" ? Visibility.Visible : Visibility.Collapsed;
        HistoryPane.Visibility = tab == "History" ? Visibility.Visible : Visibility.Collapsed;
        AccountPane.Visibility = tab == "Account" ? Visibility.Visible : Visibility.Collapsed;
        NewsPane.Visibility = tab == "News" ? Visibility.Visible : Visibility.Collapsed;
        CalendarPane.Visibility = tab == "Calendar" ? Visibility.Visible : Visibility.Collapsed;
        RefreshBasketToolboxHeight();
        foreach (var item in BottomTabs.Items)
            item.IsSelected = item.Text == tab;
        // History is reloaded on each selection of its tab, while the statement and content tabs
        // go through their Ensure methods.
        if (tab == "History") State.LoadHistory();
        if (tab == "Account") EnsureStatementLoaded();
        EnsureContentTabLoaded(tab);
    }

    private void OnHistoryLoadMore(object sender, RoutedEventArgs e) => State.LoadMoreHistory();

    // ── Trade ticket ────────────────────────────────────────────

    private void ClearTicketPrices()
    {
        // After clearing, the pending tab asks the draft helper for a fresh Modify prefill, so the
        // trigger is refilled rather than left empty.
        TicketTrigger.Text = "";
        TicketStopLoss.Text = "";
        TicketTakeProfit.Text = "";
        _pendingTicketDrafts?.Reset();
        if (TicketMode.SelectedItem == PendingOrderTab)
            _pendingTicketDrafts?.Request(TradeDialAction.Modify);
    }

    /// <summary>
    /// Buttons need a connected session, a symbol, no submission block and a volume; Buy and Sell
    /// also need prices that do not block market orders, and Place Pending also needs a trigger.
    /// For example, connected with volume 0.1 but no live prices leaves Place Pending usable and
    /// disables Buy and Sell.
    /// </summary>
    private void RefreshTicketActions()
    {
        var symbolId = State.SelectedSymbolId;
        var hint = State.CatalogLotHint(symbolId);
        TicketLotHint.Text = hint;
        TicketLotHint.Visibility = hint.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        var ready = State.IsConnectedForTrading && symbolId is not null;
        var volumeReady = ready && !State.TicketSubmissionBlocked &&
            !string.IsNullOrWhiteSpace(TicketVolume.Text);
        var marketReady = symbolId is not null && !State.MarketSubmissionBlockedByPrice(symbolId);
        SellButton.IsEnabled = BuyButton.IsEnabled = volumeReady && marketReady;
        PlacePendingButton.IsEnabled = volumeReady && !string.IsNullOrWhiteSpace(TicketTrigger.Text);

        var marketBlocked = TicketMode.SelectedItem == MarketOrderTab && !marketReady;
        // The gate note never shows on the One-Touch tab; otherwise it shows when trading is not
        // ready, or when the market tab is blocked by price.
        TicketGateNote.Visibility = TicketMode.SelectedItem != OneTouchTab &&
            (!ready || marketBlocked) ? Visibility.Visible : Visibility.Collapsed;
        // The text picks the first cause in order: no session, no symbol, then waiting for prices.
        TicketGateNote.Text = !State.IsConnectedForTrading
            ? "Trading is disabled until the session is connected." : symbolId is null
            ? "Select a symbol to trade." : "Waiting for live prices.";
    }

    private void OnTicketInputChanged(object sender, TextChangedEventArgs e)
    {
        if (State is null) return;
        RefreshTicketActions();
    }

    private void OnTicketModeChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs e)
    {
        if (State is null) return;
        // OneTouch is a force-open panel, not a pending type: selecting it
        // swaps the whole lower ticket surface to arming controls.
        var pending = sender.SelectedItem == PendingOrderTab;
        var oneTouch = sender.SelectedItem == OneTouchTab;
        var detailVis = pending ? Visibility.Visible : Visibility.Collapsed;
        TicketFields.Visibility = TicketActions.Visibility = TicketOutcomeText.Visibility =
            oneTouch ? Visibility.Collapsed : Visibility.Visible;
        OneTouchPanel.Visibility = oneTouch ? Visibility.Visible : Visibility.Collapsed;
        TicketPendingType.Visibility = detailVis;
        TicketTrigger.Visibility = detailVis;
        SellButton.Visibility = pending ? Visibility.Collapsed : Visibility.Visible;
        BuyButton.Visibility = pending ? Visibility.Collapsed : Visibility.Visible;
        // The spread text belongs to the market buttons, so it hides with them and with the
        // One-Touch panel.
        TicketSpreadText.Visibility = pending || oneTouch ? Visibility.Collapsed : Visibility.Visible;
        PlacePendingButton.Visibility = pending ? Visibility.Visible : Visibility.Collapsed;
        // Switching between pending/market clears trigger prefill so a stale
        // pending price does not silently turn into a market-style price.
        if (pending) _pendingTicketDrafts?.Request(TradeDialAction.Modify);
        else _pendingTicketDrafts?.Refresh(reset: true);
        RefreshTicketActions();
    }

    private void SyncOneTouchSwitches()
    {
        // The flag stops OnOneTouchChanged from treating these programmatic IsOn changes as user
        // requests.
        _syncingOneTouch = true;
        // The chained assignment sets both the toolbar and the ticket switch to the same State
        // value.
        ToolbarOneTouchSwitch.IsOn = TicketOneTouchSwitch.IsOn = State.OneTouchTradingEnabled;
        _syncingOneTouch = false;
    }

    // Central switch wiring for OneTouch, without the confirmation OnOneTouchChanged asks for.
    private void OnToggleOneTouch(object sender, RoutedEventArgs e)
    {
        if (_syncingOneTouch) return;
        // The requested value comes from the sender; a sender that is not an on ToggleSwitch
        // requests off.
        State.SetOneTouchTrading(sender is ToggleSwitch { IsOn: true });

        // Both switches are put back to the state's current value.
        SyncOneTouchSwitches();
    }

    private void OnBuy(object sender, RoutedEventArgs e) => SubmitMarket("BUY");
    private void OnSell(object sender, RoutedEventArgs e) => SubmitMarket("SELL");

    private void SubmitMarket(string side) =>
        State.PlaceMarketOrder(side, TicketVolume.Text, TicketStopLoss.Text, TicketTakeProfit.Text);

    private void OnPlacePending(object sender, RoutedEventArgs e)
    {
        var display = (TicketPendingType.SelectedItem as ComboBoxItem)?.Content as string ?? "";
        // With no selected type, or a display name Wire does not map, nothing is placed.
        if (PendingTicketTypes.Wire(display) is not { } wire) return;
        State.PlacePendingOrder(wire.Item1, wire.Item2, TicketVolume.Text, TicketTrigger.Text, TicketStopLoss.Text, TicketTakeProfit.Text);
    }

    private void OnRowClosePosition(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is PositionRow row) ShowCloseDialogForRow(row);
    }

    private void OnRowModifyProtection(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not PositionRow row) return;
        // The dialog starts from the row's own levels; its suggestions come from
        // SuggestedProtection.
        _ = DispatcherQueue.TryEnqueue(delegate
        {
            // The row is checked again on the dispatcher: still present, and no action in flight
            // or reconciling.
            if (!State.Positions.Contains(row)
                || !CanOpenRowDialog(row.PositionId)) return;
            // Null drafts make the dialog start from the row's levels, and BreakevenTrailing is
            // the initial action.
            ShowModifyDialogWithDraft(row, null, null, TradeDialAction.BreakevenTrailing);
        });
    }

    private void OnRowCancelPending(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: PendingRow row }) ShowCancelPendingForRow(row);
    }

    /// <summary>The cancel dialog (TradeDialogs.BuildCancel), or with One-Touch on the cancel itself.</summary>
    internal void ShowCancelPendingForRow(PendingRow row) => OnPendingClicked(row);

    /// <summary>
    /// A row dialog may open only while connected and while the row has no action in flight and is
    /// not reconciling.
    /// </summary>
    private bool CanOpenRowDialog(string rowId)
    {
        if (!State.IsConnectedForTrading) return false;
        if (State.RowActionInFlight(rowId) || State.RowIsReconciling(rowId)) return false;
        return true;
    }

    /// <summary>The close dialog (TradeDialogs.BuildClose), or with One-Touch the full close itself.</summary>
    internal void ShowCloseDialogForRow(PositionRow row) => OnPositionClicked(row);

    /// <summary>The modify dialog (TradeDialogs.BuildModify), with the given drafts and action.</summary>
    internal void ShowModifyDialogWithDraft(PositionRow row, string? draftStop, string? draftTake,
        TradeDialAction action = TradeDialAction.Modify) =>
        ShowModifyPositionDialog(row, draftStop, draftTake, action);

    // ── Menus ──────────────────────────────────────────────────

    private void OnMenuTogglePanel(object sender, RoutedEventArgs e)
    {
        var tag = (sender as FrameworkElement)?.Tag as string ?? "";
        // Tags not listed here are ignored.
        switch (tag)
        {
            case "watchlist":
                State.ShowsWatchlistPanel = MenuViewWatchlist.IsChecked;
                break;
            case "watchlist-close":
                State.ShowsWatchlistPanel = false;
                break;
            case "assistant":
                State.ShowsAssistantPanel = MenuViewAssistant.IsChecked;
                break;
            case "assistant-toggle":
                // An indeterminate toggle counts as off.
                State.ShowsAssistantPanel = ToolboxAssistantToggle.IsChecked ?? false;
                break;
            case "navigator":
                // The navigator flag is held by the window rather than State, so SyncPanels is
                // called here; the other cases only set State properties.
                _showNavigator = MenuViewNavigator.IsChecked;
                SyncPanels();
                break;
            case "trade":
                State.ShowsTradePanel = MenuViewTrade.IsChecked;
                break;
            case "toolbox":
                State.ShowsToolboxPanel = MenuViewToolbox.IsChecked;
                break;
            case "toolbox-close":
                State.ShowsToolboxPanel = false;
                break;
            case "toolbar":
                State.ShowsTopToolbar = MenuViewToolbar.IsChecked;
                break;
        }
    }

    private void OnTradeToggle(object sender, RoutedEventArgs e)
    {
        // The toggle is set back to the panel's State value, so clicking it opens the New Order
        // popup without changing the panel.
        TradeToggle.IsChecked = State.ShowsTradePanel;
        ShowNewOrderPopup();
    }

    /// <summary>
    /// Panel visibility is derived from State and window flags; the indicator library takes over
    /// the left column, hiding the watchlist, navigator, algo and script docks. Column widths are
    /// reset to defaults only when collapsed to zero, so a user-resized width survives. For
    /// example, showing the assistant at width 0 gives 320 with a 260 minimum, but a 400-wide
    /// column stays 400.
    /// </summary>
    private void SyncPanels()
    {
        Visibility Vis(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;

        var showWatchlist = State.ShowsWatchlistPanel && !_showIndicatorLibrary;
        var showNavigator = _showNavigator && !_showIndicatorLibrary;
        var showAssistant = State.ShowsAssistantPanel;
        var showAlgoDock = _showAlgoDock && !_showIndicatorLibrary;
        var showScriptDock = _showScriptDock && !_showIndicatorLibrary;
        var showLeft = showWatchlist || showNavigator || _showIndicatorLibrary
            || showAlgoDock || showScriptDock;
        WatchlistPanel.Visibility = Vis(showWatchlist);
        NavigatorPanel.Visibility = Vis(showNavigator);
        AssistantPanel.Visibility = Vis(showAssistant);
        AssistantDock.Visibility = Vis(showAssistant);
        AssistantSplitter.Visibility = Vis(showAssistant);
        if (showAssistant)
        {
            if (AssistantColumnDef.Width.Value == 0)
            {
                AssistantColumnDef.MinWidth = 260;
                AssistantColumnDef.Width = new GridLength(320);
            }
        }
        else
        {
            AssistantColumnDef.MinWidth = 0;
            AssistantColumnDef.Width = new GridLength(0);
        }
        IndicatorLibraryPanel.Visibility = Vis(_showIndicatorLibrary);
        AlgoDock.Visibility = Vis(showAlgoDock);
        ScriptDock.Visibility = Vis(showScriptDock);
        LeftColumn.Visibility = Vis(showLeft);
        LeftSplitter.Visibility = Vis(showLeft);
        if (showLeft)
        {
            if (LeftColumnDef.Width.Value == 0)
            {
                LeftColumnDef.MinWidth = 220;
                LeftColumnDef.Width = new GridLength(286);
            }
        }
        else
        {
            LeftColumnDef.MinWidth = 0;
            LeftColumnDef.Width = new GridLength(0);
        }
        // The watchlist row keeps a 3* height when the library shows; with the navigator's 2* row
        // the left column splits 3:2.
        WatchlistRow.Height = showWatchlist || _showIndicatorLibrary
            ? new GridLength(3, GridUnitType.Star) : new GridLength(0);
        NavigatorRow.MinHeight = showNavigator ? 120 : 0;
        NavigatorRow.Height = showNavigator
            ? new GridLength(2, GridUnitType.Star) : new GridLength(0);
        LeftInnerSplitter.Visibility = Vis(showWatchlist && showNavigator);

        TradePanel.Visibility = Vis(State.ShowsTradePanel);
        TradeSplitter.Visibility = Vis(State.ShowsTradePanel);
        if (State.ShowsTradePanel)
        {
            // A hidden trade column is Auto rather than 0, so both cases count as collapsed when
            // showing it again.
            if (TradeCol.Width.IsAuto || TradeCol.Width.Value == 0)
            {
                TradeCol.MinWidth = 240;
                TradeCol.Width = new GridLength(304);
            }
        }
        else
        {
            TradeCol.MinWidth = 0;
            TradeCol.Width = GridLength.Auto;
        }

        ToolboxPanel.Visibility = Vis(State.ShowsToolboxPanel);
        ToolboxSplitter.Visibility = Vis(State.ShowsToolboxPanel);
        if (State.ShowsToolboxPanel)
        {
            if (ToolboxRow.Height.Value == 0)
                ToolboxRow.Height = new GridLength(235);
            RefreshBasketToolboxHeight();
        }
        else
        {
            ToolboxRow.MinHeight = 0;
            ToolboxRow.Height = new GridLength(0);
        }

        TopToolbarPanel.Visibility = Vis(State.ShowsTopToolbar);
        WorkspaceToolbar.Visibility = TopToolbarPanel.Visibility;

        // Menu checkmarks and toggles are written back from the same values, so every entry point
        // shows the current layout.
        MenuViewWatchlist.IsChecked = State.ShowsWatchlistPanel;
        MenuViewNavigator.IsChecked = _showNavigator;
        MenuViewAssistant.IsChecked = State.ShowsAssistantPanel;
        ToolboxAssistantToggle.IsChecked = State.ShowsAssistantPanel;
        MenuViewTrade.IsChecked = State.ShowsTradePanel;
        MenuViewToolbox.IsChecked = State.ShowsToolboxPanel;
        MenuViewToolbar.IsChecked = State.ShowsTopToolbar;
        TradeToggle.IsChecked = State.ShowsTradePanel;
    }

    private void OnMenuSignIn(object sender, RoutedEventArgs e) => State.PresentSignInByUserRequest();

    private void OnToggleQuickTrade(object sender, RoutedEventArgs e) =>
        State.SetQuickTradeVisible(MenuViewQuickTrade.IsChecked);

    private void OnAddQuickTrade(object sender, RoutedEventArgs e) => PromptAddQuickTradeCardAsync();
}
