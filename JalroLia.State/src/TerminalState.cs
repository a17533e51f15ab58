/*
 * Keeps the terminal's Algo Hub state: bots, deployments, API keys, access and per-deployment
 * TradingView connector status. Every outgoing request goes through SendAlgo, which sends it with
 * the commander and records it in _algoRequests under the returned command id, together with its
 * payload kind, target id, verb and cursor. ApplyAlgo takes a core event and applies it only when
 * its command id is still pending and its payload kind matches what was sent. CompleteAlgo or
 * ApplyPineConnector then removes that pending entry. Listeners learn of changes through
 * AlgoChanged, and one-time secrets arrive through AlgoCredentialIssued. The basket members at the
 * end track a single in-flight list request by command id.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Google.Protobuf;
using Sylerex.Desktop.V1;
using Sylerex.Core.Bindings;

namespace JalroLia.State;

public sealed partial class TerminalState : INotifyPropertyChanged
{
    /// <summary>
    /// Command id of the basket list request in flight, or zero when none is pending.
    /// RequestBaskets treats any non-zero value as "already loading".
    /// </summary>
    private ulong _basketListRequest;
    private (ulong CommandId, CoreCommand Command, string BasketId)? _basketMutation;
    private CoreCommand? _basketRetry;
    private bool _basketRetryReady;
    private (ulong CommandId, CloseByPair Pair)? _closeByRequest;
    private const string NewsFailure = "Couldn't load news. Try again.";
    private const string CalendarFailure = "Couldn't load the calendar. Try again.";
    private const string NotificationsFailure = "Couldn't load notifications. Try again.";
    private bool _notificationInboxOpen;
    private DateTimeOffset? _notificationsSeen;
    private string _notificationsSeenPath = "";
    public const string Unavailable = "—";
    private readonly ISessionTokenStore _tokenStore;
    private readonly ICoreCommander _commander;
    private readonly string _persistDir;
    private SavedAccounts _accounts = new([], null);
    private SavedAccount? _activeAccount;
    private SavedAccount? _pendingRestore;
    private ulong _sessionCommandId;
    private bool _awaitingSessionStart;
    private string? _previewAccountId;
    private bool _shellTerminatedSession;
    private SessionStatusChanged.Types.Status? _sessionStatus;
    private bool _showsTradePanel;
    public const string DefaultThemeMode = "system";
    private bool _themeChosen;
    private bool _panelLayoutLoading;
    private int _chartTypeIndex;
    private SessionScope? _lastStartedScope;
    private bool _launchOfferConsumed;
    private string? _selectedSymbolId;
    private (ulong CommandId, TradeAction Action, QuickTradeCard Card)? _ticketCommand;
    private ulong _historyCommandId;
    private bool _historyReplaceOnArrival;
    private SymbolCatalogChanged? _catalog;
    private List<string>? _watchlistIdsInMemory;
    private RegisterOutcome? _registerOutcome;
    private ulong _registerCommandId;
    private bool _assistantThinking;
    private string? _assistantErrorText;
    private ulong _assistantCommandId;
    private PendingEditOperation? _pendingEdit;
    private (string Label, PlacePendingOrder Order)? _pendingRestoreDraft;
    private QuickTradeCard? _quickTradeReconciling;
    private ulong _scriptGenerationCommand;
    private TaskCompletionSource<GenerateScriptResult>? _scriptGeneration;
    private ulong _statementRequestId;
    private (string From, string To) _statementBounds;

    public IReadOnlyList<AlgoBotCard> AlgoBots => _algoBots;
    public IReadOnlyList<AlgoDeploymentView> AlgoDeployments => _algoDeployments;
    public AlgoBotLoaded? AlgoBotDetail { get; private set; }
    public AlgoAccessLoaded? AlgoAccess { get; private set; }
    /// <summary>
    /// True while any algo request is still pending, whether it is a read or a command.
    /// </summary>
    public bool AlgoBusy => _algoRequests.Count > 0;
    /// <summary>
    /// Because of the != true test, a null active account needs the typed acknowledgement just like
    /// a live account; only a demo account skips it.
    /// </summary>
    public bool AlgoActivationRequiresRun => _activeAccount?.IsDemo != true;
    public event Action? AlgoChanged;
    public event Action<AlgoCredential>? AlgoCredentialIssued;

    /// <summary>
    /// Starts all four reads together, with the catalog restarting from its first page. SendAlgo
    /// silently drops any read whose kind is already pending.
    /// </summary>
    public void RefreshAlgoHub()
    {
        RequestAlgoCatalog();
        RequestAlgoDeployments();
        SendAlgo(new CoreCommand { LoadAlgoAccess = new LoadAlgoAccess() });
        RequestAlgoKeys();
    }

    public bool SeedPreviewAlgo()
    {
        if (!IsPreview) return false;
        var (bots, bot, deployments, keys, access) = MockTradingData.AlgoSamples();
        _algoBots.Clear(); _algoBots.AddRange(bots);
        _algoDeployments.Clear(); _algoDeployments.AddRange(deployments);
        // An empty cursor marks the catalog as fully loaded, so preview data offers no further
        // pages.
        AlgoKeys = keys; AlgoAccess = access; AlgoBotDetail = bot; AlgoCatalogCursor = "";
        AlgoChanged?.Invoke();
        return true;
    }

    public void RequestAlgoCatalog(bool more = false)
    {
        // An empty stored cursor means the last page has arrived, so a request for more pages does
        // nothing. A fresh request sends an empty cursor, and ApplyAlgo then replaces the whole
        // list instead of appending.
        if (more && AlgoCatalogCursor.Length == 0) return;
        var cursor = more ? AlgoCatalogCursor : "";
        SendAlgo(new CoreCommand { LoadAlgoCatalog = new LoadAlgoCatalog { Cursor = cursor } }, cursor: cursor);
    }

    public void RequestAlgoBot(string botId)
    {
        // Only bots already in the catalog can be loaded. Earlier detail loads are cancelled so a
        // slower reply for another bot can't land later, and the detail stays null until the new
        // reply arrives.
        if (!CanLoadContent || !_algoBots.Any(bot => bot.Id == botId)) return;
        CancelAlgoReads(CoreCommand.PayloadOneofCase.LoadAlgoBot);
        AlgoBotDetail = null;
        SendAlgo(new CoreCommand { LoadAlgoBot = new LoadAlgoBot { BotId = botId } }, botId);
    }

    public void RequestAlgoDeployments()
        => SendAlgo(new CoreCommand { LoadAlgoDeployments = new LoadAlgoDeployments() });
    public void RequestAlgoKeys()
        => SendAlgo(new CoreCommand { AlgoKeyCommand = new AlgoKeyCommand { Verb = "LIST" } }, verb: "LIST");

    public bool ActivateAlgoBot(string botId, string label, string config, string safeguards,
                                string acknowledgement)
    {
        // Rejects a blank label, an unknown bot, or a bot with a deployment command still pending.
        // On a live account the acknowledgement must equal "RUN" exactly; on a demo account it is
        // ignored.
        if (!CanLoadContent || label.Trim().Length == 0
            || (AlgoActivationRequiresRun && acknowledgement != "RUN")
            || _algoBots.All(bot => bot.Id != botId) || AlgoDeploymentWorking(botId)) return false;
        return SendAlgo(new CoreCommand
        {
            AlgoDeploymentCommand = new AlgoDeploymentCommand
            {
                Verb = "ACTIVATE", BotId = botId, Label = label.Trim(),
                ConfigJson = config, RiskJson = safeguards,
            },
        }, botId, "ACTIVATE");
    }
    /// <summary>
    /// ACTIVATE requests store the bot id and other verbs store the deployment id, so this check
    /// guards both kinds of id against concurrent commands.
    /// </summary>
    public bool AlgoDeploymentWorking(string id)
        => _algoRequests.Values.Any(request => request.Kind == CoreCommand.PayloadOneofCase.AlgoDeploymentCommand && request.Id == id);

    public bool ChangeAlgoDeployment(string id, string verb)
    {
        var deployment = _algoDeployments.FirstOrDefault(item => item.Id == id);
        if (deployment is null || AlgoDeploymentWorking(id) || !CanChangeAlgoDeployment(deployment, verb)) return false;
        return SendAlgo(new CoreCommand
        {
            AlgoDeploymentCommand = new AlgoDeploymentCommand { Verb = verb, DeploymentId = id },
        }, id, verb);
    }

    /// <summary>
    /// Allowed moves: PAUSE only from ACTIVE, RESUME only from PAUSED, and STOP from anything
    /// except STOPPED. Unknown verbs are refused.
    /// </summary>
    public static bool CanChangeAlgoDeployment(AlgoDeploymentView deployment, string verb) => verb switch
    {
        "PAUSE" => deployment.Status == "ACTIVE",
        "RESUME" => deployment.Status == "PAUSED",
        "STOP" => deployment.Status != "STOPPED",
        _ => false,
    };

    public void StopAllAlgoBots()
    {
        // Iterates over a snapshot. Deployments that are already stopped or busy are skipped by
        // ChangeAlgoDeployment rather than raising an error.
        foreach (var deployment in _algoDeployments.ToArray()) ChangeAlgoDeployment(deployment.Id, "STOP");
    }

    public bool CreateAlgoKey(string label)
        => AlgoAccess?.CanCreateKey == true && label.Trim().Length > 0
            && SendAlgo(new CoreCommand { AlgoKeyCommand = new AlgoKeyCommand { Verb = "CREATE", Label = label.Trim() } }, verb: "CREATE");
    /// <summary>
    /// Only keys listed as ACTIVE can be revoked. Unknown or already revoked key ids return false
    /// without sending anything.
    /// </summary>
    public bool RevokeAlgoKey(string keyId)
        => AlgoKeys.Any(key => key.KeyId == keyId && key.Status == "ACTIVE")
            && SendAlgo(new CoreCommand { AlgoKeyCommand = new AlgoKeyCommand { Verb = "REVOKE", KeyId = keyId } }, keyId, "REVOKE");

    /// <summary>
    /// Stopped deployments are left out, as are deployments whose bot isn't in the loaded catalog.
    /// The symbol match ignores case.
    /// </summary>
    public IEnumerable<AlgoDeploymentView> AlgoDeploymentsForSymbol(string symbol) =>
        _algoDeployments.Where(deployment => deployment.Status != "STOPPED" && _algoBots
            .FirstOrDefault(bot => bot.Id == deployment.BotId)?.Markets.Contains(symbol, StringComparer.OrdinalIgnoreCase) == true);

    /// <summary>
    /// Unknown ids fall back to their first eight characters, e.g. "abcdef123456" shows as
    /// "abcdef12". Ids shorter than eight characters are shown whole.
    /// </summary>
    public string AlgoDeploymentName(string id) => _algoDeployments.FirstOrDefault(deployment => deployment.Id == id) is
        { } deployment ? DisplayAlgoDeployment(deployment) : id[..Math.Min(8, id.Length)];
    public static string DisplayAlgoDeployment(AlgoDeploymentView deployment) =>
        deployment.Label.Length > 0 ? deployment.Label : deployment.BotName;
    public bool IsTradingViewDeployment(AlgoDeploymentView deployment)
        => _algoBots.Any(bot => bot.Id == deployment.BotId && IsTradingViewProduct(bot));
    /// <summary>
    /// The slug is trimmed and compared without regard to case, so " TradingView " still matches.
    /// </summary>
    public static bool IsTradingViewProduct(AlgoBotCard bot)
        => bot.Slug.Trim().Equals("tradingview", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Any status outside this list maps to an empty string.
    /// </summary>
    public static string TradingViewSignalCopy(string status) => status.ToUpperInvariant() switch
    {
        "RECEIVED" => "Received",
        "QUEUED" => "Queued for processing — not a fill",
        "PROCESSING" => "Processing",
        "SUCCEEDED" => "Trading command accepted/completed — verify trade status",
        "REJECTED" => "Rejected by validation or trading rules",
        "FAILED" => "Failed after processing attempts",
        _ => "",
    };
    public TradingViewStatus? TradingViewFor(string id) => _tradingView.GetValueOrDefault(id);

    public void RefreshTradingView(string id)
    {
        // Signals are requested only when the connector GET was accepted, so the same checks apply
        // to both requests.
        if (SendTradingView(id, "GET"))
            SendAlgo(new CoreCommand
            {LoadPineSignals = new LoadPineSignals { DeploymentId = id }}, id);
    }
    public bool ChangeTradingView(string id, bool rotate) => SendTradingView(id, rotate ? "ROTATE" : "PROVISION");

    private bool SendTradingView(string id, string verb)
    {
        var deployment = _algoDeployments.FirstOrDefault(item => item.Id == id);
        // GET works for a deployment in any status, but PROVISION and ROTATE need an ACTIVE
        // deployment. Deployments of other bots are always refused.
        if (deployment is null || !IsTradingViewDeployment(deployment)
            || (verb != "GET" && deployment.Status != "ACTIVE")) return false;
        return SendAlgo(new CoreCommand
        {
            PineConnectorCommand = new PineConnectorCommand { DeploymentId = id, Verb = verb },
        }, id, verb);
    }

    private bool SendAlgo(CoreCommand command, string id = "", string verb = "", string cursor = "")
    {
        // A request is dropped when one of the same payload kind and id is pending. Catalog pages,
        // deployment lists and access loads all use an empty id, so a second one waits until the
        // first completes. For example, asking for more catalog pages while the first page loads
        // does nothing.
        if (!CanLoadContent || _algoRequests.Values.Any(request => request.Kind == command.PayloadCase && request.Id == id)) return false;
        var commandId = _commander.Send(command);
        // A command id of zero means the send failed: the failure text is set and nothing is
        // recorded. A successful send clears any earlier failure text.
        AlgoFailure = commandId == 0 ? "The Algo Hub request could not be sent." : "";
        if (commandId != 0) _algoRequests.Add(commandId, new AlgoRequest(command.PayloadCase, id, verb, cursor));
        AlgoChanged?.Invoke();
        return commandId != 0;
    }

    private void ApplyAlgo(CoreEvent response)
    {
        // Replies for cancelled, completed or foreign command ids are ignored here.
        if (!EventsAuthorized || !_algoRequests.TryGetValue(response.CommandId, out var request)) return;
        switch (response.PayloadCase)
        {
            case CoreEvent.PayloadOneofCase.AlgoCatalogLoaded:
                // On a kind mismatch the method returns without removing the pending entry and
                // without raising a change.
                if (request.Kind != CoreCommand.PayloadOneofCase.LoadAlgoCatalog) return;
                var catalog = response.AlgoCatalogLoaded;
                // CompleteAlgo removes the pending entry even when the reply carries an error. The
                // break still reaches the attribution refresh and the change event.
                if (!CompleteAlgo(response.CommandId, catalog.ErrorCode)) break;
                // A first-page reply replaces the list. Later pages append, skipping blank ids and
                // ids already present, using the seen set.
                if (request.Cursor.Length == 0) _algoBots.Clear();
                var seen = _algoBots.Select(item => item.Id).ToHashSet();
                _algoBots.AddRange(catalog.Cards.Where(item => item.Id.Length > 0 && seen.Add(item.Id)));
                // A next cursor equal to the one just used is treated as the end, so the same page
                // is never requested in a loop.
                AlgoCatalogCursor = catalog.NextCursor == request.Cursor ? "" : catalog.NextCursor;
                break;
            case CoreEvent.PayloadOneofCase.AlgoBotLoaded:
                if (request.Kind != CoreCommand.PayloadOneofCase.LoadAlgoBot) return;
                var detail = response.AlgoBotLoaded;
                if (!CompleteAlgo(response.CommandId, detail.ErrorCode)) break;
                // The detail is kept only if it describes the bot that was asked for.
                if (detail.Card?.Id == request.Id) AlgoBotDetail = detail;
                break;
            case CoreEvent.PayloadOneofCase.AlgoDeploymentsLoaded:
                if (request.Kind != CoreCommand.PayloadOneofCase.LoadAlgoDeployments) return;
                var deployments = response.AlgoDeploymentsLoaded;
                if (!CompleteAlgo(response.CommandId, deployments.ErrorCode)) break;
                _algoDeployments.Clear();
                // The reply replaces the whole list, dropping blank ids and keeping the first
                // entry for each repeated id.
                _algoDeployments.AddRange(deployments.Items.Where(item => item.Id.Length > 0).DistinctBy(item => item.Id));
                break;
            case CoreEvent.PayloadOneofCase.AlgoAccessLoaded:
                if (request.Kind != CoreCommand.PayloadOneofCase.LoadAlgoAccess) return;
                if (!CompleteAlgo(response.CommandId, response.AlgoAccessLoaded.ErrorCode)) break;
                AlgoAccess = response.AlgoAccessLoaded;
                break;
            case CoreEvent.PayloadOneofCase.AlgoDeploymentResult:
                if (request.Kind != CoreCommand.PayloadOneofCase.AlgoDeploymentCommand) return;
                ApplyAlgoDeployment(response.CommandId, request, response.AlgoDeploymentResult);
                break;
            case CoreEvent.PayloadOneofCase.AlgoKeyResult:
                if (request.Kind != CoreCommand.PayloadOneofCase.AlgoKeyCommand) return;
                ApplyAlgoKey(response.CommandId, request, response.AlgoKeyResult);
                break;
            case CoreEvent.PayloadOneofCase.PineConnectorResult:
                if (request.Kind != CoreCommand.PayloadOneofCase.PineConnectorCommand) return;
                ApplyPineConnector(response.CommandId, request, response.PineConnectorResult);
                break;
            case CoreEvent.PayloadOneofCase.PineSignalsLoaded:
                if (request.Kind != CoreCommand.PayloadOneofCase.LoadPineSignals) return;
                var signals = response.PineSignalsLoaded;
                // Signals are stored only when they belong to the requested deployment.
                if (!CompleteAlgo(response.CommandId, signals.ErrorCode) || signals.DeploymentId != request.Id) break;
                TradingViewStatusFor(request.Id).Signals = [.. signals.Items];
                break;
            default:
                return;
        }
        // Deployment names can change with any of these replies, so position attribution labels
        // are recomputed.
        RefreshPositionAttribution();
        AlgoChanged?.Invoke();
    }

    /// <summary>
    /// Removing the entry first frees the kind and id slot for a retry, whether or not the reply
    /// succeeded.
    /// </summary>
    private bool CompleteAlgo(ulong commandId, string errorCode)
    {
        _algoRequests.Remove(commandId);
        if (errorCode.Length == 0) return true;
        AlgoFailure = "The Algo Hub request failed. Try again.";
        return false;
    }

    /// <summary>
    /// Entries are removed before cancelling, so a reply that still arrives later finds no entry
    /// and is ignored by ApplyAlgo. A null verb matches every verb.
    /// </summary>
    private void CancelAlgoReads(CoreCommand.PayloadOneofCase kind, string? verb = null)
    {
        foreach (var commandId in _algoRequests.Where(pair => pair.Value.Kind == kind
                                                              && (verb is null || pair.Value.Verb == verb)).Select(pair => pair.Key).ToArray())
        {
            _algoRequests.Remove(commandId);
            _commander.Cancel(commandId);
        }
    }

    private void ApplyAlgoDeployment(ulong commandId, AlgoRequest request, AlgoDeploymentResult result)
    {
        // ACTIVATE was recorded with the bot id, so its result is matched on the bot id; other
        // verbs are matched on the deployment id.
        if (!CompleteAlgo(commandId, result.ErrorCode)
            || result.Deployment is not { Id.Length: > 0 } deployed
            || (request.Verb == "ACTIVATE" ? deployed.BotId != request.Id : deployed.Id != request.Id)) return;
        // Updates the deployment in place if it exists, otherwise adds it.
        var index = _algoDeployments.FindIndex(item => item.Id == deployed.Id);
        if (index >= 0) _algoDeployments[index] = deployed;
        else _algoDeployments.Add(deployed);
        // Pending deployment list loads are cancelled so an older snapshot can't overwrite the
        // entry just stored.
        CancelAlgoReads(CoreCommand.PayloadOneofCase.LoadAlgoDeployments);
        if (request.Verb == "ACTIVATE")
        {
            // A TradingView deployment is marked as needing setup and provisioned right away.
            // Other bots surface the one-time secret, if one was returned, through the credential
            // event.
            if (IsTradingViewDeployment(deployed))
            {
                TradingViewStatusFor(deployed.Id).NeedsSetup = true;
                SendTradingView(deployed.Id, "PROVISION");
            }
            else if (result.SecretOnce.Length > 0)
                AlgoCredentialIssued?.Invoke(new AlgoCredential("Bot Credentials", result.KeyId, result.SecretOnce,
                    result.Endpoint));
        }
    }

    private void ApplyAlgoKey(ulong commandId, AlgoRequest request, AlgoKeyResult result)
    {
        if (!CompleteAlgo(commandId, result.ErrorCode)) return;
        // LIST replaces the key list. CREATE and REVOKE cancel any pending LIST, then reload the
        // keys and the access data.
        if (request.Verb == "LIST") AlgoKeys = [.. result.Keys];
        else
        {
            if (request.Verb == "CREATE" && result.SecretOnce.Length > 0)
                AlgoCredentialIssued?.Invoke(new AlgoCredential("API Key", result.KeyId, result.SecretOnce,
                    result.Endpoint));
            CancelAlgoReads(CoreCommand.PayloadOneofCase.AlgoKeyCommand, "LIST");
            RequestAlgoKeys();
            SendAlgo(new CoreCommand { LoadAlgoAccess = new LoadAlgoAccess() });
        }
    }

    private TradingViewStatus TradingViewStatusFor(string id)
    {
        // Creates the status entry on first use, so callers always get an entry to write to.
        if (!_tradingView.TryGetValue(id, out var status)) _tradingView.Add(id, status = new());
        return status;
    }

    private void ApplyPineConnector(ulong commandId, AlgoRequest request, PineConnectorResult result)
    {
        // The entry is removed directly rather than through CompleteAlgo, so connector failures go
        // into the deployment's own Failure text and not into AlgoFailure.
        _algoRequests.Remove(commandId);
        var status = TradingViewStatusFor(request.Id);
        status.Failure = "";
        if (result.ErrorCode.Length > 0)
        {
            // NOT_FOUND on GET means no connector exists yet, which is not shown as a failure.
            // ALREADY_EXISTS on PROVISION triggers a fresh GET instead.
            if (request.Verb == "GET" && result.ErrorCode == "NOT_FOUND")
            { status.NotProvisioned = true; status.Connector = null; }
            else if (request.Verb == "PROVISION" && result.ErrorCode == "ALREADY_EXISTS")
                RefreshTradingView(request.Id);
            else
            {
                // Once a provision fails, NeedsSetup stays set until a later success clears it.
                // Until then, later failures show the setup message.
                status.NeedsSetup |= request.Verb == "PROVISION";
                status.Failure = status.NeedsSetup
                    ? "TradingView setup is incomplete. Retry setup for this deployment."
                    : "The TradingView connector request failed. Try again.";
            }
            return;
        }
        // A success reply without a connector, or with one for another deployment, is ignored.
        if (result.Connector is not { } connector || connector.DeploymentId != request.Id) return;
        status.Connector = connector; status.NotProvisioned = status.NeedsSetup = false;
        // Only PROVISION and ROTATE can hand out the one-time webhook token. A GET never raises
        // the credential event.
        if (request.Verb is "PROVISION" or "ROTATE" && result.WebhookTokenOnce.Length > 0)
            AlgoCredentialIssued?.Invoke(new AlgoCredential("TradingView Webhook", request.Id,
                result.WebhookTokenOnce, result.WebhookUrl, result.MessageTemplate));
    }

    /// <summary>
    /// Used when a request fails before any reply arrives. Connector requests go through
    /// ApplyPineConnector with UNAVAILABLE so the failure shows on that deployment; other requests
    /// just set the general failure.
    /// </summary>
    private void FailAlgoRequest(ulong commandId)
    {
        if (!_algoRequests.TryGetValue(commandId, out var request)) return;
        if (request.Kind == CoreCommand.PayloadOneofCase.PineConnectorCommand)
            ApplyPineConnector(commandId, request, new PineConnectorResult { ErrorCode = "UNAVAILABLE" });
        else CompleteAlgo(commandId, "UNAVAILABLE");
        AlgoChanged?.Invoke();
    }

    /// <summary>
    /// Clears all algo state, including pending requests, so any replies that arrive later are
    /// ignored.
    /// </summary>
    private void ResetAlgo()
    {
        _algoRequests.Clear(); _tradingView.Clear(); _algoBots.Clear(); _algoDeployments.Clear();
        AlgoKeys = [];
        AlgoBotDetail = null; AlgoAccess = null; AlgoFailure = AlgoCatalogCursor = "";
        AlgoChanged?.Invoke();
    }

    private void RefreshPositionAttribution()
    {
        foreach (var position in Positions)
            position.SetAttribution(AlgoDeploymentName(position.CreatedDeploymentId));
    }

    public IReadOnlyCollection<BasketState> Baskets => _baskets.Values;

    public int? BasketPricePrecision(string symbol) => SymbolPricePrecision(symbol);

    public bool BasketsLoadedOnce { get; private set; }
    public bool BasketsSupported { get; private set; }
    /// <summary>
    /// Changes stay blocked while a failed basket command waits for a retry.
    /// </summary>
    public bool CanChangeBaskets => CanLoadContent && BasketsSupported && !BasketBusy && _basketRetry is null;
    public bool CanRetryBasket => CanLoadContent && _basketRetryReady && !BasketBusy;
    public event Action? BasketsChanged;

    public void RequestBaskets()
    {
        // Only one list request runs at a time; another call while it is pending does nothing.
        if (!CanLoadContent || _basketListRequest != 0) return;
        // Changes collected during an earlier list request are discarded before a new one starts.
        _basketChangesDuringList.Clear();
        _basketListRequest = _commander.Send(new CoreCommand { ListBaskets = new ListBaskets() });
        if (_basketListRequest == 0) BasketNotice = "The basket list request could not be sent.";
        BasketsChanged?.Invoke();
    }
}
