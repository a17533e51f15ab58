/*
 * Handles clicks on position and pending-order rows, the one-touch trading switch, the chart
 * right-click menu and the chart-objects dialog for the main window. When one-touch trading is on,
 * a row click closes a position or cancels an order through State at once. When it is off, the
 * click opens a dialog from TradeDialogs. The chart menu records the chart session and view
 * generations before it awaits a price-level read. It is dropped if either generation changed or
 * the pane's cell no longer shows the symbol. Its actions run through a ChartContextMenu that
 * holds those recorded values, and the one-touch handler uses two flags to ignore change events it
 * raises itself.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using JalroLia.State;

namespace JalroLia;

public sealed partial class MainWindow
{
    async void OnRowClicked(object sender, RoutedEventArgs e)
    {
        // Returns silently when the clicked element is not bound to a PositionRow or
        // CanOpenRowDialog rejects its position id, so no dialog opens.
        if ((sender as FrameworkElement)?.DataContext is not PositionRow row || !CanOpenRowDialog(row.PositionId)) return;
        await TradeDialogs.BuildModify(this, row, null, null, TradeDialAction.Modify).ShowAsync();
    }

    async void OnPendingClicked(PendingRow row)
    {
        // The Contains check ignores a click on a row that is no longer in State.Pending.
        if (!State.Pending.Contains(row) || !CanOpenRowDialog(row.PendingOrderId)) return;
        // With one-touch trading on, the cancel goes straight to State and no dialog is shown.
        if (State.OneTouchTradingEnabled)
        {
            State.CancelPendingOrder(row.PendingOrderId);
            return;
        }
        await TradeDialogs.BuildCancel(this, row).ShowAsync();
    }

    async void OnPositionClicked(PositionRow row)
    {
        if (!State.Positions.Contains(row) || !CanOpenRowDialog(row.PositionId)) return;
        if (State.OneTouchTradingEnabled)
        {
            // Uses ActionOrderId when it is non-empty and falls back to the position id; an empty
            // ActionOrderId with PositionId "123" sends "123" as both ids.
            string orderId = row.ActionOrderId.Length > 0 ? row.ActionOrderId : row.PositionId;
            State.ClosePosition(row.PositionId, orderId, "");
            return;
        }
        await TradeDialogs.BuildClose(this, row).ShowAsync();
    }

    async void OnOneTouchChanged(object sender, RoutedEventArgs e)
    {
        // The two flags and the equality check make change events raised during a switch resync,
        // or while the confirmation is open, do nothing, so the dialog cannot open twice.
        if (State is null || _syncingOneTouch || _confirmingOneTouch ||
            sender is not ToggleSwitch toggle || toggle.IsOn == State.OneTouchTradingEnabled) return;
        // Turning one-touch trading off needs no confirmation.
        if (!toggle.IsOn)
        {
            State.SetOneTouchTrading(false);
            return;
        }

        // Syncs the switches with State, which is still off here, before asking the user.
        SyncOneTouchSwitches();
        _confirmingOneTouch = true;
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = DialogTheme,
            Title = "Enable One-Touch Trading?",
            Content = new TextBlock
            {
                Text = "Close will send a full position close. Cancel will cancel a pending order. Both actions go straight to the broker and apply to every account on this PC.",
                TextWrapping = TextWrapping.Wrap
            },
            PrimaryButtonText = "Enable One-Touch",
            CloseButtonText = "Keep Confirmations",
            DefaultButton = ContentDialogButton.Close
        };
        // Only the primary button enables it; the finally clears the flag and resyncs even if the
        // dialog throws, so the switches match whatever State now holds.
        try { if (await dialog.ShowAsync() == ContentDialogResult.Primary) State.SetOneTouchTrading(true); }
        finally
        {
            _confirmingOneTouch = false;
            SyncOneTouchSwitches();
        }
    }

    async Task OnSecondaryContextRequested(SecondaryChartPane pane, FrameworkElement anchor,
        string? symbol, Point point, ChartHost host)
    {
        // Capture lifecycle and selected symbol before yielding.
        ulong session = State.ChartSessionGeneration, view = _chartViewGeneration;
        var cell = pane?.Cell;
        // Falls back to 5 decimal places when there is no symbol or no quote for it.
        int digits = symbol is null ? 5 : State.ChartQuote(symbol)?.PricePrecision ?? 5;
        // A level is read only when trading is connected, a symbol is present and the click lies
        // left of the price axis; otherwise level stays null and no pending-order items appear.
        string? level = State.IsConnectedForTrading && symbol is not null &&
                        point.X < anchor.ActualWidth - ChartCrosshairOverlay.PriceAxisWidth
            ? await ReadChartLevelAsync(host, point.Y, (float)anchor.ActualHeight, digits)
            : null;
        // The menu's actions run through ChartContextMenu, which checks again on each click that
        // the menu is still current and activates its symbol first.
        var menu = new ChartContextMenu
        {
            owner = this, pane = pane, manager = pane?.Indicators ?? _indicators, anchor = anchor,
            session = session, cell = cell, view = view, symbol = symbol, level = level, target = level,
        };
        // Checked after the await: if the session or view changed, the menu is no longer current,
        // or the pane's cell now shows another symbol, no menu is shown.
        if (State.ChartSessionGeneration != session || _chartViewGeneration != view ||
            !menu.IsCurrent() || symbol is null || cell is null || cell.Symbol != symbol) return;
        var flyout = new MenuFlyout();
        // Trading actions are enabled only while connected and only for symbols in
        // QuickTradeSymbols.
        bool canTrade = State.IsConnectedForTrading && symbol is not null &&
                        State.QuickTradeSymbols.Contains(symbol);
        var tradingMenu = ChartMenu.Group("Trading", "trending-up");
        var quote = symbol is null ? null : State.ChartQuote(symbol);
        if (canTrade && level is not null)
        {
            // Pending orders at the clicked level are offered only when both bid and ask compare
            // above zero as decimal strings.
            if (quote is not null && DecimalStringOrder.Compare(quote.Bid, "0") is > 0 &&
                DecimalStringOrder.Compare(quote.Ask, "0") is > 0)
            {
                // Each option becomes an item that opens a pending-order draft; the label fills
                // both of the first two tuple slots and the id is not passed on.
                MenuFlyoutItem PendingAction((string id, string label, string icon) option) =>
                    ChartMenu.Action(option.label, option.icon,
                        new PendingDraftMenuEntry { menu = menu, action = (option.label, option.label, option.icon) }.ShowDraft, true);

                var options = ChartPendingOrderPlacement.Options(level, quote.Bid, quote.Ask)

                    .Select(type =>
                    {
                        // Any type name other than the first three maps to sell-stop.
                        string id = type switch
                        {
                            "Buy Limit" => "buy-limit",
                            "Buy Stop" => "buy-stop",
                            "Sell Limit" => "sell-limit",
                            _ => "sell-stop",
                        };
                        string icon = id.StartsWith("buy-", StringComparison.Ordinal)
                            ? "trending-up" : "trending-down";
                        // The label is rebuilt from the id, so "Buy Limit" maps to buy-limit and
                        // back to "Buy Limit", while an unrecognised name becomes "Sell Stop".
                        string label = id.StartsWith("buy-", StringComparison.Ordinal) ? "Buy " : "Sell ";
                        label += id.EndsWith("-limit", StringComparison.Ordinal) ? "Limit" : "Stop";
                        return (id, label, icon);
                    }).ToArray();
                var first = options.FirstOrDefault();
                // A default tuple has a null id, so this holds only when Options returned at least
                // one type; that first option is also placed at the top level of the flyout.
                if (first.id is not null)
                {
                    flyout.Items.Add(PendingAction(first));
                    foreach (var item in options)
                        tradingMenu.Items.Add(PendingAction(item));
                    tradingMenu.Items.Add(new MenuFlyoutSeparator());
                }
            }
        }
        var newOrderItem = ChartMenu.Action("New Order…", "plus", () =>
        {
            menu.OpenMarketOrder();
        }, canTrade);
        // Only shows F9 beside the item; no keyboard accelerator is registered here.
        newOrderItem.KeyboardAcceleratorTextOverride = "F9";
        tradingMenu.Items.Add(newOrderItem);
        tradingMenu.Items.Add(ChartMenu.Action("Pending Order…", "clock", () =>
            menu.OpenPendingOrder(),
            canTrade));
        tradingMenu.Items.Add(new MenuFlyoutSeparator());
        tradingMenu.Items.Add(ChartMenu.Action(State.ShowsQuickTrade ? "Hide Quick Trade Cards" : "Show Quick Trade Cards",
            "eye", () => menu.ToggleQuickTrade(), enabled: true));
        tradingMenu.Items.Add(ChartMenu.Action("Add Quick Trade Card…", "square-plus",
            () => menu.AddQuickTrade(), enabled: symbol is not null));
        flyout.Items.Add(tradingMenu);
        flyout.Items.Add(new MenuFlyoutSeparator());

        flyout.Items.Add(ChartMenu.Action("Pointer / Pan", "pointer", () => menu.SetPointerMode(), true));
        flyout.Items.Add(ChartMenu.Action("Crosshair", ChartMenu.DrawingIcon(ChartDrawingTool.Crosshair),
            () => menu.SelectTool(ChartDrawingTool.Crosshair), true));
        var drawing = ChartMenu.Group("Drawing Tools", "line");
        ChartDrawingMenus.Populate(drawing.Items, menu.SelectTool);
        flyout.Items.Add(drawing);

        var indicatorManager = pane?.Indicators ?? _indicators;
        if (indicatorManager is not null)
        {
            // A single script gets a top-level "Remove name" item; two or more are grouped under a
            // "Remove script" submenu showing bare names.
            var scripts = indicatorManager.Applied.Where(item => item.Type == "script").ToArray();
            var scriptMenu = scripts.Length > 1 ? ChartMenu.Group("Remove script", "trash") : null;
            foreach (var scriptInstance in scripts)
            {
                string scriptName = indicatorManager.Label(scriptInstance);
                var remove = ChartMenu.Action(scriptMenu is null ? $"Remove {scriptName}" : scriptName,
                    "trash", new IndicatorMenuEntry { instance = scriptInstance, menu = menu }.RemoveIndicator, enabled: true);
                if (scriptMenu is null) flyout.Items.Add(remove);
                else scriptMenu.Items.Add(remove);
            }
            if (scriptMenu is not null) flyout.Items.Add(scriptMenu);
        }
        var chartTypes = ChartMenu.Group("Chart Type", "chart-candle");
        for (int i = 0; i < ChartTypePicker.Items.Count; i++)
        {
            // Copies the loop index so each entry keeps its own chart type index.
            int type = i;
            if (ChartTypePicker.Items[type] is ComboBoxItem { Content: string text })
            {
                // Icons are chosen by the item's position in ChartTypePicker, not by its text.
                string icon = i switch
                {
                    0 or 3 or 4 => "chart-candle",
                    1 => "chart-bar",
                    5 or 6 => "chart-area-line",
                    _ => "chart-line",
                };
                chartTypes.Items.Add(ChartMenu.Action(text, icon, new ChartTypeMenuEntry { type = type, menu = menu }.SelectChartType, enabled: true));
            }
        }
        flyout.Items.Add(chartTypes);
        flyout.Items.Add(ChartMenu.Action("Indicators", "math-function",
            () => menu.OpenIndicators(), symbol is not null));
        flyout.Items.Add(ChartMenu.Action("Chart templates…", "template",
            () => menu.OpenTemplates(), symbol is not null));
        flyout.Items.Add(new MenuFlyoutSeparator());
        flyout.Items.Add(ChartMenu.Action(State.ChartShowsGrid ? "Hide Grid" : "Show Grid",
            "grid-4x4", () => menu.ToggleGrid(), enabled: true));
        flyout.Items.Add(ChartMenu.Action(State.ChartShowsVolume ? "Hide Volume" : "Show Volume",
            ChartMenu.VolumeIcon(), () => menu.ToggleVolume(), enabled: true));
        // Opens the flyout at the clicked point relative to the anchor.
        flyout.ShowAt(anchor, new FlyoutShowOptions { Position = point });
    }

    async Task ShowChartObjectManager()
    {
        // Without a drawing overlay there is nothing to list, so no dialog opens.
        var overlay = _drawingOverlay;
        if (overlay is null) return;
        var list = new ListView { MinHeight = 70, MaxHeight = 320 };
        var empty = new TextBlock { Text = "No drawings for this symbol." };
        var content = new StackPanel();
        content.Children.Add(list);
        content.Children.Add(empty);
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = DialogTheme,
            Title = $"Chart Objects · {State.SelectedSymbolLabel}",
            PrimaryButtonText = "Delete Selected",
            CloseButtonText = "Done",
            IsPrimaryButtonEnabled = false,
            Content = content
        };
        // The list helper labels each drawing with its tool and first anchor price, and deletes the
        // selected one while keeping the dialog open.
        var drawings = new DrawingListDialog
        {
            list = list, overlay = overlay, empty = empty, dialog = dialog,
            precision = State.ChartQuote(State.SelectedSymbolId ?? "")?.PricePrecision ?? 5,
        };
        // Fills the list before the dialog shows; the Delete button starts disabled until the
        // selection handler changes it.
        drawings.Refresh();
        list.SelectionChanged += drawings.OnSelectionChanged;
        dialog.PrimaryButtonClick += drawings.OnDelete;
        await dialog.ShowAsync();
    }
}
