/*
 * Runs a strategy backtest as a request and reply exchange with the terminal. Start compiles the
 * script into a BacktestEngineSession, checks its report and sends a Start command tagged with a
 * fresh id. Receive drops frames for other ids, and on READY frames Advance steps a small state
 * machine. The candle tape is loaded into the engine, each Window reply is run through the engine
 * and answered with a Commit, and the commit's reply triggers the next Window request. _expected,
 * _id and _engine describe one run and are reset together by Clear; every failure path sends Stop
 * before clearing while a run is active.
 */
using System.Linq;
using System.Text.Json;
using Sylerex.Desktop.V1;
using JalroLia.State;

namespace JalroLia;

sealed class StrategyTestRun : IDisposable
{
    /// <summary>
    /// Names the reply the run is waiting for; None means idle, and Busy is derived from it.
    /// </summary>
    enum Expected { None, Tape, Window, Commit }

    TerminalState state;
    Expected _expected = Expected.None;
    BacktestEngineSession? _engine;
    string _id = "";
    /// <summary>
    /// Id of the most recently sent command, which CommandFailed matches so that only a failure of
    /// the newest command ends the run.
    /// </summary>
    ulong _commandId;
    int _bars;

    internal bool Busy => _expected != Expected.None;

    public StrategyTestRun(TerminalState state)
    {
        this.state = state;
    }

    internal event Action<string>? Status;
    internal event Action<BacktestFrame>? Frame;

    internal void Start(BacktestSettings settings, string source, string host, string inputs)
    {
        // A running backtest is stopped first, so its later frames, which carry the old id, no
        // longer match _id and are dropped.
        Stop();
        try
        {
            _engine = new BacktestEngineSession(source, host, inputs);
            using var report = _engine.Report();
            var root = report.RootElement;
            if (root.TryGetProperty("diagnostics", out var diagnostics))
            {
                var errors = diagnostics.EnumerateArray()
                    .Where(item => item.GetProperty("severity").GetString() == "error")
                    .Select(item => $"{item.GetProperty("line")}:{item.GetProperty("col")} {item.GetProperty("message").GetString()}")
                    .ToArray();
                // All error diagnostics are joined into one message, for example "3:5 msg; 7:1
                // msg", and the throw lands in the catch below.
                if (errors.Length != 0) throw new InvalidOperationException(string.Join("; ", errors));
            }
            if (!root.TryGetProperty("strategy", out var strategy) || strategy.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("Choose a script with a strategy() declaration.");
            // The id and _expected are set only after validation, so a failure above leaves Busy
            // false, and Fail then only disposes the engine without sending Stop.
            _id = Guid.NewGuid().ToString("N");
            _expected = Expected.Tape;
            Status?.Invoke("Loading historical candles…");
            Send(new BacktestCommand { Action = BacktestCommand.Types.Action.Start, Settings = settings });
        }
        catch (Exception error) when (error is
            InvalidOperationException or JsonException or KeyNotFoundException)
        {
            Fail(error.Message);
        }
    }

    internal void Receive(BacktestFrame frame)
    {
        // Frames that arrive while idle, or that carry another run's id, are ignored.
        if (!Busy || frame.BacktestId != _id) return;
        switch (frame.Status)
        {
            case "LOADING":
                Status?.Invoke($"Loading historical candles · {frame.LoadedBars}");
                break;
            case "READY":
                try
                {
                    Advance(frame);
                }
                catch (Exception error) when (error is
                    InvalidOperationException or JsonException)
                {
                    Fail(error.Message);
                }
                break;
            case "ENDED":
                // Clear runs before the final frame is raised, so the run is already idle when
                // listeners see it.
                Clear();
                Frame?.Invoke(frame);
                Status?.Invoke("Backtest complete.");
                break;
            case "STOPPED":
                Clear();
                Status?.Invoke("Backtest stopped.");
                break;
            case "ERROR":
                Fail(frame.Message.Length > 0 ? frame.Message : "The backtest failed.");
                break;
        }
    }

    void Advance(BacktestFrame frame)
    {
        var engine = _engine
            ?? throw new InvalidOperationException("The strategy session ended early.");
        // Every READY frame is raised to listeners before the engine uses it, whichever reply it
        // answers.
        Frame?.Invoke(frame);
        switch (_expected)
        {
            case Expected.Tape:
                _bars = engine.SetCandles(frame.Series
                    ?? throw new InvalidOperationException("The broker returned no historical candles."));
                Status?.Invoke($"Simulating · 0 / {_bars} candles");
                RequestWindow();
                break;
            case Expected.Window:
                var (bar, intents) = engine.Run(frame);
                // Progress is reported every 100th bar and shown one-based: bar 0 shows 1 and bar
                // 100 shows 101.
                if (bar % 100 == 0) Status?.Invoke($"Simulating · {bar + 1} / {_bars} candles");
                // _expected is set before Send, because setting it afterwards would make the run
                // busy again if Send failed and Fail had already cleared it.
                _expected = Expected.Commit;
                Send(new BacktestCommand
                {
                    Action = BacktestCommand.Types.Action.Commit,
                    Bar = bar,
                    IntentsJson = intents,
                });
                break;
            case Expected.Commit:
                // The engine does nothing with a commit's reply; the reply only prompts the next
                // window request.
                RequestWindow();
                break;
        }
    }

    void RequestWindow()
    {
        _expected = Expected.Window;
        Send(new BacktestCommand { Action = BacktestCommand.Types.Action.Window });
    }

    void Send(BacktestCommand command)
    {
        command.BacktestId = _id;
        _commandId = state.SendBacktest(command);
        // A zero id means the terminal did not accept the command, so Fail sends Stop and clears
        // the run.
        if (_commandId == 0) Fail("Could not send the backtest command.");
    }

    internal void CommandFailed(ulong id)
    {
        if (Busy && id == _commandId) Fail("The backtest command could not run in this session.");
    }

    internal void Stop()
    {
        if (!Busy) return;
        Abort();
        Status?.Invoke("Backtest stopped.");
    }

    void Fail(string message)
    {
        Abort();
        Status?.Invoke(message);
    }

    void Abort()
    {
        // Stop is sent only while a run is active, so Dispose or Fail on an idle instance only
        // resets local state.
        if (Busy) state.SendBacktest(new BacktestCommand
        {
            BacktestId = _id,
            Action = BacktestCommand.Types.Action.Stop,
        });
        Clear();
    }

    void Clear()
    {
        _expected = Expected.None;
        _id = "";
        _engine?.Dispose();
        _engine = null;
    }

    public void Dispose() => Abort();
}
