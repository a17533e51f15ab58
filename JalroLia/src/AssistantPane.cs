/*
 * Shows the assistant conversation held in TerminalState and hands typed or suggested text back to
 * it. Initialize stores the state, subscribes to its message collection and status properties, and
 * builds the first view. Until it is called, every handler returns early because there is no
 * state. Refresh rebuilds the whole transcript and ends with RefreshStatus, which sets the status
 * line and the Send and Clear buttons. Card property changes are collapsed into one later Refresh
 * through the dispatcher queue.
 */
using System.Collections.Generic;
using System.Linq;
using JalroLia.State;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace JalroLia;

/// <summary>
/// The Sylerex AI pane: the chat transcript with the assistant's trade cards, the suggestion
/// chips while the transcript is empty, and the input line. Everything it shows and sends goes
/// through TerminalState's Assistant members.
/// </summary>
public sealed class AssistantPane : UserControl
{
    private readonly StackPanel _transcript = new() { Spacing = 8, Padding = new Thickness(10, 8, 10, 8) };
    private readonly ScrollViewer _scroll;
    private readonly TextBlock _status = ClassicUi.Text("", 11, false, "MxSecondaryText", wrap: true);
    private readonly TextBox _input = ClassicUi.Input("", "Ask Sylerex AI");
    private readonly Button _send = ClassicUi.AccentButton("Send");
    private readonly Button _clear;
    /// <summary>Cards whose placement changes rebuild the transcript; each is subscribed once.</summary>
    private readonly HashSet<AssistantOrderCard> _watched = [];
    private TerminalState? _state;
    /// <summary>
    /// Starts at -1, which no message count can equal, so the first Refresh counts as a change and
    /// scrolls even when the transcript is empty.
    /// </summary>
    private int _shownCount = -1;
    /// <summary>
    /// True while a rebuild waits on the dispatcher queue, so further card notifications add
    /// nothing until it runs.
    /// </summary>
    private bool _refreshQueued;

