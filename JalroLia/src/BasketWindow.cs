/*
 * Lists basket rules and symbol exposures as cards and keeps them in step with TerminalState,
 * re-rendering whenever baskets or the chart catalog change. Render turns the state into card
 * models, drops cards whose key is gone, moves reused cards into sorted order, and rebuilds a
 * card's detail section only when its basket, change permission or price precision differs. The
 * edit and confirm dialogs record the chart session generation before waiting on the user and act
 * only if it is still the same afterwards. The constructor subscribes to the state's events and
 * the Closed handler removes those subscriptions.
 */
using Sylerex.Desktop.V1;
using JalroLia.State;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace JalroLia;

internal sealed class BasketWindow : Window
{
    private readonly TerminalState _state;
    private readonly ClassicWindowChrome _chrome;
    private readonly Grid _root;
    /// <summary>
    /// Holds the cards in sorted order, followed by the empty-state element.
    /// </summary>
    private readonly StackPanel _rows = new() { Spacing = 10 };
    private readonly FrameworkElement _empty;
    private readonly TextBlock _count = ClassicUi.Caption("");
    private readonly ScrollViewer _list;
    private readonly Button _new;
    private readonly Button _retry;
    private readonly Button _dismissRetry;
    /// <summary>
    /// Symbol whose cards sort first; it is also the default selection in the new-basket dialog.
    /// </summary>
    private string? _preferredSymbol;
    /// <summary>
    /// Cards are keyed by symbol and basket id, with "" as the id for an exposure that has no
    /// basket. A symbol can therefore have several cards. For example, EURUSD with a closed basket
    /// b1 and no live basket has the cards (EURUSD, b1) and (EURUSD, "").
    /// </summary>
    private readonly Dictionary<(string Symbol, string BasketId), CardEntry> _cards = new();

