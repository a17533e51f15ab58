/*
 * Checks that a TerminalState built with true as its first argument shows a fixed sample account
 * and never sends commands, and that view settings written under a directory come back in a new
 * TerminalState on that directory. The preview cases pass a commander directly. The live cases go
 * through Terminal, whose directory argument sets where settings files are read and written. Each
 * settings case uses its own TempDir, so runs never share files.
 */
using JalroLia.State;
using Sylerex.Core.Bindings;
using Sylerex.Desktop.V1;
using Status = Sylerex.Desktop.V1.SessionStatusChanged.Types.Status;

namespace JalroLia.Tests;

public class PreviewAndSettingsTests
{
    /// <summary>The commander preview runs with: nothing is ever sent.</summary>
    private sealed class NullCommander : ICoreCommander
    {
        /// <summary>
        /// Returning 0 matches the id RecordingCommander gives while refusing, so anything preview
        /// code tried to send would look refused.
        /// </summary>
        public ulong Send(CoreCommand command) => 0;
        public void Cancel(ulong commandId) { }
    }

    [Fact]
    public void PreviewSeedsTheSampleBookAndNeverTrades()
    {
        // The expected counts, balance and selected symbol come from the seeded sample book, not
        // from any event.
        var state = new TerminalState(true, new MemoryTokenStore(), new NullCommander());

        Assert.Equal(10, state.WatchRows.Count);
        Assert.Equal(3, state.Positions.Count);
        Assert.Equal(3, state.Pending.Count);
        Assert.Equal(6, state.History.Count);
        Assert.Equal("7023.33", state.Metrics.Balance);
        Assert.Equal((MockTradingData.AccountNumber, MockTradingData.BrokerName), (state.DisplayAccountNumber, state.DisplayBrokerName));
        Assert.Equal("XAGUSD", state.SelectedSymbolId);
        Assert.False(state.IsConnectedForTrading);
        Assert.False(state.NeedsSignIn);
        Assert.False(state.CanChooseAccount);
        // Removing a symbol is refused in preview, so the sample watchlist stays as seeded.
        Assert.False(state.RemoveWatchlistSymbol("XAGUSD"));
        // Only the first sample account is expected to be the current one.
        Assert.True(state.IsCurrentAccount(state.RememberedAccounts[0]));
        Assert.False(state.IsCurrentAccount(state.RememberedAccounts[1]));
    }

    [Fact]
    public void APreviewMadeConnectedShowsTradingSurfacesButLoadsNoContent()
    {
        var state = new TerminalState(true, new MemoryTokenStore(), new NullCommander());
        // A Connected status shows the trading surfaces, but CanLoadContent stays false so no real
        // data is requested; SeedPreviewAlgo fills the algo list instead.
        state.Apply(new CoreEvent { SessionStatusChanged = new SessionStatusChanged { Status = Status.Connected } });

        Assert.True(state.IsConnectedForTrading);
        Assert.False(state.CanLoadContent);
        Assert.True(state.SeedPreviewAlgo());
        Assert.NotEmpty(state.AlgoBots);
    }

    [Fact]
    public void ShutdownIsSentLiveButNeverFromPreview()
    {
        var t = new Terminal();
        t.State.Shutdown();
        Assert.Equal(1, t.Core.Count(CoreCommand.PayloadOneofCase.Shutdown));

        var core = new RecordingCommander();
        // A RecordingCommander is used here because NullCommander could not show that nothing at
        // all was sent.
        new TerminalState(true, new MemoryTokenStore(), core).Shutdown();
        Assert.Empty(core.Sent);
    }

    [Fact]
    public void ViewSettingsAreSavedBesideTheAccountsAndRestored()
    {
        using var dir = new TempDir();
        var first = new Terminal(dir.Path).State;
        // Defaults on an empty directory: system theme, watchlist and volume shown, trade panel
        // hidden.
        Assert.Equal(("system", true, true, false), (first.ThemeMode, first.ShowsWatchlistPanel, first.ChartShowsVolume, first.ShowsTradePanel));
        first.ShowsWatchlistPanel = false;
        first.ShowsTopToolbar = false;
        first.ThemeMode = "dark";
        first.SetOneTouchTrading(true);
        first.ChartTypeIndex = 2;
        first.ChartShowsVolume = false;
        first.ShowsTradePanel = true;

        // A second Terminal on the same directory sees what the first wrote, with no explicit save
        // call in between.
        var next = new Terminal(dir.Path).State;

        Assert.Equal((false, false, true), (next.ShowsWatchlistPanel, next.ShowsTopToolbar, next.ShowsToolboxPanel));
        Assert.Equal(("dark", true), (next.ThemeMode, next.OneTouchTradingEnabled));
        Assert.Equal((2, false, true), (next.ChartTypeIndex, next.ChartShowsVolume, next.ChartShowsGrid));
        // ShowsTradePanel was set true but reads back false, so it is not carried across launches.
        Assert.False(next.ShowsTradePanel);
    }

    [Fact]
    public void QuickTradeVisibilityAndVolumeAreSavedWithTheChartSettings()
    {
        using var dir = new TempDir();
        var first = new Terminal(dir.Path);
        first.SignIn();
        first.Market(("EURUSD", "1.1", "1.2"));
        // The quick-trade card exists only after sign-in and a market, so Single() finds the
        // EURUSD card.
        first.State.SetQuickTradeVisible(true);
        first.State.SetQuickTradeVolume(first.State.QuickTradeCards.Single(), "0.25");

        var next = new Terminal(dir.Path);
        next.SignIn();
        next.Market(("EURUSD", "1.1", "1.2"));

        Assert.True(next.State.ShowsQuickTrade);
        Assert.Equal("0.25", next.State.QuickTradeCards.Single().Volume);
    }

    [Fact]
    public void ACorruptSettingsFileReadsAsDefaults()
    {
        using var dir = new TempDir();
        // These two file names are the ones the state reads under its directory; malformed JSON in
        // either must give defaults rather than an exception.
        File.WriteAllText(Path.Combine(dir.Path, "panel-layout.json"), "{not json");
        File.WriteAllText(Path.Combine(dir.Path, "last-session.json"), "[oops");

        var state = new Terminal(dir.Path).State;

        Assert.True(state.ShowsWatchlistPanel);
        Assert.Empty(state.RememberedAccounts);
    }
}
