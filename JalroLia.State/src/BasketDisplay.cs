using Sylerex.Desktop.V1;

namespace JalroLia.State;

/// <summary>Formats one row of the terminal's tool tables for display. Exact decimal strings pass through server-to-screen.</summary>
public static class BasketDisplay
{
    /// <summary>A quote price at the instrument's own digits (0–12, otherwise 5), rounded and padded.</summary>
    public static string Price(string? raw, int? digits)
        => MoneyDisplay.DisplayFixedDecimal(raw?.Trim() ?? "", digits is >= 0 and <= 12 ? digits.Value : 5);

    /// <summary>A lot count: a whole number is shown with two decimals, anything else as its display decimal.</summary>
    public static string Lots(string? raw)
    {
        var lots = MoneyDisplay.DisplayDecimal(raw?.Trim() ?? "");
        // Only a plain signed integer is padded to two decimals. A value that already has a
        // fractional part keeps its display form.
        return lots.Length > 0 && lots.TrimStart('-', '+').All(c => c is >= '0' and <= '9') ? MoneyDisplay.DisplayFixedDecimal(lots, 2) : lots;
    }

    /// <summary>A signed money amount with its tone — gain, loss, or none (an unpriced quote has no P&amp;L). "unavailable"
    /// is shown as a dash rather than zero.</summary>
    public static (string Amount, PnlTone Tone) Pnl(string? raw)
    {
        // A blank value or a dash never reaches the money formatter.
        if (string.IsNullOrWhiteSpace(raw) || raw.Trim() == "—") return ("—", PnlTone.Unavailable);
        var (amount, tone) = MoneyDisplay.MapPnl(MoneyDisplay.DisplayMoney2(raw.Trim()));
        // The leading hyphen is replaced with a typographic minus sign.
        return (amount.StartsWith('-') ? "−" + amount[1..] : amount, tone);
    }
}
