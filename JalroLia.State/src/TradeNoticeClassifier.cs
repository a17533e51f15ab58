namespace JalroLia.State;

/// <summary>How a trade notice reads: work under way, done, unconfirmed, or failed.</summary>
public enum NoticeKind
{
    Info,
    Progress,
    Success,
    Unconfirmed,
    Failure,
}

/// <summary>Classifies a trade notice by its text, as the pending-edit notices are worded.</summary>
public static class TradeNoticeClassifier
{
    public static NoticeKind Notice(string message)
    {
        if (message.Contains("could not be confirmed", StringComparison.OrdinalIgnoreCase)) return NoticeKind.Unconfirmed;
        if (message.Contains("could not", StringComparison.OrdinalIgnoreCase)
            || message.Contains("was cancelled", StringComparison.OrdinalIgnoreCase)) return NoticeKind.Failure;
        if (message.EndsWith('…')) return NoticeKind.Progress;
        if (message.Contains("accepted", StringComparison.OrdinalIgnoreCase)) return NoticeKind.Success;
        return NoticeKind.Info;
    }
}
