using System.ComponentModel;
using Google.Protobuf;
using Sylerex.Core.Bindings;
using Sylerex.Desktop.V1;

namespace JalroLia.State;

/// <summary>
/// The product's view-state layer: a UI-free model of the Core engine.
/// </summary>
public sealed partial class TerminalState : INotifyPropertyChanged
{
    /// Offer the sign-in surface once, when nobody is signed in at launch. Re-offering
    /// after every sign-out would ambush a deliberate "Switch account".
    public void OfferSignInOnLaunch()
    {
        // Consuming the offer is one-shot per process. A user dismissal also suppresses it until
        // PresentSignInByUserRequest clears that dismissal.
        if (_launchOfferConsumed || !NeedsSignIn || UserDismissedSignIn)
        {
            return;
        }

        // Marked consumed before invoking, so a handler that calls back in cannot offer it twice.
        _launchOfferConsumed = true;
        SignInRequested?.Invoke();
    }

    /// The user closed the sign-in surface unsigned; stop re-presenting until they ask.
    public void SignInDismissedByUser()
    {
        UserDismissedSignIn = true;
    }

    /// The user asked for sign-in explicitly (centre action). Clears the dismissal.
    public void PresentSignInByUserRequest(SavedAccount? prefill = null)
    {
        SignInPrefill = prefill;
        UserDismissedSignIn = false;
        SignInRequested?.Invoke();
    }

    /// Where the displayed broker choices came from during this process.
    public BrokerRegistryChanged.Types.Source RegistrySource { get; private set; } =
        BrokerRegistryChanged.Types.Source.Cache;

    public void RefreshBrokerRegistry() =>
        _commander.Send(new CoreCommand { RefreshBrokerRegistry = new RefreshBrokerRegistry() });

    public string? SelectedSymbolId
    {
        get => _selectedSymbolId;
        set
        {
            // The equality check skips all raises and stops a redundant subscription resend.
            if (_selectedSymbolId == value) return;
            _selectedSymbolId = value;
            UpdateChartQuotes();
            RefreshQuickTradeCards();
            Raise();
            Raise(nameof(SelectedSymbolLabel));
            RaiseTicket();
            SelectedSymbolChanged?.Invoke(value);
            // Chart scopes ride the core's bar subscriptions; keep the subscription in step.
            if (SessionCommanded) SendBarSubscriptions();
        }
    }

    /// Fires (after the new value is set) when the selection changes.
    public event Action<string?>? SelectedSymbolChanged;

    public string SelectedSymbolLabel => SelectedSymbolId ?? "—";

    /// Lot hint for the ticket/quick-trade volume field, from the catalog's volume
    /// facts. Empty until the catalog has arrived.
    public string CatalogLotHint(string symbolId)
    {
        // A symbol that is missing or not tradable gets no hint, and the catalog is null between
        // sessions.
        var symbol = _catalog?.Symbols.FirstOrDefault(item => item.SymbolId == symbolId && item.IsTradable);
        if (symbol is null)
        {
            return "";
        }

        // Only strictly positive facts are listed. For example, Min "0.01", Max "100", Step "0"
        // gives "Base lots · Min 0.01 · Max 100".
        var parts = new[] { ("Min", symbol.MinVolume), ("Max", symbol.MaxVolume), ("Step", symbol.VolumeStep) }
            .Where(item => DecimalStringOrder.Compare(item.Item2, "0") is > 0)
            .Select(item => $"{item.Item1} {item.Item2}")
            .ToArray();
        // When every fact is zero or not positive, the hint is "".
        return parts.Length == 0 ? "" : $"Base lots · {string.Join(" · ", parts)}";
    }

    /// Wire form of the chart timeframe selector.
    public void SetTimeframe(string wire)
    {
        if (TimeframeWire == wire) return;
        TimeframeWire = wire;
        Raise(nameof(TimeframeWire));
        // With no selected symbol there is no chart scope to change, so nothing is sent.
        if (SessionCommanded && SelectedSymbolId is not null) SendBarSubscriptions();
    }

