using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Windows.UI;
using static JalroLia.ChartEngineInterop;

namespace JalroLia;

/// <summary>The chart's scroll position, bar spacing and follow mode.</summary>
internal sealed record ChartViewport(double RightIndex, double Spacing, bool Follow);

/// <summary>
/// The chart render thread with its own Direct3D renderer and swapchain. Drives
/// the engine once a frame and presents to the window's swapchain panel.
/// </summary>
internal sealed class ChartHost : IDisposable
{
    private readonly Thread _thread;
    private volatile bool _stop;
    private IntPtr _engine, _renderer;
    private int _widthPx;
    private int _heightPx;
    private float _scaleX;
    private float _scaleY;
    private readonly Action<IntPtr> _onSwapChainReady;
    private long _frames;
    private volatile float _lastFrameMs;
    private readonly ConcurrentQueue<Action> _actions = new();

    // What the window's toolbar mirrors, published from the render thread and read
    // from the UI thread; it is null until the first frame has been rendered.
    private volatile ChartViewport? _viewport;
    /// <summary>
    /// Interlocked.Read keeps the 64-bit counter read whole, even in a 32-bit process.
    /// </summary>
    public long FramesRendered => Interlocked.Read(ref _frames);

    /// <summary>Most recent frame duration in milliseconds — one stopwatch tick across
    /// the whole queued-actions + render-call window, so it measures what the user
    /// waits for, not just the renderer submit. Not logged per-frame.</summary>
    public float LastFrameMs => _lastFrameMs;

    public ChartViewport? Viewport => _viewport;

    public void RestoreViewport(ChartViewport viewport) => Enqueue(engine =>
        mfx_engine_restore_viewport(engine, viewport.RightIndex, viewport.Spacing, viewport.Follow));

    public ChartHost(int widthPx, int heightPx, float scaleX, float scaleY, Action<IntPtr> onSwapChainReady)
    {
        // Both sides are clamped to at least 64 pixels, here and on every resize, so the renderer
        // is never created smaller than that.
        _widthPx = Math.Max(64, widthPx); _heightPx = Math.Max(64, heightPx);
        _scaleX = scaleX; _scaleY = scaleY; _onSwapChainReady = onSwapChainReady;
        _thread = new Thread(RenderThread) { Name = "sylerex-chart-render", IsBackground = true };
        _thread.Start();
    }

    /// <summary>Runs an engine call on the render thread. Only meaningful once
    /// <see cref="_engine"/> exists; a pre-start call is skipped.</summary>
    public void Enqueue(Action<IntPtr> engineCall) => _actions.Enqueue(() =>
    {
        if (_engine != IntPtr.Zero)
            engineCall(_engine);
    });

    public unsafe void SetCandles(CCandle[] candles, int prepended = 0)
    {
        // The candles array is read when the action runs on the render thread, not when this
        // method is called.
        _actions.Enqueue(() =>
        {
            if (_engine == IntPtr.Zero)
                return;
            // History entering on the left must not move a reader who scrolled back. The
            // engine's right index is unchanged by a prepend, so following mode is also
            // unchanged — shifting there would freeze it on old candles instead.
            fixed (CCandle* p = candles)
                mfx_engine_set_candles(_engine, candles.Length == 0 ? null : p, (nuint)candles.Length);
            if (prepended > 0 && !mfx_engine_is_following(_engine))
                mfx_engine_shift_right_index(_engine, prepended);
        });
    }

    public void EnqueueResize(int widthPx, int heightPx, float scaleX, float scaleY)
    {
        _actions.Enqueue(() =>
        {
            // Clamping happens inside the action, so the comparison below uses the same floor as
            // the constructor.
            widthPx = Math.Max(64, widthPx);
            heightPx = Math.Max(64, heightPx);
            if (_renderer == IntPtr.Zero ||
                (widthPx == _widthPx && heightPx == _heightPx && scaleX == _scaleX && scaleY == _scaleY)) return;
            // If the in-place resize fails, the renderer is replaced and its new swapchain is
            // handed to the callback again. If the replacement cannot be created, the render loop
            // ends on its next pass.
            if (mfx_d3d_renderer_resize(_renderer, widthPx, heightPx, scaleX, scaleY))
            {
                _widthPx = widthPx;
                _heightPx = heightPx;
                _scaleX = scaleX;
                _scaleY = scaleY;
                return;
            }
            mfx_d3d_renderer_destroy(_renderer);
            _renderer = mfx_d3d_renderer_create(widthPx, heightPx, scaleX, scaleY);
            _widthPx = widthPx;
            _heightPx = heightPx;
            _scaleX = scaleX;
            _scaleY = scaleY;
            if (_renderer != IntPtr.Zero)
                _onSwapChainReady(mfx_d3d_renderer_swapchain(_renderer));
        });
    }

