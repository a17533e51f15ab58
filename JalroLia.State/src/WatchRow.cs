using System.ComponentModel;

namespace JalroLia.State;

/// <summary>
/// One Watch-panel row. Every displayable cell of a priceless symbol is an em-dash: a fabricated
/// price in a trading tool is worse than an empty one. Shaped bid/ask are exact decimal text; the
/// raw quote layer is never displayed.
/// </summary>
public sealed class WatchRow : INotifyPropertyChanged
{
    public const string DefaultPrice = "—";
    public const string DefaultSpread = "—";
    public const string DefaultChange = "—";

    private string _bid = DefaultPrice;
    private string _ask = DefaultPrice;
    private string _spread = DefaultSpread;
    private string _dailyChange = DefaultChange;
    private TickDirection _bidTone = TickDirection.Dashed;
    private TickDirection _askTone = TickDirection.Dashed;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public WatchRow(string symbolId)
    {
        SymbolId = symbolId;
        DisplayName = symbolId;
    }

    public string SymbolId { get; }
    public string DisplayName { get; set; }
    public int PricePrecision { get; set; }
    public bool IsTradable { get; set; }

    /// <summary>
    /// These setters notify on every assignment, even when the value is unchanged.
    /// </summary>
    public string Bid { get => _bid; private set { _bid = value; Raise(nameof(Bid)); } }
    public string Ask { get => _ask; private set { _ask = value; Raise(nameof(Ask)); } }
    public string Spread { get => _spread; private set { _spread = value; Raise(nameof(Spread)); } }

    /// <summary>True only once shaped prices arrived for this symbol. Until then the row carries
    /// a user-typed order-entry preview, not a core quote.</summary>
    public bool IsShapedLive { get; private set; }
    public string DailyChange
    {
        get => _dailyChange;
        private set
        {
            // DailyChangeTone is derived from DailyChange, so it is notified alongside it.
            if (_dailyChange == value) return;
            _dailyChange = value;
            Raise(nameof(DailyChange));
            Raise(nameof(DailyChangeTone));
        }
    }

    public PnlTone DailyChangeTone => Tone.For(DailyChange);

    private static string DisplayDailyChange(string raw)
    {
        // The core's percent text is shown verbatim with a percent sign. Empty text means no value
        // and shows a dash.
        return raw.Length == 0 ? "—" : raw + "%";
    }

    /// <summary>Transient per-side direction flashes, cell colour only; never price
    /// correctness.</summary>
    public TickDirection BidCellTone
    {
        get => _bidTone;
        private set { _bidTone = value; Raise(nameof(BidCellTone)); }
    }

    public TickDirection AskCellTone
    {
        get => _askTone;
        private set { _askTone = value; Raise(nameof(AskCellTone)); }
    }

    /// <summary>
    /// Exact decimal-text comparison drives the cell flash.
    /// </summary>
    public void ApplyShaped(Sylerex.Desktop.V1.ShapedQuoteUpdated quote)
    {
        if (!quote.Available)
        {
            // An unavailable quote clears every cell to a dash rather than keeping the last price.
            Bid = DefaultPrice; Ask = DefaultPrice; Spread = DefaultSpread;
            IsShapedLive = false;
            BidCellTone = TickDirection.Dashed; AskCellTone = TickDirection.Dashed;
            DailyChange = DefaultChange;
            return;
        }
        // Directions are computed before Bid and Ask are overwritten, because they compare against
        // the previous shaped value. A row that was not live yet, holding dashes or preview
        // values, gets Flat, so its first quote never flashes.
        BidCellTone = Direction(IsShapedLive ? Bid : null, quote.Bid);
        AskCellTone = Direction(IsShapedLive ? Ask : null, quote.Ask);
        Bid = quote.Bid; Ask = quote.Ask; Spread = quote.Spread;
        DailyChange = DisplayDailyChange(quote.DailyChangePercent);
        // Set last so that this call's direction check still saw the prior liveness.
        IsShapedLive = true;
    }

    private static TickDirection Direction(string? previous, string current)
    {
        // With no previous live price there is no direction to show.
        if (previous is null) return TickDirection.Flat;
        return DecimalStringOrder.Compare(current, previous) switch
        {
            > 0 => TickDirection.Up,
            < 0 => TickDirection.Down,
            _ => TickDirection.Flat,
        };
    }

    /// <summary>Server availability transition: no displayable quote.</summary>
    public void MarkShapedUnavailable()
    {
        Bid = DefaultPrice; Ask = DefaultPrice; Spread = DefaultSpread;
        IsShapedLive = false;
        BidCellTone = TickDirection.Dashed; AskCellTone = TickDirection.Dashed;
        DailyChange = DefaultChange;
    }

    /// <summary>
    /// Order-entry preview values as local format/round examples for an unknown instrument. The
    /// row is not marked live and the cells do not flash ticks (the values are the user's own
    /// typed format choice, not a market direction).
    /// </summary>
    internal void SeedPreviewQuote(string bid, string ask, string spread, string dailyChangePercent = "")
    {
        Bid = bid; Ask = ask; Spread = spread;
        DailyChange = DisplayDailyChange(dailyChangePercent);
        IsShapedLive = false;
        // Flat rather than Dashed, because the cells hold values but carry no direction.
        BidCellTone = TickDirection.Flat;
        AskCellTone = TickDirection.Flat;
    }
}