    /// Replace the core's bar subscription set with the chart scopes plus the scopes
    /// loaded scripts request, each symbol/timeframe pair once.
    private void SendBarSubscriptions()
    {
        var command = new SetBarSubscriptions();
        // DistinctBy keeps the first occurrence, so a chart scope wins over a script scope for the
        // same symbol and timeframe pair.
        command.Scopes.AddRange(
            ChartScopes().Concat(_scriptScopes)
                .DistinctBy(scope => (scope.SymbolId, scope.Timeframe)));
        _commander.Send(new CoreCommand { SetBarSubscriptions = command });
    }

    /// Send the watchlist subscription: every watch row's symbol, every chart's symbol
    /// and, while Quick Trade is shown, its cards' symbols. Skips an unchanged set,
    /// unless a fresh session must start from a known baseline.
    private void SendWatchlist(bool force = false)
    {
        var symbols = WatchRows.Select(row => row.SymbolId)
            .Concat(ChartScopes().Select(scope => scope.SymbolId))
            .Concat(_showsQuickTrade ? QuickTradeCards.Select(card => card.SymbolId) : Array.Empty<string>())
            .Distinct()
            .ToArray();
        // SequenceEqual compares in order, so the same symbols in a new order are still resent.
        if (!force && _lastSentWatchlist is not null && _lastSentWatchlist.SequenceEqual(symbols))
        {
            return;
        }

        var command = new SetWatchlist();
        command.SymbolIds.AddRange(symbols);
        // The baseline is recorded only when the send succeeds, so a failed send is retried on the
        // next call even if the set is unchanged.
        if (_commander.Send(new CoreCommand { SetWatchlist = command }) != 0)
        {
            _lastSentWatchlist = symbols;
        }
    }

    /// Resend the watchlist and bar subscriptions from a known baseline.
    private void ReplaySubscriptions()
    {
        SendWatchlist(force: true);
        SendBarSubscriptions();
    }

    // Selected-symbol bid/ask/spread from the watchlist's last-known face values.
    public string TicketBid => RowFor(SelectedSymbolId)?.Bid ?? "—";
    public string TicketAsk => RowFor(SelectedSymbolId)?.Ask ?? "—";
    public string TicketSpread => RowFor(SelectedSymbolId)?.Spread ?? "—";

    private void RaiseTicket()
    {
        Raise(nameof(TicketBid));
        Raise(nameof(TicketAsk));
        Raise(nameof(TicketSpread));
    }

    /// The watchlist row for a symbol, else its last-known chart quote: the single
    /// quote source for the ticket card, manual close, chart labels, and market-submit
    /// price checks alike.
    private WatchRow? RowFor(string? symbolId) =>
        symbolId is null ? null : (WatchRows.FirstOrDefault(r => r.SymbolId == symbolId) ?? _chartQuotes.GetValueOrDefault(symbolId));

    public int RawTickCount { get; private set; }
    public event Action<string>? Diagnostic;

    /// A ticket submission (market or pending) is outstanding (disable Place). The
    /// Submitting guard.
    public bool TicketSubmissionBlocked => _ticketCommand is not null || PendingOrderEditInFlight ||
        _holds.Any(h => h.Action.IsTicketSubmission);
    /// Display-ready outcome of the most recent ticket submission, or null once cleared.
    public TradeOutcomeDisplay? LastTicketOutcome { get; private set; }
    /// Operations whose state reconstruction is still pending.
    public IReadOnlyList<ReconcilingHold> ReconcilingHolds => _holds;
    /// True when the row's close/modify is in flight (sent, not yet replied).
    public bool RowActionInFlight(string rowId) =>
        _rowActions.ContainsKey(rowId) || _pendingEdit?.OrderId == rowId ||
        (rowId.Length > 0 && _rowActions.Values.Any(entry => entry.Action.OtherRowId == rowId));
    /// True when a held fill waiting on state reconstruction is about this row,
    /// either as the reported order or as the other row it touches.
    public bool RowIsReconciling(string rowId) => rowId.Length > 0 &&
        _holds.Any(h => h.Action.RowId == rowId || h.Action.OtherRowId == rowId);
    /// True while a position or pending book change is awaiting state reconstruction.
    public bool PositionBookReconciling { get; private set; }

