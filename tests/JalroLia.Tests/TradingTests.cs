/*
 * Checks the trading flow of the desktop state against a scripted core: each test builds a
 * Terminal, drives the trading methods on its State, then reads the commands captured by Core and
 * feeds results back with TradeResult or Apply. Sent commands are fetched with Core.Last or
 * Core.Count by payload case, and a result is matched to a command by the id that Last returns.
 * Most tests start from Connected, which signs in, quotes EURUSD and GBPUSD and selects EURUSD, so
 * any order placed without a symbol goes to EURUSD.
 */
using JalroLia.State;
using Sylerex.Desktop.V1;
using Outcome = Sylerex.Desktop.V1.TradeCommandResult.Types.Outcome;

namespace JalroLia.Tests;

public class TradingTests
{
    /// <summary>
    /// Signs in, quotes both symbols and selects EURUSD; tests that need no live quote build their
    /// own Terminal.
    /// </summary>
    private static Terminal Connected()
    {
        var t = new Terminal();
        t.SignIn();
        // Each tuple is symbol, bid, ask, so EURUSD is quoted 1.10000/1.10010.
        t.Market(("EURUSD", "1.10000", "1.10010"), ("GBPUSD", "1.30000", "1.30020"));
        t.State.SelectedSymbolId = "EURUSD";
        return t;
    }

    [Fact]
    public void AMarketOrderIsSentAndItsAcceptedResultIsAnnounced()
    {
        var t = Connected();
        var announced = new List<TradeAnnouncement>();
        t.State.TradeAnnounced += announced.Add;

        // The symbol is not passed in, yet the sent order carries EURUSD from the selection. The
        // padded volume " 0.10 " arrives as "0.10", and the stop-loss argument is sent as given.
        t.State.PlaceMarketOrder("BUY", " 0.10 ", "1.09000", "");
        // Last returns the most recent command of that payload case together with its id, which is
        // needed to answer it.
        var (id, command) = t.Core.Last(CoreCommand.PayloadOneofCase.PlaceMarketOrder);
        Assert.Equal(("EURUSD", "BUY", "0.10", "1.09000"),
            (command.PlaceMarketOrder.SymbolId, command.PlaceMarketOrder.Side, command.PlaceMarketOrder.Volume, command.PlaceMarketOrder.StopLoss));
        // The ticket stays blocked from the moment the order is sent until its result comes back.
        Assert.True(t.State.TicketSubmissionBlocked);

        t.TradeResult(id, Outcome.Accepted);

        Assert.False(t.State.TicketSubmissionBlocked);
        Assert.True(t.State.LastTicketOutcome!.Accepted);
        Assert.Equal("Market order accepted", announced.Single().Title);
    }

    [Fact]
    public void AnUnknownOutcomeHoldsTheTicketUntilTheBookIsReconciled()
    {
        var t = Connected();
        t.State.PlaceMarketOrder("SELL", "0.10", "", "");
        // A result of unknown outcome does not release the ticket the way Accepted does.
        t.TradeResult(t.Core.Last(CoreCommand.PayloadOneofCase.PlaceMarketOrder).Id, Outcome.UnknownReconciliationRequired);

        Assert.True(t.State.TicketSubmissionBlocked);
        // A book change flagged as needing reconciliation is not enough on its own; only the later
        // Book call releases the ticket.
        t.Apply(0, e => e.PositionBookChanged = new PositionBookChanged { NeedsReconciliation = true });
        Assert.True(t.State.TicketSubmissionBlocked);
        t.Book();
        Assert.False(t.State.TicketSubmissionBlocked);
    }

    [Fact]
    public void ARejectedOrderShowsTheBrokersReason()
    {
        var t = Connected();
        t.State.PlaceMarketOrder("BUY", "0.10", "", "");
        // The broker's reason code is turned into a readable sentence in the Notice.
        t.TradeResult(t.Core.Last(CoreCommand.PayloadOneofCase.PlaceMarketOrder).Id, Outcome.Rejected, "MARKET_CLOSED");

        Assert.False(t.State.LastTicketOutcome!.Accepted);
        Assert.Equal("Market closed — this instrument can't be traded right now.", t.State.Notice);
    }

