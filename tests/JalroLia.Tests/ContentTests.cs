/*
 * These tests drive TerminalState's content feeds through the Terminal harness by answering the
 * exact command id that each request sent. They cover cursor paging with duplicate rows dropped
 * for history and the statement journal, local statement filtering, and news with failure copy.
 * They also cover a calendar that is not refetched while fresh and notification unread counts that
 * survive a new terminal on the same directory. Further tests check the assistant chat, whose
 * transcript is stored in that directory and whose order cards place one market order. The last
 * ones cover awaitable script generation with a single slot, and replay and backtest frames
 * returned through events.
 */
using JalroLia.State;
using Sylerex.Desktop.V1;

namespace JalroLia.Tests;

public class ContentTests
{
    /// <summary>
    /// The optional directory lets two Terminals share stored state, as the notification and
    /// assistant tests need.
    /// </summary>
    private static Terminal Connected(string? dir = null)
    {
        var t = new Terminal(dir);
        t.SignIn();
        return t;
    }

    /// <summary>
    /// Rows are told apart by OrderId, which the paging test uses to show duplicates are dropped.
    /// </summary>
    private static HistoryRow Deal(string id) => new() { OrderId = id, SymbolId = "EURUSD", Volume = "1" };

    [Fact]
    public void HistoryLoadsOnConnectAndPagesOnTheCursor()
    {
        var t = Connected();
        // Signing in alone issues the first history request: limit 100, empty cursor.
        var (first, command) = t.Core.Last(CoreCommand.PayloadOneofCase.LoadHistory);
        Assert.Equal((100, ""), (command.LoadHistory.Limit, command.LoadHistory.Cursor));
        var page = new HistoryLoaded { NextCursor = "c2", Total = 3 };
        page.Rows.Add(Deal("a"));
        page.Rows.Add(Deal("b"));
        t.Apply(first, e => e.HistoryLoaded = page);

        // LoadMoreHistory sends the page's NextCursor, "c2".
        t.State.LoadMoreHistory();
        var (second, more) = t.Core.Last(CoreCommand.PayloadOneofCase.LoadHistory);
        Assert.Equal("c2", more.LoadHistory.Cursor);
        var next = new HistoryLoaded { Total = 3 };
        next.Rows.Add(Deal("b"));
        next.Rows.Add(Deal("c"));
        // An answer under a different id is ignored, and the history keeps its two rows.
        t.Apply(second + 9, e => e.HistoryLoaded = next);
        Assert.Equal(2, t.State.History.Count);
        t.Apply(second, e => e.HistoryLoaded = next);

        // The real answer adds only "c", since "b" is already present.
        Assert.Equal(["a", "b", "c"], t.State.History.Select(row => row.OrderId));
        // The last page has no NextCursor, so the cursor becomes empty.
        Assert.Equal("", t.State.HistoryNextCursor);
        t.State.LoadMoreHistory();
        // With an empty cursor, LoadMoreHistory sends nothing, and only two history requests
        // exist.
        Assert.Equal(2, t.Core.Count(CoreCommand.PayloadOneofCase.LoadHistory));
    }

    [Fact]
    public void TheStatementPagesWithinItsPeriodAndFiltersLocally()
    {
        var t = Connected();
        // Choosing a period starts the journal from an empty cursor with limit 100 and a non-empty
        // From bound.
        t.State.SetStatementPeriod(StatementPeriod.Last7Days);
        var (id, command) = t.Core.Last(CoreCommand.PayloadOneofCase.LoadJournal);
        Assert.Equal(("", 100), (command.LoadJournal.Cursor, command.LoadJournal.Limit));
        Assert.NotEqual("", command.LoadJournal.From);
        var page = new JournalLoaded { NextCursor = "n" };
        page.Rows.Add(new JournalRow { EntryId = "1", EntryType = "TRADE_OPEN" });
        page.Rows.Add(new JournalRow { EntryId = "2", EntryType = "DEPOSIT" });
        t.Apply(id, e => e.JournalLoaded = page);

        t.State.LoadMoreStatement();
        var (moreId, more) = t.Core.Last(CoreCommand.PayloadOneofCase.LoadJournal);
        // The next page keeps the period's From and only advances the cursor.
        Assert.Equal(("n", command.LoadJournal.From), (more.LoadJournal.Cursor, more.LoadJournal.From));
        var last = new JournalLoaded { NextCursor = "n" };
        last.Rows.Add(new JournalRow { EntryId = "2", EntryType = "DEPOSIT" });
        last.Rows.Add(new JournalRow { EntryId = "3", EntryType = "bonus_credit" });
        t.Apply(moreId, e => e.JournalLoaded = last);

        // Entry "2" arrives twice but is kept once, which gives three rows.
        Assert.Equal(3, t.State.StatementRows.Count());
        Assert.Equal("", t.State.StatementNextCursor);
        t.State.SetStatementFilter(StatementEntryFilter.CreditAndBonus);
        // The CreditAndBonus filter keeps the lower-case "bonus_credit" entry and drops TRADE_OPEN
        // and DEPOSIT.
        Assert.Equal(["3"], t.State.StatementRows.Select(row => row.EntryId));
    }

