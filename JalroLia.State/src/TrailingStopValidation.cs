namespace JalroLia.State;

/// <summary>
/// Whole-value validation of the trailing-distance entry: a value that is
/// not a whole number of points, or that is below the broker's minimum, is
/// rejected. An empty entry is the allowed "no trailing" value.
/// </summary>
public static class TrailingStopValidation
{
    /// <summary>The rejection advisory, or null when <paramref name="entered"/>
    /// may travel the wire.</summary>
    public static string? Validate(string entered, string minimum)
    {
        var value = entered.Trim();
        if (value.Length == 0)
            return null; // empty is the allowed "no trailing" value
        // NumberStyles.None admits digits only, so a sign, decimal point, group separator or a
        // value above ulong.MaxValue fails here: "1.5" and "-3" get this advisory.
        if (!ulong.TryParse(value, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var whole))
            return "Trailing distance must be a whole number of points.";
        // "0" is allowed (no trailing); a positive value below the minimum is
        // rejected. A minimum that does not compare leaves the value accepted.
        if (whole != 0 && DecimalStringOrder.Compare(value, minimum) is < 0)
            return $"Trailing distance must be at least {minimum} points on this broker.";
        return null;
    }

    /// <summary>
    /// The trailing distance that travels the wire for this entry: the
    /// trimmed entry when it is not empty; "0" for an empty entry when the
    /// previous distance is positive (cancelling an active trailing stop);
    /// otherwise an empty string.
    /// </summary>
    public static string ToWire(string entered, string? previous)
    {
        // Trimmed as in Validate, so the wire carries the same text that was validated.
        var value = entered.Trim();
        return value.Length > 0 ? value
            : DecimalStringOrder.Compare(previous, "0") is > 0 ? "0"
            : "";
    }
}
