/*
 * Drives a bar replay session for one symbol: user actions become BarReplayCommand messages sent
 * through TerminalState, and frames from the ReplayFrame event update the chart, controls,
 * timeline and status line. Each session carries a fresh replay id, and frames or failures for
 * other replay ids or older command ids are ignored. Playback is paced here: a one-shot timer is
 * started after each playing frame, and its tick sends a Tick command, so a step is requested only
 * after the previous frame has arrived. MScript indicators get a host snapshot rebuilt from the
 * replayed bar, which is pushed to the chart engine when it changes.
 */
using System.Text.Json.Nodes;
using Sylerex.Desktop.V1;
using JalroLia.State;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace JalroLia;

internal sealed class BarReplayWindow : Window
{
    private readonly TerminalState _state;
    private readonly string _symbol;
    private readonly SecondaryChartPane _chart;
    /// <summary>
    /// One-shot timer restarted by Receive for each playing frame; every Send stops it, so no Tick
    /// goes out while another command is pending.
    /// </summary>
    private readonly DispatcherQueueTimer _clock;
    private readonly ComboBox _timeframe;
    private readonly ComboBox _speed;
    private readonly CalendarDatePicker _date = new() { Header = "Start date (UTC)" };
    private readonly TimePicker _time = new() { Header = "Time (UTC)", ClockIdentifier = "24HourClock" };
    private readonly TextBlock _status;
    private readonly Slider _timeline;
    private readonly Button _play;
    private readonly Button _step;
    private readonly Button _pick;
    private readonly DropDownButton _startPoints;
    private readonly MenuFlyout _removeIndicators = new();
    /// <summary>
    /// Chart engine indicator id mapped to MScript source and the last host key pushed for it;
    /// built-in indicators are never stored here.
    /// </summary>
    private readonly Dictionary<ulong, (string Source, string Host)> _scripts = [];
    /// <summary>
    /// Last accepted frame, or a locally built LOADING or ERROR frame; Refresh derives every
    /// control state from it.
    /// </summary>
    private BarReplayFrame _frame = new();
    /// <summary>
    /// Empty until the first Restart, which checks the length to decide whether a previous session
    /// needs a Stop.
    /// </summary>
    private string _replayId = "";
    /// <summary>
    /// Id returned by the last SendReplay; 0 means the send failed, and CommandFailed compares
    /// incoming ids against it.
    /// </summary>
    private ulong _commandId;
    /// <summary>
    /// True from a successful send until a frame that is not LOADING arrives; most controls stay
    /// disabled meanwhile.
    /// </summary>
    private bool _waiting;
    private bool _pickCandle;
    /// <summary>
    /// Set while the pointer is held on the timeline; it stops Refresh from moving the thumb and
    /// stops Receive from restarting the clock.
    /// </summary>
    private bool _scrubbing;
    private bool _hasExternalRequests;
    private bool _chartThemeDark = true;

