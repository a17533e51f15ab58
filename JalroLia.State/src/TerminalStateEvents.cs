/*
 * Turns each incoming core event into the terminal's bindable state and raises the matching change
 * notifications. Apply switches on the payload case, and most cases are dropped unless
 * EventsAuthorized holds; session-level events are also checked against the session command id.
 * Book and catalog snapshots are merged in place through ReconcileRows, so existing row objects
 * keep their identity. A pending or unknown trade result adds a reconciling hold, and that hold
 * stays until a later book snapshot for the same authority releases it. Session status changes
 * fail or reset in-flight requests so no caller is left waiting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Google.Protobuf;
using Sylerex.Core.Bindings;
using Sylerex.Desktop.V1;

namespace JalroLia.State;

public sealed partial class TerminalState : INotifyPropertyChanged
{
    /// <summary>
    /// Every listed case returns after handling its payload. Payload cases not listed here fall out
    /// of the switch and are ignored.
    /// </summary>
    public void Apply(CoreEvent coreEvent)
    {
        // True only for a reply to the recorded session command. The nonzero check stops an
        // unsolicited event (CommandId 0) from counting as that reply when no session command is
        // recorded.
        var isStatus = coreEvent.CommandId == _sessionCommandId && _sessionCommandId != 0;
        switch (coreEvent.PayloadCase)
        {
            case CoreEvent.PayloadOneofCase.SessionStatusChanged:
                // This runs before the authorization check, so the session command's Connecting
                // reply clears the start flag even while events are not yet authorized.
                if (isStatus && coreEvent.SessionStatusChanged.Status == SessionStatusChanged.Types.Status.Connecting)
                    _awaitingSessionStart = false;
                // Status is applied only if it is unsolicited (id 0) or the session command's own
                // reply. Replies carrying any other command id are dropped.
                if (EventsAuthorized && (coreEvent.CommandId == 0 || isStatus))
                    ApplyStatus(coreEvent.SessionStatusChanged);
                return;
            // The broker registry is applied whether or not events are authorized.
            case CoreEvent.PayloadOneofCase.BrokerRegistryChanged:
                var brokers = coreEvent.BrokerRegistryChanged;
                Brokers = brokers.Brokers.ToList();
                RegistrySource = brokers.Source;
                RegistryErrorDetail = brokers.ErrorDetail;
                Raise(nameof(Brokers));
                Raise(nameof(RegistrySource));
                return;
            case CoreEvent.PayloadOneofCase.SymbolCatalogChanged:
                if (EventsAuthorized) ApplyCatalog(coreEvent.SymbolCatalogChanged);
                return;
            case CoreEvent.PayloadOneofCase.ShapedQuoteUpdated:
                if (!EventsAuthorized) return;
                var quote = coreEvent.ShapedQuoteUpdated;
                // A symbol leaves the unavailable set only when its quote is both available and
                // tradable. Any other quote marks it unavailable.
                if (quote.Available && quote.IsTradable) _shapedUnavailable.Remove(quote.SymbolId);
                else _shapedUnavailable.Add(quote.SymbolId);
                var quoteRow = RowFor(quote.SymbolId);
                quoteRow?.ApplyShaped(quote);
                // The chart keeps its own quote rows. The update is applied to a chart row only
                // when it is a different object from the watch row, so a shared row is not updated
                // twice.
                if (_chartQuotes.TryGetValue(quote.SymbolId, out var chartQuote) &&
                    !ReferenceEquals(chartQuote, quoteRow))
                {
                    chartQuote.ApplyShaped(quote);
                }
                ApplyQuickTradeQuote(quote);
                if (quote.SymbolId == SelectedSymbolId) RaiseTicket();
                ShapedQuote?.Invoke(quote);
                return;
            case CoreEvent.PayloadOneofCase.QuoteUpdated:
                // Raw ticks are only counted, and the count is kept even before authorization.
                RawTickCount++;
                Raise(nameof(RawTickCount));
                return;
            case CoreEvent.PayloadOneofCase.PositionBookChanged:
                if (!EventsAuthorized) return;
                var book = coreEvent.PositionBookChanged;
                // Merged in place, keyed by position id, so rows keep focus and expansion across
                // snapshots.
                ReconcileRows(Positions, book.Positions,
                    p => p.PositionId, row => row.PositionId, PositionRow.From,
                    (row, p) => { row.Update(p); });
                ReconcileChartProtection();
                RefreshPositionAttribution();
                ApplySymbolExposure(book.Exposures);
                PositionBookReconciling = book.NeedsReconciliation;
                // Builds a signature of positions that have no PnL. For example, position P1 on
                // EURUSD with error code X and P2 with no code give
                // "P1[EURUSD]:X,P2[...]:no-code". When every position has PnL, the signature is
                // empty.
                var pnlHoles = string.Join(",", book.Positions.Where(p => p.UnrealizedPnl.Length == 0)
                    .Select(p => $"{p.PositionId}[{p.SymbolId}]:{(p.PnlErrorCode.Length > 0 ? p.PnlErrorCode : "no-code")}"));
                // A diagnostic fires only when the signature changes. A return to empty is stored
                // silently, so a later recurrence of the same holes is reported again.
                if (pnlHoles != _lastMissingPnlSignature)
                {
                    _lastMissingPnlSignature = pnlHoles;
                    if (pnlHoles.Length > 0) Diagnostic?.Invoke($"positions without PnL: {pnlHoles}");
                }
                Raise(nameof(PositionBookReconciling));
                RaisePositions();
                // Position-book holds are released only once the book no longer needs
                // reconciliation.
                if (!book.NeedsReconciliation) ReleaseHolds(ReconciliationAuthority.PositionBook);
                return;
            case CoreEvent.PayloadOneofCase.PendingOrdersChanged:
                if (!EventsAuthorized) return;
                var pending = coreEvent.PendingOrdersChanged;
                ReconcileRows(Pending, pending.Items,
                    o => o.PendingOrderId, row => row.PendingOrderId, PendingRow.From,
                    (row, o) => { row.Update(o); });
                // Drops cancelled-edit ids whose pending order is no longer in the list, so the
                // set only tracks live orders.
                _cancelledPendingEdits.RemoveWhere(id => Pending.All(order => order.PendingOrderId != id));
                Raise(nameof(Pending));
                // Unlike the position book, each pending snapshot releases pending-book holds
                // unconditionally.
                ReleaseHolds(ReconciliationAuthority.PendingBook);
                return;
            case CoreEvent.PayloadOneofCase.AccountMetricsChanged:
                if (EventsAuthorized) Metrics.Apply(coreEvent.AccountMetricsChanged);
                return;
            case CoreEvent.PayloadOneofCase.HistoryLoaded:
                if (!EventsAuthorized) return;
                // Only the reply to the current request may touch HistoryLoadInFlight or
                // shift the cursor: a foreign reply (never issued by this state) and the
                // reply a filter switch abandoned must not let the abandoned page continue.
                if (!HistoryLoadInFlight || coreEvent.CommandId != _historyCommandId)
                {
                    Diagnostic?.Invoke($"ignored HistoryLoaded for foreign command {coreEvent.CommandId}");
                    return;
                }
                // A reply that passed the command check may first clear the list (after a filter
                // switch), then merge the page.
                var page = coreEvent.HistoryLoaded;
                if (_historyReplaceOnArrival) History.Clear();
                // The set dedupes by OrderId against both existing rows and earlier rows in the
                // same page. For example, existing {1,2} plus a page [2,3,3] adds only 3, once.
                var known = History.Select(r => r.OrderId).ToHashSet();
                foreach (var row in page.Rows)
                    if (known.Add(row.OrderId)) History.Add(HistoryDisplayRow.From(row));
                HistoryNextCursor = page.NextCursor;
                HistoryTotal = page.Total;
                HistoryLoadInFlight = false;
                HistoryLoadedOnce = true;
                Raise(nameof(HistoryLoadInFlight));
                Raise(nameof(HistoryNextCursor));
                Raise(nameof(HistoryTotal));
                Raise(nameof(History));
                return;
            case CoreEvent.PayloadOneofCase.JournalLoaded:
                if (EventsAuthorized) ApplyStatement(coreEvent.CommandId, coreEvent.JournalLoaded);
                return;
            case CoreEvent.PayloadOneofCase.NewsLoaded:
                if (EventsAuthorized) ApplyNewsLoaded(coreEvent.CommandId, coreEvent.NewsLoaded);
                return;
            case CoreEvent.PayloadOneofCase.EconomicCalendarLoaded:
                if (EventsAuthorized) ApplyCalendarLoaded(coreEvent.CommandId, coreEvent.EconomicCalendarLoaded);
                return;
            case CoreEvent.PayloadOneofCase.NotificationsLoaded:
                if (EventsAuthorized) ApplyNotificationsLoaded(coreEvent.CommandId, coreEvent.NotificationsLoaded);
                return;
            // The algo payloads go to ApplyAlgo without an authorization check here.
            case CoreEvent.PayloadOneofCase.AlgoCatalogLoaded:
            case CoreEvent.PayloadOneofCase.AlgoBotLoaded:
            case CoreEvent.PayloadOneofCase.AlgoDeploymentsLoaded:
            case CoreEvent.PayloadOneofCase.AlgoAccessLoaded:
            case CoreEvent.PayloadOneofCase.AlgoDeploymentResult:
            case CoreEvent.PayloadOneofCase.AlgoKeyResult:
            case CoreEvent.PayloadOneofCase.PineConnectorResult:
            case CoreEvent.PayloadOneofCase.PineSignalsLoaded:
                ApplyAlgo(coreEvent);
                return;
            case CoreEvent.PayloadOneofCase.BasketsLoaded:
                if (EventsAuthorized) ApplyBasketList(coreEvent.CommandId, coreEvent.BasketsLoaded);
                return;
            case CoreEvent.PayloadOneofCase.BasketStateChanged:
                if (EventsAuthorized) ApplyBasketChange(coreEvent.BasketStateChanged);
                return;
            case CoreEvent.PayloadOneofCase.BasketCommandResult:
                if (EventsAuthorized) ApplyBasketMutation(coreEvent.CommandId, coreEvent.BasketCommandResult);
                return;
            case CoreEvent.PayloadOneofCase.GenerateScriptResult:
                if (EventsAuthorized) FinishScriptGeneration(coreEvent.CommandId, coreEvent.GenerateScriptResult);
                return;
            case CoreEvent.PayloadOneofCase.BarSeriesChanged:
                if (!EventsAuthorized) return;
                BarSeries?.Invoke(coreEvent.BarSeriesChanged);
                return;
            case CoreEvent.PayloadOneofCase.BarReplayFrame:
                if (EventsAuthorized) ReplayFrame?.Invoke(coreEvent.BarReplayFrame);
                return;
            case CoreEvent.PayloadOneofCase.BacktestFrame:
                if (EventsAuthorized) StrategyFrame?.Invoke(coreEvent.BacktestFrame);
                return;
            // Uses the same acceptance rule as session status: unsolicited, or the session
            // command's reply.
            case CoreEvent.PayloadOneofCase.SessionTokensRotated:
                if (EventsAuthorized && (coreEvent.CommandId == 0 || isStatus))
                    ApplyTokensRotated(coreEvent.SessionTokensRotated);
                return;
            case CoreEvent.PayloadOneofCase.LoginFailed:
                // Taken together, the two guards always accept the session command's reply and
                // accept an unsolicited failure only while authorized. Failures carrying another
                // command id are dropped.
                if (!EventsAuthorized && !isStatus) return;
                if (coreEvent.CommandId != 0 && !isStatus) return;
                EndShellSession();
                Notice = $"Sign in failed: {coreEvent.LoginFailed.Code}";
                LoginFailedReceived?.Invoke(coreEvent.LoginFailed.Code);
                return;
            // Trade results are routed without an authorization check, because the handle matching
            // inside decides what lands.
            case CoreEvent.PayloadOneofCase.TradeCommandResult:
                ApplyTradeResult(coreEvent.CommandId, coreEvent.TradeCommandResult);
                return;
            case CoreEvent.PayloadOneofCase.CloseByPreview:
                if (!EventsAuthorized) return;
                ApplyCloseByPreview(coreEvent.CommandId, coreEvent.CloseByPreview);
                return;
            case CoreEvent.PayloadOneofCase.AssistantReply:
                if (!EventsAuthorized) return;
                ApplyAssistantReply(coreEvent.CommandId, coreEvent.AssistantReply);
                return;
            // Registration results are also routed whether or not events are authorized.
            case CoreEvent.PayloadOneofCase.RegisterResult:
                ApplyRegisterResult(coreEvent.CommandId, coreEvent.RegisterResult);
                return;
            case CoreEvent.PayloadOneofCase.CommandFailed:
                // A failure of the session command while still Connecting ends the shell session.
                // Any other CommandFailed goes to the per-command handler.
                if (isStatus && SessionStatus is SessionStatusChanged.Types.Status.Connecting)
                {
                    // Client-side StartSession rejection: the storage-kind/exact-scope policy above
                    // the sign-in. A saved-account restore that hits it falls back to sign-in-by-
                    // user; the password path keeps its failure inline.
                    var restore = _pendingRestore;
                    EndShellSession();
                    Notice = "Could not start a session. Please try again.";
                    if (restore != null) PresentSignInByUserRequest(restore);
                    else LoginFailedReceived?.Invoke("UNAVAILABLE");
                    return;
                }
                ApplyCommandFailed(coreEvent.CommandId);
                return;
        }
    }

    /// <summary>
    /// Stores the new status and runs the side effects of that transition. Unspecified is stored as
    /// AuthFailed, but the switch reads the incoming value, so Connecting and Unspecified run no
    /// further steps.
    /// </summary>
    private void ApplyStatus(SessionStatusChanged change)
    {
        var previous = SessionStatus;
        SessionStatus = change.Status == SessionStatusChanged.Types.Status.Unspecified
            ? SessionStatusChanged.Types.Status.AuthFailed : change.Status;

        switch (change.Status)
        {
            // A confirmed restore makes the account remembered. Subscriptions and history are
            // replayed only on the transition into Connected with an active scope, so a repeated
            // Connected does not resubscribe.
            case SessionStatusChanged.Types.Status.Connected:
                if (_pendingRestore is { } pending)
                {
                    RememberAccount(pending);
                    _pendingRestore = null;
                }
                if (ActiveScope is not null && previous != SessionStatusChanged.Types.Status.Connected)
                {
                    SessionCommanded = true;
                    ReplaySubscriptions();
                    LoadHistory();
                }
                return;
            case SessionStatusChanged.Types.Status.AuthFailed:
                // Counts as a rejected sign-in only for a commanded session that was Connecting
                // and was not a saved-account restore. A restore failure raises no LoginFailed
                // here.
                var rejectedLogin = SessionCommanded && previous == SessionStatusChanged.Types.Status.Connecting && _pendingRestore == null;
                SessionCommanded = false;
                _pendingRestore = null;
                Raise(nameof(SessionCommanded));
                // Every in-flight content, edit, algo and basket request is completed as failed,
                // so no view keeps waiting on a session that is gone.
                MarkAllShapedUnavailable();
                FailContentRequest(News.RequestId);
                FailContentRequest(Calendar.RequestId);
                FailContentRequest(Notifications.RequestId);
                if (_pendingEdit is { } edit) ResolvePendingOrderEdit(edit.CommandId, null);
                // The keys are copied to an array first, so that FailAlgoRequest can change the
                // request map while the loop runs.
                foreach (var handle in _algoRequests.Keys.ToArray()) FailAlgoRequest(handle);
                if (_basketListRequest != 0)
                    ApplyBasketList(_basketListRequest, new BasketsLoaded { ErrorCode = "UNAVAILABLE" });
                if (_basketMutation is { } pendingMutation)
                    ApplyBasketMutation(pendingMutation.CommandId, new BasketCommandResult { ErrorCode = "UNAVAILABLE" });
                if (rejectedLogin) LoginFailedReceived?.Invoke("UNAVAILABLE");
                return;
            // A disconnect resets the feeds, edits, algo and baskets, rather than failing them one
            // by one as AuthFailed does.
            case SessionStatusChanged.Types.Status.Disconnected:
                SessionCommanded = false;
                Raise(nameof(SessionCommanded));
                MarkAllShapedUnavailable();
                ResetContentFeeds();
                ResetPendingEdit();
                ResetAlgo();
                ResetBaskets();
                // Exact scope only. One bad local token deletion cannot fail the server logout
                // or hide already-rotated/other live sessions from this shell.
                var followUp = _pendingRestore;
                _pendingRestore = null;
                // Set whenever an account was active when the session ended.
                _shellTerminatedSession = _activeAccount is not null;
                if (ActiveScope is { } clearedScope)
                {
                    // A token store failure marks persistence unhealthy and sets a notice, but the
                    // rest of the disconnect handling still runs.
                    try { _tokenStore.Clear(clearedScope); }
                    catch (SessionTokenStoreException) { TokenPersistenceHealthy = false; Notice = "Could not remove the saved sign-in. Please try again."; }
                }
                // The last-account marker is cleared and saved only when it points at the account
                // that just ended.
                if (_activeAccount is { } active && active.Id == _accounts.LastAccountId)
                {
                    _accounts = _accounts with { LastAccountId = null };
                    PersistAccounts();
                }
                _activeAccount = null;
                // A saved account was chosen but its session ended instead: present
                // sign-in-by-user prefilled so the chosen account is still the one being signed in.
                if (followUp is not null) PresentSignInByUserRequest(followUp);
                return;
        }
    }

    /// <summary>
    /// Tries the handle against each owner in a fixed order: statement, pending edit, assistant
    /// placement, ticket, then row actions. The first match consumes the result, and an unmatched
    /// id is logged as foreign.
    /// </summary>
    private void ApplyTradeResult(ulong commandId, TradeCommandResult result)
    {
        // A trade result arriving on the statement's handle means the statement request failed.
        if (IsStatementReply(commandId))
        {
            FailStatement("Could not load the statement. Try again.");
            return;
        }
        if (ResolvePendingOrderEdit(commandId, result)) return;
        if (result.ErrorMessage.Length > 0 || result.Reason.Length > 0)
            Diagnostic?.Invoke($"trade result cmd={commandId} outcome={result.Outcome} " +
                $"code={result.ErrorCode} message={result.ErrorMessage} reason={result.Reason}");
        if (ResolveAssistantPlacement(commandId, result)) return;
        // Matches only the current ticket command. Clearing it first means a repeated result for
        // the same handle falls through to the row-action lookup.
        if (_ticketCommand is { CommandId: var handle, Action: var action, Card: var card } &&
            handle == commandId)
        {
            _ticketCommand = null;
            if (card is not null)
            {
                // The quick-trade card is read against the card's own symbol.
                var outcome = DisplayTradeOutcome(result);
                AnnounceTrade(action, outcome, card.SymbolId);
                if (outcome is null)
                {
                    _holds.Add(new ReconcilingHold(action));
                    _quickTradeReconciling = card;
                } // Pending/unknown: the card's reconciling hold, same as the ticket banner.
                SetQuickTradeStatus(card, outcome?.Copy ?? BrokerReconciliationUpdate);
                Raise(nameof(TicketSubmissionBlocked));
                return;
            }
            AnnounceTrade(action, DisplayTradeOutcome(result), "");
            // Only Accepted and Rejected give a final ticket outcome. Any other outcome adds a
            // hold and leaves LastTicketOutcome unchanged.
            switch (result.Outcome)
            {
                case TradeCommandResult.Types.Outcome.Accepted:
                    LastTicketOutcome = TradeOutcomeDisplay.ForAccepted(
                        result.TicketNumber, result.OrderId, result.PendingOrderId, result.State);
                    UpdateNotice(LastTicketOutcome.Copy);
                    break;
                case TradeCommandResult.Types.Outcome.Rejected:
                    LastTicketOutcome = TradeOutcomeDisplay.ForRejected(result.ErrorCode, result.Reason, result.ErrorMessage);
                    UpdateNotice(LastTicketOutcome.Copy);
                    break;
                default:
                    _holds.Add(new ReconcilingHold(action));
                    UpdateNotice(BrokerReconciliationUpdate);
                    break;
            }
            Raise(nameof(TicketSubmissionBlocked));
            Raise(nameof(LastTicketOutcome));
            return;
        }

        // Only the current row action may land: a foreign id must not consume a real
        // row action, nor flip an out-of-band close back to 'reconciling'.
        var rowAction = _rowActions.FirstOrDefault(p => p.Value.Handle == commandId);
        if (rowAction.Key is { } rowId && rowAction.Value.Handle == commandId && _rowActions.ContainsKey(rowId))
        {
            _rowActions.Remove(rowId);
            // Only an accepted command leaves the row waiting for the book to confirm the chart
            // protection.
            if (result.Outcome != TradeCommandResult.Types.Outcome.Accepted)
            {
                // A failed close/protection command has no server row to equality-check later.
                _chartProtectionAwaitingBook.Remove(rowId);
            }
            var outcome = DisplayTradeOutcome(result);
            if (outcome is null)
            {
                // An unresolved outcome blocks further actions of the same kind until the matching
                // book snapshot releases the hold.
                _holds.Add(new ReconcilingHold(rowAction.Value.Action));
            }
            AnnounceTrade(rowAction.Value.Action, outcome, Positions.FirstOrDefault(p => p.PositionId == rowId)?.Symbol ?? "");
            UpdateNotice(outcome?.Copy ?? BrokerReconciliationUpdate);
            // Subscribers receive null for a pending or unknown result.
            RowTradeCompleted?.Invoke(rowId, outcome);
            RaisePositions();
            Raise(nameof(Pending));
            return;
        }

        Diagnostic?.Invoke($"ignored TradeCommandResult for foreign command {commandId}");
    }

    /// <summary>
    /// Shown in place of a final outcome whenever a result is neither Accepted nor Rejected.
    /// </summary>
    private const string BrokerReconciliationUpdate =
        "Order status is being checked against the broker — do not resubmit. " +
        "The positions and pending lists will update when reconciliation completes.";

    /// <summary>Pending/Unknown is deliberately not authoritative: core reconciliation remains
    /// mandatory, and its next whole-book snapshot owns every optimistic marker.</summary>
    private static TradeOutcomeDisplay? DisplayTradeOutcome(TradeCommandResult result) => result.Outcome switch
    {
        TradeCommandResult.Types.Outcome.Accepted => TradeOutcomeDisplay.ForAccepted(
            result.TicketNumber, result.OrderId, result.PendingOrderId, result.State),
        TradeCommandResult.Types.Outcome.Rejected => TradeOutcomeDisplay.ForRejected(
            result.ErrorCode, result.Reason, result.ErrorMessage),
        _ => null,
    };

    /// <summary>Item-for-item reconciliation: a snapshot must never clear a reused uid-keyed
    /// items control and steal a row's focus or expansion mid-recovery.</summary>
    private static void ReconcileRows<TRow, TWire>(
        ObservableCollection<TRow> rows,
        IReadOnlyList<TWire> incoming,
        Func<TWire, string> wireKey,
        Func<TRow, string> rowKey,
        Func<TWire, TRow> create,
        Action<TRow, TWire> update)
    {
        // Precondition: row keys are unique, or ToDictionary throws. For example, rows [A,B,C] and
        // incoming [C,A]: C moves from 2 to 0, giving [C,A,B]; A is already at 1; then the
        // trailing B is removed, leaving [C,A].
        var existing = rows.ToDictionary(rowKey); // each collection's own ids are unique
        for (var position = 0; position < incoming.Count; position++)
        {
            var key = wireKey(incoming[position]);
            if (existing.TryGetValue(key, out var row))
            {
                update(row, incoming[position]);
                var from = rows.IndexOf(row);
                if (from != position) rows.Move(from, position);
            }
            else rows.Insert(position, create(incoming[position]));
        }
        while (rows.Count > incoming.Count) rows.RemoveAt(rows.Count - 1); // closed rows leave
    }

    private void ReleaseHolds(ReconciliationAuthority authority)
    {
        // Returns early when no hold of this authority existed, so snapshots with nothing to
        // release raise no notifications.
        if (_holds.RemoveAll(h => h.Action.Authority == authority) <= 0) return;
        // Only the position book clears the quick-trade card's hold, and it tells the user to
        // review positions rather than showing an outcome.
        if (authority == ReconciliationAuthority.PositionBook && _quickTradeReconciling is { } card)
        {
            _quickTradeReconciling = null;
            SetQuickTradeStatus(card, "Review Positions before retrying.");
        }
        Raise(nameof(TicketSubmissionBlocked));
        RaisePositions();
        Raise(nameof(Pending));
    }

    /// <summary>
    /// Rebuilds the watchlist from the tradable symbols and keeps the selection valid. The stored
    /// watchlist is read only when something is tradable. It is sanitized against the tradable ids,
    /// and falls back to the defaults when missing or emptied by sanitizing.
    /// </summary>
    private void ApplyCatalog(SymbolCatalogChanged catalog)
    {
        _catalog = catalog;
        AccountCurrency = catalog.AccountCurrency;
        var tradable = catalog.Symbols.Where(s => s.IsTradable).ToList();
        var tradableIds = tradable.Select(s => s.SymbolId).ToList();
        var storedIds = tradableIds.Count > 0 ? LoadWatchlistIds() : null;
        var watchlistIds = tradableIds.Count == 0
            ? new List<string>()
            : storedIds is null
                ? WatchlistSelectionPolicy.DefaultIds(tradableIds)
                : WatchlistSelectionPolicy.Sanitized(storedIds, tradableIds);
        if (watchlistIds.Count == 0 && tradableIds.Count > 0)
            watchlistIds = WatchlistSelectionPolicy.DefaultIds(tradableIds);
        // The resolved list is saved on every catalog change, so stale ids do not come back on the
        // next load.
        PersistWatchlistIds(watchlistIds);
        var byId = tradable.ToDictionary(s => s.SymbolId);
        // Indexing by id assumes that every id the policy returns is a tradable catalog id; any
        // other id would throw.
        RebuildWatchRows(watchlistIds.Select(id => byId[id]).ToList());

        UpdateChartQuotes();

        // The selection is kept while its symbol is still tradable. Otherwise it moves to the
        // first watch row, or to null when the watchlist is empty.
        if (SelectedSymbolId is null || !byId.ContainsKey(SelectedSymbolId))
            SelectedSymbolId = WatchRows.FirstOrDefault()?.SymbolId;
        RefreshQuickTradeCards();
        RaisePositions();
        RaiseTicket();
        ChartCatalogChanged?.Invoke();
    }

    /// <summary>Item-for-item reconciliation against the current catalog.</summary>
    private void RebuildWatchRows(IReadOnlyList<CatalogSymbol> symbols)
    {
        // New rows are built from the id and filled through the same updater used for existing
        // rows, so both paths set identical fields.
        ReconcileRows(WatchRows, symbols,
            s => s.SymbolId, row => row.SymbolId,
            s => { var row = new WatchRow(s.SymbolId); UpdateWatchRow(row, s); return row; },
            UpdateWatchRow);
        Raise(nameof(WatchRows));
        Raise(nameof(AccountCurrency));
    }
    private static void UpdateWatchRow(WatchRow row, CatalogSymbol symbol)
    {
        // Falls back to the symbol id when the display name is null or empty.
        row.DisplayName = string.IsNullOrEmpty(symbol.DisplayName) ? symbol.SymbolId : symbol.DisplayName;
        row.PricePrecision = symbol.PricePrecision;
        row.IsTradable = symbol.IsTradable;
    }

    /// <summary>Tradable catalog symbols absent from the current watchlist.</summary>
    public IReadOnlyList<CatalogSymbol> AvailableWatchlistSymbols => IsPreview || _catalog is null
        ? Array.Empty<CatalogSymbol>()
        : _catalog.Symbols.Where(s => s.IsTradable && !WatchRows.Any(r => r.SymbolId == s.SymbolId)).ToList();

    /// <summary>
    /// Adding needs room under the maximum count and at least one tradable symbol not yet watched.
    /// </summary>
    public bool CanAddWatchlistSymbol => !IsPreview && WatchRows.Count < WatchlistSelectionPolicy.MaximumCount &&
        AvailableWatchlistSymbols.Count > 0;
}
