namespace JalroLia.State;

/// <summary>The TradingView page's state.</summary>
public sealed class TradingViewStatus
{
    /// <summary>The provisioned connector, when there is one, kept whole rather than as flattened
    /// copies of its fields.</summary>
    public Sylerex.Desktop.V1.PineConnectorView? Connector { get; internal set; }
    /// The connector still needs to be set up.
    public bool NeedsSetup { get; internal set; }
    /// Provisioning refused the request, as distinct from the service being unreachable.
    public bool NotProvisioned { get; internal set; }
    /// <summary>
    /// An empty string means there is no failure to show.
    /// </summary>
    public string Failure { get; internal set; } = "";
    /// <summary>
    /// Starts as an empty array so the page can list signals before any load. The internal setters
    /// limit updates to this assembly.
    /// </summary>
    public IReadOnlyList<Sylerex.Desktop.V1.PineSignalView> Signals { get; internal set; }
        = Array.Empty<Sylerex.Desktop.V1.PineSignalView>();
}
