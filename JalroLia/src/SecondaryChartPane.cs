/*
 * Hosts a native chart engine inside a SwapChainPanel for one chart cell, with an optional header,
 * an optional local drawing layer and a crosshair overlay stacked over the surface. Bars and
 * quotes pass through FormingCandleSmoother, which keeps the pane's candle list, and are then
 * handed to ChartHost as callbacks queued to run against the engine handle. The host is only
 * created in OnLoaded, so bars applied before that exist only in the smoother and are pushed to
 * the engine when the host comes up. Engine-side results such as tap picks, projected trades and
 * backfill checks are posted back to the DispatcherQueue, where they are dropped once _disposed is
 * set. Pointer input is routed to one of three gestures: dragging the price scale on the axis,
 * drawing through the overlay, or panning the chart.
 */
using Sylerex.Desktop.V1;
using JalroLia.State;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Linq;
using WinRT;

namespace JalroLia;

internal sealed class SecondaryChartPane : Grid, IDisposable
{
    /// <summary>
    /// Width of the price axis strip, subtracted from the surface width to get the plot width, and
    /// also the minimum swap chain size that DrawableSize allows on each side.
    /// </summary>
    const int PriceAxis = 64;
    readonly SwapChainPanel _surface = new();
    /// <summary>
    /// The smoother's candle list backs the crosshair, the drawings, tap picking, linked crosshairs
    /// and backfill checks, so every index sent to the engine refers to it.
    /// </summary>
    readonly FormingCandleSmoother _smoother = new();
    /// <summary>
    /// The canvas exists only when localDrawings was requested; the store comes from the terminal
    /// and is null without one.
    /// </summary>
    readonly Canvas? _drawingCanvas; readonly ChartDrawingStore? _drawingStore;
    readonly ChartCrosshairOverlay _crosshair;
    /// <summary>
    /// _drawingPointer is set while the current left-button gesture belongs to the drawing overlay;
    /// the three crosshair flags are combined, so any one of them shows the crosshair.
    /// </summary>
    ChartDrawingOverlay? _drawings; bool _drawingPointer; bool _showCrosshair, _workspaceCrosshair, _linkedCrosshair;
    ISwapChainPanelNative? _native; ChartHost? _host;
    /// <summary>
    /// Only one pointer gesture runs at a time, and _gesturePointer holds its id; _pointer is the
    /// last pan position and is non-null only while panning.
    /// </summary>
    Windows.Foundation.Point? _pointer; uint? _gesturePointer; ChartPriceScaleDrag? _priceScaleDrag;
    bool _disposed;
    internal ChartDrawingOverlay? DrawingsOverlay => _drawings;
    internal event Action? DrawingStarted; internal event Action? DrawingEnded;

    internal ChartViewport? InitialViewport { get; set; }
    /// <summary>
    /// Before the host exists this falls back to the viewport the pane was created with.
    /// </summary>
    internal ChartViewport? Viewport => _host?.Viewport ?? InitialViewport;
    internal IndicatorManager Indicators { get; }

    internal ChartScriptStreams ScriptStreams { get; } = new();
    internal int PricePrecision { get; set; } = -1;

