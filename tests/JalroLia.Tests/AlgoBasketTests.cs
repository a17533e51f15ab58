/*
 * These tests drive TerminalState through the Terminal harness. Each scenario calls a state method
 * and picks out the last CoreCommand of a given payload kind. It then feeds back a CoreEvent for
 * that command's id and checks the resulting state, events and follow-up commands. WithHub builds
 * an Algo Hub with a catalog, deployments, access and API keys for the activation, status,
 * TradingView, key and session-loss tests. WithBaskets books one EURUSD position and loads a
 * single basket for the save, delete, close and retry tests.
 */
using JalroLia.State;
using Sylerex.Desktop.V1;

namespace JalroLia.Tests;

public class AlgoBasketTests
{
    /// <summary>
    /// Gives a terminal that has already signed in, the starting point of both fixtures in this
    /// class.
    /// </summary>
    private static Terminal Connected()
    {
        var t = new Terminal();
        t.SignIn();
        return t;
    }

    /// <summary>
    /// Returns the id and command of the most recently sent command of one payload kind, so a test
    /// can answer exactly that command through t.Apply.
    /// </summary>
    private static (ulong Id, CoreCommand Command) Sent(Terminal t, CoreCommand.PayloadOneofCase kind) => t.Core.Last(kind);

    /// <summary>Loads a catalog with a plain bot and a TradingView bot, and one deployment of each.</summary>
    private static Terminal WithHub()
    {
        var t = Connected();
        // RefreshAlgoHub sends four requests: catalog, deployments, access and the key list. Each
        // is looked up below and answered under its own id.
        t.State.RefreshAlgoHub();
        // The non-empty NextCursor leaves a further catalog page to fetch, which the paging test
        // asks for.
        var catalog = new AlgoCatalogLoaded { NextCursor = "more" };
        // Only this card lists a market, XAUUSD, so a symbol lookup can match d1 but not d2.
        catalog.Cards.Add(new AlgoBotCard { Id = "bot", Slug = "trend", Name = "Trend", Markets = { "XAUUSD" } });
        catalog.Cards.Add(new AlgoBotCard { Id = "tv", Slug = "tradingview", Name = "TradingView" });
        t.Apply(Sent(t, CoreCommand.PayloadOneofCase.LoadAlgoCatalog).Id, e => e.AlgoCatalogLoaded = catalog);
        var deployments = new AlgoDeploymentsLoaded();
        deployments.Items.Add(new AlgoDeploymentView { Id = "d1", BotId = "bot", BotName = "Trend", Status = "ACTIVE" });
        // d2 runs the TradingView bot and carries a Label, which the name lookup and the connector
        // test rely on.
        deployments.Items.Add(new AlgoDeploymentView { Id = "d2", BotId = "tv", BotName = "TradingView", Status = "ACTIVE", Label = "TV" });
        t.Apply(Sent(t, CoreCommand.PayloadOneofCase.LoadAlgoDeployments).Id, e => e.AlgoDeploymentsLoaded = deployments);
        t.Apply(Sent(t, CoreCommand.PayloadOneofCase.LoadAlgoAccess).Id, e => e.AlgoAccessLoaded = new AlgoAccessLoaded { CanCreateKey = true });
        var keys = new AlgoKeyResult();
        keys.Keys.Add(new AlgoApiKeyView { KeyId = "k1", Status = "ACTIVE" });
        t.Apply(Sent(t, CoreCommand.PayloadOneofCase.AlgoKeyCommand).Id, e => e.AlgoKeyResult = keys);
        return t;
    }

    [Fact]
    public void TheAlgoHubLoadsItsCatalogDeploymentsAccessAndKeys()
    {
        var t = WithHub();

        Assert.Equal(["bot", "tv"], t.State.AlgoBots.Select(bot => bot.Id));
        Assert.Equal(["d1", "d2"], t.State.AlgoDeployments.Select(d => d.Id));
        Assert.True(t.State.AlgoAccess!.CanCreateKey);
        Assert.Equal(["k1"], t.State.AlgoKeys.Select(k => k.KeyId));
        // AlgoBusy is false only once all four hub requests have been answered.
        Assert.False(t.State.AlgoBusy);
        // The lower-case "xauusd" still finds d1, so the symbol match ignores case. d2's bot lists
        // no markets and is left out.
        Assert.Equal(["d1"], t.State.AlgoDeploymentsForSymbol("xauusd").Select(d => d.Id));
        // The deployment's Label "TV" is returned as its name rather than the bot name.
        Assert.Equal("TV", t.State.AlgoDeploymentName("d2"));
    }