    /// True when a Market order must wait for a live price on this symbol: the symbol
    /// is marked unavailable, or (outside preview) its row carries no live shaped quote.
    public bool MarketSubmissionBlockedByPrice(string symbolId) =>
        _shapedUnavailable.Contains(symbolId) ||
        (!IsPreview && RowFor(symbolId)?.IsShapedLive != true);
    /// True while a history page request is in flight.
    public bool HistoryLoadInFlight { get; private set; }
    /// True once the history surface has loaded (or is loading) at least one page.
    /// Cleared when the session's books are reset.
    public bool HistoryLoadedOnce { get; private set; }
    /// The server-reported total history size, or 0 while unknown (before the load).
    public long HistoryTotal { get; private set; }

    /// A bar batch for one chart scope.
    public event Action<BarSeriesChanged>? BarSeries;

    /// Live shaped quote for a symbol.
    public event Action<ShapedQuoteUpdated>? ShapedQuote;

    /// Carries the failure's reason code, e.g. when a login could not be sent at all.
    public event Action<string>? LoginFailedReceived;

    public event Action<string, TradeOutcomeDisplay>? RowTradeCompleted;
    public event Action<TradeAnnouncement>? TradeAnnounced;

    public string Notice
    {
        get => _notice;
        private set
        {
            // Public sets raise NoticeRaised. UpdateNotice only refreshes the bound property.
            UpdateNotice(value);
            NoticeRaised?.Invoke(value);
        }
    }

    /// Fires whenever Notice is set through its setter.
    public event Action<string>? NoticeRaised;

    /// Set the face Notice silently, without raising NoticeRaised.
    private void UpdateNotice(string value)
    {
        _notice = value;
        Raise(nameof(Notice));
    }

    // -- Account and session (sign-in strip) --------------------------------

    /// Start a session with the selected broker's endpoint and a manual password
    /// sign-in. The host supplies the selected broker connection details here.
    public void Login(BrokerDisplay broker, string accountNumber, string password)
    {
        // Only the account number is trimmed. The password is sent exactly as typed.
        accountNumber = accountNumber.Trim();
        if (accountNumber.Length == 0 || password.Length == 0)
        {
            Notice = "Account number and password are required.";
            return;
        }

        var account = new SavedAccount(broker.BrokerKey, broker.BrokerName,
            broker.GrpcEndpoint, accountNumber, broker.IsDemoOnly);
        var login = new Login { Endpoint = broker.GrpcEndpoint, AccountNumber = accountNumber, Password = password };
        if (!StartSession(account, new CoreCommand { Login = login }))
        {
            // Reached only when the command could not be sent. StartSession has already set the
            // notice.
            LoginFailedReceived?.Invoke("UNAVAILABLE");
        }
    }

    /// Connect with retained secure-storage tokens. Returns false when no complete
    /// session is stored. The host supplies the broker connection value.
    public bool ConnectWithStoredTokens(BrokerDisplay broker, string accountNumber)
    {
        var account = new SavedAccount(broker.BrokerKey, broker.BrokerName,
            broker.GrpcEndpoint, accountNumber.Trim(), broker.IsDemoOnly);
        SessionTokens? stored;
        try
        {
            stored = _tokenStore.Load(account.Scope);
        }
        catch (SessionTokenStoreException)
        {
            // Credentials exist but no token protection is usable; never fall back to
            // re-entering just to receive fresh tokens that cannot be saved either.
            TokenPersistenceHealthy = false;
            // Returns false without connecting. TokenPersistenceHealthy records that stored tokens
            // cannot be relied on.
            Notice = "Stored sign-in could not be read; please sign in again.";
            return false;
        }
        // Both tokens must be non-empty. A null result from the store also ends here.
        if (stored is not { AccessToken.Length: > 0, RefreshToken.Length: > 0 })
        {
            return false;
        }

        var connect = new ConnectSession
        {
            Endpoint = account.Endpoint, AccessToken = stored.AccessToken,
            RefreshToken = stored.RefreshToken
        };
        return StartSession(account, new CoreCommand { ConnectSession = connect }, restoring: true);
    }

