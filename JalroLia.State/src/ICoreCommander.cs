using Sylerex.Desktop.V1;

namespace JalroLia.State;

/// <summary>
/// The tone a live profit-and-loss value is shown in.
/// </summary>
public enum PnlTone
{
    /// <summary>No live valuation for this row.</summary>
    Unavailable,
    /// <summary>Positive floating profit.</summary>
    Profit,
    /// <summary>Negative floating loss.</summary>
    Loss,
    /// <summary>Valued at exactly zero.</summary>
    Neutral,
}

/// <summary>
/// Sends core commands, returning a transport-owned command id used for
/// correlation and cancellation.
/// </summary>
public interface ICoreCommander
{
    /// <summary>
    /// The returned id is the one to pass to Cancel; the transport, not the caller, allocates it.
    /// </summary>
    ulong Send(CoreCommand command);

    void Cancel(ulong commandId);
}
