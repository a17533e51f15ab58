/*
 * Holds one pending order as bindable display text. From builds a row that carries only the order
 * id and then calls Update, which copies each field from a PendingOrderDisplay, swaps empty volume
 * and price values for a dash, and formats the creation time on the local clock. Setters raise
 * PropertyChanged only when the text actually changes, and Side and OrderType also re-raise
 * TypeLabel because that label is derived from both.
 */
using System.ComponentModel;
using Sylerex.Desktop.V1;

namespace JalroLia.State;

/// <summary>One pending-order board row.</summary>
public sealed class PendingRow : INotifyPropertyChanged
{
    private string _side;
    private string _orderType;
    private string _state;
    private string _volume;
    private string _triggerPrice;
    private string _stopLoss;
    private string _takeProfit;
    private string _createdAt;

    public PendingRow(string pendingOrderId, string symbol, string side, string orderType, string state,
        string volume, string triggerPrice, string stopLoss, string takeProfit, string createdAt)
    {
        PendingOrderId = pendingOrderId;
        Symbol = symbol;
        _side = side; _orderType = orderType; _state = state; _volume = volume;
        _triggerPrice = triggerPrice; _stopLoss = stopLoss; _takeProfit = takeProfit;
        _createdAt = createdAt;
    }

    public string PendingOrderId { get; }
    /// <summary>
    /// Symbol is a plain auto-property, so a changed symbol raises no PropertyChanged event.
    /// </summary>
    public string Symbol { get; private set; }
    public string Side { get => _side; private set { Set(ref _side, value, nameof(Side)); Raise(nameof(TypeLabel)); } }
    public string OrderType { get => _orderType; private set { Set(ref _orderType, value, nameof(OrderType)); Raise(nameof(TypeLabel)); } }
    public string State { get => _state; private set => Set(ref _state, value, nameof(State)); }
    public string Volume { get => _volume; private set => Set(ref _volume, value, nameof(Volume)); }
    public string TriggerPrice { get => _triggerPrice; private set => Set(ref _triggerPrice, value, nameof(TriggerPrice)); }
    public string StopLoss { get => _stopLoss; private set => Set(ref _stopLoss, value, nameof(StopLoss)); }
    public string TakeProfit { get => _takeProfit; private set => Set(ref _takeProfit, value, nameof(TakeProfit)); }
    public string CreatedAt { get => _createdAt; private set => Set(ref _createdAt, value, nameof(CreatedAt)); }

    /// <summary>
    /// Known codes map to words and unknown codes pass through verbatim; for example "SIDE_BUY"
    /// with "ORDER_TYPE_STOP" gives "Buy Stop", and "SIDE_SELL" with "X" gives "Sell X".
    /// </summary>
    public string TypeLabel => $"{(Side == "SIDE_BUY" ? "Buy" : Side == "SIDE_SELL" ? "Sell" : Side)} " +
                               $"{(OrderType == "ORDER_TYPE_LIMIT" ? "Limit" : OrderType == "ORDER_TYPE_STOP" ? "Stop" : OrderType)}";

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private void Set(ref string field, string value, string name)
    {
        // An ordinal string equality check means re-applying an identical snapshot raises no
        // events.
        if (field != value) { field = value; Raise(name); }
    }

    public static PendingRow From(PendingOrderDisplay order)
    {
        // Empty placeholders are overwritten at once by Update before the row is returned.
        var row = new PendingRow(order.PendingOrderId, "", "", "", "", "", "", "", "", "");
        row.Update(order);
        return row;
    }

    /// <summary>Applies a snapshot/change value; missing values are displayed as a dash.</summary>
    public void Update(PendingOrderDisplay order)
    {
        Symbol = order.SymbolId;
        Side = order.Side;
        OrderType = order.OrderType;
        State = order.State;
        Volume = Dash(order.Volume);
        TriggerPrice = Dash(order.TriggerPrice);
        StopLoss = Dash(order.StopLoss);
        TakeProfit = Dash(order.TakeProfit);
        // Empty text becomes a dash, and text that cannot be parsed is shown unchanged.
        CreatedAt = MoneyDisplay.DisplayTimestamp(order.CreatedAt);
    }

    private static string Dash(string value) => string.IsNullOrEmpty(value) ? "—" : value;
}
