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
        if ((sender as FrameworkElement)?.DataContext is not PositionRow row || !CanOpenRowDialog(row.PositionId)) return;
        await TradeDialogs.BuildModify(this, row, null, null, TradeDialAction.Modify).ShowAsync();
    }

    async void OnPendingClicked(PendingRow row)
    {
        // Clicks on rows no longer in the live list are ignored.
        if (!State.Pending.Contains(row) || !CanOpenRowDialog(row.PendingOrderId)) return;
        // With one-touch on, the cancel is sent immediately with no dialog.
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
            // Uses the action order id when present, otherwise the position id.
            string orderId = row.ActionOrderId.Length > 0 ? row.ActionOrderId : row.PositionId;
            State.ClosePosition(row.PositionId, orderId, "");
            return;
        }
        await TradeDialogs.BuildClose(this, row).ShowAsync();
    }

    async void OnOneTouchChanged(object sender, RoutedEventArgs e)
    {
        if (State is null || _syncingOneTouch || _confirmingOneTouch ||
            sender is not ToggleSwitch toggle || toggle.IsOn == State.OneTouchTradingEnabled) return;
        if (!toggle.IsOn)
        {
            State.SetOneTouchTrading(false);
            return;
        }

        // Disabling applies at once, but enabling needs confirmation. While the dialog is open the
        // switches are resynced to the state, which is still off.
        SyncOneTouchSwitches();
        // This blocks reentry from toggle events raised while the dialog is open.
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
        try { if (await dialog.ShowAsync() == ContentDialogResult.Primary) State.SetOneTouchTrading(true); }
        finally
        {
            // This runs even if the dialog throws, so the flag never sticks and the switches show
            // the final state.
            _confirmingOneTouch = false;
            SyncOneTouchSwitches();
        }
    }

    async Task OnSecondaryContextRequested(SecondaryChartPane pane, FrameworkElement anchor,
        string? symbol, Point point, ChartHost host)
    {
        // Capture lifecycle and selected symbol before yielding.
        int session = State.ChartSessionGeneration, view = _chartViewGeneration;
        var cell = pane?.Cell;
        // Falls back to 5 digits when there is no symbol or no quote.
        int digits = symbol is null ? 5 : State.ChartQuote(symbol)?.PricePrecision ?? 5;
        // A price level is read only when trading is connected and the click is left of the
        // rightmost 64 pixels of the anchor. Otherwise the level stays null and the quick pending
        // actions are skipped.
        string? level = State.IsConnectedForTrading && symbol is not null &&
                        point.X < anchor.ActualWidth - 64
            ? await ReadChartLevelAsync(host, point.Y, (float)anchor.ActualHeight, digits)
            : null;
        // The await above can outlast a session change, a view rebuild or a symbol switch on this
        // cell. Any mismatch against the captured generations drops the menu so no order targets a
        // stale symbol or price.
        if (State.ChartSessionGeneration != session || _chartViewGeneration != view ||
            pane.Session != session || pane.ViewGeneration != view ||
            pane.CurrentCellGeneration != cell?.SymbolChangeGeneration ||
            symbol is null || pane.CurrentCellGeneration is null ||
            cell is not { IsInstalled: true } || cell.SymbolText != symbol) return;
        var flyout = new MenuFlyout();
        // Trading needs a connection and a symbol in the quick-trade set.
        bool canTrade = State.IsConnectedForTrading && symbol is not null &&
                        State.QuickTradeSymbols.Contains(symbol);
        var tradingMenu = ChartMenu.Group("Trading", "trending-up");
        var quote = symbol is null ? null : State.ChartQuote(symbol);
        if (canTrade && level is not null)
        {
            string target = level;
            // Pending types are offered only when both bid and ask are strictly positive. The
            // comparison is done on decimal strings.
            if (quote is not null && DecimalStringOrder.Compare(quote.Bid, "0") is > 0 &&
                DecimalStringOrder.Compare(quote.Ask, "0") is > 0)
            {
                MenuFlyoutItem PendingAction((string id, string label, string icon) option) =>
                    ChartMenu.Action(option.label, option.icon, () =>
                    {
                        if (ChartPendingOrderPlacement.TryCreateDraft(symbol!, target, option.id,
                                quote.Bid, quote.Ask, digits, out var draft))
                            State.TryBeginChartPendingOrder(symbol!, draft);
                    }, true);

                var options = ChartPendingOrderPlacement.Options(target, quote.Bid, quote.Ask)
                    .Select(type =>
                    {
                        // Any type other than the three listed maps to sell-stop.
                        string id = type switch
                        {
                            "PendingBuyLimit" => "buy-limit",
                            "PendingBuyStop" => "buy-stop",
                            "PendingSellLimit" => "sell-limit",
                            _ => "sell-stop",
                        };
                        string icon = id.StartsWith("buy-", StringComparison.Ordinal)
                            ? "trending-up" : "trending-down";
                        // The label is built from the id, so "buy-stop" becomes "Buy Stop" with
                        // the trending-up icon.
                        string label = id.StartsWith("buy-", StringComparison.Ordinal) ? "Buy " : "Sell ";
                        label += id.EndsWith("-limit", StringComparison.Ordinal) ? "Limit" : "Stop";
                        return (id, label, icon);
                    }).ToArray();
                var first = options.FirstOrDefault();
                // An empty options array yields a default tuple whose id is null. The first option
                // is also added at the top level as a shortcut.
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
            _ = ShowChartEntrySelectorAsync(pane, anchor, level, point);
        }, canTrade);
        newOrderItem.KeyboardAcceleratorTextOverride = "F9";
        tradingMenu.Items.Add(newOrderItem);
        tradingMenu.Items.Add(ChartMenu.Action("Pending Order…", "clock", () =>
            _ = ShowChartEntrySelectorAsync(pane, anchor, level, point, preferredAction: "pending"),
            canTrade));
        tradingMenu.Items.Add(new MenuFlyoutSeparator());
        tradingMenu.Items.Add(ChartMenu.Action(State.ShowsQuickTrade ? "Hide Quick Trade Cards" : "Show Quick Trade Cards",
            "eye", () => State.ToggleQuickTradeVisibility(), commandEnabled: true));
        tradingMenu.Items.Add(ChartMenu.Action("Add Quick Trade Card…", "square-plus",
            () => ShowQuickTradeCardSelector(symbol), commandEnabled: symbol is not null));
        flyout.Items.Add(tradingMenu);
        flyout.Items.Add(new MenuFlyoutSeparator());

        flyout.Items.Add(ChartMenu.Action("Pointer / Pan", "pointer", () => pane.ActivateDrawingTool(ChartDrawingTool.Crosshair), true));
        flyout.Items.Add(ChartMenu.Action("Crosshair", ChartMenu.DrawingIcon(ChartDrawingTool.Crosshair),
            () => pane.ActivateDrawingTool(ChartDrawingTool.Crosshair), true));
        var drawing = ChartMenu.Group("Drawing Tools", "line");
        ChartDrawingMenus.Populate(drawing.Items, tool => pane.ActivateDrawingTool(tool));
        flyout.Items.Add(drawing);

        // Indicators from the pane take precedence over the window-level manager.
        var indicatorManager = pane?.Indicators ?? _indicators;
        if (indicatorManager is not null)
        {
            var scripts = indicatorManager.Applied.Where(item => item.Type == "script").ToArray();
            // A single script gets a top-level "Remove …" item. Two or more are grouped in a
            // submenu.
            var scriptMenu = scripts.Length > 1 ? ChartMenu.Group("Remove script", "trash") : null;
            foreach (var scriptInstance in scripts)
            {
                string scriptName = indicatorManager.Label(scriptInstance);
                var remove = ChartMenu.Action(scriptMenu is null ? $"Remove {scriptName}" : scriptName,
                    "trash", () => indicatorManager.Remove(scriptInstance.Id), commandEnabled: true);
                if (scriptMenu is null) flyout.Items.Add(remove);
                else scriptMenu.Items.Add(remove);
            }
            if (scriptMenu is not null) flyout.Items.Add(scriptMenu);
        }
        var chartTypes = ChartMenu.Group("Chart Type", "chart-candle");
        for (int i = 0; i < ChartTypePicker.Items.Count; i++)
        {
            // Copying the index gives each closure its own value instead of the shared loop
            // variable.
            int type = i;
            // Items without string content are skipped, but the icon still follows the item's
            // index.
            if (ChartTypePicker.Items[type] is ComboBoxItem { Content: string text })
            {
                string icon = i switch
                {
                    0 or 3 or 4 => "chart-candle",
                    1 => "chart-bar",
                    5 or 6 => "chart-area-line",
                    _ => "chart-line",
                };
                chartTypes.Items.Add(ChartMenu.Action(text, icon, () => SetChartType(type), commandEnabled: true));
            }
        }
        flyout.Items.Add(chartTypes);
        flyout.Items.Add(ChartMenu.Action("Indicators", "math-function",
            () => pane.ShowIndicatorSelector(), symbol is not null));
        flyout.Items.Add(ChartMenu.Action("Chart templates…", "template",
            () => pane.ShowTemplateSelector(), symbol is not null));
        flyout.Items.Add(new MenuFlyoutSeparator());
        flyout.Items.Add(ChartMenu.Action(State.ChartShowsGrid ? "Hide Grid" : "Show Grid",
            "grid-4x4", () => State.ToggleChartGrid(), commandEnabled: true));
        flyout.Items.Add(ChartMenu.Action(State.ChartShowsVolume ? "Hide Volume" : "Show Volume",
            ChartMenu.VolumeIcon(), () => State.ToggleChartVolume(), commandEnabled: true));
        flyout.ShowAt(anchor, new FlyoutShowOptions { Position = point });
    }

    async Task ShowChartObjectManager()
    {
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
        void Refresh(int? selectIndex = null)
        {
            var objects = overlay.Objects;
            list.ItemsSource = objects.Select(o => new { o.Index, Title = o.ToString() }).ToArray();
            empty.Visibility = objects.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            dialog.PrimaryButtonText = objects.Length > 1 ? "Delete Selected" : "Delete";
            // After every rebuild the delete button stays disabled until a row is selected again.
            dialog.IsPrimaryButtonEnabled = false;
            if (selectIndex is { } index && index >= 0 && index < list.Items.Count)
                list.SelectedIndex = index;
        }
        Refresh();
        list.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = list.SelectedIndex >= 0;
        dialog.PrimaryButtonClick += (sender, args) =>
        {
            if (list.SelectedItem is null) { args.Cancel = true; return; }
            // The list items are anonymous objects, so the overlay index is read back by
            // reflection.
            var item = list.SelectedItem.GetType().GetProperty("Index")?.GetValue(list.SelectedItem);
            if (item is not int index) { args.Cancel = true; return; }
            int before = overlay.Objects.Length;
            ConfirmDeleteDrawings(() =>
            {
                overlay.RemoveObject(index);
                // This keeps a selection near the deleted row. With 3 objects, deleting index 2
                // leaves 2 and selects min(2, 1) = 1. An emptied list gives -1, which Refresh
                // ignores.
                Refresh(Math.Min(index, overlay.Objects.Length - 1));
            });
            // If the drawing count is unchanged right after the call, closing is cancelled so the
            // dialog stays open. This covers a declined confirmation and a deletion that has not
            // yet run.
            if (overlay.Objects.Length == before) args.Cancel = true;
        };
        await dialog.ShowAsync();
    }
}
