using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Google.Protobuf.Collections;
using Sylerex.Desktop.V1;

namespace JalroLia.State;

public sealed partial class TerminalState : INotifyPropertyChanged
{
    private static PlacePendingOrder? DraftFor(PendingRow row)
    {
        // Both the short and the enum-prefixed spellings are accepted. Anything else gives no
        // draft.
        var side = row.Side switch
        {
            "BUY" or "SIDE_BUY" => "BUY",
            "SELL" or "SIDE_SELL" => "SELL",
            _ => "",
        };
        var kind = row.OrderType switch
        {
            "LIMIT" or "ORDER_TYPE_LIMIT" => "LIMIT",
            "STOP" or "ORDER_TYPE_STOP" => "STOP",
            _ => "",
        };
        // A draft needs a known side and kind and a volume and trigger price above zero. Otherwise
        // the result is null.
        return side.Length > 0 && kind.Length > 0
               && DecimalStringOrder.Compare(row.Volume, "0") is > 0
               && DecimalStringOrder.Compare(row.TriggerPrice, "0") is > 0
            ? new PlacePendingOrder
            {
                SymbolId = row.Symbol, Side = side, OrderType = kind,
                Volume = row.Volume, TriggerPrice = row.TriggerPrice,
                StopLoss = OptionalPrice(row.StopLoss),
                TakeProfit = OptionalPrice(row.TakeProfit),
            }
            : null;
    }

    /// <summary>
    /// The "—" placeholder and a zero price both mean no price and become an empty string.
    /// </summary>
    private static string OptionalPrice(string price) =>
        price != "—" && DecimalStringOrder.Compare(price, "0") != 0 ? price : "";

    /// <summary>
    /// Returns the first failing rule's message, or null when all pass. An empty stop or take is
    /// not checked. Equality with the trigger is rejected: a buy at trigger 1.2000 with stop 1.2000
    /// fails.
    /// </summary>
    private static string? ValidatePendingPrices(string side, string trigger, string stop, string take)
    {
        if (DecimalStringOrder.Compare(trigger, "0") is not > 0)
            return "Enter a positive trigger price.";
        if (stop.Length > 0 && DecimalStringOrder.Compare(stop, "0") is not > 0)
            return "Enter a positive Stop Loss price.";
        if (take.Length > 0 && DecimalStringOrder.Compare(take, "0") is not > 0)
            return "Enter a positive Take Profit price.";
        // Any side other than the two sell spellings is checked as a buy.
        var sell = side is "SELL" or "SIDE_SELL";
        if (stop.Length > 0
            && (sell ? DecimalStringOrder.Compare(stop, trigger) is <= 0
                     : DecimalStringOrder.Compare(stop, trigger) is >= 0))
            return sell ? "Stop Loss must be ABOVE the trigger price." : "Stop Loss must be BELOW the trigger price.";
        if (take.Length > 0
            && (sell ? DecimalStringOrder.Compare(take, trigger) is >= 0
                     : DecimalStringOrder.Compare(take, trigger) is <= 0))
            return sell ? "Take Profit must be BELOW the trigger price." : "Take Profit must be ABOVE the trigger price.";
        return null;
    }

    public bool ShowsQuickTrade => _showsQuickTrade;

    /// <summary>The cards of the symbol the chart is currently on.</summary>
    public IReadOnlyList<QuickTradeCard> QuickTradeCards =>
        SelectedSymbolId is { } symbol && _quickTradeCharts.TryGetValue(symbol, out var context)
            ? context.Cards
            : Array.Empty<QuickTradeCard>();

    /// <summary>The Add picker's candidates: every watchlist symbol in preview and every
    /// tradable catalog symbol in a session (Core still vets each one itself).</summary>
    public IEnumerable<string> QuickTradeSymbols =>
        IsPreview
            ? WatchRows.Select(row => row.SymbolId)
            : _catalog?.Symbols.Where(symbol => symbol.IsTradable).Select(symbol => symbol.SymbolId)
              ?? Enumerable.Empty<string>();

    /// <summary>Switching QT on or off is the user's own act: turning it back on forgets the
    /// current symbol's dismissal so the default card returns; the setting is saved with the
    /// chart settings.</summary>
    public void SetQuickTradeVisible(bool visible)
    {
        _showsQuickTrade = visible;
        // No context is created here. A dismissal is cleared only where one already exists.
        if (visible && SelectedSymbolId is { } selected
            && _quickTradeCharts.TryGetValue(selected, out var context))
        {
            context.DefaultDismissed = false;
        }
        SaveChartSettings();
        RefreshQuickTradeCards();
    }

