/*
 * These tests cover market watch, the watchlist and bar subscriptions in TerminalState. Connected
 * seeds three tradable symbols with bid and ask quotes through the Terminal harness. Watchlist and
 * BarScopes read the last SetWatchlist and SetBarSubscriptions commands, so each assertion checks
 * what was most recently sent. The watchlist is stored per directory, so a second Terminal on the
 * same TempDir sees earlier edits. Charts, grid cells and script scopes are merged into one
 * deduplicated subscription list with the selected symbol's scope first. Only listed symbols are
 * kept, and older bars are requested only for a scope in that list.
 */
using JalroLia.State;
using Sylerex.Desktop.V1;

namespace JalroLia.Tests;

public class MarketTests
{
    private static Terminal Connected(string? dir = null)
    {
        var t = new Terminal(dir);
        t.SignIn();
        t.Market(("EURUSD", "1.10000", "1.10010"), ("XAUUSD", "2400.00", "2400.50"), ("ZARJPY", "8.100", "8.120"));
        return t;
    }

    /// <summary>
    /// The symbol ids of the most recent SetWatchlist command.
    /// </summary>
    private static IEnumerable<string> Watchlist(Terminal t) =>
        t.Core.Last(CoreCommand.PayloadOneofCase.SetWatchlist).Command.SetWatchlist.SymbolIds;

    /// <summary>
    /// The symbol and timeframe pairs of the most recent SetBarSubscriptions command.
    /// </summary>
    private static IEnumerable<(string, string)> BarScopes(Terminal t) =>
        t.Core.Last(CoreCommand.PayloadOneofCase.SetBarSubscriptions).Command.SetBarSubscriptions.Scopes
            .Select(scope => (scope.SymbolId, scope.Timeframe));

    [Fact]
    public void TheCatalogFillsMarketWatchWithLiveQuotesAndSubscribesThem()
    {
        var t = Connected();

        // XAUUSD comes first though it was seeded second, so row order is set by the state, not by
        // the seeding order.
        Assert.Equal(["XAUUSD", "EURUSD", "ZARJPY"], t.State.WatchRows.Select(row => row.SymbolId));
        var gold = t.State.WatchRows[0];
        Assert.Equal(("2400.00", "2400.50"), (gold.Bid, gold.Ask));
        Assert.True(gold.IsShapedLive);
        // The first row becomes the selection, and the ticket shows its bid.
        Assert.Equal("XAUUSD", t.State.SelectedSymbolId);
        Assert.Equal("2400.00", t.State.TicketBid);
        Assert.Equal(["XAUUSD", "EURUSD", "ZARJPY"], Watchlist(t));
    }

    [Fact]
    public void AnUnavailableQuoteBlocksMarketOrdersOnThatSymbol()
    {
        var t = Connected();
        // Id 0 is never returned by a send, so this is an unsolicited quote update marking EURUSD
        // unavailable.
        t.Apply(0, e => e.ShapedQuoteUpdated = new ShapedQuoteUpdated { SymbolId = "EURUSD", Available = false });

        Assert.True(t.State.MarketSubmissionBlockedByPrice("EURUSD"));
        Assert.False(t.State.MarketSubmissionBlockedByPrice("XAUUSD"));
    }

    [Fact]
    public void SelectingASymbolMovesTheChartSubscription()
    {
        var t = Connected();
        t.State.SelectedSymbolId = "EURUSD";

        // Selecting a symbol replaces the chart scope with EURUSD at the default 15m timeframe.
        Assert.Equal([("EURUSD", "15m")], BarScopes(t));
        Assert.Equal("1.10000", t.State.TicketBid);
    }

    [Fact]
    public void ChangingTheTimeframeResubscribesOnlyOnAChange()
    {
        var t = Connected();
        var sent = t.Core.Count(CoreCommand.PayloadOneofCase.SetBarSubscriptions);

        t.State.SetTimeframe("1h");
        // Setting the same timeframe again sends no further subscription.
        t.State.SetTimeframe("1h");

        Assert.Equal(sent + 1, t.Core.Count(CoreCommand.PayloadOneofCase.SetBarSubscriptions));
        Assert.Equal([("XAUUSD", "1h")], BarScopes(t));
    }

