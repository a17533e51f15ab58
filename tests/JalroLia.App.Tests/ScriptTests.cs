/*
 * Drives StrategyTestRun through a signed-in Terminal whose Core records every command sent, and
 * checks ChartScripts.Compile and ScriptCompileReport. Tester collects the run's Status and Frame
 * events in lists, feeds BacktestFrames through Receive, and filters the sent commands down to
 * backtest ones. A run goes Start, then a tape of bars, then Window and Commit in turn, with Stop
 * on any failure.
 */
using System.Text.Json.Nodes;
using JalroLia.Tests;
using Sylerex.Desktop.V1;
using static JalroLia.App.Tests.ChartDataTests;
using Action = Sylerex.Desktop.V1.BacktestCommand.Types.Action;

namespace JalroLia.App.Tests;

/// <summary>The Strategy Tester's handshake and the script compile report, on the chart engine stand-in.</summary>
public class ScriptTests
{
    /// <summary>
    /// A minimal source declaring strategy(), enough for Start to send a command.
    /// </summary>
    private const string Strategy = "//@version=5\nstrategy(\"Cross\")\n";

    private sealed class Tester
    {
        public Terminal Terminal { get; } = new();
        public StrategyTestRun Run { get; }
        public List<string> Status { get; } = new();
        public List<BacktestFrame> Frames { get; } = new();

        public Tester()
        {
            Terminal.SignIn();
            Run = new StrategyTestRun(Terminal.State);
            Run.Status += Status.Add;
            Run.Frame += Frames.Add;
        }

        public List<BacktestCommand> Sent => Terminal.Core.Sent
            .Where(entry => entry.Command.PayloadCase == CoreCommand.PayloadOneofCase.Backtest)
            .Select(entry => entry.Command.Backtest).ToList();

        /// <summary>
        /// Returns the id of the last backtest command sent, or empty when Start sent nothing;
        /// later frames must carry this id to be taken.
        /// </summary>
        public string Start(string source = Strategy)
        {
            Run.Start(new BacktestSettings { SymbolId = "EURUSD", Timeframe = "1m" }, source, "{}", "{}");
            return Sent.LastOrDefault()?.BacktestId ?? "";
        }

        public void Frame(string id, string status, Action<BacktestFrame>? fill = null)
        {
            var frame = new BacktestFrame { BacktestId = id, Status = status };
            fill?.Invoke(frame);
            Run.Receive(frame);
        }

        /// <summary>
        /// A READY frame carrying three readable one-minute bars: the tape the run simulates,
        /// counted as 0 / 3 in the status.
        /// </summary>
        public void Tape(string id) => Frame(id, "READY", frame => frame.Series = Series(
            Bar(60_000, "1.1", "1.2", "1.0", "1.1"), Bar(120_000, "1.1", "1.2", "1.0", "1.1"), Bar(180_000, "1.1", "1.2", "1.0", "1.1")));
    }

    [Fact]
    public void ABacktestLoadsItsTapeThenRunsEachWindowAndCommitsItsBarUntilTheEnd()
    {
        var t = new Tester();
        var id = t.Start();
        Assert.Equal((Action.Start, "EURUSD"), (t.Sent.Single().Action, t.Sent.Single().Settings.SymbolId));

        // A LOADING frame only reports progress; the tape frame then makes the run ask for a
        // window.
        t.Frame(id, "LOADING", frame => frame.LoadedBars = 120);
        t.Tape(id);
        Assert.Equal(Action.Window, t.Sent.Last().Action);
        // For the window 0..2 the run commits bar 1 with an empty intent list, and the next bare
        // READY asks for another window.
        t.Frame(id, "READY", frame => (frame.WindowFrom, frame.WindowTo) = (0, 2));
        var commit = t.Sent.Last();
        Assert.Equal((Action.Commit, 1u, "[]", id), (commit.Action, commit.Bar, commit.IntentsJson, commit.BacktestId));
        t.Frame(id, "READY");
        Assert.Equal(Action.Window, t.Sent.Last().Action);
        t.Frame(id, "ENDED");

        // Four of the five frames reach the Frame event, and four commands went out: Start,
        // Window, Commit, Window.
        Assert.False(t.Run.Busy);
        Assert.Equal(["Loading historical candles…", "Loading historical candles · 120", "Simulating · 0 / 3 candles",
            "Backtest complete."], t.Status);
        Assert.Equal(4, t.Frames.Count);
        Assert.Equal(4, t.Sent.Count);
    }

    [Theory]
    [InlineData("//@version=5\nindicator(\"RSI\")\n", "Choose a script with a strategy() declaration.")]
    [InlineData("x = 1\n", "1:1 The script declares neither indicator() nor strategy().")]
    public void AScriptThatIsNoStrategyIsRefusedBeforeAnythingIsSent(string source, string message)
    {
        var t = new Tester();
        // A script that is no strategy fails its own compile check, leaving one status message and
        // no command.
        t.Start(source);

        Assert.Empty(t.Sent);
        Assert.False(t.Run.Busy);
        Assert.Equal([message], t.Status);
    }

    [Fact]
    public void FramesOfAnotherRunOrAfterAStopAreDropped()
    {
        var t = new Tester();
        var first = t.Start();
        // Starting while busy first stops the old id, then starts under a new one.
        var second = t.Start();
        Assert.Equal([Action.Start, Action.Stop, Action.Start], t.Sent.Select(command => command.Action));
        Assert.Equal(first, t.Sent[1].BacktestId);

        // The tape for the superseded id is dropped, so no Window command follows.
        t.Tape(first);
        Assert.Equal(3, t.Sent.Count);

        t.Run.Stop();
        Assert.Equal((Action.Stop, second), (t.Sent.Last().Action, t.Sent.Last().BacktestId));
        // After Stop even the current id's tape is ignored, and since no frame was accepted,
        // Frames stays empty.
        t.Tape(second);
        Assert.Equal(4, t.Sent.Count);
        Assert.Equal("Backtest stopped.", t.Status.Last());
        Assert.Empty(t.Frames);
    }

