/*
 * Builds the modal trade dialogs that sit over the main window: managing an open position (closing
 * all or part of it, or editing its stop, take and trailing distance), placing a market or pending
 * order, and cancelling a pending order. Each builder creates its controls in code, wires them to
 * the window's state object, and returns the dialog without showing it. The position dialog routes
 * every input, quote and state change through one refresh routine that sets the primary button,
 * and it hides only when a per-row trade report says the broker accepted. The position and
 * new-order dialogs subscribe to state events and unsubscribe in their Closed handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalroLia.State;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace JalroLia;

/// <summary>
/// Classic MT-style trade dialogues (modal ContentDialogs over the shell):
///  - Close/Modify: the selected open position with quote, position and protection fields;
///  - New Order:    the full market/pending ticket.
/// </summary>
internal static class TradeDialogs
{
    /// <summary>Close/Partial. The action stays disabled until the volume field parses; the
    /// outcome appears as an InfoBar (pending or broker-confirmed) before closing on
    /// acceptance, and the dialog stays open on failure so the volume / mode can be fixed.</summary>
    internal static ContentDialog BuildClose(MainWindow window, PositionRow row)
        => BuildManagePosition(window, row, TradeDialAction.Close);

    /// <summary>Stop/Take. Opens the specific field that was clicked; Close can be selected
    /// afterwards as the other tab in the same dialogue.</summary>
    internal static ContentDialog BuildModify(
        MainWindow window,
        PositionRow row,
        string? draftStop = null,
        string? draftTake = null,
        TradeDialAction action = TradeDialAction.Modify)
        => BuildManagePosition(window, row, action, draftStop, draftTake);

    /// <summary>
    /// Both public position builders end here; action picks the starting tab and the field that
    /// gets focus, and draftStop / draftTake, when given, replace the row's current levels in the
    /// two level boxes.
    /// </summary>
    private static ContentDialog BuildManagePosition(
        MainWindow window,
        PositionRow row,
        TradeDialAction action,
        string? draftStop = null,
        string? draftTake = null)
    {
        var state = window.State;
        // When the row shows the "—" placeholder the box starts empty, so the "Full volume"
        // placeholder is shown instead of a dash that could never parse.
        var volumeBox = new TextBox
        {
            Text = row.Volume == "—" ? "" : row.Volume,
            PlaceholderText = "Full volume",
            FontSize = 14,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontFamily = new FontFamily("Segoe UI Variable Text")
        };
        AutomationProperties.SetName(volumeBox, "Volume to close");

        var volumeRow = new Grid { ColumnSpacing = 8 };
        volumeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        volumeRow.ColumnDefinitions.Add(new ColumnDefinition());
        volumeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var decrement = new Button { Content = "−" };
        var increment = new Button { Content = "+" };
        AutomationProperties.SetName(decrement, "Decrease volume to close");
        AutomationProperties.SetName(increment, "Increase volume to close");
        // PositionCloseVolume.Step gets the current text and the full position volume, and its
        // result replaces the text, which fires TextChanged and so reruns RefreshActions.
        decrement.Click += (_, _) => volumeBox.Text = PositionCloseVolume.Step(
            volumeBox.Text,
            row.Volume,
            false);
        increment.Click += (_, _) => volumeBox.Text = PositionCloseVolume.Step(
            volumeBox.Text,
            row.Volume,
            true);
        // Only the box and the increment get explicit columns; the decrement stays in column 0 by
        // default, so the star column lets the box stretch between the two Auto-sized buttons.
        Grid.SetColumn(volumeBox, 1);
        Grid.SetColumn(increment, 2);
        volumeRow.Children.Add(decrement);
        volumeRow.Children.Add(volumeBox);
        volumeRow.Children.Add(increment);
        // Filled in by RefreshActions from the wire volume, so it always describes what Close
        // would send.
        var closeSummary = new TextBlock
        {
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var closePanel = new StackPanel { Spacing = 8 };
        closePanel.Children.Add(new TextBlock
        {
            Text = "VOLUME TO CLOSE",
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        closePanel.Children.Add(volumeRow);
        closePanel.Children.Add(closeSummary);

        // The system provides the component's native placeholder padding. We remain
        // responsible only for the outer field height and the component's own padding.
        TextBox LevelBox(string name, string text)
        {
            // Height and MinHeight are both 34 to match the 34-high stepper and Clear buttons
            // beside it, keeping the row aligned.
            var box = new TextBox
            {
                Text = text,
                PlaceholderText = "none",
                FontSize = 16,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                MinHeight = 34,
                Height = 34,
                Padding = new Thickness(6, 5, 6, 4),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FontFamily = new FontFamily("Segoe UI Variable Text")
            };
            AutomationProperties.SetName(box, name);
            return box;
        }
        // Only the exact string "LONG" counts as long here; any other direction value is treated
        // as short when choosing the bid or ask as reference.
        var isLong = row.Direction == "LONG";
        // A draft passed in wins over the row's live level; without one, Editable turns an unset
        // level into a blank box.
        var stopBox = LevelBox("Stop loss", draftStop ?? Editable(row.StopLoss));
        var takeBox = LevelBox("Take profit", draftTake ?? Editable(row.TakeProfit));

        // The draft helper owns both level boxes and gets suggestions for this row lazily through
        // the callback; it is asked through Request when the dialog opens and through Refresh on
        // each matching quote.
        var drafts = new ProtectionDraftFields(
            stopBox,
            takeBox,
            () => state.SuggestedProtection(row));

        // A dash or any value DecimalStringOrder ranks equal to "0" becomes blank, so an unset
        // level shows the "none" placeholder rather than a zero that would be sent back as a
        // level.
        static string Editable(string display) => display == "—" || DecimalStringOrder.Compare(display, "0") == 0
            ? ""
            : display;

        // Live pip distance readouts, refreshed on every quote. Direction is the tradable
        // price: a long exits against the bid, a short against the ask.
        var refreshDistances = new List<Action>();
        // Returns null when the state has no quote for the symbol; every caller checks for that
        // before reading prices.
        WatchRow? CurrentChartQuote() => state.ChartQuote(row.Symbol);

        // A numeric stepper: each press moves the level one quote pip from the tradable
        // reference price.
        Button Stepper(string title, TextBox box, bool up)
        {
            var button = new Button
            {
                Content = up ? "+" : "−",
                Width = 32,
                Height = 34,
                Padding = new Thickness(0),
                FontSize = 16,
                CornerRadius = new CornerRadius(6)
            };
            // Produces names such as "Raise stop loss by one pip" for screen readers.
            AutomationProperties.SetName(button, (up ? "Raise " : "Lower ") + title.ToLowerInvariant() + " by one pip");
            button.Click += (_, _) =>
            {
                // With no quote the press is ignored rather than guessing a reference price.
                var quote = CurrentChartQuote();
                if (quote == null) return;
                // A long position's exit is priced off the bid and a short's off the ask, matching
                // the distance readouts.
                var reference = isLong ? quote.Bid : quote.Ask;
                var moved = ProtectionSuggestion.Nudge(box.Text, reference, quote.PricePrecision, up);
                // A null from Nudge leaves the text untouched; a non-null value fires TextChanged,
                // which updates the distance readout.
                if (moved != null) box.Text = moved;
            };
            return button;
        }

        (string, string)? SuggestedLevels() =>
            state.SuggestedProtection(row);

        // Builds one level card (coloured swatch, caption, live distance, steppers, Clear) and
        // registers its Refresh in refreshDistances so OnQuote can update it later.
        Border Row(
            string title,
            string tone,
            TextBox box)
        {
            var distance = ClassicUi.Text("", 11, false, "MxSecondaryText", false);
            void Refresh()
            {
                var quote = CurrentChartQuote();
                // A missing quote yields a null reference, which leads to an empty readout below
                // instead of an exception.
                var reference = isLong ? quote?.Bid : quote?.Ask;
                var distancePips = quote == null || reference == null
                    ? null
                    : ProtectionSuggestion.PipsBetween(box.Text, reference, quote.PricePrecision);
                // Blank text reads "not set"; text with no quote or no computable distance reads
                // empty; otherwise a long's stop reads like "<n> pips from bid".
                distance.Text = box.Text.Trim().Length == 0
                    ? "not set"
                    : distancePips == null
                        ? ""
                        : distancePips + " pips from " + (isLong ? "bid" : "ask");
            }
            refreshDistances.Add(Refresh);
            // Typing, the steppers and Clear all change Text, so this one handler keeps the
            // readout current for every kind of edit.
            box.TextChanged += (_, _) => Refresh();
            var clear = ClassicUi.Flat(new Button
            {
                Content = "Clear",
                Style = (Style)Application.Current.Resources["MxToolButton"],
                Height = 34,
                Padding = new Thickness(8, 0, 8, 0)
            });
            // A blank level field means no level, matching the "none" placeholder.
            clear.Click += (_, _) => box.Text = "";

            var header = new Grid { ColumnSpacing = 8 };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition());
            var swatch = new Border
            {
                Width = 8,
                Height = 8,
                CornerRadius = new CornerRadius(2),
                Background = ClassicUi.Brush(tone),
                VerticalAlignment = VerticalAlignment.Center
            };
            var caption = ClassicUi.Text(title, 12, true, tone, false);
            distance.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(caption, 1);
            Grid.SetColumn(distance, 2);
            header.Children.Add(swatch);
            header.Children.Add(caption);
            header.Children.Add(distance);

            var steppers = new Grid { ColumnSpacing = 6 };
            steppers.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            steppers.ColumnDefinitions.Add(new ColumnDefinition());
            steppers.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            steppers.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var down = Stepper(title, box, false);
            var up = Stepper(title, box, true);
            Grid.SetColumn(box, 1);
            Grid.SetColumn(up, 2);
            Grid.SetColumn(clear, 3);
            steppers.Children.Add(down);
            steppers.Children.Add(box);
            steppers.Children.Add(up);
            steppers.Children.Add(clear);

            var content = new StackPanel { Spacing = 8 };
            content.Children.Add(header);
            content.Children.Add(steppers);
            // Runs once at build time so the readout is filled before the first quote arrives.
            Refresh();
            return new Border
            {
                Child = content,
                Padding = new Thickness(12, 10, 12, 11),
                CornerRadius = new CornerRadius(8),
                Background = ClassicUi.Brush("MxSurfaceChip"),
                BorderBrush = ClassicUi.Brush("MxInputBorder"),
                BorderThickness = new Thickness(1)
            };
        }

        // Trailing stop — on the same tab as the levels. It keeps the stop a fixed distance
        // behind the price, recalculated by the broker and saved with the position. Blank
        // turns it off; the broker names the minimum below.
        var trailingBox = new TextBox
        {
            Text = DecimalStringOrder.Compare(row.TrailingStopDistance, "0") is > 0 ? row.TrailingStopDistance : "",
            PlaceholderText = "off",
            Width = 76,
            Height = 30,
            MinHeight = 30,
            Padding = new Thickness(6, 4, 6, 3),
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            FontFamily = new FontFamily("Segoe UI Variable Text")
        };
        // The box shows the row's trailing distance only when it ranks above zero; zero or any
        // other value starts blank, which reads as "off".
        AutomationProperties.SetName(trailingBox, "Trailing stop distance in points");

        // Text is set by RefreshActions: a validation notice first, then the broker's active
        // trailing distance, then the broker minimum, and the block collapses when all are empty.
        var trailingStatus = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Foreground = ClassicUi.Brush("MxSecondaryText")
        };

        // Column 0 (star) holds the label and hint, column 1 the distance box, column 2 the
        // "points" unit.
        var trailingGrid = new Grid { ColumnSpacing = 8 };
        trailingGrid.ColumnDefinitions.Add(new ColumnDefinition());
        trailingGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        trailingGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var pointsLabel = ClassicUi.Text("points", 11, false, "MxSecondaryText", false);
        Grid.SetColumn(trailingBox, 1);
        Grid.SetColumn(pointsLabel, 2);
        trailingGrid.Children.Add(new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                ClassicUi.Text("Trailing stop", 12, true, "MxPrimaryText", false),
                ClassicUi.Text("The stop follows the price at this distance. Blank = off.", 11, false, "MxSecondaryText", false)
            }
        });
        trailingGrid.Children.Add(trailingBox);
        trailingGrid.Children.Add(pointsLabel);
        var trailingCard = new Border
        {
            Child = trailingGrid,
            Padding = new Thickness(12, 9, 12, 9),
            CornerRadius = new CornerRadius(8),
            Background = ClassicUi.Brush("MxSurfaceChip"),
            BorderBrush = ClassicUi.Brush("MxInputBorder"),
            BorderThickness = new Thickness(1)
        };

        // The button only fills the two level boxes; nothing is sent until Apply is pressed.
        var suggest = new Button
        {
            Content = "Suggest levels (±0.2 %)",
            FontSize = 11,
            Height = 26,
            Padding = new Thickness(10, 0, 10, 0),
            CornerRadius = new CornerRadius(13),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        suggest.Click += (_, _) =>
        {
            // When the state has no suggestion the fields stay as they are; Item1 goes to the stop
            // box and Item2 to the take box.
            if (SuggestedLevels() is { } levels) { stopBox.Text = levels.Item1; takeBox.Text = levels.Item2; }
        };

        // Order on the tab: stop card, take card, trailing card, trailing status, suggest button.
        var protection = new StackPanel { Spacing = 10, Margin = new Thickness(0, 6, 0, 0) };
        protection.Children.Add(Row("Stop loss", "MxLoss", stopBox));
        protection.Children.Add(Row("Take profit", "MxProfit", takeBox));
        protection.Children.Add(trailingCard);
        protection.Children.Add(trailingStatus);
        protection.Children.Add(suggest);

        // Index 0 must stay the close tab and index 1 the protection tab; RefreshActions, the
        // primary click handler and the selection handler all test SelectedIndex == 1.
        var tabs = new Pivot();
        tabs.Items.Add(new PivotItem { Header = "Close position", Content = closePanel });
        tabs.Items.Add(new PivotItem { Header = "Stop loss / Take profit", Content = protection });
        ClassicUi.EqualTabs(tabs);
        // Only Close opens on the close tab; Modify, StopLoss, TakeProfit and any other action
        // open on the protection tab.
        tabs.SelectedIndex = action == TradeDialAction.Close ? 0 : 1;

        // Stays hidden until ShowOutcome opens it, and cannot be dismissed, so a warning about an
        // unknown result cannot be waved away.
        var status = new InfoBar { IsClosable = false };
        var content = new StackPanel { Spacing = 12, MinWidth = 380 };
        content.Children.Add(BuildPositionHeader(row));
        content.Children.Add(tabs);
        content.Children.Add(status);

        // The primary button text and enabled state are not set here; RefreshActions supplies them
        // before the dialog is returned.
        var dialog = new ContentDialog
        {
            XamlRoot = window.Content.XamlRoot,
            RequestedTheme = window.DialogTheme,
            Title = row.Symbol,
            CloseButtonText = "Cancel",
            Content = content
        };
        dialog.Opened += (_, _) =>
        {
            // Drafts are requested only once the dialog is open. The stop field is focused and
            // selected for Modify and StopLoss, the take field for TakeProfit, so typing replaces
            // the current level. Other actions leave focus alone.
            drafts.Request(action);
            // The focused field has its text selected so the first keystroke overwrites the
            // existing level.
            if (action is TradeDialAction.Modify or TradeDialAction.StopLoss or TradeDialAction.TakeProfit)
            {
                var field = action == TradeDialAction.TakeProfit ? takeBox : stopBox;
                field.Focus(FocusState.Programmatic);
                field.SelectAll();
            }
        };

        // The dialog stays open until the broker's report for this row arrives: submitting
        // alone does not mean the broker accepted anything.
        var awaitingResult = false;

        // All four conditions must hold: a trading connection, the row object still in the
        // positions list, no action already in flight for this position, and no reconciliation
        // running on it.
        bool CanActOnRow() => state.IsConnectedForTrading
            && state.Positions.Contains(row)
            && !state.RowActionInFlight(row.PositionId)
            && !state.RowIsReconciling(row.PositionId);

        // The single place that decides the primary button's text, enabled state and default, plus
        // the trailing status and the close summary; every input, tab switch, state change and
        // trade result calls it.
        void RefreshActions()
        {
            // The wire volume has three meanings used below: null is not a usable volume, ""
            // closes the whole position, and any other string is the partial amount to close.
            var target = PositionCloseVolume.WireVolume(volumeBox.Text, row.Volume);
            var modifying = tabs.SelectedIndex == 1;
            dialog.PrimaryButtonText = modifying
                ? "Apply"
                : target is "" ? "Close Entire Position" : "Close Partial";
            // Typing validates the trailing distance live: a below-minimum distance greys
            // the button before anyone presses it.
            var trailNotice = TrailingStopValidation.Validate(trailingBox.Text, row.MinimumStopDistance);
            // Both tabs require CanActOnRow. The close tab additionally needs a volume that maps to a
            // wire value. The protection tab needs only the trailing distance to pass, because
            // stop and take levels are validated on click, against the quote at that moment.
            dialog.IsPrimaryButtonEnabled = CanActOnRow() && (modifying ? trailNotice == null : target != null);

            // States in plain language: grey alone is not a confirmation.
            trailingStatus.Text = trailNotice
                ?? (row.TrailingStopActive
                    ? "The broker is trailing this stop by " + row.TrailingStopDistance + " points."
                    : row.MinimumStopDistance.Length > 0
                        ? "Broker minimum " + row.MinimumStopDistance + " points. The broker trails the stop while the app is closed."
                        : "");
            trailingStatus.Visibility = trailingStatus.Text.Length > 0
                ? Visibility.Visible : Visibility.Collapsed;

            // On the close tab Enter triggers Cancel rather than a close; on the protection tab
            // Enter applies.
            dialog.DefaultButton = tabs.SelectedIndex == 1 ? ContentDialogButton.Primary : ContentDialogButton.Close;

            // With a row volume of 1.00, a null target reads "Enter a positive volume up to 1.00."
            // and an empty target reads "Entire position · 1.00".
            closeSummary.Text = target switch
            {
                null => "Enter a positive volume up to " + row.Volume + ".",
                "" => "Entire position · " + row.Volume,
                _ => "Partial close · " + target + " of " + row.Volume
            };
        }

        // Reuses the single InfoBar, so each message replaces the previous one.
        void ShowOutcome(string message, InfoBarSeverity severity)
        {
            status.Message = message;
            status.Severity = severity;
            status.IsOpen = true;
        }

        // Every outcome stays on the dialog that submitted it, so the trader always sees
        // which position a result concerns.
        void OnTradeCompleted(string rowId, TradeOutcomeDisplay? outcome)
        {
            // Reports for other rows, or any arriving when nothing was submitted from this dialog,
            // are ignored; clearing the flag first means a second report for the same submission
            // is ignored too.
            if (!awaitingResult || rowId != row.PositionId) return;
            awaitingResult = false;
            // Hiding raises Closed, which removes all three state subscriptions.
            if (outcome is { Accepted: true })
            {
                dialog.Hide();
                return;
            }
            // A null outcome means the result is not yet known, so it is a warning telling the
            // trader not to resubmit. A non-null refusal is an error. RefreshActions runs
            // afterwards because CanActOnRow also checks reconciliation, so the button can stay grey
            // while the row is being checked.
            ShowOutcome(
                outcome?.Copy ?? "Order status is being checked against the broker — do not resubmit. The positions and pending lists will update when reconciliation completes.",
                outcome == null ? InfoBarSeverity.Warning : InfoBarSeverity.Error);
            // Rechecks the button after a refusal or an unknown result, so it stays grey while the
            // row is in flight or reconciling and returns once CanActOnRow holds again.
            RefreshActions();
        }

        // Positions or session status can change underneath an open dialogue; the actions
        // then re-evaluate against the state.
        void OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Only changes to the positions list and the session status matter here; every other
            // property change is ignored.
            if (args.PropertyName is nameof(TerminalState.Positions) or nameof(TerminalState.SessionStatus))
                RefreshActions();
        }

        // Quotes for other symbols are skipped, as are quotes after the row has left the positions
        // list.
        void OnQuote(Sylerex.Desktop.V1.ShapedQuoteUpdated quote)
        {
            // Refreshed levels are drafts only until the user explicitly submits.
            if (quote.SymbolId != row.Symbol || !state.Positions.Contains(row)) return;
            // reset: false keeps what the trader has typed; only the helper's own drafts are
            // updated.
            drafts.Refresh(reset: false);
            foreach (var refreshDistance in refreshDistances) refreshDistance();
        }

        // These subscriptions live exactly as long as the dialogue they update.
        state.ShapedQuote += OnQuote;
        // Runs before the dialog is shown so the primary button starts with the correct text and
        // enabled state.
        RefreshActions();
        volumeBox.TextChanged += (_, _) => RefreshActions();
        trailingBox.TextChanged += (_, _) => RefreshActions();
        tabs.SelectionChanged += (_, _) =>
        {
            // Opened requested drafts for Close; switching to the protection tab asks again as
            // Modify so the level fields get their drafts.
            if (tabs.SelectedIndex == 1 && action == TradeDialAction.Close) drafts.Request(TradeDialAction.Modify);
            RefreshActions();
        };
        state.PropertyChanged += OnStateChanged;
        state.RowTradeCompleted += OnTradeCompleted;
        // The state object outlives the dialog, so without these removals the handlers would keep
        // updating controls of a closed dialog.
        dialog.Closed += (_, _) =>
        {
            state.ShapedQuote -= OnQuote;
            state.PropertyChanged -= OnStateChanged;
            state.RowTradeCompleted -= OnTradeCompleted;
        };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Cancelling the default close keeps the dialog open; it only closes through an
            // accepted trade report or the Cancel button.
            args.Cancel = true;
            // Rechecked because the state can change between the last refresh and the click.
            if (!CanActOnRow()) return;
            // The row's action order id is used when it carries one; otherwise the position id.
            var instructionId = row.ActionOrderId.Length > 0 ? row.ActionOrderId : row.PositionId;
            if (tabs.SelectedIndex == 1)
            {
                var quote = CurrentChartQuote();
                // With no quote, "—" is passed as both bid and ask, leaving the decision about
                // stop and take levels without a price to ProtectionValidation.
                var notice = ProtectionValidation.Validate(
                    row.Direction,
                    quote?.Bid ?? "—",
                    quote?.Ask ?? "—",
                    stopBox.Text,
                    takeBox.Text);
                if (notice != null)
                {
                    // A failed level check is shown on the dialog and nothing is sent, so
                    // awaitingResult stays as it was.
                    ShowOutcome(notice, InfoBarSeverity.Error);
                    return;
                }
                // TrailingStopValidation.ToWire gets both the typed distance and the row's current
                // distance to produce the trailing value sent with the stop and take.
                state.ModifyProtection(
                    row.PositionId,
                    instructionId,
                    stopBox.Text,
                    takeBox.Text,
                    TrailingStopValidation.ToWire(trailingBox.Text, row.TrailingStopDistance));
            }
            else
            {
                // PositionCloseVolume maps an edited-to-whole volume to the complete-close
                // request, whose contract is the empty string.
                var wire = PositionCloseVolume.WireVolume(volumeBox.Text, row.Volume);
                // Normally unreachable because the button is disabled for a null volume, but it
                // guards against a click that races a text change.
                if (wire == null) return;
                state.ClosePosition(row.PositionId, instructionId, wire);
            }
            // If the state did not mark the row as in flight the submission went nowhere, so the
            // state's notice is shown as an error and no result is awaited.
            awaitingResult = state.RowActionInFlight(row.PositionId);
            ShowOutcome(
                awaitingResult ? "Submitting…" : state.Notice,
                awaitingResult ? InfoBarSeverity.Informational : InfoBarSeverity.Error);
            RefreshActions();
        };
        return dialog;
    }

    /// <summary>A position's native header: direction pill, entry price, current price, profit.</summary>
    private static Grid BuildPositionHeader(PositionRow row)
    {
        // Only "SHORT" shows as Sell; every other direction value, "LONG" included, shows as Buy.
        var isShort = row.Direction == "SHORT";
        var side = new Border
        {
            Background = ClassicUi.Brush(isShort ? "MxSellFill" : "MxBuy"),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 2, 7, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                // The quantity belongs to the position, so the header names it beside the
                // direction.
                Text = (isShort ? "Sell" : "Buy") + " " + row.Volume,
                FontSize = 11,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White)
            }
        };

        // Column 0 fits the side pill; the three star columns share the remaining width evenly
        // between entry, current and profit.
        var grid = new Grid { ColumnSpacing = 18 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Each field binds by property name to the row, so the header follows the row's values as
        // far as the row raises change notifications.
        var entryPanel = HeaderField("Entry", nameof(PositionRow.AveragePrice));
        var currentPanel = HeaderField("Current", nameof(PositionRow.MarkPrice));
        var profitPanel = HeaderField("Profit", nameof(PositionRow.UnrealizedPnl), isPnl: true);
        Grid.SetColumn(entryPanel, 1);
        Grid.SetColumn(currentPanel, 2);
        Grid.SetColumn(profitPanel, 3);
        grid.Children.Add(side);
        grid.Children.Add(entryPanel);
        grid.Children.Add(currentPanel);
        grid.Children.Add(profitPanel);
        return grid;

        StackPanel HeaderField(string label, string property, bool isPnl = false)
        {
            var text = new TextBlock { FontFamily = new FontFamily("Segoe UI Variable Text"), FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = ClassicUi.Brush("MxPrimaryText") };
            text.SetBinding(TextBlock.TextProperty, new Microsoft.UI.Xaml.Data.Binding { Source = row, Path = new PropertyPath(property) });
            // Profit also binds its colour, converting the row's PnlTone through the application's
            // PnlToneBrush converter.
            if (isPnl)
                text.SetBinding(TextBlock.ForegroundProperty, new Microsoft.UI.Xaml.Data.Binding
                {
                    Source = row, Path = new PropertyPath(nameof(PositionRow.PnlTone)),
                    Converter = (Microsoft.UI.Xaml.Data.IValueConverter)Application.Current.Resources["PnlToneBrush"]
                });
            var panel = new StackPanel { Spacing = 2 };
            panel.Children.Add(ClassicUi.Text(label, 11, false, "MxSecondaryText", false));
            panel.Children.Add(text);
            return panel;
        }
    }

    /// <summary>CURRENT PRICE + P/L of the selected position, for the trade dialogues' live header.</summary>
    private static StackPanel BuildLivePositionContext(PositionRow row)
    {
        // Lays out current price and P/L side by side, both bound to the row in the same way as
        // the position header.
        var grid = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24 };
        grid.Children.Add(Field("CURRENT PRICE", nameof(PositionRow.MarkPrice)));
        grid.Children.Add(Field("P/L", nameof(PositionRow.UnrealizedPnl), isPnl: true));
        return grid;

        StackPanel Field(string label, string property, bool isPnl = false)
        {
            var text = new TextBlock { FontFamily = new FontFamily("Segoe UI Variable Text"), FontSize = 15 };
            text.SetBinding(TextBlock.TextProperty, new Microsoft.UI.Xaml.Data.Binding { Source = row, Path = new PropertyPath(property) });
            // Only the P/L field gets the tone-to-brush foreground binding.
            if (isPnl)
                text.SetBinding(TextBlock.ForegroundProperty, new Microsoft.UI.Xaml.Data.Binding
                {
                    Source = row, Path = new PropertyPath(nameof(PositionRow.PnlTone)),
                    Converter = (Microsoft.UI.Xaml.Data.IValueConverter)Application.Current.Resources["PnlToneBrush"]
                });
            var panel = new StackPanel { Spacing = 2 };
            panel.Children.Add(new TextBlock { Text = label, FontSize = 11 });
            panel.Children.Add(text);
            return panel;
        }
    }

    /// <summary>New Order: symbol with live bid/ask, Market/Pending mode, volume,
    /// protection, and the two tradable-side buttons. The Buy button is on the right, Sell on
    /// the left — reading order mirrors price direction. Pending sends the chosen type,
    /// trigger and protection; the order's status comes back from the broker.</summary>
    internal static ContentDialog BuildNewOrder(
        MainWindow window,
        bool pending = false,
        string? pendingType = null,
        string? triggerLevel = null)
        => BuildNewOrderCore(window, pending || pendingType != null, pendingType, triggerLevel);

    /// <summary>
    /// Builds the ticket: mode, pending type and trigger, volume, stop and take, with Sell and Buy
    /// buttons that submit straight to the state while the dialog stays open; outcomes and the
    /// buttons' enabled state follow state property changes.
    /// </summary>
    private static ContentDialog BuildNewOrderCore(
        MainWindow window,
        bool openPending,
        string? openType,
        string? openTrigger)
    {
        var state = window.State;
        // The symbol is read once when the dialog is built; selecting another symbol later does
        // not retitle it or change what it submits, and with no selection it is empty.
        var symbol = state.SelectedSymbolId ?? "";

        var price = new TextBlock { FontSize = 13, FontFamily = new FontFamily("Segoe UI Variable Text") };
        // Shows the ticket's bid and ask separated by a slash, refreshed from OnStateChanged.
        void RefreshPrice() => price.Text = state.TicketBid + "  /  " + state.TicketAsk;
        RefreshPrice();

        // Index 0 is market and index 1 pending; the draft callback, the mode handler and the
        // buttons all test SelectedIndex == 1.
        var mode = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, SelectedIndex = 0 };
        mode.Items.Add(new ComboBoxItem { Content = "Market order" });
        mode.Items.Add(new ComboBoxItem { Content = "Pending order" });

        // Pending order kinds, named as the trader reads them; PendingTicketTypes maps each
        // label to its wire values.
        var pendingType = new ComboBox { Header = "Type", HorizontalAlignment = HorizontalAlignment.Stretch, Visibility = Visibility.Collapsed };
        // The first label is preselected so a pending ticket always has a type unless a preset
        // label is matched below.
        foreach (var label in PendingTicketTypes.Labels) pendingType.Items.Add(new ComboBoxItem { Content = label });
        pendingType.SelectedIndex = 0;

        var trigger = new TextBox { Header = "Trigger price", FontFamily = new FontFamily("Segoe UI Variable Text"), Visibility = Visibility.Collapsed };

        // Volume starts at 0.10; the text is sent as typed and this dialog does not check it.
        var volume = new TextBox { Header = "Volume", Text = "0.10", FontFamily = new FontFamily("Segoe UI Variable Text") };
        var stop = new TextBox { Header = "Stop Loss (blank = none)", FontFamily = new FontFamily("Segoe UI Variable Text") };
        var take = new TextBox { Header = "Take Profit (blank = none)", FontFamily = new FontFamily("Segoe UI Variable Text") };

        // Suggestions exist only in pending mode, computed from the symbol, the trigger text and
        // the first wire value of the chosen type; market mode returns null.
        var drafts = new ProtectionDraftFields(
            stop,
            take,
            () => mode.SelectedIndex == 1
                ? state.SuggestedPendingProtection(
                    symbol,
                    trigger.Text,
                    PendingTicketTypes.Wire(
                        ((pendingType.SelectedItem as ComboBoxItem)?.Content as string ?? ""))?.Item1)
                : null);
        // Trigger, type and mode changes reset drafts that lose their suggestion, unlike the
        // quote path in the position dialog.
        trigger.TextChanged += (_, _) => drafts.Refresh(reset: true);
        pendingType.SelectionChanged += (_, _) => drafts.Refresh(reset: true);
        // The type and trigger fields appear only in pending mode; drafts are requested only once
        // the combo box is loaded, otherwise the fields are reset.
        mode.SelectionChanged += (_, _) =>
        {
            var pending = mode.SelectedIndex == 1;
            pendingType.Visibility = pending ? Visibility.Visible : Visibility.Collapsed;
            trigger.Visibility = pending ? Visibility.Visible : Visibility.Collapsed;
            // Presetting pending mode below happens before the control is loaded, so that case
            // falls to Refresh here and the Request is made by the Opened handler instead.
            if (pending && mode.IsLoaded) drafts.Request(TradeDialAction.Modify);
            else drafts.Refresh(reset: true);
        };
        // Each preset fires its change handler, so the drafts are reset again by the type and
        // trigger changes that follow.
        if (openPending)
        {
            mode.SelectedIndex = 1;
            if (openType != null)
            {
                // The preset type is matched against the item labels exactly; an unknown label
                // leaves the first type selected.
                var item = pendingType.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => Equals(i.Content, openType));
                if (item != null) pendingType.SelectedItem = item;
            }
            trigger.Text = openTrigger ?? "";
        }

        // Filled by OnStateChanged with "Submitting…" or the last ticket outcome.
        var outcome = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["MxSecondaryText"]
        };

        var buttons = new Grid { ColumnSpacing = 8 };
        buttons.ColumnDefinitions.Add(new ColumnDefinition());
        buttons.ColumnDefinitions.Add(new ColumnDefinition());
        var sell = ClassicUi.Filled(new Button { Content = "SELL", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Height = 36, HorizontalAlignment = HorizontalAlignment.Stretch }, "MxSellFill");
        var buy = ClassicUi.Filled(new Button { Content = "BUY", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Height = 36, HorizontalAlignment = HorizontalAlignment.Stretch }, "MxBuy");
        // Sell stays in column 0 and Buy goes to column 1, putting Buy on the right.
        Grid.SetColumn(buy, 1);
        buttons.Children.Add(sell);
        buttons.Children.Add(buy);

        // In pending mode the button's own side is not used; the wire pair mapped from the chosen
        // type label supplies the values sent, and an unmapped label sends nothing.
        foreach (var (button, side) in new[] { (sell, "SELL"), (buy, "BUY") })
        {
            button.Click += (_, _) =>
            {
                if (mode.SelectedIndex == 1)
                {
                    if (PendingTicketTypes.Wire(((pendingType.SelectedItem as ComboBoxItem)?.Content as string ?? "")) is { } pick)
                        state.PlacePendingOrder(pick.Item1, pick.Item2, volume.Text, trigger.Text, stop.Text, take.Text);
                }
                else
                {
                    // Market orders send the side with the raw volume, stop and take text.
                    state.PlaceMarketOrder(side, volume.Text, stop.Text, take.Text);
                }
            };
        }

        // Pending type and trigger sit between mode and volume and stay collapsed until pending
        // mode is chosen.
        var form = new StackPanel { Spacing = 9, MinWidth = 330 };
        form.Children.Add(price);
        form.Children.Add(mode);
        form.Children.Add(pendingType);
        form.Children.Add(trigger);
        form.Children.Add(volume);
        form.Children.Add(stop);
        form.Children.Add(take);
        form.Children.Add(buttons);
        form.Children.Add(outcome);

        // The dialog has only a Close button; orders go through the Buy and Sell buttons in its
        // content, so it stays open after each submission and shows the result in the outcome
        // line.
        var dialog = new ContentDialog
        {
            XamlRoot = window.Content.XamlRoot,
            RequestedTheme = window.DialogTheme,
            Title = "New Order — " + symbol,
            CloseButtonText = "Close",
            Content = form
        };
        // Carries out the draft request that was deferred while pending mode was preset before
        // loading.
        dialog.Opened += (_, _) =>
        {
            if (mode.SelectedIndex == 1) drafts.Request(TradeDialAction.Modify);
        };

        // Quote and lifecycle changes only refresh the price line and the visible status.
        void OnStateChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Bid or ask changes only redraw the price line.
            if (e.PropertyName is nameof(TerminalState.TicketBid) or nameof(TerminalState.TicketAsk)) RefreshPrice();
            if (e.PropertyName is nameof(TerminalState.LastTicketOutcome) or nameof(TerminalState.TicketSubmissionBlocked))
            {
                // An in-flight decision owns the outcome line.
                outcome.Text = state.TicketSubmissionBlocked
                    ? "Submitting…"
                    : state.LastTicketOutcome?.Copy ?? "";
                // A pending decision or a lost trading connection locks both sides.
                var tradable = state.IsConnectedForTrading && !state.TicketSubmissionBlocked;
                // Both buttons follow the same flag, so neither side can be pressed while a
                // submission is pending or trading is disconnected.
                sell.IsEnabled = tradable;
                buy.IsEnabled = tradable;
            }
        }
        // Removed again on Closed so the state stops updating this dialog's controls once it is
        // gone.
        state.PropertyChanged += OnStateChanged;
        dialog.Closed += (_, _) => state.PropertyChanged -= OnStateChanged;
        return dialog;
    }

    /// <summary>Cancel a working pending order, stating exactly which order is being cancelled.</summary>
    internal static ContentDialog BuildCancel(MainWindow window, PendingRow row)
    {
        // The dialog shows which order will be cancelled, and its primary button sends the cancel
        // and lets the dialog close; no broker result is waited for here.
        var state = window.State;
        var detail = new StackPanel { Spacing = 8, MinWidth = 320 };
        // The summary joins symbol, type label and volume with single spaces after the "Order"
        // label.
        detail.Children.Add(Line("Order", $"{row.Symbol} {row.TypeLabel} {row.Volume}"));
        detail.Children.Add(Line("Trigger", row.TriggerPrice));
        detail.Children.Add(new TextBlock
        {
            Text = "The row stays until the broker's pending book confirms the cancellation.",
            FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["MxTertiaryText"]
        });

        var dialog = new ContentDialog
        {
            XamlRoot = window.Content.XamlRoot,
            RequestedTheme = window.DialogTheme,
            Title = "Cancel pending order — " + row.Symbol,
            PrimaryButtonText = "Cancel Order",
            CloseButtonText = "Keep",
            DefaultButton = ContentDialogButton.Close,
            Content = detail
        };
        // The click args are not cancelled, so the dialog closes right after the request is handed
        // to the state.
        dialog.PrimaryButtonClick += (_, _) => state.CancelPendingOrder(row.PendingOrderId);
        return dialog;
    }

    /// <summary>
    /// Renders a label and value separated by a colon and two spaces, for example "Trigger:  "
    /// followed by the row's trigger price.
    /// </summary>
    private static TextBlock Line(string label, string value) => new()
    {
        Text = label + ":  " + value,
        FontSize = 12
    };
}
