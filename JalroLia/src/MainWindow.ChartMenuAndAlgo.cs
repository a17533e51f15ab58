/*
 * Builds the right-click menus and side panels around the chart: the chart menu (pane swap,
 * timeframe, drawing deletion, drawing tools, clearing lines), the position row menu, the bots
 * dock with its per-symbol chips, credential windows shown one at a time, and the basket card
 * strip. Chart menu callbacks capture the host, symbol and pane when the menu opens, then recheck
 * them against live state on click, because a flyout can outlive a symbol switch or a pane
 * rebuild. The algo and basket set-up methods subscribe to TerminalState events. A new
 * ChartSessionGeneration closes their windows. A change in trading connection requests fresh data
 * only on a switch from disconnected to connected. The hub, basket and credential windows are each
 * held in one field that the window's Closed handler clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using JalroLia.State;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Sylerex.Desktop.V1;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;

namespace JalroLia;

public sealed partial class MainWindow : Window
{
    private async void OnChartRightTapped(
        object sender,
        RightTappedRoutedEventArgs args)
    {
        // Marking the event handled keeps the right tap from reaching outer handlers, and the
        // crosshair is hidden before any menu can appear.
        args.Handled = true;
        _crosshairOverlay?.Hide();
        var point = args.GetPosition(ChartPanel);
        // An overlay that takes the right click itself (returns true) stops the chart menu. A
        // missing overlay gives null, which is not true, so the menu still opens.
        if (_drawingOverlay?.RightClick(point, ChartPanel) == true) return;
        // Passing _chart as host with no pane makes every callback of the menu treat it as the
        // primary chart; _chart must be set by the time a right tap arrives.
        await ShowChartMenuAsync(
            ChartPanel,
            point,
            _chart!,
            State.SelectedSymbolId,
            pane: null);
    }

    /// <summary>
    /// Opens the primary chart's menu at a given point as a right tap would, but skips hiding the
    /// crosshair and the drawing overlay's own right-click check.
    /// </summary>
    internal Task ShowChartMenuForTestsAsync(Windows.Foundation.Point point)
        => ShowChartMenuAsync(
            ChartPanel,
            point,
            _chart!,
            State.SelectedSymbolId,
            pane: null);

    /// <summary>
    /// Builds and shows one menu for the chart under host, with the point relative to anchor and
    /// symbol captured at open time. pane is null for the primary chart and names the secondary
    /// pane otherwise. Items come in a fixed order: disabled symbol header, optional swap,
    /// timeframe toggles, optional drawing delete, drawing tools, then Remove Chart Lines. With no
    /// timeframes on the primary chart the method returns before showing anything.
    /// </summary>
    private async Task ShowChartMenuAsync(
        FrameworkElement anchor,
        Windows.Foundation.Point point,
        ChartHost host,
        string symbol,
        SecondaryChartPane? pane)
    {
        var flyout = new MenuFlyout();
        // Disabled item used only as a header naming the symbol the menu acts on.
        flyout.Items.Add(new MenuFlyoutItem { Text = symbol, IsEnabled = false });
        // Every chart offers the terminal's timeframe strip, by wire name.
        string[] timeframes = Timeframes.Select(frame => frame.Wire).ToArray();
        // A secondary pane is the front of its own chart.
        var isPaneFront = pane is not null;
        // The swap item appears only for a host other than the primary chart. Its label reads
        // "Make Primary Chart" whenever a pane was passed.
        if (_chart is not null && !ReferenceEquals(host, _chart))
        {
            flyout.Items.Add(ChartMenu.Action(
                isPaneFront ? "Make Primary Chart" : "Move to Pane",
                "switch",
                () => SwapPane(pane!)));
        }
        // Shared click handler for all timeframe items; the wire name travels in the item's
        // DataContext. The primary chart's guard needs host to still be _chart and the selected
        // symbol unchanged. A pane's guard needs the pane to still be the live pane for its cell,
        // with the same symbol. A click that fails either guard is ignored.
        void selectTimeframe(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
        {
            if (sender is not MenuFlyoutItem { DataContext: string chosen })
                return;
            // The menu can remain alive across a selection; never let one
            // symbol/timeframe instance mutate another pane.
            if (pane is null)
            {
                if (!ReferenceEquals(host, _chart) ||
                    State.SelectedSymbolId != symbol)
                    return;
            }
            else if (!ReferenceEquals(pane, LivePane(pane)) ||
                     pane.Cell.Symbol != symbol)
                return;
            // For a grid pane, SetChartInterval only swaps the cell record, so SyncChartControl
            // must follow to rebuild the pane on the new timeframe.
            SetChartInterval(chosen, host);
            if (pane is not null) SyncChartControl();
        }
        foreach (string timeframe in timeframes)
        {
            // The checked state compares, with ordinal case-sensitive matching, against the pane
            // cell's timeframe or, for the primary chart, the terminal's selected timeframe. A
            // wire name that differs only in case leaves every item unchecked.
            var item = new ToggleMenuFlyoutItem { Text = timeframe };
            item.DataContext = timeframe;
            item.Click += selectTimeframe;
            item.IsChecked = string.Equals(
                pane?.Cell.Timeframe ?? State.TimeframeWire,
                timeframe,
                StringComparison.Ordinal);
            flyout.Items.Add(item);
        }
        // The point is relative to the anchor, the surface that was clicked, so the drawing lookup
        // and the flyout position use it as it is, and the lookup asks that surface's overlay.
        var overlay = pane is null ? _drawingOverlay : pane.DrawingsOverlay;
        // Destroy overlapped drawings by selected handle, never by stale DOM
        // hit testing. Other overlapping drawings remain independently editable.
        if (overlay?.DrawingAt(point) is { } clicked)
        {
            // Inside this branch overlay is non-null, because DrawingAt returned a drawing; the
            // delete lambda keeps the handle found by this lookup.
            flyout.Items.Add(new MenuFlyoutSeparator());
            flyout.Items.Add(ChartMenu.Action(
                "Delete Overlapped Drawing",
                ChartMenu.Icon("x", "coral"),
                () => overlay.DeleteDrawing(clicked)));
        }
        // During primary/secondary drag-drop, keep the menu available with
        // reorder-only actions even if chart data could not query a timeframe.
        // Outside that case an unreadable set cannot be corrected, so no menu.
        if (timeframes.Length == 0 && pane is null)
            return;
        flyout.Items.Add(new MenuFlyoutSeparator());
        // Disabled header that opens the drawing tools section.
        flyout.Items.Add(new MenuFlyoutItem { Text = "Drawing tools", IsEnabled = false });
        // Each entry is (kind, icon, title). The kind names the ChartDrawingTool that
        // SetDrawingTool selects (case and dashes aside); two come from nameof.
        var tools = new[]
        {
            ("crosshair", "move", "Crosshair"),
            (nameof(ChartDrawingTool.Arrow), "minus", "Arrow"),
            ("trend-line", "trending-up", "Line"),
            ("rectangle", "square", "Rectangle"),
            (nameof(ChartDrawingTool.Table), "grid", "Table"),
        };
        // Current tool of the same overlay the menu belongs to. A null overlay gives null, so no
        // tool item is marked.
        var selected = (pane is null ? _drawingOverlay : pane.DrawingsOverlay)?.Tool;
        // Uses the same liveness guards as the timeframe handler before changing the tool. For a
        // pane it resyncs the grid afterwards.
        void selectTool(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
        {
            if (sender is not MenuFlyoutItem { DataContext: string tool })
                return;
            if (pane is null)
            {
                if (!ReferenceEquals(host, _chart) ||
                    State.SelectedSymbolId != symbol)
                    return;
            }
            else if (!ReferenceEquals(pane, LivePane(pane)) ||
                     pane.Cell.Symbol != symbol)
                return;
            SetDrawingTool(tool, host);
            if (pane is not null) SyncChartControl();
        }
        foreach (var (kind, icon, title) in tools)
        {
            // Dashes are dropped and case is ignored, so "trend-line" parses as "trendline". A
            // kind that does not parse is never marked selected.
            var isSelected = Enum.TryParse(kind.Replace("-", ""), true, out ChartDrawingTool tool) && tool == selected;
            // The title is followed by a tab and "Selected" or a single space, which lines the
            // marker up in a tab column.
            var item = new MenuFlyoutItem { Text = $"{title}\t{(isSelected ? "Selected" : " ")}" };
            item.Icon = ChartMenu.Icon(icon, "primary");
            // DataContext keeps the raw kind with its dashes; SetDrawingTool normalises it again.
            item.DataContext = kind;
            item.Click += selectTool;
            flyout.Items.Add(item);
        }
        var remove = ChartMenu.Action(
            "Remove Chart Lines", ChartMenu.Icon("slash", "coral"),
            // The flyout can remain alive across symbol switches. Clear
            // only for the exact symbol being acted on, never whichever
            // symbol a button happens to remember after that switch.
            () =>
            {
                // For the primary chart the code copies the overlay's drawings to an array and
                // deletes each one by id, so removal does not run over the live Drawings sequence
                // being enumerated.
                if (pane is not null && ReferenceEquals(pane, LivePane(pane)) && pane.Cell.Symbol == symbol)
                    pane.ClearDrawings();
                else if (pane is null && State.SelectedSymbolId == symbol && _drawingOverlay is { } overlay)
                    foreach (var drawing in overlay.Drawings.ToArray()) overlay.DeleteDrawing(drawing.Id);
            });
        // DataContext is null for the primary chart and holds the pane's drawing key (its cell id
        // as a string) for a secondary pane.
        remove.DataContext = pane is null
            ? null
            : DrawingPaneKey(pane);
        flyout.Items.Add(remove);
        // Position is the point relative to anchor, so the flyout opens where the surface was
        // clicked.
        flyout.ShowAt(
            anchor,
            new FlyoutShowOptions { Position = point });
    }

    /// <summary>
    /// The pane installed for the cell now, in the grid or a chart window. A menu opened on a pane
    /// that has since been rebuilt or removed no longer matches it.
    /// </summary>
    private SecondaryChartPane? LivePane(SecondaryChartPane pane) =>
        _gridPanes.GetValueOrDefault(pane.Cell.Id) ?? _chartWindows.GetValueOrDefault(pane.Cell.Id)?.Pane;

    /// <summary>The chart menu's swap: a grid pane becomes the primary chart, a chart window docks back into the grid.</summary>
    private void SwapPane(SecondaryChartPane pane)
    {
        // A cell in the grid becomes the active chart; a cell in a chart window docks back. A cell
        // found in neither does nothing.
        if (_gridPanes.ContainsKey(pane.Cell.Id)) ActivateChartCell(pane.Cell);
        else if (_chartWindows.GetValueOrDefault(pane.Cell.Id) is { } window) DockChartWindow(window);
    }

    /// <summary>
    /// The chart menu's timeframe: the primary chart switches the selected timeframe, a grid pane's
    /// cell takes the new scope (SyncChartControl then rebuilds its pane), a chart window reopens.
    /// </summary>
    private void SetChartInterval(string timeframe, ChartHost host)
    {
        // The primary chart changes timeframe through the same path as the terminal's timeframe
        // buttons.
        if (ReferenceEquals(host, _chart))
        {
            OnTimeframeButton(timeframe);
            return;
        }
        // Finds the grid cell whose installed pane renders this host. The result is -1 when the
        // host belongs to no grid pane.
        var index = _chartCells.FindIndex(cell => ReferenceEquals(_gridPanes.GetValueOrDefault(cell.Id)?.Host, host));
        if (index >= 0)
        {
            // The cell record is replaced with the same symbol and the new timeframe. The pane
            // itself is rebuilt later, by SyncChartControl.
            _chartCells[index] = _chartCells[index].WithScope(_chartCells[index].Symbol, timeframe);
            return;
        }
        // A chart window closes without docking and opens again on the new timeframe, keeping its
        // viewport, docking, full screen and its place as the detached lone chart.
        if (_chartWindows.Values.FirstOrDefault(window => ReferenceEquals(window.Pane.Host, host)) is not { } floating) return;
        // Cell, dock-on-close flag and lone-detached status are read before Close. The full-screen
        // state is read on the next line.
        var (cell, dock, single) = (floating.Cell, floating.DockOnClose, ReferenceEquals(_singleDetached, floating));
        var full = floating.AppWindow.Presenter.Kind == Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen;
        // The flag is cleared before Close so closing does not take the dock-on-close path. The
        // saved value dock goes to the reopened window instead.
        floating.DockOnClose = false;
        floating.Close();
        // The viewport is read from ClosingViewport after Close, so the reopened window starts
        // where the closed one stopped.
        var reopened = OpenChartWindow(cell.WithScope(cell.Symbol, timeframe), floating.ClosingViewport, dock);
        // The new window takes over the lone-detached role only if the closed one held it.
        if (single) _singleDetached = reopened;
        if (full) reopened.SetChartFullScreen(true);
    }

    /// <summary>
    /// Rebuilds the chart grid from the current cells, which applies scope changes made by the
    /// chart menu.
    /// </summary>
    private void SyncChartControl() => UpdateChartGrid();

    /// <summary>
    /// The chart menu's drawing tool on the chart the menu belongs to. A kind that names a
    /// ChartDrawingTool (case and dashes aside, so "trend-line" is Trendline) selects that tool;
    /// any other kind returns the chart to the pointer.
    /// </summary>
    private void SetDrawingTool(string tool, ChartHost host)
    {
        // The pane lookup checks grid panes first, then chart windows, by host. This gives four
        // outcomes. A pane with a known kind sets that tool. A pane with an unknown kind goes to
        // pointer mode. Without a pane, the primary chart gets the tool or goes to pointer mode in
        // the same way. For example, "rectangle" on a grid pane's host calls that pane's
        // SetDrawingTool.
        var known = Enum.TryParse(tool.Replace("-", ""), true, out ChartDrawingTool drawing);
        var pane = _gridPanes.Values.Concat(_chartWindows.Values.Select(window => window.Pane))
            .FirstOrDefault(candidate => ReferenceEquals(candidate.Host, host));
        if (pane is not null && known) pane.SetDrawingTool(drawing);
        else if (pane is not null) pane.SetPointerMode();
        else if (known) SelectDrawingTool(drawing);
        else SetPointerMode();
    }

    /// <summary>The key a pane's drawings are kept under: its cell's id.</summary>
    private static string DrawingPaneKey(SecondaryChartPane pane) => pane.Cell.Id.ToString();

    private void OnPositionRightTapped(object sender, RightTappedRoutedEventArgs args)
    {
        // Only elements whose DataContext is a PositionRow get a menu; other senders are left
        // unhandled.
        if (sender is not FrameworkElement { DataContext: PositionRow row }) return;
        args.Handled = true;
        var flyout = new MenuFlyout();
        // One check decides whether both the modify and close items are enabled.
        var tradable = CanOpenRowDialog(row.PositionId);
        // New Order is enabled only while connected for trading with the row's symbol in the
        // quick-trade set. OpenMarketTicketForSymbol checks both again on click.
        flyout.Items.Add(ChartMenu.Action(
            "New Order…", "plus", () => OpenMarketTicketForSymbol(row.Symbol),
            State.IsConnectedForTrading &&
            State.QuickTradeSymbols.Contains(row.Symbol)));
        var modify = new MenuFlyoutItem
        {
            Text = "Modify Stop Loss / Take Profit…",
            Icon = ChartMenu.Icon("pencil"),
            DataContext = row,
            IsEnabled = tradable,
        };
        modify.Click += OnRowModifyProtection;
        flyout.Items.Add(modify);
        var close = new MenuFlyoutItem
        {
            Text = "Close Position…",
            Icon = ChartMenu.Icon("x", "coral"),
            DataContext = row,
            IsEnabled = tradable,
        };
        // A small handler object carries this window and the row, so the close click acts on the
        // row the menu was opened for.
        close.Click += new PositionRowActions { owner = this, row = row }.OnClose;
        flyout.Items.Add(close);
        // The menu opens at the tap position relative to the row element.
        flyout.ShowAt(sender as FrameworkElement, new FlyoutShowOptions
        {
            Position = args.GetPosition(sender as FrameworkElement),
        });
    }

    private void OpenMarketTicketForSymbol(string symbol)
    {
        // Connection and quick-trade membership are checked again because they can change between
        // opening the menu and clicking.
        if (!State.IsConnectedForTrading ||
            !State.QuickTradeSymbols.Contains(symbol))
            return;
        OpenChartSymbol(symbol, true);
        // If switching to the symbol did not take effect, the order popup is not shown, so it
        // cannot open on another symbol.
        if (State.SelectedSymbolId != symbol)
            return;
        ShowNewOrderPopup();
    }

    private void InitializeAlgoHub()
    {
        // Both the algo-change and symbol-change events redraw the dock, because the chips depend
        // on the selected symbol.
        State.AlgoChanged += RefreshAlgoDock;
        State.SelectedSymbolChanged += _ => RefreshAlgoDock();
        // Issued credentials are queued and shown one window at a time.
        State.AlgoCredentialIssued += credential =>
        {
            _algoCredentials.Enqueue(credential);
            ShowNextAlgoCredential();
        };
        // A new chart session closes the algo windows. A change in trading connection is deferred
        // through the dispatcher queue before the connection state is read.
        State.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(TerminalState.ChartSessionGeneration))
            {
                CloseAlgoWindows();
                return;
            }
            if (args.PropertyName != nameof(TerminalState.IsConnectedForTrading))
                return;
            DispatcherQueue.TryEnqueue(UpdateAlgoConnection);
        };
        // A 60-second timer on the UI dispatcher refreshes deployments. It fires requests only
        // while the hub is closed and either the dock is shown or some deployment is ACTIVE.
        _algoPoll = DispatcherQueue.CreateTimer();
        _algoPoll.Interval = TimeSpan.FromSeconds(60);
        _algoPoll.Tick += (_, _) =>
        {
            // With the Algo Hub closed, poll while the dock is shown or a
            // deployment is active.
            if (_algoHub is null &&
                (_showAlgoDock ||
                 State.AlgoDeployments.Any(item => item.Status == "ACTIVE")))
                State.RequestAlgoDeployments();
        };
        _algoPoll.Start();
    }

    private void UpdateAlgoConnection()
    {
        // The connection state comes from CanLoadContent, not from the property that raised the
        // change.
        var connected = State.CanLoadContent;
        // The catalogue and deployments are requested only on the switch from disconnected to
        // connected. Repeated connected notifications request nothing.
        if (connected && !_algoConnected)
        {
            State.RequestAlgoCatalog();
            State.RequestAlgoDeployments();
        }
        _algoConnected = connected;
        RefreshAlgoDock();
    }

    private void OnOpenAlgoHub(object sender, RoutedEventArgs args) => OpenAlgoHub();

    /// <summary>
    /// Keeps at most one hub window and returns it activated.
    /// </summary>
    internal AlgoHubWindow OpenAlgoHub()
    {
        if (_algoHub is null)
        {
            var hub = new AlgoHubWindow(State);
            hub.Closed += (_, _) =>
            {
                // The field is cleared only if it still refers to this hub, so a late Closed from
                // an older hub cannot drop a newer one.
                if (_algoHub == hub) _algoHub = null;
            };
            _algoHub = hub;
            ThemeManager.Apply(State.ThemeMode, hub);
        }
        _algoHub.Activate();
        return _algoHub;
    }

    private bool OpenAlgoFromChart(string id)
    {
        // Reject an id that is not in the catalogue rather than opening an
        // empty Algo Hub bot pane.
        if (!State.AlgoBots.Any(bot => bot.Id == id)) return false;
        // The bot opens in the hub scoped to the currently selected symbol.
        OpenAlgoHub().OpenBot(id, State.SelectedSymbolId);
        return true;
    }

    private void OnToggleAlgoDock(object sender, RoutedEventArgs args) =>
        SetAlgoDock(MenuAlgoDock.IsChecked);

    /// <summary>
    /// The menu check mark and the dock flag are set together. Showing the dock also requests
    /// deployments before redrawing and relaying out the panels.
    /// </summary>
    private void SetAlgoDock(bool show)
    {
        _showAlgoDock = MenuAlgoDock.IsChecked = show;
        if (_showAlgoDock) State.RequestAlgoDeployments();
        RefreshAlgoDock();
        SyncPanels();
    }

    /// <summary>
    /// Redraws the per-symbol chips, and the bots dock when it is shown. The chips are rebuilt from
    /// scratch each time.
    /// </summary>
    private void RefreshAlgoDock()
    {
        ChartAlgoChips.Children.Clear();
        if (State.SelectedSymbolId is { } selected)
        {
            var deployments = State.AlgoDeploymentsForSymbol(selected).ToArray();
            // Up to three deployments get a chip. For example, five deployments give three chips
            // plus a "+2" chip, which opens the first deployment.
            foreach (var view in deployments.Take(3))
                ChartAlgoChips.Children.Add(DeploymentButton(
                    view.Id,
                    TerminalState.DisplayAlgoDeployment(view),
                    view.Status));
            if (deployments.Length > 3)
                ChartAlgoChips.Children.Add(DeploymentButton(deployments[0].Id,
                    $"+{deployments.Length - 3}", ""));
        }
        // When the dock is hidden, only the chips are refreshed.
        if (!_showAlgoDock) return;
        var panel = new StackPanel { Background = Brush("MxPanel") };
        panel.Children.Add(ClassicUi.PaneHeader("Bots", "",
            ClassicUi.ToolButton("external-link", "", () => OpenAlgoHub(), "Open Algo Hub"),
            ClassicUi.ToolButton("x", "", () => SetAlgoDock(false), "Hide")));
        var deploymentRows = new StackPanel();
        // Deployments with status STOPPED are left out. ACTIVE shows as Running in green, PAUSED
        // as Paused in amber, and any other status shows its raw text in the loss colour.
        foreach (var view in State.AlgoDeployments.Where(bot => bot.Status != "STOPPED"))
        {
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(ClassicUi.Text(
                TerminalState.DisplayAlgoDeployment(view), 12));
            var statusPill = ClassicUi.StatusPill(
                view.Status == "ACTIVE" ? "Running" :
                    view.Status == "PAUSED" ? "Paused" : view.Status,
                view.Status == "ACTIVE" ? "MxDemoGreen" :
                    view.Status == "PAUSED" ? "MxPendingAmber" : "MxLoss");
            Grid.SetColumn(statusPill, 1);
            grid.Children.Add(statusPill);
            var row = ClassicUi.ListRow(grid,
                () => OpenAlgoHub().OpenDeployment(view.Id),
                "Open in Algo Hub");
            row.Padding = new Thickness(12, 3, 10, 3);
            deploymentRows.Children.Add(row);
        }
        // A placeholder row keeps the dock from being blank when nothing is running.
        if (deploymentRows.Children.Count == 0)
            deploymentRows.Children.Add(new Border { Padding = new Thickness(12,6,12,8), Child = ClassicUi.Caption("No bots running.") });
        // The list scrolls once its height passes 108.
        panel.Children.Add(new ScrollViewer { Content = deploymentRows, MaxHeight = 108 });
        AlgoDock.Content = panel;
    }

    /// <summary>
    /// An empty status omits the coloured dot, which is how the "+N" overflow chip is drawn. The
    /// dot's colour follows the same status mapping as the dock's pills.
    /// </summary>
    private Button DeploymentButton(string id, string name, string status)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        if (status.Length > 0)
        {
            content.Children.Add(new Ellipse
            {
                Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Center,
                Fill = Brush(status == "ACTIVE" ? "MxDemoGreen" : status == "PAUSED" ? "MxPendingAmber" : "MxLoss"),
            });
        }
        content.Children.Add(new TextBlock
        {
            Text = name, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
        });
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["MxToolButton"],
            Content = content,
            Height = 20,
            Padding = new Thickness(6, 0, 7, 0),
            Background = Brush("MxSurfaceChip"),
            CornerRadius = new CornerRadius(3),
        };
        var flat = ClassicUi.Flat(button);
        ToolTipService.SetToolTip(flat, "Open in Algo Hub");
        flat.Click += (_, _) => OpenAlgoHub().OpenDeployment(id);
        return flat;
    }

    private void ShowNextAlgoCredential()
    {
        // Returns without showing anything when a credential window is already open or the queue
        // is empty; the next one is shown when the current window closes.
        if (_credentialWindow is not null ||
            !_algoCredentials.TryDequeue(out var credential)) return;
        var window = new Window();
        var chrome = new ClassicWindowChrome(window, credential.Title, "key");
        var panel = new StackPanel
        {
            Spacing = 10,
            Padding = new Thickness(18, 16, 18, 16),
        };
        var notice = new Grid
        {
            ColumnSpacing = 10,
            Padding = new Thickness(12, 9, 12, 10),
            CornerRadius = new CornerRadius(5),
            Background = ClassicUi.Tint("MxPendingAmber", 31),
        };
        notice.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        notice.ColumnDefinitions.Add(new ColumnDefinition());
        notice.Children.Add(new Ico
        {
            Kind = "alert-triangle",
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Top,
        });
        var noticeText = new StackPanel { Spacing = 2 };
        noticeText.Children.Add(ClassicUi.Text(
            "Save these now. They are shown once.", 13, primary: true));
        noticeText.Children.Add(ClassicUi.Body(
            "Sylerex does not keep the secret. Closing this window "
                + "clears it; if it is lost, rotate or create a new key."));
        Grid.SetColumn(noticeText, 1);
        notice.Children.Add(noticeText);
        panel.Children.Add(notice);
        var fields = new List<TextBox>();
        // The three labels and the third value depend on whether the title names the webhook
        // credential. Field skips any value that is null, empty or whitespace.
        Field(credential.Title == "TradingView Webhook"
            ? "Webhook URL" : "Endpoint", credential.Endpoint);
        Field(credential.Title == "TradingView Webhook" ? "Token" : "Secret",
            credential.Secret);
        Field(credential.Title == "TradingView Webhook" ? "Alert template" : "Key ID",
            credential.Title == "TradingView Webhook"
                ? credential.Template : credential.Id);
        var done = ClassicUi.AccentButton("Done", window.Close);
        done.HorizontalAlignment = HorizontalAlignment.Right;
        panel.Children.Add(done);
        chrome.Body.Child = ClassicUi.Scroll(panel);
        chrome.SetStatus("Shown once · closing clears these fields",
            "MxPendingAmber");
        // The window is recorded before it is activated, so a credential issued meanwhile waits in
        // the queue.
        _credentialWindow = window;
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(640, 460));
        // On close, every field is blanked and made read-only, the slot is freed, and the next
        // queued credential is shown.
        window.Closed += (_, _) =>
        {
            foreach (var field in fields)
            {
                field.Text = "";
                field.IsReadOnly = true;
            }
            _credentialWindow = null;
            ShowNextAlgoCredential();
        };
        ThemeManager.Apply(State.ThemeMode, window);
        window.Activate();
        return;

        // Adds a caption and a read-only monospace box for one value. A title containing
        // "template" in any case gets multi-line input and a minimum height of 92.
        void Field(string title, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            panel.Children.Add(ClassicUi.Caption(title));
            var box = new TextBox
            {
                Text = value,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = title.Contains("template", StringComparison.OrdinalIgnoreCase),
                MinHeight = title.Contains("template", StringComparison.OrdinalIgnoreCase) ? 92 : 0,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                CornerRadius = new CornerRadius(4),
            };
            fields.Add(box);
            panel.Children.Add(box);
        }
    }

    // Windows that may show secrets do not outlive the chart session
    // that opened them.
    private void CloseAlgoWindows()
    {
        // The queue is emptied first, so the credential window's Closed handler, which calls
        // ShowNextAlgoCredential, finds nothing left to show.
        _algoCredentials.Clear();
        _credentialWindow?.Close();
        _algoHub?.Close();
    }

    private void ApplyAlgoTheme()
    {
        // Reapplies the current theme to whichever algo windows are open.
        if (_algoHub is not null) ThemeManager.Apply(State.ThemeMode, _algoHub);
        if (_credentialWindow is not null)
            ThemeManager.Apply(State.ThemeMode, _credentialWindow);
    }

    private void InitializeBaskets()
    {
        // The "All Baskets" button is added first. Cards are inserted before it later, so it stays
        // last in the row.
        var manage = AlgoHubWindow.ButtonFor("All Baskets", () => OpenBaskets(null));
        manage.VerticalAlignment = VerticalAlignment.Center;
        _basketCardRow.Children.Add(manage);
        BasketStrip.Content = new ScrollViewer
        {
            Content = _basketCardRow,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        State.BasketsChanged += RefreshBasketStrip;
        State.ChartCatalogChanged += RefreshBasketStrip;
        // A new chart session closes the basket window. A change in trading connection requests
        // baskets only on the switch from disconnected to connected, then redraws the strip.
        State.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(TerminalState.ChartSessionGeneration))
            {
                _basketWindow?.Close();
                return;
            }
            if (args.PropertyName != nameof(TerminalState.IsConnectedForTrading))
                return;
            DispatcherQueue.TryEnqueue(() =>
            {
                var connected = State.CanLoadContent;
                if (connected && !_basketConnected) State.RequestBaskets();
                _basketConnected = connected;
                RefreshBasketStrip();
            });
        };
    }

    private void OnOpenBaskets(object sender, RoutedEventArgs args) =>
        OpenBaskets(null);

    internal BasketWindow OpenBaskets(string? symbol)
    {
        // The first call creates the window scoped to symbol. Later calls refocus the open window
        // on symbol.
        if (_basketWindow is null)
        {
            var window = new BasketWindow(State, symbol);
            window.Closed += (_, _) =>
            {
                // The field is cleared only if it still refers to this window.
                if (_basketWindow == window) _basketWindow = null;
            };
            _basketWindow = window;
            ThemeManager.Apply(State.ThemeMode, window);
        }
        else _basketWindow.FocusSymbol(symbol);
        _basketWindow.Activate();
        return _basketWindow;
    }

    private void OnToggleBasketStrip(object sender, RoutedEventArgs args) =>
        RefreshBasketStrip();

    private void RefreshBasketStrip()
    {
        // For each symbol, the active basket is the highest Version among baskets that have a rule
        // and are neither CLOSED nor DELETED.
        var actives = State.Baskets
            .Where(basket => basket.Rule is not null && basket.Status is
                not "CLOSED" and not "DELETED")
            .GroupBy(basket => basket.Rule!.SymbolId)
            .ToDictionary(group => group.Key, group => group
                .MaxBy(basket => basket.Version)!, StringComparer.Ordinal);
        var exposures = State.SymbolExposures.ToDictionary(
            exposure => exposure.SymbolId, StringComparer.Ordinal);
        // Card symbols are the sorted, de-duplicated union of symbols with an active basket and
        // symbols with exposure.
        var symbols = actives.Keys.Concat(exposures.Keys).Distinct().Order()
            .ToArray();
        // The strip shows only when its menu item is checked and at least one symbol qualifies.
        BasketStrip.Visibility = MenuBasketStrip.IsChecked && symbols.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        RefreshBasketToolboxHeight();
        // Cards for symbols that no longer qualify are removed even while the strip is hidden.
        foreach (var stale in _basketCards.Keys.Except(symbols).ToArray())
        {
            _basketCardRow.Children.Remove(_basketCards[stale].Card.View);
            _basketCards.Remove(stale);
        }
        // A hidden strip skips creating and updating cards.
        if (BasketStrip.Visibility != Visibility.Visible) return;
        for (var index = 0; index < symbols.Length; ++index)
        {
            var symbol = symbols[index];
            var basket = actives.GetValueOrDefault(symbol);
            // Cards are kept per symbol across refreshes, and a new card is inserted at its sorted
            // index. For example, a row holding only the manage button, with symbols A and B,
            // becomes A, B, then the button.
            if (!_basketCards.TryGetValue(symbol, out var entry))
            {
                entry = CreateBasketCard(symbol);
                _basketCards.Add(symbol, entry);
                _basketCardRow.Children.Insert(index, entry.Card.View);
            }
            entry.Card.Update(basket,
                exposures.GetValueOrDefault(symbol),
                State.BasketPricePrecision(symbol),
                State.AccountCurrency);
            // The button text switches between creating and managing, depending on whether the
            // symbol has an active basket.
            entry.Manage.Content = basket is null ? "Create…" : "Manage…";
            // Close is enabled only when there is at least one position to close for the symbol.
            entry.Close.IsEnabled = State.PositionsToClose(
                PositionCloseFilter.All, symbol).Any();
        }
    }
}
