/*
 * Supplies the harness the state tests share: a commander that logs commands and cancellations, an
 * in-memory token store that can be told to throw, a Terminal wrapping a live TerminalState, and a
 * throwaway folder. Tests act through Terminal.State, read Core.Sent and Core.Cancelled to see
 * what went out, and use Apply and its helpers to push CoreEvents in the core's place. Terminal's
 * helpers call the same State.Apply path as real events, so a catalog and quotes must be applied
 * before anything that depends on symbols.
 */
using JalroLia.State;
using Sylerex.Core.Bindings;
using Sylerex.Desktop.V1;

namespace JalroLia.Tests;

/// <summary>Records every command TerminalState sends, answering with rising ids (0 while refusing).</summary>
internal sealed class RecordingCommander : ICoreCommander
{
    /// <summary>
    /// The counter is pre-incremented, so the first sent command gets id 1 and 0 is left for
    /// refusals and unsolicited events.
    /// </summary>
    private ulong _next;
    public List<(ulong Id, CoreCommand Command)> Sent { get; } = new();
    public List<ulong> Cancelled { get; } = new();
    public bool Refuse { get; set; }

    public ulong Send(CoreCommand command)
    {
        // Refused commands are not recorded and do not advance the counter.
        if (Refuse) return 0;
        Sent.Add((++_next, command));
        return _next;
    }

    public void Cancel(ulong commandId) => Cancelled.Add(commandId);

    /// <summary>
    /// Last throws InvalidOperationException if no command of that kind was sent, which makes a
    /// missing command fail the test; Count returns 0 instead.
    /// </summary>
    public (ulong Id, CoreCommand Command) Last(CoreCommand.PayloadOneofCase kind) => Sent.Last(entry => entry.Command.PayloadCase == kind);
    public int Count(CoreCommand.PayloadOneofCase kind) => Sent.Count(entry => entry.Command.PayloadCase == kind);
}

internal sealed class MemoryTokenStore : ISessionTokenStore
{
    public Dictionary<SessionScope, SessionTokens> Stored { get; } = new();
    public bool Fail { get; set; }

    /// <summary>
    /// An unknown scope loads as null. With Fail set, Load, Replace and Clear all throw
    /// SessionTokenStoreException.
    /// </summary>
    public SessionTokens? Load(SessionScope scope) =>
        Fail ? throw new SessionTokenStoreException("unreadable", null) : Stored.GetValueOrDefault(scope);

    public void Replace(SessionTokens tokens, SessionScope scope)
    {
        if (Fail) throw new SessionTokenStoreException("unwritable", 5);
        Stored[scope] = tokens;
    }

    public void Clear(SessionScope scope)
    {
        if (Fail) throw new SessionTokenStoreException("undeletable", 5);
        Stored.Remove(scope);
    }
}

/// <summary>A live (non-preview) TerminalState driven the way the Core would drive it.</summary>
internal sealed class Terminal
{
    /// <summary>
    /// Login and resume commands are expected to carry this endpoint, and IsFeatured makes it the
    /// only featured broker in the registry test.
    /// </summary>
    public static readonly BrokerDisplay Broker = new()
    {
        BrokerKey = "acme", BrokerName = "Acme Markets", GrpcEndpoint = "https://acme.example:443", IsFeatured = true,
    };

    public RecordingCommander Core { get; } = new();
    public MemoryTokenStore Tokens { get; } = new();
    public TerminalState State { get; }
    public string? Dir { get; }

    public Terminal(string? dir = null)
    {
        Dir = dir;
        // false selects the live path, so commands go to Core; the optional directory is where
        // settings and the remembered-session marker live.
        State = new TerminalState(false, Tokens, Core, dir);
    }

    public void Apply(ulong commandId, Action<CoreEvent> fill)
    {
        // The command id is set before fill, which sets exactly one payload of the event.
        var coreEvent = new CoreEvent { CommandId = commandId };
        fill(coreEvent);
        State.Apply(coreEvent);
    }

    public void Status(ulong commandId, SessionStatusChanged.Types.Status status) =>
        Apply(commandId, e => e.SessionStatusChanged = new SessionStatusChanged { Status = status });

