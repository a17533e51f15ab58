/*
 * Converts a HistoryRow into a record of ready-to-show strings through From. Numbers and
 * timestamps go through MoneyDisplay, known state and order-type codes become short labels, and
 * empty text fields or tickets show "—". Unknown codes are shown as they arrive.
 */
using Sylerex.Desktop.V1;

namespace JalroLia.State;

public sealed record HistoryDisplayRow(
    string OrderId,
    string PositionId,
    string Symbol,
    string Side,
    string TypeLabel,
    string State,
    string StateLabel,
    string Volume,
    string ClosedVolume,
    string OpenPrice,
    string ClosePrice,
    string GrossPnl,
    string RealizedPnlNet,
    string Commission,
    string Swap,
    string StopLoss,
    string TakeProfit,
    string CreatedAt,
    string ClosedAt,
    string Ticket,
    string DealTicket)
{
    /// <summary>
    /// Computed from the already formatted net P&amp;L text each time it is read, so it always
    /// follows whatever RealizedPnlNet holds.
    /// </summary>
    public PnlTone PnlTone => Tone.For(RealizedPnlNet);
    /// <summary>
    /// Not a positional parameter, so From sets it in an object initializer after construction; it
    /// defaults to an empty string.
    /// </summary>
    public string CloseComment { get; init; } = "";

    public static HistoryDisplayRow From(HistoryRow row) => new(
        OrderId: row.OrderId,
        PositionId: Dash(row.PositionId),
        Symbol: row.SymbolId,
        Side: row.Side,
        TypeLabel: MapOrderType(row.OrderType),
        State: row.State,
        StateLabel: HistoryStateLabel(row.State) + (row.CloseReason == "CLOSE_BY" ? " · Close By" : ""),
        Volume: MoneyDisplay.DisplayDecimal(row.Volume),
        ClosedVolume: MoneyDisplay.DisplayDecimal(row.ClosedVolume),
        OpenPrice: MoneyDisplay.DisplayDecimal(row.OpenPrice),
        ClosePrice: MoneyDisplay.DisplayDecimal(row.ClosePrice),
        GrossPnl: MoneyDisplay.MapPnl(row.RealizedPnlGross).Text,
        RealizedPnlNet: MoneyDisplay.MapPnl(row.RealizedPnlNet).Text,
        Commission: MoneyDisplay.DisplayDecimal(row.Commission),
        Swap: MoneyDisplay.DisplayDecimal(row.Swap),
        StopLoss: MoneyDisplay.DisplayDecimal(row.StopLoss),
        TakeProfit: MoneyDisplay.DisplayDecimal(row.TakeProfit),
        CreatedAt: MoneyDisplay.DisplayTimestamp(row.CreatedAt),
        ClosedAt: MoneyDisplay.DisplayTimestamp(row.ClosedAt),
        Ticket: row.TicketNumber > 0 ? $"#{row.TicketNumber}" : "—",
        DealTicket: row.DealTicket > 0 ? $"#{row.DealTicket}" : "—")
    {
        CloseComment = row.CloseComment
    };

    /// <summary>
    /// Public, so other code can label a raw state the same way; empty input gives "—" and other
    /// unknown codes are returned unchanged.
    /// </summary>
    public static string HistoryStateLabel(string raw) => raw switch
    {
        "ORDER_STATE_CLOSED" => "Closed",
        "ORDER_STATE_FILLED" => "Filled",
        "ORDER_STATE_CANCELLED" => "Cancelled",
        "ORDER_STATE_PARTIALLY_CLOSED" => "Partial",
        _ => raw.Length == 0 ? "—" : raw
    };

    private static string MapOrderType(string raw) => raw switch
    {
        "ORDER_TYPE_MARKET" => "Market",
        "ORDER_TYPE_LIMIT" => "Limit",
        "ORDER_TYPE_STOP" => "Stop",
        _ => raw.Length == 0 ? "—" : raw
    };

    private static string Dash(string value) => string.IsNullOrEmpty(value) ? "—" : value;
}