    private void RenderThread()
    {
        try
        {
            // The engine is created and configured before the renderer, so the swapchain is
            // announced only after the engine is set up. Both handles belong to this thread and
            // are released in the finally block.
            _engine = mfx_engine_create();
            if (_engine == IntPtr.Zero)
                return;
            mfx_engine_set_theme_dark(_engine, true);
            mfx_engine_set_volume(_engine, true);
            // Terminal-standard defaults: the current candle closes into a dashed last-price
            // line across the plot, its value chip flush against the right rail, the grid as
            // a square lattice, a touch more headroom between candles and the pane edges, and
            // a thinner volume pane.
            mfx_engine_set_price_line_mode(_engine, 1);
            mfx_engine_set_time_label_min_spacing(_engine, 100f);
            mfx_engine_set_price_label_edge_inset(_engine, 6f);

            mfx_engine_set_axis_label_min_spacing(_engine, 24f);
            // Older engine builds lack the square grid; they keep their default grid columns.
            try
            {
                mfx_engine_set_square_grid(_engine, true);
            }
            catch (EntryPointNotFoundException)
            {
                RunLog.Line("engine has no square grid; using its default grid columns");
            }

            mfx_engine_set_right_margin_bars(_engine, 8);
            mfx_engine_set_price_pane_padding(_engine, 0.07f);
            mfx_engine_set_volume_pane_fraction(_engine, 0.14f);
            // Chip tags, when the engine has them: the last price lives in a one-line bar
            // on the plot's own edge, and no indicator's labels are pushed clear of it.
            // Older engine builds keep the legacy clamped-with-rail layout.
            try
            {
                mfx_engine_set_plot_price_tags(_engine, true);
            }
            catch (EntryPointNotFoundException)
            {
                mfx_engine_set_price_label_avoid_chips(_engine, true, null, 0);
                RunLog.Line("chart engine uses the legacy quote-marker layout");
            }

            _renderer = mfx_d3d_renderer_create(_widthPx, _heightPx, _scaleX, _scaleY);
            if (_renderer == IntPtr.Zero)
                return;
            // The callback runs on the render thread.
            _onSwapChainReady(mfx_d3d_renderer_swapchain(_renderer));

            var sw = Stopwatch.StartNew();
            long lastTicks = sw.ElapsedTicks;
            while (!_stop)
            {
                // Queued actions run before each frame, so candles, resizes and viewport restores
                // show up in the frame that follows them.
                while (_actions.TryDequeue(out var a))
                    a();
                // A stop requested while the actions ran ends the loop without drawing another
                // frame.
                if (_stop)
                    break;
                if (_renderer == IntPtr.Zero)
                    return;
                mfx_engine_render_d3d(_engine, _renderer, _widthPx, _heightPx, _scaleX);

                var now = new ChartViewport(
                    mfx_engine_right_index(_engine),
                    mfx_engine_bar_spacing(_engine),
                    mfx_engine_is_following(_engine));
                // The viewport is replaced only when a field changes, so the UI thread sees the
                // same instance until the view moves.
                if (_viewport is not { } previous ||
                    previous.RightIndex != now.RightIndex ||
                    previous.Spacing != now.Spacing ||
                    previous.Follow != now.Follow)
                    _viewport = now;
                Interlocked.Increment(ref _frames);
                long t = sw.ElapsedTicks;
                // Elapsed ticks become milliseconds. At a 10,000,000 Hz frequency, 166,667 ticks
                // give about 16.7 ms.
                _lastFrameMs = (float)((t - lastTicks) * 1000.0 / Stopwatch.Frequency);
                lastTicks = t;
            }
        }
        finally
        {
            // The renderer is destroyed before the engine that drew into it.
            if (_renderer != IntPtr.Zero)
            {
                mfx_d3d_renderer_destroy(_renderer);
                _renderer = IntPtr.Zero;
            }

            if (_engine != IntPtr.Zero)
            {
                mfx_engine_destroy(_engine);
                _engine = IntPtr.Zero;
            }
        }
    }

    public void Dispose()
    {
        // A second call returns at once. The join waits at most ten seconds, and because the
        // thread is a background thread it cannot hold the process open.
        if (_stop)
            return;
        _stop = true;
        _thread.Join(TimeSpan.FromSeconds(10));
    }
}
