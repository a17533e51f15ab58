using System.Globalization;

namespace JalroLia.State;

/// <summary>
/// Converts core exact decimal text into display text only. Values are never parsed into floating
/// point and money never becomes a binary floating value.
/// </summary>
public static class MoneyDisplay
{
    /// <summary>
    /// Trims trailing zeros but never below two fraction digits, and pads to two. For example,
    /// "1.2500" gives "1.25", "3.1" gives "3.10", and "2.12345" stays as it is. Text without a dot
    /// is returned unchanged.
    /// </summary>
    public static string DisplayDecimal(string raw)
    {
        if (raw.Length == 0) return "—";
        int dot = raw.IndexOf('.');
        if (dot < 0) return raw;
        string whole = raw[..dot];
        string frac = raw[(dot + 1)..];
        while (frac.Length > 2 && frac.EndsWith('0')) frac = frac[..^1];
        if (frac.Length < 2) frac = frac.PadRight(2, '0');
        string result = whole + "." + frac;
        // A negative value whose fraction trims to zero, such as "-0.000", would otherwise show as
        // "-0.00".
        return result == "-0.00" ? "0.00" : result;
    }

    public static string DisplayMoney2(string raw)
    {
        return DisplayFixedDecimal(raw, 2);
    }

    /// <summary>
    /// Rounds half away from zero on the first dropped digit. It works on digit text, so values of
    /// any length stay exact. With precision 2, "1.995" gives "2.00" and "-1.234" gives "-1.23".
    /// </summary>
    public static string DisplayFixedDecimal(string raw, int precision)
    {
        if (raw.Length == 0) return "—";
        // Precision outside 0 to 28 is clamped, which keeps the index into the padded fraction
        // valid.
        precision = Math.Clamp(precision, 0, 28);
        bool negative = raw.StartsWith('-');
        string body = negative || raw.StartsWith('+') ? raw[1..] : raw;
        int dot = body.IndexOf('.');
        string whole = dot < 0 ? body : body[..dot];
        string frac = dot < 0 ? "" : body[(dot + 1)..];
        // A lone sign or dot has no digits to format, so it comes back as sent.
        if (whole.Length == 0 && frac.Length == 0) return raw;
        // Exponent forms or stray characters are shown as received rather than guessed at.
        if (whole.Any(c => c is < '0' or > '9') || frac.Any(c => c is < '0' or > '9')) return raw;
        whole = whole.TrimStart('0');
        frac = frac.PadRight(precision + 1, '0');
        string kept = frac[..precision];
        bool round = frac[precision] >= '5';
        string digits = (whole.Length == 0 ? "0" : whole) + kept;
        if (round)
        {
            var chars = digits.ToCharArray();
            int index = chars.Length - 1;
            // The carry moves left through nines. If it runs off the front, a leading 1 is added,
            // so "99.5" at precision 0 gives "100".
            while (index >= 0 && chars[index] == '9') { chars[index] = '0'; index--; }
            if (index >= 0) chars[index]++;
            digits = index < 0 ? "1" + new string(chars) : new string(chars);
        }
        string result = precision == 0
            ? digits
            : digits[..^precision] + "." + digits[^precision..];
        // The sign is dropped when rounding leaves only zeros, so "-0.004" at precision 2 shows
        // "0.00".
        return negative && digits.Any(c => c != '0') ? "-" + result : result;
    }

    /// <summary>
    /// The UTC contract is converted to the local clock for display only; every sort, P/L, and
    /// state decision keeps using the exact core value. Precise keeps milliseconds for diagnostics.
    /// </summary>
    public static string DisplayTimestamp(string raw, bool precise = false)
    {
        if (raw.Length == 0) return "—";
        // Text without an offset is read as UTC.
        if (!DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out DateTimeOffset instant))
            return raw;
        return instant.ToLocalTime().ToString(precise
 ? "dd MMM HH:mm:ss.fff" : "dd MMM HH:mm",
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Maps exact decimal text to tone plus the text to show. Empty text means the core sent no
    /// value at all: show an explicit dash, never a fabricated zero.
    /// </summary>
    public static (string Text, PnlTone Tone) MapPnl(string raw)
    {
        if (raw.Length == 0) return ("—", PnlTone.Unavailable);
        string shown = DisplayDecimal(raw);
        // Zero at any precision is Neutral and unsigned. Nonzero positive values get an explicit
        // plus.
        if (shown.All(c => c is '.' or '0')) return (shown, PnlTone.Neutral);
        return shown.StartsWith('-') ? (shown, PnlTone.Loss) : ("+" + shown, PnlTone.Profit);
    }
}