    [Fact]
    public void MarketOrdersWaitForALivePriceAndAConnectedSession()
    {
        // The catalog marks EURUSD tradable, but no Market call is made, so there is no quote.
        var t = new Terminal();
        t.SignIn();
        var catalog = new SymbolCatalogChanged();
        catalog.Symbols.Add(new CatalogSymbol { SymbolId = "EURUSD", IsTradable = true });
        t.Apply(0, e => e.SymbolCatalogChanged = catalog);

        t.State.PlaceMarketOrder("BUY", "0.10", "", "");
        Assert.Equal(0, t.Core.Count(CoreCommand.PayloadOneofCase.PlaceMarketOrder));
        Assert.Equal("Market orders need a live price for this symbol.", t.State.Notice);

        // After the session is disconnected the order is still not sent.
        t.State.DisconnectSession();
        t.State.PlaceMarketOrder("BUY", "0.10", "", "");
        Assert.Equal(0, t.Core.Count(CoreCommand.PayloadOneofCase.PlaceMarketOrder));
    }

    [Fact]
    public void APendingOrderIsValidatedOnItsSideBeforeItIsSent()
    {
        var t = Connected();

        // A BUY LIMIT triggered at 1.09000 with a stop loss at 1.09500 has its stop above the
        // trigger, so nothing is sent and the ticket outcome explains why.
        t.State.PlacePendingOrder("BUY", "LIMIT", "0.20", "1.09000", "1.09500", "");
        Assert.Equal(0, t.Core.Count(CoreCommand.PayloadOneofCase.PlacePendingOrder));
        Assert.Equal("Stop Loss must be BELOW the trigger price.", t.State.LastTicketOutcome!.Copy);

        // For a SELL STOP at 1.09000 a stop of 1.09500 above and a take profit of 1.08000 below
        // are valid, and the padded trigger is sent as "1.09000".
        t.State.PlacePendingOrder("SELL", "STOP", "0.20", " 1.09000 ", "1.09500", "1.08000");
        var order = t.Core.Last(CoreCommand.PayloadOneofCase.PlacePendingOrder).Command.PlacePendingOrder;
        Assert.Equal(("EURUSD", "SELL", "STOP", "1.09000"), (order.SymbolId, order.Side, order.OrderType, order.TriggerPrice));
    }

    [Fact]
    public void ClosingAPositionSendsItsOrderAndReportsTheRowResult()
    {
        var t = Connected();
        t.Book(Terminal.Position("p1", "EURUSD", "LONG"));
        (string Row, TradeOutcomeDisplay Outcome)? completed = null;
        t.State.RowTradeCompleted += (row, outcome) => completed = (row, outcome);

        // The close goes to the position's order id, not its position id, and the padded volume is
        // sent as "0.40".
        t.State.ClosePosition("p1", "ord-p1", " 0.40 ");
        var (id, command) = t.Core.Last(CoreCommand.PayloadOneofCase.ClosePosition);
        Assert.Equal(("ord-p1", "0.40"), (command.ClosePosition.OrderId, command.ClosePosition.Volume));
        Assert.True(t.State.RowActionInFlight("p1"));

        // While p1 is in flight a second close is not sent, so the count stays at 1.
        t.State.ClosePosition("p1", "ord-p1", "");
        Assert.Equal(1, t.Core.Count(CoreCommand.PayloadOneofCase.ClosePosition));

        t.TradeResult(id, Outcome.Accepted);
        Assert.Equal("p1", completed?.Row);
        Assert.True(completed?.Outcome.Accepted);
        Assert.False(t.State.RowActionInFlight("p1"));
    }