    [Fact]
    public void AFailedStatementPageKeepsTheRowsAndAllowsARetry()
    {
        var t = Connected();
        t.State.LoadStatement();
        var id = t.Core.Last(CoreCommand.PayloadOneofCase.LoadJournal).Id;

        // A CommandFailed answer ends the statement load with failure copy instead of leaving it
        // loading.
        t.Apply(id, e => e.CommandFailed = new CommandFailed());

        Assert.Equal("Could not load the statement. Try again.", t.State.StatementFailure);
        Assert.False(t.State.StatementLoading);
        t.State.LoadStatement();
        // Calling LoadStatement again after the failure sends a second journal request.
        Assert.Equal(2, t.Core.Count(CoreCommand.PayloadOneofCase.LoadJournal));
    }

    [Fact]
    public void NewsPagesByCategoryAndAFailedPageShowsItsCopy()
    {
        var t = Connected();
        var changes = 0;
        // Counts ContentFeedsChanged notifications across the request, the page and the failure.
        t.State.ContentFeedsChanged += () => changes++;
        t.State.RequestNews("FOREX", more: false);
        var (id, command) = t.Core.Last(CoreCommand.PayloadOneofCase.LoadNews);
        Assert.Equal(("FOREX", ""), (command.LoadNews.Category, command.LoadNews.Cursor));
        // News is marked loading until its answer arrives.
        Assert.True(t.State.News.Loading);
        var page = new NewsLoaded { NextCursor = "p2" };
        page.Items.Add(new NewsItem { Id = "n1", Title = "Rates" });
        t.Apply(id, e => e.NewsLoaded = page);
        Assert.Equal(["n1"], t.State.News.Rows.Select(item => item.Id));

        t.State.RequestNews("FOREX", more: true);
        var (moreId, more) = t.Core.Last(CoreCommand.PayloadOneofCase.LoadNews);
        Assert.Equal("p2", more.LoadNews.Cursor);
        // An ErrorCode on the second page sets the failure copy and keeps the rows already loaded.
        t.Apply(moreId, e => e.NewsLoaded = new NewsLoaded { ErrorCode = "UNAVAILABLE" });

        Assert.Equal("Couldn't load news. Try again.", t.State.News.Failure);
        Assert.Equal(["n1"], t.State.News.Rows.Select(item => item.Id));
        Assert.True(changes >= 3);
    }

    [Fact]
    public void TheCalendarLoadsTheWeekAndAFreshOneIsNotFetchedAgainUnlessForced()
    {
        var t = Connected();
        t.State.RequestCalendar(force: false);
        var (id, command) = t.Core.Last(CoreCommand.PayloadOneofCase.LoadEconomicCalendar);
        // From and To are compared ordinally and From sorts first.
        Assert.True(string.CompareOrdinal(command.LoadEconomicCalendar.From, command.LoadEconomicCalendar.To) < 0);
        // FetchedAt set to now keeps the loaded week fresh for the non-forced request below.
        var page = new EconomicCalendarLoaded { FetchedAt = DateTimeOffset.UtcNow.ToString("o") };
        page.Events.Add(new EconomicEvent { Id = "e1", Impact = "High", Currency = "USD" });
        t.Apply(id, e => e.EconomicCalendarLoaded = page);
        // CalendarImpactRank maps "High" to 3.
        Assert.Equal(3, TerminalState.CalendarImpactRank(t.State.Calendar.Rows.Single().Impact));

        t.State.RequestCalendar(force: false);
        // A non-forced request on a fresh calendar sends nothing; force: true below sends again.
        Assert.Equal(1, t.Core.Count(CoreCommand.PayloadOneofCase.LoadEconomicCalendar));
        t.State.RequestCalendar(force: true);
        Assert.Equal(2, t.Core.Count(CoreCommand.PayloadOneofCase.LoadEconomicCalendar));
    }