    private bool StartSession(SavedAccount account, CoreCommand command, bool restoring = false)
    {
        // A new Login or Connect tears down the current session when a scope is active and it
        // either belongs to another account or already has a commanded session. Re-sending for the
        // same scope with nothing commanded keeps that scope in place.
        var abandonsLoadingSession = ActiveScope is { } activeScope
            && (activeScope != account.Scope || SessionCommanded);
        if (abandonsLoadingSession)
        {
            // A new Login or Connect supersedes the current core command: close the
            // prior session before sending the new one.
            StopCoreSession();
        }
        // A command id of 0 means the command was never sent, so no reply will come for it.
        var commandId = _commander.Send(command);
        if (commandId == 0)
        {
            // The prior session was already stopped above, so the shell must drop its bindings
            // too. Otherwise it would show a session the core no longer has.
            if (abandonsLoadingSession)
            {
                EndShellSession();
            }

            Notice = "Could not start a session. Please try again.";
            return false;
        }
        _sessionCommandId = commandId;
        // Only a token-based connect is recorded as a pending restore.
        _pendingRestore = restoring ? account : null;
        // Set when this start replaces a session, or follows one the shell ended itself.
        _awaitingSessionStart = abandonsLoadingSession || _shellTerminatedSession;
        _shellTerminatedSession = false;
        _activeAccount = account;
        SessionCommanded = true;
        SessionStatus = SessionStatusChanged.Types.Status.Connecting;
        // Any earlier started session starts a new chart-session generation, so the
        // next account's charts must not settle for the old generation's no-signal
        // or deferred frames.
        if (_lastStartedScope is not null)
        {
            ChartSessionGeneration++;
            Raise(nameof(ChartSessionGeneration));
        }

        _lastStartedScope = account.Scope;
        // Drop account-bound live quote state before the Core can replay an old stored
        // quote, then resubscribe from a known baseline.
        ClearLiveDataForIdentityChange();
        ReplaySubscriptions();
        Raise(nameof(SessionCommanded));
        return true;
    }

    /// Called when the engine is shut down (from the window's closed path).
    public void Shutdown()
    {
        if (IsPreview) return;
        // Preview never sends Shutdown to the core.
        _commander.Send(new CoreCommand { Shutdown = new Sylerex.Desktop.V1.Shutdown() });
    }

    /// Explicitly restore the account recorded as last used (or the only remembered
    /// one), prefilling sign-in with it.
    public bool RestoreFromMarker()
    {
        // Prefers the last-used account, else the only remembered one. With several accounts and
        // no marker, nothing is restored and the prefill is cleared.
        var saved = _accounts.Accounts.Find(x => x.Id == _accounts.LastAccountId)
            ?? (_accounts.Accounts.Count == 1 ? _accounts.Accounts[0] : null);
        SignInPrefill = saved;
        return saved is not null &&
            ConnectWithStoredTokens(saved.ToBroker(), saved.AccountNumber);
    }

