using System.Collections.Generic;
using System.ComponentModel;

using Sylerex.Desktop.V1;

namespace JalroLia.State;

public sealed partial class TerminalState : INotifyPropertyChanged
{
    private sealed partial record ChartSettings
    {
        /// <summary>
        /// Reads and init both go through _quickTradeVolume, so this property is only a view of that field.
        /// </summary>
        public string QuickTradeVolume { get => _quickTradeVolume; init => _quickTradeVolume = value; }
    }

    /// <summary>The result of a trade-account request. While the request is
    /// still in flight it is neither a success nor a failure; otherwise it
    /// succeeded exactly when it carries no failure sentence.</summary>
    public sealed record RegisterOutcome
    {
        /// <summary>The request is still awaited.</summary>
        public bool InFlight { get; init; } = false;
        public string TradeAccount { get; init; } = "";
        /// <summary>Server-supplied text for an explicit refusal.</summary>
        public string Message { get; init; } = "";
        public bool IsDemo { get; init; } = false;
        public string Status { get; init; } = "";
        /// <summary>The complete, user-presentable failure sentence, so no
        /// renderer rebuilds one from its own phrasing.</summary>
        public string FailureCopy { get; init; } = "";
        /// <summary>
        /// A request that is still awaited is never a success. Once it finishes, an empty
        /// FailureCopy means success even when Message holds text, so renderers should test this
        /// rather than Message.
        /// </summary>
        public bool Succeeded => !InFlight && FailureCopy.Length == 0;
    }

    /// <summary>One server operation in a pending-order edit transaction.</summary>
    private sealed record PendingEditOperation(
        ulong CommandId,
        PendingEditStage Stage,
        string OrderId,
        PlacePendingOrder Original,
        PlacePendingOrder Replacement);

    private sealed class QuickTradeChart
    {
        /// <summary>
        /// The property cannot be reassigned, but the list is changed in place, so every reader
        /// shares one instance.
        /// </summary>
        public List<QuickTradeCard> Cards { get; } = new();
        public bool DefaultDismissed { get; set; }
    }

    /// <summary>
    /// Labels which server step a PendingEditOperation performs within an edit transaction.
    /// </summary>
    private enum PendingEditStage
    {
        Cancel,
        Replace,
        Restore,
    }
}

/// <summary>A position row and the opposite row that Close by pairs it with,
/// with the order ids and volumes of both legs.</summary>
public sealed record CloseByPair(
    string RowId,
    string OtherRowId,
    string OrderId,
    string OppositeOrderId,
    string Volume,
    string OppositeVolume);