    [Fact]
    public void AddingAndRemovingWatchlistSymbolsIsSavedPerAccount()
    {
        using var dir = new TempDir();
        var t = new Terminal(dir.Path);
        t.SignIn();
        var catalog = new SymbolCatalogChanged();
        catalog.Symbols.AddRange(new[] { "EURUSD", "GBPUSD", "AAA", "BBB" }.Select(id => new CatalogSymbol { SymbolId = id, IsTradable = true }));
        t.Apply(0, e => e.SymbolCatalogChanged = catalog);
        Assert.Equal(4, t.State.WatchRows.Count);
        // All four catalog symbols are already watched, so nothing is left to add.
        Assert.False(t.State.CanAddWatchlistSymbol);

        Assert.True(t.State.RemoveWatchlistSymbol("AAA"));
        Assert.True(t.State.CanAddWatchlistSymbol);
        // The removed symbol becomes the only one offered for adding back.
        Assert.Equal(["AAA"], t.State.AvailableWatchlistSymbols.Select(s => s.SymbolId));
        Assert.DoesNotContain("AAA", Watchlist(t));

        var again = new Terminal(dir.Path);
        again.SignIn();
        // A new terminal on the same directory restores the watchlist without AAA.
        again.Apply(0, e => e.SymbolCatalogChanged = catalog);
        Assert.Equal(["EURUSD", "GBPUSD", "BBB"], again.State.WatchRows.Select(row => row.SymbolId));
        Assert.True(again.State.AddWatchlistSymbol("AAA"));
        Assert.Contains("AAA", Watchlist(again));
        // A symbol not in the catalog cannot be added.
        Assert.False(again.State.AddWatchlistSymbol("NOPE"));
    }

    [Fact]
    public void TheLastWatchRowStaysAndRemovingTheSelectionMovesIt()
    {
        var t = new Terminal();
        t.SignIn();
        t.Market(("EURUSD", "1", "2"), ("GBPUSD", "1", "2"));
        t.State.SelectedSymbolId = "GBPUSD";

        // Removing the selected row moves the selection to the remaining row.
        Assert.True(t.State.RemoveWatchlistSymbol("GBPUSD"));
        Assert.Equal("EURUSD", t.State.SelectedSymbolId);
        // The last remaining row cannot be removed.
        Assert.False(t.State.RemoveWatchlistSymbol("EURUSD"));
    }

    [Fact]
    public void OlderBarsAreAskedOnlyForAChartedScope()
    {
        var t = Connected();

        // EURUSD 15m is not charted, since XAUUSD is selected, so no older bars are requested.
        t.State.LoadOlderChartBars("EURUSD", "15m", 1_700_000_000_000);
        Assert.Equal(0, t.Core.Count(CoreCommand.PayloadOneofCase.LoadOlderBars));

        t.State.LoadOlderChartBars("XAUUSD", "15m", 1_700_000_000_000);
        var older = t.Core.Last(CoreCommand.PayloadOneofCase.LoadOlderBars).Command.LoadOlderBars;
        Assert.Equal(("XAUUSD", "15m", 1_700_000_000_000L), (older.SymbolId, older.Timeframe, older.BeforeUnixMs));
    }

    [Fact]
    public void ChartGridCellsJoinTheSubscriptionsOncePerScope()
    {
        var t = Connected();
        t.State.SetSecondaryChartScopes(new[]
        {
            new ChartGridCell(Guid.NewGuid(), "EURUSD", "1h"),
            new ChartGridCell(Guid.NewGuid(), "EURUSD", "1h"),
            new ChartGridCell(Guid.NewGuid(), "XAUUSD", "15m"),
            new ChartGridCell(Guid.NewGuid(), "NOTLISTED", "1h"),
        });

        // The two EURUSD 1h cells yield one scope, NOTLISTED is dropped, and the primary XAUUSD
        // scope stays first.
        Assert.Equal([("XAUUSD", "15m"), ("EURUSD", "1h")], BarScopes(t));
        t.State.LoadOlderChartBars("EURUSD", "1h", 5);
        // EURUSD 1h is now charted, so its older bars are requested.
        Assert.Equal(1, t.Core.Count(CoreCommand.PayloadOneofCase.LoadOlderBars));
    }

    [Fact]
    public void BarSeriesReachTheChartsOnlyFromAnAuthorizedSession()
    {
        var t = new Terminal();
        var batches = 0;
        t.State.BarSeries += _ => batches++;
        // Before sign-in, a bar series event does not reach BarSeries.
        t.Apply(0, e => e.BarSeriesChanged = new BarSeriesChanged { SymbolId = "EURUSD" });
        Assert.Equal(0, batches);

        t.SignIn();
        t.Apply(0, e => e.BarSeriesChanged = new BarSeriesChanged { SymbolId = "EURUSD" });
        Assert.Equal(1, batches);
    }

    [Fact]
    public void ScriptScopesAreLimitedToTradableSymbolsAndSentWithTheCharts()
    {
        var t = Connected();
        t.State.SetScriptBarScopes(new[] { ("EURUSD", "1d"), ("NOTLISTED", "1d"), ("EURUSD", "1d") });

        // NOTLISTED is dropped, and the repeated EURUSD 1d is sent once after the primary chart
        // scope.
        Assert.Equal([("XAUUSD", "15m"), ("EURUSD", "1d")], BarScopes(t));
    }
}