    internal BarReplayWindow(TerminalState state, string symbol, string timeframe)
    {
        _state = state;
        _symbol = symbol;
        _clock = DispatcherQueue.CreateTimer();
        _clock.IsRepeating = false;
        _clock.Tick += (_, _) => Send(BarReplayCommand.Types.Action.Tick);
        Title = $"Bar Replay · {symbol}";
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1120, 740));
        // The Appearance callback reads _chartThemeDark each time it is applied, so the theme
        // handler below only flips the flag and calls ApplyAppearance.
        _chart = new(new(Guid.NewGuid(), symbol, timeframe), false, true)
        {
            // -1 is used when no quote is known for the symbol.
            PricePrecision = state.ChartQuote(symbol)?.PricePrecision ?? -1,
            Appearance = engine =>
                ChartEngineInterop.mfx_engine_set_theme_dark(engine, _chartThemeDark)
        };
        // Clicks are ignored unless selection mode is armed; the picked time is in seconds and is
        // sent in milliseconds, e.g. 1700000000.5 becomes 1700000000500.
        _chart.CandlePicked += time =>
        {
            if (!_pickCandle)
                return;
            _pickCandle = false;
            _chart.SetDrawingTool(ChartDrawingTool.Crosshair, false);
            Send(BarReplayCommand.Types.Action.Seek, (long)(time * 1000));
        };
        _timeframe = HistoricalChartInputs.Timeframes(timeframe);
        // A timeframe change starts a whole new session at the date and time in the pickers.
        _timeframe.SelectionChanged += (_, _) => Restart(SelectedDate());
        SetDate(DateTimeOffset.UtcNow.AddDays(-1));
        _speed = new();
        // Each Tag holds the step interval in milliseconds; Send reads it and falls back to 500,
        // the same value as the default selected at index 2.
        foreach (var (label, ms) in new[] { ("0.5 bars/s", 2000u), ("1 bar/s", 1000u),
                 ("2 bars/s", 500u), ("4 bars/s", 250u), ("10 bars/s", 100u) })
            _speed.Items.Add(new ComboBoxItem { Content = label, Tag = ms });
        _speed.SelectedIndex = 2;
        // Resending Play while playing carries the new IntervalMs; it is skipped while a command
        // is pending.
        _speed.SelectionChanged += (_, _) =>
        {
            if (_frame.Playing && !_waiting)
                Send(BarReplayCommand.Types.Action.Play);
        };
        _play = AlgoHubWindow.ButtonFor("Play", () =>
            Send(_frame.Playing ? BarReplayCommand.Types.Action.Pause
                                : BarReplayCommand.Types.Action.Play));
        _step = AlgoHubWindow.ButtonFor("Next bar", () =>
            Send(BarReplayCommand.Types.Action.Step));
        _pick = AlgoHubWindow.ButtonFor("Select candle", ToggleCandleSelection);
        var startPoints = new MenuFlyout();
        startPoints.Items.Add(MenuItem("Beginning of loaded history",
            () => Send(BarReplayCommand.Types.Action.Seek, _frame.AvailableFromUnixMs)));
        // The guard skips the seek unless the range is non-empty; the upper bound of NextInt64 is
        // exclusive, so AvailableToUnixMs itself is never chosen.
        startPoints.Items.Add(MenuItem("Random point in loaded history", () =>
        {
            if (_frame.AvailableFromUnixMs < _frame.AvailableToUnixMs)
                Send(BarReplayCommand.Types.Action.Seek,
                     Random.Shared.NextInt64(
                         _frame.AvailableFromUnixMs, _frame.AvailableToUnixMs));
        }));
        // Starts a new session whose start time is the end of the currently loaded range.
        startPoints.Items.Add(MenuItem("Load next history window",
            () => Restart(_frame.AvailableToUnixMs)));
        _startPoints = new DropDownButton { Content = "Start point", Flyout = startPoints, IsEnabled = false };
        var root = new Grid { Padding = new Thickness(14), RowSpacing = 9 };
        for (var i = 0; i < 5; i++)
            root.RowDefinitions.Add(new RowDefinition { Height = i == 3 ? new(1, GridUnitType.Star) : GridLength.Auto });
        AddRow(root, Row(AlgoHubWindow.Text(symbol, 16, true), _timeframe, _date, _time,
            AlgoHubWindow.ButtonFor("Go", () => Restart(SelectedDate())), AlgoHubWindow.ButtonFor("Return to live", Close)), 0);

        AddRow(root, Row(_play, _step, _speed, _pick, _startPoints), 1);
        AddRow(root, BuildChartTools(root), 2);
        AddRow(root, _chart, 3);
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _timeline = new Slider { StepFrequency = 1, IsEnabled = false };
        AutomationProperties.SetName(_timeline, "Replay timeline");
        // The final true makes these handlers run even after the Slider has handled the pointer
        // events itself; pressing stops the clock so no Tick is sent while dragging.
        _timeline.AddHandler(UIElement.PointerPressedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(
            (_, _) => { _scrubbing = true; _clock.Stop(); }), true);
        _timeline.AddHandler(UIElement.PointerReleasedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(
            (_, _) => SeekTimeline()), true);
        // Keyboard moves seek only on release of these keys, not for every value change.
        _timeline.AddHandler(UIElement.KeyUpEvent, new Microsoft.UI.Xaml.Input.KeyEventHandler(
            (_, key) =>
            {
                if (key.Key is Windows.System.VirtualKey.Left or Windows.System.VirtualKey.Right
                             or Windows.System.VirtualKey.Home or Windows.System.VirtualKey.End)
                    SeekTimeline();
            }), true);
        var timeline = new StackPanel { Spacing = 4 };
        timeline.Children.Add(_timeline);
        timeline.Children.Add(_status);
        AddRow(root, timeline, 4);
        Content = root;
        root.ActualThemeChanged += (_, _) =>
        {
            _chartThemeDark = root.ActualTheme == ElementTheme.Dark;
            _chart.ApplyAppearance();
        };
        _state.ReplayFrame += Receive;
        _state.HistoricalCommandFailed += CommandFailed;
        _state.PropertyChanged += SessionChanged;
        Closed += OnClosed;
        // The first session starts with time 0; the date pickers are then set from the first frame
        // carrying bars.
        Restart(0);
    }

    internal long ChartFrames => _chart.RenderedFrames;
    private string Timeframe => HistoricalChartInputs.Wire(_timeframe);

    private void Restart(long time)
    {
        // Deleting the broker session prevents the previous owner's
        // worker from continuing independently after a restart.
        if (_replayId.Length > 0)
            Send(BarReplayCommand.Types.Action.Stop);
        _replayId = Guid.NewGuid().ToString("N");
        _frame = new BarReplayFrame { Status = "LOADING", Message = "Loading historical candles…" };
        // Selection mode and scrubbing from the old session must not carry over into the new one.
        _pickCandle = _scrubbing = false;
        _chart.Reset();
        Send(BarReplayCommand.Types.Action.Start, time);
    }

    private void Send(BarReplayCommand.Types.Action action, long time = 0)
    {
        // Every command cancels a scheduled Tick; the next one is scheduled only when a playing
        // frame comes back.
        _clock.Stop();
        _commandId = _state.SendReplay(new BarReplayCommand
        {
            ReplayId = _replayId,
            Action = action,
            SymbolId = _symbol,
            Timeframe = Timeframe,
            StartUnixMs = time,
            IntervalMs = _speed.SelectedItem is ComboBoxItem { Tag: uint ms } ? ms : 500
        });
        // A returned 0 means nothing was sent; CommandFailed(0) then matches the stored id and
        // shows the error frame, except for Stop, which may fail silently.
        _waiting = _commandId != 0;
        if (!_waiting && action != BarReplayCommand.Types.Action.Stop)
            CommandFailed(0);
        Refresh();
    }

    private void Receive(BarReplayFrame frame)
    {
        // ACCEPTED frames are only acknowledgements and leave _waiting set; frames from any other
        // replay id are stale.
        if (frame.ReplayId != _replayId || frame.Status == "ACCEPTED")
            return;
        _frame = frame;
        // LOADING keeps the controls disabled until the data arrives.
        _waiting = frame.Status == "LOADING";
        if (frame.Series is { } series)
        {
            // Bars go to the chart first; script hosts are then refreshed for the new AsOf time,
            // and scripts are checked again for unsupported requests.
            _chart.ApplyHistoricalBars(series);
            UpdateScriptHosts();
            if (_scripts.Count > 0)
                InspectReplayScripts();
            // Initial start times are expressed in the visible chart
            // timeframe; keep the picker in the actual replay time.
            if (frame.AsOfUnixMs > 0)
                SetDate(DateTimeOffset.FromUnixTimeMilliseconds(frame.AsOfUnixMs));
        }
        else if (frame.Status == "ERROR")
            _chart.Reset();
        Refresh();
        if (frame.Playing && !_scrubbing)
        {
            // The interval is clamped to the speed list's range: 50 ms becomes 100 and 5000 ms
            // becomes 2000.
            _clock.Interval = TimeSpan.FromMilliseconds(
                Math.Clamp(frame.IntervalMs, 100, 2000));
            _clock.Start();
        }
    }

    private void Refresh()
    {
        // The pattern binds as Series present and Status either READY or ENDED.
        var ready = _frame.Series is not null && _frame.Status is "READY" or "ENDED";
        _play.Content = _frame.Playing ? "Pause" : "Play";
        // ENDED still counts as ready, so the timeline and start points remain usable, but Play
        // and Next bar are disabled.
        _play.IsEnabled = _step.IsEnabled = ready && !_waiting && _frame.Status != "ENDED";
        _pick.Content = _pickCandle ? "Cancel selection" : "Select candle";
        _pick.IsEnabled = ready && !_waiting && _frame.RevealedBars > 0;
        _startPoints.IsEnabled = ready && !_waiting;
        _timeline.IsEnabled = ready && _frame.AvailableToUnixMs > _frame.AvailableFromUnixMs;
        if (_timeline.IsEnabled && !_scrubbing)
        {
            // Maximum is raised first so that Minimum never exceeds it while it moves: from
            // 100..200 to 300..400 the steps give Max 400, Min 300, Max 400; from 300..400 to
            // 100..200 they give Max 300, Min 100, Max 200.
            _timeline.Maximum = Math.Max(_timeline.Minimum, _frame.AvailableToUnixMs);
            _timeline.Minimum = _frame.AvailableFromUnixMs;
            _timeline.Maximum = _frame.AvailableToUnixMs;
            _timeline.Value = Math.Clamp(_frame.AsOfUnixMs,
                _frame.AvailableFromUnixMs, _frame.AvailableToUnixMs);
        }
        // With no bar to show, only the frame's message is displayed.
        _status.Text = ready && _frame.AsOfUnixMs > 0
            ? $"{DateTimeOffset.FromUnixTimeMilliseconds(_frame.AsOfUnixMs):yyyy-MM-dd HH:mm} UTC · " +
              $"{_frame.RevealedBars} / {_frame.TotalBars} candles" +
              (_pickCandle ? " · Click a candle to start replay there." : "") +
              (_hasExternalRequests ? " · Replay MScript supports this chart’s series only." : "") +
              (_frame.Status == "ENDED" ? " · " + _frame.Message : "")
            : _frame.Message;
    }

    private void SeekTimeline()
    {
        // Scrubbing is cleared before the seek so the reply frame can position the thumb and
        // restart the clock.
        _scrubbing = false;
        if (_timeline.IsEnabled)
            Send(BarReplayCommand.Types.Action.Seek, (long)_timeline.Value);
    }

    private void ToggleCandleSelection()
    {
        _pickCandle = !_pickCandle;
        _chart.SetDrawingTool(ChartDrawingTool.Crosshair, _pickCandle);
        // Playback is paused so the candles stop changing while the user picks one.
        if (_pickCandle && _frame.Playing)
            Send(BarReplayCommand.Types.Action.Pause);
        Refresh();
    }

    private long SelectedDate() => HistoricalChartInputs.Utc(_date.Date, _time.Time);

    /// <summary>
    /// The DateTimeOffset values passed here have offset zero, so Date and TimeOfDay are both UTC.
    /// </summary>
    private void SetDate(DateTimeOffset value)
    {
        _date.Date = value.Date;
        _time.Time = value.UtcDateTime.TimeOfDay;
    }

    /// <summary>
    /// The root grid is needed only for the XamlRoot of the MScript dialog.
    /// </summary>
    private StackPanel BuildChartTools(Grid root)
    {
        var chartType = new MenuFlyout();
        chartType.Items.Add(MenuItem("Candles", () => SetChartType(0)));
        chartType.Items.Add(MenuItem("Line", () => SetChartType(1)));
        chartType.Items.Add(MenuItem("Area", () => SetChartType(2)));
        var drawing = new MenuFlyout();
        drawing.Items.Add(ChartMenu.Action("Crosshair", ChartMenu.DrawingIcon(
            ChartDrawingTool.Crosshair), () => SelectDrawingTool(ChartDrawingTool.Crosshair), true));
        ChartDrawingMenus.Populate(drawing.Items, SelectDrawingTool);
        drawing.Items.Add(MenuItem("Remove drawings", _chart.ClearDrawings));
        var indicators = new MenuFlyout();
        // The script schema is left out because MScript is added through the dialog below, with
        // source and host.
        foreach (var schema in IndicatorCatalog.Load().Schemas.Where(item => item.Id != "script"))
            indicators.Items.Add(MenuItem(schema.Name, () => AddIndicator(
                schema.Name, schema.Id, schema.DefaultParams, null)));
        var script = new MenuFlyoutItem { Text = "Add MScript…" };
        script.Click += async (_, _) =>
        {
            var source = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                Height = 220,
                Header = "Indicator script"
            };
            var dialog = new ContentDialog
            {
                XamlRoot = root.XamlRoot,
                Title = "Add MScript",
                Content = source,
                PrimaryButtonText = "Add",
                CloseButtonText = "Cancel"
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return;
            // On a failed compile, the summary replaces the status line until the next Refresh.
            var validation = ChartScripts.Compile(source.Text);
            if (!validation.CanAdd)
            {
                _status.Text = validation.Summary;
                return;
            }
            AddIndicator(
                "MScript", "script", ScriptParams(source.Text), source.Text);
        };
        indicators.Items.Add(script);
        var remove = new DropDownButton { Content = "Remove indicator", Flyout = _removeIndicators };
        return Row(new DropDownButton { Content = "Chart type", Flyout = chartType },
            new DropDownButton { Content = "Drawings", Flyout = drawing },
            new DropDownButton { Content = "Indicators", Flyout = indicators }, remove);
    }

    private void SetChartType(int type) =>
        _chart.ChangeChart(engine => ChartEngineInterop.mfx_engine_set_chart_type(engine, type));

    /// <summary>
    /// Choosing any drawing tool cancels candle selection.
    /// </summary>
    private void SelectDrawingTool(ChartDrawingTool tool)
    {
        _pickCandle = false;
        _chart.SetDrawingTool(tool, null);
        Refresh();
    }

    private JsonObject ScriptParams(string source)
    {
        // The replayed bar time is passed in seconds, or null before any bar exists; e.g.
        // 1700000000000 ms becomes 1700000000.
        var host = ChartScripts.BuildHost(_symbol, Timeframe, _chart.PricePrecision,
            _state.AccountCurrency, _chartThemeDark,
            _frame.AsOfUnixMs <= 0 ? null : _frame.AsOfUnixMs / 1000,
            "America/New_York");
        // timenow is fixed to the replayed bar, not wall-clock now.
        host["now"] = _frame.AsOfUnixMs;
        return new JsonObject { ["source"] = source, ["params"] = new JsonObject(), ["host"] = host };
    }

    /// <summary>
    /// Parameters are deep-cloned because a JsonNode can have only one parent, and the same object
    /// is later read by ScriptHostKey.
    /// </summary>
    private static string IndicatorJson(string type, JsonObject parameters) =>
        new JsonObject
        {
            ["type"] = type,
            ["params"] = parameters.DeepClone(),
            ["visible"] = true
        }.ToJsonString();

    /// <summary>
    /// The engine call returns an indicator id, 0 on failure; the follow-up that touches UI
    /// elements and _scripts is queued on the window's dispatcher.
    /// </summary>
    private void AddIndicator(string label, string type, JsonObject parameters, string? source)
    {
        var json = IndicatorJson(type, parameters);
        _chart.ChangeChart(engine =>
        {
            var id = ChartEngineInterop.mfx_engine_add_indicator(engine, json);
            DispatcherQueue.TryEnqueue(() =>
            {
                if (id == 0)
                {
                    _status.Text = "Could not add " + label + ".";
                    return;
                }
                if (source is not null)
                    _scripts[id] = (source, ScriptHostKey(parameters, source));
                // Declared as null first so the click handler can remove its own menu item from
                // the flyout.
                MenuFlyoutItem? remove = null;
                remove = MenuItem(label, () =>
                {
                    _scripts.Remove(id);
                    _chart.ChangeChart(chart =>
                        ChartEngineInterop.mfx_engine_remove_indicator(chart, id));
                    InspectReplayScripts();
                });
                remove.Click += (_, _) => _removeIndicators.Items.Remove(remove);
                _removeIndicators.Items.Add(remove);
                if (source is not null)
                    InspectReplayScripts();
            });
        });
    }

    private void InspectReplayScripts() =>
        _chart.ChangeChart(engine =>
        {
            // Any request a script makes for data outside this chart's series is flagged as
            // unsupported in the status line.
            var unsupported = ChartScripts.Requests(engine).Length > 0;
            // Discard replay alerts here.
            ChartScripts.Alerts(engine);
            DispatcherQueue.TryEnqueue(() =>
            {
                _hasExternalRequests = unsupported;
                Refresh();
            });
        });

    // Keep every script's host snapshot current with the replayed bar.
    private void UpdateScriptHosts()
    {
        // ToArray is needed because entries are replaced during the loop; only scripts whose host
        // key changed are sent to the engine.
        foreach (var (id, script) in _scripts.ToArray())
        {
            var parameters = ScriptParams(script.Source);
            var key = ScriptHostKey(parameters, script.Source);
            if (key == script.Host)
                continue;
            _scripts[id] = (script.Source, key);
            var config = IndicatorJson("script", parameters);
            _chart.ChangeChart(engine =>
                ChartEngineInterop.mfx_engine_update_indicator(engine, id, config));
        }
    }

    // The clock snapshot is omitted for scripts which do not reference timenow.
    private static string ScriptHostKey(JsonObject parameters, string source)
    {
        // The clone keeps the removal of now from altering the parameters that are pushed to the
        // chart.
        var host = parameters["host"]!.DeepClone().AsObject();
        if (!source.Contains("timenow", StringComparison.Ordinal))
            host.Remove("now");
        return host.ToJsonString();
    }

    private void CommandFailed(ulong id)
    {
        // Failures of older commands are ignored; only the latest one can switch the window into
        // the error state.
        if (id != _commandId)
            return;
        _waiting = false;
        _frame = new BarReplayFrame { Status = "ERROR", Message = "Bar Replay is unavailable for this session." };
        _chart.Reset();
        Refresh();
    }

    private void SessionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // The window closes when the session's commanded state turns false.
        if (args.PropertyName == nameof(TerminalState.SessionCommanded) && !_state.SessionCommanded)
            Close();
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        _state.ReplayFrame -= Receive;
        _state.HistoricalCommandFailed -= CommandFailed;
        _state.PropertyChanged -= SessionChanged;
        _clock.Stop();
        // Stop is sent directly rather than through Send, so no failure handling or Refresh runs
        // on the closing window.
        _state.SendReplay(new BarReplayCommand
        {
            ReplayId = _replayId,
            Action = BarReplayCommand.Types.Action.Stop
        });
        _chart.Dispose();
    }

    private static MenuFlyoutItem MenuItem(string text, Action click)
    {
        var item = new MenuFlyoutItem { Text = text };
        item.Click += (_, _) => click();
        return item;
    }
    /// <summary>
    /// Lays the elements out left to right with 8 pixels of spacing.
    /// </summary>
    private static StackPanel Row(params UIElement[] items)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var item in items)
            panel.Children.Add(item);
        return panel;
    }

    /// <summary>
    /// Places the element in the given grid row and adds it to the grid.
    /// </summary>
    private static void AddRow(Grid grid, FrameworkElement element, int row)
    {
        Grid.SetRow(element, row);
        grid.Children.Add(element);
    }
}
