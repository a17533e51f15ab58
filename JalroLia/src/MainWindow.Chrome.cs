/*
 * Keeps the main window's surrounding chrome in step with the shared State object: the chart grid
 * snapshot, the navigator pane, the account chip and account line, symbol search, the Market Watch
 * context menu, drawing-tool highlights, trade-row column widths and the close-by and bulk-close
 * dialogs. Most methods read State and rebuild or restyle controls, while State events push
 * changes back in through handlers subscribed here. Alerts from any source pass through one FIFO
 * queue, and ActiveAlert ensures only one dialog plays at a time. Trade rows are tracked by weak
 * reference so their column widths can follow the header. The bulk-close dialog subscribes to
 * State only while it is open.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Google.Protobuf;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Windows.Foundation;
using Microsoft.Windows.Storage.Pickers;
using Sylerex.Desktop.V1;
using JalroLia.State;
using WinRT.Interop;

namespace JalroLia;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the grid from a saved snapshot. Cells survive only if their symbol is in the
    /// quick-trade list and their timeframe is known. Duplicates are then dropped, first by Id and
    /// then by symbol/timeframe pair, and the result is cut to the layout's capacity. For example,
    /// a layout holding four cells keeps the first four valid, distinct cells in snapshot order.
    /// </summary>
    private void RestoreChartGrid(ChartGridSnapshot snapshot)
    {
        // Built once, so each cell's symbol check is a set lookup.
        var allowed = State.QuickTradeSymbols.ToHashSet();
        _gridLayout = snapshot.Layout;
        // The field and the menu checkbox get the same value before UpdateCrosshairMode reads
        // them.
        _linkedCrosshairs = MenuLinkCrosshair.IsChecked = snapshot.LinkedCrosshairs;
        UpdateCrosshairMode();
        // Both collections are emptied before refilling, so nothing from the previous grid is
        // carried over.
        _gridViewports.Clear();
        _chartCells.Clear();
        // A null Cells list counts as empty. DistinctBy keeps the first occurrence, so an earlier
        // cell wins over a later duplicate.
        _chartCells.AddRange((snapshot.Cells ?? [])
            .Where(cell => allowed.Contains(cell.Symbol) && Timeframes.Any(frame => frame.Wire == cell.Timeframe))
            .DistinctBy(cell => cell.Id)
            .DistinctBy(cell => (cell.Symbol, cell.Timeframe))
            .Take(ChartGridLayouts.Capacity(_gridLayout)));
        // If the saved active id was filtered out, the first surviving cell becomes active
        // instead.
        var active = _chartCells.FirstOrDefault(cell => cell.Id == snapshot.ActiveCell) ?? _chartCells.FirstOrDefault();
        // The active id is reset first, so when no cell survives it stays Guid.Empty.
        _activeChartCell = Guid.Empty;
        // With no cells there is nothing to activate, so the active cell state and grid are synced
        // directly.
        if (active != null) ActivateChartCell(active);
        else { SyncActiveChartCell(); UpdateChartGrid(); }
    }

    /// <summary>
    /// Writes to a temp file and then moves it over the target, so a failed write leaves the
    /// previous chart-grid.json untouched. Only I/O and access errors are caught and logged; any
    /// other exception propagates.
    /// </summary>
    private void SaveChartGrid()
    {
        string path = System.IO.Path.Combine(_stateDir, "chart-grid.json");
        try
        {
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(CaptureChartGrid()));
            // The overwrite flag lets the move replace the existing file.
            File.Move(path + ".tmp", path, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            RunLog.Line("chart grid save: " + error.Message);
        }
    }

    /// <summary>
    /// Returns an array copy, so tests cannot change the pane dictionary.
    /// </summary>
    internal IReadOnlyList<SecondaryChartPane> SecondaryChartsForTests => _gridPanes.Values.ToArray();

    /// <summary>
    /// Hands the navigator pane its callbacks, one for each action it can trigger, and subscribes
    /// the chrome to State's algo, basket, trade and notice events.
    /// </summary>
    private void InitializeClassicChrome()
    {
        NavigatorPanel.Attach(State, new NavigatorPane.Actions(
            () => SetIndicatorLibrary(true),
            () => OpenAlgoHub(),
            () => OpenMScript(),
            key => _ = AttachNavigatorScriptAsync(key, null),
            DropNavigatorScript,
            () => OpenBaskets(null),
            () => OnChartTemplates(this, new RoutedEventArgs()),
            () => OnWorkspaceProfiles(this, new RoutedEventArgs()),
            OnNavigatorAddAccount,
            () =>
            {
                // The navigator's close action clears its visibility flag and lets SyncPanels
                // re-lay out the panels.
                _showNavigator = false;
                SyncPanels();
            }));
        // The pane's own signature check skips a rebuild when accounts, deployments and baskets are
        // unchanged, so it is refreshed on every change that may touch them.
        State.AlgoChanged += () => NavigatorPanel.Refresh();
        State.BasketsChanged += () => NavigatorPanel.Refresh();
        // Trade announcements and State notices both end up in the shared alert queue through
        // ShowAlert.
        State.TradeAnnounced += OnTradeAnnounced;
        State.NoticeRaised += message => ShowAlert("JalroLia", message, InfoBarSeverity.Warning);
    }

    /// <summary>
    /// In preview mode, adding an account only explains that sample accounts are shown. Otherwise
    /// it starts the sign-in flow.
    /// </summary>
    private void OnNavigatorAddAccount()
    {
        if (State.IsPreview)
        {
            ShowAlert(
                "Accounts",
                "Preview shows sample accounts. Start the terminal without --preview to sign in.");
            return;
        }
        State.PresentSignInByUserRequest();
    }

    internal NavigatorPane NavigatorForTests => NavigatorPanel;

    // Alert dialogs borrow the main HWND; only one can be on screen at a time.
    internal TerminalAlert? ActiveAlert { get; private set; }

    /// <summary>
    /// Ambiguous takes precedence over Accepted. An ambiguous result shows as a warning even if it
    /// was also accepted, an accepted one as success, and anything else as an error.
    /// </summary>
    internal void OnTradeAnnounced(TradeAnnouncement result) =>
        ShowAlert(
            result.Title,
            result.Body,
            result.Ambiguous
                ? InfoBarSeverity.Warning
                : result.Accepted
                    ? InfoBarSeverity.Success
                    : InfoBarSeverity.Error);

    // A message box shown from inside MouseDown's mouse-capture zone deadlocks the UI
    // thread. TerminalAlert runs it on a fresh thread owned by the main window; alerts
    // raised while one is open queue FIFO and play in order once it closes.
    private async void ShowAlert(
        string title,
        string message,
        InfoBarSeverity severity = InfoBarSeverity.Informational
    )
    {
        if (_closingWindow)
            // Window.Closed drained the queue; don't start new dialogs mid-close.
            return;
        // The alert is queued first, so one raised while another is showing still plays later.
        _alerts.Enqueue(new TerminalAlert(title, message, severity));
        // Only the caller that finds no active alert runs the loop below. Every other caller just
        // leaves its alert in the queue.
        if (ActiveAlert != null)
            return;
        // The loop drains the queue one alert at a time and stops early if the window starts
        // closing.
        while (!_closingWindow && _alerts.TryDequeue(out var alert))
        {
            ActiveAlert = alert;
            var owner = GetActiveWindow(); // a dialog this app already owns keeps it centered
            // With no active window handle, the alert is owned by this window's own HWND.
            if (owner == IntPtr.Zero)
                owner = WindowNative.GetWindowHandle(this);
            try
            {
                // Show runs on a pool thread and is awaited, so the next queued alert starts only
                // after this one returns.
                await Task.Run(() => alert.Show(owner));
            }
            finally
            {
                // Cleared in finally, so a failed Show cannot leave ActiveAlert set and block
                // every later ShowAlert call.
                ActiveAlert = null;
            }
        }
    }

    /// <summary>
    /// The queue is emptied before the open alert is dismissed, so the ShowAlert loop finds nothing
    /// left when that alert's await returns.
    /// </summary>
    private void ClearAlerts()
    {
        _alerts.Clear();
        ActiveAlert?.Dismiss();
    }

    /// <summary>
    /// Rebuilds the account chip only when account number, broker name, demo flag or session status
    /// change. It compares a joined key string against the cached _accountChipKey. The navigator
    /// refresh at the end runs on every call.
    /// </summary>
    private void RefreshAccountChrome()
    {
        var account = State.DisplayAccountNumber;
        // The current account may be missing from the remembered list. Then IsDemo is null, which
        // shows as an empty segment in the key and no Demo badge.
        var current = State.RememberedAccounts.FirstOrDefault(State.IsCurrentAccount);
        var key = $"{account}|{State.DisplayBrokerName}|{current?.IsDemo}|{State.SessionStatus}";
        if (key != _accountChipKey)
        {
            _accountChipKey = key;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            // With no account number the chip shows only the word "Accounts", and the status bar
            // text is emptied below.
            if (account == null)
                row.Children.Add(new TextBlock { Text = "Accounts", FontSize = 12 });
            else
            {
                // The status dot is green only while the session is Connected and neutral in every
                // other state.
                row.Children.Add(
                    new Ellipse
                    {
                        Width = 6,
                        Height = 6,
                        VerticalAlignment = VerticalAlignment.Center,
                        Fill =
                            State.SessionStatus == SessionStatusChanged.Types.Status.Connected
                                ? Brush("MxDemoGreen")
                                : Brush("MxTertiaryText"),
                    }
                );
                row.Children.Add(
                    new TextBlock
                    {
                        Text = account,
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold,
                    }
                );
                row.Children.Add(
                    new TextBlock
                    {
                        Text = State.DisplayBrokerName,
                        FontSize = 12,
                        Foreground = Brush("MxSecondaryText"),
                    }
                );
                // Demo/live is the one fact that must never be mistaken.
                if (current?.IsDemo == true)
                    row.Children.Add(
                        new Border
                        {
                            Padding = new Thickness(5, 0, 5, 1),
                            CornerRadius = new CornerRadius(3),
                            VerticalAlignment = VerticalAlignment.Center,
                            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(36, 232, 163, 61)),
                            Child = new TextBlock
                            {
                                Text = "Demo",
                                FontSize = 11,
                                FontWeight = FontWeights.SemiBold,
                                Foreground = Brush("MxPendingAmber"),
                            },
                        }
                    );
            }
            // The whole row is replaced as the chip's content rather than patched in place.
            AccountChip.Content = row;
            StatusAccountText.Text =
                account == null ? "" : $"{State.DisplayBrokerName} · {account}";
        }
        // Runs even when the key matched, with force false so the pane's own signature check
        // decides whether to rebuild.
        NavigatorPanel.Refresh(force: false);
    }

    /// <summary>
    /// Fills the account line from State.Metrics with two-decimal money text and sets the close-all
    /// button's enabled state.
    /// </summary>
    private void UpdateAccountLine()
    {
        // The account line is not accounting — these are presentation values.
        var metrics = State.Metrics;
        // TrimEnd drops the trailing space when AccountCurrency is empty.
        AccountLineBalance.Text = (MoneyDisplay.DisplayMoney2(metrics.Balance) + " " + State.AccountCurrency).TrimEnd();

        AccountLineEquity.Text = MoneyDisplay.DisplayMoney2(metrics.Equity);
        AccountLineMargin.Text = MoneyDisplay.DisplayMoney2(metrics.MarginUsed);
        AccountLineFreeMargin.Text = MoneyDisplay.DisplayMoney2(metrics.FreeMargin);
        AccountLineLevel.Text = metrics.MarginLevel;
        // Floating P&L text exists only while positions are open. An empty string also hides the
        // P&L group below.
        string floating = State.Positions.Count > 0 ? MoneyDisplay.DisplayMoney2(metrics.UnrealizedPnl) : "";
        AccountLineFloating.Text = floating;
        AccountLinePnl.Visibility = floating.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The colour comes from the formatted text. A leading '-' means loss. Text that is
        // non-empty, not an em dash and not made up only of '+', '.' and '0' means profit. So
        // "-3.20" is a loss, "12.50" a profit, and "+0.00" stays neutral.
        AccountLineFloating.Foreground = floating.StartsWith('-')
            ? Brush("MxLoss")
            : floating.Length != 0 && floating != "—" && !floating.All(c => c is '+' or '.' or '0')
                ? Brush("MxProfit")
                : Brush("MxTertiaryText");
        // Closing positions needs both a trading connection and at least one open position.
        ClosePositionsButton.IsEnabled =
            State.IsConnectedForTrading && State.Positions.Count > 0;
    }

    // Find-symbol accelerator (Ctrl+K): open the symbol search flyout from the keyboard.
    private void OnFocusGlobalSearch(
        Microsoft.UI.Xaml.Input.KeyboardAccelerator sender,
        Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args
    )
    {
        // Pop-out MDI has no top title bar (picker and customize icon both
        // hide); Ctrl+K falls back to the window menu button so the
        // accelerator still works there.
        SymbolSearchFlyout.ShowAt(State.ShowsTopToolbar ? SymbolPicker : TerminalMenus);
        // Marked handled so the key chord goes no further once the flyout is shown.
        args.Handled = true;
    }

    // Opening the flyout focuses its host; hand focus to the search box so typing filters it.
    private void OnSymbolSearchOpened(object sender, object args)
    {
        // Keyboard focus state makes the box behave as if tabbed into.
        GlobalSearch.Focus(FocusState.Keyboard);
    }

    // Every cataloged symbol worth searching: the live catalog, plus watch rows the desktop
    // cannot currently subscribe (unknown id/digits), querying by name in any case.
    private IEnumerable<(string SymbolId, string DisplayName)> SearchableSymbols() =>
        State
            .WatchRows.Select(row => (row.SymbolId, row.DisplayName))
            .Concat(
                State.AvailableWatchlistSymbols.Select(symbol =>
                    (symbol.SymbolId, symbol.DisplayName))
            )
            .DistinctBy(symbol => symbol.SymbolId);

    private void OnGlobalSearchTextChanged(
        AutoSuggestBox sender,
        AutoSuggestBoxTextChangedEventArgs args
    )
    {
        // Only typing refreshes suggestions. Programmatic changes, such as clearing Text after a
        // submit, leave ItemsSource alone.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
            return;
        string query = sender.Text.Trim();
        // Matches on id or display name without regard to case. Ids starting with the query rank
        // first, and ties sort by id, up to ten results. For the query "ab", an id "ABC" ranks
        // above "XABD". A suggestion includes the name only when it is non-empty and differs from
        // the id.
        sender.ItemsSource =
            query.Length == 0
                ? null
                : SearchableSymbols()
                    .Where(symbol =>
                        symbol.SymbolId.Contains(query, StringComparison.OrdinalIgnoreCase)
                        || symbol.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(symbol =>
                        symbol.SymbolId.StartsWith(query, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(symbol => symbol.SymbolId)
                    .Take(10)
                    .Select(symbol => symbol.DisplayName.Length > 0 && symbol.DisplayName != symbol.SymbolId
                        ? $"{symbol.SymbolId}  ·  {symbol.DisplayName}"
                        : symbol.SymbolId)
                    .ToList();
    }

    private void OnGlobalSearchSubmitted(
        AutoSuggestBox sender,
        AutoSuggestBoxQuerySubmittedEventArgs args
    )
    {
        // Choices may be "SYMBOL · description"; the id is everything before the separator.
        string query = (args.ChosenSuggestion as string ?? args.QueryText).Trim();
        // The separator is exactly two spaces, a dot and two spaces, so plain typed text has no
        // separator and is kept whole. "ABC  ·  Alpha" yields "ABC".
        string id = query.Split("  ·  ", StringSplitOptions.None)[0].Trim();
        // The lookup ignores case but returns the catalog's own spelling, so typing "abc" opens
        // "ABC".
        string? match = SearchableSymbols()
            .Select(symbol => symbol.SymbolId)
            .FirstOrDefault(s => s.Equals(id, StringComparison.OrdinalIgnoreCase));
        // Unknown symbols do nothing rather than opening a chart nobody can quote.
        if (match == null)
            return;
        // A symbol not yet in Market Watch is added first. If the add is refused, the flyout stays
        // open with the typed text and no chart opens.
        if (State.WatchRows.All(row => row.SymbolId != match) && !State.AddWatchlistSymbol(match))
        {
            ShowAlert(
                "Market Watch",
                $"Market Watch is full ({WatchlistSelectionPolicy.MaximumCount}). Remove a symbol to add {match}."
            );
            return;
        }
        // Search state is cleared and the flyout hidden before the chart is opened.
        sender.Text = "";
        sender.ItemsSource = null;
        SymbolSearchFlyout.Hide();
        OpenChartSymbol(match, replaceActive: true);
    }

    /// <summary>
    /// Builds a fresh context menu for each right-tap on a Market Watch row: New Order, then chart
    /// actions, then remove.
    /// </summary>
    private void OnWatchRowRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // Taps on anything without a WatchRow data context are ignored and left unhandled.
        if ((sender as FrameworkElement)?.DataContext is not WatchRow row)
            return;
        var menu = new MenuFlyout();
        var open = new MenuFlyoutItem
        {
            Text = $"Open {row.SymbolId} chart",
            Icon = ChartMenu.Icon("chart-candle"),
        };
        open.Click += (_, _) => OpenChartSymbol(row.SymbolId, replaceActive: true);
        var newWindow = new MenuFlyoutItem
        {
            Text = "New chart window",
            Icon = ChartMenu.Icon("browser-plus"),
            IsEnabled = NewChartWindowButton.IsEnabled,
        };
        newWindow.Click += (_, _) => OnNewChartWindow(this, new RoutedEventArgs());
        var remove = new MenuFlyoutItem
        {
            Text = "Remove from Market Watch",
            Icon = ChartMenu.Icon("x"),
            DataContext = row,
        };
        remove.Click += OnWatchRowRemove;
        // Trade entry leads, matching the chart context menu; analysis stays secondary.
        menu.Items.Add(
            ChartMenu.Action(
                "New Order…",
                "plus",
                () => OpenMarketTicketForSymbol(row.SymbolId),
                State.IsConnectedForTrading
            )
        );
        // Separators split the menu into trade, chart and removal groups.
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(open);
        menu.Items.Add(newWindow);
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(remove);
        // The menu opens at the tap point, measured relative to the tapped row element.
        menu.ShowAt((FrameworkElement)sender, e.GetPosition((FrameworkElement)sender));
        e.Handled = true;
    }

    private void OnWatchlistFindToggle(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, so only an explicit true counts as open.
        bool open = WatchlistFindToggle.IsChecked == true;
        WatchlistSearch.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // Hide clears the filter so the otherwise-captive Escape state cannot form; Show focuses.
        if (open)
            WatchlistSearch.Focus(FocusState.Programmatic);
        else if (WatchlistSearch.Text.Length > 0)
            WatchlistSearch.Text = "";
    }

    /// <summary>
    /// Highlights the toolbar group whose Tag equals the active tool's catalog group, and the
    /// single tool button whose Tag equals the tool's enum name. A null tool or an uncataloged tool
    /// gives a null group.
    /// </summary>
    private void SyncDrawingToolButtons(ChartDrawingTool? tool)
    {
        string? activeGroup = tool == null ? null : ChartDrawingCatalog.Find(tool.Value)?.Group;
        foreach (
            var group in DrawingToolStrip.Children.OfType<Button>()
        )
            group.Background = group.Tag as string == activeGroup
                ? Brush("MxSurfaceRaised")
                : new SolidColorBrush(Colors.Transparent);
        foreach (
            var button in new[]
            {
                DrawTrendlineButton,
                DrawHorizontalButton,
                DrawVerticalButton,
                DrawChannelButton,
                DrawFibonacciButton,
            }
        )
        {
            // Compared against the enum member's name, so each button's Tag must spell that name
            // exactly.
            bool active = tool.HasValue && button.Tag as string == tool.Value.ToString();
            button.Background = active
                ? Brush("MxSurfaceRaised")
                : new SolidColorBrush(Colors.Transparent);
        }
    }

    // The header and every row are separate grids, so columns can drift a sub-pixel under
    // DPI rounding — and a missed SizeChanged fires nothing at all. Dock rows host exactly
    // one row each: match the moment one enters the tree, and re-match the live dock rows
    // on every header resize. Only cell widths are written back, so nothing loops.
    private void OnTradeRowLoaded(object sender, RoutedEventArgs args)
    {
        if (sender is not Grid row)
            return;
        // Dead references and any earlier reference to this same grid are pruned, so a row loaded
        // twice is tracked once.
        _tradeRows.RemoveAll(reference => !reference.TryGetTarget(out var live) || live == row);
        _tradeRows.Add(new WeakReference<Grid>(row));
        MatchTradeColumns(row);
    }

    private void OnTradeHeaderSized(object sender, SizeChangedEventArgs args)
    {
        // Dead references are pruned before re-matching, so the list does not grow with rows that
        // have been collected.
        _tradeRows.RemoveAll(reference => !reference.TryGetTarget(out _));
        foreach (var reference in _tradeRows)
            if (reference.TryGetTarget(out var row))
                MatchTradeColumns(row);
    }

    /// <summary>
    /// Copies each header column's actual width onto the row's matching column as a fixed pixel
    /// width. It skips rows whose column count differs and does nothing before the header has a
    /// width.
    /// </summary>
    private void MatchTradeColumns(Grid row)
    {
        var headerColumns = TradeHeader.ColumnDefinitions;
        if (TradeHeader.ActualWidth <= 0 || row.ColumnDefinitions.Count != headerColumns.Count)
            return;
        for (int i = 0; i < headerColumns.Count; i++)
        {
            // MinWidth is zeroed so a header column narrower than the row's own minimum can still
            // be matched.
            row.ColumnDefinitions[i].MinWidth = 0;
            row.ColumnDefinitions[i].Width = new GridLength(headerColumns[i].ActualWidth);
        }
    }

    // QA probe: how far any tracked row's cells have drifted from the header right now.
    internal double TradeColumnDriftForTests()
    {
        // Reports the largest absolute width gap over all live, laid-out rows and columns. It is
        // zero when nothing is tracked.
        double drift = 0;
        foreach (var reference in _tradeRows)
        {
            if (!reference.TryGetTarget(out var row) || row.ActualWidth <= 0)
                continue;
            for (int i = 0; i < row.ColumnDefinitions.Count; i++)
                drift = Math.Max(
                    drift,
                    Math.Abs(
                        row.ColumnDefinitions[i].ActualWidth
                            - TradeHeader.ColumnDefinitions[i].ActualWidth
                    )
                );
        }
        return drift;
    }

    /// <summary>
    /// Counts only rows that are still alive and have been laid out.
    /// </summary>
    internal int TradeRowsTrackedForTests =>
        _tradeRows.Count(reference => reference.TryGetTarget(out var row) && row.ActualWidth > 0);

    /// <summary>
    /// Opens a confirmation dialog for closing the tapped position against its first eligible
    /// opposite position.
    /// </summary>
    private async void OnRowCloseBy(object sender, RoutedEventArgs args)
    {
        // The button's Tag must carry the PositionRow being closed.
        if (sender is not Button { Tag: PositionRow row })
            return;
        // Returns when the row has no eligible opposite position. No dialog is shown in that case.
        if (State.CloseByCandidates(row.PositionId).FirstOrDefault() is not { } opposite
            || State.SelectCloseByPair(row.PositionId, opposite.PositionId) is not { } pair)
            return;
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Close By",
            PrimaryButtonText = "Close By",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock
                    {
                        Text =
                            $"Close {CloseByLabel(row)} against "
                            + $"{CloseByLabel(opposite)}?",
                        TextWrapping = TextWrapping.Wrap,
                    },
                    State.IsDemoAccount
                        ? new TextBlock
                        {
                            Text = "This demo account can open opposing hedges. Continuing requests "
                                + "a broker close-by for the selected positions.",
                            TextWrapping = TextWrapping.Wrap,
                            Foreground = Brush("MxWarning"),
                        }
                        : new TextBlock
                        {
                            Text = "Continuing requests a broker close-by for the selected positions.",
                            TextWrapping = TextWrapping.Wrap,
                            Foreground = Brush("MxSecondaryText"),
                        },
                },
            },
        };
        // The broker's matched-volume preview is requested while the dialog shows; the close-by is
        // sent only once that preview is available.
        State.RequestCloseByPreview(pair);
        // The result is read only after the dialog has closed.
        var result = await dialog.ShowAsync();
        // A fixed 120 ms wait comes between the dialog closing and the submit-or-clear step.
        await Task.Delay(120);
        // SubmitCloseBy runs only on a primary click. Cancelling, or a submit that returns false,
        // clears the requested preview.
        if (result != ContentDialogResult.Primary || !State.SubmitCloseBy(pair))
            State.ClearCloseByPreview();
    }

    /// <summary>
    /// Produces labels like "{direction} · 0.10 lots · {order id}", using the row's own text for
    /// each part.
    /// </summary>
    private static string CloseByLabel(PositionRow row) =>
        $"{row.Direction} · {row.Volume} lots · {row.ActionOrderId}";

    /// <summary>
    /// Shows the bulk-close dialog for the current positions. It returns at once without a trading
    /// connection or with nothing to close.
    /// </summary>
    private async void OnClosePositions(object sender, RoutedEventArgs args)
    {
        if (!State.IsConnectedForTrading || State.Positions.Count == 0)
            return;

        // The bulk close dialog: a filter over the open positions, the matching count, and one
        // status line per submitted close. Its generation ties it to the current chart session.
        var close = new ClosePositionsDialog
        {
            owner = this,
            generation = State.ChartSessionGeneration,
            filter = new ComboBox { Header = "Positions", ItemsSource = Enum.GetNames<PositionCloseFilter>(), SelectedIndex = 0 },
            summary = new TextBlock { TextWrapping = TextWrapping.Wrap },
            outcomes = new StackPanel { Spacing = 4 },
        };
        // DefaultButton is Close, so pressing Enter cancels rather than sending an irreversible
        // close.
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = DialogTheme,
            Title = "Close Positions",
            PrimaryButtonText = "Close all",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    close.filter,
                    close.summary,
                    new TextBlock
                    {
                        Text = "This sends an order to your broker to close every matching position. This cannot be undone.",
                        TextWrapping = TextWrapping.Wrap,
                    },
                    close.outcomes,
                },
            },
        };
        // The dialog reference is set after construction because its content is built from the
        // helper's own controls.
        close.dialog = dialog;
        close.filter.SelectionChanged += close.OnFilterChanged;
        dialog.PrimaryButtonClick += close.OnSubmit;
        // State handlers stay attached only while the dialog is open and are removed in finally,
        // even if ShowAsync throws.
        State.PropertyChanged += close.OnStateChanged;
        State.RowTradeCompleted += close.OnTradeOutcome;
        try
        {
            // The matching-count summary is filled before the dialog first appears.
            close.RefreshSummary();
            await dialog.ShowAsync();
        }
        finally
        {
            State.PropertyChanged -= close.OnStateChanged;
            State.RowTradeCompleted -= close.OnTradeOutcome;
        }
    }
}