    [Fact]
    public void TheCatalogPagesAndBotDetailsLoadOnlyForTheRequestedBot()
    {
        var t = WithHub();
        // With more: true the request carries the cursor from the first page, "more".
        t.State.RequestAlgoCatalog(more: true);
        var (id, command) = Sent(t, CoreCommand.PayloadOneofCase.LoadAlgoCatalog);
        Assert.Equal("more", command.LoadAlgoCatalog.Cursor);
        var page = new AlgoCatalogLoaded { NextCursor = "more" };
        page.Cards.Add(new AlgoBotCard { Id = "bot" });
        page.Cards.Add(new AlgoBotCard { Id = "grid" });
        t.Apply(id, e => e.AlgoCatalogLoaded = page);
        // The second page is appended after the first. Its repeated "bot" card is not added twice,
        // which leaves bot, tv, grid.
        Assert.Equal(["bot", "tv", "grid"], t.State.AlgoBots.Select(bot => bot.Id));
        Assert.Equal("", t.State.AlgoCatalogCursor);

        // The detail answer carries the same card id as the request, and AlgoBotDetail is set from
        // it.
        t.State.RequestAlgoBot("grid");
        t.Apply(Sent(t, CoreCommand.PayloadOneofCase.LoadAlgoBot).Id,
            e => e.AlgoBotLoaded = new AlgoBotLoaded { Card = new AlgoBotCard { Id = "grid" }, ConfigSchemaJson = "{}" });
        Assert.Equal("grid", t.State.AlgoBotDetail?.Card.Id);
    }

    [Fact]
    public void ActivatingABotOnALiveAccountNeedsRunAndIssuesItsCredentialOnce()
    {
        var t = WithHub();
        var issued = new List<AlgoCredential>();
        t.State.AlgoCredentialIssued += issued.Add;

        // Activation returns false with lower-case "run" and true with "RUN" below.
        Assert.False(t.State.ActivateAlgoBot("bot", "Gold", "{}", "{}", "run"));
        // The padded label " Gold " reaches the command trimmed to "Gold", as the next assertion
        // shows.
        Assert.True(t.State.ActivateAlgoBot("bot", " Gold ", "{\"a\":1}", "{}", "RUN"));
        var (id, command) = Sent(t, CoreCommand.PayloadOneofCase.AlgoDeploymentCommand);
        Assert.Equal(("ACTIVATE", "bot", "Gold"), (command.AlgoDeploymentCommand.Verb, command.AlgoDeploymentCommand.BotId, command.AlgoDeploymentCommand.Label));
        // While the activation is unanswered, the working flag is keyed by the bot id, since no
        // deployment id exists yet.
        Assert.True(t.State.AlgoDeploymentWorking("bot"));

        // The result adds deployment d3 and carries the one-time secret that becomes the issued
        // credential.
        t.Apply(id, e => e.AlgoDeploymentResult = new AlgoDeploymentResult
        {
            Deployment = new AlgoDeploymentView { Id = "d3", BotId = "bot", Status = "ACTIVE" }, KeyId = "key", SecretOnce = "s3cret",
        });
        Assert.Contains(t.State.AlgoDeployments, d => d.Id == "d3");
        // Single fails unless AlgoCredentialIssued fired exactly once for this result.
        Assert.Equal("s3cret", issued.Single().Secret);
    }

    [Fact]
    public void DeploymentsChangeOnlyBySteppingThroughTheirStatuses()
    {
        var t = WithHub();
        // d1 is ACTIVE, so RESUME is refused.
        Assert.False(t.State.ChangeAlgoDeployment("d1", "RESUME"));
        Assert.True(t.State.ChangeAlgoDeployment("d1", "PAUSE"));
        // STOP is refused right after the PAUSE, before any result for it arrives.
        Assert.False(t.State.ChangeAlgoDeployment("d1", "STOP"));
        var pause = Sent(t, CoreCommand.PayloadOneofCase.AlgoDeploymentCommand);
        // The result moves d1 to PAUSED, which StopAllAlgoBots then stops along with the
        // still-active d2.
        t.Apply(pause.Id, e => e.AlgoDeploymentResult = new AlgoDeploymentResult
        {
            Deployment = new AlgoDeploymentView { Id = "d1", BotId = "bot", Status = "PAUSED" },
        });

        t.State.StopAllAlgoBots();

        // Exactly one PAUSE and two STOPs were sent, so the refused RESUME and STOP put nothing on
        // the wire.
        Assert.Equal(["PAUSE", "STOP", "STOP"], t.Core.Sent.Where(s => s.Command.PayloadCase == CoreCommand.PayloadOneofCase.AlgoDeploymentCommand)
            .Select(s => s.Command.AlgoDeploymentCommand.Verb));
    }

