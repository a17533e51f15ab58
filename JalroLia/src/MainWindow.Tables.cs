/*
 * Holds the window's fixed lookup tables and small helpers for the feed, ticket and Close By UI,
 * with most requests handed on to State. FeedView builds a toolbar, list and footer grid for a
 * paged content feed, then re-renders it from each ContentFeed snapshot. CloseByDialog keeps a
 * Close By dialog in step with TerminalState. Position or connection changes rebuild the candidate
 * list, a selection requests a preview, and the returned quote fills the match text and gates the
 * primary button.
 */
using System.ComponentModel;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Composition.SystemBackdrops;
using Sylerex.Desktop.V1;
using JalroLia.State;
using System.Text.Json;
using System.Drawing.Imaging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT;

namespace JalroLia;

public sealed partial class MainWindow : Window
{
    private static readonly (ChartGridLayout Value, string Label)[] ChartLayouts =
    [
        (ChartGridLayout.Single, "Single chart"), (ChartGridLayout.TwoColumns, "2 side by side"), (ChartGridLayout.TwoRows, "2 stacked"), (ChartGridLayout.TwoByTwo, "2 × 2"), (ChartGridLayout.ThreeByTwo, "3 × 2"),
    ];

    private static readonly (string Label, string Category)[] NewsCategories =
    [
        ("All", ""), ("Forex", "FOREX"), ("Crypto", "CRYPTO"), ("Indices", "INDICES"), ("Commodities", "COMMODITIES"), ("General", "GENERAL"),
    ];

    /// <summary>
    /// Passes false to RequestNotifications, while LoadMoreNotifications passes true; that flag is
    /// the only difference between the two requests.
    /// </summary>
    private void RefreshNotifications()
    {
        State.RequestNotifications(false);
    }

    private void LoadMoreNotifications()
    {
        State.RequestNotifications(true);
    }

    /// <summary>
    /// Groups a basket summary card with its Manage and Close buttons.
    /// </summary>
    private sealed record BasketCardEntry(BasketSummaryCard Card, Button Manage, Button Close);

    /// <summary>
    /// Pairs each display label with its wire string, for example H4 with "4h" and MN with "1mo".
    /// </summary>
    internal static readonly (string Label, string Wire)[] Timeframes =
    [
        ("M1", "1m"), ("M5", "5m"), ("M15", "15m"), ("M30", "30m"), ("H1", "1h"), ("H4", "4h"), ("D1", "1d"), ("W1", "1w"), ("MN", "1mo"),
    ];
    /// <summary>
    /// Each entry gives the indicator definition id, a short toolbar label and the full name.
    /// </summary>
    private static readonly (string Definition, string Label, string Name)[] QuickIndicatorSet =
    [
        ("moving_average", "MA", "Moving Average"), ("bollinger_bands", "BB", "Bollinger Bands"),
        ("rsi", "RSI", "Relative Strength Index"), ("macd", "MACD", "MACD"),
        ("stochastic", "STO", "Stochastic Oscillator"), ("atr", "ATR", "Average True Range"),
    ];

    /// <summary>
    /// The column index is read from the count before the definition is added, so the text lands in
    /// the new column. With two columns present, the text goes to column 2 and then the third
    /// definition is added; swapping these steps would place it one column too far.
    /// </summary>
    private static void AddFeedColumn(string text, string color, GridLength width, Grid row)
    {
        TextBlock child = FeedText(text, 11, color);
        Grid.SetColumn(child, row.ColumnDefinitions.Count);
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        row.Children.Add(child);
    }