    public AssistantPane()
    {
        // Built here rather than in a field initializer because its lambda reads the instance
        // field _state.
        _clear = ClassicUi.ToolButton("trash", "", () => _state?.AssistantClearTranscript(), "Clear conversation");
        var frame = new Grid { Background = ClassicUi.Brush("MxPanel") };
        frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The only star row, so the transcript takes whatever height the other rows leave.
        frame.RowDefinitions.Add(new RowDefinition());
        frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        frame.Children.Add(ClassicUi.PaneHeader("Sylerex AI", "", _clear));
        _scroll = ClassicUi.Scroll(_transcript);
        Place(_scroll, 1);
        _status.Margin = new Thickness(10, 2, 10, 4);
        Place(_status, 2);

        var inputRow = new Grid { ColumnSpacing = 6, Padding = new Thickness(10, 6, 10, 10) };
        inputRow.ColumnDefinitions.Add(new ColumnDefinition());
        inputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _input.TextWrapping = TextWrapping.Wrap;
        _input.MaxHeight = 120;
        AutomationProperties.SetName(_input, "Message to Sylerex AI");
        // Enter sends; Shift+Enter is left to the box.
        _input.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter || Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
                    .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)) return;
            // Marking the key handled stops the box from also inserting a line break for a plain
            // Enter.
            e.Handled = true;
            Send(_input.Text);
        };
        // Send is enabled only for non-blank text, so each edit re-evaluates it.
        _input.TextChanged += (_, _) => RefreshStatus();
        _send.Click += (_, _) => Send(_input.Text);
        _send.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetColumn(_send, 1);
        inputRow.Children.Add(_input);
        inputRow.Children.Add(_send);
        Place(inputRow, 3);
        Content = frame;

        void Place(FrameworkElement element, int row) { Grid.SetRow(element, row); frame.Children.Add(element); }
    }

    public void Initialize(TerminalState state)
    {
        _state = state;
        state.AssistantMessages.CollectionChanged += (_, _) => Refresh();
        state.PropertyChanged += (_, e) =>
        {
            // Other state properties are ignored here; these two are the only ones the status line
            // and buttons read.
            if (e.PropertyName is nameof(TerminalState.AssistantThinking) or nameof(TerminalState.AssistantErrorText))
                RefreshStatus();
        };
        Refresh();
    }

    // The text box is emptied only when the turn joined the transcript; a refused send (signed
    // out, a turn still in flight) keeps it for another try.
    private void Send(string text)
    {
        if (_state is null) return;
        // The count tells whether AssistantSend appended a turn: with 4 turns before and 5 after,
        // the box is cleared; 4 after means the send was refused.
        var before = _state.AssistantMessages.Count;
        _state.AssistantSend(text);
        if (_state.AssistantMessages.Count > before) _input.Text = "";
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        if (_state is null) return;
        // Thinking wins over any error text, and a null error shows as an empty line.
        _status.Text = _state.AssistantThinking ? "Sylerex AI is thinking…" : _state.AssistantErrorText ?? "";
        // The loss colour is used only when an error is shown, so the thinking text keeps the
        // secondary colour even if an error text is still set.
        _status.Foreground = ClassicUi.Brush(_state.AssistantErrorText is { Length: > 0 } && !_state.AssistantThinking
            ? "MxLoss" : "MxSecondaryText");
        _status.Visibility = _status.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Blank input such as "   " trims to length 0 and disables Send.
        _send.IsEnabled = !_state.AssistantThinking && _input.Text.Trim().Length > 0;
        _clear.IsEnabled = _state.AssistantMessages.Count > 0;
    }

    // The whole transcript is rebuilt on every change; it holds at most the stored turns.
    private void Refresh()
    {
        if (_state is null) return;
        var messages = _state.AssistantMessages;
        // Old bubbles and cards are dropped, but card subscriptions live on in _watched, so
        // rebuilding never subscribes a card twice.
        _transcript.Children.Clear();
        if (messages.Count == 0)
        {
            _transcript.Children.Add(ClassicUi.Body("Ask about your account, positions or prices. Trades the assistant proposes appear as cards to review and place."));
            foreach (var suggestion in TerminalState.AssistantSuggestions)
            {
                // A chip sends its suggestion text directly and leaves the input box untouched.
                var chip = ClassicUi.PlainButton(suggestion, () => Send(suggestion), "sparkles");
                chip.HorizontalAlignment = HorizontalAlignment.Left;
                _transcript.Children.Add(chip);
            }
        }
        foreach (var message in messages)
        {
            _transcript.Children.Add(Bubble(message));
            if (message.Card is not { } card) continue;
            // HashSet.Add returns false for a card already seen, so each card gets exactly one
            // handler across all rebuilds.
            if (_watched.Add(card)) card.PropertyChanged += (_, _) => QueueRefresh();
            _transcript.Children.Add(CardView(message, card));
        }
        // A new turn scrolls to the end; a card's placement change keeps the reading position.
        if (messages.Count != _shownCount)
        {
            _shownCount = messages.Count;
            // Layout is brought up to date first so ScrollableHeight includes the new children;
            // the final true jumps there without animation.
            _scroll.UpdateLayout();
            _scroll.ChangeView(null, _scroll.ScrollableHeight, null, true);
        }
        RefreshStatus();
    }

    // One placement raises several card notifications; they are folded into one rebuild, after
    // the handler that raised them has returned.
    private void QueueRefresh()
    {
        if (_refreshQueued) return;
        // The flag is cleared inside the callback before rebuilding, so notifications raised later
        // can queue again; if TryEnqueue fails, the flag stays false and the next notification
        // retries.
        _refreshQueued = DispatcherQueue.TryEnqueue(() => { _refreshQueued = false; Refresh(); });
    }

    private static FrameworkElement Bubble(AssistantChatMessage message)
    {
        var stack = new StackPanel { Spacing = 3 };
        stack.Children.Add(ClassicUi.Text(message.Text, 12, false, "MxPrimaryText", wrap: true));
        foreach (var caption in message.ToolCaptions)
            stack.Children.Add(ClassicUi.Caption(caption));
        return new Border
        {
            Child = stack,
            Padding = new Thickness(9, 6, 9, 7),
            CornerRadius = new CornerRadius(6),
            Background = ClassicUi.Brush(message.IsUser ? "MxSurfaceRaised" : "MxSurfaceChip"),
            HorizontalAlignment = message.IsUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = message.IsUser ? new Thickness(32, 0, 0, 0) : new Thickness(0, 0, 32, 0),
        };
    }

    private FrameworkElement CardView(AssistantChatMessage message, AssistantOrderCard card)
    {
        var stack = new StackPanel { Spacing = 4 };
        // Join drops empty parts, so a draft with side "buy", order type "limit", volume "0.10"
        // and symbol "EURUSD" reads "BUY LIMIT 0.10 EURUSD", and the market version reads "BUY
        // 0.10 EURUSD".
        string title = card.Kind switch
        {
            AssistantOrderCard.KindClose => $"Close {Join(card.Symbol, card.TargetId)}",
            AssistantOrderCard.KindModify => $"Modify {Join(card.Symbol, card.TargetId)}",
            AssistantOrderCard.KindCancel => $"Cancel {Join(card.Symbol, card.TargetId)}",
            AssistantOrderCard.KindReport => Join(card.ReportType, card.Period),
            _ => Join(card.Side.ToUpperInvariant(), card.IsMarket ? "" : card.OrderType.ToUpperInvariant(), card.Volume, card.Symbol),
        };
        // Only order drafts take the buy or sell colour; reports and close, modify or cancel cards
        // use the primary text colour.
        stack.Children.Add(ClassicUi.Text(title, 13, true, card.IsReport || !card.IsOrderDraft ? "MxPrimaryText" : card.IsBuy ? "MxBuy" : "MxSell"));
        // Any fact whose value is empty is dropped below, so a blanked value hides the whole row.
        var facts = card.IsReport
            ? new[] { ("Status", card.Status), ("Expires", card.ExpiresAt) }
            : new[]
            {
                ("Price", card.IsOrderDraft && !card.IsMarket ? card.Price : ""),
                ("Volume", card.IsOrderDraft ? "" : card.Kind == AssistantOrderCard.KindClose && card.IsFullClose ? "Whole position" : card.Volume),
                ("Stop loss", card.StopLoss), ("Take profit", card.TakeProfit),
                ("Current price", card.CurrentPrice), ("P/L", card.UnrealizedPnl),
                ("Est. margin", card.EstimatedMargin),
            };
        foreach (var (label, value) in facts.Where(fact => fact.Item2.Length > 0))
            stack.Children.Add(ClassicUi.Text($"{label}: {value}", 12, false, "MxSecondaryText"));
        if (card.Note.Length > 0) stack.Children.Add(ClassicUi.Text(card.Note, 11, false, "MxWarningText", wrap: true));

        if (card.IsReport)
        {
            // A report is informational: the card only links to the asset.
            if (System.Uri.TryCreate(card.ReportUrl, System.UriKind.Absolute, out var url))
                stack.Children.Add(new HyperlinkButton { Content = card.PlacementLabel, NavigateUri = url, Padding = new Thickness(0) });
        }
        else
        {
            // A placed card shows a badge instead of a button; the button places the card by its
            // message id.
            var place = card.Placement == CardPlacement.Placed
                ? (FrameworkElement)ClassicUi.Badge(card.PlacementLabel, "MxProfit")
                : ClassicUi.AccentButton(card.PlacementLabel, () => _state?.AssistantPlaceCard(message.Id));
            // A failed card may be placed again; a placing or placed one may not.
            if (place is Button button)
                button.IsEnabled = card.Placeable && card.Placement is CardPlacement.Idle or CardPlacement.Failed;
            place.HorizontalAlignment = HorizontalAlignment.Left;
            place.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(place);
        }
        // The reason takes the loss colour only after a failed placement.
        if (card.PlacementReason.Length > 0)
            stack.Children.Add(ClassicUi.Text(card.PlacementReason, 11, false,
                card.Placement == CardPlacement.Failed ? "MxLoss" : "MxSecondaryText", wrap: true));
        var view = ClassicUi.Card(stack);
        view.Margin = new Thickness(0, 0, 32, 0);
        return view;
    }

    /// <summary>
    /// Empty parts are skipped, so ("", "Report") gives "Report" with no stray spaces.
    /// </summary>
    private static string Join(params string[] parts) => string.Join(" ", parts.Where(part => part.Length > 0));
}