    /// Select another remembered account's isolated token set. While connected it
    /// first closes the current core session, then resumes the target with its own
    /// stored access/refresh tokens; without them, sign-in is offered prefilled.
    public void SwitchAccount(SavedAccount account)
    {
        // Ignored when switching is not allowed, when the target already has the session, or when
        // the account is not remembered.
        if (!CanChooseAccount || HasSessionOn(account) || !_accounts.Accounts.Contains(account))
        {
            return;
        }

        if (ActiveScope is not null)
        {
            DisconnectSession();
        }
        // Without usable stored tokens, sign-in is offered prefilled with the target account.
        if (!ConnectWithStoredTokens(account.ToBroker(), account.AccountNumber))
        {
            PresentSignInByUserRequest(account);
        }
    }

    /// Return to the remembered account the switcher replaced.
    public void ReturnToAccount(SavedAccount? previous)
    {
        // Does nothing while a session is commanded, so it never displaces a session the user has
        // started since.
        if (previous is null || SessionCommanded)
        {
            return;
        }
        SwitchAccount(previous);
    }

    /// The app-level Disconnect action: close the core's live connection and its
    /// session WITHOUT forgetting the account, so its saved tokens reconnect it
    /// later.
    public void DisconnectSession()
    {
        StopCoreSession();
        EndShellSession();
    }

    private void StopCoreSession()
    {
        // Cancel a still-connecting command first so the core abandons it rather
        // than replying after the tear-down.
        if (SessionStatus == SessionStatusChanged.Types.Status.Connecting && _sessionCommandId != 0)
        {
            _commander.Cancel(_sessionCommandId);
        }
        _commander.Send(new CoreCommand { DisconnectSession = new DisconnectSession() });
    }

    /// Log out: disconnect the session and forget the account it belonged to.
    public void Logout()
    {
        // Capture the account first, because DisconnectSession → EndShellSession nulls
        // _activeAccount.
        var account = _activeAccount;
        DisconnectSession();
        if (account is not null)
        {
            // Runs after the disconnect, so HasSessionOn no longer blocks ForgetAccount.
            ForgetAccount(account);
        }
    }

    /// Remove a remembered account's tokens and its marker. A live session on that
    /// account must be disconnected first.
    public void ForgetAccount(SavedAccount account)
    {
        if (HasSessionOn(account))
        {
            return;
        }
        // If the tokens cannot be cleared, the account stays remembered; the list is left as it
        // was.
        try
        {
            _tokenStore.Clear(account.Scope);
        }
        catch (SessionTokenStoreException)
        {
            TokenPersistenceHealthy = false;
            Notice = "Could not remove the saved sign-in. Please try again.";
            return;
        }

        _accounts.Accounts.RemoveAll(saved => saved.Id == account.Id);
        if (_accounts.LastAccountId == account.Id)
        {
            // The marker is cleared so RestoreFromMarker cannot point at a forgotten account.
            _accounts = _accounts with { LastAccountId = null };
        }
        PersistAccounts();
        Raise(nameof(RememberedAccounts));
    }

    /// Drop the local core session's bindings: the shell returns to sign-in and the
    /// live surfaces are cleared. The account keeps its remembered tokens.
    private void EndShellSession()
    {
        // SessionCommanded is cleared before ClearLiveSurfaces. That way the SelectedSymbolId =
        // null inside it does not send bar subscriptions for the session that is ending.
        SessionCommanded = false;
        _shellTerminatedSession = true;
        _awaitingSessionStart = false;
        _sessionCommandId = 0;
        _pendingRestore = null;
        _activeAccount = null;
        SignInPrefill = null;
        Raise(nameof(SessionCommanded));
        SessionStatus = SessionStatusChanged.Types.Status.Disconnected;

        ClearLiveSurfaces();
    }

    /// Mark every quote row's shaped quote unavailable: each keeps only last-known
    /// text until the next face values arrive.
    private void MarkAllShapedUnavailable()
    {
        foreach (var row in WatchRows)
        {
            row.MarkShapedUnavailable();
        }
        foreach (var card in _quickTradeCharts.Values.SelectMany(chart => chart.Cards))
        {
            card.Quote.MarkShapedUnavailable();
        }
        foreach (var row in _chartQuotes.Values)
        {
            row.MarkShapedUnavailable();
        }
        _shapedUnavailable.Clear();
        RaiseTicket();
    }