    [Fact]
    public void TheTradingViewConnectorIsReadProvisionedAndItsTokenIssued()
    {
        var t = WithHub();
        var issued = new List<AlgoCredential>();
        t.State.AlgoCredentialIssued += issued.Add;
        // d1 runs the plain bot, so no connector command is sent for it.
        t.State.RefreshTradingView("d1");
        Assert.Equal(0, t.Core.Count(CoreCommand.PayloadOneofCase.PineConnectorCommand));

        t.State.RefreshTradingView("d2");
        t.Apply(Sent(t, CoreCommand.PayloadOneofCase.PineConnectorCommand).Id,
            e => e.PineConnectorResult = new PineConnectorResult { ErrorCode = "NOT_FOUND" });
        Assert.True(t.State.TradingViewFor("d2")!.NotProvisioned);
        var signals = new PineSignalsLoaded { DeploymentId = "d2" };
        signals.Items.Add(new PineSignalView { Status = "QUEUED" });
        // A LoadPineSignals request was sent for d2; answering it fills the connector's signal
        // list.
        t.Apply(Sent(t, CoreCommand.PayloadOneofCase.LoadPineSignals).Id, e => e.PineSignalsLoaded = signals);
        Assert.Single(t.State.TradingViewFor("d2")!.Signals);

        // Changing an unprovisioned connector with rotate: false sends PROVISION.
        Assert.True(t.State.ChangeTradingView("d2", rotate: false));
        var (id, command) = Sent(t, CoreCommand.PayloadOneofCase.PineConnectorCommand);
        Assert.Equal("PROVISION", command.PineConnectorCommand.Verb);
        // WebhookTokenOnce is passed on once as the credential secret, and the connector clears
        // NotProvisioned.
        t.Apply(id, e => e.PineConnectorResult = new PineConnectorResult
        {
            Connector = new PineConnectorView { DeploymentId = "d2" }, WebhookTokenOnce = "tok", WebhookUrl = "https://hook",
        });
        Assert.False(t.State.TradingViewFor("d2")!.NotProvisioned);
        Assert.Equal("tok", issued.Single().Secret);
    }

    [Fact]
    public void ApiKeysAreCreatedAndRevokedThenTheListReloads()
    {
        var t = WithHub();
        var issued = new List<AlgoCredential>();
        t.State.AlgoCredentialIssued += issued.Add;

        // "nope" is not in the loaded key list, so revoking it is refused.
        Assert.False(t.State.RevokeAlgoKey("nope"));
        // The label " mine " is sent trimmed, and CREATE is the verb.
        Assert.True(t.State.CreateAlgoKey(" mine "));
        var (id, command) = Sent(t, CoreCommand.PayloadOneofCase.AlgoKeyCommand);
        Assert.Equal(("CREATE", "mine"), (command.AlgoKeyCommand.Verb, command.AlgoKeyCommand.Label));
        // The secret is raised once as a credential. A LIST command then follows to reload the
        // keys.
        t.Apply(id, e => e.AlgoKeyResult = new AlgoKeyResult { KeyId = "k2", SecretOnce = "key-secret" });

        Assert.Equal("key-secret", issued.Single().Secret);
        Assert.Equal("LIST", Sent(t, CoreCommand.PayloadOneofCase.AlgoKeyCommand).Command.AlgoKeyCommand.Verb);
        // k1 came from the hub's key list, so revoking it is accepted.
        Assert.True(t.State.RevokeAlgoKey("k1"));
    }

    [Fact]
    public void AlgoRequestsOfALostSessionFailAndFreeTheHub()
    {
        var t = new Terminal();
        // SignIn returns the session that the status change below refers to.
        var session = t.SignIn();
        t.State.RequestAlgoDeployments();
        Assert.True(t.State.AlgoBusy);

        // An AuthFailed status for this session fails the pending deployments request, clearing
        // AlgoBusy and setting the generic failure copy.
        t.Status(session, Sylerex.Desktop.V1.SessionStatusChanged.Types.Status.AuthFailed);

        Assert.False(t.State.AlgoBusy);
        Assert.Equal("The Algo Hub request failed. Try again.", t.State.AlgoFailure);
    }

    private static Terminal WithBaskets()
    {
        var t = Connected();
        // The booked EURUSD position sits alongside a basket on the same symbol.
        t.Book(Terminal.Position("p1", "EURUSD", "LONG"));
        t.State.RequestBaskets();
        var list = new BasketsLoaded();
        // Version 3 is the value that later upserts and closes must send as ExpectedVersion.
        list.Baskets.Add(new BasketState { BasketId = "b1", Version = 3, Status = "ACTIVE", Rule = new BasketRule { SymbolId = "EURUSD", TakeProfitMoney = "50" } });
        t.Apply(Sent(t, CoreCommand.PayloadOneofCase.ListBaskets).Id, e => e.BasketsLoaded = list);
        return t;
    }

