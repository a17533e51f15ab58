/*
 * Builds and refreshes the news, economic-calendar and notification feeds from the shared State,
 * and switches chart drawing tools, crosshair mode and keyboard shortcuts across the main chart
 * overlay, the grid panes and floating chart windows. InitializeContentFeeds creates the filter
 * controls and FeedView wrappers, then subscribes to State so that RefreshContentFeeds re-renders
 * the feeds when content changes or the trading connection changes. Calendar filtering uses the
 * _calendarCurrencies set, which each refresh prunes to the currencies still present in the loaded
 * rows. Most tool changes fan out to _drawingOverlay and every grid pane before
 * UpdateCrosshairMode resyncs the toggle and the pane crosshairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sylerex.Desktop.V1;
using JalroLia.State;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace JalroLia;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Must run before the feeds can render, because RefreshCalendar returns early and
    /// RefreshContentFeeds skips null views until these fields exist. The news FeedView gets two
    /// callbacks, one passing false and one passing true to RequestNews. The calendar view gets
    /// only a RequestCalendar(true) callback and null for the second.
    /// </summary>
    private void InitializeContentFeeds()
    {
        _newsCategoryPicker = new ComboBox
        {
            ItemsSource = NewsCategories.Select(category => category.Label),
            SelectedIndex = 0
        };
        AutomationProperties.SetName(_newsCategoryPicker, "News category");
        // Changing the category re-requests news for the newly selected category, using the same
        // call as the first news FeedView callback.
        _newsCategoryPicker.SelectionChanged += (_, _) => State.RequestNews(CurrentNewsCategory, false);
        _newsView = new FeedView(
            () => State.RequestNews(CurrentNewsCategory, false),
            () => State.RequestNews(CurrentNewsCategory, true),
            new FrameworkElement[] { _newsCategoryPicker });
        _newsView.Items.IsItemClickEnabled = true;
        _newsView.Items.ItemClick += OnNewsItemClick;
        NewsPane.Content = _newsView.Root;

        _calendarImpactPicker = new ComboBox
        {
            ItemsSource = new[] { "All impact levels", "Medium+", "High" },
            SelectedIndex = 0
        };
        AutomationProperties.SetName(_calendarImpactPicker, "Minimum calendar impact");
        _calendarImpactPicker.SelectionChanged += (_, _) => RefreshCalendar();
        _calendarCurrencyPicker = new DropDownButton { Content = "Currencies" };
        var currencies = new MenuFlyout();
        // The menu is rebuilt each time it opens, so its entries track the currencies currently in
        // State.Calendar and each check mark reflects _calendarCurrencies.
        currencies.Opening += (_, _) => BuildCalendarCurrencies(currencies);
        _calendarCurrencyPicker.Flyout = currencies;
        // Stays empty until RefreshCalendar has a fetch time to show.
        _calendarUpdated = FeedText("", 11, "MxTertiaryText");
        _calendarView = new FeedView(
            () => State.RequestCalendar(true),
            null,
            new FrameworkElement[] { _calendarImpactPicker, _calendarCurrencyPicker, _calendarUpdated });
        CalendarPane.Content = _calendarView.Root;

        State.ContentFeedsChanged += RefreshContentFeeds;
        // The connection update is queued through DispatcherQueue so that it touches the UI
        // controls on the window's thread, whichever thread raised PropertyChanged.
        State.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == "IsConnectedForTrading")
                DispatcherQueue.TryEnqueue(UpdateContentConnection);
        };
        // Renders once at startup so the bell and the empty-state texts appear before any State
        // event arrives.
        RefreshContentFeeds();
    }

    /// <summary>
    /// Math.Max maps a SelectedIndex of -1 (no selection) to 0. A picker that has not been created
    /// yet also resolves to the first category.
    /// </summary>
    private string CurrentNewsCategory =>
        NewsCategories[Math.Max(0, _newsCategoryPicker?.SelectedIndex ?? 0)].Category;

    /// <summary>
    /// Loads content only when CanLoadContent goes from false to true, using _contentConnected as
    /// the previous value. It then requests notifications and loads the visible bottom tab, while
    /// repeated true values only re-render.
    /// </summary>
    private void UpdateContentConnection()
    {
        bool canLoad = State.CanLoadContent;
        if (canLoad && !_contentConnected)
        {
            State.RequestNotifications(false);
            EnsureContentTabLoaded(BottomTabs.SelectedItem?.Text ?? "");
        }
        _contentConnected = canLoad;
        RefreshContentFeeds();
    }

    /// <summary>
    /// News is requested only while State.News is not yet Loaded. The calendar is requested on
    /// every visit to its tab, with false, whereas the calendar view's reload callback passes true.
    /// </summary>
    private void EnsureContentTabLoaded(string tab)
    {
        if (tab == "News" && !State.News.Loaded)
            State.RequestNews(CurrentNewsCategory, false);
        if (tab == "Calendar")
            State.RequestCalendar(false);
    }

    private void RefreshContentFeeds()
    {
        // Script alerts count toward the bell badge together with the unread server notifications.
        int unread = State.NotificationsUnread + _scriptUnread;
        // The bell is rebuilt from scratch on every refresh, and the badge is added only when the
        // count is positive.
        var bell = new Grid { Width = 22, Height = 20 };
        bell.Children.Add(new Ico { Kind = "bell", FontSize = 15 });
        if (unread > 0)
        {
            bell.Children.Add(new Border
            {
                MinWidth = 13,
                Height = 13,
                Padding = new Thickness(3, 0, 3, 0),
                CornerRadius = new CornerRadius(7),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -3, -5, 0),
                Background = Brush("MxAccent"),
                Child = new TextBlock
                {
                    Text = unread > 99 ? "99+" : unread.ToString(),
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
        }
        NotificationsButton.Content = bell;
        string label = unread > 0 ? $"Notifications, {unread} unread" : "Notifications";
        ToolTipService.SetToolTip(NotificationsButton, label);
        AutomationProperties.SetName(NotificationsButton, label);

        _newsView?.Render(State.News, State.News.Rows, BuildNewsRow, State.CanLoadContent, "No news yet.");
        RefreshCalendar();
        // Local script alerts and server notifications are merged into one list, ordered
        // descending by the date ContentDate parses from CreatedAt.
        _notificationsView?.Render(
            State.Notifications,
            _scriptAlerts.Concat(State.Notifications.Rows).OrderByDescending(item => TerminalState.ContentDate(item.CreatedAt)),
            BuildNotificationRow,
            State.CanLoadContent,
            "No notifications yet.");
    }

    private void RefreshCalendar()
    {
        // Called from picker events, menu clicks and RefreshContentFeeds. It does nothing until
        // all four calendar controls exist.
        if (_calendarView is null || _calendarImpactPicker is null || _calendarCurrencyPicker is null || _calendarUpdated is null)
            return;

        // Drops selected currencies that no longer appear in the loaded rows. For example, the
        // selection {EUR, JPY} becomes {EUR} when the rows hold only EUR and USD.
        _calendarCurrencies.IntersectWith(State.Calendar.Rows.Select(item => item.Currency));
        _calendarCurrencyPicker.Content = _calendarCurrencies.Count == 0
            ? "Currencies"
            : string.Join(" ", _calendarCurrencies.Order());
        _calendarUpdated.Text = State.CalendarFetchedAt is DateTimeOffset fetched
            ? $"Updated {fetched.LocalDateTime:t}"
            : "";

        // The impact picker index becomes a minimum rank: index 0 gives 1, index 1 gives 2 and
        // index 2 gives 3, so "High" keeps only rank-3 events. Math.Max also turns index -1 into
        // 1. An empty currency set applies no currency filter.
        IEnumerable<EconomicEvent> rows = State.Calendar.Rows.Where(item =>
            TerminalState.CalendarImpactRank(item.Impact) >= Math.Max(1, _calendarImpactPicker.SelectedIndex + 1) &&
            (_calendarCurrencies.Count == 0 || _calendarCurrencies.Contains(item.Currency)));
        // The empty-state message tells rows hidden by the filters apart from no rows loaded at
        // all.
        _calendarView.Render(
            State.Calendar,
            rows,
            BuildCalendarRow,
            State.CanLoadContent,
            State.Calendar.Rows.Count > 0 ? "No events match these filters." : "No calendar events loaded.");
    }

    /// <summary>
    /// Starts with an "All currencies" entry that clears the filter. It then adds one toggle per
    /// distinct, non-empty currency code in the loaded rows, in sorted order.
    /// </summary>
    private void BuildCalendarCurrencies(MenuFlyout menu)
    {
        menu.Items.Clear();
        var all = new MenuFlyoutItem { Text = "All currencies" };
        all.Click += (_, _) =>
        {
            _calendarCurrencies.Clear();
            RefreshCalendar();
        };
        menu.Items.Add(all);

        foreach (string currency in State.Calendar.Rows.Select(row => row.Currency).Where(code => code.Length > 0).Distinct().Order())
        {
            var item = new ToggleMenuFlyoutItem { Text = currency, IsChecked = _calendarCurrencies.Contains(currency) };
            // Each toggle adds its captured currency to the filter or removes it, then re-filters
            // at once.
            item.Click += (_, _) =>
            {
                if (item.IsChecked)
                    _calendarCurrencies.Add(currency);
                else
                    _calendarCurrencies.Remove(currency);
                RefreshCalendar();
            };
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// Omits the summary line when it is empty. The footer joins source, category and relative
    /// time, skipping blank parts, and Tag carries the source NewsItem on the row.
    /// </summary>
    private static ListViewItem BuildNewsRow(NewsItem item)
    {
        var panel = new StackPanel { Spacing = 3, Margin = new Thickness(0, 4, 0, 4) };
        panel.Children.Add(FeedText(item.Title, 13, "MxPrimaryText"));
        if (item.Summary.Length > 0)
            panel.Children.Add(FeedText(item.Summary, 11, "MxSecondaryText"));
        panel.Children.Add(FeedText(JoinContent(item.Source, item.Category, RelativeContentTime(item.PublishedAt)), 10, "MxTertiaryText"));
        return new ListViewItem { Content = panel, Tag = item };
    }

    /// <summary>
    /// The title takes the star column and absorbs the leftover width, while the other six columns
    /// have fixed widths. The row is not hit-testable, so calendar rows cannot be clicked.
    /// </summary>
    private static ListViewItem BuildCalendarRow(EconomicEvent item)
    {
        var row = new Grid { ColumnSpacing = 8, HorizontalAlignment = HorizontalAlignment.Stretch };
        // An event time that ContentDate cannot parse is shown as an em dash.
        string when = TerminalState.ContentDate(item.Time) is DateTimeOffset time
            ? time.LocalDateTime.ToString("ddd, MMM d") + " · " + time.LocalDateTime.ToString("t")
            : "—";
        // Rank 2 is shown in amber and rank 3 in the sell colour; any other rank uses the
        // secondary text colour.
        string impactColor = TerminalState.CalendarImpactRank(item.Impact) switch
        {
            2 => "MxPendingAmber",
            3 => "MxSell",
            _ => "MxSecondaryText"
        };

        AddFeedColumn(when, "MxSecondaryText", new GridLength(145), row);
        AddFeedColumn(item.Currency, "MxPrimaryText", new GridLength(40), row);
        AddFeedColumn(item.Impact, impactColor, new GridLength(65), row);
        AddFeedColumn(item.Title, "MxPrimaryText", new GridLength(1, GridUnitType.Star), row);
        AddFeedColumn("Actual " + AsAvailable(item.Actual), "MxSecondaryText", new GridLength(94), row);
        AddFeedColumn("Forecast " + AsAvailable(item.Forecast), "MxSecondaryText", new GridLength(94), row);
        AddFeedColumn("Previous " + AsAvailable(item.Previous), "MxSecondaryText", new GridLength(94), row);

        return new ListViewItem
        {
            Content = row,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            IsHitTestVisible = false
        };
    }

    /// <summary>
    /// The margin_call and stop_out categories get their title in the sell colour. Notification
    /// rows are not hit-testable.
    /// </summary>
    private static ListViewItem BuildNotificationRow(NotificationItem item)
    {
        var panel = new StackPanel { Spacing = 3, Margin = new Thickness(0, 4, 0, 4) };
        string titleColor = item.Category is "margin_call" or "stop_out" ? "MxSell" : "MxPrimaryText";
        panel.Children.Add(FeedText(item.Title, 13, titleColor));
        if (item.Body.Length > 0)
            panel.Children.Add(FeedText(item.Body, 11, "MxSecondaryText"));
        panel.Children.Add(FeedText(JoinContent(item.Symbol, RelativeContentTime(item.CreatedAt)), 10, "MxTertiaryText"));
        return new ListViewItem { Content = panel, IsHitTestVisible = false };
    }

    private static string AsAvailable(string value) => value.Length == 0 ? "—" : value;

    /// <summary>
    /// Empty parts are skipped, so ("Wire", "", "5m") gives "Wire · 5m".
    /// </summary>
    private static string JoinContent(params string[] parts) =>
        string.Join(" · ", parts.Where(part => part.Length > 0));

    /// <summary>
    /// Sorts the age into buckets: under a minute gives "Now", under an hour gives whole minutes
    /// (90 seconds gives "1m"), under a day gives whole hours, and under two days gives
    /// "Yesterday". Older items show the local month and day. A future time has a negative age and
    /// also gives "Now". An unparseable time returns an empty string, which JoinContent then drops.
    /// </summary>
    private static string RelativeContentTime(string wire)
    {
        if (TerminalState.ContentDate(wire) is not DateTimeOffset time)
            return "";
        TimeSpan age = DateTimeOffset.UtcNow - time;
        if (age.TotalMinutes < 1)
            return "Now";
        if (age.TotalHours < 1)
            return $"{(int)age.TotalMinutes}m";
        if (age.TotalDays < 1)
            return $"{(int)age.TotalHours}h";
        return age.TotalDays < 2 ? "Yesterday" : time.LocalDateTime.ToString("MMM d");
    }

    /// <summary>
    /// A colour key that is not found in the application resources sets Foreground to null.
    /// </summary>
    private static TextBlock FeedText(string text, double size, string color) => new()
    {
        Text = text,
        FontSize = size,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Application.Current.Resources.TryGetValue(color, out object value) ? value as Brush : null
    };

    /// <summary>
    /// Created on first access, using the window's state directory.
    /// </summary>
    internal ChartDrawingStore DrawingStore => _drawingStore ??= new ChartDrawingStore(_stateDir);

    /// <summary>
    /// Records the grid pane being drawn on. When a pane is given, the main overlay is reset to
    /// Crosshair, and every other grid pane is reset as well, so only the active pane keeps its
    /// drawing tool.
    /// </summary>
    private void OnDrawingInteraction(SecondaryChartPane pane)
    {
        _drawingPane = pane;
        if (pane is not null)
            _drawingOverlay?.SetTool(ChartDrawingTool.Crosshair);
        foreach (SecondaryChartPane other in _gridPanes.Values.Where(other => other != pane))
            other.SetDrawingTool(ChartDrawingTool.Crosshair, false);
    }

    /// <summary>
    /// Falls back to 1 when the composition scale is not positive, so the value is never zero or
    /// negative.
    /// </summary>
    internal float ChartScaleX => ChartPanel.CompositionScaleX > 0f ? ChartPanel.CompositionScaleX : 1f;

    private void OnChartDrawingTool(object sender, RoutedEventArgs args)
    {
        // The tool comes from the sender's string Tag, parsed as a ChartDrawingTool name; tags
        // that do not parse are ignored.
        if (sender is FrameworkElement { Tag: string tag } && Enum.TryParse(tag, out ChartDrawingTool tool))
            SelectDrawingTool(tool);
    }

    private void OnCrosshairToggle(object sender, RoutedEventArgs args)
    {
        bool show = CrosshairToggle.IsChecked.GetValueOrDefault();
        // Does nothing when the toggle already matches the current crosshair state.
        if (_showChartCrosshair == show)
            return;
        _drawingOverlay?.SetTool(ChartDrawingTool.Crosshair);
        foreach (SecondaryChartPane pane in _gridPanes.Values)
            pane.SetDrawingTool(ChartDrawingTool.Crosshair, false);
        _showChartCrosshair = show;
        SyncDrawingToolButtons(null);
        UpdateCrosshairMode();
    }

    private void OnPointerTool(object sender, RoutedEventArgs args)
    {
        SetPointerMode();
    }

    private void SetPointerMode()
    {
        _drawingOverlay?.SetTool(ChartDrawingTool.Crosshair);
        foreach (SecondaryChartPane pane in _gridPanes.Values)
            pane.SetDrawingTool(ChartDrawingTool.Crosshair, false);
        _showChartCrosshair = false;
        SyncDrawingToolButtons(null);
        UpdateCrosshairMode();
    }

    private void SelectDrawingTool(ChartDrawingTool tool)
    {
        _drawingOverlay?.SetTool(tool);
        foreach (SecondaryChartPane pane in _gridPanes.Values)
            pane.SetDrawingTool(tool, false);
        // Choosing Crosshair toggles the workspace crosshair, and any other tool turns it off.
        // With the crosshair off, Crosshair turns it on; with it on, Crosshair turns it off.
        _showChartCrosshair = tool == ChartDrawingTool.Crosshair && !_showChartCrosshair;
        UpdateCrosshairMode();
        // Only a non-crosshair tool highlights a drawing-tool button.
        SyncDrawingToolButtons(tool != ChartDrawingTool.Crosshair ? tool : null);
    }

    /// <summary>
    /// Floating chart windows always get the workspace crosshair turned off; only the grid panes
    /// follow _showChartCrosshair.
    /// </summary>
    private void UpdateCrosshairMode()
    {
        CrosshairToggle.IsChecked = _showChartCrosshair;
        _crosshairOverlay?.Hide();
        foreach (SecondaryChartPane pane in _gridPanes.Values)
            pane.SetWorkspaceCrosshair(_showChartCrosshair, _linkedCrosshairs);
        foreach (FloatingChartWindow window in _chartWindows.Values)
            window.Pane.SetWorkspaceCrosshair(false, _linkedCrosshairs);
    }

    private async void OnChartObjects(object sender, RoutedEventArgs args)
    {
        await ShowChartObjectManager();
    }

    private async void OnChartKeyboard(object sender, KeyRoutedEventArgs args)
    {
        // Shortcuts are ignored while a text box, password box or combo box has focus, so typing
        // into them is not intercepted.
        if (FocusManager.GetFocusedElement(Content.XamlRoot) is TextBox or PasswordBox or ComboBox)
            return;

        bool control = IsKeyDown(VirtualKey.Control);
        bool shift = IsKeyDown(VirtualKey.Shift);
        bool alt = IsKeyDown(VirtualKey.Menu);
        // Ctrl+1 gives 0 and Ctrl+2 gives 1. Keys below Number1 give negative values and fail the
        // range check.
        int timeframe = args.Key - VirtualKey.Number1;

        if (control && !shift && timeframe >= 0 && timeframe < Timeframes.Length)
        {
            OnTimeframeButton(Timeframes[timeframe].Wire);
            args.Handled = true;
        }
        else if (control && shift && args.Key == VirtualKey.V)
        {
            // Sets the toggle first, so the button already shows the new value when the shared
            // handler runs.
            VolumeToggle.IsChecked = !State.ChartShowsVolume;
            OnVolumeToggle(VolumeToggle, args);
            args.Handled = true;
        }
        else if (control && shift && args.Key == VirtualKey.G)
        {
            GridToggle.IsChecked = !State.ChartShowsGrid;
            OnGridToggle(GridToggle, args);
            args.Handled = true;
        }
        else if (control && shift && args.Key == VirtualKey.O)
        {
            // Handled is set before the await, because an async void handler returns to event
            // routing at its first await.
            args.Handled = true;
            await ShowChartObjectManager();
        }
        else if (control && shift && args.Key == VirtualKey.I)
        {
            SetIndicatorLibrary(!_showIndicatorLibrary);
            args.Handled = true;
        }
        else if (control && shift && (int)args.Key is 219 or 221)
        {
            // Key 221 steps forward and key 219 steps back through the chart types.
            int count = ChartTypePicker.Items.Count;
            int step = (int)args.Key == 221 ? 1 : -1;
            // Adding count before the modulo keeps the index non-negative. With 4 types at index
            // 0, stepping back gives (0 - 1 + 4) % 4 = 3.
            ChartTypePicker.SelectedIndex = (State.ChartTypeIndex + step + count) % count;
            args.Handled = true;
        }
        else if (alt && args.Key == VirtualKey.C)
        {
            SelectDrawingTool(ChartDrawingTool.Crosshair);
            args.Handled = true;
        }
        else if (args.Key == VirtualKey.Delete)
        {
            SecondaryChartPane pane = _drawingPane;
            // Deletes from the last grid pane drawn on, but only if it is still in the grid;
            // otherwise it deletes from the main overlay. Handled is whatever DeleteSelected
            // returns, or false when there is no overlay.
            ChartDrawingOverlay overlay = pane is not null && _gridPanes.ContainsValue(pane) ? pane.DrawingsOverlay : _drawingOverlay;
            args.Handled = overlay?.DeleteSelected() ?? false;
        }
        else if (args.Key == VirtualKey.Escape)
        {
            // Escape acts only when the crosshair is on or some overlay holds a non-crosshair
            // tool; otherwise the key stays unhandled.
            if (_showChartCrosshair ||
                _drawingOverlay is { Tool: not ChartDrawingTool.Crosshair } ||
                _gridPanes.Values.Any(pane => pane.DrawingsOverlay is { Tool: not ChartDrawingTool.Crosshair }))
            {
                SetPointerMode();
                args.Handled = true;
            }
        }
    }

    /// <summary>
    /// Falls back to the enum name when the catalog has no entry for the tool.
    /// </summary>
    internal static string DrawingLabel(ChartDrawingTool tool) =>
        ChartDrawingCatalog.Find(tool)?.Name ?? tool.ToString();
}