    private void ResetBooksAndTradingState()
    {
        Positions.Clear();
        Pending.Clear();
        History.Clear();
        Metrics.Reset();
        _ticketCommand = null;
        _rowActions.Clear();
        _chartProtectionAwaitingBook.Clear();
        ClearCloseByPreview();
        _holds.Clear();
        LastTicketOutcome = null;
        PositionBookReconciling = false;
        _historyCommandId = 0;
        HistoryLoadInFlight = false;
        HistoryLoadedOnce = false;
        HistoryNextCursor = "";
        HistoryTotal = 0;
        ResetStatement();
        ResetContentFeeds();
        ResetPendingEdit();
        ResetAlgo();
        ResetBaskets();
        ResetScripts();
        // Clearing _ticketCommand and _holds can unblock the ticket, so the guard is raised again.
        Raise(nameof(TicketSubmissionBlocked));
        Raise(nameof(LastTicketOutcome));
        Raise(nameof(HistoryLoadInFlight));
        Raise(nameof(HistoryNextCursor));
        Raise(nameof(Positions));
        Raise(nameof(Pending));
        Raise(nameof(History));
    }

    private void ClearLiveSurfaces()
    {
        _catalog = null;
        // A cleared catalog must not replay the prior account's chart scopes when a new
        // layout report later reseeds the watchlist.
        _chartQuotes.Clear();
        _secondaryChartScopes.Clear();
        ClearQuickTradeCards();
        WatchRows.Clear();
        _shapedUnavailable.Clear();
        AccountCurrency = "";
        // The setter only resubscribes while SessionCommanded is true. On the EndShellSession path
        // it is already false, so nothing is sent here.
        SelectedSymbolId = null; // a new session resubscribes and reseeds from zero.
        ResetBooksAndTradingState();
        RaiseTicket();
        Raise(nameof(WatchRows));
        Raise(nameof(AccountCurrency));
        Raise(nameof(Positions));
        Raise(nameof(Pending));
        Raise(nameof(History));
    }

    /// Platform transitions reach the Core as commands.
    public void NotifyNetworkChanged(bool reachable) =>
        _commander.Send(new CoreCommand
        {
            NetworkChanged = new NetworkChanged { Reachable = reachable }
        });

    public void NotifyLifecycle(HostLifecycleChanged.Types.State state) =>
        _commander.Send(new CoreCommand
        {
            HostLifecycleChanged = new HostLifecycleChanged { State = state }
        });

    /// Load the account's first history page, replacing what is shown.
    public void LoadHistory()
    {
        // Only one history request runs at a time. The first page uses an empty cursor.
        if (!IsConnectedForTrading || HistoryLoadInFlight) return;
        SendHistoryPage("", replace: true);
    }

    /// Fetch the next page below the loaded ones (keyset cursor); the reply is
    /// appended, not replaced.
    public void LoadMoreHistory()
    {
        // An empty HistoryNextCursor means there are no more pages.
        if (!IsConnectedForTrading || HistoryLoadInFlight || HistoryNextCursor.Length == 0) return;
        SendHistoryPage(HistoryNextCursor, replace: false);
    }

    private void SendHistoryPage(string cursor, bool replace)
    {
        var commandId = _commander.Send(new CoreCommand
        {
            LoadHistory = new LoadHistory { Limit = 100, Cursor = cursor },
        });
        // If the send fails, nothing is marked in flight, so the user can retry.
        if (commandId == 0) return;
        _historyCommandId = commandId;
        _historyReplaceOnArrival = replace;
        HistoryLoadInFlight = true;
        Raise(nameof(HistoryLoadInFlight));
    }

