namespace JalroLia;

// PLACEHOLDER (to be completed): the P/Invoke surface of the native chart engine.
internal static partial class ChartEngineInterop
{
    internal struct CCandle { }
}