    [Fact]
    public void NotificationsCountUnreadUntilTheInboxIsOpened()
    {
        using var dir = new TempDir();
        var t = Connected(dir.Path);
        t.State.RequestNotifications(more: false);
        var page = new NotificationsLoaded();
        page.Items.Add(new NotificationItem { Id = "1", CreatedAt = "2026-12-01T10:00:00Z" });
        page.Items.Add(new NotificationItem { Id = "2", CreatedAt = "2026-12-02T10:00:00Z" });
        t.Apply(t.Core.Last(CoreCommand.PayloadOneofCase.LoadNotifications).Id, e => e.NotificationsLoaded = page);
        // Both loaded notifications count as unread.
        Assert.Equal(2, t.State.NotificationsUnread);

        // Opening the inbox clears the unread count, and closing it does not restore it.
        t.State.SetNotificationInboxOpen(true);
        Assert.Equal(0, t.State.NotificationsUnread);
        t.State.SetNotificationInboxOpen(false);
        Assert.Equal(0, t.State.NotificationsUnread);

        // A second terminal on the same directory uses what the first stored, so only the newly
        // added item 3 counts as unread.
        var again = Connected(dir.Path);
        again.State.RequestNotifications(more: false);
        page.Items.Add(new NotificationItem { Id = "3", CreatedAt = "2026-12-03T10:00:00Z" });
        again.Apply(again.Core.Last(CoreCommand.PayloadOneofCase.LoadNotifications).Id, e => e.NotificationsLoaded = page);
        Assert.Equal(1, again.State.NotificationsUnread);
    }

    [Fact]
    public void FeedsNeedALiveSessionAndALostSessionFailsTheirRequests()
    {
        var t = new Terminal();
        t.State.RequestNews("", false);
        Assert.Equal(0, t.Core.Count(CoreCommand.PayloadOneofCase.LoadNews));

        var session = t.SignIn();
        t.State.RequestNews("", false);
        t.Status(session, Sylerex.Desktop.V1.SessionStatusChanged.Types.Status.AuthFailed);

        Assert.False(t.State.News.Loading);
        Assert.Equal("Couldn't load news. Try again.", t.State.News.Failure);
    }

    [Fact]
    public void TheAssistantSendsTheTranscriptAndKeepsTheReplyWithItsCard()
    {
        using var dir = new TempDir();
        var t = Connected(dir.Path);
        // The text is sent trimmed, as a single "user" message.
        t.State.AssistantSend("  Buy gold  ");
        var (id, command) = t.Core.Last(CoreCommand.PayloadOneofCase.AssistantChat);
        Assert.Equal(("user", "Buy gold"), (command.AssistantChat.Messages.Single().Role, command.AssistantChat.Messages.Single().Content));
        Assert.True(t.State.AssistantThinking);
        // A second send while the assistant is thinking issues no new chat command.
        t.State.AssistantSend("again");
        Assert.Equal(1, t.Core.Count(CoreCommand.PayloadOneofCase.AssistantChat));

        var reply = new AssistantReplyDelivered { Reply = "Here is a draft." };
        reply.Cards.Add(new AssistantCard { Kind = "order_draft", Symbol = "XAUUSD", Side = "buy", OrderType = "MARKET", Volume = "0.10", Placeable = true });
        t.Apply(id, e => e.AssistantReply = reply);
        Assert.False(t.State.AssistantThinking);
        // The transcript now holds the user message and the reply with its card, and both are
        // stored in the directory.
        Assert.Equal(2, t.State.AssistantMessages.Count);
        Assert.Equal(2, AssistantTranscriptStore.Load(dir.Path).Count);

        // Clearing empties the messages in memory and in the store.
        t.State.AssistantClearTranscript();
        Assert.Empty(t.State.AssistantMessages);
        Assert.Empty(AssistantTranscriptStore.Load(dir.Path));
    }