    /// Place a market order for the selected symbol. Ticket volume is lots; the core
    /// converts it at the broker boundary.
    public void PlaceMarketOrder(string side, string volume, string stopLoss, string takeProfit)
    {
        if (!IsConnectedForTrading || TicketSubmissionBlocked || SelectedSymbolId is not { } symbolId)
        {
            return;
        }

        // Preview skips the live-quote requirement, and only the unavailable set applies.
        if (MarketSubmissionBlockedByPrice(symbolId))
        {
            // Fail before the bridge: the order is never sent, so no reply would
            // ever answer it.
            ReportUnsubmittedOrder(TradeKind.PlaceMarket, "Market orders need a live price for this symbol.");
            return;
        }

        SendMarketOrder(symbolId, side, volume, stopLoss, takeProfit);
    }

    /// Send a market-order command, optionally on behalf of a Quick Trade card.
    private void SendMarketOrder(
        string symbol,
        string side,
        string volume,
        string stopLoss,
        string takeProfit,
        QuickTradeCard? quickTradeCard = null)
    {
        var commandId = _commander.Send(new CoreCommand
        {
            PlaceMarketOrder = new PlaceMarketOrder
            {
                SymbolId = symbol,
                Side = side,
                Volume = volume.Trim(),
                StopLoss = stopLoss.Trim(),
                TakeProfit = takeProfit.Trim(),
            },
        });

        BeginTicketCommand(commandId, new TradeAction(TradeKind.PlaceMarket), quickTradeCard);
    }

    /// Place a pending order for the selected symbol. ``triggerPrice`` is the required
    /// trigger (Limit/Stop). Side-aware protection + trigger direction are validated
    /// here before anything is sent.
    public void PlacePendingOrder(string side, string orderType, string volume,
                                  string triggerPrice, string stopLoss, string takeProfit)
    {
        if (!IsConnectedForTrading || TicketSubmissionBlocked || SelectedSymbolId is not { } symbolId)
        {
            return;
        }

        var trigger = triggerPrice.Trim();
        var priceError = ValidatePendingPrices(side, trigger, stopLoss.Trim(), takeProfit.Trim());
        if (priceError is not null)
        {
            // A validation failure fills LastTicketOutcome as well as the notice, so the ticket
            // shows the INVALID_PROTECTION reason beside the fields.
            LastTicketOutcome = new TradeOutcomeDisplay(
                false, 0, "", "", "", new TradeFailureDisplay("INVALID_PROTECTION", priceError));
            ReportUnsubmittedOrder(TradeKind.PlacePending, priceError);
            Raise(nameof(LastTicketOutcome));
            return;
        }

        var commandId = _commander.Send(new CoreCommand
        {
            PlacePendingOrder = new PlacePendingOrder
            {
                SymbolId = symbolId, Side = side, OrderType = orderType,
                Volume = volume.Trim(), TriggerPrice = trigger,
                StopLoss = stopLoss.Trim(), TakeProfit = takeProfit.Trim(),
            },
        });
        BeginTicketCommand(commandId, new TradeAction(TradeKind.PlacePending));
    }

    private void BeginTicketCommand(
        ulong commandId,
        TradeAction action,
        QuickTradeCard? quickTradeCard = null)
    {
        if (commandId == 0)
        {
            ReportUnsubmittedOrder(action.Kind, "The order could not be submitted.");
            // ReportUnsubmittedOrder has just set Notice, so the card shows the same failure text.
            // Keep that call first.
            if (quickTradeCard is not null)
            {
                SetQuickTradeStatus(quickTradeCard, Notice);
            }
            return;
        }

        // Only one ticket command is tracked at a time. TicketSubmissionBlocked keeps a second one
        // from starting until this one is settled.
        _ticketCommand = (commandId, action, quickTradeCard);
        LastTicketOutcome = null;
        if (quickTradeCard is not null)
        {
            SetQuickTradeStatus(quickTradeCard, "Submitting…");
        }
        Raise(nameof(TicketSubmissionBlocked));
        Raise(nameof(LastTicketOutcome));
    }