    internal BasketWindow(TerminalState state, string symbol)
    {
        _state = state;
        _preferredSymbol = symbol;
        _chrome = new(this, "Symbol Baskets", "basket");
        _root = _chrome.Root;
        // Initial window size in pixels.
        AppWindow.Resize(new SizeInt32(840, 640));
        _retry = ClassicUi.PlainButton("Retry same request", state.RetryBasketMutation, "refresh");
        _dismissRetry = ClassicUi.ToolButton("", "Dismiss", state.DismissBasketRetry);
        _new = ClassicUi.AccentButton("New basket", icon: "plus");
        // Passing null opens the dialog for a new rule; with no requested symbol the dialog falls
        // back to _preferredSymbol.
        _new.Click += async (_, _) => await EditBasket(null);
        _chrome.Actions.Children.Add(_retry);
        _chrome.Actions.Children.Add(_dismissRetry);
        _chrome.Actions.Children.Add(ClassicUi.ToolButton("refresh", "Refresh", state.RequestBaskets));
        _chrome.Actions.Children.Add(_new);
        _chrome.StatusRight.Children.Add(ClassicUi.Caption("Rules run on the server, also while the terminal is closed"));

        Grid content = new();
        content.RowDefinitions.Add(new() { Height = GridLength.Auto });
        content.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        Grid paneHeader = ClassicUi.PaneHeader("Baskets and exposures", "");
        ((StackPanel)paneHeader.Children[0]).Children.Add(_count);

        content.Children.Add(paneHeader);
        _empty = ClassicUi.EmptyState(
            "No baskets yet",
            "A basket protects every position on one symbol with shared close levels, a money target or a trailing stop. Symbols with two or more positions appear here automatically.",
            icon: "basket");
        // The empty state starts in the list; Render only toggles its visibility or re-adds it if
        // it is missing.
        _rows.Children.Add(_empty);
        _list = new() { Content = _rows, Padding = new(14, 12, 14, 14), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Enabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(_list, 1);
        content.Children.Add(_list);
        _chrome.Body.Child = content;
        state.BasketsChanged += Render;
        state.ChartCatalogChanged += Render;
        // Unsubscribing on close stops the long-lived state from calling Render on a closed window
        // or keeping it reachable.
        Closed += (_, _) => { state.BasketsChanged -= Render; state.ChartCatalogChanged -= Render; };
        // Renders the cached state at once; the reply to the request raises BasketsChanged, which
        // renders again.
        state.RequestBaskets();
        Render();
    }

    internal void FocusSymbol(string symbol)
    {
        // Returns early for the same symbol, so the list is not re-sorted or scrolled back to the
        // top.
        if (_preferredSymbol == symbol)
            return;

        _preferredSymbol = symbol;
        Render();
        // The preferred symbol's cards now sort first, so scrolling to the top brings them into
        // view.
        _list.ChangeView(null, 0, null);
    }

    private void Render()
    {
        // Creating a basket needs at least one position, because the dialog's symbol list is built
        // from open positions.
        _new.IsEnabled = _state.CanChangeBaskets && _state.Positions.Count > 0;
        ToolTipService.SetToolTip(_new, _new.IsEnabled ? "Protect the positions on one symbol" : "Open a position to create a basket");
        _retry.Visibility = _dismissRetry.Visibility = _state.CanRetryBasket ? Visibility.Visible : Visibility.Collapsed;
        // Status precedence is preview, then basket notice, then loading, then disconnected, then
        // broker and account. A notice shows in the loss colour when a retry is offered.
        if (_state.IsPreview)
            _chrome.SetStatus("PREVIEW — SAMPLE DATA", "MxPendingAmber");
        else if (_state.BasketNotice.Length > 0)
            _chrome.SetStatus(_state.BasketNotice, _state.CanRetryBasket ? "MxLoss" : "MxPendingAmber");
        else if (_state.BasketBusy)
            _chrome.SetStatus("Loading baskets…", "MxPendingAmber");
        else if (!_state.CanLoadContent)
            _chrome.SetStatus("Connect to a broker to manage baskets.");
        else
            _chrome.SetStatus($"{_state.DisplayBrokerName} · {_state.DisplayAccountNumber}", "MxDemoGreen");

        // Symbol ids must be unique here, since ToDictionary throws on a repeated key.
        Dictionary<string, SymbolExposure> exposures = _state.SymbolExposures.ToDictionary(exposure => exposure.SymbolId, StringComparer.Ordinal);
        // Baskets without a rule are left out of the list entirely.
        BasketState[] listedBaskets = _state.Baskets
            .Where(basket => basket.Rule is not null)
            .ToArray();
        // Symbols that have a basket which is neither CLOSED nor DELETED; these symbols get no
        // separate exposure-only card.
        HashSet<string> liveBasketSymbols = listedBaskets
            .Where(basket => basket.Status is not "CLOSED" and not "DELETED")
            .Select(basket => basket.Rule.SymbolId)
            .ToHashSet(StringComparer.Ordinal);
        // Finished baskets get no exposure, so live figures attach only to live baskets. Sort
        // order is the preferred symbol first (false sorts before true), then symbol name, then
        // live or basketless items before finished baskets. For example, with preferred GBPUSD, a
        // GBPUSD exposure, a closed GBPUSD basket and a live EURUSD basket appear in that order.
        CardModel[] items = listedBaskets
            .Select(basket => new CardModel(basket.Rule.SymbolId, basket, basket.Status is "CLOSED" or "DELETED" ? null : exposures.GetValueOrDefault(basket.Rule.SymbolId)))
            .Concat(exposures.Values.Where(exposure => !liveBasketSymbols.Contains(exposure.SymbolId)).Select(exposure => new CardModel(exposure.SymbolId, null, exposure)))
            .OrderBy(item => item.Symbol != _preferredSymbol)
            .ThenBy(item => item.Symbol)
            .ThenBy(item => item.Basket?.Status is "CLOSED" or "DELETED")
            .ToArray();
        int baskets = items.Count(item => item.Basket is not null);
        // Counts items rather than distinct symbols. For example, 2 baskets plus 1 basketless
        // exposure show "2 baskets · 3 symbols".
        _count.Text = items.Length == 0 ? "" : $"{baskets} basket{(baskets == 1 ? "" : "s")} · {items.Length} symbol{(items.Length == 1 ? "" : "s")}";
        // Uses the same key shape as _cards, so stale cards can be found by set lookup.
        HashSet<(string Symbol, string BasketId)> keys = items.Select(item => (item.Symbol, item.Basket?.BasketId ?? "")).ToHashSet();
        // ToArray takes a snapshot of the keys because _cards is modified inside the loop.
        foreach ((string symbol, string basketId) in _cards.Keys.Where(key => !keys.Contains(key)).ToArray())
        {
            _rows.Children.Remove(_cards[(symbol, basketId)].View);
            _cards.Remove((symbol, basketId));
        }

        for (int index = 0; index < items.Length; index++)
        {
            CardModel item = items[index];
            (string Symbol, string BasketId) key = (item.Symbol, item.Basket?.BasketId ?? "");
            if (!_cards.TryGetValue(key, out CardEntry? card))
            {
                card = new(item.Symbol);
                _cards.Add(key, card);
            }

            // Moves a card only when it is out of place; a new card has position -1 and is just
            // inserted. Earlier slots are already final, so removing a card further down and
            // inserting it at index keeps them in place.
            int position = _rows.Children.IndexOf(card.View);
            if (position != index)
            {
                if (position >= 0)
                    _rows.Children.RemoveAt(position);
                _rows.Children.Insert(index, card.View);
            }

            int? digits = _state.BasketPricePrecision(item.Symbol);
            // The summary is refreshed on every render so live figures update even when the
            // details are kept.
            card.Summary.Update(item.Basket, item.Exposure, digits, _state.AccountCurrency, preferBasketValuation: true);
            bool canChange = _state.CanChangeBaskets;
            // A new card's CanChange is null and never equals a bool, so its details are always
            // built on the first pass.
            if (Equals(card.Basket, item.Basket) && card.CanChange == canChange && card.PricePrecision == digits)
                continue;

            // Child 0 is the summary and child 1, when present, is the detail section being
            // replaced.
            if (card.Inner.Children.Count > 1)
                card.Inner.Children.RemoveAt(1);
            card.Inner.Children.Add(BuildCardDetails(item, digits, canChange));
            card.Basket = item.Basket;
            card.CanChange = canChange;
            card.PricePrecision = digits;
        }

        // The empty state stays hidden while baskets are loading, so "No baskets yet" does not
        // flash before data arrives.
        bool showEmpty = items.Length == 0 && !_state.BasketBusy;
        _empty.Visibility = showEmpty ? Visibility.Visible : Visibility.Collapsed;
        if (showEmpty && _rows.Children.IndexOf(_empty) < 0)
            _rows.Children.Add(_empty);
    }

    /// <summary>
    /// Pairs a symbol with an optional basket and exposure; a null basket marks an exposure-only
    /// card.
    /// </summary>
    private sealed record CardModel(string Symbol, BasketState? Basket, SymbolExposure? Exposure);

    /// <summary>
    /// Caches the inputs last used to build the details, so Render can tell when a rebuild is
    /// needed.
    /// </summary>
    private sealed class CardEntry
    {
        internal CardEntry(string symbol)
        {
            // The summary's own background, border and corners are cleared so the outer card draws
            // the only frame.
            Summary = new BasketSummaryCard(symbol, null);
            Summary.View.Background = new SolidColorBrush(Colors.Transparent);
            Summary.View.BorderThickness = new(0);
            Summary.View.CornerRadius = new(0);
            Inner.Children.Add(Summary.View);
            View = ClassicUi.Card(Inner, new Thickness(0));
            View.MinWidth = 560;
        }

        internal StackPanel Inner { get; } = new();
        internal BasketSummaryCard Summary { get; }
        internal Border View { get; }
        internal BasketState? Basket { get; set; }
        internal bool? CanChange { get; set; }
        internal int? PricePrecision { get; set; }
    }

    private FrameworkElement BuildCardDetails(CardModel item, int? digits, bool canChange)
    {
        StackPanel details = new()
        {
            Spacing = 8,
            Padding = new(12, 9, 12, 10),
            BorderBrush = ClassicUi.Brush("MxDivider"),
            BorderThickness = new(0, 1, 0, 0)
        };
        // Cards without a basket rule get a short note and a create button instead of levels and
        // legs.
        if (item.Basket?.Rule is not BasketRule rule)
        {
            Grid noBasket = new() { ColumnSpacing = 10 };
            noBasket.ColumnDefinitions.Add(new());
            noBasket.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            noBasket.Children.Add(ClassicUi.Text("No basket on this symbol. Its positions close one by one at their own levels.", 12, false, "MxSecondaryText", false));
            var createBasket = ClassicUi.PlainButton("Create basket…", icon: "plus");
            createBasket.IsEnabled = canChange;
            // Passes the card's symbol so the dialog preselects it.
            createBasket.Click += async (_, _) => await EditBasket(null, item.Symbol);
            Grid.SetColumn(createBasket, 1);
            noBasket.Children.Add(createBasket);
            details.Children.Add(noBasket);
            return details;
        }
        BasketState basket = item.Basket;
        // Shows the basket's last server error as a tinted banner above the levels.
        if (basket.LastError.Length > 0)
            details.Children.Add(new Border { Padding = new(9, 5, 9, 6), CornerRadius = new(4), Background = ClassicUi.Tint("MxLoss", 28), Child = ClassicUi.Text(basket.LastError, 12, false, "MxPrimaryText", true) });
        (string Name, string Value, string Display)[] levels = new (string Name, string Value, string Display)[]
        {
            ("Close above", rule.CloseAbovePrice, BasketDisplay.Price(rule.CloseAbovePrice, digits)),
            ("Close below", rule.CloseBelowPrice, BasketDisplay.Price(rule.CloseBelowPrice, digits)),
            ("Profit target", rule.TakeProfitMoney, MoneyDisplay.DisplayMoney2(rule.TakeProfitMoney)),
            ("Loss limit", rule.StopLossMoney, MoneyDisplay.DisplayMoney2(rule.StopLossMoney)),
            ("Trail points", rule.TrailingDistance, MoneyDisplay.DisplayFixedDecimal(rule.TrailingDistance, 0)),
            ("Trailing stop", basket.TrailingStopPrice, BasketDisplay.Price(basket.TrailingStopPrice, digits)),
            ("Profit reference", basket.TakeProfitReferencePrice, BasketDisplay.Price(basket.TakeProfitReferencePrice, digits)),
            ("Loss reference", basket.StopLossReferencePrice, BasketDisplay.Price(basket.StopLossReferencePrice, digits))
        }.Where(level => DecimalStringOrder.Compare(level.Value, "0") is not null and not 0).ToArray();

        // Level entries are kept only when DecimalStringOrder.Compare against "0" returns a
        // non-null, non-zero result, so a trailing distance of "0", for example, is not shown.
        // Levels fill the star column and the actions take an auto-width column.
        Grid summary = new() { ColumnSpacing = 12 };
        summary.ColumnDefinitions.Add(new());
        summary.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        StackPanel levelPanel = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 22,
            VerticalAlignment = VerticalAlignment.Center
        };
        foreach ((string name, _, string display) in levels)
        {
            StackPanel level = new() { Spacing = 1 };
            level.Children.Add(ClassicUi.Caption(name));
            level.Children.Add(ClassicUi.Text(display, 12, true, "MxPrimaryText", false));
            levelPanel.Children.Add(level);
        }
        // Keeps the row from being blank when every level was filtered out.
        if (levels.Length == 0)
            levelPanel.Children.Add(ClassicUi.Text("No levels set.", 12, false, "MxSecondaryText", false));
        summary.Children.Add(levelPanel);
        // Edit, delete and close actions appear only when BasketRules allows editing; they are
        // still disabled without change permission.
        if (BasketRules.IsEditable(basket))
        {
            StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            var edit = ClassicUi.RowAction("Edit…");
            edit.IsEnabled = canChange;
            edit.Click += async (_, _) => await EditBasket(basket);
            actions.Children.Add(edit);
            var delete = ClassicUi.RowAction("Delete…");
            delete.IsEnabled = canChange;
            delete.Click += async (_, _) => await ConfirmBasketAction(basket, false);
            actions.Children.Add(delete);
            var close = ClassicUi.RowAction("Close positions…", null, "MxLoss");
            close.IsEnabled = canChange;
            close.Click += async (_, _) => await ConfirmBasketAction(basket, true);
            actions.Children.Add(close);
            Grid.SetColumn(actions, 1);
            summary.Children.Add(actions);
        }
        details.Children.Add(summary);

        if (basket.Legs.Count > 0)
        {
            // Fixed widths for position id and status; fills take the rest of the row.
            GridLength[] columns = { new(150), new(100), new(1, GridUnitType.Star) };
            StackPanel legs = new();
            legs.Children.Add(ClassicUi.ColumnHeader(columns, "Position", "Close", "Fills"));
            foreach (BasketLegOutcome leg in basket.Legs)
            {
                // Each fill is formatted as volume @ price and joined with commas.
                string fills = string.Join(", ", leg.Fills.Select(fill => $"{BasketDisplay.Lots(fill.Volume)} @ {BasketDisplay.Price(fill.Price, digits)}"));
                (string text, string color) = leg.Status switch
                {
                    "CLOSED" => ("Closed", "MxDemoGreen"),
                    "ERROR" => ("Failed", "MxLoss"),
                    "DISPATCHED" => ("Sent", "MxPendingAmber"),
                    "PENDING" => ("Waiting", "MxPendingAmber"),
                    _ => (leg.Status, "MxTertiaryText")
                };
                // The third column shows the leg error in the loss colour, otherwise the fills,
                // otherwise a dash.
                Grid row = ClassicUi.TableRow(columns,
                    ClassicUi.Text(leg.PositionId, 12, false, "MxSecondaryText", false),
                    ClassicUi.StatusPill(text, color),
                    ClassicUi.Text(leg.Error.Length > 0 ? leg.Error : fills.Length > 0 ? fills : "—", 12, false, leg.Error.Length > 0 ? "MxLoss" : "MxPrimaryText", false));
                legs.Children.Add(row);
            }
            details.Children.Add(ClassicUi.Box(legs, 0));
        }
        return details;
    }

