using System.Runtime.InteropServices;

namespace JalroLia;

/// <summary>
/// P/Invoke surface of the native chart engine: the engine renders the chart into the window's
/// SwapChainPanel through its Direct3D renderer, and runs chart scripts and backtest sessions.
/// It shares the <c>mfx_</c> ABI and library of the Core bindings (Sylerex NativeMethods).
/// Strings go in as UTF-8; a string the engine returns is a UTF-8 pointer the caller copies and
/// then releases with <see cref="mfx_string_free"/> (see <c>ChartScripts.ReadString</c>). A null
/// pointer means no result. Every engine call runs on the chart's render thread (ChartHost.Enqueue).
/// </summary>
internal static partial class ChartEngineInterop
{
    internal const string Dll = "sylerex_abi";

    /// <summary>One bar as the engine reads it: time in seconds, prices, tick volume, and 1 for a
    /// bar that is still forming.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CCandle
    {
        public double Time;
        public double Open;
        public double High;
        public double Low;
        public double Close;
        public double Volume;
        public byte IsOpen;
    }

    // ---- strings -------------------------------------------------------------------------

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_string_free(nint value);

    // ---- Direct3D renderer ----------------------------------------------------------------

    /// <summary>Sizes are physical pixels; a zero handle means the renderer could not be created.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint mfx_d3d_renderer_create(int widthPx, int heightPx, float scaleX, float scaleY);

    /// <summary>False when the swap chain could not be resized in place.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool mfx_d3d_renderer_resize(nint renderer, int widthPx, int heightPx, float scaleX, float scaleY);

    /// <summary>The IDXGISwapChain handed to the panel through ISwapChainPanelNative.SetSwapChain.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint mfx_d3d_renderer_swapchain(nint renderer);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_d3d_renderer_destroy(nint renderer);

    // ---- engine lifetime, data and rendering ---------------------------------------------

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint mfx_engine_create();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_destroy(nint engine);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_render_d3d(nint engine, nint renderer, int widthPx, int heightPx, float scale);

    /// <summary>Replaces every candle; a null pointer with a zero count clears the chart.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void mfx_engine_set_candles(nint engine, CCandle* candles, nuint count);

    /// <summary>Replaces the newest candle, or appends it when its time is newer.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_update_last(nint engine, CCandle candle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nuint mfx_engine_candle_count(nint engine);

    /// <summary>Zero for both clears the bid and ask lines.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_bid_ask(nint engine, double bid, double ask);

    /// <summary>-1 lets the engine choose the decimals.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_price_digits(nint engine, int digits);

    // ---- viewport -------------------------------------------------------------------------

    /// <summary>Fractional index of the bar at the plot's right edge.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern double mfx_engine_right_index(nint engine);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern double mfx_engine_leftmost_visible_index(nint engine);

    /// <summary>Bar spacing in physical pixels.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern double mfx_engine_bar_spacing(nint engine);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool mfx_engine_is_following(nint engine);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_follow(nint engine, [MarshalAs(UnmanagedType.U1)] bool follow);