    internal SecondaryChartPane(ChartGridCell cell, bool showHeader = true, bool localDrawings = false,
        MainWindow? terminal = null, string? stateDir = null)
    {
        Cell = cell;
        _drawingStore = terminal?.DrawingStore;
        // The host is passed as a getter because _host stays null until OnLoaded; the script host
        // factory exists only with a terminal and reads symbol, precision and latest bar at the
        // moment it is called.
        Indicators = new IndicatorManager(stateDir, () => Host, DispatcherQueue,
            terminal == null ? null : () => ChartScripts.BuildHost(
                Cell.Symbol, Cell.Timeframe, PricePrecision, terminal.State.AccountCurrency,
                ActualTheme == ElementTheme.Dark, LatestBarTime, terminal.ScriptTimeZone));
        //  Chart panes load the symbol's scripts once the host is up.
        if (terminal != null) HostReady += () => Indicators.LoadFor(cell.Symbol);
        var frame = (Brush)Application.Current.Resources["MxChartFrame"];
        BorderBrush = frame; BorderThickness = new(1);
        // Row 0 holds the auto-sized header and row 1 holds the surface together with the layers
        // drawn over it.
        RowDefinitions.Add(new() { Height = GridLength.Auto }); RowDefinitions.Add(new());
        if (showHeader)
        {
            var header = new Grid { BorderBrush = frame, BorderThickness = new(0, 0, 0, 1) };
            header.ColumnDefinitions.Add(new()); header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var symbolButton = new Button { Content = $"{cell.Symbol} · {cell.Timeframe}", Padding = new(5) };
            var headerActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            symbolButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            symbolButton.HorizontalContentAlignment = HorizontalAlignment.Left;
            // Dragging the symbol button carries the cell id, which is read through a lambda each
            // time a drag starts.
            MainWindow.EnableChartDrag(symbolButton, () => cell.Id);
            var detach = new Button { Content = new Ico { Kind = "external-link", FontSize = 14 }, Padding = new(5) };
            var close = new Button { Content = new Ico { Kind = "x", FontSize = 13 }, Padding = new(5), MinWidth = 28 };
            ToolTipService.SetToolTip(symbolButton, "Click to activate or drag onto another chart to reorder");
            ToolTipService.SetToolTip(detach, "Detach chart");
            AutomationProperties.SetName(detach, $"Detach chart {cell.Symbol}");
            ToolTipService.SetToolTip(close, "Close chart");
            AutomationProperties.SetName(close, $"Close chart {cell.Symbol}");
            AutomationProperties.SetAutomationId(close, "chart.close.inactive");
            symbolButton.Click += (_, _) => ActivateRequested?.Invoke();
            detach.Click += (_, _) => DetachRequested?.Invoke();
            close.Click += (_, _) => CloseRequested?.Invoke();
            headerActions.Children.Add(detach); headerActions.Children.Add(close);
            Grid.SetColumn(headerActions, 1);
            header.Children.Add(symbolButton); header.Children.Add(headerActions);
            Children.Add(header);
        }

        AutomationProperties.SetName(_surface, $"{cell.Symbol} chart");
        AutomationProperties.SetAutomationId(_surface, "chart.secondary.surface");
        // A child with a transparent brush makes the whole surface hit-testable, so pointer events
        // arrive even where the swap chain has drawn nothing.
        _surface.Children.Add(new Grid { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) });
        Grid.SetRow(_surface, 1); Children.Add(_surface);
        if (localDrawings)
        {   //  below the crosshair layer
            _drawingCanvas = new Canvas { IsHitTestVisible = false };
            Grid.SetRow(_drawingCanvas, 1); Children.Add(_drawingCanvas);
        }
        // Added after the surface and the drawing canvas so it draws on top; it ignores hit
        // testing, which leaves all input on _surface to drive it.
        var overlay = new Canvas { IsHitTestVisible = false }; Grid.SetRow(overlay, 1); Children.Add(overlay);
        // The overlay reads the host, candles and precision through delegates, so it sees the host
        // created later in OnLoaded and any series replaced afterwards.
        _crosshair = new ChartCrosshairOverlay(overlay, () => _host, () => _smoother.Candles, () => PricePrecision);
        _crosshair.TimeChanged += time => CrosshairChanged?.Invoke(time);

