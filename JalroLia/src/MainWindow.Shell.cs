/*
 * Main window shell: the constructor picks a state directory, builds a preview or live
 * TerminalState, and hooks state and collection events to refresh methods. In live runs a Core
 * commander sends each event to ApplyCoreEvent through the UI dispatcher, and drops the work once
 * the window is closing. RefreshChrome is the main re-render and runs on every State property
 * change. It mirrors session, account, menu, ticket and history readouts. The symbol picker and
 * timeframe strip turn user picks into chart changes, and theme changes spread to the chart canvas
 * and to open secondary windows.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Google.Protobuf.WellKnownTypes;
using Sylerex.Core.Bindings;
using Sylerex.Desktop.V1;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Windows.Storage.Pickers;
using JalroLia.State;
using Windows.Graphics;
using Windows.Storage;
using Windows.UI;
using WinRT.Interop;

namespace JalroLia;

// The visible terminal: center-stage chart, watchlist, tabbed order ticket,
// and trade/position/metrics surfaces. Every state transition and readout comes from the Core host.
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Queue of algo credentials; other parts of the class fill and drain it.
    /// </summary>
    private readonly Queue<AlgoCredential> _algoCredentials = new();
    /// <summary>
    /// Basket cards keyed by an ordinal, case-sensitive string, so keys differing only in case stay
    /// separate entries.
    /// </summary>
    private readonly Dictionary<string, BasketCardEntry> _basketCards = new(StringComparer.Ordinal);
    /// <summary>
    /// Horizontal row that holds the basket cards, 8 px apart.
    /// </summary>
    private readonly StackPanel _basketCardRow = new() { Orientation = Orientation.Horizontal, Spacing = 8,
        Padding = new Thickness(0, 5, 0, 2) };
    // Multi-chart grid: this grid owns a separate registry of panes, each its own chart.
    private readonly List<ChartGridCell> _chartCells = new();
    /// <summary>
    /// Grid panes keyed by Guid, one chart each, separate from the primary chart.
    /// </summary>
    private readonly Dictionary<Guid, SecondaryChartPane> _gridPanes = new();
    /// <summary>
    /// Floating chart windows, keyed by Guid like the grid panes.
    /// </summary>
    private readonly Dictionary<Guid, FloatingChartWindow> _chartWindows = new();
    /// <summary>
    /// Bar series for grid panes, one entry per (symbol, timeframe wire) pair, so the same symbol
    /// on two timeframes keeps two series.
    /// </summary>
    private readonly Dictionary<(string SymbolId, string Wire), BarSeriesChanged> _gridBars = new();
    /// <summary>
    /// Latest shaped quote per symbol id for the grid panes, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, ShapedQuoteUpdated> _gridQuotes = new(StringComparer.Ordinal);
    // Display-only viewports for the secondary panes. Never a replay
    // coordinate: each pane's viewport is its own, nothing is broadcast.
    private readonly Dictionary<Guid, ChartViewport> _gridViewports = new();
    /// <summary>
    /// Whether the navigator panel is shown.
    /// </summary>
    private bool _showNavigator = true; // navigator open by default
    /// <summary>
    /// Pending terminal alerts in arrival order; ClearAlerts empties them at a session boundary.
    /// </summary>
    private readonly Queue<TerminalAlert> _alerts = new();
    /// <summary>
    /// Starts empty, so no account chip key has been recorded before the first refresh.
    /// </summary>
    private string _accountChipKey = "";
    /// <summary>
    /// Trade row grids are held weakly, so this list does not keep rows alive after the UI drops
    /// them.
    /// </summary>
    private readonly List<WeakReference<Grid>> _tradeRows = [];
    /// <summary>
    /// Set of currency codes used by the calendar, without duplicates.
    /// </summary>
    private readonly HashSet<string> _calendarCurrencies = [];
    // MScript running scripts.
    private readonly Dictionary<Guid, MScriptWindow> _scriptWindows = new();
    /// <summary>
    /// Notifications raised by running scripts.
    /// </summary>
    private readonly List<NotificationItem> _scriptAlerts = new();
    /// <summary>
    /// Script streams tied to the primary chart.
    /// </summary>
    private readonly ChartScriptStreams _primaryScriptStreams = new();
    // Script hosts: bars are kept `(symbol, timeframe)`-keyed.
    private readonly Dictionary<(string SymbolId, string Wire), BarSeriesChanged> _scriptBars = new();
    /// <summary>
    /// Saved scripts shown in the navigator, keyed by string; the whole dictionary can be replaced.
    /// </summary>
    private Dictionary<string, MScriptWindow.SavedScript> _navigatorScripts = new();
    /// <summary>
    /// Filled in by the constructor with the resolved state root, after the directory is created.
    /// </summary>
    private string _stateDir = "";
    // Smooths each symbol's forming candle toward its close instead of flickering.
    private readonly FormingCandleSmoother _smoother = new();
    /// <summary>
    /// Quick-access toggle chips keyed by string.
    /// </summary>
    private readonly Dictionary<string, ToggleButton> _quickChips = new();

    /// <summary>
    /// Order matters: state and commander exist before any handler is hooked, handlers are hooked
    /// before the first refresh pass, and session restore runs last, so events it raises reach
    /// wired handlers.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        // Draws content into the title-bar area and makes TerminalTitleBar the drag region.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TerminalTitleBar);
        // Smaller than the template so the launcher and preview workspace shows ticket + chart readably.
        AppWindow.Resize(new SizeInt32(1440, 900));

        var options = App.Options;
        // App-owned state root (Core persists under this same directory).
        // Self-test/snapshot gates re-run without accumulating residue: fresh temp root unless the verifier pins one.
        var stateDirOption = options.StateDir;
        // A non-empty StateDir option always wins. Self-test and snapshot runs otherwise get a
        // temp root keyed by process id, so reruns never share state. Every other run uses
        // LocalApplicationData\JalroLia.
        var stateDir = stateDirOption != null && stateDirOption.Length > 0
            ? stateDirOption
            : (options.SelfTest || options.SnapshotTo != null)
                ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "JalroLia-gate-" + Environment.ProcessId)
                : System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalroLia");
        // CreateDirectory does nothing if the folder already exists; it must run before
        // ChartColors and the Core cache use the path.
        Directory.CreateDirectory(stateDir);
        _stateDir = stateDir;
        // Chart palette, persisted under the state root.
        _chartColors = new ChartColors(stateDir);

        // The preview state gets a NullCommander and no persistDir, so nothing reaches a broker or
        // is saved between runs.
        if (options.Preview)
        {
            // Same shell hierarchy, obvious boundary, no persisted session or broker work.
            State = new TerminalState(preview: true, new CredentialManagerTokenStore("ai.sylerex.terminal.session"),
                new NullCommander());
            PreviewWatermarkText.Text = "PREVIEW — SAMPLE DATA";
            PreviewWatermark.Visibility = Visibility.Visible;
            RunLog.Line("preview workspace: sample data behind visible watermark");
        }
        else
        {
            // Real Core adapter, marshalled onto the UI dispatcher; tokens live in Credential Manager.
            var cacheDir = System.IO.Path.Combine(stateDir, "CoreCache");
            Directory.CreateDirectory(cacheDir);
            // The commander sends events back through the marshal delegate. Each call is queued on
            // the UI dispatcher and skipped once _closingWindow is set, so no Core event touches
            // state after the window starts closing. The TryEnqueue result is ignored.
            _commander = new CoreClientCommander(
                config: new CoreConfig
                {
                    Platform = "windows",
                    AppVersion = App.ProductVersion,
                    RecordedTapeMode = false,
                    CacheDir = cacheDir,
                },
                receive: ApplyCoreEvent,
                marshal: work => DispatcherQueue.TryEnqueue(() =>
                {
                    if (_closingWindow) return;
                    work();
                }));
            // The live state persists under the same state root that Core uses.
            State = new TerminalState(preview: false, new CredentialManagerTokenStore("ai.sylerex.terminal.session"), _commander,
                persistDir: stateDir);
            RunLog.Line($"live workspace: core {CoreClient.CoreVersion}");
        }

        ClassicUi.Filled(SellButton, "MxSellFill");
        ClassicUi.Filled(BuyButton, "MxBuy");
        ClassicUi.Filled(PlacePendingButton, "MxAccent");
        // Stop-loss and take-profit drafts for the pending ticket. Changing the pending type or
        // the trigger price refreshes them with reset: true, so old suggestions are cleared.
        _pendingTicketDrafts = new ProtectionDraftFields(
            TicketStopLoss,
            TicketTakeProfit,
            PendingProtectionSuggestion);
        TicketPendingType.SelectionChanged += (_, _) => _pendingTicketDrafts.Refresh(reset: true);
        TicketTrigger.TextChanged += (_, _) => _pendingTicketDrafts.Refresh(reset: true);
        BuildTimeframeStrip();
        ChartDrawingMenus.Populate(MenuDrawingTools.Items, SelectDrawingTool);
        ChartDrawingMenus.PopulateStrip(DrawingToolStrip, SelectDrawingTool);
        // Every property change re-renders the chrome first, then runs the handlers for specific
        // property names. Notice and PendingOrderEditNotice both write TradeStatusText, so
        // whichever changed last is shown.
        State.PropertyChanged += (_, e) =>
        {
            RefreshChrome();
            if (e.PropertyName == nameof(TerminalState.Notice))
            {
                TradeStatusText.Text = State.Notice;
            }
            if (e.PropertyName == nameof(TerminalState.PendingOrderEditNotice))
            {
                TradeStatusText.Text = State.PendingOrderEditNotice?.Message ?? "";
            }
            // The pending-edit notice depends on the notice itself, on whether submission is
            // blocked and on the trading connection, so any of the three triggers a refresh.
            if (e.PropertyName is nameof(TerminalState.PendingOrderEditNotice)
                or nameof(TerminalState.TicketSubmissionBlocked)
                or nameof(TerminalState.IsConnectedForTrading))
            {
                RefreshPendingEditNotice();
            }
            if (e.PropertyName == nameof(TerminalState.ChartSessionGeneration))
            {
                // Bootstrap or account/session boundary: no old notice, alert, chart history, viewport,
                // or editable draft may outlive its keyed owner.
                TradeStatusText.Text = "";
                // Clears alerts, history windows, the main chart, grid panes, script account data
                // and ticket prices in one pass, so nothing from the old session stays on screen.
                ClearAlerts();
                CloseHistoricalWindows();
                ResetChartForSessionChange();
                ResetChartGridSession();
                ResetScriptAccount();
                ClearTicketPrices();
            }
        };
        // State diagnostics go to the run log with a "diag: " prefix.
        State.Diagnostic += line => RunLog.Line("diag: " + line);
        // Panels and feature areas are set up after the state handler is hooked and before the
        // chart grid and collection handlers.
        AssistantPanel.Initialize(State);
        InitializeClassicChrome();
        QuickTradePanel.Initialize(State);
        InitializeStatement();
        InitializeContentFeeds();
        InitializeAlgoHub();
        InitializeBaskets();
        InitializeScripts();
        IndicatorLibraryPanel.IndicatorRequested += AddLibraryIndicator;
        IndicatorLibraryPanel.CloseRequested += () => SetIndicatorLibrary(false);
        // Watchlist changes rebuild the watchlist; changes to positions, pending and history only
        // toggle their empty placeholders and the account line.
        State.WatchRows.CollectionChanged += (_, _) => RefreshWatchlist();
        State.Positions.CollectionChanged += (_, _) => RefreshEmptyStates();
        State.Pending.CollectionChanged += (_, _) => RefreshEmptyStates();
        State.History.CollectionChanged += (_, _) => RefreshEmptyStates();
        // The sign-in dialog runs fire-and-forget; its task is discarded.
        State.SignInRequested += () => _ = ShowSignInDialogAsync();
        State.SelectedSymbolChanged += OnSelectedSymbolChanged;
        State.BarSeries += OnBarSeries;
        State.ShapedQuote += OnShapedQuote;
        InitializeChartGrid();
        // The three lists bind straight to the state collections, so row changes need no manual
        // refresh.
        PositionsView.ItemsSource = State.Positions;
        PendingView.ItemsSource = State.Pending;
        HistoryView.ItemsSource = State.History;
        State.Metrics.PropertyChanged += (_, _) => RefreshMetrics();

        ChartPanel.Loaded += OnChartPanelLoaded;
        Closed += OnClosed;

        // Handlers fire only on later changes, so one manual pass shows the initial state.
        RefreshChrome();
        RefreshWatchlist();
        RefreshEmptyStates();
        RefreshMetrics();
        // The ticket opens on the market-order tab.
        TicketMode.SelectedItem = MarketOrderTab;

        // Selftest/snapshot runs apply the launch theme option regardless of the persisted preference.
        if (options.Theme is { } launchTheme && (options.SelfTest || options.SnapshotTo != null))
            State.ThemeMode = launchTheme;
        // Applied once at startup; later changes come from the theme menu or from shell theme
        // changes.
        ApplyTheme();
        // Only the "system" preference follows shell theme changes.
        ((FrameworkElement)Content).ActualThemeChanged += (_, _) =>
        {
            if (State.ThemeMode == "system") ApplyTheme();
        };

        // Only live runs create session signals, refresh the broker registry and try a
        // stored-session restore.
        if (!options.Preview)
        {
            // Native platform backend — the shell owns these (Core has no lid/resume/wakeup API);
            // it reports state only, Core decides recovery policy.
            _signals = new WindowsSessionSignals(State,
                marshal: action => DispatcherQueue.TryEnqueue(() => action()));
            // Broker registry before restore.
            State.RefreshBrokerRegistry();
            // Restore the remembered session first (see `State.RestoreFromMarker`).
            var restored = State.RestoreFromMarker();
            RunLog.Line($"stored-session restore attempted: {restored}");
            // If no session was restored, sign-in is offered at low dispatcher priority, so it
            // runs after the higher-priority work already queued.
            if (!restored)
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, State.OfferSignInOnLaunch);
        }
        else
        {
            // If nothing is selected yet, preview selects the first watch row; with an empty
            // watchlist FirstOrDefault gives null and the selection stays null.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                if (State.SelectedSymbolId == null)
                    State.SelectedSymbolId = State.WatchRows.FirstOrDefault()?.SymbolId;
            });
            // A PreviewConnected run feeds a made-up Connected status event through State.Apply,
            // the same path live Core events take.
            if (options.PreviewConnected)
                State.Apply(new CoreEvent
                {
                    SessionStatusChanged = new SessionStatusChanged { Status = SessionStatusChanged.Types.Status.Connected },
                });
        }

        // Self-test and snapshot runs start a scripted run without awaiting it.
        if (options.SelfTest || options.SnapshotTo != null)
        {
            _ = new ScriptedRun(this, options).RunAsync();
        }

        // Flushes the run log every 5 seconds; the timer is held only in this local variable.
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(5);
        timer.Tick += (_, _) => RunLog.Flush();
        timer.Start();
    }

    /// <summary>
    /// Receive callback given to the commander; every Core event goes into State.Apply.
    /// </summary>
    private void ApplyCoreEvent(CoreEvent coreEvent)
    {
        State.Apply(coreEvent);
    }

    // ------------------------------------------------------------------------------------------
    // Binding — the shell only reflects state and refreshes the query-backed lists.
    // ------------------------------------------------------------------------------------------

    private void RefreshChrome()
    {
        // Panel sync runs before any text or brush update.
        SyncPanels();
        StatusText.Text = State.SessionStatusText;
        // Connected is green; connecting and reconnecting are amber; auth failure is red; any
        // other status uses tertiary text.
        StatusDot.Fill = State.SessionStatus switch
        {
            SessionStatusChanged.Types.Status.Connected => Brush("MxDemoGreen"),
            SessionStatusChanged.Types.Status.Reconnecting or SessionStatusChanged.Types.Status.Connecting =>
                Brush("MxPendingAmber"),
            SessionStatusChanged.Types.Status.AuthFailed => Brush("MxLoss"),
            _ => Brush("MxTertiaryText"),
        };

        var account = State.DisplayAccountNumber;
        // The chip stays visible while signed out if any remembered account exists, so the user
        // can still pick one.
        AccountChip.Visibility = account != null || State.RememberedAccounts.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
        RefreshAccountChrome();
        AccountChip.IsEnabled = State.CanChooseAccount;
        SignInButton.Visibility = State.NeedsSignIn ? Visibility.Visible : Visibility.Collapsed;
        MenuSignIn.IsEnabled = State.CanChooseAccount;
        MenuSignIn.Text = State.IsConnectedForTrading ? "Add Account…" : "Sign In…";
        // Disconnect is enabled only in live runs, and only while the session is connected,
        // connecting or reconnecting.
        MenuDisconnect.IsEnabled = !State.IsPreview && State.SessionStatus is
            SessionStatusChanged.Types.Status.Connected or SessionStatusChanged.Types.Status.Connecting
            or SessionStatusChanged.Types.Status.Reconnecting;
        // Sign-out is enabled in live runs once a session was commanded or an account number is
        // shown.
        MenuSignOut.IsEnabled = !State.IsPreview && (State.SessionCommanded || State.DisplayAccountNumber != null);
        MenuViewQuickTrade.IsChecked = State.ShowsQuickTrade;
        // Adding quick trade needs a selected symbol and at least one quick-trade symbol.
        MenuAddQuickTrade.IsEnabled = State.SelectedSymbolId != null && State.QuickTradeSymbols.Any();
        RefreshChartWindowMenus();
        // Both tools key off the SELECTED symbol on a live connected session.
        var symbolToolReady = !State.IsPreview && State.IsConnectedForTrading && State.SelectedSymbolId != null;
        MenuBarReplay.IsEnabled = symbolToolReady;
        MenuStrategyTester.IsEnabled = symbolToolReady;
        RefreshTicketActions();

        // The status text follows the One-Touch flag; SyncOneTouchSwitches then aligns the
        // switches with it.
        OneTouchStatus.Text = State.OneTouchTradingEnabled
            ? "One-Touch is on. Close and Cancel act immediately."
            : "One-Touch is off. Close and Cancel ask for confirmation.";
        SyncOneTouchSwitches();
        // Precedence: the reconciliation warning wins while any hold is reconciling, then
        // "Submitting…" while blocked, then the last outcome's copy, else empty.
        TicketOutcomeText.Text = State.ReconcilingHolds.Count > 0
            ? "Order status is being checked against the broker — do not resubmit. The positions and pending lists will update when reconciliation completes."
            : State.TicketSubmissionBlocked ? "Submitting…" : State.LastTicketOutcome?.Copy ?? "";
        // Only an outcome that was not accepted turns red; a null or accepted outcome uses
        // secondary text.
        TicketOutcomeText.Foreground = State.LastTicketOutcome is { Accepted: false }
            ? Brush("MxLoss") : Brush("MxSecondaryText");
        // Load-more appears only when a next cursor exists and trading is connected.
        HistoryLoadMore.Visibility = State.HistoryNextCursor.Length > 0 && State.IsConnectedForTrading
            ? Visibility.Visible : Visibility.Collapsed;
        HistoryBusy.IsActive = State.HistoryLoadInFlight;
        // With 50 rows loaded and a total of 200 the text reads "50 of 200 rows". A total of 0
        // gives "50 rows", and before the first load the text is empty.
        HistoryCountText.Text = State.HistoryLoadedOnce
            ? (State.HistoryTotal > 0 ? $"{State.History.Count} of {State.HistoryTotal} rows" : $"{State.History.Count} rows")
            : "";
        // Ticket symbol, bid, ask and spread are copied as ready-made strings from State.
        SyncSymbolPicker();
        TicketSymbol.Text = State.SelectedSymbolLabel;
        TicketBidText.Text = State.TicketBid;
        TicketAskText.Text = State.TicketAsk;
        TicketSpreadText.Text = "Spread " + State.TicketSpread;
    }

    private void SyncSymbolPicker()
    {
        // While the flag is set, OnSymbolPicked ignores selection changes made here. The finally
        // block clears it even if a step throws.
        _syncingSymbolPicker = true;
        try
        {
            // The picker enumerates the same ordered symbol list the navigator renders
            // (watchlist order), so the header always shows the chart's symbol. A picked
            // entry is opened through `OpenChartSymbol`.
            var symbols = State.QuickTradeSymbols.ToList();
            // Items are rebuilt only when the ordered list differs. For example, [EURUSD, GBPUSD]
            // against [GBPUSD, EURUSD] counts as different, while an identical list keeps its
            // items.
            if (!SymbolPicker.Items.OfType<string>().ToList().SequenceEqual(symbols))
            {
                SymbolPicker.Items.Clear();
                foreach (var symbol in symbols)
                    SymbolPicker.Items.Add(symbol);
            }
            // Selection is set after the items are in place, still under the guard flag.
            SymbolPicker.SelectedItem = State.SelectedSymbolId;
        }
        finally
        {
            _syncingSymbolPicker = false;
        }
    }

    private void OnSymbolPicked(object sender, SelectionChangedEventArgs e)
    {
        // Skips changes made during a sync, and skips a selection that is not a string, such as
        // null when the selection is cleared.
        if (_syncingSymbolPicker || SymbolPicker.SelectedItem is not string symbol) return;
        OpenChartSymbol(symbol, true);
    }

    private void BuildTimeframeStrip()
    {
        // Builds one toggle per (label, wire) entry; only the entry whose wire equals
        // State.TimeframeWire starts checked.
        foreach (var (label, wire) in Timeframes)
        {
            var button = new ToggleButton
            {
                Content = label,
                Style = (Style)Application.Current.Resources["MxToolToggle"],
                IsChecked = wire == State.TimeframeWire,
            };
            AutomationProperties.SetName(button, $"Timeframe {label}");
            // Each handler captures the wire of its own loop pass.
            button.Click += (_, _) => OnTimeframeButton(wire);
            TimeframeStrip.Children.Add(button);
        }
    }

    private void OnTimeframeButton(string wire)
    {
        // Clicking a toggle flips it, including the one already active. The re-check runs before
        // the early return, so the current timeframe's button is checked again and every other
        // button is cleared. Each button's label is matched back to its wire.
        foreach (var child in TimeframeStrip.Children.OfType<ToggleButton>())
            child.IsChecked = Timeframes.FirstOrDefault(t => (string)child.Content! == t.Label).Wire == wire;
        // Choosing the current timeframe changes only the button states.
        if (State.TimeframeWire == wire) return;
        // A timeframe is an identity change — never interpolate.
        ResetChartForSessionChange();
        State.SetTimeframe(wire);
        // Script hosts following the chart pick up the new timeframe.
        _indicators?.RefreshScriptHosts();
        SyncActiveChartCell();
        LoadActiveChartData();
        RefreshChrome();
    }

    private void RefreshEmptyStates()
    {
        // Each placeholder shows only while its collection is empty.
        PositionsEmpty.Visibility = State.Positions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        PendingEmpty.Visibility = State.Pending.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        HistoryEmpty.Visibility = State.History.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdatePositionsSummary();
    }

    /// <summary>
    /// Only delegates to UpdateAccountLine.
    /// </summary>
    private void UpdatePositionsSummary()
    {
        UpdateAccountLine();
    }

    // Alternate row backgrounds for the lists that use this handler.
    private void OnRowContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Rows at odd indexes get the chip brush and rows at even indexes get transparent, so 0 is
        // clear and 1 is shaded. Both branches set a value, so reused containers never keep an old
        // background.
        if (args.ItemContainer is ListViewItem item)
            item.Background = args.ItemIndex % 2 == 1
                ? Brush("MxSurfaceChip") : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
    }

    private void OnThemeMenu(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag carries the theme preference ("dark", "light" or "system").
        if ((sender as FrameworkElement)?.Tag is string mode)
        {
            // The preference is saved in State before the theme is applied.
            State.ThemeMode = mode;
            ApplyTheme();
        }
    }

    private void ApplyTheme()
    {
        // ThemeManager.Apply returns whether the applied theme is dark; the brand lettering and
        // the chart colors depend on that.
        var dark = ThemeManager.Apply(State.ThemeMode, this);
        DarkBrandLettering.Visibility = dark ? Visibility.Visible : Visibility.Collapsed;
        MenuThemeDark.IsChecked = State.ThemeMode == "dark";
        MenuThemeLight.IsChecked = State.ThemeMode == "light";
        MenuThemeSystem.IsChecked = State.ThemeMode == "system";
        // Chart canvas colors derive from the applied theme.
        ApplyChartColors(dark);
        ApplyAlgoTheme();
        // Secondary windows follow the same theme.
        foreach (var script in _scriptWindows.Values) ThemeManager.Apply(State.ThemeMode, script);
        if (_basketWindow is { } basketWindow)
            ThemeManager.Apply(State.ThemeMode, basketWindow);
        if (_replayWindow is { } replayWindow)
            ThemeManager.Apply(State.ThemeMode, replayWindow);
        if (_strategyWindow is { } strategyWindow)
            ThemeManager.Apply(State.ThemeMode, strategyWindow);
    }

    private void RefreshMetrics()
    {
        var metrics = State.Metrics;
        // Money metrics are formatted with DisplayMoney2; margin level and unrealized P&L are
        // passed in as given.
        MetricBalance.SetValue(MoneyDisplay.DisplayMoney2(metrics.Balance), "Awaiting account data from the session.");
        MetricEquity.SetValue(MoneyDisplay.DisplayMoney2(metrics.Equity), "Awaiting account data from the session.");
        MetricCredit.SetValue(MoneyDisplay.DisplayMoney2(metrics.Credit), "Awaiting account data from the session.");
        MetricBonus.SetValue(MoneyDisplay.DisplayMoney2(metrics.Bonus), "Awaiting account data from the session.");
        MetricMarginUsed.SetValue(MoneyDisplay.DisplayMoney2(metrics.MarginUsed), "Awaiting account data from the session.");
        MetricFreeMargin.SetValue(MoneyDisplay.DisplayMoney2(metrics.FreeMargin), "Awaiting account data from the session.");
        MetricMarginLevel.SetValue(metrics.MarginLevel, "Not supplied by the account stream; the shell never derives it.");
        MetricUnrealized.SetValue(metrics.UnrealizedPnl, "Not supplied by the account stream; the shell never derives it.");
        UpdatePositionsSummary();
    }

    /// <summary>
    /// Looks up the brush in application resources by key on every call; nothing is cached.
    /// </summary>
    private Brush Brush(string key) => (Brush)Application.Current.Resources[key];
}