    [Fact]
    public void CloseByPreviewsThePairAndClosesItAgainstTheOpposite()
    {
        var t = Connected();
        t.Book(Terminal.Position("long", "EURUSD", "LONG"), Terminal.Position("short", "EURUSD", "SHORT", "0.50"),
            Terminal.Position("other", "GBPUSD", "SHORT"));

        // Only the opposite-side position on the same symbol is offered; "other" is SHORT but on
        // GBPUSD.
        Assert.Equal(["short"], t.State.CloseByCandidates("long").Select(row => row.PositionId));
        Assert.True(t.State.Positions.First(row => row.PositionId == "long").CloseByOffered);
        var pair = t.State.SelectCloseByPair("long", "short")!;
        // Submitting before any preview has arrived returns false and sends nothing.
        Assert.False(t.State.SubmitCloseBy(pair));

        t.State.RequestCloseByPreview(pair);
        var (previewId, preview) = t.Core.Last(CoreCommand.PayloadOneofCase.PreviewCloseBy);
        Assert.Equal(("ord-long", "ord-short"), (preview.PreviewCloseBy.OrderId, preview.PreviewCloseBy.OppositeOrderId));
        // The preview answer is applied with the preview command's id, which fills CloseByQuote.
        t.Apply(previewId, e => e.CloseByPreview = new CloseByPreview
        {
            OrderId = "ord-long", OppositeOrderId = "ord-short", Available = true, MatchedVolume = "0.50",
        });
        Assert.Equal("0.50", t.State.CloseByQuote!.MatchedVolume);

        // With a quote in hand the submit succeeds, marks the opposite row in flight and clears
        // the quote.
        Assert.True(t.State.SubmitCloseBy(pair));
        var closeBy = t.Core.Last(CoreCommand.PayloadOneofCase.ClosePositionBy).Command.ClosePositionBy;
        Assert.Equal(("ord-long", "ord-short"), (closeBy.OrderId, closeBy.OppositeOrderId));
        Assert.True(t.State.RowActionInFlight("short"));
        Assert.Null(t.State.CloseByQuote);
    }

    [Fact]
    public void ACloseByTheCoreCannotServeIsRefusedOnItsRow()
    {
        var t = Connected();
        t.Book(Terminal.Position("long", "EURUSD", "LONG"), Terminal.Position("short", "EURUSD", "SHORT"));
        var pair = t.State.SelectCloseByPair("long", "short")!;
        t.State.RequestCloseByPreview(pair);
        t.Apply(t.Core.Last(CoreCommand.PayloadOneofCase.PreviewCloseBy).Id, e => e.CloseByPreview = new CloseByPreview
        {
            OrderId = "ord-long", OppositeOrderId = "ord-short", Available = true,
        });
        t.State.SubmitCloseBy(pair);

        // An Unavailable failure on the close-by command releases the row and puts a retry message
        // in the Notice.
        t.Apply(t.Core.Last(CoreCommand.PayloadOneofCase.ClosePositionBy).Id,
            e => e.CommandFailed = new CommandFailed { Reason = CommandFailed.Types.Reason.Unavailable });

        Assert.False(t.State.RowActionInFlight("long"));
        Assert.Equal("The broker can't be reached right now. Try again.", t.State.Notice);
    }

    [Fact]
    public void ModifyingProtectionSendsTheLevelsAndTheTrailingDistance()
    {
        var t = Connected();
        t.Book(Terminal.Position("p1", "EURUSD", "LONG"));

        // "abc" is not a whole number of points, so the whole modification is refused.
        t.State.ModifyProtection("p1", "ord-p1", "1.09000", "1.12000", "abc");
        Assert.Equal(0, t.Core.Count(CoreCommand.PayloadOneofCase.ModifyProtection));
        Assert.Equal("Trailing distance must be a whole number of points.", t.State.Notice);

        t.State.ModifyProtection("p1", "ord-p1", " 1.09000 ", "1.12000", "150");
        var modify = t.Core.Last(CoreCommand.PayloadOneofCase.ModifyProtection).Command.ModifyProtection;
        Assert.Equal(("ord-p1", "1.09000", "1.12000", "150"), (modify.OrderId, modify.StopLoss, modify.TakeProfit, modify.TrailingStopDistance));
        // The expected levels sit 0.00220 either side of 1.10005, the midpoint of the EURUSD bid
        // 1.10000 and ask 1.10010.
        Assert.Equal(("1.09785", "1.10225"), t.State.SuggestedProtection(t.State.Positions[0]));
    }

    [Fact]
    public void ChartProtectionPlacesTheMissingSideAndWaitsForTheBook()
    {
        var t = Connected();
        t.Book(Terminal.Position("p1", "EURUSD", "LONG", takeProfit: "1.12000"));
        var row = t.State.Positions[0];

        // The take profit is already set, so asking for it sends nothing; the notice shows 1.12000
        // as 1.12.
        t.State.PlaceChartProtection(row, stopLoss: false);
        Assert.Equal(0, t.Core.Count(CoreCommand.PayloadOneofCase.ModifyProtection));
        Assert.Equal("TP is set at 1.12. Drag its chart line to adjust it.", t.State.Notice);

        // Only the stop loss is missing, so it gets the suggested 1.09785 while the existing take
        // profit is resent as "1.12".
        t.State.PlaceChartProtection(row, stopLoss: true);
        var (id, command) = t.Core.Last(CoreCommand.PayloadOneofCase.ModifyProtection);
        Assert.Equal(("1.09785", "1.12"), (command.ModifyProtection.StopLoss, command.ModifyProtection.TakeProfit));

        t.TradeResult(id, Outcome.Accepted);
        // Even after the modification is accepted, a further modification is held until the book
        // shows the new levels.
        t.State.ModifyProtection("p1", "ord-p1", "", "");
        Assert.Equal("Waiting for the position's protection levels to update.", t.State.Notice);
        t.Book(Terminal.Position("p1", "EURUSD", "LONG", stopLoss: "1.09785", takeProfit: "1.12000"));
        // Once the book carries the stop loss, the second modification goes out, bringing the
        // count to 2.
        t.State.ModifyProtection("p1", "ord-p1", "", "");
        Assert.Equal(2, t.Core.Count(CoreCommand.PayloadOneofCase.ModifyProtection));
    }