    [Fact]
    public void BasketsAreListedAndTheirExposureFollowsTheBook()
    {
        var t = WithBaskets();
        Assert.Equal(["b1"], t.State.Baskets.Select(b => b.BasketId));
        // With no basket command outstanding, changes are allowed.
        Assert.True(t.State.CanChangeBaskets);

        var book = new PositionBookChanged();
        book.Exposures.Add(new SymbolExposure { SymbolId = "EURUSD", PositionCount = 1 });
        // Id 0 is never returned by a send, so this acts as an unsolicited book update that
        // replaces the symbol exposures.
        t.Apply(0, e => e.PositionBookChanged = book);
        Assert.Equal("EURUSD", t.State.SymbolExposures.Single().SymbolId);
    }

    [Fact]
    public void ABasketRuleIsValidatedThenSavedWithTheExpectedVersion()
    {
        var t = WithBaskets();
        var basket = t.State.Baskets.Single();

        // A rule with no level or trailing distance fails validation locally and sets the notice.
        Assert.False(t.State.SaveBasket(new BasketRule { SymbolId = "EURUSD" }));
        Assert.Equal("Set at least one level or trailing distance.", t.State.BasketNotice);

        Assert.True(t.State.SaveBasket(new BasketRule { SymbolId = "EURUSD", StopLossMoney = "-20" }, basket));
        var (id, command) = Sent(t, CoreCommand.PayloadOneofCase.UpsertBasket);
        // The upsert targets b1 with the version the basket was loaded at, 3.
        Assert.Equal(("b1", 3UL), (command.UpsertBasket.BasketId, command.UpsertBasket.ExpectedVersion));
        // Further basket changes stay blocked until this upsert is answered.
        Assert.False(t.State.CanChangeBaskets);

        // The result echoes the command's RequestId and kind. Its basket at version 4 replaces b1
        // and sets the saved notice.
        t.Apply(id, e => e.BasketCommandResult = new BasketCommandResult
        {
            Kind = "upsert", RequestId = command.UpsertBasket.RequestId,
            Basket = new BasketState { BasketId = "b1", Version = 4, Status = "ACTIVE" },
        });
        Assert.Equal((4UL, "Basket saved."), (t.State.Baskets.Single().Version, t.State.BasketNotice));
    }

    [Fact]
    public void DeletingAndClosingABasketSendTheirCommands()
    {
        var t = WithBaskets();
        var basket = t.State.Baskets.Single();

        Assert.True(t.State.DeleteOrCloseBasket(basket, close: false));
        var delete = Sent(t, CoreCommand.PayloadOneofCase.DeleteBasket);
        // A delete result for b1 removes it from the list.
        t.Apply(delete.Id, e => e.BasketCommandResult = new BasketCommandResult { Kind = "delete", BasketId = "b1" });
        Assert.Empty(t.State.Baskets);

        // A fresh harness is used because b1 is gone from the first one.
        var other = WithBaskets();
        Assert.True(other.State.DeleteOrCloseBasket(other.State.Baskets.Single(), close: true));
        // Closing also sends the loaded version, 3, as ExpectedVersion.
        Assert.Equal(3UL, Sent(other, CoreCommand.PayloadOneofCase.CloseBasket).Command.CloseBasket.ExpectedVersion);
    }

    [Fact]
    public void AnUnconfirmedBasketChangeIsRetriedWithTheSameRequestAfterARefresh()
    {
        var t = WithBaskets();
        t.State.SaveBasket(new BasketRule { SymbolId = "EURUSD", TakeProfitMoney = "80" }, t.State.Baskets.Single());
        var (id, command) = Sent(t, CoreCommand.PayloadOneofCase.UpsertBasket);

        // UNAVAILABLE leaves the outcome unknown, so a retry is not offered yet.
        t.Apply(id, e => e.BasketCommandResult = new BasketCommandResult { ErrorCode = "UNAVAILABLE" });
        Assert.False(t.State.CanRetryBasket);
        var list = new BasketsLoaded();
        list.Baskets.Add(new BasketState { BasketId = "b1", Version = 3, Status = "ACTIVE" });
        // After the basket list is loaded again, showing b1 still at version 3, the retry becomes
        // available.
        t.Apply(Sent(t, CoreCommand.PayloadOneofCase.ListBaskets).Id, e => e.BasketsLoaded = list);
        Assert.True(t.State.CanRetryBasket);

        t.State.RetryBasketMutation();
        // The retried upsert reuses the original RequestId rather than creating a new one.
        Assert.Equal(command.UpsertBasket.RequestId, Sent(t, CoreCommand.PayloadOneofCase.UpsertBasket).Command.UpsertBasket.RequestId);
    }
}
