/*
 * Shows one floating card per quick-trade entry held by a TerminalState, each card with sell and
 * buy price buttons, a volume box with steppers, a spread label and a status line. Initialize
 * wires the panel to the state. A change to the card list goes through Rebuild, which keeps the
 * existing views when the card sequence is unchanged and otherwise recreates them all. Other state
 * changes, and quotes for a card's symbol, go through Refresh, which rereads prices, enablement
 * and status for that card. Cards sit in a grid unless a drag has stored an X/Y on the card, and
 * every position is clamped inside the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using JalroLia.State;
using Windows.Foundation;

namespace JalroLia;

public sealed class ChartQuickTradePanel : Canvas
{
    /// <summary>
    /// Used both as each card's fixed width and in PositionCards for the column count and the
    /// right-edge clamp.
    /// </summary>
    private const double CardWidth = 266;
    private const double Gap = 8;

    private TerminalState? _state;
    /// <summary>
    /// Kept in the same order as the state's cards and as Children, so index-based grid placement
    /// matches the card order.
    /// </summary>
    private readonly List<CardView> _views = [];

    /// <summary>
    /// Refresh dereferences _state with !, so this must run before any of the handlers below can
    /// fire; the closing Rebuild builds views for the cards already present.
    /// </summary>
    internal void Initialize(TerminalState state)
    {
        _state = state;
        // A resize reflows grid slots and re-clamps dragged cards to the new bounds.
        SizeChanged += (_, _) => PositionCards();
        state.PropertyChanged += (_, args) =>
        {
            switch (args.PropertyName)
            {
                // The list may have gained or lost cards, so it goes through Rebuild rather than a
                // plain refresh.
                case nameof(TerminalState.QuickTradeCards):
                    Rebuild();
                    break;
                case nameof(TerminalState.TicketSubmissionBlocked):
                case nameof(TerminalState.IsConnectedForTrading):
                case nameof(TerminalState.SessionStatus):
                // A card's own status line (SetQuickTradeStatus raises "Status").
                case nameof(QuickTradeCard.Status):
                    // These only affect prices, button enablement and status text, so the existing
                    // views are refreshed in place.
                    RefreshCards();
                    break;
            }
        };
        // Only cards whose symbol matches the quote are redrawn.
        state.ShapedQuote += quote =>
        {
            foreach (var view in _views.Where(view => view.Card.SymbolId == quote.SymbolId))
                Refresh(view);
        };
        Rebuild();
    }

    private void Rebuild()
    {
        // When quick trade is hidden or there is no state, the empty list makes Rebuild remove
        // every card.
        var cards = _state?.ShowsQuickTrade == true ? _state.QuickTradeCards : [];
        // SequenceEqual compares the cards in order, so the same cards in the same order keep
        // their existing controls and are only refreshed.
        if (_views.Select(view => view.Card).SequenceEqual(cards))
        {
            RefreshCards();
            return;
        }
        // Any difference tears down all views and builds them again from scratch.
        Children.Clear();
        _views.Clear();
        foreach (var card in cards)
        {
            var view = BuildCard(card);
            _views.Add(view);
            Children.Add(view.Root);
        }
        RefreshCards();
        // New roots need a Canvas position, which is set only after they are added.
        PositionCards();
    }

    private CardView BuildCard(QuickTradeCard card)
    {
        var symbol = new TextBlock { Text = card.SymbolId, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Brush("MxSecondaryText"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0) };
        var remove = new Button { Content = new Ico { Kind = "x", FontSize = 11 }, Style = (Style)Application.Current.Resources["MxRowAction"], Height = 18, MinWidth = 18 };
        AutomationProperties.SetName(remove, $"Remove {card.SymbolId} quick trade");
        // The card is only removed from the state here; its view goes away through the
        // QuickTradeCards notification that leads to Rebuild.
        remove.Click += (_, _) => _state?.RemoveQuickTradeCard(card);
        var title = new Grid();
        title.ColumnDefinitions.Add(new ColumnDefinition());
        title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        remove.SetValue(Grid.ColumnProperty, 1);
        title.Children.Add(symbol);
        title.Children.Add(remove);

        var sell = PriceButton("SELL", card, out var bid);
        var buy = PriceButton("BUY", card, out var ask);
        var volume = new TextBox
        {
            Text = card.Volume,
            FontFamily = new FontFamily("Segoe UI Variable Text"), // sans so that no keycap glyph follows any decimal point
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Left,
            MinWidth = 44,
            MaxWidth = 56,
            MinHeight = 24,
            Padding = new Thickness(2, 3, 2, 3),
            BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent),
        };
        AutomationProperties.SetName(volume, $"Quick trade volume for {card.SymbolId}");

        Button StepButton(string label, bool increase)
        {
            var button = new Button
            {
                Content = label,
                Style = (Style)Application.Current.Resources["MxRowAction"],
                Height = 24,
                MinWidth = 18,
                Padding = new Thickness(3, 0, 3, 0),
            };
            AutomationProperties.SetName(button, increase ? "Increase volume" : "Decrease volume");
            // Setting Text fires the TextChanged handler below, so a step also updates the state
            // and the prices.
            button.Click += (_, _) => volume.Text = QuickTradeVolume.Step(volume.Text, increase);
            return button;
        }

        // Three columns: sell fills the left, the volume block is sized to fit in the middle, and
        // buy fills the right; LeftToRight keeps sell on the left whatever flow direction is
        // inherited.
        var volumeSlot = new Grid { FlowDirection = FlowDirection.LeftToRight, Height = 40 };
        volumeSlot.ColumnDefinitions.Add(new ColumnDefinition());
        volumeSlot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        volumeSlot.ColumnDefinitions.Add(new ColumnDefinition());
        var volumeGroup = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        volumeGroup.Children.Add(StepButton("−", false));
        volumeGroup.Children.Add(volume);
        volumeGroup.Children.Add(StepButton("+", true));
        var volumeBorder = new Border
        {
            Child = volumeGroup,
            BorderBrush = Brush("MxInputBorder"),
            BorderThickness = new Thickness(1, 0, 1, 0),
        };
        volumeBorder.SetValue(Grid.ColumnProperty, 1);
        buy.SetValue(Grid.ColumnProperty, 2);
        volumeSlot.Children.Add(sell);
        volumeSlot.Children.Add(volumeBorder);
        volumeSlot.Children.Add(buy);

        var spread = new TextBlock { FontSize = 10, Foreground = Brush("MxTertiaryText"), VerticalAlignment = VerticalAlignment.Center };
        spread.SetValue(Grid.ColumnProperty, 1);
        title.Children.Add(spread);
        // Inserting an Auto column at index 1 places the spread between the symbol and the remove
        // button, which is moved to the new third column on the next line.
        title.ColumnDefinitions.Insert(1, new ColumnDefinition { Width = GridLength.Auto });
        remove.SetValue(Grid.ColumnProperty, 2);
        title.Padding = new Thickness(6, 2, 2, 0);
        title.ColumnSpacing = 6;

        var status = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 0, 6, 4) };
        var separator = new Border { Child = volumeSlot, BorderBrush = Brush("MxInputBorder"), BorderThickness = new Thickness(0, 1, 0, 0) };
        var stack = new StackPanel { Spacing = 0 };
        stack.Children.Add(title);
        stack.Children.Add(separator);
        stack.Children.Add(status);
        var root = new Border
        {
            Width = CardWidth,
            Padding = new Thickness(0),
            Background = Brush("MxPanel"),
            BorderBrush = Brush("MxInputBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = stack,
        };
        // Holds the controls Refresh updates, so no tree search is needed later.
        var view = new CardView(card, root, sell, buy, bid, ask, spread, status);
        volume.TextChanged += (_, _) =>
        {
            // Every edit is passed to the state as raw text, and Refresh then re-evaluates whether
            // this card can trade.
            _state?.SetQuickTradeVolume(card, volume.Text);
            Refresh(view);
        };
        AttachDrag(symbol, root, card);
        // A card's height is known only after layout, so a size change repositions cards and lets
        // the bottom clamp use the real height.
        root.SizeChanged += (_, _) => PositionCards();
        return view;
    }

    /// Triangle labels: a side's word at the outer corner, price beneath next to the volume.
    private Button PriceButton(string side, QuickTradeCard card, out TextBlock value)
    {
        // Only the exact string "SELL" selects the sell styling; any other side is laid out and
        // coloured as buy.
        var sell = side == "SELL";
        var outerAlignment = sell ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        value = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI Variable Text"), // sans: Cascadia's keycap 2/3 glyphs read as a box after the decimal point
            FontWeight = FontWeights.SemiBold, Foreground = Brush("MxPrimaryText"),
            HorizontalAlignment = outerAlignment, LineHeight = 18,
        };
        var stack = new StackPanel { HorizontalAlignment = outerAlignment };
        stack.Children.Add(new TextBlock
        {
            Text = side, FontSize = 10, FontWeight = FontWeights.Bold, CharacterSpacing = 40,
            Foreground = Brush(sell ? "MxLoss" : "MxProfit"), HorizontalAlignment = outerAlignment,
        });
        stack.Children.Add(value);
        var button = new Button { Content = stack };
        button.Padding = new Thickness(8, 0, 8, 0);
        button.Height = 40;
        button.CornerRadius = new CornerRadius(0);
        button.BorderThickness = new Thickness(0);
        button.Background = new SolidColorBrush(Colors.Transparent);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = outerAlignment;
        // Flat like the volume steppers, with each side's existing hover and pressed tints.
        var flat = new SolidColorBrush(Colors.Transparent);
        // These keys are overridden on this button's own resources only, so other buttons keep the
        // theme's brushes.
        button.Resources["ButtonBackground"] = flat;
        button.Resources["ButtonBackgroundPointerOver"] = Brush(sell ? "MxSellHover" : "MxBuyHover");
        button.Resources["ButtonBackgroundPressed"] = Brush(sell ? "MxSellPressed" : "MxBuyPressed");
        button.Resources["ButtonBackgroundDisabled"] = flat;
        AutomationProperties.SetName(button, sell ? $"Sell {card.SymbolId} at bid" : $"Buy {card.SymbolId} at ask");
        // The side label itself is what the state receives as the trade side.
        button.Click += (_, _) => _state?.SubmitQuickTrade(card, side);
        return button;
    }

    private void RefreshCards()
    {
        foreach (var view in _views)
            Refresh(view);
    }

    private void Refresh(CardView view)
    {
        var row = _state!.QuickTradePrice(view.Card);
        SetPrice(view.Bid, row.Bid);
        SetPrice(view.Ask, row.Ask);
        // Both sides share one flag, so a card can never have just one side enabled.
        view.Sell.IsEnabled = view.Buy.IsEnabled = _state.CanQuickTrade(view.Card);
        view.Spread.Text = $"spr {row.Spread}";
        view.Status.Text = view.Card.Status;
        // An empty status collapses the line, which shrinks the card and triggers repositioning
        // through its SizeChanged handler.
        view.Status.Visibility = view.Card.Status.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// The last two digits render larger than the leading figures.
    private static void SetPrice(TextBlock label, string price)
    {
        // Skips rebuilding the runs when the shown text already equals the price.
        if (label.Text == price) return;
        label.Inlines.Clear();
        // For "1.08342" (length 7) split is 5, giving "1.083" at size 11 and "42" at size 17; for
        // a one-character price split is 0, so the whole price is large.
        var split = Math.Max(0, price.Length - 2);
        label.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = price[..split], FontSize = 11 });
        label.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = price[split..], FontSize = 17 });
    }

    private static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Only cards that have been laid out (non-zero height) report bounds, given in this panel's
    /// coordinates.
    /// </summary>
    internal IReadOnlyList<Rect> CardBounds() =>
        _views.Where(view => view.Root.ActualHeight > 0)
            .Select(view => new Rect(Canvas.GetLeft(view.Root), Canvas.GetTop(view.Root), view.Root.ActualWidth, view.Root.ActualHeight))
            .ToList();

    private void PositionCards()
    {
        // Example: width 560 gives (560 - 8) / 274 = 2.01, so 2 columns; any width under 282 gives
        // 0, which is raised to 1.
        var columns = Math.Max(1, (int)((ActualWidth - Gap) / (CardWidth + Gap)));
        for (var index = 0; index < _views.Count; index++)
        {
            var card = _views[index].Card;
            // A card with stored X/Y keeps it; otherwise, with 2 columns, index 3 lands at x = 8 +
            // 1 × 274 = 282 and y = 8 + 1 × 118 = 126.
            var x = card.X ?? Gap + index % columns * (CardWidth + Gap);
            var y = card.Y ?? Gap + index / columns * 118;
            // Only the displayed position is clamped; the card's stored X/Y stays as set by the
            // drag. If the panel is narrower than a card, the upper bound falls to 0 and the card
            // sits at the left edge.
            Canvas.SetLeft(_views[index].Root, Math.Clamp(x, 0, Math.Max(0, ActualWidth - CardWidth)));
            Canvas.SetTop(_views[index].Root, Math.Clamp(y, 0, Math.Max(0, ActualHeight - _views[index].Root.ActualHeight)));
        }
    }

    /// The symbol label is the handle: dragging it moves the whole floating card.
    private void AttachDrag(UIElement handle, Border root, QuickTradeCard card)
    {
        // Shared by the handlers below; a value means a drag is in progress and records where the
        // card was grabbed.
        Point? pointerOffset = null;
        handle.PointerPressed += (_, args) =>
        {
            // A drag starts only on a left press that also captures the pointer, so moves outside
            // the label still reach this handle.
            if (!args.GetCurrentPoint(handle).Properties.IsLeftButtonPressed || !handle.CapturePointer(args.Pointer))
                return;
            var point = args.GetCurrentPoint(this).Position;
            // The offset from the card's top-left keeps the grabbed point under the pointer, so
            // the card does not jump when the drag starts.
            pointerOffset = new Point(point.X - Canvas.GetLeft(root), point.Y - Canvas.GetTop(root));
            args.Handled = true;
        };
        handle.PointerMoved += (_, args) =>
        {
            if (pointerOffset is not { } offset)
                return;
            var point = args.GetCurrentPoint(this).Position;
            // Storing the position on the card makes later reflows keep it instead of using its
            // grid slot.
            card.X = point.X - offset.X;
            card.Y = point.Y - offset.Y;
            PositionCards();
            args.Handled = true;
        };
        handle.PointerReleased += (_, args) => handle.ReleasePointerCapture(args.Pointer);
        // Clearing here ends the drag both on a normal release and on any other loss of capture.
        handle.PointerCaptureLost += (_, _) => pointerOffset = null;
    }

    private sealed record CardView(QuickTradeCard Card, Border Root, Button Sell, Button Buy, TextBlock Bid, TextBlock Ask, TextBlock Spread, TextBlock Status);
}
