/*
 * Provides a script editor window with three tabs: an editor that compiles source off the UI
 * thread and adds or updates the result on a chart, a page that asks a remote generator for
 * candidate scripts and recompiles each one locally, and a library of saved, example and bundled
 * scripts. The chart target is resolved on every read: from the owning chart window when there is
 * one, otherwise from the terminal's active chart. The window re-subscribes to whichever indicator
 * manager that currently yields. A compile report counts only while its recorded source still
 * equals the editor text, and SyncActions gates Add, Inputs and Fix all on that match. The flags
 * _compiling, _applying and _generating keep overlapping operations apart, while _closed and the
 * _closing token stop late continuations from touching the UI after the window closes.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Sylerex.Desktop.V1;
using JalroLia.State;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using Path = System.IO.Path;

namespace JalroLia;

/// The MScript editor and library. It targets its own chart window when
/// opened from one, otherwise the terminal's active chart.
internal sealed class MScriptWindow : Window
{
    /// <summary>
    /// Alternatives are tried left to right: line comments, one-line double-quoted strings, a fixed
    /// keyword list, then namespaced calls such as ta.sma or math.max. HighlightSource picks a
    /// colour by whether a match starts with // or a quote, and gives every other match the keyword
    /// colour. The 250 ms timeout turns runaway matching into a RegexMatchTimeoutException, which
    /// HighlightSource swallows.
    /// </summary>
    private static readonly Regex SyntaxTokens = new(
        "//[^\\n]*|\"[^\"\\n]*\"|\\b(?:true|false|var|if|else|for|while|import|indicator|strategy|plot)\\b|\\b(?:ta|math|request|input|array|matrix)\\.[a-zA-Z_][a-zA-Z_0-9]*",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(250));

    /// Built-in studies bundled beside the terminal. Listed apart from the
    /// user's own saves, by category.
    internal static IReadOnlyList<SavedScript> BuiltInStudies { get; } = LoadBuiltInStudies();

    /// <summary>
    /// Supplies the active chart, session state, script status and library refresh whenever no
    /// chart window owns this editor, and also serves the generation and time zone calls.
    /// </summary>
    private readonly MainWindow _terminal;
    /// <summary>
    /// Null means the target follows the terminal's active chart. Non-null pins every target
    /// property to this one window's chart cell and pane.
    /// </summary>
    private readonly FloatingChartWindow? _chartWindow;
    /// <summary>
    /// Saved scripts are stored as one JSON array in this file. WriteLibrary replaces it through a
    /// .tmp sibling.
    /// </summary>
    private readonly string _libraryPath;
    /// <summary>
    /// Cancelled in the Closed handler and passed to every compile Task.Run and to the generation
    /// request. Both callers treat the resulting OperationCanceledException as a silent exit.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    private readonly ClassicWindowChrome _chrome;
    private readonly Grid _root;
    /// <summary>
    /// Holds whichever tab page ShowPage last selected. The editor page object is reused, so the
    /// editor text survives tab switches.
    /// </summary>
    private readonly ContentControl _page = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch
    };
    /// <summary>
    /// The tab texts must match the strings ShowPage and SelectTab compare against. Items[0] is the
    /// Editor tab, which Edit, OpenSaved and the candidate review button select directly.
    /// </summary>
    private readonly SelectorBar _tabs = ClassicWindowChrome.TabStrip(new[] { "Editor", "Generate", "Library" });
    private readonly RichEditBox _editor = new();
    private readonly StackPanel _diagnostics = new();
    private readonly StackPanel _onChart = new();
    private readonly StackPanel _attachments = new();
    private readonly TextBlock _status;
    private readonly TextBlock _targetLabel = ClassicUi.Text("", 12, primary: false, tone: "MxSecondaryText");
    private readonly TextBlock _problemCount = ClassicUi.Caption("");
    private readonly TextBlock _chartCount = ClassicUi.Caption("");
    private readonly Button _apply = ClassicUi.AccentButton("Add to chart", icon: "player-play");
    /// <summary>
    /// Created with empty actions. The real Click handlers are attached in BuildEditorPage, and
    /// both buttons start disabled until a fresh report enables them.
    /// </summary>
    private readonly Button _inputs = ClassicUi.ToolButton("adjustments-horizontal", "Inputs…", () => { });
    private readonly Button _fixAll = ClassicUi.ToolButton("wand", "Fix all names", () => { });
    /// <summary>
    /// A one-shot debounce timer: each keystroke restarts it, so highlighting runs once, 250 ms
    /// after typing pauses.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _highlightTimer;
    private readonly Grid _editorPage;
    /// <summary>
    /// True only while HighlightSource restyles text. Restyling raises TextChanged, and this flag
    /// keeps that event from restarting the timer and looping.
    /// </summary>
    private bool _formatting;
    private bool _compiling;
    private bool _applying;
    private bool _closed;
    /// <summary>
    /// Meaningful only together with _reportSource. A report applies to the editor only while
    /// _reportSource equals Source(), and an empty _reportSource means no usable report.
    /// </summary>
    private ScriptCompileReport? _report;
    private string _reportSource = "";
    /// <summary>
    /// User-edited input values keyed by input key. They are layered over the report's defaults at
    /// apply time and are stored with a library save.
    /// </summary>
    private JsonObject _values = new();
    /// <summary>
    /// The chart instance being edited; when set, Add becomes Update. It is cleared by New,
    /// OpenSaved and candidate review, and by RefreshOnChart once the instance leaves the chart.
    /// </summary>
    private AppliedIndicator? _editing;
    /// <summary>
    /// The manager whose Changed event is currently subscribed. It is kept so a change of target
    /// chart can detach the old handler before attaching the new one.
    /// </summary>
    private IndicatorManager? _observedIndicators;

    /// <summary>
    /// The plain-language request for the generator, capped at 8000 characters.
    /// </summary>
    private readonly TextBox _description = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12,
        Height = 150,
        MaxLength = 8000,
        PlaceholderText = "For example: a 20-period EMA that turns blue above the 50 EMA and coral below, with a label on each cross"
    };
    private readonly TextBlock _generationStatus = ClassicUi.Body("");
    private readonly TextBox _candidateText = new() { IsReadOnly = true, AcceptsReturn = true };
    private readonly Button _generate = ClassicUi.AccentButton("Generate", icon: "sparkles");
    private readonly Button _fix = ClassicUi.PlainButton("Fix current script", icon: "wand");
    private readonly Button _reviewCandidate = ClassicUi.ToolButton("external-link", "Open in editor", () => { });
    private bool _generating;
    /// <summary>
    /// Lazily filled completion list, built once from ChartScripts.Builtins and reused by both the
    /// search box and generation requests.
    /// </summary>
    private string[]? _builtinVocabulary;
    /// <summary>
    /// Built on the first visit to the Generate tab and reused after that. Non-null also tells
    /// OnTerminalChanged that the generation buttons exist and need syncing.
    /// </summary>
    private Grid? _generationPage;

    /// <summary>
    /// These properties are re-evaluated on each read, so a value captured before an await can
    /// differ from one read after it. ApplyScriptAsync relies on comparing the two.
    /// </summary>
    private IndicatorManager? Indicators => _chartWindow?.Indicators ?? _terminal.ActiveIndicators;
    private string? TargetSymbol => _chartWindow?.Cell.Symbol ?? _terminal.State.SelectedSymbolId;
    private string TargetTimeframe => _chartWindow?.Cell.Timeframe ?? _terminal.State.TimeframeWire;
    /// <summary>
    /// A chart window's pane must also have a host, which is why the constructor listens for
    /// HostReady.
    /// </summary>
    private bool ChartReady => TargetSymbol is not null && Indicators is not null
        && (_chartWindow is null || _chartWindow.Pane.Host is not null);

    internal MScriptWindow(MainWindow terminal, string stateDir, FloatingChartWindow? chartWindow)
    {
        // Fields are assigned before anything below runs, since the chrome, pages and refresh
        // calls read them.
        _terminal = terminal;
        _chartWindow = chartWindow;
        // The library file lives in the supplied state directory under a fixed name.
        _libraryPath = Path.Combine(stateDir, "mscript-library.json");
        _chrome = new ClassicWindowChrome(this, "MScript", "code");
        _root = _chrome.Root;
        _status = _chrome.Status;
        // Sets the initial size to 1120 by 740.
        AppWindow.Resize(new SizeInt32(1120, 740));

        _chrome.Tabs.Content = _tabs;
        var targetGroup = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 0, 6, 0)
        };
        targetGroup.Children.Add(new Ico { Kind = "chart-candle", FontSize = 14, Tone = "muted" });
        targetGroup.Children.Add(_targetLabel);
        _chrome.Actions.Children.Add(targetGroup);
        _chrome.Body.Child = _page;
        _chrome.StatusRight.Children.Add(ClassicUi.Caption("Ctrl+Enter adds to the chart"));

        // The timer is created on the root's dispatcher queue, so its Tick handler runs on the UI
        // thread where the editor may be touched.
        _highlightTimer = _root.DispatcherQueue.CreateTimer();
        _highlightTimer.IsRepeating = false;
        _highlightTimer.Interval = TimeSpan.FromMilliseconds(250);
        _highlightTimer.Tick += (_, _) => HighlightSource();
        // Every user edit immediately re-evaluates the actions, so Add and Inputs react as soon as
        // the text drifts from the last report. Highlighting waits for the debounce.
        _editor.TextChanged += (_, _) =>
        {
            if (_formatting)
            {
                return;
            }
            SyncActions();
            _highlightTimer.Stop();
            _highlightTimer.Start();
        };
        // The editor page is built exactly once, before the first ShowPage call, because ShowPage
        // falls back to this cached grid.
        _editorPage = BuildEditorPage();
        _tabs.SelectionChanged += (_, _) => ShowPage();
        ShowPage();

        // Terminal state changes can move the active chart or the session. The handler is removed
        // again in Closed.
        _terminal.State.PropertyChanged += OnTerminalChanged;
        if (_chartWindow is not null)
        {
            // ChartReady stays false until the pane has a host, so the actions must be
            // re-evaluated when the host appears.
            _chartWindow.Pane.HostReady += RefreshOnChart;
        }
        // _closed is set first so any continuation still awaiting sees it. The token is then
        // cancelled and every external subscription is dropped, so the terminal and chart stop
        // calling back into a closed window.
        Closed += (_, _) =>
        {
            _closed = true;
            _highlightTimer.Stop();
            _closing.Cancel();
            if (_observedIndicators is not null)
            {
                _observedIndicators.Changed -= RefreshOnChart;
            }
            _terminal.State.PropertyChanged -= OnTerminalChanged;
            if (_chartWindow is not null)
            {
                _chartWindow.Pane.HostReady -= RefreshOnChart;
            }
        };
        // Attaches to the initial manager and fills the target label and the chart list before any
        // script exists.
        RefreshOnChart();
        // A starter script. SetSource leaves it without a report until the user checks or adds it.
        SetSource("//@version=5\nindicator(\"My Indicator\", overlay=true)\nplot(ta.sma(close, 14))\n");
    }

    internal void SelectTab(string name)
    {
        // Matches a tab by its visible text. An unknown name leaves the current selection
        // unchanged.
        var item = _tabs.Items.FirstOrDefault(item => item.Text == name);
        if (item is not null)
        {
            _tabs.SelectedItem = item;
        }
    }

    /// <summary>
    /// Library is rebuilt on each visit so it rereads the disk, Generate is cached after its first
    /// build, and any other or null selection shows the cached editor page.
    /// </summary>
    private void ShowPage() => _page.Content = _tabs.SelectedItem?.Text switch
    {
        "Generate" => BuildGenerationPage(),
        "Library" => BuildLibrary(),
        _ => _editorPage
    };

    private Grid BuildEditorPage()
    {
        // Two rows and two columns: the toolbar spans the top row, and below it sit the editor and
        // a 300-pixel inspector rail.
        var page = new Grid();
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition());
        page.ColumnDefinitions.Add(new ColumnDefinition());
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });

        var toolbar = new Grid { Height = 36, Padding = new Thickness(8, 0, 8, 0), ColumnSpacing = 8, Background = ClassicUi.Brush("MxPanel"), BorderBrush = ClassicUi.Brush("MxDivider"), BorderThickness = new Thickness(0, 0, 0, 1) };
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition());
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        // The Ctrl+Enter accelerator on this button is what the status bar hint refers to.
        _apply.Click += async (_, _) => await ApplyScriptAsync();
        _apply.KeyboardAccelerators.Add(new KeyboardAccelerator { Key = VirtualKey.Enter, Modifiers = VirtualKeyModifiers.Control });
        _apply.Margin = new Thickness(0, 0, 6, 0);
        AutomationProperties.SetAutomationId(_apply, "mscript.apply");
        AutomationProperties.SetName(_editor, "MScript source");
        AutomationProperties.SetAutomationId(_editor, "mscript.source");
        actions.Children.Add(_apply);
        actions.Children.Add(ClassicUi.ToolButton("check", "Check", () => CheckAsync(), "Compile and list problems"));
        _inputs.IsEnabled = false;
        _inputs.Click += async (_, _) => await EditInputsAsync();
        actions.Children.Add(_inputs);
        _fixAll.IsEnabled = false;
        // Applies every suggestion in the current report, or none when there is no report.
        // FixNames itself returns without change when the report no longer matches the text.
        _fixAll.Click += (_, _) => FixNames(_report?.Unsupported ?? Array.Empty<ScriptUnsupported>());
        actions.Children.Add(_fixAll);
        actions.Children.Add(new Rectangle { Width = 1, Height = 16, Fill = ClassicUi.Brush("MxDivider"), Margin = new Thickness(4, 0, 4, 0) });
        actions.Children.Add(ClassicUi.ToolButton("device-floppy", "Save…", () => SaveToLibraryAsync(), "Save to the script library"));
        actions.Children.Add(ClassicUi.ToolButton("file-plus", "New", () =>
        {
            // A new script starts as a fresh Add with no inherited inputs, even if an applied
            // instance was being edited.
            _editing = null;
            _values = new JsonObject();
            SetSource("");
        }, "Start an empty script"));
        toolbar.Children.Add(actions);
        var completion = new AutoSuggestBox
        {
            PlaceholderText = "Find a built-in",
            UpdateTextOnSelect = true,
            VerticalAlignment = VerticalAlignment.Center,
            QueryIcon = new SymbolIcon(Symbol.Find),
            FontSize = 12
        };
        // Only typed text refreshes the suggestions, so picking a suggestion does not re-query.
        // The list is a case-insensitive prefix match capped at 15 entries; typing "ta.e", for
        // example, lists only vocabulary entries beginning with those letters.
        completion.TextChanged += (_, args) =>
        {
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
            {
                return;
            }
            completion.ItemsSource = BuiltinVocabulary()
                .Where(item => item.StartsWith(completion.Text, StringComparison.OrdinalIgnoreCase))
                .Take(15)
                .ToArray();
        };
        completion.QuerySubmitted += (_, args) =>
        {
            // ChosenSuggestion is null when Enter is pressed without picking an entry, and nothing
            // is inserted then.
            if (args.ChosenSuggestion is not string text)
            {
                return;
            }
            // Insert only the name, without the signature.
            _editor.Document.Selection.TypeText(text.Split('(', 2)[0]);
            _editor.Focus(FocusState.Programmatic);
        };
        ToolTipService.SetToolTip(completion, "Insert a built-in at the cursor");
        Grid.SetColumn(completion, 2);
        toolbar.Children.Add(completion);
        Grid.SetColumnSpan(toolbar, 2);
        page.Children.Add(toolbar);

        // Spell check and text prediction are turned off so the code is not marked or
        // autocorrected as prose.
        ClassicUi.CodeSurface(_editor);
        _editor.IsSpellCheckEnabled = false;
        _editor.IsTextPredictionEnabled = false;
        Grid.SetRow(_editor, 1);
        page.Children.Add(_editor);

        var inspector = new StackPanel();
        // The pane header's first child is cast to a StackPanel so the count caption sits beside
        // the title.
        var problems = ClassicUi.PaneHeader("Problems", "");
        ((StackPanel)problems.Children[0]).Children.Add(_problemCount);
        inspector.Children.Add(problems);
        inspector.Children.Add(_diagnostics);
        var onChart = ClassicUi.PaneHeader("On this chart", "");
        ((StackPanel)onChart.Children[0]).Children.Add(_chartCount);
        onChart.BorderThickness = new Thickness(0, 1, 0, 1);
        inspector.Children.Add(onChart);
        inspector.Children.Add(_onChart);
        var libraries = ClassicUi.PaneHeader("Libraries", "", ClassicUi.ToolButton("paperclip", "Attach…", () => AttachLibraryAsync(), "Attach an imported library"));
        libraries.BorderThickness = new Thickness(0, 1, 0, 1);
        inspector.Children.Add(libraries);
        inspector.Children.Add(_attachments);
        var rail = new Border
        {
            Child = ClassicUi.Scroll(inspector),
            Background = ClassicUi.Brush("MxPanel"),
            BorderBrush = ClassicUi.Brush("MxDivider"),
            BorderThickness = new Thickness(1, 0, 0, 0)
        };
        Grid.SetRow(rail, 1);
        Grid.SetColumn(rail, 1);
        page.Children.Add(rail);
        // Shows the "Check the script" placeholder until a report exists.
        RenderDiagnostics();
        return page;
    }

    /// Open a script that is on the chart in the editor, with its current
    /// inputs.
    internal void Edit(AppliedIndicator instance)
    {
        // The instance is set before SetSource so SyncActions already labels the button Update.
        _editing = instance;
        // The inputs are cloned so edits in the Inputs dialog never alter the instance's stored
        // params until an update is applied.
        _values = instance.Params["params"]?.DeepClone().AsObject() ?? new JsonObject();
        _tabs.SelectedItem = _tabs.Items[0];
        SetSource(instance.Params["source"]?.GetValue<string>() ?? "");
        // A check is started right away so Inputs becomes available for the loaded script without
        // a manual Check.
        _ = CheckAsync();
    }

    private string Source()
    {
        // UseLf and the replacements below normalise every line ending to \n, and the trailing
        // newlines RichEditBox keeps are trimmed. Comparisons with _reportSource therefore ignore
        // the editor's own end-of-text mark. For example, "a\r\nb\r" becomes "a\nb".
        _editor.Document.GetText(TextGetOptions.UseLf, out var text);
        return text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').TrimEnd('\n');
    }

    private void SetSource(string text)
    {
        // The report is dropped before the text is replaced because it describes the old text.
        // Diagnostics, attachments and actions are then rebuilt from the new text.
        _report = null;
        _reportSource = "";
        _editor.Document.SetText(TextSetOptions.None, text);
        RenderDiagnostics();
        _status.Text = "";
        RefreshAttachments();
        SyncActions();
    }

    private async Task CheckAsync()
    {
        // Only one compile runs at a time. A second call during a compile returns at once without
        // waiting, so a caller that awaited it must re-check _reportSource itself.
        if (_compiling)
        {
            return;
        }
        var source = Source();
        _compiling = true;
        _status.Text = "Checking MScript…";
        SyncActions();
        try
        {
            // The compile runs on the thread pool. The source is captured first, so the report
            // describes exactly that text even if typing continues.
            var report = await Task.Run(() => ChartScripts.Compile(source), _closing.Token);
            // The user may have typed while the compile ran. A stale report
            // must never enable Add.
            if (!_closed && Source() == source)
            {
                ShowReport(source, report);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (JsonException)
        {
            if (!_closed)
            {
                // The report could not be parsed. The status says so and the previous report is
                // kept.
                _status.Text = "The compile report could not be read.";
            }
        }
        finally
        {
            // Cleared in finally so a cancelled or failed compile never leaves Check and Add
            // locked.
            _compiling = false;
            if (!_closed)
            {
                SyncActions();
            }
        }
    }

    private void ShowReport(string source, ScriptCompileReport report)
    {
        // Storing the report and its source together marks it as fresh for exactly that text.
        _report = report;
        _reportSource = source;
        _status.Text = report.Summary;
        // MxLoss when the script cannot be added, MxDemoGreen with no diagnostics, and
        // MxPendingAmber when it can be added despite diagnostics.
        _chrome.StatusDot.Fill = ClassicUi.Brush(
            !report.CanAdd ? "MxLoss" : report.Diagnostics.Length == 0 ? "MxDemoGreen" : "MxPendingAmber");
        RefreshAttachments();
        RenderDiagnostics();
        // Highlighting runs after _report is set so the diagnostic underlines reflect this report.
        HighlightSource();
        SyncActions();
    }

    /// Problems are the inspector's first section: location, amber when the
    /// script can still be added and red when it cannot, and one action per fix.
    private void RenderDiagnostics()
    {
        _diagnostics.Children.Clear();
        // A report whose recorded source is empty is treated as no report at all.
        var report = _report is not null && _reportSource.Length > 0 ? _report : null;
        if (report is null)
        {
            _problemCount.Text = "";
            _diagnostics.Children.Add(new Border
            {
                Padding = new Thickness(12, 8, 12, 10),
                Child = ClassicUi.Body("Check the script to list problems here.")
            });
            return;
        }

        // Counts every diagnostic plus only the unsupported names that come with a suggestion. For
        // example, 2 diagnostics and 3 unsupported names of which 1 has a suggestion give 3. The
        // lists below show at most 80 and 40 rows, but the count is not capped.
        var count = report.Diagnostics.Length + report.Unsupported.Count(item => !string.IsNullOrEmpty(item.Suggestion));
        _problemCount.Text = count > 0 ? count.ToString() : "";
        foreach (var diagnostic in report.Diagnostics.Take(80))
        {
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // All diagnostic icons share one colour, chosen by whether the report still allows
            // Add.
            grid.Children.Add(new Ico { Kind = "alert-circle", FontSize = 14, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0), Foreground = ClassicUi.Brush(report.CanAdd ? "MxPendingAmber" : "MxLoss") });
            StackPanel text = new() { Spacing = 1 };
            text.Children.Add(ClassicUi.Text(diagnostic.Message, 12, primary: false, wrap: true));
            text.Children.Add(ClassicUi.Caption($"Line {diagnostic.Line}, column {diagnostic.Col}"));
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            // Clicking a row moves the caret to the reported 1-based line and column.
            _diagnostics.Children.Add(ClassicUi.ListRow(grid, () => SelectLocation(diagnostic.Line, diagnostic.Col), "Go to this line"));
        }
        foreach (var unsupported in report.Unsupported.Where(item => !string.IsNullOrEmpty(item.Suggestion)).Take(40))
        {
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(new Ico { Kind = "wand", FontSize = 14, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0), Foreground = ClassicUi.Brush("MxProfit") });
            StackPanel text = new() { Spacing = 1 };
            text.Children.Add(ClassicUi.Text($"Replace {unsupported.Name} with {unsupported.Suggestion}", 12, primary: false, wrap: true));
            text.Children.Add(ClassicUi.Caption($"Line {unsupported.Line} · click to apply"));
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            // Each suggestion row applies only its own rename, unlike the toolbar's Fix all.
            _diagnostics.Children.Add(ClassicUi.ListRow(grid, () => FixNames([unsupported])));
        }
        // An overlay script that calls one of the listed oscillator functions gets an extra
        // action. It rewrites every "overlay = true" spelling to overlay=false and re-checks the
        // script.
        if (report.Overlay && IsOscillator(_reportSource))
        {
            var moveToPane = ClassicUi.ToolButton("layout-bottombar", "Move to own pane", () =>
            {
                SetSource(Regex.Replace(Source(), "\\boverlay\\s*=\\s*true", "overlay=false", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250)));
                _ = CheckAsync();
            }, "Oscillators read better below the price");
            moveToPane.Margin = new Thickness(6, 4, 6, 4);
            _diagnostics.Children.Add(moveToPane);
        }
        // Nothing was added above, so an explicit all-clear row is shown instead of an empty
        // section.
        if (_diagnostics.Children.Count == 0)
        {
            StackPanel ok = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
            ok.Children.Add(new Ico { Kind = "check", FontSize = 14 });
            ok.Children.Add(ClassicUi.Text("No problems found.", 12, primary: false, tone: "MxSecondaryText"));
            _diagnostics.Children.Add(new Border { Padding = new Thickness(12, 8, 12, 10), Child = ok });
        }
    }

    private void SyncActions()
    {
        // Add stays enabled with no report, or with a stale one, because ApplyScriptAsync compiles
        // first. Only a fresh report that forbids adding disables it.
        var source = Source();
        var fresh = _report is not null && _reportSource == source;
        _apply.IsEnabled = !_compiling && !_applying && !_closed && ChartReady && !string.IsNullOrWhiteSpace(source) &&
            (!fresh || _report!.CanAdd) && (_editing is null || _editing.EngineId != 0);
        // The label follows _editing, so it switches between Add and Update without any other
        // state.
        _apply.Content = ClassicUi.IconLabel("player-play", _editing is null ? "Add to chart" : "Update on chart", tinted: false);
        // Inputs exist only for a current report.
        _inputs.IsEnabled = !_compiling && !_applying && fresh && _report!.Inputs.Length > 0;
        // Enabled only while the fresh report has at least one unsupported name with a suggestion.
        _fixAll.IsEnabled = !_compiling && !_applying && fresh && _report!.Unsupported.Any(item => !string.IsNullOrEmpty(item.Suggestion));
    }

    private async Task ApplyScriptAsync()
    {
        var source = Source();
        var manager = Indicators;
        // The same gates as SyncActions, re-checked here because the accelerator can fire
        // regardless of the button's last state.
        if (_applying || _compiling || !ChartReady || manager is null || string.IsNullOrWhiteSpace(source))
        {
            return;
        }
        // The target is captured as a symbol and timeframe pair before any await, so a chart
        // switch during the compile can be detected.
        var target = (TargetSymbol, TargetTimeframe);
        _applying = true;
        SyncActions();
        try
        {
            // Compiles only when there is no report for this exact text. An existing fresh report
            // is reused.
            if (_report is null || _reportSource != source)
            {
                await CheckAsync();
            }
            // Stops when the window closed, the text changed during the compile, the compile
            // produced no matching report (for example another check was already running or
            // parsing failed), or the script cannot be added.
            if (_closed || source != Source() || _reportSource != source || _report is not { } report || !report.CanAdd)
            {
                return;
            }
            // Compilation can take long enough for the active chart to change.
            // Preserving the composite target keeps the edit in the manager
            // that compiled this report.
            if (target != (TargetSymbol, TargetTimeframe) || !ReferenceEquals(manager, Indicators))
            {
                _status.Text = "The active chart changed. Review the target and try again.";
                return;
            }
            // Apply the inputs currently shown: defaults for anything the
            // panel never opened, the edited values where it was.
            var inputs = report.DefaultInputs();
            // Only keys the current script still declares are copied over. For example, defaults
            // {length: 14, src: close} with edited {length: 20, old: 1} give {length: 20, src:
            // close}.
            foreach (var value in _values.Where(value => inputs.ContainsKey(value.Key)))
            {
                // Cloned because a System.Text.Json node can have only one parent, and the node
                // still belongs to _values.
                inputs[value.Key] = value.Value?.DeepClone();
            }
            _status.Text = "Applying to the chart…";
            if (_editing is { } editing)
            {
                // Updates the existing instance in place and reports whether the manager accepted
                // the update.
                var updated = await manager.UpdateScriptAsync(editing, source, inputs);
                if (!_closed)
                {
                    _status.Text = updated ? "Script updated." : "The chart could not apply the update.";
                }
            }
            else
            {
                // The new instance becomes the edit target only if the chart target is still the
                // same after the add, so a later Update never goes to a chart that is no longer
                // shown.
                var applied = await manager.AddScriptAsync(source, inputs);
                if (!_closed && target == (TargetSymbol, TargetTimeframe))
                {
                    _editing = applied;
                    _status.Text = applied is null ? "The chart could not apply the script." : $"Script added to {TargetSymbol}.";
                }
            }
        }
        finally
        {
            // RefreshOnChart also calls SyncActions, so clearing the flag here re-enables the
            // buttons through that path.
            _applying = false;
            if (!_closed)
            {
                RefreshOnChart();
            }
        }
    }

    /// Every script currently on the target chart, added here or on the
    /// chart's own Indicators menu.
    internal void RefreshOnChart()
    {
        // Managers and the terminal can still raise events after close, so a closed window ignores
        // them.
        if (_closed)
        {
            return;
        }
        _onChart.Children.Clear();
        var manager = Indicators;
        // The chart may have changed since the last call. The old manager's handler is detached
        // before the new one is attached, so only one subscription exists at a time.
        if (!ReferenceEquals(_observedIndicators, manager))
        {
            if (_observedIndicators is not null)
            {
                _observedIndicators.Changed -= RefreshOnChart;
            }
            _observedIndicators = manager;
            if (manager is not null)
            {
                manager.Changed += RefreshOnChart;
            }
        }
        // Shows the symbol with the timeframe's label from MainWindow.Timeframes. When no frame
        // matches, FirstOrDefault yields a default whose Label is null, and the raw wire value is
        // shown instead.
        _targetLabel.Text = TargetSymbol is null ? "No chart open" : $"{TargetSymbol} · {MainWindow.Timeframes.FirstOrDefault(frame => frame.Wire == TargetTimeframe).Label ?? TargetTimeframe}";
        ToolTipService.SetToolTip(_targetLabel, TargetSymbol is null ? "Open a chart to apply a script" : "Scripts apply to this chart");
        if (manager is null)
        {
            _chartCount.Text = "";
            _onChart.Children.Add(new Border { Padding = new Thickness(12, 8, 12, 10), Child = ClassicUi.Body("Open a chart to apply a script.") });
            SyncActions();
            return;
        }
        // An edited instance that was removed from the chart is forgotten, so the next press adds
        // a new script rather than updating a missing one.
        if (_editing is not null && !manager.Applied.Contains(_editing))
        {
            _editing = null;
        }
        // Only instances of type "script" are listed. Other indicators on the same chart are left
        // out.
        var scripts = manager.Applied.Where(indicator => indicator.Type == "script").ToArray();
        _chartCount.Text = scripts.Length == 0 ? "" : scripts.Length.ToString();
        foreach (var instance in scripts)
        {
            var grid = new Grid
            {
                ColumnSpacing = 4,
                Padding = new Thickness(12, 5, 6, 5),
                BorderBrush = ClassicUi.Brush("MxDivider"),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel text = new() { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
            // The instance being edited is drawn as primary text, and hidden instances use the
            // tertiary tone.
            text.Children.Add(ClassicUi.Text(manager.Label(instance), 12, primary: ReferenceEquals(instance, _editing), tone: instance.Visible ? "MxPrimaryText" : "MxTertiaryText", wrap: false));
            // A status from the terminal takes precedence over the "Open in the editor" caption.
            if (_terminal.ScriptStatus(_chartWindow, instance.EngineId) is { } status)
            {
                text.Children.Add(ClassicUi.Caption(status));
            }
            else if (ReferenceEquals(instance, _editing))
            {
                text.Children.Add(ClassicUi.Caption("Open in the editor"));
            }
            grid.Children.Add(text);
            StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
            // These row actions address the instance by LocalId. The manager's Changed event then
            // triggers RefreshOnChart, which redraws this list.
            actions.Children.Add(ClassicUi.RowAction("Edit", () => Edit(instance)));
            actions.Children.Add(ClassicUi.RowAction(instance.Visible ? "Hide" : "Show", () => manager.ToggleVisible(instance.LocalId)));
            actions.Children.Add(ClassicUi.RowAction("Remove", () => manager.Remove(instance.LocalId), "MxLoss"));
            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);
            _onChart.Children.Add(grid);
        }
        if (scripts.Length == 0)
        {
            _onChart.Children.Add(new Border { Padding = new Thickness(12, 8, 12, 10), Child = ClassicUi.Body("No scripts on this chart yet.") });
        }
        SyncActions();
    }

    private void OnTerminalChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Session changes matter only once the Generate page exists, because its buttons depend on
        // CanLoadContent.
        if (_generationPage is not null &&
            args.PropertyName is nameof(TerminalState.SessionStatus) or nameof(TerminalState.IsConnectedForTrading))
        {
            SyncGenerationActions();
        }
        // Symbol and timeframe changes move the target only when no chart window pins it.
        if (_chartWindow is null && args.PropertyName is nameof(TerminalState.SelectedSymbolId) or nameof(TerminalState.TimeframeWire))
        {
            RefreshOnChart();
        }
    }

    /// Edit every input as its declared type, validating before the edited
    /// values are kept.
    private async Task EditInputsAsync()
    {
        var report = _report;
        // Inputs are edited only against a report that matches the current text, since input keys
        // and types come from that report.
        if (report is null || _reportSource != Source())
        {
            return;
        }
        StackPanel panel = new() { Spacing = 6, MinWidth = 380 };
        // Maps each input key to a reader closure. The readers run only when the dialog's primary
        // button is clicked, so parse errors surface at that moment.
        var controls = new Dictionary<string, Func<JsonNode?>>();
        string? group = null;
        // A key declared more than once keeps its first declaration.
        foreach (var input in report.Inputs.DistinctBy(item => item.Key))
        {
            // A section title appears whenever a non-empty group differs from the last one.
            // Ungrouped inputs do not reset the group, so groups A, none, A produce a single
            // title.
            if (!string.IsNullOrEmpty(input.Group) && group != input.Group)
            {
                panel.Children.Add(ClassicUi.SectionTitle(input.Group, ""));
                group = input.Group;
            }
            // Starts from the edited value when one exists, otherwise from the declared default.
            var initial = _values[input.Key] ?? input.Default;
            FrameworkElement control;
            if (input.Type == "bool")
            {
                var flag = new CheckBox { IsChecked = initial?.GetValue<bool>() ?? false, MinWidth = 0 };
                controls[input.Key] = () => JsonValue.Create(flag.IsChecked == true);
                control = flag;
            }
            else if (input.Options is { Length: > 0 } options)
            {
                var choice = ClassicUi.Combo();
                choice.ItemsSource = options.Select(option => option.ToString()).ToArray();
                choice.SelectedIndex = Math.Max(0, Array.FindIndex(options, option => JsonNode.DeepEquals(option, initial)));
                controls[input.Key] = () => choice.SelectedIndex < 0 ? initial?.DeepClone() : options[choice.SelectedIndex].DeepClone();
                control = choice;
            }
            else
            {
                // Free-text inputs are parsed by ParseInput on apply. Only text_area inputs accept
                // newlines.
                var field = ClassicUi.Input(initial?.ToString() ?? "");
                field.AcceptsReturn = input.Type == "text_area";
                controls[input.Key] = () => ParseInput(input, field.Text);
                control = field;
            }
            if (!string.IsNullOrEmpty(input.Tooltip))
            {
                ToolTipService.SetToolTip(control, input.Tooltip);
            }
            panel.Children.Add(ClassicUi.FieldRow(input.Label, control, 150));
        }
        var status = ClassicUi.Text("", 12, primary: false, tone: "MxLoss", wrap: true);
        panel.Children.Add(status);
        var dialog = Dialog("Inputs", new ScrollViewer { Content = panel, MaxHeight = 440 }, "Apply inputs");
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // A fresh object is filled and only then assigned, so a failed parse leaves the
            // earlier values untouched. Readers that return null are skipped.
            try
            {
                var values = new JsonObject();
                foreach (var (key, read) in controls)
                {
                    var node = read();
                    if (node is not null)
                    {
                        values[key] = node;
                    }
                }
                _values = values;
            }
            catch (FormatException error)
            {
                // Cancelling keeps the dialog open with the parse message under the fields.
                args.Cancel = true;
                status.Text = error.Message;
            }
        };
        // Changed inputs are pushed at once only for an instance already on the chart. For a
        // script not yet added they wait for the next Add.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && _editing is not null)
        {
            await ApplyScriptAsync();
        }
    }

    /// Convert an edited value, or refuse: an int or time input must be a
    /// whole number, a float or price input a JSON number.
    private static JsonNode ParseInput(ScriptInput input, string text)
    {
        // NumberStyles.Integer with the invariant culture accepts a sign and surrounding spaces,
        // so " -5" parses while "1,000" and "2.5" are refused.
        if (input.Type is "int" or "time")
        {
            return long.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var value)
                    ? JsonValue.Create(value)
                    : throw new FormatException($"Enter a whole number for {input.Label}.");
        }
        if (input.Type is "float" or "price")
        {
            try
            {
                // Float input is parsed as JSON, so "1.5" and "1e3" pass, while "1,5" or a quoted
                // string do not. The number node is returned as parsed.
                if (JsonNode.Parse(text) is JsonValue number && number.GetValueKind() == JsonValueKind.Number)
                {
                    return number;
                }
            }
            catch (JsonException)
            {
            }
            throw new FormatException($"Enter a number for {input.Label}.");
        }
        // Any other input type is kept as the raw text.
        return JsonValue.Create(text)!;
    }

    /// Apply suggested renames on their reported lines, then check again.
    private void FixNames(IEnumerable<ScriptUnsupported> fixes)
    {
        // Line numbers in the report refer to _reportSource, so renames are applied only while the
        // editor still holds that exact text.
        if (_reportSource != Source())
        {
            return;
        }
        var lines = _reportSource.Split('\n');
        // Fixes with a line outside the text or without a suggestion are skipped.
        foreach (var fix in fixes.Where(item => item.Line > 0 && item.Line <= lines.Length && !string.IsNullOrEmpty(item.Suggestion)))
        {
            // The name must not follow a word character or a dot and must be followed by optional
            // spaces and "(". For name foo and suggestion bar, "x = foo (1)" becomes "x = bar
            // (1)", while "a.foo(1)" and "myfoo(1)" stay as they are.
            var callPattern = "(?<![\\w.])" + Regex.Escape(fix.Name) + "(?=\\s*\\()";
            // A match evaluator is used so the suggestion is inserted literally, and a "$" in it
            // is never read as a substitution.
            lines[fix.Line - 1] = Regex.Replace(lines[fix.Line - 1], callPattern, _ => fix.Suggestion!,
                RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
        }
        // All renames are written in one SetSource, then the script is checked again, which
        // rebuilds the problem list.
        SetSource(string.Join('\n', lines));
        _ = CheckAsync();
    }

    /// Select the character at a 1-based line and column.
    private void SelectLocation(int line, int column)
    {
        var source = Source();
        // Selects one character at the offset. At the end of the text the range is empty.
        var offset = Offset(source, line, column);
        _editor.Document.Selection.SetRange(offset, Math.Min(source.Length, offset + 1));
        _editor.Focus(FocusState.Programmatic);
    }

    private static int Offset(string source, int line, int column)
    {
        var offset = 0;
        for (var index = 1; index < line && offset < source.Length; index++)
        {
            var next = source.IndexOf('\n', offset);
            offset = next < 0 ? source.Length : next + 1;
        }
        return Math.Min(source.Length, offset + Math.Max(0, column - 1));
    }

    private void HighlightSource()
    {
        var source = Source();
        // Texts over 120,000 characters are left unstyled to keep typing responsive.
        if (source.Length > 120_000)
        {
            return;
        }
        // Set before any formatting so the TextChanged events raised by restyling are ignored.
        _formatting = true;
        try
        {
            var dark = _root.ActualTheme == ElementTheme.Dark;
            // The whole range is reset to the base colour with no underline first, so tokens and
            // underlines from earlier text do not linger.
            var whole = _editor.Document.GetRange(0, source.Length);
            whole.CharacterFormat.ForegroundColor = dark
                ? Windows.UI.Color.FromArgb(255, 0xEC, 0xED, 0xF1) : Windows.UI.Color.FromArgb(255, 0x15, 0x16, 0x1A);
            whole.CharacterFormat.Underline = UnderlineType.None;
            foreach (Match match in SyntaxTokens.Matches(source))
            {
                var color = match.Value.StartsWith("//", StringComparison.Ordinal)
                    ? (dark ? Windows.UI.Color.FromArgb(255, 0x82, 0x86, 0x8F) : Windows.UI.Color.FromArgb(255, 0x63, 0x69, 0x77))
                    : match.Value.StartsWith('"')
                        ? (dark ? Windows.UI.Color.FromArgb(255, 0xF5, 0xB3, 0x3D) : Windows.UI.Color.FromArgb(255, 0xA0, 0x5A, 0x00))
                        : (dark ? Windows.UI.Color.FromArgb(255, 0x4C, 0x9B, 0xFF) : Windows.UI.Color.FromArgb(255, 0x0A, 0x66, 0xE0));
                _editor.Document.GetRange(match.Index, match.Index + match.Length).CharacterFormat.ForegroundColor = color;
            }
            // Mark every reported location. Diagnostics are one-based for both values.
            if (_reportSource == source &&
                _report is { } report)
            {
                // Skips locations with no line and caps the marks at 80, matching the rows
                // RenderDiagnostics lists.
                foreach (var diagnostic in report.Diagnostics.Where(item => item.Line > 0).Take(80))
                {
                    var offset = Offset(source, diagnostic.Line, diagnostic.Col);
                    // An offset at the end of the text has no character to underline.
                    if (offset < source.Length)
                    {
                        _editor.Document.GetRange(offset, offset + 1).CharacterFormat.Underline = UnderlineType.Wave;
                    }
                }
            }
        }
        catch (RegexMatchTimeoutException)
        {
        }
        finally
        {
            _formatting = false;
        }
    }

    /// <summary>
    /// A plain substring test over the whole source, so a call inside a comment or string also
    /// counts.
    /// </summary>
    private static bool IsOscillator(string source) =>
        source.Contains("ta.rsi(", StringComparison.Ordinal) ||
        source.Contains("ta.stoch(", StringComparison.Ordinal) ||
        source.Contains("ta.macd(", StringComparison.Ordinal) ||
        source.Contains("ta.mfi(", StringComparison.Ordinal);

    // ---------- library

    internal sealed record SavedScript(string Name, string Source, JsonObject Inputs)
    {
        // Display-only, never serialized.
        [System.Text.Json.Serialization.JsonIgnore]
        public string? Category { get; init; }
    }

    private FrameworkElement BuildLibrary()
    {
        // The page is rebuilt on each visit to the Library tab. Examples and saved scripts are
        // therefore read from disk every time.
        StackPanel page = new() { Spacing = 8, MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        // One column layout shared by every table row.
        var columns = new GridLength[] { new(1, GridUnitType.Star), GridLength.Auto };

        var examples = ReadExamples();
        page.Children.Add(ClassicUi.SectionTitle("Examples", examples.Length > 0 ? examples.Length.ToString() : ""));
        StackPanel examplesList = new();
        foreach (var example in examples)
        {
            examplesList.Children.Add(ClassicUi.TableRow(columns, [
                ClassicUi.Text(example.Name),
                ClassicUi.RowAction("Open", () => OpenSaved(example))
            ]));
        }
        if (examples.Length == 0)
        {
            examplesList.Children.Add(ClassicUi.Caption("No examples are installed."));
        }
        page.Children.Add(examplesList);

        // An unreadable library reports the error in the status bar and shows as empty.
        var saved = ReadLibrary();
        page.Children.Add(ClassicUi.SectionTitle("My scripts", saved.Length > 0 ? saved.Length.ToString() : ""));
        var add = ClassicUi.PlainButton("Open script file…", icon: "folder-open");
        add.HorizontalAlignment = HorizontalAlignment.Left;
        // An opened file goes into the editor as an unsaved script with no inputs, named by
        // ChartScripts.NameFor. It is not added to the library until saved.
        add.Click += async (_, _) =>
        {
            var text = await PickScriptSourceAsync(_status);
            if (text is not null && !_closed)
            {
                OpenSaved(new SavedScript(ChartScripts.NameFor(text), text, new JsonObject()));
            }
        };
        page.Children.Add(add);
        StackPanel list = new();
        foreach (var item in saved)
        {
            StackPanel actions = new() { Orientation = Orientation.Horizontal };
            actions.Children.Add(ClassicUi.RowAction("Open", () => OpenSaved(item)));
            actions.Children.Add(ClassicUi.RowAction("Delete", () =>
            {
                // Deletes only when the file was readable, removing every entry with that exact
                // name. Then ShowPage rebuilds this page from disk.
                if (ReadLibraryToChange() is { } library)
                {
                    WriteLibrary(library.Where(entry => entry.Name != item.Name).ToArray());
                }
                ShowPage();
            }, "MxLoss"));
            list.Children.Add(ClassicUi.TableRow(columns, [ClassicUi.Text(item.Name, 12, primary: true), actions]));
        }
        if (saved.Length == 0)
        {
            list.Children.Add(ClassicUi.Body("Save a script from the editor to keep it here."));
        }
        page.Children.Add(list);

        // GroupBy keeps first-appearance order, so categories appear in the order
        // LoadBuiltInStudies sorted them.
        foreach (var group in BuiltInStudies.GroupBy(study => study.Category))
        {
            page.Children.Add(ClassicUi.SectionTitle(group.Key, group.Count().ToString()));
            foreach (var study in group)
            {
                page.Children.Add(ClassicUi.TableRow(columns, [
                    ClassicUi.Text(study.Name), ClassicUi.RowAction("Open", () => OpenSaved(study))
                ]));
            }
        }

        page.Children.Add(ClassicUi.SectionTitle("Settings", ""));
        // Pre-filled with the terminal's current time zone, with an example IANA name as
        // placeholder.
        var timeZoneField = ClassicUi.Input(_terminal.ScriptTimeZone, "America/New_York");
        var timeZoneSave = ClassicUi.PlainButton("Save", () =>
        {
            try
            {
                _terminal.SaveScriptTimeZone(timeZoneField.Text.Trim());
                _status.Text = "Exchange time zone saved.";
            }
            catch (Exception error) when (error is TimeZoneNotFoundException or InvalidTimeZoneException or IOException or UnauthorizedAccessException)
            {
                _status.Text = "Choose a valid IANA time zone.";
            }
        }, icon: "");
        var timeZoneRow = ClassicUi.FieldRow("Exchange time zone", timeZoneField, 140, timeZoneSave);
        timeZoneRow.Width = 520; timeZoneRow.HorizontalAlignment = HorizontalAlignment.Left;
        page.Children.Add(timeZoneRow);
        page.Children.Add(ClassicUi.Caption("IANA name. Sessions, hour, dayofweek and daily bars follow it."));
        return ClassicUi.Scroll(ClassicUi.Column(page, 760), new Thickness(24, 14, 24, 18));
    }

    /// Open a saved script in the editor for revision, replacing the
    /// previous inputs with its own instead of carrying them onto different source.
    private void OpenSaved(SavedScript item)
    {
        // A saved script always opens as a new Add. Its inputs are cloned so editing them cannot
        // alter the shared library object.
        _editing = null;
        _values = (JsonObject)item.Inputs.DeepClone();
        _tabs.SelectedItem = _tabs.Items[0];
        SetSource(item.Source);
        _ = CheckAsync();
    }

    private async Task SaveToLibraryAsync()
    {
        var source = Source();
        // Empty text is not saved.
        if (source.Length == 0)
        {
            return;
        }
        // The suggested name comes from ChartScripts.NameFor and is capped at 80 characters.
        TextBox title = ClassicUi.Input(ChartScripts.NameFor(source), "");
        title.MaxLength = 80;
        var dialog = Dialog("Save to library", ClassicUi.FieldRow("Script name", title), "Save");
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        var name = title.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        // An unreadable library aborts the save, so the file is not replaced by a list holding
        // only the new script.
        if (ReadLibraryToChange() is not { } saved)
        {
            return;
        }
        // A save replaces any entry with the same name, ignoring case, and adds the new entry at
        // the end.
        var library = saved.Where(item => !item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        library.Add(new SavedScript(name, source, (JsonObject)_values.DeepClone()));
        WriteLibrary(library);
    }

    private async Task<string?> PickScriptSourceAsync(TextBlock status)
    {
        FileOpenPicker picker = new();
        foreach (var extension in new[] { ".pine", ".mscript", ".txt" })
        {
            picker.FileTypeFilter.Add(extension);
        }
        // A WinUI desktop window must hand its handle to the picker before the picker can be
        // shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        try
        {
            var file = await picker.PickSingleFileAsync();
            if (file is null)
            {
                return null;
            }
            var properties = await file.GetBasicPropertiesAsync();
            // The size is checked before reading, so files over ChartScripts.MaximumSourceBytes
            // are never loaded.
            if (properties.Size > ChartScripts.MaximumSourceBytes)
            {
                status.Text = "The selected file exceeds the MScript source limit.";
                return null;
            }
            return await Windows.Storage.FileIO.ReadTextAsync(file);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or COMException)
        {
            // The status block is passed in, so the Attach dialog can show this message in its own
            // field.
            status.Text = "The selected script file could not be read.";
            return null;
        }
    }

    private async Task AttachLibraryAsync()
    {
        TextBox path = ClassicUi.Input("", "Owner/Library/1");
        TextBox source = new() { AcceptsReturn = true, Height = 200 };
        ClassicUi.CodeSurface(source);
        source.FontSize = 12;
        TextBlock status = ClassicUi.Text("", 12, primary: false, tone: "MxLoss", wrap: true);
        var openFile = ClassicUi.PlainButton("Open file…", icon: "folder-open");
        openFile.Click += async (_, _) =>
        {
            // The file text replaces whatever was pasted into the source box.
            var text = await PickScriptSourceAsync(status);
            if (text is not null)
            {
                source.Text = text;
            }
        };
        StackPanel panel = new() { Spacing = 8, MinWidth = 440 };
        panel.Children.Add(ClassicUi.FieldRow("Import path", path, 96, openFile));
        panel.Children.Add(new Border { Child = source, BorderBrush = ClassicUi.Brush("MxDivider"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5) });
        panel.Children.Add(ClassicUi.Caption("Paste the library source, or open its file."));
        panel.Children.Add(status);
        var dialog = Dialog("Attach library", panel, "Attach library");
        string? combined = null;
        // The combined source is built inside the click handler so a FormatException can cancel
        // the close and show its message in the dialog.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            try
            {
                // Uses the editor text at click time, together with the trimmed import path and
                // the library source.
                combined = ChartScripts.SetLibrary(Source(), path.Text.Trim(), source.Text);
            }
            catch (FormatException error)
            {
                args.Cancel = true;
                status.Text = error.Message;
            }
        };
        // combined is set only after a successful SetLibrary, so a dismissed dialog leaves the
        // editor alone.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && combined is not null)
        {
            SetSource(combined);
            await CheckAsync();
        }
    }

    private void RefreshAttachments()
    {
        _attachments.Children.Clear();
        // Rows are derived by parsing the current editor text, one per distinct path.
        foreach (var library in ChartScripts.AttachedLibraries(Source()).DistinctBy(item => item.Path))
        {
            Grid grid = new() { ColumnSpacing = 4, Padding = new Thickness(12, 4, 6, 4), BorderBrush = ClassicUi.Brush("MxDivider"), BorderThickness = new Thickness(0, 0, 0, 1) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(ClassicUi.Text(library.Path));
            var detach = ClassicUi.RowAction("Detach", () =>
            {
                try
                {
                    // Passing null as the library source asks SetLibrary to remove that
                    // attachment. A FormatException keeps the text and shows the message.
                    SetSource(ChartScripts.SetLibrary(Source(), library.Path, null));
                    _ = CheckAsync();
                }
                catch (FormatException error)
                {
                    _status.Text = error.Message;
                }
            });
            Grid.SetColumn(detach, 1);
            grid.Children.Add(detach);
            _attachments.Children.Add(grid);
        }
        if (_attachments.Children.Count == 0)
        {
            _attachments.Children.Add(new Border { Padding = new Thickness(12, 8, 12, 10), Child = ClassicUi.Body("Scripts that import a library list it here.") });
        }
    }

    /// <summary>
    /// Errors go to the status bar. A missing and an unreadable file both yield an empty list.
    /// </summary>
    private SavedScript[] ReadLibrary() => ReadLibrary(_libraryPath, message => _status.Text = message);

    /// Null when the library file exists but can't be read, so a save or delete leaves it as it is
    /// instead of writing over the scripts it holds.
    private SavedScript[]? ReadLibraryToChange()
    {
        // ReadLibrary returns an empty array both when the file is missing and when it fails, so
        // the callback's flag is the only way to tell the two apart.
        var unreadable = false;
        var library = ReadLibrary(_libraryPath, message => { _status.Text = message; unreadable = true; });
        return unreadable ? null : library;
    }

    /// Bundled studies, one folder per category: Smart Money Concepts first,
    /// then the other categories and names alphabetically.
    private static SavedScript[] LoadBuiltInStudies()
    {
        // Runs once per process, from the static initializer of BuiltInStudies.
        var root = Path.Combine(AppContext.BaseDirectory, "CommunityScripts");
        if (!Directory.Exists(root))
        {
            return [];
        }
        var studies = new List<SavedScript>();
        // Only one level of subfolders is read. Each folder name becomes the category, and files
        // directly under the root are ignored.
        foreach (var directory in Directory.GetDirectories(root))
        {
            foreach (var file in Directory.GetFiles(directory, "*.pine"))
            {
                var source = File.ReadAllText(file);
                studies.Add(new SavedScript(ChartScripts.NameFor(source), source, new JsonObject()) { Category = Path.GetFileName(directory) });
            }
        }
        // Sorting by a descending boolean puts the Smart Money Concepts category first. Everything
        // else follows by category and then by name, both ignoring case.
        return studies
            .OrderByDescending(study => study.Category == "Smart Money Concepts")
            .ThenBy(study => study.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(study => study.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// Installed examples, ordered by file name; two demos get a descriptive
    /// name. Read from disk on each call.
    internal static SavedScript[] ReadExamples()
    {
        var directory = Path.Combine(AppContext.BaseDirectory, "MScriptExamples");
        if (!Directory.Exists(directory))
        {
            return [];
        }
        // Sorted by full path, ignoring case. Within one folder that is file name order.
        return Directory.GetFiles(directory, "*.pine")
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(path =>
            {
                var source = File.ReadAllText(path);
                var name = Path.GetFileName(path) switch
                {
                    "demo_colors.pine" => "Colors, Shapes & Labels",
                    "demo_dashboard.pine" => "Dashboard & Tables",
                    _ => ChartScripts.NameFor(source)
                };
                return new SavedScript(name, source, new JsonObject());
            })
            .ToArray();
    }

    internal static SavedScript[] ReadLibrary(string path, Action<string> showError)
    {
        try
        {
            // A missing file is an empty library without an error, and a JSON null is also treated
            // as empty.
            return !File.Exists(path)
                ? []
                : JsonSerializer.Deserialize<SavedScript[]>(File.ReadAllText(path)) ?? [];
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            // Reports through the callback and returns empty, so ReadLibraryToChange can refuse to
            // write.
            showError("The script library could not be read.");
            return [];
        }
    }

    private void WriteLibrary(IEnumerable<SavedScript> items)
    {
        try
        {
            // Writing to a .tmp file and then moving it over the target means a failed write never
            // replaces the existing library with partial data.
            File.WriteAllText(_libraryPath + ".tmp", JsonSerializer.Serialize(items));
            File.Move(_libraryPath + ".tmp", _libraryPath, overwrite: true);
            // Lets the terminal's navigator pick up the changed list of saved scripts.
            _terminal.RefreshNavigatorScripts();
            _status.Text = "Script library saved.";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _status.Text = "The script library could not be saved.";
        }
    }

    /// <summary>
    /// A ContentDialog must be given the window's XamlRoot to show. Copying the theme makes it
    /// match this window.
    /// </summary>
    private ContentDialog Dialog(string title, object content, string action) => new()
    {
        XamlRoot = _root.XamlRoot,
        RequestedTheme = _root.ActualTheme,
        Title = title,
        DefaultButton = ContentDialogButton.Primary,
        Content = content,
        PrimaryButtonText = action,
        CloseButtonText = "Cancel"
    };

    /// Every built-in name, with one signature each, for the completion box.
    private string[] BuiltinVocabulary() => _builtinVocabulary ??= ChartScripts.Builtins()
        .Select(item => item.Kind is "variable" or "constant" ? item.Name
            : item.Name + "(" + string.Join(", ", item.Params ?? []) + ")")
        .ToArray();

    /// Sylerex AI on the desktop: describe a script in plain language or repair the current one; the engine
    /// checks each candidate. Nothing reaches a chart here; the result lands in the editor, where the
    /// existing check and add path owns the rest.
    private Grid BuildGenerationPage()
    {
        // The page is built only once, so its Click and TextChanged handlers are never attached
        // twice. Later visits just resync the buttons.
        if (_generationPage is not null)
        {
            SyncGenerationActions();
            return _generationPage;
        }
        Grid page = new();
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        page.ColumnDefinitions.Add(new ColumnDefinition());

        StackPanel form = new() { Spacing = 10, Padding = new Thickness(18, 16, 18, 16) };
        StackPanel heading = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        heading.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
        {
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform,
            Fill = ClassicUi.Brush("MxProfit"),
            VerticalAlignment = VerticalAlignment.Center,
            Data = (Geometry)Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(Geometry), "M8,1 L9.5,5.6 L14,7 L9.5,8.4 L8,13 L6.5,8.4 L2,7 L6.5,5.6 Z")
        });
        TextBlock wordmark = ClassicUi.Text("Generate with Sylerex AI", 15, primary: true);
        wordmark.Foreground = new Microsoft.UI.Xaml.Media.LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(1, 0),
            GradientStops =
            {
                new GradientStop { Color = Windows.UI.Color.FromArgb(255, 0x4C, 0x9B, 0xFF), Offset = 0 },
                new GradientStop { Color = Windows.UI.Color.FromArgb(255, 0x9A, 0x71, 0xFF), Offset = 1 }
            }
        };
        heading.Children.Add(wordmark);
        form.Children.Add(heading);
        form.Children.Add(ClassicUi.Body("Describe the indicator in plain words. Sylerex AI writes MScript, the engine checks it, and nothing reaches a chart until you open it in the editor and add it."));
        form.Children.Add(ClassicUi.Text("Describe the indicator", 12, primary: false, tone: "MxSecondaryText"));
        form.Children.Add(_description);
        // Generate is enabled only while the description has non-blank text.
        _description.TextChanged += (_, _) => SyncGenerationActions();
        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Generate sends a describe request from the text. The repair button sends the editor's
        // current script instead.
        _generate.Click += async (_, _) => await GenerateCandidateAsync(false);
        _fix.Click += async (_, _) => await GenerateCandidateAsync(true);
        ToolTipService.SetToolTip(_fix, "Send the editor's script and its problems for a repair");
        actions.Children.Add(_generate);
        actions.Children.Add(_fix);
        form.Children.Add(actions);
        form.Children.Add(_generationStatus);
        form.Children.Add(ClassicUi.Caption("Target chart: " + (TargetSymbol ?? "none") + " · up to three repair rounds"));
        Border formPane = new() { Child = ClassicUi.Scroll(form), Background = ClassicUi.Brush("MxPanel"), BorderBrush = ClassicUi.Brush("MxDivider"), BorderThickness = new Thickness(0, 0, 1, 0) };
        page.Children.Add(formPane);

        // The candidate opens as a new, unattached script with no inputs and is checked right
        // away.
        _reviewCandidate.Click += (_, _) =>
        {
            _editing = null;
            _values = new JsonObject();
            _tabs.SelectedItem = _tabs.Items[0];
            SetSource(_candidateText.Text);
            _ = CheckAsync();
        };
        Grid output = new();
        output.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        output.RowDefinitions.Add(new RowDefinition());
        output.Children.Add(ClassicUi.PaneHeader("Candidate", "read-only", _reviewCandidate));
        ClassicUi.CodeSurface(_candidateText);
        _candidateText.PlaceholderText = "The generated script appears here.";
        Grid.SetRow(_candidateText, 1);
        output.Children.Add(_candidateText);
        Grid.SetColumn(output, 1);
        page.Children.Add(output);
        _generationPage = page;
        SyncGenerationActions();
        return page;
    }

    private void SyncGenerationActions()
    {
        // Both request buttons need content loading allowed by the terminal and no request in
        // flight.
        var ready = !_generating && _terminal.State.CanLoadContent;
        _generate.IsEnabled = ready && !string.IsNullOrWhiteSpace(_description.Text);
        _fix.IsEnabled = ready && Source().Length > 0;
        _reviewCandidate.IsEnabled = !_generating && _candidateText.Text.Length > 0;
        // The connect hint is set when loading is not allowed and cleared only if it is still that
        // exact text, so other generation messages survive.
        if (!_terminal.State.CanLoadContent && !_generating)
        {
            _generationStatus.Text = "Connect to a broker to generate MScript.";
        }
        else if (_generationStatus.Text == "Connect to a broker to generate MScript.")
        {
            _generationStatus.Text = "";
        }
    }

    private async Task GenerateCandidateAsync(bool fix)
    {
        // Requests never overlap, and none is sent while content loading is not allowed.
        if (_generating || !_terminal.State.CanLoadContent)
        {
            return;
        }
        // Capture the request before the first await. Edits made while the
        // model or engine runs remain in the editor for a later request.
        var description = _description.Text.Trim();
        // A describe request starts with empty source, so round 1 carries only the description.
        var source = fix ? Source() : "";
        var symbol = TargetSymbol ?? "";
        // The target timeframe is converted by ChartScripts.PineTimeframe before it is sent.
        var timeframe = ChartScripts.PineTimeframe(TargetTimeframe);
        // AI repair accepts at most 100,000 UTF-8 bytes.
        if (fix && Encoding.UTF8.GetByteCount(source) > 100_000)
        {
            _generationStatus.Text = "AI repair accepts scripts up to 100,000 UTF-8 bytes.";
            return;
        }
        _generating = true;
        // The previous candidate is cleared, so an early failure does not leave an old result
        // beside the new status.
        _candidateText.Text = "";
        SyncGenerationActions();
        try
        {
            // For a describe request the report stays null in round 1, so the request carries an
            // empty verdict and no diagnostics.
            ScriptCompileReport? report = null;
            if (fix)
            {
                // Compile the captured source once; each later round compiles
                // the candidate it returned.
                report = await Task.Run(() => ChartScripts.Compile(source), _closing.Token);
            }
            // Offer built-ins without strategy calls, and drawing calls only
            // when the request mentions them.
            var includeDrawings = description.Contains("draw", StringComparison.OrdinalIgnoreCase)
                || description.Contains("label", StringComparison.OrdinalIgnoreCase)
                || description.Contains("table", StringComparison.OrdinalIgnoreCase)
                || source.Contains("line.new", StringComparison.Ordinal);
            // Words starting with "strategy" are always left out. Drawing built-ins are added only
            // for requests such as "a label on each cross", or for a source already using
            // line.new.
            var words = BuiltinVocabulary()
                .Where(word => !word.StartsWith("strategy", StringComparison.Ordinal)
                    && (includeDrawings || !IsDrawingBuiltin(word)))
                .ToArray();
            // Up to three rounds. Round 1 is a describe request unless repairing, and each later
            // round sends the previous candidate back as a fix request with its verdict and
            // diagnostics.
            for (var round = 1; round <= 3 && !_closed; round++)
            {
                _generationStatus.Text = round == 1
                    ? "Writing MScript…"
                    : $"Repairing the candidate · round {round} of 3…";
                GenerateScript request = new()
                {
                    Task = round == 1 && !fix ? "describe" : "fix",
                    Description = description,
                    Source = source,
                    Verdict = report?.Verdict ?? "",
                    Round = round,
                    Symbol = symbol,
                    Timeframe = timeframe,
                    Locale = System.Globalization.CultureInfo.CurrentUICulture.Name
                };
                request.Builtins.AddRange(words);
                if (report is not null)
                {
                    // Diagnostics go out as "line:col message" strings, at most 60 of them.
                    request.Diagnostics.AddRange(report.Diagnostics.Select(issue => $"{issue.Line}:{issue.Col} {issue.Message}").Take(60));
                }
                var result = await _terminal.State.GenerateScriptAsync(request, _closing.Token);
                if (_closed)
                {
                    return;
                }
                // A failure or an empty result ends the request with a message. A candidate shown
                // by an earlier round stays in the text box.
                if (result.Failure != GenerateScriptResult.Types.Failure.None || result.Source.Length == 0)
                {
                    _generationStatus.Text = result.Failure switch
                    {
                        GenerateScriptResult.Types.Failure.Unavailable => "MScript generation is unavailable for this session.",
                        GenerateScriptResult.Types.Failure.RateLimited => "Too many MScript requests. Try again later.",
                        GenerateScriptResult.Types.Failure.Refused => "Sylerex AI declined the script request. Try a different description.",
                        _ => "The MScript request could not be completed."
                    };
                    return;
                }
                // The returned candidate becomes the source for the local compile and for any next
                // round.
                source = result.Source;
                report = await Task.Run(() => ChartScripts.Compile(source), _closing.Token);
                if (_closed)
                {
                    return;
                }
                // The candidate is shown after every round, so the last attempt is visible even
                // when repair rounds run out.
                _candidateText.Text = source;
                // Join the summary and the note, skipping an empty one.
                _generationStatus.Text = string.Join(" · ", new[] { report.Summary, result.Note }
                    .Where(text => text.Length > 0));
                // An ok compile with a verdict other than unrecoverable or degraded ends the loop
                // early.
                if (report.Ok && report.Verdict is not "unrecoverable" and not "degraded")
                {
                    return;
                }
                // A candidate over the repair limit cannot be sent back.
                if (Encoding.UTF8.GetByteCount(source) > 100_000)
                {
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (JsonException)
        {
            if (!_closed)
            {
                _generationStatus.Text = "The engine's compile report could not be read.";
            }
        }
        finally
        {
            // Cleared in finally so a cancelled or failed request never leaves the buttons locked.
            _generating = false;
            if (!_closed)
            {
                SyncGenerationActions();
            }
        }
    }

    /// Drawing built-ins: line, label, box, table and polyline calls.
    private static bool IsDrawingBuiltin(string word) =>
        word.StartsWith("line.", StringComparison.Ordinal) ||
        word.StartsWith("label.", StringComparison.Ordinal) ||
        word.StartsWith("box.", StringComparison.Ordinal) ||
        word.StartsWith("table.", StringComparison.Ordinal) ||
        word.StartsWith("polyline.", StringComparison.Ordinal);

}
