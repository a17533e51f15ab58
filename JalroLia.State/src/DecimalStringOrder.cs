/*
 * Orders two decimal strings by value using only character comparisons: each is split into a sign,
 * integer digits without leading zeros and fraction digits without trailing zeros. Signs decide
 * first and magnitudes second, and any unparsable input makes Compare return null.
 */
using System;
using System.Linq;

namespace JalroLia.State;

/// <summary>Compares two finite decimal strings numerically, without double rounding or culture tricks.</summary>
public static class DecimalStringOrder
{
    public static int? Compare(string left, string right)
    {
        if (Split(left) is not { } a || Split(right) is not { } b) return null;
        // After trimming, zero has empty parts, so "-0" and "+0.00" count as non-negative and
        // compare equal to "0".
        var leftZero = a.Int.Length == 0 && a.Frac.Length == 0;
        var rightZero = b.Int.Length == 0 && b.Frac.Length == 0;
        var leftNegative = a.Negative && !leftZero;
        var rightNegative = b.Negative && !rightZero;
        if (leftNegative != rightNegative)
        {
            return leftNegative ? -1 : 1;
        }
        var comparison = CompareMagnitude(a, b);
        return leftNegative ? -comparison : comparison;
    }

    private static Parts? Split(string value)
    {
        value = value.Trim();
        if (value.Length == 0) return null;
        var negative = value[0] == '-';
        if (value[0] is '+' or '-') value = value[1..];
        var dot = value.IndexOf('.');
        var integer = dot < 0 ? value : value[..dot];
        var fraction = dot < 0 ? "" : value[(dot + 1)..];
        if (integer.Length == 0 && fraction.Length == 0) return null;
        if (integer.Any(c => c is < '0' or > '9') || fraction.Any(c => c is < '0' or > '9')) return null;
        return new Parts(negative, integer.TrimStart('0'), fraction.TrimEnd('0'));
    }

    private static int CompareMagnitude(Parts a, Parts b)
    {
        // With leading zeros gone, a longer integer part is the larger number, so "10" beats "9"
        // before any digit is compared.
        if (a.Int.Length != b.Int.Length) return a.Int.Length < b.Int.Length ? -1 : 1;
        var integer = string.CompareOrdinal(a.Int, b.Int);
        if (integer != 0) return Math.Sign(integer);
        var width = Math.Max(a.Frac.Length, b.Frac.Length);
        // Padding both fractions to one width makes ordinal order numeric: ".5" against ".45"
        // becomes "50" against "45".
        return Math.Sign(string.CompareOrdinal(a.Frac.PadRight(width, '0'), b.Frac.PadRight(width, '0')));
    }
    private readonly record struct Parts(bool Negative, string Int, string Frac);
}
