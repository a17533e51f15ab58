using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Sylerex.Core.Bindings;

namespace JalroLia.State;

/// <summary>
/// Default visible watchlist slots—up to ten symbols, fewer on brokers with
/// smaller catalogs—used when no private selection exists for the current
/// scope, the sanitization of saved selections, and the per-scope storage
/// filename. Changing the filename digest silently forgets every saved
/// watchlist.
/// </summary>
public static class WatchlistSelectionPolicy
{
    /// <summary>
    /// Caps only DefaultIds; Sanitized uses MaximumCount instead.
    /// </summary>
    public const int DefaultCount = 10;

    /// <summary>The watchlist maximum; DefaultCount stays the small
    /// starting set.</summary>
    public const int MaximumCount = 15;

    /// <summary>
    /// Separators are '.', '#', '-', '_' and space: "EURUSD-ECN" matches EURUSD, but "EURUSDm" does
    /// not and can only enter through the fallback fill.
    /// </summary>
    private const string BrokerSuffixSeparators = ".#-_ ";

    /// <summary>The canonical symbols, in priority order, that seed a fresh
    /// watchlist.</summary>
    public static readonly string[] DefaultPrioritySymbols =
    [
        "XAUUSD", "XAGUSD",
        "EURUSD", "GBPUSD", "USDJPY", "AUDUSD", "USDCAD", "USDCHF", "NZDUSD",
        "BTCUSD", "ETHUSD",
        "USOIL", "UKOIL", "US30", "US500", "NAS100",
    ];

    /// <summary>
    /// Ordered broker symbols that seed a fresh watchlist. Broker catalogs
    /// may suffix canonical pair names ("EURUSD.", "EURUSD#"), so a candidate
    /// matches a canonical symbol EXACTLY, or as the canonical name followed
    /// by a suffix separator — never bare "starts with", under which metal
    /// "XAGUSD" would seed as "XAUUSD". Only the first catalog match of each
    /// canonical symbol is taken. Remaining slots are filled from the catalog
    /// in its own order.
    /// </summary>
    public static List<string> DefaultIds(IReadOnlyList<string> catalogIds)
    {
        // Example: catalog ["GBPJPY", "EURUSD.", "XAUUSD#"] yields ["XAUUSD#", "EURUSD.",
        // "GBPJPY"]; an empty catalog yields an empty list.
        var selected = new List<string>();
        foreach (var priority in DefaultPrioritySymbols)
        {
            if (selected.Count >= DefaultCount) break;
            // The first match in catalog order wins, so with both "EURUSD." and "EURUSD" listed,
            // whichever comes first is taken.
            var match = catalogIds.FirstOrDefault(
                id => MatchesBrokerSymbol(id, priority));
            if (match is not null && !selected.Contains(match))
                selected.Add(match);
        }

        // The fallback keeps catalog order, so a catalog of fewer than ten ids yields all its
        // distinct ids.
        foreach (var fallback in catalogIds)
        {
            if (selected.Count >= DefaultCount) break;
            if (!selected.Contains(fallback)) selected.Add(fallback);
        }
        return selected;
    }

    /// <summary>
    /// Sanitization for PRIVATE-scope selections: unknown catalog symbols
    /// are dropped, never substituted, duplicates are removed, and the
    /// maximum count applies.
    /// </summary>
    public static List<string> Sanitized(IReadOnlyList<string> saved,
        IReadOnlyList<string> catalogIds)
    {
        var catalog = catalogIds.ToHashSet();
        var selected = new List<string>();
        foreach (var id in saved)
        {
            // The first fifteen valid saved ids are kept in saved order; any later ones are
            // dropped.
            if (selected.Count >= MaximumCount) break;
            if (catalog.Contains(id) && !selected.Contains(id)) selected.Add(id);
        }
        return selected;
    }

    /// <summary>
    /// "EURUSD"/"eurusd" match exactly; "EURUSD."/"EURUSD#"/"EURUSD.micro"
    /// match through their suffix separator; metal "XAGUSD" never matches
    /// "XAUUSD".
    /// </summary>
    private static bool MatchesBrokerSymbol(string candidate, string canonical)
    {
        if (candidate.Equals(canonical, StringComparison.OrdinalIgnoreCase))
            return true;
        // The length check guards the index below; an equal length has already returned through
        // the exact match.
        if (!candidate.StartsWith(canonical, StringComparison.OrdinalIgnoreCase)
            || candidate.Length <= canonical.Length)
            return false;
        return BrokerSuffixSeparators.Contains(candidate[canonical.Length]);
    }

    /// <summary>
    /// Single definition of the per-scope private filename: the lowercase
    /// hex SHA-256 of the scope identifier, or "watchlist-unscoped.json"
    /// when there is no scope.
    /// </summary>
    public static string StorageFileName(SessionScope? scope)
        => scope is { } key
            ? "watchlist-" + Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(key.Identifier))).ToLowerInvariant()
              + ".json"
            : "watchlist-unscoped.json";
}
