/*
 * Keeps the terminal's user-facing state for the watchlist, saved accounts, broker registration,
 * the assistant chat and its order cards, bar replay and backtest requests, and the two-step edit
 * of a pending order. Each outgoing request goes through _commander.Send. A returned id of 0 means
 * nothing was sent, so the caller shows an error at once. A non-zero id is stored so that the
 * later reply or CommandFailed for that id can be routed back to the right feature. Every visible
 * change raises a property notification, and the watchlist, saved accounts and assistant
 * transcript are written to disk straight after each change.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Sylerex.Core.Bindings;
using Sylerex.Desktop.V1;

namespace JalroLia.State;

public sealed partial class TerminalState : INotifyPropertyChanged
{
    // ---- Watchlist management ----
    public bool AddWatchlistSymbol(string symbolId)
    {
        // CanAddWatchlistSymbol is checked before anything else, so a refused add changes nothing
        // and sends nothing.
        if (!CanAddWatchlistSymbol) return false;
        // Only symbols from AvailableWatchlistSymbols can be added. An unknown id returns false
        // and leaves the list unchanged.
        var symbol = AvailableWatchlistSymbols.FirstOrDefault(candidate => candidate.SymbolId == symbolId);
        if (symbol is null) return false;
        var row = new WatchRow(symbol.SymbolId);
        // The new row is filled from the symbol's current data before it becomes visible, so
        // bindings never see an empty row.
        UpdateWatchRow(row, symbol);
        WatchRows.Add(row);
        // The whole ordered id list is persisted, not just the added id, so the stored order
        // matches WatchRows exactly.
        PersistWatchlistIds(WatchRows.Select(candidate => candidate.SymbolId).ToList());
        // The core is told about the new list only when a session is commanded. Otherwise the
        // change stays local and on disk.
        if (SessionCommanded) SendWatchlist();
        Raise(nameof(WatchRows));
        return true;
    }

    public bool RemoveWatchlistSymbol(string symbolId)
    {
        // Removal is refused in preview and when only one row remains, so the watchlist always
        // keeps at least one symbol.
        if (IsPreview || WatchRows.Count <= 1) return false;
        var row = WatchRows.FirstOrDefault(candidate => candidate.SymbolId == symbolId);
        if (row is null) return false;
        WatchRows.Remove(row);
        PersistWatchlistIds(WatchRows.Select(candidate => candidate.SymbolId).ToList());
        if (SessionCommanded) SendWatchlist();
        // If the removed symbol was selected, selection moves to the first remaining row. The
        // count guard above ensures such a row exists.
        if (SelectedSymbolId == symbolId) SelectedSymbolId = WatchRows.FirstOrDefault()?.SymbolId;
        Raise(nameof(WatchRows));
        return true;
    }

    /// <summary>
    /// The file name comes from ActiveScope, so each scope keeps its own watchlist file under the
    /// persist directory.
    /// </summary>
    private string? WatchlistPath() => _persistDir is null
        ? null
        : Path.Combine(_persistDir, WatchlistSelectionPolicy.StorageFileName(ActiveScope));

    private List<string>? LoadWatchlistIds()
    {
        var path = WatchlistPath();
        // Without a persist directory the list lives only in memory.
        if (path is null) return _watchlistIdsInMemory;
        // A missing file yields null rather than an empty list, which lets the caller tell "never
        // saved" apart from "saved empty".
        if (!File.Exists(path)) return null;
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path));
        }
        catch (System.Text.Json.JsonException)
        {
            // A corrupt file is treated like a missing one and returns null instead of throwing.
            return null;
        }
    }

    private void PersistWatchlistIds(List<string> ids)
    {
        // The in-memory copy is updated first, so LoadWatchlistIds returns the latest ids even
        // when there is no persist directory.
        _watchlistIdsInMemory = ids;
        var path = WatchlistPath();
        if (path is null) return;
        // _persistDir is non-null here because WatchlistPath only returns a path when it is set.
        Directory.CreateDirectory(_persistDir!);
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(ids));
    }

    /// <summary>
    /// Stores rotated session tokens for the active account so that a later restart can restore the
    /// session.
    /// </summary>
    private void ApplyTokensRotated(SessionTokensRotated rotated)
    {
        var account = _activeAccount;
        // Without an active account there is no scope to store the tokens under, so the rotation
        // is dropped.
        if (account is null) return;
        try
        {
            _tokenStore.Replace(
                new SessionTokens(
                    rotated.AccessToken,
                    rotated.RefreshToken,
                    rotated.ExpiresAt,
                    rotated.RefreshExpiresAt),
                account.Scope);
            // The health flag is set back to true on every successful save, which clears an
            // earlier failure.
            TokenPersistenceHealthy = true;
            // Remembering the account also marks it as the last used one in the saved registry.
            RememberAccount(account);
        }
        catch (SessionTokenStoreException)
        {
            // The refreshed authentication state exists in the live core, but preserving this terminal
            // for a future restart failed. Surface the gap rather than pretending restore is safe.
            TokenPersistenceHealthy = false;
            Notice = "Session token could not be saved; restore may not work.";
        }
    }

    /// <summary>
    /// Turns a null or empty value into an em dash for display. Any other text, for example "1.25",
    /// is returned unchanged.
    /// </summary>
    private static string Dash(string value) => string.IsNullOrEmpty(value) ? "—" : value;

    // ---- Open an account wizard ----
    public RegisterOutcome? RegisterState
    {
        get => _registerOutcome;
        // Every assignment raises a change notification, including resetting to null.
        private set { _registerOutcome = value; Raise(nameof(RegisterState)); }
    }

    /// <summary>The curated brokers shown first in the picker; falls back to all when none are featured.</summary>
    public IReadOnlyList<BrokerDisplay> FeaturedBrokers
    {
        get
        {
            // For example, if two of six brokers are featured, only those two are returned. If
            // none are featured, the full Brokers list is returned.
            var featured = Brokers.Where(b => b.IsFeatured).ToList();
            return featured.Count > 0 ? featured : Brokers;
        }
    }

    /// <summary>
    /// Submit a guided new-account registration for the picked broker — a command only. The outcome comes back as <c>RegisterResultDelivered</c>. A second submit while one
    /// is in flight is ignored.
    /// </summary>
    public void RegisterAccount(BrokerDisplay broker, string email, string password, string firstName, string lastName, string mobile, string country, bool isDemo)
    {
        if (RegisterState is { InFlight: true }) return; // one at a time
        // Every text field except the password is trimmed before sending. The password goes
        // exactly as entered.
        var id = _commander.Send(new CoreCommand
        {
            RegisterAccount = new RegisterAccount
            {
                Endpoint = broker.GrpcEndpoint,
                Email = email.Trim(),
                Password = password,
                FirstName = firstName.Trim(),
                LastName = lastName.Trim(),
                Mobile = mobile.Trim(),
                Country = country.Trim(),
                IsDemo = isDemo,
            },
        });
        // An id of 0 means the command was not sent. The state then shows a failure without
        // InFlight, so the user can submit again.
        if (id == 0)
        {
            RegisterState = new RegisterOutcome { FailureCopy = "Registration couldn't be sent. Please try again." };
            return;
        }
        // The id is kept so that ApplyRegisterResult can ignore replies that belong to other
        // commands.
        _registerCommandId = id;
        RegisterState = new RegisterOutcome { InFlight = true };
    }

    /// <summary>
    /// Clearing to null also clears InFlight. A reply that arrives afterwards is still matched by
    /// the stored command id.
    /// </summary>
    public void ResetRegisterState() => RegisterState = null;

    private void ApplyRegisterResult(ulong commandId, RegisterResultDelivered payload)
    {
        // The result is ignored unless it matches the outstanding registration id. A zero id means
        // no registration is waiting.
        if (commandId != _registerCommandId || _registerCommandId == 0) return;
        // The id is cleared before the outcome is published, so a duplicate reply for the same id
        // is ignored.
        _registerCommandId = 0;
        // A non-empty ErrorCode decides failure. Without an ErrorMessage, generic text is shown
        // instead.
        RegisterState = payload.ErrorCode.Length > 0
            ? new RegisterOutcome
            {
                FailureCopy = payload.ErrorMessage.Length == 0
                    ? "Registration was refused. Please check the details and try again."
                    : payload.ErrorMessage,
            }
            : new RegisterOutcome
            {
                TradeAccount = payload.TradeAccount,
                Message = payload.Message,
                IsDemo = payload.IsDemo,
                Status = payload.Status,
            };
    }

    // ---- Sylerex AI chat ----
    public ObservableCollection<AssistantChatMessage> AssistantMessages { get; }

    public bool AssistantThinking
    {
        get => _assistantThinking;
        private set { _assistantThinking = value; Raise(nameof(AssistantThinking)); }
    }

    public string? AssistantErrorText
    {
        get => _assistantErrorText;
        set { _assistantErrorText = value; Raise(nameof(AssistantErrorText)); }
    }

    /// <summary>
    /// Clearing also writes the now empty transcript, so the cleared history stays cleared after a
    /// restart.
    /// </summary>
    public void AssistantClearTranscript()
    {
        AssistantMessages.Clear();
        AssistantErrorText = null;
        AssistantTranscriptStore.Save(_persistDir, AssistantMessages.ToList());
    }

    /// <summary>
    /// Submit one user turn: the whole transcript (the service is stateless; the transcript is kept
    /// only in the terminal) as an <c>AssistantChat</c> command; the reply lands as
    /// <see cref="AssistantMessages"/> via <c>AssistantReplyDelivered</c>. A no-op while a turn is
    /// in flight or without a connected session (the service needs the session's tier token).
    /// </summary>
    private const int AssistantHistoryWindow = 40; // resend at most this many recent turns

    private const int AssistantTurnCap = 8000;     // mirrors the core's per-turn cap

    /// <summary>
    /// Sends the recent transcript with the new user turn, then waits for ApplyAssistantReply or
    /// ApplyCommandFailed with the returned id.
    /// </summary>
    public void AssistantSend(string text)
    {
        var trimmed = text.Trim();
        // Blank input and a second send while a reply is pending are both ignored silently.
        if (trimmed.Length == 0 || AssistantThinking) return;
        if (!SessionCommanded)
        {
            AssistantErrorText = "Sign in to a broker to use Sylerex AI.";
            return;
        }
        AssistantErrorText = null;
        // The user turn is appended and saved before sending, so it stays in the transcript even
        // if the send fails.
        AssistantMessages.Add(new AssistantChatMessage { Role = AssistantRole.User, Text = trimmed });
        AssistantTranscriptStore.Save(_persistDir, AssistantMessages.ToList());
        // The locale is always sent as "en".
        var command = new AssistantChat { Locale = "en" };
        // Only the newest turns are sent. With 50 messages the loop skips 10 and sends the last
        // 40; with 30 it skips none.
        foreach (var message in AssistantMessages.Skip(Math.Max(0, AssistantMessages.Count - AssistantHistoryWindow)))
        {
            // Any role other than User is sent as "assistant". A text longer than 8000 characters
            // is cut to its first 8000.
            command.Messages.Add(new AssistantChat.Types.Turn
            {
                Role = message.Role == AssistantRole.User ? "user" : "assistant",
                Content = message.Text.Length > AssistantTurnCap ? message.Text[..AssistantTurnCap] : message.Text,
            });
        }
        var id = _commander.Send(new CoreCommand { AssistantChat = command });
        // On a failed send the user turn stays in the transcript, but thinking is never turned on.
        if (id == 0)
        {
            AssistantErrorText = "The assistant is unavailable right now. Please try again later.";
            return;
        }
        _assistantCommandId = id;
        AssistantThinking = true;
    }

    private void ApplyAssistantReply(ulong commandId, AssistantReplyDelivered payload)
    {
        // A reply for any id other than the outstanding assistant command is dropped, including
        // replies that arrive after a connection failure already reset the id.
        if (commandId != _assistantCommandId || _assistantCommandId == 0) return;
        AssistantThinking = false;
        _assistantCommandId = 0;
        switch (payload.Failure)
        {
            case AssistantReplyDelivered.Types.Failure.None:
                // Only a successful reply adds an assistant message. Only the first card in the
                // payload is kept, converted through AssistantOrderCard.From.
                AssistantMessages.Add(new AssistantChatMessage
                {
                    Role = AssistantRole.Assistant,
                    Text = payload.Reply,
                    ToolCaptions = payload.ToolCaptions.ToList(),
                    Card = payload.Cards.FirstOrDefault() is { } card ? AssistantOrderCard.From(card) : null,
                });
                AssistantTranscriptStore.Save(_persistDir, AssistantMessages.ToList());
                break;
            // Failed replies add nothing to the transcript and only set the error text, so the
            // user's last turn can be retried.
            case AssistantReplyDelivered.Types.Failure.Unavailable:
                AssistantErrorText = "The assistant is unavailable right now. Please try again later.";
                break;
            case AssistantReplyDelivered.Types.Failure.RateLimited:
                AssistantErrorText = "You're sending messages a little fast — give it a moment and try again.";
                break;
            default:
                AssistantErrorText = "The assistant couldn't be reached. Check your connection and try again.";
                // Only unexpected failure kinds report the transport error to the Diagnostic hook.
                Diagnostic?.Invoke($"assistant transport failure: {payload.Error}");
                break;
        }
    }

    // -- Assistant order cards --

    public void AssistantPlaceCard(Guid messageId)
    {
        // The card is found by its message id, so a message without a card, or an id no longer in
        // the transcript, does nothing.
        var card = AssistantMessages.FirstOrDefault(m => m.Id == messageId)?.Card;
        if (card is null) return;
        if (card.IsReport) return;          // informational — nothing to confirm or place
        if (!card.Placeable) return;                                   // terminal — nothing to place
        if (card.Placement is CardPlacement.Placing or CardPlacement.Placed)
            return;                                                    // at most one placement per card

        // Connection is checked only after the card checks, so report cards and cards already
        // placed never show a sign-in failure.
        if (!IsConnectedForTrading)
        {
            SetPlacement(card, CardPlacement.Failed, "Sign in to a broker to place this.");
            return;
        }
        // A null command means the card's data can no longer form a valid order. The card is
        // marked failed so it is not retried.
        var command = AssistantCardCommand(card);
        if (command is null)
        {
            SetPlacement(card, CardPlacement.Failed, "This card can't be placed any more.");
            return;
        }
        var id = _commander.Send(command);
        if (id == 0)
        {
            SetPlacement(card, CardPlacement.Failed, "Couldn't send the order. Please try again.");
            return;
        }
        // The command id is mapped to the message id, not to the card object, so the card is
        // looked up again when the result arrives.
        _assistantPlacements[id] = messageId;
        SetPlacement(card, CardPlacement.Placing, "");
    }

    /// <summary>
    /// Maps a card to a core command. The three draft kinds act on an existing order by TargetId,
    /// and any other kind is read as a new order.
    /// </summary>
    private static CoreCommand? AssistantCardCommand(AssistantOrderCard card)
    {
        switch (card.Kind)
        {
            case "close_draft":
                // Draft kinds with an empty TargetId yield null, which the caller reports as a
                // card that can't be placed.
                return card.TargetId.Length > 0 ? new CoreCommand
                {
                    ClosePosition = new ClosePositionCommand { OrderId = card.TargetId, Volume = card.Volume.Trim() },
                } : null;
            case "modify_draft":
                return card.TargetId.Length > 0 ? new CoreCommand
                {
                    ModifyProtection = new ModifyProtection { OrderId = card.TargetId, StopLoss = card.StopLoss.Trim(), TakeProfit = card.TakeProfit.Trim() },
                } : null;
            case "cancel_draft":
                return card.TargetId.Length > 0 ? new CoreCommand
                {
                    CancelPendingOrder = new CancelPendingOrderCommand { PendingOrderId = card.TargetId },
                } : null;
            case "report":
                return null; // informational — nothing to send
        }
        // The side is upper-cased, so "buy" becomes "BUY". Anything other than BUY or SELL, or an
        // empty symbol, yields null.
        var side = card.Side.ToUpperInvariant();
        if (side != "BUY" && side != "SELL" || card.Symbol.Length == 0) return null;
        if (card.IsMarket)
        {
            return new CoreCommand
            {
                PlaceMarketOrder = new PlaceMarketOrder
                {
                    SymbolId = card.Symbol, Side = side, Volume = card.Volume,
                    StopLoss = card.StopLoss.Trim(), TakeProfit = card.TakeProfit.Trim(),
                },
            };
        }
        // A non-market card must have order type LIMIT or STOP after upper-casing. For example
        // "limit" passes and "MARKET" yields null.
        var type = card.OrderType.ToUpperInvariant();
        if (type != "LIMIT" && type != "STOP") return null;
        return new CoreCommand
        {
            PlacePendingOrder = new PlacePendingOrder
            {
                SymbolId = card.Symbol, Side = side, OrderType = type, Volume = card.Volume,
                TriggerPrice = card.Price, StopLoss = card.StopLoss.Trim(), TakeProfit = card.TakeProfit.Trim(),
            },
        };
    }

    /// <summary>
    /// Every placement change is saved with the transcript, so card status survives a restart.
    /// </summary>
    private void SetPlacement(AssistantOrderCard card, CardPlacement placement, string reason, string ticket = "")
    {
        card.Placement = placement;
        card.PlacementReason = reason;
        card.PlacementTicket = ticket;
        AssistantTranscriptStore.Save(_persistDir, AssistantMessages.ToList());
    }

    /// <summary>Resolve a TradeCommandResult against the card awaiting that command id; false if none.</summary>
    private bool ResolveAssistantPlacement(ulong commandId, TradeCommandResult result)
    {
        // Removing the entry consumes the mapping, so a second result for the same id returns
        // false and is handled by other code.
        if (!_assistantPlacements.Remove(commandId, out var messageId)) return false;
        var card = AssistantMessages.FirstOrDefault(m => m.Id == messageId)?.Card;
        // If the message has since left the transcript, the result is still consumed but nothing
        // is updated.
        if (card is null) return true;
        // The card kind is mapped to a TradeKind only for the announcement. Non-draft cards become
        // market or pending placements depending on IsMarket.
        var kind = card.Kind switch
        {
            "close_draft" => TradeKind.ClosePosition,
            "modify_draft" => TradeKind.ModifyProtection,
            "cancel_draft" => TradeKind.CancelPending,
            _ => card.IsMarket ? TradeKind.PlaceMarket : TradeKind.PlacePending,
        };
        // Announce + reconcile exactly like staff-ticket management verbs.
        AnnounceTrade(new TradeAction(kind, "", ""), DisplayTradeOutcome(result), card.Symbol);
        switch (result.Outcome)
        {
            case TradeCommandResult.Types.Outcome.Accepted:
                // The ticket is shown as "#" followed by the number, for example "#1234". A ticket
                // number of 0 leaves it empty.
                SetPlacement(card, CardPlacement.Placed, "", result.TicketNumber != 0 ? $"#{result.TicketNumber}" : "");
                break;
            case TradeCommandResult.Types.Outcome.Rejected:
                SetPlacement(card, CardPlacement.Failed, TradeFailureDisplay.From(result.ErrorCode, result.Reason, result.ErrorMessage).Copy);
                break;
            default:
                // Any outcome other than Accepted or Rejected is shown as unknown, telling the
                // user to check positions before placing again.
                SetPlacement(card, CardPlacement.Failed, "The outcome is unknown — check Positions before retrying.");
                break;
        }
        return true;
    }

    // CommandFailed for a card's command id (send failure / session loss) resolves the card too.
    private void ApplyCommandFailed(ulong commandId)
    {
        // Hands a failed command id to each feature that may own it, and each feature turns it
        // into its own failure result.
        HistoricalCommandFailed?.Invoke(commandId);
        // A close-by preview waiting on this id is answered with a refusal, so the preview flow
        // ends instead of waiting.
        if (_closeByRequest?.CommandId == commandId)
            ApplyCloseByPreview(commandId, new CloseByPreview
            {
                OrderId = _closeByRequest.Value.Pair.OrderId,
                OppositeOrderId = _closeByRequest.Value.Pair.OppositeOrderId,
                RefusalCode = "CORE_UNAVAILABLE",
            });
        // A close-by row action waiting on this handle gets a synthetic Rejected result through
        // the normal trade-result path.
        if (_rowActions.Values.Any(entry => entry.Handle == commandId && entry.Action.Kind == TradeKind.CloseBy))
            ApplyTradeResult(commandId, new TradeCommandResult
            {
                Outcome = TradeCommandResult.Types.Outcome.Rejected,
                ErrorCode = "UNAVAILABLE",
            });
        FailContentRequest(commandId);
        // The synthetic registration error only takes effect when the id matches the outstanding
        // registration. ApplyRegisterResult ignores it otherwise.
        ApplyRegisterResult(commandId, new RegisterResultDelivered { ErrorCode = "UNAVAILABLE", ErrorMessage = "Registration couldn't be completed. Please try again." });
        FailAlgoRequest(commandId);
        FinishScriptGeneration(commandId, new GenerateScriptResult
        {
            Failure = GenerateScriptResult.Types.Failure.Transport,
        });
        ApplyBasketList(commandId, new BasketsLoaded { ErrorCode = "UNAVAILABLE" });
        ApplyBasketMutation(commandId, new BasketCommandResult { ErrorCode = "UNAVAILABLE" });
        // If the id belonged to the pending-order edit, the null result marks the outcome as
        // unconfirmed and the remaining checks below are skipped.
        if (ResolvePendingOrderEdit(commandId, null)) return;
        if (IsStatementReply(commandId)) FailStatement("Could not load the statement. Try again.");
        // The thinking check keeps a failure that arrives after the reply already landed from
        // showing an error.
        if (commandId == _assistantCommandId && AssistantThinking)
        {
            AssistantThinking = false;
            _assistantCommandId = 0;
            AssistantErrorText = "The assistant couldn't be reached. Check your connection and try again.";
        }
        // The placement mapping is removed here too, so a late trade result for the same id finds
        // no card and returns false.
        if (_assistantPlacements.Remove(commandId, out var messageId))
        {
            var card = AssistantMessages.FirstOrDefault(m => m.Id == messageId)?.Card;
            if (card is not null) SetPlacement(card, CardPlacement.Failed, "Couldn't send the order. Please try again.");
        }
    }

    // ---- Account registry paths ----
    private string? AccountsPath() => _persistDir is null ? null : Path.Combine(_persistDir, "last-session.json");

    /// <summary>
    /// Adds or replaces the account in the registry by Id and marks it as last used, then saves and
    /// notifies.
    /// </summary>
    private void RememberAccount(SavedAccount account)
    {
        var index = _accounts.Accounts.FindIndex(saved => saved.Id == account.Id);
        // When the stored entry already equals this one and it is already the last account,
        // nothing is written or raised.
        if (index >= 0 && _accounts.Accounts[index] == account && _accounts.LastAccountId == account.Id)
            return;

        if (index < 0) _accounts.Accounts.Add(account);
        else _accounts.Accounts[index] = account;
        _accounts = _accounts with { LastAccountId = account.Id };
        PersistAccounts();
        Raise(nameof(RememberedAccounts));
    }

    private SavedAccounts LoadAccounts()
    {
        // Read or parse failures give an empty registry with no last account, instead of stopping
        // startup.
        try { return SavedAccounts.Load(AccountsPath()); }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        {
            // Bindings hide the numbered file behind typed token-store errors, while corruption still
            // arrives as JsonException. An account registry is convenience state, not a trusted token.
            return new SavedAccounts([], null);
        }
    }

    private void PersistAccounts()
    {
        // Preview mode and a missing persist directory both skip saving, leaving the registry only
        // in memory.
        if (IsPreview || AccountsPath() is not { } path) return;
        try { _accounts.Save(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The active session can continue; the saved list will retry after the next account change.
            Notice = "Could not save the account list. Check application storage.";
        }
    }

    // ---- Preview projection (`--preview`): populate the rows + quote/price the design demands ----
    internal void SeedPreviewRows(
        IEnumerable<WatchRow> watch,
        IEnumerable<PositionRow> positions,
        IEnumerable<PendingRow> pending,
        IEnumerable<HistoryDisplayRow> history,
        AccountMetricsSeed metrics)
    {
        // Rows are appended without clearing, so seeding twice adds the rows twice.
        foreach (var row in watch) WatchRows.Add(row);
        foreach (var row in positions) Positions.Add(row);
        foreach (var row in pending) Pending.Add(row);
        foreach (var row in history) History.Add(row);
        Metrics.SeedPreview(metrics);
        // The backing field is set directly, so selecting the first preview symbol raises no
        // notification and skips the property's setter.
        _selectedSymbolId = WatchRows.FirstOrDefault()?.SymbolId;
    }

    internal void SeedPreviewAccounts(IEnumerable<SavedAccount> accounts)
    {
        // Outside preview the saved registry is left untouched.
        if (!IsPreview) return;
        _accounts = new SavedAccounts(accounts.ToList(), null);
        // The preview account is the one whose number matches the mock account number. If none
        // matches, it stays null.
        _previewAccountId = _accounts.Accounts.Find(account => account.AccountNumber == MockTradingData.AccountNumber)?.Id;
    }

    // ---- Bar replay and backtest ----
    public event Action<BarReplayFrame>? ReplayFrame;
    public event Action<BacktestFrame>? StrategyFrame;
    public event Action<ulong>? HistoricalCommandFailed;

    public ulong SendReplay(BarReplayCommand command)
    {
        // Both sends return 0 in preview or without a commanded session, the same value the
        // commander uses for an unsent command.
        if (IsPreview || !SessionCommanded) return 0;
        return _commander.Send(new CoreCommand { BarReplay = command });
    }

    public ulong SendBacktest(BacktestCommand command)
    {
        if (IsPreview || !SessionCommanded) return 0;
        return _commander.Send(new CoreCommand { Backtest = command });
    }

    // ---- Pending order edit: cancel, then place the replacement ----
    public PendingEditNotice? PendingOrderEditNotice { get; private set; }

    /// <summary>
    /// True from the moment a cancel, replacement or restore is sent until its result or failure is
    /// resolved.
    /// </summary>
    public bool PendingOrderEditInFlight => _pendingEdit is not null;

    /// <summary>
    /// Editing requires the row to be listed and actionable, no blocked ticket submission, no
    /// restore on offer, no cancellation already made by an edit, and a rebuildable draft.
    /// </summary>
    public bool CanEditPendingOrder(PendingRow row) =>
        Pending.Contains(row)
        && CanActOnRow(row.PendingOrderId)
        && !TicketSubmissionBlocked
        && _pendingRestoreDraft is null
        && !_cancelledPendingEdits.Contains(row.PendingOrderId)
        && DraftFor(row) is not null;

    /// <summary>Starts the edit; returns the reason it could not start, or null once the cancellation is sent.</summary>
    public string? EditPendingOrder(PendingRow row, string volume, string trigger, string stop, string take)
    {
        // Edits the order by cancelling it first and then placing a changed copy. Each returned
        // string is the message to show, and null means the cancel was sent.
        if (!CanEditPendingOrder(row) || DraftFor(row) is not { } original)
            return "This order is no longer available to edit.";
        // Volume must compare above "0", so "0" and "-1" are rejected before any price checks.
        if (DecimalStringOrder.Compare(volume.Trim(), "0") is not > 0)
            return "Enter a positive volume.";
        // The replacement starts as a clone of the original draft, so fields the form doesn't edit
        // are carried over unchanged.
        var replacement = original.Clone();
        replacement.Volume = volume.Trim();
        replacement.TriggerPrice = trigger.Trim();
        replacement.StopLoss = stop.Trim();
        replacement.TakeProfit = take.Trim();
        var error = ValidatePendingPrices(replacement.Side, replacement.TriggerPrice, replacement.StopLoss, replacement.TakeProfit);
        if (error is not null) return error;
        // If the trimmed inputs leave the clone equal to the original, nothing is cancelled.
        if (original.Equals(replacement)) return "Change at least one order value.";
        var id = _commander.Send(new CoreCommand
        {
            CancelPendingOrder = new CancelPendingOrderCommand { PendingOrderId = row.PendingOrderId },
        });
        if (id == 0) return "The cancellation could not be submitted.";
        // The operation starts in the Cancel stage. ResolvePendingOrderEdit moves it on when the
        // result for this id arrives.
        _pendingEdit = new PendingEditOperation(id, PendingEditStage.Cancel, row.PendingOrderId, original, replacement);
        SetPendingEditNotice($"Cancelling pending order {row.PendingOrderId} before placing the replacement…");
        return null;
    }

    /// <summary>
    /// Re-places the order that an edit cancelled, using the draft saved by OfferPendingRestore.
    /// </summary>
    public void RestoreOriginalPendingOrder()
    {
        if (!IsConnectedForTrading || TicketSubmissionBlocked || _pendingRestoreDraft is not { } draft) return;
        var (orderId, original) = draft;
        // A clone is sent so the stored original is not shared with the outgoing command.
        var id = _commander.Send(new CoreCommand { PlacePendingOrder = original.Clone() });
        if (id == 0)
        {
            // On a failed send the restore draft is kept, so the user can try the restore again.
            SetPendingEditNotice($"The original order {orderId} could not be submitted.", true);
            return;
        }
        _pendingRestoreDraft = null;
        // The restore uses the original as both original and replacement, so a refused restore
        // offers the same order again.
        _pendingEdit = new PendingEditOperation(id, PendingEditStage.Restore, orderId, original, original);
        SetPendingEditNotice($"Submitting the original order {orderId}…");
    }

    public void DismissPendingEditNotice()
    {
        // The notice can't be dismissed while a step is waiting for its result. Dismissing also
        // drops any restore on offer.
        if (_pendingEdit is not null) return;
        _pendingRestoreDraft = null;
        SetPendingEditNotice(null);
    }

    /// <summary>
    /// Advances the cancel, replace or restore step matching this id. A null result means the
    /// command failed without a broker verdict.
    /// </summary>
    private bool ResolvePendingOrderEdit(ulong id, TradeCommandResult? result)
    {
        var edit = _pendingEdit;
        if (edit is null || edit.CommandId != id) return false;
        // The operation is cleared up front. Only a successful replacement send puts it back, in
        // the Replace stage.
        _pendingEdit = null;
        var refused = result?.Outcome == TradeCommandResult.Types.Outcome.Rejected;
        var accepted = result?.Outcome == TradeCommandResult.Types.Outcome.Accepted;
        var refusal = refused ? DisplayTradeOutcome(result!)?.Copy : null;
        if (edit.Stage == PendingEditStage.Cancel)
        {
            if (accepted)
            {
                // The order id is recorded only while the row is still listed, which blocks
                // editing that row again until the list drops it.
                if (Pending.Any(row => row.PendingOrderId == edit.OrderId)) _cancelledPendingEdits.Add(edit.OrderId);
                // The replacement is sent only while trading is connected. Otherwise replaceId
                // stays 0 and a restore is offered.
                var replaceId = IsConnectedForTrading
                    ? _commander.Send(new CoreCommand { PlacePendingOrder = edit.Replacement.Clone() })
                    : 0;
                if (replaceId > 0)
                {
                    // The same operation moves on with the new command id, keeping the original
                    // for a possible restore.
                    _pendingEdit = edit with { CommandId = replaceId, Stage = PendingEditStage.Replace };
                    SetPendingEditNotice($"Submitting the replacement for {edit.OrderId}…");
                }
                else
                {
                    OfferPendingRestore(edit, "The replacement could not be submitted.");
                }
            }
            else if (refused)
            {
                // A refused cancel leaves the original order in place, so no restore is offered.
                SetPendingEditNotice($"Pending order {edit.OrderId} could not be cancelled. {refusal}");
            }
            else
            {
                // An unconfirmed cancel adds a reconciling hold on the order instead of assuming
                // whether it still exists.
                HoldPendingEdit(edit.OrderId, TradeKind.CancelPending);
                SetPendingEditNotice($"Cancellation of pending order {edit.OrderId} could not be confirmed. Check the pending orders list before trying again.");
            }
        }
        else if (accepted)
        {
            var subject = edit.Stage == PendingEditStage.Restore ? "Original order" : "Replacement";
            SetPendingEditNotice($"{subject} accepted. Waiting for the pending orders list to update.");
        }
        else if (refused)
        {
            // A refused replacement or restore leaves the original cancelled, so a restore is
            // offered with the broker's reason or a generic one.
            OfferPendingRestore(edit, refusal ?? "The broker refused the order.");
        }
        else
        {
            // An unconfirmed placement holds the order as a pending placement, so the user checks
            // the list before placing again.
            HoldPendingEdit(edit.OrderId, TradeKind.PlacePending);
            SetPendingEditNotice($"Placement for cancelled order {edit.OrderId} could not be confirmed. Check the pending orders list before placing another order.");
        }
        return true;
    }

    private void OfferPendingRestore(PendingEditOperation edit, string failure)
    {
        // Saving the draft enables RestoreOriginalPendingOrder. It also blocks new edits through
        // CanEditPendingOrder until it is cleared.
        _pendingRestoreDraft = (edit.OrderId, edit.Original);
        SetPendingEditNotice($"Pending order {edit.OrderId} ({edit.Original.SymbolId}) was cancelled. {failure}", true);
    }

    private void HoldPendingEdit(string orderId, TradeKind kind) =>
        _holds.Add(new ReconcilingHold(new TradeAction(kind, orderId, "")));

    private void SetPendingEditNotice(string? message, bool canRestore = false)
    {
        // canRestore is stored on the notice so the view can decide whether to offer a restore
        // action.
        PendingOrderEditNotice = message is null ? null : new PendingEditNotice(message, canRestore);
        Raise(nameof(PendingOrderEditNotice));
        // The blocked-submission and pending-list notifications are raised too, so bindings
        // re-read them whenever the notice changes.
        Raise(nameof(TicketSubmissionBlocked));
        Raise(nameof(Pending));
    }

    /// <summary>
    /// Drops all edit tracking at once, including in-flight and restore state, and clears the
    /// notice.
    /// </summary>
    private void ResetPendingEdit()
    {
        _cancelledPendingEdits.Clear();
        _pendingEdit = null;
        _pendingRestoreDraft = null;
        SetPendingEditNotice(null);
    }
}

public sealed class PendingEditNotice
{
    public PendingEditNotice(string message, bool canRestore)
    {
        Message = message;
        CanRestore = canRestore;
        // The notice kind is derived from the message text by TradeNoticeClassifier, so the same
        // text always gets the same kind.
        Kind = TradeNoticeClassifier.Notice(message);
    }

    public string Message { get; }
    public bool CanRestore { get; }
    public NoticeKind Kind { get; }
}
