namespace JalroLia;

/// <summary>The actions a chart trade dial offers on a position or pending-order line.</summary>
public enum TradeDialAction
{
    Modify,
    BreakevenTrailing,
    TakeProfit,
    StopLoss,
    Close,
}