    private async Task EditBasket(BasketState? existing, string? requestedSymbol = null)
    {
        // Recorded so that a save or action is refused if the session changes while the dialog is
        // open.
        ulong generation = _state.ChartSessionGeneration;
        BasketRule? prior = existing?.Rule;
        // Candidate symbols are the distinct position symbols, sorted.
        string[] symbols = _state.Positions.Select(position => position.Symbol).Distinct().Order().ToArray();
        ComboBox symbol = ClassicUi.Combo();
        // Editing locks the symbol to the existing rule's symbol.
        symbol.ItemsSource = prior is not null ? new[] { prior.SymbolId } : symbols;
        symbol.IsEnabled = prior is null;
        symbol.SelectedItem = prior?.SymbolId ?? requestedSymbol ?? _preferredSymbol;
        // If the requested symbol is not in the list, the first entry is selected instead.
        if (symbol.SelectedIndex < 0) symbol.SelectedIndex = 0;
        CheckBox includeNew = new() { Content = "Include new positions on this symbol", IsChecked = prior?.IncludeNew ?? true, FontSize = 12 };
        ComboBox upper = ClassicUi.Combo();
        upper.ItemsSource = new[] { "Close above price", "Profit target (money)" };
        // Money mode is chosen when the prior rule has a non-empty profit target; with no prior
        // rule the comparison yields null, so price mode is used.
        upper.SelectedIndex = prior?.TakeProfitMoney.Length > 0 == true ? 1 : 0;
        ComboBox lower = ClassicUi.Combo();
        lower.ItemsSource = new[] { "Close below price", "Loss limit (money)" };
        lower.SelectedIndex = prior?.StopLossMoney.Length > 0 == true ? 1 : 0;
        // Each input is prefilled from whichever field matches its selected mode.
        var above = ClassicUi.Input(upper.SelectedIndex == 1 ? prior?.TakeProfitMoney ?? "" : prior?.CloseAbovePrice ?? "", "Level");
        var below = ClassicUi.Input(lower.SelectedIndex == 1 ? prior?.StopLossMoney ?? "" : prior?.CloseBelowPrice ?? "", "Level");
        // A stored distance of "0" shows as empty with the "Off" placeholder.
        var trailing = ClassicUi.Input(prior?.TrailingDistance == "0" ? "" : prior?.TrailingDistance ?? "", "Off");
        var error = ClassicUi.Text("", 12, false, "MxLoss", true);

        static Grid Line(ComboBox kind, TextBox value)
        {
            Grid grid = new() { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new() { Width = new(1.3, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new());
            grid.Children.Add(kind);
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
            return grid;
        }

        StackPanel content = new() { Spacing = 8, MinWidth = 400 };
        content.Children.Add(ClassicUi.FieldRow("Symbol", symbol, 110, null));
        content.Children.Add(ClassicUi.FieldRow("", includeNew, 110, null));
        content.Children.Add(ClassicUi.FieldRow("Upper target", Line(upper, above), 110, null));
        content.Children.Add(ClassicUi.FieldRow("Lower target", Line(lower, below), 110, null));
        content.Children.Add(ClassicUi.FieldRow("Trailing", trailing, 110, ClassicUi.Caption("points")));
        content.Children.Add(ClassicUi.Box(ClassicUi.Body($"Targets in money use the account currency, {_state.AccountCurrency}. The server closes every position in the basket when a level is reached."), 10));
        content.Children.Add(error);
        ContentDialog dialog = Dialog(existing is null ? "New basket" : "Edit basket",
            new ScrollViewer { Content = content, MaxHeight = 440 }, "Save basket");
        // Closing is cancelled by default so validation and save errors keep the dialog open; it
        // is allowed only after SaveBasket succeeds.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            args.Cancel = true;
            // A changed generation means the session moved on while the dialog was open, so the
            // choice may not belong to the current account.
            if (symbol.SelectedItem is not string selectedSymbol || generation != _state.ChartSessionGeneration)
            {
                error.Text = "Choose a symbol on the current account.";
                return;
            }
            BasketRule rule = new()
            {
                SymbolId = selectedSymbol,
                IncludeNew = includeNew.IsChecked == true,
                TrailingDistance = trailing.Text.Trim()
            };
            // Editing carries over the prior rule's position ids.
            if (prior is not null)
                rule.PositionIds.AddRange(prior.PositionIds);
            // Only the field for the selected mode is set; the other field of the pair is left at
            // its default.
            if (upper.SelectedIndex == 1)
                rule.TakeProfitMoney = above.Text.Trim();
            else
                rule.CloseAbovePrice = above.Text.Trim();
            if (lower.SelectedIndex == 1)
                rule.StopLossMoney = below.Text.Trim();
            else
                rule.CloseBelowPrice = below.Text.Trim();
            string? validation = BasketRules.Validate(rule);
            if (validation is not null)
            {
                error.Text = validation;
                return;
            }
            // SaveBasket returning false is reported as stale data needing a refresh.
            if (!_state.SaveBasket(rule, existing))
            {
                error.Text = "Refresh the basket before making changes.";
                return;
            }
            args.Cancel = false;
        };
        await dialog.ShowAsync();
    }

    private async Task ConfirmBasketAction(BasketState basket, bool close)
    {
        // Recorded before the await so a confirmation given after a session change is ignored.
        ulong generation = _state.ChartSessionGeneration;
        string message = close
            ? $"Ask the broker to close every position in the {basket.Rule?.SymbolId} basket?"
            : "Delete this basket's protection rules? The positions stay open.";
        var result = await Dialog(close ? "Close basket positions" : "Delete basket",
            ClassicUi.Body(message), close ? "Close positions" : "Delete basket").ShowAsync();
        // Acts only on the primary button and only if the session is unchanged.
        if (result == ContentDialogResult.Primary && generation == _state.ChartSessionGeneration)
            _state.DeleteOrCloseBasket(basket, close);
    }

    /// <summary>
    /// XamlRoot and theme come from the window root, so the dialog opens over this window and
    /// matches its theme.
    /// </summary>
    private ContentDialog Dialog(string title, object content, string action) => new()
    {
        XamlRoot = _root.XamlRoot,
        RequestedTheme = _root.ActualTheme,
        Title = title,
        DefaultButton = ContentDialogButton.Primary,
        Content = content,
        PrimaryButtonText = action,
        CloseButtonText = "Cancel"
    };

    /// <summary>
    /// Maps server basket statuses to display text; TRIGGERED and CLOSING share one label and
    /// unknown statuses pass through unchanged.
    /// </summary>
    internal static string BasketStatusLabel(string status) => status switch
    {
        "ACTIVE" => "Active",
        "TRIGGERED" or "CLOSING" => "Closing",
        "CLOSED" => "Closed",
        "ERROR" => "Needs review",
        _ => status
    };
}
