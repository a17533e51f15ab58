/*
 * Holds the main window's state: references to helper windows, views and chart overlays, along
 * with flags, timers and three user32 imports. The nullable fields stay null until other code
 * assigns them. The readonly fields can only be set in an initializer or constructor, so they stay
 * fixed for the window's lifetime.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using Google.Protobuf;
using JalroLia.State;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace JalroLia;

public sealed partial class MainWindow : Window
{
    private AlgoHubWindow? _algoHub;
    private Window? _credentialWindow;
    private DispatcherQueueTimer? _algoPoll;
    private bool _showAlgoDock;
    private bool _algoConnected;
    private BasketWindow? _basketWindow;
    private bool _basketConnected;

    // ── Floating / detached chart windows ─────────────────────────────────
    private readonly ChartColors _chartColors;
    private const int MaxChartWindows = 6;
    private ChartGridLayout _gridLayout = ChartGridLayout.Single;
    private ChartGridSnapshot? _savedChartGrid;
    private Guid _activeChartCell;
    private FloatingChartWindow? _singleDetached;
    private bool _switchingGridChart;
    private bool _linkedCrosshairs;
    private long _lastPrimaryBackfill;
    private const string PaneDragFormat = "Sylerex.Chart.Pane";

    // ── Account content windows: News / Calendar / Notifications ─────────
    private FeedView? _newsView, _calendarView, _notificationsView;
    private ComboBox? _newsCategoryPicker;
    private ComboBox? _calendarImpactPicker;
    private DropDownButton? _calendarCurrencyPicker;
    private TextBlock? _calendarUpdated;

    // ── Connect flows, draggable chart panes, drawing tools ──────────────
    private bool _contentConnected;
    private ChartDrawingOverlay? _drawingOverlay;
    private ChartDrawingStore? _drawingStore;
    private ChartCrosshairOverlay? _crosshairOverlay;
    private bool _showChartCrosshair;
    private SecondaryChartPane? _drawingPane;
    private BarReplayWindow? _replayWindow;
    private StrategyTesterWindow? _strategyWindow;
    private bool _showIndicatorLibrary;
    private DispatcherQueueTimer? _scriptPoll;
    private bool _showScriptDock;
    private int _scriptUnread;
    /// <summary>
    /// Readonly, so it is assigned once during construction and never replaced afterwards.
    /// </summary>
    private readonly CoreClientCommander _commander;
    private WindowsSessionSignals? _signals;
    private ChartHost? _chart;
    private ChartTradingOverlay? _tradeOverlay;
    private ISwapChainPanelNative? _panelNative;
    private bool _dragging;
    /// <summary>
    /// Nullable so that having no tracked pointer is kept apart from a real pointer id of 0.
    /// </summary>
    private uint? _chartGesturePointer;
    private ulong _chartViewGeneration;
    private bool _closingWindow;
    private Point _lastDrag;
    private ContentDialog? _signInDialog;
    private bool _syncingSymbolPicker;
    private IndicatorManager? _indicators;
    private ContentDialog? _newOrderDialog;
    private ChartPriceScaleDrag? _priceScaleDrag;
    /// <summary>
    /// This is readonly and created in the constructor, so the same instance lasts for the
    /// window's lifetime.
    /// </summary>
    private readonly ProtectionDraftFields _pendingTicketDrafts;
    private bool _syncingOneTouch;
    private bool _confirmingOneTouch;

    /// <summary>
    /// Returns the handle of the active window attached to the calling thread's message queue, or
    /// zero if there is none. Handles are typed as nint so they match pointer size in both 32-bit
    /// and 64-bit processes.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetActiveWindow();

    /// <summary>
    /// PointInt32 holds two 32-bit integers in the same layout as the Win32 POINT, so it can be
    /// passed by value as screen coordinates. The result is the handle of the window under that
    /// point.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(PointInt32 point);

    /// <summary>
    /// The flags value picks which ancestor is returned: 1 for the parent, 2 for the root, or 3 for
    /// the root owner.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint window, uint flags);
}