    /// <summary>The guard is checked twice: the button predicate is a UI contract, the add
    /// itself refuses too — a card exists only for a candidate symbol in the selected symbol's
    /// context and never twice.</summary>
    public bool AddQuickTradeCard(string symbol)
    {
        if (SelectedSymbolId is not { } selected || !QuickTradeSymbols.Contains(symbol))
            return false;
        var context = QuickTradeContext(selected);
        if (context.Cards.Any(card => card.SymbolId == symbol)) return false;
        // Adding a card also switches QT on.
        _showsQuickTrade = true;
        context.Cards.Add(NewQuickTradeCard(symbol));
        SaveChartSettings();
        RefreshQuickTradeCards();
        return true;
    }

    /// <summary>Removing the default chart card dismisses it for this symbol.</summary>
    public void RemoveQuickTradeCard(QuickTradeCard card)
    {
        if (SelectedSymbolId is { } selected
            && _quickTradeCharts.TryGetValue(selected, out var context)
            && context.Cards.Remove(card))
        {
            // Only removing the chart symbol's own card dismisses the default. The OR keeps an
            // earlier dismissal.
            context.DefaultDismissed |= card.SymbolId == selected;
            RefreshQuickTradeCards();
        }
    }

    /// <summary>A non-empty entry is remembered for new cards and saved with the chart
    /// settings.</summary>
    public void SetQuickTradeVolume(QuickTradeCard card, string volume)
    {
        card.Volume = volume;
        // A blank entry stays on the card but does not replace the remembered volume.
        if (!string.IsNullOrWhiteSpace(volume))
        {
            _quickTradeVolume = volume;
            SaveChartSettings();
        }
    }

    /// <summary>
    /// The live watch row wins over the card's own quote.
    /// </summary>
    public WatchRow? QuickTradePrice(QuickTradeCard card) =>
        RowFor(card.SymbolId) ?? card.Quote;

    /// <summary>The buy/sell buttons stay disabled until the card holds a volume, a
    /// complete shaped quote and a connected Core session.</summary>
    public bool CanQuickTrade(QuickTradeCard card) =>
        _showsQuickTrade
        && IsConnectedForTrading
        && !TicketSubmissionBlocked
        && QuickTradeCards.Contains(card)
        && QuickTradeSymbols.Contains(card.SymbolId)
        && !_shapedUnavailable.Contains(card.SymbolId)
        && !string.IsNullOrWhiteSpace(card.Volume)
        && QuickTradePrice(card) is { Bid.Length: > 0, Ask.Length: > 0 } quote
        && quote.Bid != "—" && quote.Ask != "—"
        && (IsPreview || quote.IsShapedLive);

    /// <summary>Sends a market order without stop loss or take profit, only while the card
    /// can trade.</summary>
    public void SubmitQuickTrade(QuickTradeCard card, string side)
    {
        // The guard is checked again at submit, since the state may have changed after the button
        // was enabled.
        if (CanQuickTrade(card))
            SendMarketOrder(card.SymbolId, side, card.Volume, "", "", card);
    }

    private QuickTradeChart QuickTradeContext(string symbol)
    {
        if (!_quickTradeCharts.TryGetValue(symbol, out var context))
        {
            context = new QuickTradeChart();
            _quickTradeCharts.Add(symbol, context);
        }
        return context;
    }

    private QuickTradeCard NewQuickTradeCard(string symbol) => new(symbol, _quickTradeVolume);

    private void RefreshQuickTradeCards()
    {
        // Cards whose symbol is no longer a candidate are removed from every chart, not only the
        // selected one.
        var allowed = QuickTradeSymbols.ToHashSet();
        foreach (var context in _quickTradeCharts.Values)
            context.Cards.RemoveAll(card => !allowed.Contains(card.SymbolId));
        if (_showsQuickTrade && SelectedSymbolId is { } selected && allowed.Contains(selected))
        {
            var context = QuickTradeContext(selected);
            // The default card is recreated only if it was not dismissed and is missing. Inserting
            // it at 0 keeps it first.
            if (!context.DefaultDismissed && !context.Cards.Any(card => card.SymbolId == selected))
                context.Cards.Insert(0, NewQuickTradeCard(selected));
        }
        // The watchlist is resent only while a session is commanded.
        if (SessionCommanded)
            SendWatchlist(false);
        Raise(nameof(QuickTradeCards));
    }

    /// <summary>A lost Core session carries no decision; the cards and their quotes are ephemeral.</summary>
    private void ClearQuickTradeCards()
    {
        _quickTradeCharts.Clear();
        _quickTradeReconciling = null;
        Raise(nameof(QuickTradeCards));
    }

