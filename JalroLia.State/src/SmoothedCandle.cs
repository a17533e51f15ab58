using Sylerex.Desktop.V1;

namespace JalroLia.State;

/// <summary>
/// One bar of a chart series: its open time, OHLC prices, volume, and
/// whether the bar is still open.
/// </summary>
public struct SmoothedCandle
{
    /// <summary>Bar open time.</summary>
    public double Time;
    public double Open, High, Low, Close, Volume;
    /// <summary>
    /// IsOpen defaults to false, so a default-constructed bar counts as closed.
    /// </summary>
    public bool IsOpen;
}