    /// <summary>Signs in with a password and lets the Core report the session as connected.</summary>
    public ulong SignIn(string account = "1001")
    {
        // Returns the Login command id, so callers can rotate tokens or send statuses for this
        // session. Connecting comes before Connected because events of a replaced session are held
        // back until Connecting.
        State.Login(Broker, account, "secret");
        var id = Core.Last(CoreCommand.PayloadOneofCase.Login).Id;
        Status(id, SessionStatusChanged.Types.Status.Connecting);
        Status(id, SessionStatusChanged.Types.Status.Connected);
        return id;
    }

    /// <summary>A catalog of tradable symbols, each with a live shaped quote.</summary>
    public void Market(params (string Symbol, string Bid, string Ask)[] quotes)
    {
        var catalog = new SymbolCatalogChanged { AccountCurrency = "USD" };
        // Every symbol gets precision 5, tradable status and volume limits 0.01 to 100 in steps of
        // 0.01.
        catalog.Symbols.AddRange(quotes.Select(q => new CatalogSymbol
        {
            SymbolId = q.Symbol, DisplayName = q.Symbol, PricePrecision = 5, IsTradable = true, CloseByAllowed = true,
            MinVolume = "0.01", MaxVolume = "100", VolumeStep = "0.01",
        }));
        // The catalog goes in before the quotes, with id 0 as an unsolicited update.
        Apply(0, e => e.SymbolCatalogChanged = catalog);
        foreach (var (symbol, bid, ask) in quotes)
            Quote(symbol, bid, ask);
    }

    /// <summary>
    /// Each quote is marked available and tradable with a fixed spread, so only bid and ask vary
    /// between calls.
    /// </summary>
    public void Quote(string symbol, string bid, string ask) => Apply(0, e => e.ShapedQuoteUpdated = new ShapedQuoteUpdated
    {
        SymbolId = symbol, Bid = bid, Ask = ask, Spread = "1.0", Available = true, IsTradable = true,
    });

    public void Book(params PositionDisplay[] positions)
    {
        var book = new PositionBookChanged();
        book.Positions.AddRange(positions);
        Apply(0, e => e.PositionBookChanged = book);
    }

    /// <summary>
    /// The action order id is derived as "ord-" plus the position id; the average price is always
    /// 1.10000.
    /// </summary>
    public static PositionDisplay Position(string id, string symbol, string direction, string volume = "1.00",
        string stopLoss = "", string takeProfit = "", string pnl = "10.00") => new()
    {
        PositionId = id, ActionOrderId = "ord-" + id, SymbolId = symbol, Direction = direction, OpenVolume = volume,
        AveragePrice = "1.10000", UnrealizedPnl = pnl, StopLoss = stopLoss, TakeProfit = takeProfit,
    };

    public void PendingBook(params PendingOrderDisplay[] orders)
    {
        var book = new PendingOrdersChanged();
        book.Items.AddRange(orders);
        Apply(0, e => e.PendingOrdersChanged = book);
    }

    public static PendingOrderDisplay PendingOrder(string id, string symbol = "EURUSD", string side = "BUY",
        string type = "LIMIT", string trigger = "1.09000", string volume = "0.50") => new()
    {
        PendingOrderId = id, SymbolId = symbol, Side = side, OrderType = type, Volume = volume, TriggerPrice = trigger,
    };

    /// <summary>
    /// The ticket number is always 7; only the outcome and error code vary.
    /// </summary>
    public void TradeResult(ulong commandId, TradeCommandResult.Types.Outcome outcome, string errorCode = "") =>
        Apply(commandId, e => e.TradeCommandResult = new TradeCommandResult { Outcome = outcome, ErrorCode = errorCode, TicketNumber = 7 });
}

/// <summary>A folder under the system temp directory, removed with the test.</summary>
internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// The "N" GUID format gives each instance its own folder name with no separators.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jalrolia-tests-" + Guid.NewGuid().ToString("N"));

    public TempDir() => Directory.CreateDirectory(Path);

    /// <summary>
    /// The recursive delete also removes whatever settings files the test wrote inside.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}