    private void ApplyQuickTradeQuote(ShapedQuoteUpdated quote)
    {
        // Only the selected chart's cards receive the quote. Cards kept for other charts are not
        // updated.
        foreach (var card in QuickTradeCards.Where(card => card.SymbolId == quote.SymbolId))
            card.Quote.ApplyShaped(quote);
    }

    private void SetQuickTradeStatus(QuickTradeCard card, string status)
    {
        card.Status = status;
        Raise("Status");
    }

    /// <summary>
    /// The script's market-data declaration: the requested symbol/timeframe pairs, limited
    /// to the candidate symbols, become the bar scopes. The set reaches Core only while a
    /// session is commanded; an unchanged set sends nothing.
    /// </summary>
    public void SetScriptBarScopes(IEnumerable<(string Symbol, string Timeframe)> scopes)
    {
        var allowed = QuickTradeSymbols.ToHashSet(StringComparer.Ordinal);
        var next = scopes
            .Where(scope => allowed.Contains(scope.Symbol))
            .Distinct()
            .Select(scope => new BarScope { SymbolId = scope.Symbol, Timeframe = scope.Timeframe })
            .ToArray();
        // BarScope messages compare by value, but order still counts, so a reordered set is sent
        // again.
        if (_scriptScopes.SequenceEqual(next)) return;
        _scriptScopes.Clear();
        _scriptScopes.AddRange(next);
        if (SessionCommanded)
            SendBarSubscriptions();
    }

    /// <summary>
    /// One live Generate command: content must be loadable and nothing pending. The single
    /// generation slot is claimed synchronously here so a second command can never slip in;
    /// a timeout or cancellation cancels the command and frees the slot.
    /// </summary>
    public async Task<GenerateScriptResult> GenerateScriptAsync(GenerateScript request, CancellationToken cancellation)
    {
        if (!CanLoadContent || _scriptGenerationCommand != 0)
            return new GenerateScriptResult { Failure = GenerateScriptResult.Types.Failure.Unavailable };
        // Continuations run asynchronously, so TrySetResult in FinishScriptGeneration never runs
        // the awaiting caller inline.
        var completion = new TaskCompletionSource<GenerateScriptResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var id = _commander.Send(new CoreCommand { GenerateScript = request });
        // The command was not sent, so the slot is left unclaimed and there is nothing to cancel.
        if (id == 0)
            return new GenerateScriptResult { Failure = GenerateScriptResult.Types.Failure.Transport };
        _scriptGenerationCommand = id;
        _scriptGeneration = completion;
        try
        {
            // The local bound keeps the wait from being open-ended when Core stays silent.
            return await completion.Task
                .WaitAsync(TimeSpan.FromSeconds(75), cancellation);
        }
        catch (TimeoutException)
        {
            _commander.Cancel(id);
            return new GenerateScriptResult { Failure = GenerateScriptResult.Types.Failure.Transport, Error = "Script generation timed out." };
        }
        catch (OperationCanceledException)
        {
            _commander.Cancel(id);
            throw;
        }
        finally
        {
            // The slot is freed only if it still holds this id. ResetScripts may have freed it
            // already, and a newer command may now own it.
            if (_scriptGenerationCommand == id)
            {
                _scriptGenerationCommand = 0;
                _scriptGeneration = null;
            }
        }
    }

    private void FinishScriptGeneration(ulong commandId, GenerateScriptResult result)
    {
        // A result for any other command id is ignored.
        if (_scriptGenerationCommand == commandId)
            _scriptGeneration?.TrySetResult(result);
    }

    /// <summary>The bars declaration ends where the session ends: the set clears and a
    /// pending generation is cancelled.</summary>
    private void ResetScripts()
    {
        _scriptScopes.Clear();
        // With no generation pending there is nothing to cancel.
        if (_scriptGenerationCommand == 0) return;
        // Cancelling the completion makes the awaiting call throw OperationCanceledException,
        // which cancels the command and rethrows to the caller.
        _scriptGeneration?.TrySetCanceled();
        _scriptGeneration = null;
        _scriptGenerationCommand = 0;
    }

    /// <summary>The fixed suggestion chips.</summary>
    public static readonly string[] AssistantSuggestions =
        ["What's my balance?", "Show my open positions", "How did I do this week?", "What's the price of XAUUSD?"];
    public StatementPeriod SelectedStatementPeriod { get; private set; }
    public StatementEntryFilter SelectedStatementFilter { get; private set; }
    public bool StatementLoaded { get; private set; }