    [Theory]
    [InlineData("No data for this range.", "No data for this range.")]
    [InlineData("", "The backtest failed.")]
    public void AnErrorFrameStopsTheRunWithItsMessage(string detail, string message)
    {
        var t = new Tester();
        var id = t.Start();
        // An ERROR frame ends the run and sends Stop; an empty message gives the generic text.
        t.Frame(id, "ERROR", frame => frame.Message = detail);

        Assert.False(t.Run.Busy);
        Assert.Equal(message, t.Status.Last());
        Assert.Equal((Action.Stop, id), (t.Sent.Last().Action, t.Sent.Last().BacktestId));
    }

    [Theory]
    [InlineData("no tape", "The broker returned no historical candles.")]
    [InlineData("unreadable bar", "The historical candles could not be read in order.")]
    [InlineData("window past the tape", "The strategy engine returned an out-of-sequence window.")]
    public void ATapeOrWindowTheEngineCannotTakeStopsTheRun(string fault, string message)
    {
        var t = new Tester();
        var id = t.Start();
        // The faults are a READY frame with no bars, a bar whose high can't be read, and a window
        // starting at 3 on a three-bar tape, past its end.
        switch (fault)
        {
            case "no tape": t.Frame(id, "READY"); break;
            case "unreadable bar": t.Frame(id, "READY", frame => frame.Series = Series(Bar(60_000, "1.1", "?", "1.0", "1.1"))); break;
            default: t.Tape(id); t.Frame(id, "READY", frame => (frame.WindowFrom, frame.WindowTo) = (3, 5)); break;
        }

        Assert.False(t.Run.Busy);
        Assert.Equal(message, t.Status.Last());
        Assert.Equal((Action.Stop, id), (t.Sent.Last().Action, t.Sent.Last().BacktestId));
    }

    [Fact]
    public void OnlyAFailureOfTheLatestCommandOrAnUnsentOneEndsTheRun()
    {
        var t = new Tester();
        var id = t.Start();
        var start = t.Terminal.Core.Sent.Last().Id;
        t.Tape(id);

        // Start is no longer the latest command once the tape's Window is sent, so its failure
        // leaves the run going; the Window's failure ends it.
        t.Run.CommandFailed(start);
        Assert.True(t.Run.Busy);
        t.Run.CommandFailed(t.Terminal.Core.Sent.Last().Id);
        Assert.False(t.Run.Busy);
        Assert.Equal("The backtest command could not run in this session.", t.Status.Last());

        // With the Core refusing sends, Start ends the run at once with a send error.
        t.Terminal.Core.Refuse = true;
        t.Start();
        Assert.False(t.Run.Busy);
        Assert.Equal("Could not send the backtest command.", t.Status.Last());
    }

    [Fact]
    public void TheCompileReportSaysWhetherAScriptCanBeAdded()
    {
        var clean = ChartScripts.Compile("//@version=5\nindicator(\"RSI\")\nplot(close)\n");
        Assert.True(clean.CanAdd);
        Assert.Equal("Compiles cleanly", clean.Summary);

        var broken = ChartScripts.Compile("plot(close)\n");
        Assert.False(broken.CanAdd);
        Assert.Equal(new ScriptDiagnostic("error", 1, 1, "The script declares neither indicator() nor strategy()."), broken.Diagnostics.Single());
        Assert.Equal("Fix the diagnostics to compile this script.", broken.Summary);

        // A NUL character makes the text unrecoverable, and the summary asks for a text script
        // within the size limit.
        var binary = ChartScripts.Compile("indicator(\"x\")\0");
        Assert.Equal(("unrecoverable", false), (binary.Verdict, binary.CanAdd));
        Assert.Equal("Use a text script of at most 5,000,000 UTF-8 bytes.", binary.Summary);
    }

    [Theory]
    [InlineData("degraded", "Some chart outputs depend on unsupported functions.", true)]
    [InlineData("unrecoverable", "The script cannot produce chart output.", false)]
    public void ACompiledScriptIsAddableUnlessNothingButUnsupportedRemains(string verdict, string summary, bool canAdd)
    {
        // An Ok report with a degraded verdict stays addable; an unrecoverable one does not.
        var report = new ScriptCompileReport { Ok = true, Verdict = verdict };
        Assert.Equal((summary, canAdd), (report.Summary, report.CanAdd));
    }

    [Fact]
    public void DefaultInputsCopyEachKeyedDefaultAndCanBeTakenTwice()
    {
        // Entries without a key or a default are skipped, and the later duplicate key wins, giving
        // length 21.
        var report = new ScriptCompileReport
        {
            Inputs =
            [
                new("length", "Length", "int", JsonValue.Create(14), [], "", ""),
                new("", "Unkeyed", "int", JsonValue.Create(1), [], "", ""),
                new("source", "Source", "source", null, [], "", ""),
                new("length", "Length", "int", JsonValue.Create(21), [], "", ""),
            ],
        };

        Assert.Equal("""{"length":21}""", report.DefaultInputs().ToJsonString());
        // A second call gives the same object, so each call copies the defaults rather than moving
        // the nodes.
        Assert.Equal("""{"length":21}""", report.DefaultInputs().ToJsonString());
    }
}
