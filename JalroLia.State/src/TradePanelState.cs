namespace JalroLia.State;

/// <summary>The kinds of trade commands the trade panel issues.</summary>
public enum TradeKind
{
    PlaceMarket,
    PlacePending,
    ClosePosition,
    CloseBy,
    ModifyProtection,
    CancelPending,
    LoadHistory,
    EditPendingOrder,
    PartialClose,
}

/// <summary>Which open positions a bulk close applies to.</summary>
public enum PositionCloseFilter
{
    All,
    Long,
    Short,
    Profit,
    Loss,
}

/// <summary>
/// The book an empty-state headline is reconciled against.
/// </summary>
public enum ReconciliationAuthority
{
    /// <summary>
    /// None is declared last, so the zero value, and thus a default field, is PositionBook rather
    /// than None.
    /// </summary>
    PositionBook,
    PendingBook,
    None,
}