    public bool StatementLoading => _statementRequestId != 0;
    /// <summary>The committed pages filtered by the entry filter, in the order received.</summary>
    public IEnumerable<JournalRow> StatementRows =>
        _statementRows.Where(row => Statement.Matches(SelectedStatementFilter, row.EntryType));

    /// <summary>A display filter over the committed rows — never a new query.</summary>
    public void SetStatementFilter(StatementEntryFilter filter)
    {
        SelectedStatementFilter = filter;
        Raise(nameof(StatementRows));
    }

    /// <summary>Switching the period clears the committed object first; the in-flight
    /// load, if any, is abandoned so its late page can never reach the new period.</summary>
    public void SetStatementPeriod(StatementPeriod period)
    {
        // Reselecting the same period keeps the loaded pages and any load in flight.
        if (SelectedStatementPeriod == period) return;
        SelectedStatementPeriod = period;
        // The cancel must come before ResetStatement, which zeroes the request id it needs.
        if (StatementLoading) _commander.Cancel(_statementRequestId);
        ResetStatement();
        LoadStatement();
    }

    /// <summary>Loading is demand-driven and only while the trading side is live.</summary>
    public void LoadStatement()
    {
        // Every load restarts from the first page.
        if (IsPreview || !IsConnectedForTrading || StatementLoading) return;
        StatementNextCursor = "";
        // The bounds are fixed when the first page is requested, so every later page queries the
        // same window even as time passes.
        _statementBounds = Statement.Bounds(SelectedStatementPeriod, DateTimeOffset.UtcNow);
        RequestStatement("");
    }

    /// <summary>The one next page — never automatic.</summary>
    public void LoadMoreStatement()
    {
        if (IsConnectedForTrading && !StatementLoading && StatementNextCursor.Length > 0)
            RequestStatement(StatementNextCursor);
    }

    private void RequestStatement(string cursor)
    {
        _statementRequestedCursor = cursor;
        _statementRequestId = _commander.Send(new CoreCommand
        {
            LoadJournal = new LoadJournal
            {
                Limit = 100, Cursor = cursor, From = _statementBounds.From, To = _statementBounds.To,
            },
        });
        // Send returns 0 when nothing went out. The request id then stays 0, so StatementLoading
        // is false and the user can retry.
        StatementFailure = _statementRequestId == 0 ? "The statement request could not be sent." : "";
        NotifyStatement();
    }

    private void ApplyStatement(ulong commandId, JournalLoaded page)
    {
        if (!IsStatementReply(commandId)) return;
        // An empty requested cursor means this is a first page, so it replaces the committed rows
        // and the seen ids. Any later page appends.
        if (_statementRequestedCursor.Length == 0) { _statementRows.Clear(); _statementEntryIds.Clear(); }
        foreach (var row in page.Rows)
        {
            // Rows without an entry id are always kept. A repeated id from an overlapping page is
            // dropped. Each row is cloned so the list holds its own copy.
            if (row.EntryId.Length == 0 || _statementEntryIds.Add(row.EntryId))
                _statementRows.Add(row.Clone());
        }
        // A next cursor equal to the one just requested counts as the end, so Load More cannot
        // fetch the same page forever. Any other cursor is kept for the next request.
        StatementNextCursor = page.NextCursor == _statementRequestedCursor ? "" : page.NextCursor;
        _statementRequestId = 0;
        StatementLoaded = true;
        NotifyStatement();
    }

    /// <summary>
    /// Zero means nothing is in flight, so a late reply to an abandoned or cancelled request never
    /// matches.
    /// </summary>
    private bool IsStatementReply(ulong commandId) =>
        _statementRequestId != 0 && commandId == _statementRequestId;

    private void FailStatement(string message)
    {
        // Clearing the request id frees loading for a retry. The rows already committed stay.
        _statementRequestId = 0;
        StatementFailure = message;
        NotifyStatement();
    }

    private void ResetStatement()
    {
        _statementRows.Clear();
        _statementEntryIds.Clear();
        _statementRequestId = 0;
        StatementLoaded = false;
        StatementNextCursor = "";
        StatementFailure = "";
        NotifyStatement();
    }

    private void NotifyStatement()
    {
        Raise(nameof(StatementRows));
    }

    private sealed record AlgoRequest(CoreCommand.PayloadOneofCase Kind, string Id, string Verb, string Cursor);

    private sealed record PanelLayout(
        bool Watchlist,
        bool Toolbox,
        bool TopToolbar,
        string? Theme = null,
        bool OneTouchTrading = false,
        bool ThemeChosen = false);

    private sealed partial record ChartSettings(
        int ChartType,
        bool ShowVolume,
        bool ShowGrid,
        bool? ShowQuickTrade = null,
        string? QuickTradeVolume = null);
}