    /// <summary>Moves the right index by a number of bars, so a prepend keeps the view in place.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_shift_right_index(nint engine, int bars);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_restore_viewport(nint engine, double rightIndex, double spacing,
        [MarshalAs(UnmanagedType.U1)] bool follow);

    /// <summary>Deltas in physical pixels.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_pan(nint engine, float dx, float dy);

    /// <summary>Zooms by a factor about a physical-pixel x.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_pinch(nint engine, float factor, float centerX);

    // ---- price axis -----------------------------------------------------------------------

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern double mfx_engine_price_min(nint engine);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern double mfx_engine_price_max(nint engine);

    /// <summary>Fixes the visible price range until the auto range is reset.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_price_range(nint engine, double min, double max);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_reset_auto_price(nint engine);

    /// <summary>Price to y and back, for a plot of the given height.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern float mfx_engine_price_to_y_h(nint engine, double price, float height);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern double mfx_engine_y_to_price_h(nint engine, float y, float height);

    // ---- crosshair ------------------------------------------------------------------------

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_clear_crosshair(nint engine);

    /// <summary>NaN hides the vertical line.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_crosshair_vertical(nint engine, float x);

    /// <summary>JSON readout (price, candle, indicator values) at a point; older engines lack it.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint mfx_engine_crosshair_details(nint engine, float x, float y, float height);

    // ---- appearance -----------------------------------------------------------------------

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_theme_dark(nint engine, [MarshalAs(UnmanagedType.U1)] bool dark);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_chart_type(nint engine, int type);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_volume(nint engine, [MarshalAs(UnmanagedType.U1)] bool visible);

    /// <summary>0 solid, 1 dashed, 2 dotted.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_grid_style(nint engine, int style);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_square_grid(nint engine, [MarshalAs(UnmanagedType.U1)] bool square);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_price_line_mode(nint engine, int mode);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_time_label_min_spacing(nint engine, float pixels);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_axis_label_min_spacing(nint engine, float pixels);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_price_label_edge_inset(nint engine, float pixels);

    /// <summary>The legacy quote-marker layout, for engines without plot price tags.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_price_label_avoid_chips(nint engine, [MarshalAs(UnmanagedType.U1)] bool avoid,
        float[]? chips, nuint count);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_plot_price_tags(nint engine, [MarshalAs(UnmanagedType.U1)] bool enabled);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_right_margin_bars(nint engine, int bars);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_price_pane_padding(nint engine, float fraction);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_volume_pane_fraction(nint engine, float fraction);

    /// <summary>The colour setters take one ARGB value each (ChartColors.Fields).</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_bg_color(nint engine, uint argb);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_grid_color(nint engine, uint argb);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_axis_text_color(nint engine, uint argb);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_bull_border(nint engine, uint argb);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_bull_fill(nint engine, uint argb);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_bear_border(nint engine, uint argb);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_bear_fill(nint engine, uint argb);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_bid_color(nint engine, uint argb);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_ask_color(nint engine, uint argb);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_vol_up_color(nint engine, uint argb);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_vol_down_color(nint engine, uint argb);

    // ---- indicators -----------------------------------------------------------------------

    /// <summary>The bundled indicator catalogue as JSON.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint mfx_indicator_catalog();

    /// <summary>Adds an indicator from its JSON config ({type, params, visible}); 0 when refused.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern ulong mfx_engine_add_indicator(nint engine, [MarshalAs(UnmanagedType.LPUTF8Str)] string config);

    /// <summary>False when the engine refused the new config.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool mfx_engine_update_indicator(nint engine, ulong id, [MarshalAs(UnmanagedType.LPUTF8Str)] string config);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_remove_indicator(nint engine, ulong id);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_engine_set_indicator_visible(nint engine, ulong id, [MarshalAs(UnmanagedType.U1)] bool visible);

    /// <summary>The applied indicators as a JSON list.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint mfx_engine_list_indicators(nint engine);

    // ---- scripts on the chart -------------------------------------------------------------

    /// <summary>The compile report (verdict, reasons, inputs) as JSON.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint mfx_script_compile([MarshalAs(UnmanagedType.LPUTF8Str)] string source);

    /// <summary>The built-in functions and variables as JSON.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint mfx_script_builtins();

    /// <summary>The script ledger as JSON, saved to mscript-ledger.json when the scripts close.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint mfx_script_ledger();

    /// <summary>The other series the chart's scripts request, as JSON.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint mfx_engine_script_requests(nint engine);

    /// <summary>The script alerts raised since the last call, as JSON.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint mfx_engine_drain_script_events(nint engine);

    /// <summary>Supplies a requested series to one script indicator.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void mfx_engine_set_script_series(nint engine, ulong indicator,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string symbol, [MarshalAs(UnmanagedType.LPUTF8Str)] string timeframe,
        CCandle* candles, nuint count);

    // ---- backtest sessions ----------------------------------------------------------------

    /// <summary>Opens a strategy session from source, inputs JSON and host JSON; zero on failure.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint mfx_script_session_open([MarshalAs(UnmanagedType.LPUTF8Str)] string source,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string inputs, [MarshalAs(UnmanagedType.LPUTF8Str)] string host);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void mfx_script_session_set_candles(nint session, CCandle* candles, nuint count);

    /// <summary>Runs the bars of one window; JSON with ranTo, intents, requests and errors.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint mfx_script_session_run(nint session, uint windowFrom, uint windowTo,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string windowJson);

    /// <summary>The strategy report as JSON.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint mfx_script_session_report(nint session);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_script_session_close(nint session);
}

/// <summary>
/// The engine library's native statement formatter, used by the statement export.
/// </summary>
internal static class JalroLiaInterop
{
    /// <summary>The native layout of <see cref="Sylerex.Interop.mfx_statement_v1"/>: the rows as an
    /// array of UTF-8 string pointers.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeStatement
    {
        public uint Version;
        public nint Rows;
        public ulong RowCount;
    }

    [DllImport(ChartEngineInterop.Dll, EntryPoint = "mfx_statement_document", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint StatementDocument(in NativeStatement statement, byte format);

    /// <summary>Formats the statement's ledger rows as CSV (format 0) or PDF (format 1). The result
    /// is an engine string: read it with ChartScripts.ReadString, which frees it; null on failure.</summary>
    internal static unsafe nint mfx_statement_document(Sylerex.Interop.mfx_statement_v1 statement, byte format)
    {
        var rows = new nint[statement.Rows.Length];
        try
        {
            for (var index = 0; index < rows.Length; index++)
                rows[index] = Marshal.StringToCoTaskMemUTF8(statement.Rows[index]);
            fixed (nint* pointer = rows)
            {
                var native = new NativeStatement { Version = statement.Version, Rows = (nint)pointer, RowCount = statement.RowCount };
                return StatementDocument(in native, format);
            }
        }
        finally
        {
            foreach (var row in rows) Marshal.FreeCoTaskMem(row);
        }
    }
}
