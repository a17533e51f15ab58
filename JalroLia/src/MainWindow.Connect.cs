/*
 * Binds the window's markup elements to code. The markup loader calls Connect once for each
 * element that carries a connection id, passing that id and the live object. Each case casts the
 * object to the control type it expects. It may store the object in a named field so other
 * MainWindow members can reach it, and it may subscribe the window's event handlers to it. Many
 * handlers are shared by several controls, such as panel toggles, drawing tools, theme items and
 * trade rows, so those handlers can tell their sources apart only by the sender. Every call ends
 * by setting _contentLoaded, whatever the id.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Shapes;

namespace JalroLia
{
    public sealed partial class MainWindow : Window, IComponentConnector
    {
        // Hooks named layout elements and their event handlers as the markup loader hands them over.
        public void Connect(int connectionId, object target)
        {
            // Ids that match no case, such as 1, 25 or 43, leave every field and event untouched
            // and only reach the flag below. Each cast is a direct cast, so an object of another
            // type throws InvalidCastException before any handler is attached, and _contentLoaded
            // is not set on that call. Handlers are added with +=, so a second call for the same
            // id subscribes the handler a second time.
            switch (connectionId)
            {
                // KeyDown is a routed event that bubbles, so keys pressed in any focused child of
                // this grid reach OnChartKeyboard unless a child marks them handled first. No
                // field is kept, so the grid is reachable here only as the sender.
                case 2:
                    ((Grid)target).KeyDown += OnChartKeyboard;
                    break;
                // The accelerator raises Invoked when its key combination is pressed, so the
                // search box can take focus from the keyboard without the pointer. It is only
                // wired to a handler and never stored.
                case 3:
                    ((KeyboardAccelerator)target).Invoked += OnFocusGlobalSearch;
                    break;
                // The splitter row and the toolbox row are kept as separate fields, so the toolbox
                // height and the splitter row's own sizing can be changed independently from code.
                case 4:
                    ToolboxSplitterRow = (RowDefinition)target;
                    break;
                case 5:
                    ToolboxRow = (RowDefinition)target;
                    break;
                case 6:
                    TerminalTitleBar = (TitleBar)target;
                    break;
                // Splitters are toolkit GridSplitter controls rather than WinUI primitives. Each
                // is stored with no event wired here, so any resizing reaction has to come from
                // the grid definitions that the splitter adjusts.
                case 7:
                    ToolboxSplitter = (CommunityToolkit.WinUI.Controls.GridSplitter)target;
                    break;
                case 8:
                    ToolboxPanel = (Grid)target;
                    break;
                // The status-bar pieces in cases 9 to 15 are only stored, with no events. They act
                // as output targets that other members write text and colour into.
                case 9:
                    StatusBar = (Grid)target;
                    break;
                case 10:
                    StatusChip = (StackPanel)target;
                    break;
                case 11:
                    StatusAccountText = (TextBlock)target;
                    break;
                case 12:
                    TradeStatusText = (TextBlock)target;
                    break;
                case 13:
                    ChartStats = (TextBlock)target;
                    break;
                case 14:
                    StatusDot = (Ellipse)target;
                    break;
                case 15:
                    StatusText = (TextBlock)target;
                    break;
                // The five panes in cases 16 to 20 are stored as separate fields, one per bottom
                // tab, so the tab handler wired at id 72 can show or hide them by reference.
                case 16:
                    PositionsPane = (Grid)target;
                    break;
                case 17:
                    HistoryPane = (Grid)target;
                    break;
                case 18:
                    NewsPane = (ContentControl)target;
                    break;
                case 19:
                    CalendarPane = (ContentControl)target;
                    break;
                case 20:
                    AccountPane = (Grid)target;
                    break;
                case 21:
                    StatementRowsView = (ListView)target;
                    break;
                case 22:
                    StatementProgress = (ProgressRing)target;
                    break;
                case 23:
                    StatementStatus = (TextBlock)target;
                    break;
                // The load-more, reload and export buttons and the two pickers each get their own
                // handler. The statement list, spinner and status text in cases 21 to 23 are only
                // stored, so they can be filled and toggled from those handlers.
                case 24:
                    StatementMore = (Button)target;
                    StatementMore.Click += OnLoadMoreStatement;
                    break;
                case 26:
                    // The period and filter pickers raise SelectionChanged whenever their
                    // selection changes. That includes changes made from code, so setting
                    // SelectedIndex programmatically also runs these handlers.
                    StatementPeriodPicker = (ComboBox)target;
                    StatementPeriodPicker.SelectionChanged += OnStatementPeriodChanged;
                    break;
                case 27:
                    StatementFilterPicker = (ComboBox)target;
                    StatementFilterPicker.SelectionChanged += OnStatementFilterChanged;
                    break;
                case 28:
                    StatementReload = (Button)target;
                    StatementReload.Click += OnReloadStatement;
                    break;
                case 29:
                    StatementExport = (Button)target;
                    StatementExport.Click += OnExportStatement;
                    break;
                // The eight MetricLine fields in cases 30 to 37 are plain stored references with
                // no events. They are display slots that account-update code fills in.
                case 30:
                    MetricMarginUsed = (MetricLine)target;
                    break;
                case 31:
                    MetricFreeMargin = (MetricLine)target;
                    break;
                case 32:
                    MetricMarginLevel = (MetricLine)target;
                    break;
                case 33:
                    MetricUnrealized = (MetricLine)target;
                    break;
                case 34:
                    MetricBalance = (MetricLine)target;
                    break;
                case 35:
                    MetricEquity = (MetricLine)target;
                    break;
                case 36:
                    MetricCredit = (MetricLine)target;
                    break;
                case 37:
                    MetricBonus = (MetricLine)target;
                    break;
                // ContainerContentChanging fires as the list realizes or recycles row containers
                // during virtualization. The handler therefore runs again for containers that are
                // reused for different items, not once per item.
                case 38:
                    HistoryView = (ListView)target;
                    HistoryView.ContainerContentChanging += OnRowContainerContentChanging;
                    break;
                case 39:
                    HistoryEmpty = (TextBlock)target;
                    break;
                case 40:
                    // The history load-more button, busy ring, empty text and count text in cases
                    // 39 to 42 are separate fields. Paging code can then toggle progress and empty
                    // states independently of the list itself.
                    HistoryLoadMore = (Button)target;
                    HistoryLoadMore.Click += OnHistoryLoadMore;
                    break;
                case 41:
                    HistoryBusy = (ProgressRing)target;
                    break;
                case 42:
                    HistoryCountText = (TextBlock)target;
                    break;
                case 44:
                    BasketStrip = (ContentControl)target;
                    break;
                // SizeChanged on the trade header fires on its first layout and again whenever its
                // size changes. OnTradeHeaderSized therefore runs on every resize, not only once.
                case 45:
                    TradeHeader = (Grid)target;
                    TradeHeader.SizeChanged += OnTradeHeaderSized;
                    break;
                case 46:
                    TradeScroll = (ScrollViewer)target;
                    break;
                case 47:
                    PositionsView = (ListView)target;
                    break;
                case 48:
                    PositionsEmpty = (TextBlock)target;
                    break;
                // The summary grid shares OnTradeRowLoaded with the pending-order row template (id
                // 57) and the position row template (id 68). That one handler receives all three
                // kinds of grid as sender.
                case 49:
                    PositionsSummary = (Grid)target;
                    PositionsSummary.Loaded += OnTradeRowLoaded;
                    break;
                case 50:
                    PendingPane = (Grid)target;
                    break;
                case 51:
                    PendingView = (ListView)target;
                    break;
                case 52:
                    PendingEmpty = (TextBlock)target;
                    break;
                case 53:
                    PendingEditNoticePanel = (Grid)target;
                    break;
                case 54:
                    PendingEditNoticeText = (TextBlock)target;
                    break;
                // The restore and dismiss buttons both sit with the pending-edit notice panel and
                // text from cases 53 and 54, which are stored so the notice can be shown, filled
                // and hidden by reference.
                case 55:
                    PendingRestoreButton = (Button)target;
                    PendingRestoreButton.Click += PlaceOriginalPending_Click;
                    break;
                case 56:
                    PendingEditDismissButton = (Button)target;
                    PendingEditDismissButton.Click += OnDismissPendingEditNotice;
                    break;
                // This id belongs to an element repeated per list item, so it arrives once for
                // each realized row. No field is kept, because a single field would only ever hold
                // the last row.
                case 57:
                    {
                        var pendingRow = (Grid)target;
                        pendingRow.Loaded += OnTradeRowLoaded;
                        pendingRow.DoubleTapped += PendingRow_DoubleTapped;
                        break;
                    }
                // The edit and cancel buttons in cases 58 and 59 sit inside each pending row and
                // keep no field. The sender is the only way their handlers learn which row's
                // button was pressed.
                case 58:
                    ((Button)target).Click += EditPendingOrder_Click;
                    break;
                case 59:
                    ((Button)target).Click += OnRowCancelPending;
                    break;
                case 60:
                    AccountLinePnl = (StackPanel)target;
                    break;
                case 61:
                    ClosePositionsButton = (Button)target;
                    ClosePositionsButton.Click += OnClosePositions;
                    break;
                case 62:
                    AccountLineFloating = (TextBlock)target;
                    break;
                case 63:
                    AccountLineLevel = (TextBlock)target;
                    break;
                case 64:
                    AccountLineFreeMargin = (TextBlock)target;
                    break;
                case 65:
                    AccountLineMargin = (TextBlock)target;
                    break;
                case 66:
                    AccountLineEquity = (TextBlock)target;
                    break;
                case 67:
                    AccountLineBalance = (TextBlock)target;
                    break;
                // Position rows get the same Loaded handler as pending rows, plus RightTapped and
                // DoubleTapped. Right-tap and double-tap are therefore handled per row rather than
                // by the list.
                case 68:
                    {
                        var positionRow = (Grid)target;
                        positionRow.Loaded += OnTradeRowLoaded;
                        positionRow.RightTapped += OnPositionRightTapped;
                        positionRow.DoubleTapped += PositionRow_DoubleTapped;
                        break;
                    }
                // The modify, close-by and close buttons in cases 69 to 71 repeat in every
                // position row. Like the pending-row buttons, they rely on the sender to identify
                // their row.
                case 69:
                    ((Button)target).Click += OnRowModifyProtection;
                    break;
                case 70:
                    ((Button)target).Click += CloseBy_Click;
                    break;
                case 71:
                    ((Button)target).Click += OnRowClosePosition;
                    break;
                // SelectionChanged on the bottom tab bar drives which of the panes from cases 16
                // to 20 is visible. Changing the selected item from code raises it too.
                case 72:
                    BottomTabs = (SelectorBar)target;
                    BottomTabs.SelectionChanged += OnBottomTabChanged;
                    break;
                // This toggle subscribes to Click, not Checked. Click is raised only by user
                // interaction, so setting IsChecked from code does not run OnMenuTogglePanel.
                case 73:
                    ToolboxAssistantToggle = (ToggleButton)target;
                    ToolboxAssistantToggle.Click += OnMenuTogglePanel;
                    break;
                // OnOpenAlgoHub is attached to this button and also to the toolbar button at id
                // 171 and the menu item at id 183. It therefore receives both Button and
                // MenuFlyoutItem senders.
                case 74:
                    ((Button)target).Click += OnOpenAlgoHub;
                    break;
                // OnOpenMScript is shared in the same way with ids 156 and 179. The toolbar
                // buttons and the menu item all lead to one handler.
                case 75:
                    ((Button)target).Click += OnOpenMScript;
                    break;
                // OnMenuTogglePanel is attached to nine controls: the toggle at id 73, the buttons
                // at ids 76 and 143, and the six view-menu items at ids 200 to 205. The sender can
                // be a ToggleButton, a Button or a ToggleMenuFlyoutItem, so the handler cannot
                // assume a single type.
                case 76:
                    ((Button)target).Click += OnMenuTogglePanel;
                    break;
                case 77:
                    // The left, assistant and trade column definitions in cases 77, 78 and 84,
                    // together with the watchlist and navigator rows in cases 129 and 130, are
                    // stored. Their widths and heights can then be set from code, for instance to
                    // collapse a panel.
                    LeftColumnDef = (ColumnDefinition)target;
                    break;
                case 78:
                    AssistantColumnDef = (ColumnDefinition)target;
                    break;
                case 79:
                    LeftColumn = (Grid)target;
                    break;
                case 80:
                    LeftSplitter = (CommunityToolkit.WinUI.Controls.GridSplitter)target;
                    break;
                case 81:
                    AssistantSplitter = (CommunityToolkit.WinUI.Controls.GridSplitter)target;
                    break;
                case 82:
                    AssistantDock = (Grid)target;
                    break;
                case 83:
                    AssistantPanel = (AssistantPane)target;
                    break;
                case 84:
                    TradeCol = (ColumnDefinition)target;
                    break;
                case 85:
                    ChartGridHost = (Grid)target;
                    break;
                case 86:
                    TradeSplitter = (CommunityToolkit.WinUI.Controls.GridSplitter)target;
                    break;
                case 87:
                    TradePanel = (Grid)target;
                    break;
                case 88:
                    TicketSymbol = (TextBlock)target;
                    break;
                case 89:
                    TicketMode = (SelectorBar)target;
                    TicketMode.SelectionChanged += OnTicketModeChanged;
                    break;
                case 90:
                    TicketFields = (Grid)target;
                    break;
                // The ticket field, one-touch and action containers in cases 90 to 92 are stored
                // without events, so code can rearrange or hide whole ticket sections by
                // reference.
                case 91:
                    OneTouchPanel = (StackPanel)target;
                    break;
                case 92:
                    TicketActions = (Grid)target;
                    break;
                case 93:
                    TicketSpreadText = (TextBlock)target;
                    break;
                case 94:
                    TicketOutcomeText = (TextBlock)target;
                    break;
                case 95:
                    TicketGateNote = (TextBlock)target;
                    break;
                // Sell, buy and place-pending each get their own handler, so the order direction
                // or kind comes from which handler runs, not from the sender.
                case 96:
                    SellButton = (Button)target;
                    SellButton.Click += OnSell;
                    break;
                case 97:
                    BuyButton = (Button)target;
                    BuyButton.Click += OnBuy;
                    break;
                case 98:
                    PlacePendingButton = (Button)target;
                    PlacePendingButton.Click += OnPlacePending;
                    break;
                case 99:
                    TicketAskText = (TextBlock)target;
                    break;
                case 100:
                    TicketBidText = (TextBlock)target;
                    break;
                case 101:
                    OneTouchStatus = (TextBlock)target;
                    break;
                // This switch and the toolbar switch at id 170 share OnOneTouchChanged. Toggled is
                // raised whenever IsOn changes, including from code, so setting one switch from
                // inside the handler runs the handler again for that switch.
                case 102:
                    TicketOneTouchSwitch = (ToggleSwitch)target;
                    TicketOneTouchSwitch.Toggled += OnOneTouchChanged;
                    break;
                case 103:
                    TicketPendingType = (ComboBox)target;
                    break;
                // Only the trigger and volume boxes (ids 104 and 107) feed OnTicketInputChanged.
                // Edits to the stop-loss and take-profit boxes at ids 105 and 106 run no handler
                // here.
                case 104:
                    TicketTrigger = (TextBox)target;
                    TicketTrigger.TextChanged += OnTicketInputChanged;
                    break;
                case 105:
                    TicketStopLoss = (TextBox)target;
                    break;
                case 106:
                    TicketTakeProfit = (TextBox)target;
                    break;
                case 107:
                    TicketVolume = (TextBox)target;
                    TicketVolume.TextChanged += OnTicketInputChanged;
                    break;
                case 108:
                    TicketLotHint = (TextBlock)target;
                    break;
                case 109:
                    // The three selector items in cases 109 to 111 are stored so the ticket mode
                    // can be read or set by reference. The mode change itself is handled through
                    // the SelectorBar at id 89.
                    MarketOrderTab = (SelectorBarItem)target;
                    break;
                case 110:
                    PendingOrderTab = (SelectorBarItem)target;
                    break;
                case 111:
                    OneTouchTab = (SelectorBarItem)target;
                    break;
                case 112:
                    DetachedChartReturn = (Button)target;
                    DetachedChartReturn.Click += OnShowDetachedChart;
                    break;
                case 113:
                    PrimaryChartPane = (Grid)target;
                    break;
                case 114:
                    PrimaryChartHeader = (Grid)target;
                    break;
                // This chart-area grid is only wired for right taps. Right taps that bubble up
                // from inside it reach OnChartRightTapped unless a child handles them first.
                case 115:
                    ((Grid)target).RightTapped += OnChartRightTapped;
                    break;
                // The swap-chain panel carries the whole pointer, wheel, size, scale and drag-drop
                // wiring of the chart. CompositionScaleChanged fires when the display scale
                // applies, separately from SizeChanged, so both are handled.
                case 116:
                    ChartPanel = (SwapChainPanel)target;
                    ChartPanel.DragOver += OnIndicatorDragOver;
                    ChartPanel.Drop += Chart_Drop;
                    ChartPanel.SizeChanged += OnChartSizeChanged;
                    ChartPanel.CompositionScaleChanged += OnChartScaleChanged;
                    ChartPanel.PointerMoved += OnChartPointerMoved;
                    ChartPanel.PointerExited += OnChartPointerExited;
                    ChartPanel.PointerPressed += OnChartPointerPressed;
                    ChartPanel.PointerReleased += OnChartPointerReleased;
                    ChartPanel.PointerCaptureLost += OnChartPointerCaptureLost;
                    // PointerCanceled goes to the capture-lost handler, so a canceled pointer and
                    // a lost capture end up in the same code.
                    ChartPanel.PointerCanceled += OnChartPointerCaptureLost;
                    ChartPanel.PointerWheelChanged += OnChartPointerWheel;
                    ChartPanel.DoubleTapped += OnChartDoubleTapped;
                    break;
                case 117:
                    DrawingCanvas = (Canvas)target;
                    break;
                // The overlay canvas routes its PointerExited and PointerWheelChanged into the
                // same handlers as the chart panel. Leaving or wheeling over the overlay therefore
                // behaves like doing so over the chart, while presses, moves and releases on it
                // are not wired here.
                case 118:
                    TradeOverlayCanvas = (Canvas)target;
                    TradeOverlayCanvas.PointerExited += OnChartPointerExited;
                    TradeOverlayCanvas.PointerWheelChanged += OnChartPointerWheel;
                    break;
                case 119:
                    // The drawing and crosshair canvases in cases 117 and 119 have no events of
                    // their own. They are held only so code can draw onto them.
                    CrosshairCanvas = (Canvas)target;
                    break;
                case 120:
                    ChartEmpty = (TextBlock)target;
                    break;
                case 121:
                    QuickTradePanel = (ChartQuickTradePanel)target;
                    break;
                case 122:
                    PreviewWatermark = (Border)target;
                    break;
                case 123:
                    ChartAlgoChips = (StackPanel)target;
                    break;
                case 124:
                    PreviewWatermarkText = (TextBlock)target;
                    break;
                case 125:
                    PrimaryChartDragArea = (Border)target;
                    break;
                case 126:
                    PrimaryChartClose = (Button)target;
                    PrimaryChartClose.Click += OnCloseActiveChart;
                    break;
                case 127:
                    PrimaryChartDetach = (Button)target;
                    PrimaryChartDetach.Click += OnDetachActiveChart;
                    break;
                case 128:
                    PrimaryChartCaption = (TextBlock)target;
                    break;
                case 129:
                    WatchlistRow = (RowDefinition)target;
                    break;
                case 130:
                    NavigatorRow = (RowDefinition)target;
                    break;
                case 131:
                    WatchlistPanel = (Grid)target;
                    break;
                case 132:
                    LeftInnerSplitter = (CommunityToolkit.WinUI.Controls.GridSplitter)target;
                    break;
                case 133:
                    NavigatorPanel = (NavigatorPane)target;
                    break;
                case 134:
                    AlgoDock = (ContentControl)target;
                    break;
                case 135:
                    ScriptDock = (ContentControl)target;
                    break;
                case 136:
                    IndicatorLibraryPanel = (IndicatorLibraryPane)target;
                    break;
                case 137:
                    WatchlistSearch = (TextBox)target;
                    WatchlistSearch.TextChanged += OnWatchlistSearch;
                    break;
                case 138:
                    WatchlistView = (ListView)target;
                    WatchlistView.SelectionChanged += OnWatchlistSelection;
                    break;
                case 139:
                    WatchlistEmpty = (TextBlock)target;
                    break;
                case 140:
                    WatchlistAddResults = (StackPanel)target;
                    break;
                // This id is the repeated watchlist row template, so it arrives once per realized
                // row and keeps no field. The sender is the row that was right-tapped.
                case 141:
                    ((Grid)target).RightTapped += OnWatchRowRightTapped;
                    break;
                case 142:
                    WatchlistFindToggle = (ToggleButton)target;
                    WatchlistFindToggle.Click += OnWatchlistFindToggle;
                    break;
                case 143:
                    ((Button)target).Click += OnMenuTogglePanel;
                    break;
                case 144:
                    WorkspaceToolbar = (StackPanel)target;
                    break;
                case 145:
                    // The toolbar buttons at ids 145 and 146 share their handlers with the menu
                    // items at ids 175 and 176. Each action runs the same handler from either
                    // place, whatever the sender type.
                    NewChartWindowButton = (Button)target;
                    NewChartWindowButton.Click += OnNewChartWindow;
                    break;
                case 146:
                    ChartWindowButton = (Button)target;
                    ChartWindowButton.Click += OnActiveChartWindow;
                    break;
                case 147:
                    ((Button)target).Click += OnWorkspaceProfiles;
                    break;
                case 148:
                    TopToolbarPanel = (StackPanel)target;
                    break;
                case 149:
                    SymbolPicker = (ComboBox)target;
                    SymbolPicker.SelectionChanged += OnSymbolPicked;
                    break;
                case 150:
                    ChartTypePicker = (ComboBox)target;
                    ChartTypePicker.SelectionChanged += OnChartTypeChanged;
                    break;
                case 151:
                    ChartLayoutPicker = (DropDownButton)target;
                    break;
                case 152:
                    VolumeToggle = (ToggleButton)target;
                    VolumeToggle.Click += OnVolumeToggle;
                    break;
                case 153:
                    GridToggle = (ToggleButton)target;
                    GridToggle.Click += OnGridToggle;
                    break;
                case 154:
                    DrawingToolStrip = (StackPanel)target;
                    break;
                case 155:
                    QuickIndicators = (StackPanel)target;
                    break;
                case 156:
                    ((Button)target).Click += OnOpenMScript;
                    break;
                case 157:
                    ((Button)target).Click += OnChartTemplates;
                    break;
                case 158:
                    ((Button)target).Click += OnPointerTool;
                    break;
                // Checked and Unchecked both go to one handler, so it runs on either change and
                // must read IsChecked to know the new state. Unlike the Click-wired toggles, it
                // also runs when IsChecked is set from code.
                case 159:
                    CrosshairToggle = (ToggleButton)target;
                    CrosshairToggle.Checked += OnCrosshairToggle;
                    CrosshairToggle.Unchecked += OnCrosshairToggle;
                    break;
                // All five drawing buttons in cases 160 to 164 share OnChartDrawingTool. Their
                // fields let the handler compare the sender against each button to pick the tool.
                case 160:
                    DrawTrendlineButton = (Button)target;
                    DrawTrendlineButton.Click += OnChartDrawingTool;
                    break;
                case 161:
                    DrawHorizontalButton = (Button)target;
                    DrawHorizontalButton.Click += OnChartDrawingTool;
                    break;
                case 162:
                    DrawVerticalButton = (Button)target;
                    DrawVerticalButton.Click += OnChartDrawingTool;
                    break;
                case 163:
                    DrawChannelButton = (Button)target;
                    DrawChannelButton.Click += OnChartDrawingTool;
                    break;
                case 164:
                    DrawFibonacciButton = (Button)target;
                    DrawFibonacciButton.Click += OnChartDrawingTool;
                    break;
                case 165:
                    TimeframeStrip = (StackPanel)target;
                    break;
                case 166:
                    ChartLayoutFlyout = (MenuFlyout)target;
                    break;
                // Opened fires after the flyout is shown, so OnSymbolSearchOpened runs every time
                // the flyout opens, not only the first time.
                case 167:
                    SymbolSearchFlyout = (Flyout)target;
                    SymbolSearchFlyout.Opened += OnSymbolSearchOpened;
                    break;
                // The search box raises TextChanged on every edit and QuerySubmitted on enter or
                // suggestion choice. They are split into two handlers, and the accelerator at id 3
                // only moves focus here.
                case 168:
                    GlobalSearch = (AutoSuggestBox)target;
                    GlobalSearch.TextChanged += OnGlobalSearchTextChanged;
                    GlobalSearch.QuerySubmitted += OnGlobalSearchSubmitted;
                    break;
                // The trade, volume and grid toggles (ids 169, 152 and 153) and the find toggle at
                // id 142 use Click. Updating their IsChecked from code therefore does not run
                // their handlers.
                case 169:
                    TradeToggle = (ToggleButton)target;
                    TradeToggle.Click += OnTradeToggle;
                    break;
                case 170:
                    ToolbarOneTouchSwitch = (ToggleSwitch)target;
                    ToolbarOneTouchSwitch.Toggled += OnOneTouchChanged;
                    break;
                case 171:
                    ((Button)target).Click += OnOpenAlgoHub;
                    break;
                case 172:
                    DarkBrandLettering = (BitmapIcon)target;
                    break;
                case 173:
                    TerminalMenus = (MenuBar)target;
                    break;
                case 174:
                    ((MenuFlyoutItem)target).Click += OnMenuAbout;
                    break;
                case 175:
                    MenuNewChartWindow = (MenuFlyoutItem)target;
                    MenuNewChartWindow.Click += OnNewChartWindow;
                    break;
                case 176:
                    MenuActiveChartWindow = (MenuFlyoutItem)target;
                    MenuActiveChartWindow.Click += OnActiveChartWindow;
                    break;
                case 177:
                    MenuOpenChartWindows = (MenuFlyoutSubItem)target;
                    break;
                case 178:
                    ((MenuFlyoutItem)target).Click += OnWorkspaceProfiles;
                    break;
                case 179:
                    ((MenuFlyoutItem)target).Click += OnOpenMScript;
                    break;
                case 180:
                    MenuScriptDock = (ToggleMenuFlyoutItem)target;
                    MenuScriptDock.Click += OnToggleScriptDock;
                    break;
                case 181:
                    MenuStrategyTester = (MenuFlyoutItem)target;
                    MenuStrategyTester.Click += OnStrategyTester;
                    break;
                case 182:
                    ((MenuFlyoutItem)target).Click += Notifications_Click;
                    break;
                case 183:
                    ((MenuFlyoutItem)target).Click += OnOpenAlgoHub;
                    break;
                case 184:
                    MenuAlgoDock = (ToggleMenuFlyoutItem)target;
                    MenuAlgoDock.Click += OnToggleAlgoDock;
                    break;
                case 185:
                    ((MenuFlyoutItem)target).Click += OnOpenBaskets;
                    break;
                case 186:
                    MenuBasketStrip = (ToggleMenuFlyoutItem)target;
                    MenuBasketStrip.Click += OnToggleBasketStrip;
                    break;
                // OnMenuViewTab is attached to five menu items: ids 187, 188 and 210 to 212. None
                // is stored, so the handler has to tell the target tab apart from the clicked item
                // alone.
                case 187:
                    ((MenuFlyoutItem)target).Click += OnMenuViewTab;
                    break;
                case 188:
                    ((MenuFlyoutItem)target).Click += OnMenuViewTab;
                    break;
                case 189:
                    MenuAddChart = (MenuFlyoutItem)target;
                    MenuAddChart.Click += OnAddChartCell;
                    break;
                case 190:
                    MenuCloseChart = (MenuFlyoutItem)target;
                    MenuCloseChart.Click += OnCloseActiveChart;
                    break;
                case 191:
                    MenuChartLayout = (MenuFlyoutSubItem)target;
                    break;
                case 192:
                    MenuDrawingTools = (MenuFlyoutSubItem)target;
                    break;
                case 193:
                    MenuLinkCrosshair = (ToggleMenuFlyoutItem)target;
                    MenuLinkCrosshair.Click += OnLinkCrosshairs;
                    break;
                case 194:
                    MenuBarReplay = (MenuFlyoutItem)target;
                    MenuBarReplay.Click += OnBarReplay;
                    break;
                case 195:
                    ((MenuFlyoutItem)target).Click += OnChartColors;
                    break;
                case 196:
                    ((MenuFlyoutItem)target).Click += OnChartObjects;
                    break;
                case 197:
                    ((MenuFlyoutItem)target).Click += OnChartTemplates;
                    break;
                case 198:
                    MenuViewQuickTrade = (ToggleMenuFlyoutItem)target;
                    MenuViewQuickTrade.Click += OnToggleQuickTrade;
                    break;
                case 199:
                    MenuAddQuickTrade = (MenuFlyoutItem)target;
                    MenuAddQuickTrade.Click += OnAddQuickTrade;
                    break;
                // The six view-menu toggle items in cases 200 to 205 are stored as well as wired,
                // so their checked marks can be kept in step with panel visibility from code.
                case 200:
                    MenuViewWatchlist = (ToggleMenuFlyoutItem)target;
                    MenuViewWatchlist.Click += OnMenuTogglePanel;
                    break;
                case 201:
                    MenuViewNavigator = (ToggleMenuFlyoutItem)target;
                    MenuViewNavigator.Click += OnMenuTogglePanel;
                    break;
                case 202:
                    MenuViewAssistant = (ToggleMenuFlyoutItem)target;
                    MenuViewAssistant.Click += OnMenuTogglePanel;
                    break;
                case 203:
                    MenuViewTrade = (ToggleMenuFlyoutItem)target;
                    MenuViewTrade.Click += OnMenuTogglePanel;
                    break;
                case 204:
                    MenuViewToolbox = (ToggleMenuFlyoutItem)target;
                    MenuViewToolbox.Click += OnMenuTogglePanel;
                    break;
                // The dark, light and system items in cases 207 to 209 share OnThemeMenu. They are
                // not grouped in this method, so nothing here keeps exactly one of them checked.
                case 205:
                    MenuViewToolbar = (ToggleMenuFlyoutItem)target;
                    MenuViewToolbar.Click += OnMenuTogglePanel;
                    break;
                case 206:
                    MenuIndicatorLibrary = (ToggleMenuFlyoutItem)target;
                    MenuIndicatorLibrary.Click += OnToggleIndicatorLibrary;
                    break;
                case 207:
                    MenuThemeDark = (ToggleMenuFlyoutItem)target;
                    MenuThemeDark.Click += OnThemeMenu;
                    break;
                case 208:
                    MenuThemeLight = (ToggleMenuFlyoutItem)target;
                    MenuThemeLight.Click += OnThemeMenu;
                    break;
                case 209:
                    MenuThemeSystem = (ToggleMenuFlyoutItem)target;
                    MenuThemeSystem.Click += OnThemeMenu;
                    break;
                case 210:
                    ((MenuFlyoutItem)target).Click += OnMenuViewTab;
                    break;
                case 211:
                    ((MenuFlyoutItem)target).Click += OnMenuViewTab;
                    break;
                case 212:
                    ((MenuFlyoutItem)target).Click += OnMenuViewTab;
                    break;
                // Sign-in is also reached from the title-bar button at id 218, and notifications
                // from both the menu item at id 182 and the button at id 219.
                case 213:
                    MenuSignIn = (MenuFlyoutItem)target;
                    MenuSignIn.Click += OnMenuSignIn;
                    break;
                case 214:
                    MenuDisconnect = (MenuFlyoutItem)target;
                    MenuDisconnect.Click += OnMenuDisconnect;
                    break;
                case 215:
                    MenuSignOut = (MenuFlyoutItem)target;
                    MenuSignOut.Click += OnMenuSignOut;
                    break;
                case 216:
                    ((MenuFlyoutItem)target).Click += OnMenuExit;
                    break;
                case 217:
                    AccountChip = (DropDownButton)target;
                    break;
                case 218:
                    SignInButton = (Button)target;
                    SignInButton.Click += OnMenuSignIn;
                    break;
                case 219:
                    NotificationsButton = (Button)target;
                    NotificationsButton.Click += Notifications_Click;
                    break;
                // Opening fires before the flyout is displayed, so OnAccountsMenuOpening can fill
                // or refresh the account entries just before the user sees them.
                case 220:
                    AccountsMenu = (MenuFlyout)target;
                    AccountsMenu.Opening += OnAccountsMenuOpening;
                    break;
            }
            // This runs after the switch for every call, so the flag is true after any Connect
            // that returns normally, even for an id with no case.
            _contentLoaded = true;
        }
    }
}
