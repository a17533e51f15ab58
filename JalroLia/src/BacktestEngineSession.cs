/*
 * Wraps a native strategy-engine session handle. The constructor opens it from script source,
 * inputs JSON and host, SetCandles loads the historical bars into it, and Run advances the script
 * over one frame window and returns its intents JSON. Report parses the session's report, and
 * Dispose closes the handle.
 */
using System.Text.Json;
namespace JalroLia;

internal sealed class BacktestEngineSession : IDisposable
{
    private IntPtr _session;
    internal BacktestEngineSession(string source, string host, string inputs = "{}")
    {
        _session = ChartEngineInterop.mfx_script_session_open(source, inputs, host);
        if (_session == IntPtr.Zero) throw new InvalidOperationException("The strategy engine could not open this script.");
    }
    internal JsonDocument Report()
        => JsonDocument.Parse(ChartScripts.ReadString(ChartEngineInterop.mfx_script_session_report(_session)) ?? "{}");
    internal unsafe int SetCandles(Sylerex.Desktop.V1.BarSeriesChanged series)
    {
        var candles = ChartSeriesMapping.ToCandles(series);
        // The count check rejects a mapping that dropped any bar, so the native session is never
        // given a partial series.
        if (candles.Length == 0 || candles.Length != series.Bars.Count) throw new InvalidOperationException("The historical candles could not be read in order.");
        // Pinning keeps the managed array from moving while the native call reads it through the
        // pointer.
        fixed (ChartEngineInterop.CCandle* pointer = candles)
            ChartEngineInterop.mfx_script_session_set_candles(_session, pointer, (nuint)candles.Length);
        return candles.Length;
    }
    internal (uint RanTo, string Intents) Run(Sylerex.Desktop.V1.BacktestFrame frame)
    {
        using var document = JsonDocument.Parse(ChartScripts.ReadString(ChartEngineInterop.mfx_script_session_run(_session, frame.WindowFrom, frame.WindowTo, frame.WindowJson)) ?? "{}");
        var root = document.RootElement;
        if (root.TryGetProperty("errors", out var errors) && errors.GetArrayLength() > 0) throw new InvalidOperationException(string.Join("; ", errors.EnumerateArray().Select(error => error.GetString())));
        if (root.TryGetProperty("requests", out var requests) && requests.GetArrayLength() > 0) throw new InvalidOperationException("Strategy Tester supports single-series scripts. This strategy requests another symbol or timeframe.");
        // ranTo must lie in (WindowFrom, WindowTo]; for a window of 100 to 150, values 101 through
        // 150 pass.
        if (!root.TryGetProperty("ranTo", out var ranTo) || !ranTo.TryGetUInt32(out var processed) || processed <= frame.WindowFrom || processed > frame.WindowTo)
            throw new InvalidOperationException("The strategy engine returned an out-of-sequence window.");
        // RanTo is ranTo minus one, so a ranTo of 150 returns 149; a missing intents property
        // yields "[]".
        return (processed - 1, root.TryGetProperty("intents", out var intents) ? intents.GetRawText() : "[]");
    }
    public void Dispose()
    {
        // Zeroing the field after close makes a repeated Dispose return here instead of closing
        // the same handle twice.
        if (_session == IntPtr.Zero) return;
        ChartEngineInterop.mfx_script_session_close(_session);
        _session = IntPtr.Zero;
    }
}
