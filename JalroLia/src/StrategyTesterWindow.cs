/*
 * Runs and shows a historical backtest of a Pine strategy for the connected broker session. The
 * left panel collects the script and every test setting, and Start packs them into one
 * BacktestSettings request handed to StrategyTestRun. Frames from TerminalState reach Receive.
 * Replies to the history probe are handled here, and all other frames go to the run, which raises
 * Status and Frame back into this window. ApplyFrame gathers bars and fills across a run and draws
 * the overview, trade list, journal, equity curve and chart markers once a report arrives. Closing
 * the window unhooks the state events and disposes the run, chart and markers.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sylerex.Desktop.V1;
using JalroLia.State;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Path = System.IO.Path;

namespace JalroLia;

/// <summary>One broker session's historical Pine strategy backtest.</summary>
internal sealed partial class StrategyTesterWindow : Window {
    /// <summary>
    /// Shared by the trade header row and the generated row template so the cells line up. The
    /// seven columns are time, side, entry ID, lots, entry, exit and profit. Entry ID takes the
    /// remaining width as the single star column, and the last four columns are right-aligned in
    /// both places.
    /// </summary>
    private static readonly GridLength[] TradeColumns = [
        new(130), new(52), new(1, GridUnitType.Star), new(64), new(96), new(96), new(96)];

    private readonly TerminalState _state;
    /// <summary>
    /// Owns the running backtest. Its Busy flag decides the status dot colour and which of Start
    /// and Stop is enabled in SetStatus.
    /// </summary>
    private readonly StrategyTestRun _run;
    private readonly SecondaryChartPane _chart;
    private readonly ClassicWindowChrome _chrome;
    /// <summary>
    /// Holds plain symbol strings, unlike the Choice combos, so Symbol reads SelectedItem directly
    /// as a string.
    /// </summary>
    private readonly ComboBox _symbol = ClassicUi.Combo();
    private readonly ComboBox _timeframe;
    private readonly CalendarDatePicker _from = DatePicker();
    private readonly CalendarDatePicker _to = DatePicker();
    private readonly TextBox _source = new() { Height = 180, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Each Choice item shows the first text and carries the second as its Tag. The Tag is the
    /// value sent in the settings and the one matched when script defaults are applied.
    /// </summary>
    private readonly ComboBox _mode = Choice(("Bar OHLC", "BAR_OHLC"), ("Open prices", "OPEN_ONLY"), ("M1 detail", "M1_DETAIL"));
    private readonly ComboBox _intrabar = Choice(("TradingView", "TRADINGVIEW"), ("MetaTrader", "METATRADER"));
    private readonly ComboBox _spreadMode = Choice(("Fixed", "FIXED"), ("Zero", "ZERO"), ("Random", "RANDOM"));
    /// <summary>
    /// The spread boxes are sent as trimmed text without parsing here, so an empty box goes out as
    /// an empty string.
    /// </summary>
    private readonly TextBox _spread = ClassicUi.Input("", "Points");
    private readonly TextBox _spreadMin = ClassicUi.Input("", "Points");
    private readonly TextBox _spreadMax = ClassicUi.Input("", "Points");
    /// <summary>
    /// Slippage, pyramiding and limit-fill ticks are the only settings parsed locally, as unsigned
    /// whole numbers, in Start.
    /// </summary>
    private readonly TextBox _slippage = ClassicUi.Input("0");
    private readonly ComboBox _commissionType = Choice(
        ("None", "NONE"), ("Percent", "PERCENT"),
        ("Cash per contract", "CASH_PER_CONTRACT"),
        ("Cash per order", "CASH_PER_ORDER"), ("Cash per lot", "CASH_PER_LOT"));
    private readonly TextBox _commission = ClassicUi.Input("", "0");
    private readonly TextBox _capital = ClassicUi.Input("10000");
    private readonly TextBox _currency = ClassicUi.Input("", "Session currency");
    private readonly ComboBox _quantityType = Choice(
        ("Contracts", "CONTRACTS"), ("Cash", "CASH"), ("Percent of equity", "PERCENT_OF_EQUITY"));
    private readonly TextBox _quantity = ClassicUi.Input("1");
    private readonly TextBox _pyramiding = ClassicUi.Input("0");
    private readonly TextBox _fillLimits = ClassicUi.Input("0");
    private readonly ComboBox _closeRule = Choice(("FIFO", "FIFO"), ("Any", "ANY"));
    private readonly CheckBox _closeOnBar = new() { Content = "Process orders on bar close", FontSize = 12 };
    private readonly TextBlock _status;
    private readonly TextBlock _availability = ClassicUi.Caption("");
    private readonly Button _start;
    private readonly Button _stop;
    /// <summary>
    /// Fills accumulated over every frame of the current run. Start clears it, and the full list
    /// goes to the chart markers when the report arrives.
    /// </summary>
    private readonly List<BacktestFill> _fills = [];
    /// <summary>
    /// Id of the latest history probe. Receive uses it to keep probe replies away from the backtest
    /// run.
    /// </summary>
    private string _probeId = "";
    /// <summary>
    /// Command id returned for the latest probe, matched in CommandFailed. Zero means SendBacktest
    /// returned no command.
    /// </summary>
    private ulong _probeCommandId;

    /// <summary>
    /// Tab order must match the pages array in BuildResults, because ShowTab shows the page whose
    /// index equals the selected tab's index.
    /// </summary>
    private readonly SelectorBar _resultTabs = ClassicWindowChrome.TabStrip("Chart", "Overview", "Trades", "Journal");
    private readonly ListView _trades = new() {
        SelectionMode = ListViewSelectionMode.None,
        IsItemClickEnabled = true,
    };
    private readonly ListView _journal = new() { SelectionMode = ListViewSelectionMode.None };
    /// <summary>
    /// The equity curve is drawn against this fixed 170-pixel Height and the canvas's measured
    /// ActualWidth.
    /// </summary>
    private readonly Canvas _equity = new() { MinHeight = 170, Height = 170 };
    private readonly Grid _kpis = new() { ColumnSpacing = 1 };
    private readonly Grid _report = new() { ColumnSpacing = 24 };
    private readonly TextBlock _tradeCount = ClassicUi.Caption("");
    private readonly TextBlock _journalCount = ClassicUi.Caption("");
    private readonly FrameworkElement _overviewEmpty = ClassicUi.EmptyState(
        "No results yet", "Choose a strategy and a date range, then press Start. " +
        "The report, equity curve and trade list appear here.", null, "flask");
    private readonly TextBlock _chartHint = ClassicUi.Text(
        "Run a backtest to see its trades on the chart.", 12, false, "MxTertiaryText", false);
    /// <summary>
    /// Equity points from the last report, kept so RenderEquity can redraw when the canvas is
    /// resized.
    /// </summary>
    private IReadOnlyList<BacktestEquityPoint> _equityValues = [];
    private HistoricalTradeMarkers? _markers;
    /// <summary>
    /// Stays null until BuildResults runs, so ClearResults and ShowReport check it before toggling
    /// visibility.
    /// </summary>
    private ScrollViewer? _overviewScroll;

    // The chart follows the window's actual theme.
    private bool _chartDark = true;

    /// <summary>
    /// Order matters here. _run must exist before _stop, whose click handler binds to _run.Stop.
    /// _chart and _chrome must exist before BuildResults uses them. The event hooks and the final
    /// SetStatus come last, after _start and _stop exist, because SetStatus changes both buttons.
    /// </summary>
    internal StrategyTesterWindow(
        TerminalState state, string symbol, string timeframe,
        string? stateDirectory = null) {
        _state = state;
        _run = new(state);
        _chrome = new(this, "Strategy Tester", "flask");
        _status = _chrome.Status;
        _start = ClassicUi.AccentButton("Start", Start, "player-play");
        _start.HorizontalAlignment = HorizontalAlignment.Stretch;
        _start.Height = 30;
        _stop = ClassicUi.PlainButton("Stop", _run.Stop, "player-stop");
        _stop.Height = 30;
        _stop.IsEnabled = false;
        AppWindow.Resize(new SizeInt32(1280, 820)); // a chart is never tiny, and the settings are tall
        // Quick-trade symbols are deduplicated. The requested symbol is appended when it is
        // missing, so it can always be selected.
        foreach (var item in state.QuickTradeSymbols.Distinct()) {
            _symbol.Items.Add(item);
        }
        if (!_symbol.Items.Contains(symbol)) {
            _symbol.Items.Add(symbol);
        }
        _symbol.SelectedItem = symbol;
        _timeframe = HistoricalChartInputs.Timeframes(timeframe);
        // The header is cleared because FieldRow in BuildSettings already supplies the "Timeframe"
        // label.
        _timeframe.Header = null;
        _timeframe.FontSize = 12;
        _timeframe.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The default range covers the last 90 UTC days through today.
        _from.Date = DateTimeOffset.UtcNow.AddDays(-90).Date;
        _to.Date = DateTimeOffset.UtcNow.Date;
        ClassicUi.CodeSurface(_source);
        _source.FontSize = 12;
        _source.PlaceholderText = "//@version=5\nstrategy(\"My strategy\")\n…";
        // The chart gets a fresh Guid. Its Appearance callback runs on each ApplyAppearance. It
        // reads _chartDark at that moment, sets the engine's dark flag, then applies each
        // ChartColors field from its dark or light value.
        _chart = new(new(Guid.NewGuid(), symbol, timeframe), false, false, null) {
            Appearance = engine => {
                ChartEngineInterop.mfx_engine_set_theme_dark(engine, _chartDark);
                foreach (ChartColors.Field f in ChartColors.Fields) {
                    f.Apply(engine, _chartDark ? f.Dark : f.Light);
                }
            }
        };

        // Left column: every input the Strategy Tester exposes.
        Grid content = new();
        // The settings column is fixed at 340 pixels, and the results take the rest of the width.
        content.ColumnDefinitions.Add(new() { Width = new(340) });
        content.ColumnDefinitions.Add(new());
        content.Children.Add(BuildSettings(stateDirectory));
        Grid results = BuildResults();
        Grid.SetColumn(results, 1);
        content.Children.Add(results);
        _chrome.Body.Child = content;
        _chrome.StatusRight.Children.Add(ClassicUi.Caption("Dates are UTC · broker history"));
        // The theme is read both on Loaded and on every later theme change, so the chart palette
        // tracks the window.
        _chrome.Root.ActualThemeChanged += (_, _) => FollowWindowTheme();
        _chrome.Root.Loaded += (_, _) => FollowWindowTheme();
        _run.Status += SetStatus;
        _run.Frame += ApplyFrame;
        // Every strategy frame from the session passes through Receive, which separates probe
        // replies from run frames.
        _state.StrategyFrame += Receive;
        _state.HistoricalCommandFailed += CommandFailed;
        // Session property changes can close the window or refresh the Start button state.
        _state.PropertyChanged += SessionChanged;
        Closed += OnClosed;
        // Besides the message, this first call sets the status dot and the enabled state of Start
        // and Stop.
        SetStatus("Choose or paste a strategy, then select a date range.");
    }

    private FrameworkElement BuildSettings(string? stateDirectory) {
        StackPanel root = new() { Spacing = 7, Padding = new(14, 8, 14, 14) };
        root.Children.Add(ClassicUi.SectionTitle("Test"));
        root.Children.Add(ClassicUi.FieldRow("Symbol", _symbol));
        root.Children.Add(ClassicUi.FieldRow("Timeframe", _timeframe));
        root.Children.Add(ClassicUi.FieldRow("From", _from));
        root.Children.Add(ClassicUi.FieldRow("Through", _to));
        StackPanel availability = new() { Spacing = 2, Margin = new(122, 0, 0, 0) };
        // Sends a probe. The answer is written into _availability later by Receive or
        // CommandFailed.
        Button checkHistory = ClassicUi.ToolButton("history", "Check available history", Probe, null);
        checkHistory.HorizontalAlignment = HorizontalAlignment.Left;
        checkHistory.Margin = new(-6, 0, 0, 0);
        availability.Children.Add(checkHistory);
        _availability.TextWrapping = TextWrapping.WrapWholeWords;
        availability.Children.Add(_availability);
        root.Children.Add(availability);

        root.Children.Add(ClassicUi.SectionTitle("Strategy"));
        StackPanel librarySources = new() {
            Orientation = Orientation.Horizontal, Spacing = 2, Margin = new(-6, 0, 0, 0)
        };
        librarySources.Children.Add(ClassicUi.ToolButton("folder-open", "Open…", () => _ = OpenScript(),
            "Open a .pine or .txt file"));
        // Places two controls in equal star columns with an 8-pixel gap. It is used for the
        // minimum and maximum spread boxes.
        Grid Pair(FrameworkElement left, FrameworkElement right) {
            Grid grid = new() { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(left);
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);
            return grid;
        }
        MenuFlyout libraryMenu = new();
        // The library is read only when a state directory is given. SetStatus is passed in so read
        // problems appear in the status bar.
        if (stateDirectory != null) {
            foreach (MScriptWindow.SavedScript script in MScriptWindow.ReadLibrary(
                Path.Combine(stateDirectory, "mscript-library.json"), SetStatus)) {
                MenuFlyoutItem item = new() { Text = script.Name };
                item.Click += (_, _) => {
                    // The saved inputs are set before ApplyScriptDefaults, so the engine session
                    // there is built with them.
                    _inputsJson = script.Inputs.ToJsonString();
                    _source.Text = script.Source;
                    ApplyScriptDefaults();
                };
                libraryMenu.Items.Add(item);
            }
        }
        Style dropDown = (Style)Application.Current.Resources["MxToolDropDown"];
        // The Library drop-down appears only when at least one saved script was read. The Examples
        // drop-down below follows the same rule.
        if (libraryMenu.Items.Count > 0) {
            librarySources.Children.Add(new DropDownButton {
                Content = "Library",
                Flyout = libraryMenu,
                Style = dropDown
            });
        }
        MenuFlyout examplesMenu = new();
        // Examples are the .pine files in the StrategyExamples folder beside the application. They
        // are listed in name order, with underscores shown as spaces.
        string examples = Path.Combine(AppContext.BaseDirectory, "StrategyExamples");
        if (Directory.Exists(examples)) {
            foreach (string file in Directory.EnumerateFiles(examples, "*.pine").Order()) {
                MenuFlyoutItem item = new() { Text = Path.GetFileNameWithoutExtension(file).Replace('_', ' ') };
                // LoadScript catches I/O and access errors itself and reports them as status text.
                item.Click += async (_, _) => await LoadScript(file);
                examplesMenu.Items.Add(item);
            }
        }
        if (examplesMenu.Items.Count > 0) {
            librarySources.Children.Add(new DropDownButton {
                Content = "Examples",
                Flyout = examplesMenu,
                Style = dropDown
            });
        }
        // Re-reads the current source's strategy() declaration and overwrites the settings it
        // names.
        librarySources.Children.Add(ClassicUi.ToolButton("restore", "Use defaults", ApplyScriptDefaults,
            "Load the strategy() declaration's properties"));
        root.Children.Add(librarySources);
        root.Children.Add(new Border {
            Child = _source,
            BorderBrush = ClassicUi.Brush("MxDivider"),
            BorderThickness = new(1),
            CornerRadius = new(5)
        });

        root.Children.Add(ClassicUi.SectionTitle("Execution"));
        root.Children.Add(ClassicUi.FieldRow("Simulation", _mode));
        root.Children.Add(ClassicUi.FieldRow("Intrabar order", _intrabar));
        root.Children.Add(ClassicUi.FieldRow("Spread", _spreadMode));
        root.Children.Add(ClassicUi.FieldRow("Fixed spread", _spread));
        root.Children.Add(ClassicUi.FieldRow("Min / max spread", Pair(_spreadMin, _spreadMax)));
        root.Children.Add(ClassicUi.FieldRow("Slippage", _slippage, 112, ClassicUi.Caption("ticks")));
        root.Children.Add(ClassicUi.FieldRow("Limit fills", _fillLimits, 112, ClassicUi.Caption("ticks")));
        root.Children.Add(ClassicUi.FieldRow("", _closeOnBar));

        root.Children.Add(ClassicUi.SectionTitle("Account and sizing"));
        root.Children.Add(ClassicUi.FieldRow("Initial capital", _capital));
        root.Children.Add(ClassicUi.FieldRow("Currency", _currency));
        root.Children.Add(ClassicUi.FieldRow("Commission", _commissionType));
        root.Children.Add(ClassicUi.FieldRow("Commission value", _commission));
        root.Children.Add(ClassicUi.FieldRow("Quantity type", _quantityType));
        root.Children.Add(ClassicUi.FieldRow("Default quantity", _quantity));
        root.Children.Add(ClassicUi.FieldRow("Pyramiding", _pyramiding));
        root.Children.Add(ClassicUi.FieldRow("Close entries", _closeRule));

        // Row 0 holds the scrolling settings. The auto-height row 1 keeps Start and Stop pinned
        // below them.
        Grid panel = new() {
            Background = ClassicUi.Brush("MxPanel"),
            BorderBrush = ClassicUi.Brush("MxDivider"),
            BorderThickness = new(0, 0, 1, 0)
        };
        panel.RowDefinitions.Add(new RowDefinition());
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.Children.Add(ClassicUi.Scroll(root));
        Grid actions = new() {
            ColumnSpacing = 8,
            Padding = new(14, 10, 14, 12),
            BorderBrush = ClassicUi.Brush("MxDivider"),
            BorderThickness = new(0, 1, 0, 0)
        };
        // Start stretches across the star column, and Stop takes only the width it needs.
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.Children.Add(_start);
        Grid.SetColumn(_stop, 1);
        actions.Children.Add(_stop);
        Grid.SetRow(actions, 1);
        panel.Children.Add(actions);
        return panel;
    }

    private async Task OpenScript() {
        FileOpenPicker picker = new() { FileTypeFilter = { ".pine", ".txt" } };
        // A desktop WinUI picker has to be tied to the window handle before it can be shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        StorageFile? file = await picker.PickSingleFileAsync();
        // A cancelled picker returns null, which leaves the current source untouched.
        if (file != null)
            await LoadScript(file.Path);
    }

    private async Task LoadScript(string path) {
        try {
            // The file's byte length is checked before reading, so an oversized file is never
            // loaded into the editor.
            if (new FileInfo(path).Length > ChartScripts.MaximumSourceBytes) {
                SetStatus("The script exceeds the 5 MB source limit."); return;
            }
            _source.Text = await File.ReadAllTextAsync(path);
            // Inputs are reset to an empty object because a file on disk carries no saved input
            // values.
            _inputsJson = "{}";
            ApplyScriptDefaults();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            SetStatus("The script file could not be read.");
        }
    }

    /// <summary>
    /// Fills the settings from the script's strategy() declaration as the headless engine reports
    /// it. Names match in snake or camel case; properties the declaration leaves out keep their
    /// current values.
    /// </summary>
    private void ApplyScriptDefaults() {
        // A blank editor leaves every setting as it is.
        if (string.IsNullOrWhiteSpace(_source.Text)) return;
        // A throwaway headless engine session, built with the current host and inputs, produces
        // the report. The session and the report are disposed when the try block ends.
        try {
            using BacktestEngineSession session = new(_source.Text, Host(), _inputsJson);
            using JsonDocument report = session.Report();
            // Without a "strategy" object in the report there is nothing to apply, so the settings
            // keep their current values.
            if (!report.RootElement.TryGetProperty("strategy", out JsonElement strategy)
                || strategy.ValueKind != JsonValueKind.Object) {
                SetStatus("Choose a script with a strategy() declaration."); return;
            }
            Dictionary<string, string> declared = [];
            foreach (JsonProperty property in strategy.EnumerateObject()) {
                // Keys are normalised by dropping underscores and lowering case, so
                // default_qty_value and defaultQtyValue both become "defaultqtyvalue". String
                // values are kept as text. Numbers and booleans keep their raw JSON, so 10000
                // becomes "10000" and true becomes "true".
                declared[property.Name.Replace("_", "").ToLowerInvariant()] = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString() ?? "" : property.Value.GetRawText();
            }
            // Overwrites a box only when the declaration names that property.
            void Text(TextBox box, string name) { if (declared.TryGetValue(name, out string? value)) box.Text = value; }
            // Pine spells choices as constants: strategy.commission.cash_per_order is
            // CASH_PER_ORDER, and its "fixed" quantity is a number of contracts.
            static string Constant(string value) {
                // Takes the part after the last dot and upper-cases it. With no dot, LastIndexOf
                // gives -1, so the whole value is used. For example, "cash_per_order" becomes
                // "CASH_PER_ORDER".
                string name = value[(value.LastIndexOf('.') + 1)..].ToUpperInvariant();
                return name == "FIXED" ? "CONTRACTS" : name;
            }
            // Goes through Select, which falls back to the first choice when no Tag matches the
            // constant.
            void Pick(ComboBox box, string name) { if (declared.TryGetValue(name, out string? value)) Select(box, Constant(value)); }
            Text(_capital, "initialcapital");
            Text(_quantity, "defaultqtyvalue");
            Text(_pyramiding, "pyramiding");
            Text(_commission, "commissionvalue");
            Text(_slippage, "slippage");
            Text(_fillLimits, "backtestfilllimitsassumption");
            // A NONE currency clears the box, so the session currency placeholder applies. Any
            // other currency constant is shown as its upper-cased last segment.
            if (declared.TryGetValue("currency", out string? currency)) _currency.Text = Constant(currency) is "NONE" ? "" : Constant(currency);
            Pick(_quantityType, "defaultqtytype");
            Pick(_commissionType, "commissiontype");
            Pick(_closeRule, "closeentriesrule");
            // Only the raw JSON text "true" checks the box, and any other declared value unchecks
            // it.
            if (declared.TryGetValue("processordersonclose", out string? onClose)) _closeOnBar.IsChecked = onClose == "true";
            SetStatus("Settings loaded from the strategy() declaration.");
        }
        catch (Exception error) when (error is InvalidOperationException or JsonException) {
            SetStatus(error.Message);
        }
    }

    /// <summary>
    /// Empty when no symbol is selected.
    /// </summary>
    private string Symbol => _symbol.SelectedItem as string ?? "";
    private string Timeframe => HistoricalChartInputs.Wire(_timeframe);
    internal long ChartFrames => _chart.RenderedFrames;

    /// <summary>
    /// Describes the chart context to the engine: symbol, timeframe, the quote's price precision
    /// (-1 when no quote is known), the account currency, the theme flag and a fixed New York time
    /// zone. Both ApplyScriptDefaults and Start use it.
    /// </summary>
    private string Host() => ChartScripts.BuildHost(Symbol, Timeframe,
        _state.ChartQuote(Symbol)?.PricePrecision ?? -1, _state.AccountCurrency, _chartDark,
        null, "America/New_York").ToJsonString();

    private void Start() {
        // A run needs a trading connection and some source text, and Start is refused otherwise.
        if (!_state.IsConnectedForTrading || string.IsNullOrWhiteSpace(_source.Text)) {
            SetStatus("Connect to the broker and choose a strategy."); return;
        }
        // The limit is on UTF-8 bytes, not characters, so non-ASCII text counts more than once per
        // character.
        if (Encoding.UTF8.GetByteCount(_source.Text) > ChartScripts.MaximumSourceBytes) {
            SetStatus("The script exceeds the 5 MB source limit."); return;
        }
        // Epoch milliseconds: the start is inclusive and the end is the last millisecond of
        // the chosen day, so the selected dates span whole UTC days; the end is capped at now.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), from = HistoricalChartInputs.Utc(_from.Date, TimeSpan.Zero);
        // If From and Through are the same past day, to ends 86,399,999 ms after from, covering
        // the whole day. When Through is today, the current time caps the end.
        long to = Math.Min(now, HistoricalChartInputs.Utc(_to.Date, TimeSpan.FromDays(1)) - 1);
        // Rejects a non-positive start and any range whose end is not after its start.
        if (from <= 0 || to <= from) {
            SetStatus("Choose a historical date range with the end after the start."); return;
        }
        // NumberStyles.None accepts digits only. "5" passes, but "", " 5", "+2", "-1" and "1.5"
        // all fail.
        if (!uint.TryParse(_slippage.Text, NumberStyles.None, CultureInfo.InvariantCulture, out uint slippage)
            || !uint.TryParse(_pyramiding.Text, NumberStyles.None, CultureInfo.InvariantCulture, out uint pyramiding)
            || !uint.TryParse(_fillLimits.Text, NumberStyles.None, CultureInfo.InvariantCulture, out uint fillLimits)) {
            SetStatus("Slippage, pyramiding and limit fill ticks must be non-negative whole numbers.");
            return;
        }
        // Old fills and results are cleared first, so frames of the new run start from an empty
        // state.
        _fills.Clear();
        ClearResults();
        // The precision is refreshed for the chosen symbol, and the appearance is re-applied,
        // before new bars arrive.
        _chart.PricePrecision = _state.ChartQuote(Symbol)?.PricePrecision ?? -1;
        _chart.ApplyAppearance();
        // The random-spread seed is always 1, so each run sends the same seed. The script and host
        // go along with the settings.
        _run.Start(new BacktestSettings {
            SymbolId = Symbol, Timeframe = Timeframe, FromUnixMs = from, ToUnixMs = to,
            Mode = Value(_mode), IntrabarRule = Value(_intrabar), SpreadMode = Value(_spreadMode),
            Spread = _spread.Text.Trim(), SpreadMin = _spreadMin.Text.Trim(), SpreadMax = _spreadMax.Text.Trim(),
            SpreadSeed = 1, SlippageTicks = slippage,
            CommissionType = Value(_commissionType), CommissionValue = _commission.Text.Trim(),
            InitialCapital = _capital.Text.Trim(), AccountCurrency = _currency.Text.Trim(),
            ProcessOrdersOnClose = _closeOnBar.IsChecked == true, Pyramiding = pyramiding,
            CloseEntriesRule = Value(_closeRule), DefaultQtyType = Value(_quantityType),
            DefaultQtyValue = _quantity.Text.Trim(), FillLimitsAssumptionTicks = fillLimits
        }, _source.Text, Host(), _inputsJson);
    }

    private void Probe() {
        // A fresh id per click means only frames for the latest probe are treated as probe
        // replies.
        _probeId = Guid.NewGuid().ToString("N");
        _probeCommandId = _state.SendBacktest(new() {
            BacktestId = _probeId, Action = BacktestCommand.Types.Action.Probe,
            Settings = new() { SymbolId = Symbol, Timeframe = Timeframe }
        });
        // A zero command id means nothing was sent, so the message is final. Otherwise it waits
        // for a frame or a failure.
        _availability.Text = _probeCommandId == 0 ? "History is unavailable for this session." : "Checking broker history…";
    }

    private void Receive(BacktestFrame frame) {
        // For probe frames, PROBED shows the available range and ERROR shows the broker message.
        // Other statuses are ignored, and probe frames never reach the run.
        if (frame.BacktestId == _probeId) {
            if (frame.Status == "PROBED")
                _availability.Text = $"Available {Date(frame.AvailableFromUnixMs)} to {Date(frame.AvailableToUnixMs)} UTC";
            if (frame.Status == "ERROR")
                _availability.Text = frame.Message;
            return;
        }
        _run.Receive(frame);
    }

    private void ApplyFrame(BacktestFrame frame) {
        // A frame may carry bars, fills and a report in any mix. Bars replace the chart data and
        // hide the hint.
        if (frame.Series is { } bars) {
            _chart.ApplyHistoricalBars(bars);
            _chartHint.Visibility = Visibility.Collapsed;
        }
        if (frame.Fills.Count > 0) {
            _fills.AddRange(frame.Fills);
        }
        if (frame.Report is { } backtestReport) {
            // The report is drawn with every fill gathered so far in this run, not just this
            // frame's fills.
            ShowReport(backtestReport, _fills);
        }
    }

    private void CommandFailed(ulong commandId) {
        // A failed probe command only changes the availability text. The failure still goes to the
        // run, which decides whether the id is one of its own.
        if (_probeCommandId == commandId)
            _availability.Text = "The broker could not check historical coverage.";
        _run.CommandFailed(commandId);
    }

    private void SetStatus(string text) {
        _status.Text = text;
        // The dot is amber while a run is busy, green when connected and idle, and grey otherwise.
        // Calling this with the current text just refreshes the dot and the buttons.
        _chrome.StatusDot.Fill = ClassicUi.Brush(_run.Busy
            ? "MxPendingAmber" : _state.IsConnectedForTrading ? "MxDemoGreen" : "MxTertiaryText");
        _start.IsEnabled = !_run.Busy && _state.IsConnectedForTrading;
        _stop.IsEnabled = _run.Busy;
        ToolTipService.SetToolTip(_start, _state.IsConnectedForTrading
            ? "Run the backtest on broker history" : "Connect to a broker to run a backtest");
    }

    private void SessionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) {
        // The window closes when the session stops being commanded.
        if (args.PropertyName == nameof(TerminalState.SessionCommanded) && !_state.SessionCommanded) {
            Close();
        }
        if (args.PropertyName == nameof(TerminalState.IsConnectedForTrading)) {
            // A connection change keeps the text but re-evaluates the buttons, tooltip and dot.
            SetStatus(_status.Text);
        }
    }

    private void OnClosed(object? sender, WindowEventArgs args) {
        // Unhooks the session events so TerminalState stops calling into the closed window, then
        // disposes the run, chart and markers.
        _state.StrategyFrame -= Receive;
        _state.HistoricalCommandFailed -= CommandFailed;
        _state.PropertyChanged -= SessionChanged;
        _run.Dispose();
        _chart.Dispose();
        _markers?.Dispose();
    }

    /// <summary>
    /// Zero or negative times show as a dash instead of the epoch date.
    /// </summary>
    private static string Date(long milliseconds) => milliseconds > 0
        ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "—";

    private static CalendarDatePicker DatePicker() => new() {
        FontSize = 12,
        MinHeight = 28,
        CornerRadius = new(4),
        HorizontalAlignment = HorizontalAlignment.Stretch,
        DateFormat = "{day.integer(2)} {month.abbreviated} {year.full}"
    };

    /// <summary>
    /// Each choice becomes a ComboBoxItem tagged with its value, and the first choice starts
    /// selected.
    /// </summary>
    private static ComboBox Choice(params (string Label, string Value)[] choices) {
        ComboBox box = ClassicUi.Combo();
        foreach ((string label, string value) in choices) {
            box.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        }
        box.SelectedIndex = 0;
        return box;
    }

    /// <summary>
    /// Returns an empty string when nothing is selected or the item has no string Tag.
    /// </summary>
    private static string Value(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>
    /// FindIndex gives -1 for an unknown value, and Math.Max turns that into 0. An unrecognised
    /// constant therefore selects the first choice, such as "None" for commission.
    /// </summary>
    private static void Select(ComboBox box, string? value) => box.SelectedIndex = Math.Max(0,
        box.Items.Cast<ComboBoxItem>().ToList().FindIndex(item => item.Tag as string == value));

    /// <summary>
    /// Matches tabs by their visible text, so an unknown name changes nothing.
    /// </summary>
    internal void SelectTab(string name) {
        if (_resultTabs.Items.FirstOrDefault(item => item.Text == name) is { } tab) {
            _resultTabs.SelectedItem = tab;
        }
    }

    private Grid BuildResults() {
        _chrome.Tabs.Content = _resultTabs;
        Grid results = new();

        // Layers the chart, then a marker canvas that lets clicks through to the chart, then the
        // hint. The markers draw over the chart without blocking chart input.
        Grid chartPage = new();
        chartPage.Children.Add(_chart);
        Canvas markerLayer = new() { IsHitTestVisible = false };
        chartPage.Children.Add(markerLayer);
        _chartHint.HorizontalAlignment = HorizontalAlignment.Left;
        _chartHint.VerticalAlignment = VerticalAlignment.Top;
        _chartHint.IsHitTestVisible = false;
        chartPage.Children.Add(_chartHint);
        _markers = new(_chart, markerLayer);

        StackPanel overview = new() { Spacing = 12, Padding = new(16, 14, 16, 16) };
        overview.Children.Add(new Border {
            Child = _kpis, CornerRadius = new(6),
            BorderBrush = ClassicUi.Brush("MxDivider"), BorderThickness = new(1),
            Background = ClassicUi.Brush("MxDivider")
        });
        StackPanel equityPane = new();
        equityPane.Children.Add(ClassicUi.PaneHeader("Equity"));
        equityPane.Children.Add(new Border { Child = _equity, Padding = new(8) });
        overview.Children.Add(new Border {
            Child = equityPane, CornerRadius = new(6),
            BorderBrush = ClassicUi.Brush("MxDivider"), BorderThickness = new(1),
            Background = ClassicUi.Brush("MxPanel")
        });
        overview.Children.Add(ClassicUi.SectionTitle("Report"));
        overview.Children.Add(_report);
        // The scroll view and the empty state overlap. ClearResults and ShowReport show exactly
        // one of them.
        Grid overviewPage = new();
        _overviewScroll = ClassicUi.Scroll(overview);
        overviewPage.Children.Add(_overviewScroll);
        overviewPage.Children.Add(_overviewEmpty);

        Grid tradesPage = new();
        tradesPage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        tradesPage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        tradesPage.RowDefinitions.Add(new RowDefinition());
        // The trade count goes into the header's first child, which the cast expects to be a
        // StackPanel.
        Grid tradesHeaderContent = ClassicUi.PaneHeader("Trades");
        ((StackPanel)tradesHeaderContent.Children[0]).Children.Add(_tradeCount);
        tradesPage.Children.Add(tradesHeaderContent);
        Grid tradeHeader = ClassicUi.ColumnHeader(TradeColumns,
            "Entry time", "Side", "Entry ID", "Lots", "Entry", "Exit", "Profit");
        tradeHeader.Padding = new(12, 0, 12, 0);
        // Header cells 3 to 6 are right-aligned to match the row template, which right-aligns
        // column 3 onwards.
        foreach (int right in new[] { 3, 4, 5, 6 }) {
            ((TextBlock)tradeHeader.Children[right]).HorizontalAlignment = HorizontalAlignment.Right;
        }
        Grid.SetRow(tradeHeader, 1);
        tradesPage.Children.Add(tradeHeader);
        _trades.ItemContainerStyle = (Style)Application.Current.Resources["MxCompactListItem"];
        // Rows are built from the generated template and filled in FillTradeRow, not through
        // bindings.
        _trades.ItemTemplate = TradeTemplate();
        _trades.ContainerContentChanging += FillTradeRow; // virtualised: realise only visible rows
        Grid.SetRow(_trades, 2);
        tradesPage.Children.Add(_trades);

        Grid journalPage = new();
        journalPage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        journalPage.RowDefinitions.Add(new RowDefinition());
        Grid journalHeaderContent = ClassicUi.PaneHeader("Journal");
        ((StackPanel)journalHeaderContent.Children[0]).Children.Add(_journalCount);
        journalPage.Children.Add(journalHeaderContent);
        _journal.ItemContainerStyle = (Style)Application.Current.Resources["MxCompactListItem"];
        Grid.SetRow(_journal, 1);
        journalPage.Children.Add(_journal);

        // Page order equals tab order. ShowTab makes the page at the selected tab's index visible
        // and collapses the others, so an index of -1 hides all pages.
        FrameworkElement[] pages = [chartPage, overviewPage, tradesPage, journalPage];
        foreach (FrameworkElement page in pages) {
            results.Children.Add(page);
        }
        void ShowTab() {
            int index = _resultTabs.Items.IndexOf(_resultTabs.SelectedItem);
            for (int i = 0; i < pages.Length; i++)
                pages[i].Visibility = index == i ? Visibility.Visible : Visibility.Collapsed;
        }
        _resultTabs.SelectionChanged += (_, _) => ShowTab();
        ShowTab();
        // Coordinates depend on ActualWidth, so each resize redraws the curve.
        _equity.SizeChanged += (_, _) => RenderEquity();
        // Clicking a trade switches to the chart tab and focuses the chart on that trade's entry
        // bar.
        _trades.ItemClick += (_, click) => {
            if (click.ClickedItem is TradeListRow row) {
                _resultTabs.SelectedItem = _resultTabs.Items[0]; // show the chart tab
                _chart.FocusHistoricalBar(row.EntryBar);
            }
        };
        // Starts in the empty state, and _markers already exists here.
        ClearResults();
        return results;
    }

    private static DataTemplate TradeTemplate() {
        // Turns each width into a XAML column, with pixel widths as numbers and the star width as
        // "*". The resulting widths are 130, 52, *, 64, 96, 96 and 96.
        string columns = string.Join("", TradeColumns.Select(width =>
            $"<ColumnDefinition Width=\"{(width.IsStar ? "*" : width.Value.ToString(CultureInfo.InvariantCulture))}\"/>"));
        string cells = string.Join("", Enumerable.Range(0, TradeColumns.Length).Select(i =>
            $"<TextBlock Grid.Column=\"{i}\" FontSize=\"12\" VerticalAlignment=\"Center\" TextTrimming=\"CharacterEllipsis\"{(i >= 3 ? " HorizontalAlignment=\"Right\"" : "")}/>"));
        string xaml = $"""
            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                <Grid ColumnSpacing="10" Padding="2,0,2,0"><Grid.ColumnDefinitions>{columns}</Grid.ColumnDefinitions>{cells}</Grid>
            </DataTemplate>
            """;
        // The default XAML namespace on the root element is required for XamlReader to parse the
        // template.
        return (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(xaml);
    }

    private static void FillTradeRow(ListViewBase sender, ContainerContentChangingEventArgs args) {
        // Recycled containers and unexpected items are skipped. Otherwise the cells are taken in
        // child order, which matches the column order.
        if (args.InRecycleQueue || args.ItemContainer.ContentTemplateRoot is not Grid grid
            || args.Item is not TradeListRow row) {
            return;
        }
        TextBlock[] cells = [.. grid.Children.OfType<TextBlock>()];
        // A template with fewer than seven text cells is left blank and not indexed.
        if (cells.Length < 7) return;
        cells[0].Text = row.Time;
        cells[0].Foreground = ClassicUi.Brush("MxSecondaryText");
        cells[1].Text = row.Side;
        cells[1].Foreground = ClassicUi.Brush(row.Long ? "MxProfit" : "MxLoss");
        cells[2].Text = row.EntryId;
        cells[2].Foreground = ClassicUi.Brush("MxSecondaryText");
        cells[3].Text = row.Lots;
        cells[4].Text = row.Entry;
        cells[5].Text = row.Exit;
        // Open trades show "Open" in amber. Closed trades show the exit price in primary text.
        cells[5].Foreground = ClassicUi.Brush(row.Exit == "Open" ? "MxPendingAmber" : "MxPrimaryText");
        cells[6].Text = row.Profit;
        cells[6].Foreground = ClassicUi.Brush(Tone(row.Profit));
        // Skip(3).Take(2) touches cells 3 and 4, lots and entry price. Reused containers always
        // get their foreground set, even though these two never change colour.
        foreach (TextBlock cell in cells.Skip(3).Take(2)) cell.Foreground = ClassicUi.Brush("MxPrimaryText");
    }

    /// <summary>
    /// Resets the chart, overview, lists, counts, equity and markers to the empty state. The
    /// report's column definitions are left for ShowReport to rebuild.
    /// </summary>
    private void ClearResults() {
        _chart.Reset();
        _chartHint.Visibility = Visibility.Visible;
        _overviewEmpty.Visibility = Visibility.Visible;
        if (_overviewScroll is not null) {
            _overviewScroll.Visibility = Visibility.Collapsed;
        }
        _kpis.Children.Clear();
        _kpis.ColumnDefinitions.Clear();
        _report.Children.Clear();
        _report.RowDefinitions.Clear();
        _trades.ItemsSource = _journal.ItemsSource = null;
        _tradeCount.Text = _journalCount.Text = "";
        _equityValues = [];
        _markers?.SetFills([]);
        RenderEquity();
    }

    private void ShowReport(BacktestReport report, IReadOnlyList<BacktestFill> fills) {
        _overviewEmpty.Visibility = Visibility.Collapsed;
        if (_overviewScroll is not null) {
            _overviewScroll.Visibility = Visibility.Visible;
        }

        // The report's own currency, or the session's when the report names none.
        string reportCurrency = report.SettingsUsed?.AccountCurrency is { Length: > 0 } settingsCurrency
            ? settingsCurrency : _state.AccountCurrency;
        _kpis.Children.Clear();
        _kpis.ColumnDefinitions.Clear();
        (string Label, string Value, bool Accent)[] kpi = [
            ($"Net profit, {reportCurrency}",
                MoneyDisplay.DisplayDecimal(report.NetProfit), true),
            ("Profit factor", MoneyDisplay.DisplayDecimal(report.ProfitFactor), false),
            ("Max equity drawdown",
                MoneyDisplay.DisplayDecimal(report.EquityDrawdownMaximal), false),
            ("Relative drawdown",
                MoneyDisplay.DisplayDecimal(report.EquityDrawdownRelativePercent) + " %", false),
            ("Sharpe ratio", MoneyDisplay.DisplayDecimal(report.SharpeRatio), false),
            ("Trades", $"{report.TotalTrades} closed · {report.OpenTrades} open", false)];
        // One star column per KPI tile. The divider-coloured border shows through the 1-pixel
        // column spacing as lines between the panel-coloured tiles.
        for (int i = 0; i < kpi.Length; i++) {
            _kpis.ColumnDefinitions.Add(new ColumnDefinition());
            StackPanel tile = new() { Spacing = 3, Padding = new(12, 9, 12, 10) };
            tile.Background = ClassicUi.Brush("MxPanel");
            tile.Children.Add(ClassicUi.Caption(kpi[i].Label));
            // Only the accent tile, net profit, is larger and coloured by its sign through Tone.
            tile.Children.Add(ClassicUi.Text(kpi[i].Value, kpi[i].Accent ? 18 : 15, true,
                kpi[i].Accent ? Tone(kpi[i].Value) : "MxPrimaryText", false));
            Grid.SetColumn(tile, i);
            _kpis.Children.Add(tile);
        }

        (string Label, string Value)[] table = [
            ("Account currency", reportCurrency),
            ("Initial capital", report.InitialCapital), ("Final balance", report.FinalBalance),
            ("Final equity", report.FinalEquity), ("Net profit", report.NetProfit),
            ("Open profit", report.OpenProfit), ("Gross profit", report.GrossProfit),
            ("Gross loss", report.GrossLoss), ("Commissions", report.CommissionPaid),
            ("Profit factor", report.ProfitFactor), ("Recovery factor", report.RecoveryFactor),
            ("Expected payoff", report.ExpectedPayoff), ("Sharpe ratio", report.SharpeRatio),
            ("Max balance drawdown", report.BalanceDrawdownMaximal),
            ("Max equity drawdown", report.EquityDrawdownMaximal),
            ("Relative equity drawdown (%)", report.EquityDrawdownRelativePercent),
            ("Win / loss / even", $"{report.WinTrades} / {report.LossTrades} / {report.EvenTrades}"),
            ("Closed / open trades", $"{report.TotalTrades} / {report.OpenTrades}"),
            ("Largest win / loss",
                MoneyDisplay.DisplayDecimal(report.LargestWin) + " / "
                + MoneyDisplay.DisplayDecimal(report.LargestLoss)),
            ("Average win / loss",
                MoneyDisplay.DisplayDecimal(report.AverageWin) + " / "
                + MoneyDisplay.DisplayDecimal(report.AverageLoss)),
            ("Long won / total", $"{report.LongWon} / {report.LongTrades}"),
            ("Short won / total", $"{report.ShortWon} / {report.ShortTrades}"),
            ("Bars", report.Bars.ToString(CultureInfo.InvariantCulture)),
            ("Spread used", report.SpreadUsed), ("Tick size", report.TickSize),
            ("Contract size", report.ContractSize)];
        _report.Children.Clear();
        _report.RowDefinitions.Clear();
        _report.ColumnDefinitions.Clear();
        for (int column = 0; column < 2; column++) {
            _report.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        }
        // Ceiling division, so the table fills column 0 top to bottom and then column 1. With 26
        // rows, rowsPerColumn is 13, and index 13 (max balance drawdown) lands in row 0 of column
        // 1.
        int rowsPerColumn = (table.Length + 1) / 2;
        for (int row = 0; row < rowsPerColumn; row++) {
            _report.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        for (int index = 0; index < table.Length; index++) {
            Grid line = new() {
                Height = 24,
                BorderBrush = ClassicUi.Brush("MxDivider"),
                BorderThickness = new(0, 0, 0, 1)
            };
            line.ColumnDefinitions.Add(new ColumnDefinition());
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.Children.Add(ClassicUi.Text(table[index].Label, 12, false, "MxSecondaryText", false));
            // Paired values keep their text; everything else goes through decimal display
            TextBlock value = ClassicUi.Text(
                table[index].Value.Contains('/')
                    ? table[index].Value
                    : MoneyDisplay.DisplayDecimal(table[index].Value),
                12, true, "MxPrimaryText", false);
            Grid.SetColumn(value, 1);
            line.Children.Add(value);
            Grid.SetRow(line, index % rowsPerColumn);
            Grid.SetColumn(line, index / rowsPerColumn);
            _report.Children.Add(line);
        }

        // Each report trade becomes a row record, and the caption shows the row count.
        TradeListRow[] tradeRows = [.. report.Trades.Select(TradeRow)];
        _trades.ItemsSource = tradeRows;
        _tradeCount.Text = tradeRows.Length.ToString();
        string[] journalLines = [.. report.Journal];
        _journal.ItemsSource = journalLines;
        _journalCount.Text = journalLines.Length.ToString();
        // The equity points are stored so later resizes can redraw them. The markers then get all
        // fills collected during the run.
        _equityValues = report.Equity;
        RenderEquity();
        _markers?.SetFills(fills);
    }

    /// <summary>
    /// Direction "SHORT", in any case, gives "Sell" with Long false, and any other direction gives
    /// "Buy". An entry time of 0 shows as a dash. Open trades show "Open" as the exit and a dash as
    /// the profit.
    /// </summary>
    private static TradeListRow TradeRow(BacktestTrade trade) => new(
        trade.EntryBar,
        trade.EntryTimeUnixMs > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(trade.EntryTimeUnixMs).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : "—",
        trade.Direction.Equals("SHORT", StringComparison.OrdinalIgnoreCase) ? "Sell" : "Buy",
        !trade.Direction.Equals("SHORT", StringComparison.OrdinalIgnoreCase),
        trade.EntryId, trade.Lots, trade.EntryPrice,
        trade.Open ? "Open" : trade.ExitPrice,
        trade.Open ? "—" : MoneyDisplay.DisplayDecimal(trade.Profit));

    private sealed record TradeListRow(uint EntryBar, string Time, string Side, bool Long, string EntryId,
        string Lots, string Entry, string Exit, string Profit);

    /// <summary>
    /// A leading hyphen or Unicode minus means loss. An empty value, a dash, or a value made only
    /// of zeros, separators, spaces and '+' is neutral. Anything else is profit, so "−3" is a loss,
    /// "0.00" is neutral and "+12.5" is a profit.
    /// </summary>
    private static string Tone(string value) => value.StartsWith('-') || value.StartsWith('−') ? "MxLoss"
        : value.Length > 0 && value != "—" && !value.All(c => c is '0' or '.' or ',' or ' ' or '+') ? "MxProfit" : "MxPrimaryText";

    private void RenderEquity() {
        _equity.Children.Clear();
        // Equity arrives as decimal strings; unparsable points leave gaps in the curve
        double?[] points = [.. _equityValues.Select(item =>
            ChartSeriesMapping.TryParsePrice(item.Equity, out double value) && double.IsFinite(value) ? value : (double?)null)];
        double[] values = [.. points.OfType<double>()];
        // With no usable values or no measured width, nothing is drawn. The placeholder caption
        // appears only when the canvas has a width to place it in.
        if (values.Length == 0 || _equity.ActualWidth <= 0) {
            if (_equity.ActualWidth > 0) {
                TextBlock empty = ClassicUi.Caption("The equity curve appears after a run.");
                Canvas.SetLeft(empty, 4);
                Canvas.SetTop(empty, (_equity.Height / 2) - 8);
                _equity.Children.Add(empty);
            }
            return;
        }
        double minimum = values.Min();
        double maximum = values.Max();
        double range = maximum - minimum;
        // A 3-pixel margin is kept on the left and right. The first point sits at x=3 and the last
        // at width-3.
        double usable = Math.Max(0, _equity.ActualWidth - 6);
        Polyline line = new() {
            Stroke = ClassicUi.Brush("MxProfit"), StrokeThickness = 1.5,
            StrokeLineJoin = PenLineJoin.Round
        };
        Polygon fill = new() { Fill = ClassicUi.Tint("MxProfit", 31) };
        Point? first = null;
        Point last = new();
        for (int i = 0; i < points.Length; i++) {
            if (points[i] is not double value) continue;
            // With n points, x = 3 + i*usable/(n-1). A single point divides by 1 and sits at x=3.
            double x = 3 + (i * usable / Math.Max(points.Length - 1, 1));
            // The maximum maps to y=6 and the minimum to Height-6. With Height 170, min 9000, max
            // 11000 and value 10000, y = 6 + 158*1000/2000 = 85. A flat series sits at mid-height.
            double y = range > 0 ? 6 + ((_equity.Height - 12) * (maximum - value) / range) : _equity.Height / 2;
            Point point = new(x, y);
            line.Points.Add(point);
            fill.Points.Add(point);
            first ??= point;
            last = point;
        }
        // The fill polygon is closed down to the bottom edge under the last and first drawn
        // points. It is added before the line so the line stays on top.
        if (first is { } start) {
            fill.Points.Add(new(last.X, _equity.Height));
            fill.Points.Add(new(start.X, _equity.Height));
            _equity.Children.Add(fill);
        }
        _equity.Children.Add(line);
    }

    /// <summary>
    /// The script input values as JSON, sent with the source to each engine session and run. A file
    /// load resets it to "{}", and a library pick replaces it with the saved inputs.
    /// </summary>
    private string _inputsJson = "{}";

    private void FollowWindowTheme() {
        // The flag is set before ApplyAppearance because the chart's Appearance callback reads it
        // when it runs.
        _chartDark = _chrome.Root.ActualTheme == ElementTheme.Dark;
        _chart.ApplyAppearance();
    }
}
