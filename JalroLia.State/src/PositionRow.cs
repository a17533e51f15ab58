/*
 * Holds one open position as bindable display text built from a PositionDisplay. From seeds a row
 * with only the position id and then calls Update, which formats volume, prices, stop levels and
 * swap through MoneyDisplay, maps P/L through MapPnl, and shows the open time with milliseconds.
 * The Source column and the close-by flag are set separately by SetAttribution and
 * SetCloseByOffered. SetAttribution reads CreatedOrigin, CreatedDeploymentId and ActionOrderId, so
 * it only reflects a snapshot once Update has stored those values.
 */
using System.ComponentModel;
using Sylerex.Desktop.V1;

namespace JalroLia.State;

/// <summary>
/// One open-position row. Exact decimal text is displayed verbatim or through MoneyDisplay.
/// </summary>
public sealed class PositionRow : INotifyPropertyChanged
{
    private string _volume;
    private string _averagePrice;
    private string _unrealizedPnl;
    private string _pnlReason;
    private string _stopLoss;
    private string _takeProfit;
    private string _swap;
    private string _openedAt;
    /// <summary>
    /// Unlike the fields filled by the constructor, these two start as a dash so a new row never
    /// shows blank text.
    /// </summary>
    private string _source = "—";
    private string _markPrice = "—";

    /// <summary>
    /// Creator identity exactly as the core's typed enum arrived (e.g. "ALGO_API"); the display
    /// text lives in Source.
    /// </summary>
    public string CreatedOrigin { get; private set; } = "";
    public string CreatedApiKeyId { get; private set; } = "";
    public string CreatedDeploymentId { get; private set; } = "";
    public string TrailingStopDistance { get; private set; } = "";
    /// <summary>The core's minimum stop distance.</summary>
    public string MinimumStopDistance { get; private set; } = "";

    public PositionRow(string positionId, string actionOrderId, string symbol, string direction,
        string volume, string averagePrice, string unrealizedPnl, string pnlUnavailableReason,
        string stopLoss, string takeProfit, string swap, string openedAt)
    {
        PositionId = positionId;
        ActionOrderId = actionOrderId;
        Symbol = symbol;
        Direction = direction;
        _volume = volume; _averagePrice = averagePrice; _unrealizedPnl = unrealizedPnl;
        _pnlReason = pnlUnavailableReason; _stopLoss = stopLoss; _takeProfit = takeProfit;
        _swap = swap; _openedAt = openedAt;
    }

    public string PositionId { get; }
    public string ActionOrderId { get; private set; }
    public string Symbol { get; private set; }
    public string Direction { get; private set; }
    public bool CloseByOffered { get; private set; }