    [Fact]
    public void ChartProtectionOnAPendingOrderReplacesTheOrder()
    {
        var t = Connected();
        t.PendingBook(Terminal.PendingOrder("o1"));

        // On a pending order, protection is added by cancelling the order first, which starts an
        // edit.
        t.State.PlaceChartProtection(t.State.Pending[0], stopLoss: true);

        Assert.Equal("o1", t.Core.Last(CoreCommand.PayloadOneofCase.CancelPendingOrder).Command.CancelPendingOrder.PendingOrderId);
        Assert.True(t.State.PendingOrderEditInFlight);
    }

    [Fact]
    public void CancellingAPendingOrderSendsItsId()
    {
        var t = Connected();
        t.PendingBook(Terminal.PendingOrder("o1"));

        t.State.CancelPendingOrder("o1");

        Assert.Equal("o1", t.Core.Last(CoreCommand.PayloadOneofCase.CancelPendingOrder).Command.CancelPendingOrder.PendingOrderId);
        // In-flight tracking for pending rows is keyed by the pending order id.
        Assert.True(t.State.RowActionInFlight("o1"));
    }

    [Fact]
    public void EditingAPendingOrderCancelsItThenPlacesTheReplacement()
    {
        var t = Connected();
        t.PendingBook(Terminal.PendingOrder("o1"));
        var row = t.State.Pending[0];

        // EditPendingOrder returns an error message or null; 0.50 and 1.09000 match the existing
        // order, so it is refused.
        Assert.Equal("Change at least one order value.", t.State.EditPendingOrder(row, "0.50", "1.09000", "", ""));
        // A real change returns null and sends only the cancel; the replacement waits for the
        // cancel's result.
        Assert.Null(t.State.EditPendingOrder(row, "0.80", "1.08500", "", ""));
        var cancel = t.Core.Last(CoreCommand.PayloadOneofCase.CancelPendingOrder).Id;

        // Once the cancel is accepted, the replacement is placed with the new volume and trigger
        // while keeping the original BUY side and LIMIT type.
        t.TradeResult(cancel, Outcome.Accepted);
        var (placeId, place) = t.Core.Last(CoreCommand.PayloadOneofCase.PlacePendingOrder);
        Assert.Equal(("0.80", "1.08500", "BUY", "LIMIT"), (place.PlacePendingOrder.Volume, place.PlacePendingOrder.TriggerPrice,
            place.PlacePendingOrder.Side, place.PlacePendingOrder.OrderType));

        t.TradeResult(placeId, Outcome.Accepted);
        Assert.False(t.State.PendingOrderEditInFlight);
        Assert.Equal(NoticeKind.Success, t.State.PendingOrderEditNotice!.Kind);
    }

    [Fact]
    public void ARefusedReplacementOffersTheOriginalBack()
    {
        var t = Connected();
        t.PendingBook(Terminal.PendingOrder("o1"));
        t.State.EditPendingOrder(t.State.Pending[0], "0.80", "1.08500", "", "");
        t.TradeResult(t.Core.Last(CoreCommand.PayloadOneofCase.CancelPendingOrder).Id, Outcome.Accepted);
        // Here the cancel succeeded but the replacement was rejected, so the original order no
        // longer exists.
        t.TradeResult(t.Core.Last(CoreCommand.PayloadOneofCase.PlacePendingOrder).Id, Outcome.Rejected, "INVALID_ARGUMENT");

        Assert.True(t.State.PendingOrderEditNotice!.CanRestore);
        Assert.Equal(NoticeKind.Failure, t.State.PendingOrderEditNotice.Kind);

        // Restoring places the original 0.50 at 1.09000 again, and after that the restore offer is
        // withdrawn.
        t.State.RestoreOriginalPendingOrder();
        var original = t.Core.Last(CoreCommand.PayloadOneofCase.PlacePendingOrder).Command.PlacePendingOrder;
        Assert.Equal(("0.50", "1.09000"), (original.Volume, original.TriggerPrice));
        Assert.False(t.State.PendingOrderEditNotice!.CanRestore);
    }

