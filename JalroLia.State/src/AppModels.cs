/*
 * Holds list state for cursor-paged fetches, merging each page into ContentFeed rows with
 * key-based deduplication, plus QuickTradeCard, which pairs one symbol's watch row with a volume,
 * a status and optional X and Y values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sylerex.Core.Bindings;

namespace JalroLia.State;

public sealed class ContentFeed<T>
{
    private readonly List<T> _rows = new();

    public IReadOnlyList<T> Rows => _rows;
    public bool Loading => RequestId != 0;
    public bool Loaded { get; private set; }
    public string Failure { get; internal set; } = "";
    public string NextCursor { get; private set; } = "";
    internal string RequestedCursor { get; set; } = "";
    internal ulong RequestId { get; set; }

    internal void Apply(
        IEnumerable<T> items,
        Func<T, string> key,
        string nextCursor)
    {
        // An empty requested cursor marks a first page, so earlier rows are dropped rather than
        // appended to.
        if (RequestedCursor.Length == 0) _rows.Clear();

        var seen = _rows.Select(key).ToHashSet(StringComparer.Ordinal);

        // Items with a null key are skipped, and items with an empty key bypass deduplication;
        // seen.Add also rejects a repeat within the same batch.
        _rows.AddRange(items.Where(item =>
            key(item) is { } itemKey
            && (itemKey.Length == 0 || seen.Add(itemKey))));

        // Requesting "p2" and getting "p2" back clears the cursor, which ends paging instead of
        // refetching the same page.
        NextCursor = nextCursor == RequestedCursor ? "" : nextCursor;
        Loaded = true;
    }

    internal void Reset()
    {
        RequestId = 0;
        Loaded = false;

        RequestedCursor = Failure = NextCursor = "";

        _rows.Clear();
    }
}

public sealed class QuickTradeCard(string symbolId, string volume)
{
    public WatchRow Quote { get; } = new(symbolId);
    public string SymbolId => Quote.SymbolId;
    public string Volume { get; internal set; } = volume;
    public string Status { get; internal set; } = "";
    public double? X { get; set; }
    public double? Y { get; set; }
}