    /// <summary>
    /// Core-computed close-by eligibility. The app never invents eligibility.
    /// </summary>
    internal void SetCloseByOffered(bool offered)
    {
        // The early return keeps repeated identical eligibility values from raising a change
        // event.
        if (CloseByOffered == offered) return;
        CloseByOffered = offered;
        Raise(nameof(CloseByOffered));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private void Set(ref string field, string value, string name)
    {
        if (field != value) { field = value; Raise(name); }
    }

    /// <summary>
    /// Origin for the Source column: owner manual UIs are shown by their channel and never
    /// "Manual"; an API origin with a deployment id maps to the given deployment name.
    /// </summary>
    public string Source => _source;

    /// <summary>
    /// Maps the stored origin to column text. For example, "ALGO_API" with a deployment id shows
    /// deploymentName, and "ALGO_API" without one shows "API key". An unknown origin shows "Mixed"
    /// when ActionOrderId starts with "netpos_" (an ordinal, case-sensitive match), and shows a
    /// dash otherwise.
    /// </summary>
    internal void SetAttribution(string deploymentName)
    {
        string source;
        switch (CreatedOrigin)
        {
            case "ALGO_API":
                source = CreatedDeploymentId.Length > 0 ? deploymentName : "API key";
                break;
            case "MAC":
                source = "macOS";
                break;
            case "WINDOWS":
                source = "Windows";
                break;
            case "WEB":
                source = "Web";
                break;
            case "IOS":
                source = "iOS";
                break;
            case "ANDROID":
                source = "Android";
                break;
            case "ADMIN":
                source = "Admin";
                break;
            case "SYSTEM":
                source = "System";
                break;
            default:
                source = ActionOrderId.StartsWith("netpos_", StringComparison.Ordinal)
                    ? "Mixed" : "—";
                break;
        }
        Set(ref _source, source, nameof(Source));
    }

    public string Volume { get => _volume; private set => Set(ref _volume, value, nameof(Volume)); }
    public string AveragePrice { get => _averagePrice; private set => Set(ref _averagePrice, value, nameof(AveragePrice)); }
    public string MarkPrice { get => _markPrice; private set => Set(ref _markPrice, value, nameof(MarkPrice)); }

    /// <summary>
    /// The setter also raises PnlTone, PnlIsAvailable and PnlTooltip, because all three are
    /// computed from this text and would otherwise go stale in bound cells.
    /// </summary>
    public string UnrealizedPnl
    {
        get => _unrealizedPnl;
        private set
        {
            if (_unrealizedPnl != value)
            {
                _unrealizedPnl = value;
                Raise(nameof(UnrealizedPnl));
                Raise(nameof(PnlTone));
                Raise(nameof(PnlIsAvailable));
                Raise(nameof(PnlTooltip));
            }
        }
    }

    public string PnlUnavailableReason { get => _pnlReason; private set => Set(ref _pnlReason, value, nameof(PnlUnavailableReason)); }
    public string StopLoss { get => _stopLoss; private set => Set(ref _stopLoss, value, nameof(StopLoss)); }
    public string TakeProfit { get => _takeProfit; private set => Set(ref _takeProfit, value, nameof(TakeProfit)); }
    public string Swap { get => _swap; private set => Set(ref _swap, value, nameof(Swap)); }
    public string OpenedAt { get => _openedAt; private set => Set(ref _openedAt, value, nameof(OpenedAt)); }
    public bool TrailingStopActive { get; private set; }

    /// <summary>
    /// MapPnl returns a dash exactly when the core sent empty text, so a dash marks a missing
    /// measurement.
    /// </summary>
    public bool PnlIsAvailable => UnrealizedPnl != "—";

    /// <summary>P/L tone bound to the cell's colour; an explicit dash and the tooltip explain
    /// missing measurements.</summary>
    public PnlTone PnlTone => Tone.For(UnrealizedPnl);
    /// <summary>
    /// Null hides the tooltip while a value is shown; otherwise the reason text comes from the
    /// core's error code when one is present.
    /// </summary>
    public string? PnlTooltip => PnlIsAvailable ? null
        : (PnlUnavailableReason.Length > 0
            ? $"P/L unavailable — the core reported: {PnlUnavailableReason}"
            : "P/L unavailable — the core delivered no value for this position yet.");

    /// <summary>Builds a row from the core's display table.</summary>
    public static PositionRow From(PositionDisplay position)
    {
        var row = new PositionRow(position.PositionId, "", "", "", "", "", "", "", "", "", "", "");
        row.Update(position);
        return row;
    }

    /// <summary>Applies a snapshot/change value; exact values are displayed with MoneyDisplay.</summary>
    public void Update(PositionDisplay position)
    {
        // ActionOrderId, Symbol, Direction and the origin ids below are assigned without change
        // events.
        ActionOrderId = position.ActionOrderId;
        Symbol = position.SymbolId;
        Direction = position.Direction;
        CreatedOrigin = position.CreatedOrigin;
        CreatedApiKeyId = position.CreatedApiKeyId;
        CreatedDeploymentId = position.CreatedDeploymentId;
        Volume = MoneyDisplay.DisplayDecimal(position.OpenVolume);
        AveragePrice = MoneyDisplay.DisplayDecimal(position.AveragePrice);
        // Mark price is shown verbatim and is not padded the way DisplayDecimal pads other prices.
        MarkPrice = Dash(position.MarkPrice);
        // Only the text is kept, and the tone is recomputed from it. For example, "12.5" becomes
        // "+12.50" (Profit) and "-0.000" becomes "0.00" (Neutral).
        UnrealizedPnl = MoneyDisplay.MapPnl(position.UnrealizedPnl).Text;
        PnlUnavailableReason = position.PnlErrorCode;
        // DisplayDecimal turns empty text into a dash and pads to at least two decimals, so "1.2"
        // becomes "1.20".
        StopLoss = MoneyDisplay.DisplayDecimal(position.StopLoss);
        TakeProfit = MoneyDisplay.DisplayDecimal(position.TakeProfit);
        Swap = MoneyDisplay.DisplayDecimal(position.Swap);
        OpenedAt = MoneyDisplay.DisplayTimestamp(position.OpenedAt, precise: true);
        // These three values are assigned silently, so bindings do not refresh when only they
        // change.
        TrailingStopDistance = position.TrailingStopDistance;
        TrailingStopActive = position.TrailingStopActive;
        MinimumStopDistance = position.MinStopDistance;
    }

    private static string Dash(string value) => string.IsNullOrEmpty(value) ? "—" : value;
}
