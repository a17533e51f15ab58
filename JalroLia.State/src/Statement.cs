using System.Globalization;
using Sylerex.Core.Bindings;

namespace JalroLia.State;

/// One statement row the way the grid shows it.
public sealed record StatementDisplayRow(
    string CreatedAt, string Description, string Symbol, string Amount, string Balance)
{
    /// <summary>
    /// An empty description falls back to the entry type with underscores as spaces, so
    /// "TRADE_OPEN" shows as "TRADE OPEN".
    /// </summary>
    public static StatementDisplayRow From(Sylerex.Desktop.V1.JournalRow row) => new(
        MoneyDisplay.DisplayTimestamp(row.CreatedAt, false),
        string.IsNullOrEmpty(row.Description) ? row.EntryType.Replace('_', ' ') : row.Description,
        row.SymbolId,
        MoneyDisplay.DisplayDecimal(row.Amount),
        MoneyDisplay.DisplayDecimal(row.BalanceAfter));
}

/// The statement's period and filter logic, kept apart from the UI so it can be tested.
public static class Statement
{
    /// Period bounds as RFC-3339 for the backend to filter on. These are computed in UTC rather
    /// than from `DateTime.Today`, which is local time. Unknown periods return empty bounds rather
    /// than guessing.
    public static (string From, string To) Bounds(StatementPeriod period, DateTimeOffset instant)
    {
        var now = instant.UtcDateTime;
        // Seven days means today plus the six before it, and thirty means today plus the
        // twenty-nine before it.
        var today = now.Date;
        // LastMonth starts one month before this and ends at this month's start; in January,
        // AddMonths(-1) goes to December of the previous year.
        var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        (DateTime From, DateTime To)? range = period switch
        {
            StatementPeriod.Today => (today, now),
            StatementPeriod.Last7Days => (today.AddDays(-6), now),
            StatementPeriod.Last30Days => (today.AddDays(-29), now),
            StatementPeriod.ThisMonth => (monthStart, now),
            StatementPeriod.LastMonth => (monthStart.AddMonths(-1), monthStart),
            _ => null,
        };
        // An unknown period yields two empty strings.
        return range is { } r ? (Utc(r.From), Utc(r.To)) : ("", "");
    }

    /// Whether an entry type belongs to the selected filter.
    public static bool Matches(StatementEntryFilter filter, string entryType)
    {
        // Compared upper-cased, so either casing of the entry type matches.
        var value = entryType.ToUpperInvariant();
        // Substring checks, so any type containing "TRADE" counts as a trade. Any other filter
        // value matches everything.
        return filter switch
        {
            StatementEntryFilter.Trades => value.Contains("TRADE"),
            StatementEntryFilter.Funding => value.Contains("DEPOSIT") || value.Contains("WITHDRAWAL"),
            StatementEntryFilter.CreditAndBonus => value.Contains("CREDIT") || value.Contains("BONUS"),
            StatementEntryFilter.Financial => value.Contains("FINANCIAL"),
            _ => true,
        };
    }

    /// CSV of exactly the rows given, so an export and the screen cannot disagree about which rows
    /// exist.
    ///
    /// Field values can contain commas, quotes and line breaks, so they are quoted rather than
    /// trusted. An unquoted comma here would open the file in a different number of columns than
    /// it was written in.
    public static string Csv(IEnumerable<Sylerex.Desktop.V1.JournalRow> rows)
    {
        // Rows end with CRLF. The header's column order must match the field order below.
        var csv = new System.Text.StringBuilder(
            "created_at,entry_type,description,symbol,amount,balance_after,order_id\r\n");
        foreach (var row in rows)
        {
            string[] fields =
            {
                row.CreatedAt, row.EntryType, row.Description, row.SymbolId,
                row.Amount, row.BalanceAfter, row.OrderId,
            };
            csv.Append(string.Join(',', fields.Select(Escape))).Append("\r\n");
        }
        return csv.ToString();
    }

    /// <summary>
    /// Embedded quotes are doubled inside quotes, so a"b becomes "a""b".
    /// </summary>
    static string Escape(string field) => field.IndexOfAny([',', '"', '\r', '\n']) >= 0
        ? $"\"{field.Replace("\"", "\"\"")}\""
        : field;

    /// <summary>
    /// The value is printed as it is with a literal Z and no conversion, so callers must pass UTC
    /// times.
    /// </summary>
    static string Utc(DateTime date) =>
        date.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