        _surface.Loaded += OnLoaded;
        // Size and composition-scale changes both alter the size in physical pixels, so both paths
        // resize the swap chain.
        _surface.SizeChanged += (_, _) => Resize();
        _surface.CompositionScaleChanged += (_, _) => Resize();
        _surface.PointerPressed += OnPressed; _surface.PointerMoved += OnMoved; _surface.PointerReleased += OnReleased;
        _surface.Tapped += OnTapped;
        // The async handler marks the event handled before its first await; a drawing that
        // consumes the right-click takes priority over the menu.
        _surface.RightTapped += async (_, args) =>
        {   //  drawing right-click beats the context menu
            if (_drawings?.RightClick(args.GetPosition(_surface), _surface) == true) { args.Handled = true; return; }
            if (ChartMenuRequested is not { } handler) return;
            args.Handled = true; _crosshair.Hide();
            await handler(_surface, args.GetPosition(_surface));
        };
        _surface.PointerExited += (_, _) => { _crosshair.Hide(); _drawings?.Leave(); };
        // Losing capture and cancelling the pointer both abort the running gesture in the same
        // way.
        _surface.PointerCaptureLost += OnCaptureLost;
        _surface.PointerCanceled += OnCaptureLost;
        _surface.PointerWheelChanged += (_, args) =>
        {
            // Zooming out can bring the oldest bar close to the left edge, so a successful zoom
            // also checks for backfill.
            if (ChartCrosshairOverlay.TryWheelZoom(_surface, _host, args, _crosshair)) RequestBackfillNearEdge();
        };
        _surface.DoubleTapped += (_, args) =>
        {
            // Double-tapping the price axis gives the engine back automatic price scaling instead
            // of activating the pane.
            if (ChartPriceScaleDrag.IsOnAxis(_surface.ActualWidth, args.GetPosition(_surface).X))
            {
                _host?.Enqueue(ChartEngineInterop.mfx_engine_reset_auto_price);
                args.Handled = true;
            }
            //  empty chart space activates the pane too, but not over a drawing
            else if (_drawings?.UsesPoint(args.GetPosition(_surface)) != true) ActivateRequested?.Invoke();
        };
    }

    internal ChartGridCell Cell { get; }

    internal event Action? ActivateRequested;
    internal event Action? CloseRequested;
    internal event Action? DetachRequested;
    internal event Action? CrosshairToggleRequested;
    internal event Func<FrameworkElement, Windows.Foundation.Point, Task>? ChartMenuRequested;
    internal event Action<double?>? CrosshairChanged;
    internal event Action<long>? BackfillRequested;
    internal Action<nint>? Appearance { get; set; }
    internal int CandleCount => _smoother.Candles.Count;
    internal long RenderedFrames => _host?.FramesRendered ?? 0;

    //  Secondary panes expose their host for the script runs.
    internal ChartHost? Host => _host;

    //  Script host context follows the pane's newest bar.
    internal long? LatestBarTime => _smoother.LastCandle is { } last ? (long)last.Time : null;

    //  The manager comes up with the host and loads for Cell.Symbol — neither
    //  before the canvas exists nor before the right symbol is rendering.
    internal event Action? HostReady;

    /// <summary>
    /// Replaces the series without a symbol filter and without an index shift. For example, with
    /// 100 rendered candles and 101 incoming, where the first 100 are equal and the last is newer,
    /// only the new tail is streamed; any other difference resends the whole list at shift 0.
    /// </summary>
    internal void ApplyHistoricalBars(BarSeriesChanged series)
    {
        IReadOnlyList<SmoothedCandle> previous = _smoother.Candles;
        SmoothedCandle[] next = ChartSeriesMapping.ToSmoothed(series);
        // An identical series does nothing, which avoids needless GPU uploads on repeated
        // snapshots.
        if (next.SequenceEqual(previous)) return;

        //  A forming-bar rollover usually appends exactly one unique bar:
        //  keep every already-rendered series and stream the new candle into
        //  the GPU slot. Any non-tail change still replaces the series.
        bool appendOneRollover = previous.Count > 0 && next.Length == previous.Count + 1
            && next[^1].Time > previous[^1].Time
            && next.Take(previous.Count).SequenceEqual(previous);
        _smoother.ApplySeries(next);
        if (appendOneRollover)
        {
            var last = ChartSeriesMapping.ToCCandle(next[^1]);
            ChangeChart(engine => ChartEngineInterop.mfx_engine_update_last(engine, last));
        }
        else _host?.SetCandles(ChartSeriesMapping.ToCCandles(_smoother.Candles), 0);
    }

    internal void ChangeChart(Action<nint> change) => _host?.Enqueue(change);

    /// <summary>
    /// Moves the right edge to 22 bars past the target and keeps the current spacing. With 500
    /// candles and index 10 the right edge becomes 32; with index 495 it is clamped to 499. With no
    /// candles, right is -1 and nothing happens.
    /// </summary>
    internal void FocusHistoricalBar(uint index)
    {
        _host?.Enqueue(engine =>
        {
            double spacing = ChartEngineInterop.mfx_engine_bar_spacing(engine);
            double right = Math.Min(_smoother.Candles.Count - 1, index + 22d);
            if (right >= 0d && spacing > 0d)
                ChartEngineInterop.mfx_engine_restore_viewport(engine, right, spacing, false);
        });
    }

    //  Project journaled trades through the live viewport. Data space stays
    //  authoritative; pixels are recomputed by the owning pane on each request.
    internal void ProjectTrades(IReadOnlyList<HistoricalTradeMarker> markers,
        Action<IReadOnlyList<(HistoricalTradeMarker Marker, Windows.Foundation.Point Point)>> receive)
    {
        // Plot width and height are in DIPs, so the engine's bar spacing, which is in physical
        // pixels, is divided by the scale below to match.
        double plot = Math.Max(0, _surface.ActualWidth - PriceAxis);
        float height = (float)_surface.ActualHeight;
        float scale = ScaleX;
        _host?.Enqueue(engine =>
        {
            double right = ChartEngineInterop.mfx_engine_right_index(engine);
            double barSpacing = ChartEngineInterop.mfx_engine_bar_spacing(engine) / scale;
            var visible = new List<(HistoricalTradeMarker, Windows.Foundation.Point)>();
            if (barSpacing > 0d && height > 0f)
                foreach (var marker in markers)
                {
                    // Example: plot 500, right 200, spacing 8 px at scale 2 gives 4 DIPs per bar,
                    // so a marker on bar 190 lands at x = 500 − 10·4 = 460; markers outside
                    // 0..plot are skipped.
                    double x = plot - (right - marker.Bar) * barSpacing;
                    if (x < 0d || x > plot) continue;
                    float y = ChartEngineInterop.mfx_engine_price_to_y_h(engine, marker.Price, height);
                    if (float.IsFinite(y) && y >= 0f && y <= height)
                        visible.Add((marker, new Windows.Foundation.Point(x, y)));
                }
            // Runs on the engine side, so the list is posted back to the UI thread and is not
            // delivered after Dispose.
            DispatcherQueue.TryEnqueue(() => { if (!_disposed) receive(visible); });
        });
    }

    internal void SetDrawingTool(ChartDrawingTool tool, bool? showCrosshair = null)
    {
        _drawings?.SetTool(tool);
        // The Crosshair tool toggles the pane crosshair unless an explicit value is given;
        // choosing any other tool turns the pane's own crosshair off.
        _showCrosshair = tool == ChartDrawingTool.Crosshair ? showCrosshair ?? !_showCrosshair : false;
        _crosshair.Hide();
    }

    //  The workspace owns the toggle when it listens; otherwise the pane toggles its own crosshair.
    internal void ToggleCrosshair()
    {
        // When a listener is attached the pane's own flag is left unchanged, because the workspace
        // sends its state back through SetWorkspaceCrosshair.
        if (CrosshairToggleRequested != null) { CrosshairToggleRequested(); return; }
        SetDrawingTool(ChartDrawingTool.Crosshair);   //  standalone pane: own the crosshair mode
    }

    internal void SetPointerMode()
    {
        // Turns an active crosshair off through the same path that owns it, then forces the pane's
        // own flag off and keeps the crosshair tool selected.
        if (_showCrosshair) ToggleCrosshair();
        SetDrawingTool(ChartDrawingTool.Crosshair, false);
    }

    //  Workspace pushes its crosshair state here.
    internal void SetWorkspaceCrosshair(bool enabled, bool linked)
    {
        // Unchanged pushes return early so that repeated workspace updates do not keep hiding a
        // visible crosshair.
        if (_workspaceCrosshair == enabled && _linkedCrosshair == linked) return;
        (_workspaceCrosshair, _linkedCrosshair) = (enabled, linked);
        _crosshair.Hide();
    }
    internal void ClearCrosshair() => _crosshair.Hide();

    internal void ClearDrawings()
    {
        if (_drawings == null) return;
        // A snapshot is taken because deleting drawings changes the collection being iterated.
        foreach (var drawing in _drawings.Drawings.ToArray()) _drawings.DeleteDrawing(drawing.Id);
    }

    /// <summary>
    /// Composition scales are clamped to at least 1 so that pixel sizes and deltas never shrink
    /// below DIP size.
    /// </summary>
    float ScaleX => Math.Max(1f, _surface.CompositionScaleX);
    float ScaleY => Math.Max(1f, _surface.CompositionScaleY);

    void OnLoaded(object sender, RoutedEventArgs args)
    {
        // Loaded can fire again when the panel is re-added to the tree; the host is created only
        // once and never after Dispose.
        if (_disposed || _host != null) return;
        _native = _surface.As<ISwapChainPanelNative>();
        var (width, height) = DrawableSize();
        // The swap chain callback is posted to the UI thread and is skipped if the pane was
        // disposed in the meantime.
        _host = new ChartHost(width, height, ScaleX, ScaleY,
            chain => DispatcherQueue.TryEnqueue(() => { if (!_disposed) _native?.SetSwapChain(chain); }));
        if (_drawingCanvas != null)
        {
            _drawings = new ChartDrawingOverlay(_drawingCanvas, _host, () => ScaleX, () => _smoother.Candles,
                _drawingStore);
            _drawings.InteractionStarted += () => DrawingStarted?.Invoke(); _drawings.ToolEnded += () => DrawingEnded?.Invoke();
            _drawings.Reset(Cell.Symbol);
        }
        // Appearance and precision are queued before the buffered candles, and the saved viewport
        // is restored after them so it applies to loaded data; HostReady fires last.
        ApplyAppearance(); _host.SetCandles(ChartSeriesMapping.ToCCandles(_smoother.Candles), 0);
        if (InitialViewport is { } viewport) _host.RestoreViewport(viewport);
        HostReady?.Invoke();
    }

    //  swap chain size in physical pixels
    (int, int) DrawableSize() => (Math.Max(PriceAxis, (int)(_surface.ActualWidth * ScaleX)),
                                  Math.Max(PriceAxis, (int)(_surface.ActualHeight * ScaleY)));

    void Resize()
    {
        var (width, height) = DrawableSize();
        _host?.EnqueueResize(width, height, ScaleX, ScaleY);
    }

    internal void ApplyAppearance()
    {
        // Appearance and precision are captured on the UI thread when queued, so a later change
        // needs another call.
        Action<nint>? appearance = Appearance;
        int digits = PricePrecision;
        _host?.Enqueue(engine =>
        {
            appearance?.Invoke(engine);
            ChartEngineInterop.mfx_engine_set_price_digits(engine, digits);
        });
    }

    internal void ApplyBars(BarSeriesChanged series)
    {
        // Updates for other symbols or timeframes are ignored, since every pane may receive the
        // same feed.
        if (series.SymbolId != Cell.Symbol || series.Timeframe != Cell.Timeframe) return;
        double previousOldestBar = _smoother.Candles.FirstOrDefault().Time;
        _smoother.ApplySeries(ChartSeriesMapping.ToSmoothed(series));
        //  A prepend moves every existing bar's index: count the bars older
        //  than the previous oldest so follow mode and drawings stay put.
        int shift = previousOldestBar <= 0 ? 0
            : _smoother.Candles.TakeWhile(candle => candle.Time < previousOldestBar).Count();
        _host?.SetCandles(ChartSeriesMapping.ToCCandles(_smoother.Candles), shift);
    }

    internal void ApplyQuote(ShapedQuoteUpdated quote)
    {
        if (quote.SymbolId != Cell.Symbol) return;
        // A quote that fails to parse sets bid and ask to 0, which skips smoothing and sends zeros
        // to the engine.
        bool hasPrices = ChartSeriesMapping.TryParseQuote(quote, out double bid, out double ask);
        (bid, ask) = hasPrices ? (bid, ask) : (0, 0);
        // The forming candle is captured only when the smoother reports that it changed, so
        // unchanged quotes update only the bid and ask lines.
        SmoothedCandle? forming = bid > 0 && _smoother.SmoothQuote(bid, quote.IsSnapshot) ? _smoother.LastCandle : null;
        _host?.Enqueue(engine =>
        {
            ChartEngineInterop.mfx_engine_set_bid_ask(engine, bid, ask);
            if (forming is { } candle) ChartEngineInterop.mfx_engine_update_last(engine, ChartSeriesMapping.ToCCandle(candle));
        });
    }

    /// <summary>
    /// Clears every per-series state, including the backfill marker so the next series can request
    /// history again, and returns the engine to follow mode with no crosshair.
    /// </summary>
    internal void Reset()
    {
        _priceScaleDrag = null;
        _crosshair.Hide();
        _smoother.Reset(); _lastBackfill = 0;
        InitialViewport = null;
        _host?.SetCandles([], 0);
        _host?.Enqueue(engine =>
        {
            ChartEngineInterop.mfx_engine_set_bid_ask(engine, 0, 0);
            ChartEngineInterop.mfx_engine_set_follow(engine, true);
            ChartEngineInterop.mfx_engine_clear_crosshair(engine);
        });
    }
    //  A pane without a bar at `time` clears its crosshair.
    internal void SetLinkedCrosshair(double? time)
    {
        var bars = _smoother.Candles;
        // The plot width is converted to physical pixels to match the engine's spacing and right
        // index.
        double width = Math.Max(0, _surface.ActualWidth - PriceAxis) * ScaleX;
        _host?.Enqueue(engine => SetLinkedCrosshair(engine, bars, width, time));
    }

    internal static void SetLinkedCrosshair(nint engine, IReadOnlyList<SmoothedCandle> bars, double width, double? time)
    {
        // Times outside the pane's range, or without a matching bar, clear the crosshair instead
        // of snapping to a nearby bar.
        if (time is not { } timestamp || bars.Count == 0 || timestamp < bars[0].Time || timestamp > bars[^1].Time
            || ChartDrawingCoordinates.BarIndex(bars, timestamp) is not { } barIndex)
        {
            ChartEngineInterop.mfx_engine_clear_crosshair(engine);
            return;
        }
        double right = ChartEngineInterop.mfx_engine_right_index(engine);
        double spacing = ChartEngineInterop.mfx_engine_bar_spacing(engine);
        // Example: width 1000, right 299, spacing 10, bar 290 gives x = 1000 − 90 = 910; an x
        // outside 0..width becomes NaN, so no vertical line is drawn.
        double x = width - (right - barIndex) * spacing;
        ChartEngineInterop.mfx_engine_set_crosshair_vertical(engine, x < 0 || x > width ? float.NaN : (float)x);
    }

    //  Bar time under a plot x: mirrors round(right − (w − x)/barSpacing).
    internal static double? CrosshairTime(nint engine, IReadOnlyList<SmoothedCandle> bars, double width, double x)
    {
        double spacing = ChartEngineInterop.mfx_engine_bar_spacing(engine);
        if (spacing <= 0 || x < 0 || x > width) return null;
        // Example: width 1000, spacing 10, right 299, x 905 gives 299 − 9.5 = 289.5, which
        // Math.Round takes to the even value 290.
        double index = Math.Round(ChartEngineInterop.mfx_engine_right_index(engine) - (width - x) / spacing);
        return index >= 0 && index < bars.Count ? bars[(int)index].Time : null;
    }

    void OnPressed(object sender, PointerRoutedEventArgs args)
    {
        var point = args.GetCurrentPoint(_surface);
        // A middle click toggles the crosshair and redraws it right away at the click, so the
        // change shows without moving the pointer.
        if (point.Properties.PointerUpdateKind == PointerUpdateKind.MiddleButtonPressed)
        {
            ToggleCrosshair();
            _crosshair.Move(point.Position, _showCrosshair || _workspaceCrosshair || _linkedCrosshair);
            args.Handled = true; return;
        }
        // A new gesture starts only with the host present, no other gesture running, the left
        // button down and pointer capture granted.
        if (_host is not { } host || _gesturePointer is not null || !point.Properties.IsLeftButtonPressed || !_surface.CapturePointer(args.Pointer)) return;
        _gesturePointer = args.Pointer.PointerId;
        args.Handled = true;
        if (ChartPriceScaleDrag.IsOnAxis(_surface.ActualWidth, point.Position.X))
        {
            _crosshair.Suspend(point.Position, false);
            _priceScaleDrag = new(host, point.Position.Y, _surface.ActualHeight);
        }
        else
        {
            // The drawing overlay gets the first chance to take the press; only a press it
            // declines starts a pan.
            _drawingPointer = _drawings?.Begin(point.Position) == true;
            if (!_drawingPointer) { _pointer = point.Position; _crosshair.Suspend(point.Position, false); }
        }
    }

    void OnMoved(object sender, PointerRoutedEventArgs args)
    {
        // While a gesture runs, other pointers are ignored; with no gesture, any pointer drives
        // hover.
        if (_gesturePointer is { } gesturePointer && gesturePointer != args.Pointer.PointerId) return;
        var point = args.GetCurrentPoint(_surface).Position;
        //  A live price-scale drag owns the cursor as a resize mode
        if (_priceScaleDrag == null) ChartCursor.Track(_surface, _surface.ActualWidth, point.X);
        _drawings?.Move(point);
        if (_priceScaleDrag is { } scaleDrag) { scaleDrag.Move(point.Y); return; }
        if (_pointer is { } previous)
        {   //  dragging pans the chart
            // Deltas are scaled to physical pixels for the engine, and _pointer advances on each
            // move so every pan step is incremental.
            float dx = (float)(point.X - previous.X) * ScaleX, dy = (float)(point.Y - previous.Y) * ScaleY;
            _host?.Enqueue(engine => ChartEngineInterop.mfx_engine_pan(engine, dx, dy));
            _pointer = point;
        }
        else _crosshair.Move(point, _showCrosshair || _workspaceCrosshair || _linkedCrosshair
            || (_drawings != null && _drawings.Tool != ChartDrawingTool.Crosshair));
    }

    void OnReleased(object sender, PointerRoutedEventArgs args)
    {
        if (_gesturePointer != args.Pointer.PointerId) return;
        var current = args.GetCurrentPoint(_surface);
        // Releasing some other button while the left one is still held keeps the gesture going.
        if (current.Properties.IsLeftButtonPressed) return;   //  left button still down
        _gesturePointer = null;
        var point = current.Position;
        if (_drawingPointer) { _drawingPointer = false; _drawings?.End(point); }
        // The price scale gets a final move to the release position before the drag is dropped.
        _priceScaleDrag?.Move(point.Y);
        if (_pointer != null || _priceScaleDrag != null) _crosshair.Suspend(point, false);
        _priceScaleDrag = null; _pointer = null;
        _surface.ReleasePointerCapture(args.Pointer);
        // A finished pan may have scrolled the oldest bar into view.
        RequestBackfillNearEdge();
    }

    void OnCaptureLost(object sender, PointerRoutedEventArgs args)
    {
        if (_gesturePointer != args.Pointer.PointerId) return;
        // Every gesture state is cleared, including any unfinished drawing in the overlay.
        _gesturePointer = null; _pointer = null; _priceScaleDrag = null; _drawingPointer = false; _drawings?.CancelPointer();
        _crosshair.Suspend(args.GetCurrentPoint(_surface).Position, false);  //  hover still over the surface
    }

    internal event Action<double>? CandlePicked;

    //  Click (without drag) picks the candle under the pointer
    void OnTapped(object sender, TappedRoutedEventArgs args)
    {
        if (CandlePicked == null) return;
        // The tap position is scaled to physical pixels so it uses the same units as width and the
        // engine's spacing.
        double x = args.GetPosition(_surface).X * ScaleX;
        double width = Math.Max(0, _surface.ActualWidth - PriceAxis) * ScaleX;
        var bars = _smoother.Candles;
        _host?.Enqueue(engine =>
        {
            if (CrosshairTime(engine, bars, width, x) is not { } time) return;
            DispatcherQueue.TryEnqueue(() => { if (!_disposed) CandlePicked?.Invoke(time); });
        });
    }

    /// <summary>
    /// The oldest bar time, scaled by 1000, at the most recent backfill request; it prevents asking
    /// twice for the same edge.
    /// </summary>
    long _lastBackfill;
    void RequestBackfillNearEdge()
    {
        long earliest = (long)(_smoother.Candles.FirstOrDefault().Time * 1000);
        // An empty series gives 0 and never requests backfill.
        if (earliest <= 0 || earliest == _lastBackfill) return;
        _host?.Enqueue(engine =>
        {
            // Backfill is requested only when the leftmost visible index is 12 bars or fewer from
            // the oldest loaded bar.
            if (ChartEngineInterop.mfx_engine_leftmost_visible_index(engine) > 12) return;
            DispatcherQueue.TryEnqueue(() =>
            {   //  the queued visibility check can land after this pane closed
                // The marker is checked again here because another request may have been posted
                // between the two queued steps.
                if (_disposed || _lastBackfill == earliest) return;
                _lastBackfill = earliest;
                BackfillRequested?.Invoke(earliest);
            });
        });
    }

    public void Dispose()
    {
        // The flag is set first so callbacks already queued on the dispatcher drop their work; the
        // swap chain is detached from the panel before the host is disposed.
        _disposed = true;
        _crosshair.Hide();
        _drawings?.Dispose();
        _native?.SetSwapChain(IntPtr.Zero);
        _host?.Dispose(); _host = null;
    }
}