    /// <summary>
    /// Masks only the Down flag, so a key that is merely toggled, such as a locked Caps Lock, does
    /// not count as pressed.
    /// </summary>
    internal static bool IsKeyDown(Windows.System.VirtualKey key) => (InputKeyboardSource.GetKeyStateForCurrentThread(key) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;

    private sealed class FeedView
    {
        private readonly Button _refresh;
        private readonly Button? _more;
        private readonly TextBlock _status;

        internal Grid Root { get; }
        internal ListView Items { get; }

        /// <summary>
        /// Builds three rows: an auto-height toolbar with the filters ahead of Refresh, a star row
        /// for the list, and an auto-height footer. Load More exists only when loadMore is given,
        /// and it starts collapsed until Render sees a cursor.
        /// </summary>
        internal FeedView(Action refresh, Action? loadMore, params FrameworkElement[] filters)
        {
            _refresh = new Button { Content = "Refresh" };
            _status = FeedText("", 11, "MxSecondaryText");
            Root = new Grid { RowSpacing = 4, Padding = new Thickness(4) };
            var items = new ListView { SelectionMode = ListViewSelectionMode.None };
            Items = items;
            Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Root.RowDefinitions.Add(new RowDefinition());
            Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (FrameworkElement filter in filters) toolbar.Children.Add(filter);
            _refresh.Click += (_, _) => refresh();
            toolbar.Children.Add(_refresh);
            Root.Children.Add(toolbar);
            Grid.SetRow(items, 1);
            Root.Children.Add(items);
            var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            Grid.SetRow(footer, 2);
            if (loadMore is not null)
            {
                _more = new Button { Content = "Load More", Visibility = Visibility.Collapsed };
                _more.Click += (_, _) => loadMore();
                footer.Children.Add(_more);
            }
            _status.VerticalAlignment = VerticalAlignment.Center;
            footer.Children.Add(_status);
            Root.Children.Add(footer);
        }

        /// <summary>
        /// Replaces the list with one ListViewItem per item, and enables the buttons only while
        /// connected and not loading. The status shows one message, in this order of precedence:
        /// loading, then failure, then disconnected, then the empty text when there are no records.
        /// Connected, idle, with no failure and zero items, it shows the empty text; otherwise the
        /// status is collapsed.
        /// </summary>
        internal void Render<T>(ContentFeed<T> feed, IEnumerable<T> items, Func<T, ListViewItem> render, bool connected, string empty)
        {
            ListViewItem[] records = items.Select(render).ToArray();
            Items.ItemsSource = records;
            _refresh.IsEnabled = connected && !feed.Loading;
            if (_more is not null)
            {
                // A non-empty NextCursor means another page exists.
                _more.Visibility = feed.NextCursor.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                _more.IsEnabled = connected && !feed.Loading;
            }
            _status.Text = feed.Loading ? "Loading…" : feed.Failure.Length > 0 ? feed.Failure : !connected ? "Connect to a broker to refresh this feed." : records.Length == 0 ? empty : "";
            _status.Visibility = _status.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Returns null unless the pending-order tab is selected. Otherwise the chosen pending type's
    /// text is mapped through PendingTicketTypes.Wire, and its first item, possibly null, is passed
    /// with the trigger text.
    /// </summary>
    private (string, string)? PendingProtectionSuggestion()
    {
        string mode = (TicketPendingType.SelectedItem as ComboBoxItem)?.Content as string ?? "";
        if (TicketMode.SelectedItem != PendingOrderTab) return null;
        return State.SuggestedPendingProtection(State.SelectedSymbolId, TicketTrigger.Text, PendingTicketTypes.Wire(mode)?.Item1);
    }

    /// <summary>
    /// Ignores every command: Send always returns id 0 and Cancel does nothing.
    /// </summary>
    private sealed class NullCommander : ICoreCommander
    {
        public ulong Send(CoreCommand command) => 0;
        public void Cancel(ulong commandId) { }
    }

    /// <summary>
    /// Opens the link only when the row's Tag is a NewsItem with an absolute http or https URL; any
    /// other click is ignored.
    /// </summary>
    private static async void OnNewsItemClick(object _, ItemClickEventArgs args)
    {
        if (args.ClickedItem is ListViewItem { Tag: NewsItem } row && row.Tag is NewsItem item && Uri.TryCreate(item.Url, UriKind.Absolute, out Uri? url) && (url.Scheme == "https" || url.Scheme == "http"))
            await Windows.System.Launcher.LaunchUriAsync(url);
    }

    private static bool IsScriptIndicator(AppliedIndicator item) => item.Type == "script";

    /// <summary>
    /// availableIds holds the ids currently in the combo box, so it is rebuilt only when the
    /// candidates change. pair is the currently chosen pair, or null when there is none.
    /// </summary>
    internal sealed class CloseByDialog
    {
        private readonly PositionRow row;
        private readonly TerminalState state;
        private readonly ContentDialog dialog;
        private readonly TextBlock match;
        private readonly ComboBox opposite;
        private string[] availableIds = [];
        private CloseByPair? pair;

        internal CloseByDialog(PositionRow row, TerminalState state, ContentDialog dialog, TextBlock match, ComboBox opposite)
        {
            this.row = row;
            this.state = state;
            this.dialog = dialog;
            this.match = match;
            this.opposite = opposite;
        }

        /// <summary>
        /// Position or connection changes can alter who is eligible, so they rebuild the
        /// candidates; a new quote only needs the text redrawn.
        /// </summary>
        internal void Observe(object? sender, PropertyChangedEventArgs change)
        {
            if (change.PropertyName == nameof(TerminalState.Positions) || change.PropertyName == nameof(TerminalState.IsConnectedForTrading)) RefreshCandidates();
            if (change.PropertyName == nameof(TerminalState.CloseByQuote)) Refresh();
        }

        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => ApplySelection();

        /// <summary>
        /// Setting Cancel keeps the dialog open when there is no pair or the submit is refused.
        /// Refreshing the candidates then drops positions that have gone.
        /// </summary>
        internal void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs click)
        {
            click.Cancel = pair is null || !state.SubmitCloseBy(pair);
            if (click.Cancel) RefreshCandidates();
        }

        /// <summary>
        /// The primary button is enabled only with both a pair and an available quote. The messages
        /// are checked in order: no pair, no quote yet, refused with a code-specific reason, then
        /// the matched volume.
        /// </summary>
        internal void Refresh()
        {
            CloseByPreview? quote = state.CloseByQuote;
            dialog.IsPrimaryButtonEnabled = pair is not null && quote?.Available == true;
            if (pair is null) { match.Text = "Choose an eligible opposite position."; return; }
            if (quote is null) { match.Text = "Checking matched volume…"; return; }
            if (!quote.Available) { match.Text = quote.RefusalCode switch { "VOLUME_UNAVAILABLE" => "A position volume is unavailable.", "SYMBOL_NOT_ENABLED" => "The broker does not allow Close By for this symbol on this account.", "POSITION_NOT_FOUND" => "One of these positions is no longer open.", _ => "The two positions cannot be closed against each other." }; return; }
            // Compares the quote's remaining order id with the pair's to decide which position
            // stays open, then looks up that row for its direction. An empty remaining id means
            // nothing stays open.
            string keeperId = quote.RemainingOrderId == pair.OrderId ? pair.RowId : pair.OtherRowId;
            var remaining = state.Positions.FirstOrDefault(item => item.PositionId == keeperId);
            string detail = quote.RemainingOrderId.Length == 0 ? "Both positions close in full." : $"{remaining?.Direction} · {quote.RemainingVolume} lots stay open.";
            match.Text = $"Matched volume · {quote.MatchedVolume} lots\n{detail}";
        }

        /// <summary>
        /// A preview is requested, or cleared, only when the pair differs from the previous one, so
        /// re-applying the same selection sends nothing new. The text is refreshed every time.
        /// </summary>
        internal void ApplySelection()
        {
            string? tag = (opposite.SelectedItem as ComboBoxItem)?.Tag as string;
            var selected = tag is null ? null : state.SelectCloseByPair(row.PositionId, tag);
            if (pair != selected)
            {
                pair = selected;
                if (selected is null) state.ClearCloseByPreview(); else state.RequestCloseByPreview(selected);
            }
            Refresh();
        }

        internal void RefreshCandidates()
        {
            IReadOnlyList<PositionRow> candidates = state.CloseByCandidates(row.PositionId);
            string[] current = candidates.Select(candidate => candidate.PositionId).ToArray();
            if (!availableIds.SequenceEqual(current))
            {
                string? selected = (opposite.SelectedItem as ComboBoxItem)?.Tag as string;
                availableIds = current;
                opposite.Items.Clear();
                foreach (var candidate in candidates) opposite.Items.Add(new ComboBoxItem { Content = CloseByLabel(candidate), Tag = candidate.PositionId });
                // A lone candidate is selected automatically. Otherwise the previous choice is
                // restored by id, and IndexOf gives -1, meaning no selection, if it has gone.
                opposite.SelectedIndex = current.Length == 1 ? 0 : Array.IndexOf(current, selected);
            }
            // Runs even when the list is unchanged, so the pair always reflects the current
            // selection.
            ApplySelection();
        }
    }

    /// <summary>
    /// Handlers read owner and row when they run, so both fields need assigning before any handler
    /// fires.
    /// </summary>
    private sealed class WatchRowCommands
    {
        public MainWindow owner;
        public WatchRow row;

        internal void OpenChart(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => owner.OpenChartSymbol(row.SymbolId, true);

        /// <summary>
        /// Forwards to OnNewChartWindow with the window as sender and fresh event args; the row's
        /// symbol is not passed.
        /// </summary>
        internal void OpenNewChartWindow(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => owner.OnNewChartWindow(owner, new RoutedEventArgs());

        internal void OpenTicket() => owner.OpenMarketTicketForSymbol(row.SymbolId);
    }
}