    [Fact]
    public void AnAssistantCardIsPlacedOnceAndResolvedByItsTradeResult()
    {
        var t = Connected();
        // Gives XAUUSD a live quote before the card is placed.
        t.Market(("XAUUSD", "2400.00", "2400.50"));
        t.State.AssistantSend("buy gold");
        var reply = new AssistantReplyDelivered { Reply = "ok" };
        reply.Cards.Add(new AssistantCard { Kind = "order_draft", Symbol = "XAUUSD", Side = "buy", OrderType = "MARKET", Volume = "0.10", Placeable = true });
        t.Apply(t.Core.Last(CoreCommand.PayloadOneofCase.AssistantChat).Id, e => e.AssistantReply = reply);
        var message = t.State.AssistantMessages.Last();

        t.State.AssistantPlaceCard(message.Id);
        // Placing the same card twice sends only one market order, and the draft's "buy" side is
        // sent as "BUY".
        t.State.AssistantPlaceCard(message.Id);
        var (id, command) = t.Core.Last(CoreCommand.PayloadOneofCase.PlaceMarketOrder);
        Assert.Equal(1, t.Core.Count(CoreCommand.PayloadOneofCase.PlaceMarketOrder));
        Assert.Equal(("XAUUSD", "BUY", "0.10"), (command.PlaceMarketOrder.SymbolId, command.PlaceMarketOrder.Side, command.PlaceMarketOrder.Volume));
        Assert.Equal(CardPlacement.Placing, message.Card!.Placement);

        // An accepted trade result for that order marks the card Placed and records the ticket
        // from the result.
        t.TradeResult(id, TradeCommandResult.Types.Outcome.Accepted);
        Assert.Equal((CardPlacement.Placed, "#7"), (message.Card.Placement, message.Card.PlacementTicket));
    }

    [Fact]
    public void AnAssistantFailureShowsItsCopy()
    {
        var t = Connected();
        t.State.AssistantSend("hi");
        t.Apply(t.Core.Last(CoreCommand.PayloadOneofCase.AssistantChat).Id,
            e => e.AssistantReply = new AssistantReplyDelivered { Failure = AssistantReplyDelivered.Types.Failure.RateLimited });

        // A RateLimited failure shows its own copy and adds no assistant message.
        Assert.Equal("You're sending messages a little fast — give it a moment and try again.", t.State.AssistantErrorText);
        Assert.Single(t.State.AssistantMessages);
    }

    [Fact]
    public async Task ScriptGenerationReturnsTheCoresResultAndHoldsOneSlot()
    {
        var t = Connected();
        var pending = t.State.GenerateScriptAsync(new GenerateScript { Description = "ema cross" }, CancellationToken.None);
        // While the first generation is pending, a second call completes at once with Unavailable
        // and sends nothing.
        var busy = await t.State.GenerateScriptAsync(new GenerateScript(), CancellationToken.None);
        Assert.Equal(GenerateScriptResult.Types.Failure.Unavailable, busy.Failure);

        var id = t.Core.Last(CoreCommand.PayloadOneofCase.GenerateScript).Id;
        // Answering the first command's id completes the first task with the core's source.
        t.Apply(id, e => e.GenerateScriptResult = new GenerateScriptResult { Source = "plot(close)" });

        Assert.Equal("plot(close)", (await pending).Source);
    }

    [Fact]
    public async Task AScriptGenerationTheCoreCannotServeFailsWithTransport()
    {
        var t = Connected();
        var pending = t.State.GenerateScriptAsync(new GenerateScript(), CancellationToken.None);
        t.Apply(t.Core.Last(CoreCommand.PayloadOneofCase.GenerateScript).Id, e => e.CommandFailed = new CommandFailed());

        // A CommandFailed answer completes the task with the Transport failure rather than
        // throwing.
        Assert.Equal(GenerateScriptResult.Types.Failure.Transport, (await pending).Failure);
    }

    [Fact]
    public void ReplayAndBacktestCommandsGoToTheCoreAndTheirFramesComeBack()
    {
        var t = Connected();
        BarReplayFrame? replay = null;
        BacktestFrame? backtest = null;
        t.State.ReplayFrame += frame => replay = frame;
        t.State.StrategyFrame += frame => backtest = frame;

        // SendReplay and SendBacktest return the command ids under which their frames are
        // answered.
        var replayId = t.State.SendReplay(new BarReplayCommand { ReplayId = "r", Action = BarReplayCommand.Types.Action.Start, SymbolId = "EURUSD" });
        var testId = t.State.SendBacktest(new BacktestCommand { BacktestId = "b", Action = BacktestCommand.Types.Action.Probe });
        Assert.NotEqual(0UL, replayId);
        Assert.Equal("b", t.Core.Last(CoreCommand.PayloadOneofCase.Backtest).Command.Backtest.BacktestId);

        // Frames answered under those ids are raised through ReplayFrame and StrategyFrame.
        t.Apply(replayId, e => e.BarReplayFrame = new BarReplayFrame { ReplayId = "r", Status = "READY" });
        t.Apply(testId, e => e.BacktestFrame = new BacktestFrame());
        Assert.Equal("READY", replay?.Status);
        Assert.NotNull(backtest);

        // A state constructed with true as its first argument returns 0 from SendReplay.
        var preview = new TerminalState(true, new MemoryTokenStore(), new RecordingCommander());
        Assert.Equal(0UL, preview.SendReplay(new BarReplayCommand()));
    }
}
