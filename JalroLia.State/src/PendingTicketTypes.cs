namespace JalroLia.State;

/// <summary>
/// The pending order kinds the terminal can send, as user-visible labels and
/// their (command, state) wire pairs.
/// </summary>
public static class PendingTicketTypes
{
    /// <summary>
    /// The human-readable name of each pending-order kind the frontend can SEND.
    /// </summary>
    public static readonly string[] Labels = ["Buy Limit", "Sell Limit", "Buy Stop", "Sell Stop"];

    /// <summary>
    /// The label's wire identity for the pending-place request:
    /// (<c>Command</c>, <c>State</c>), or null for a label outside
    /// <see cref="Labels"/>.
    /// </summary>
    public static (string Command, string State)? Wire(string label) => label switch
    {
        "Buy Limit" => ("BUY", "LIMIT"),
        "Sell Limit" => ("SELL", "LIMIT"),
        "Buy Stop" => ("BUY", "STOP"),
        "Sell Stop" => ("SELL", "STOP"),
        _ => null,
    };
}