    [Fact]
    public void AnUnconfirmedCancelHoldsTheOrderInsteadOfReplacingIt()
    {
        var t = Connected();
        t.PendingBook(Terminal.PendingOrder("o1"));
        t.State.EditPendingOrder(t.State.Pending[0], "0.80", "1.08500", "", "");

        // An unconfirmed cancel means the original may still be live, so no replacement is sent
        // and the row is held as reconciling.
        t.Apply(t.Core.Last(CoreCommand.PayloadOneofCase.CancelPendingOrder).Id,
            e => e.CommandFailed = new CommandFailed { Reason = CommandFailed.Types.Reason.Unavailable });

        Assert.Equal(0, t.Core.Count(CoreCommand.PayloadOneofCase.PlacePendingOrder));
        Assert.True(t.State.RowIsReconciling("o1"));
        Assert.Equal(NoticeKind.Unconfirmed, t.State.PendingOrderEditNotice!.Kind);
    }

    [Fact]
    public void QuickTradeCardsTradeWithoutProtectionAndShowTheResult()
    {
        var t = Connected();
        // Showing quick trade seeds one card for the selected symbol.
        t.State.SetQuickTradeVisible(true);
        var card = t.State.QuickTradeCards.Single();
        Assert.Equal("EURUSD", card.SymbolId);
        Assert.True(t.State.AddQuickTradeCard("GBPUSD"));
        // A second card for a symbol that already has one is refused.
        Assert.False(t.State.AddQuickTradeCard("GBPUSD"));
        t.State.SetQuickTradeVolume(card, "0.30");
        Assert.True(t.State.CanQuickTrade(card));

        // Quick trades send empty stop loss and take profit.
        t.State.SubmitQuickTrade(card, "SELL");
        var (id, command) = t.Core.Last(CoreCommand.PayloadOneofCase.PlaceMarketOrder);
        Assert.Equal(("EURUSD", "SELL", "0.30", "", ""), (command.PlaceMarketOrder.SymbolId, command.PlaceMarketOrder.Side,
            command.PlaceMarketOrder.Volume, command.PlaceMarketOrder.StopLoss, command.PlaceMarketOrder.TakeProfit));
        Assert.Equal("Submitting…", card.Status);

        t.TradeResult(id, Outcome.Accepted);
        // Only the start of the status is checked, up to the ticket number.
        Assert.StartsWith("Accepted (ticket #7", card.Status);

        t.State.RemoveQuickTradeCard(card);
        Assert.Equal(["GBPUSD"], t.State.QuickTradeCards.Select(c => c.SymbolId));
    }

    [Fact]
    public void BulkCloseClosesTheMatchingFreeRows()
    {
        var t = Connected();
        t.Book(Terminal.Position("l1", "EURUSD", "LONG"), Terminal.Position("l2", "GBPUSD", "LONG", pnl: "-3.00"),
            Terminal.Position("s1", "EURUSD", "SHORT"));
        // l2 is put in flight before the bulk close, so the Long filter leaves it out of the
        // batch.
        t.State.ClosePosition("l2", "ord-l2", "");

        var batch = t.State.ClosePositions(PositionCloseFilter.Long);

        Assert.Equal(["l1"], batch.Select(row => row.PositionId));
        // The sent closes are listed in send order: the earlier single close for l2, then the
        // batch close for l1.
        Assert.Equal(["ord-l2", "ord-l1"], t.Core.Sent.Where(s => s.Command.PayloadCase == CoreCommand.PayloadOneofCase.ClosePosition)
            .Select(s => s.Command.ClosePosition.OrderId));
        // With the All filter on EURUSD, l1 is already in flight from the batch, and the given set
        // names only s1.
        Assert.Equal(["s1"], t.State.ClosePositions(PositionCloseFilter.All, "EURUSD", new HashSet<string> { "s1" }).Select(row => row.PositionId));
    }
}