    /// A command that could not be submitted at all (never sent, so no terminal event
    /// will arrive). Announces on the same surface a core reply would have.
    private void ReportUnsubmittedOrder(TradeKind kind, string message)
    {
        if (AnnouncesTrade(kind))
        {
            TradeAnnounced?.Invoke(new TradeAnnouncement(
                kind, TradeAnnouncement.Noun(kind) + " not submitted", message, false, false));
        }

        // Uses the silent setter, so NoticeRaised does not fire for an order that was never sent.
        UpdateNotice(message);
    }

    /// Whether a trade action is announced. Close, protection-modify and cancel are
    /// not.
    private static bool AnnouncesTrade(TradeKind kind) => kind is TradeKind.PlaceMarket
        or TradeKind.PlacePending or TradeKind.EditPendingOrder or TradeKind.PartialClose;

    /// Announce a finished trade action, for the actions that are announced.
    private void AnnounceTrade(TradeAction action, TradeOutcomeDisplay outcome, string subject = "")
    {
        if (AnnouncesTrade(action.Kind))
        {
            TradeAnnounced?.Invoke(TradeAnnouncement.For(action, outcome, subject));
        }
    }

    public void ClosePosition(string rowId, string orderId, string volume)
    {
        if (!CanActOnRow(rowId)) return;
        var commandId = _commander.Send(new CoreCommand
        {
            ClosePosition = new ClosePositionCommand { OrderId = orderId, Volume = volume.Trim() }
        });
        BeginRowAction(commandId, new TradeAction(TradeKind.ClosePosition, rowId));
    }

    public void ModifyProtection(
        string rowId,
        string orderId,
        string stopLoss,
        string takeProfit,
        string trailingStopDistance = "")
    {
        if (!CanActOnRow(rowId)) return;
        if (_chartProtectionAwaitingBook.ContainsKey(rowId))
        {
            // The position row has not arrived yet, so its protection levels cannot be
            // reconstructed yet. Fail closed rather than clear.
            UpdateNotice("Waiting for the position's protection levels to update.");
            return;
        }
        var trailingError = TrailingStopValidation.Validate(
            trailingStopDistance,
            Positions.FirstOrDefault(row => row.PositionId == rowId)?.MinimumStopDistance ?? "");
        if (trailingError is not null)
        {
            UpdateNotice(trailingError);
            return;
        }

        var commandId = _commander.Send(new CoreCommand
        {
            ModifyProtection = new ModifyProtection
            {
                OrderId = orderId, StopLoss = stopLoss.Trim(), TakeProfit = takeProfit.Trim(),
                TrailingStopDistance = trailingStopDistance.Trim(),
            }
        });
        BeginRowAction(commandId, new TradeAction(TradeKind.ModifyProtection, rowId));
    }

    public void CancelPendingOrder(string pendingOrderId)
    {
        if (!CanActOnRow(pendingOrderId)) return;
        var commandId = _commander.Send(new CoreCommand
        {
            CancelPendingOrder = new CancelPendingOrderCommand { PendingOrderId = pendingOrderId }
        });
        // The pending order id doubles as the row id for in-flight tracking.
        BeginRowAction(commandId, new TradeAction(TradeKind.CancelPending, pendingOrderId));
    }

    private bool CanActOnRow(string rowId) => IsConnectedForTrading && !RowActionInFlight(rowId)
        && !RowIsReconciling(rowId);

    /// <summary>
    /// A failed send is reported like a ticket failure, but the row stays free for another attempt.
    /// </summary>
    private void BeginRowAction(ulong commandId, TradeAction action)
    {
        if (commandId == 0)
        {
            ReportUnsubmittedOrder(action.Kind, "The order could not be submitted.");
            return;
        }

        // Keyed by row id. CanActOnRow rejects a row that is already in flight, so each row holds
        // at most one action.
        _rowActions[action.RowId] = (commandId, action);
        RaisePositions();
    }
}
