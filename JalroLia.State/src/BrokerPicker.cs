using Sylerex.Desktop.V1;

namespace JalroLia.State;

/// <summary>Shared shaping for the shell's broker browse/pick/search surface: filtering, ordering, and the picked tile.</summary>
public static class BrokerPicker
{
    /// <summary>Merges the curated first-screen tiles with remembered broker servers;
    /// a kept server that <paramref name="featured"/> already carries is not duplicated.</summary>
    public static IReadOnlyList<BrokerDisplay> Tiles(IReadOnlyList<BrokerDisplay> featured, IReadOnlyList<BrokerDisplay> all, IEnumerable<BrokerDisplay> kept)
    {
        // Featured tiles keep their order, and remembered servers are appended after them.
        var tiles = featured.ToList();
        foreach (var broker in kept)
        {
            // Keyless entries are skipped. The check runs against the growing list, so a server
            // repeated within kept is added only once.
            if (broker.BrokerKey.Length == 0 || tiles.Any(t => t.BrokerKey == broker.BrokerKey)) continue;
            // The current catalog entry wins over the remembered copy, which is used only when the
            // broker is no longer listed.
            tiles.Add(all.FirstOrDefault(b => b.BrokerKey == broker.BrokerKey) ?? broker);
        }

        return tiles;
    }

    /// <summary>Matches name or key, case-insensitively; empty unless there is an actual query.</summary>
    public static IReadOnlyList<BrokerDisplay> Search(IReadOnlyList<BrokerDisplay> all, string query)
    {
        var text = query.Trim();
        // A blank query lists nothing rather than every broker.
        if (text.Length == 0) return Array.Empty<BrokerDisplay>();
        return all.Where(b => b.BrokerName.Contains(text, StringComparison.OrdinalIgnoreCase) || b.BrokerKey.Contains(text, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>The tile matching the picked broker, falling back to the first tile.</summary>
    public static BrokerDisplay? Chosen(IReadOnlyList<BrokerDisplay> tiles, string chosenKey)
        => tiles.FirstOrDefault(b => b.BrokerKey == chosenKey) ?? tiles.FirstOrDefault();

    /// <summary>The tile's caption; names no more feature than the server already reports.</summary>
    public static string Caption(BrokerDisplay broker, bool brief = false) => broker.IsDemoOnly
        ? brief ? "Demo server" : "Demo server · practice funds"
        : "";

    /// <summary>Only a well-formed https URL may be fetched: never http, never a local path or file://.</summary>
    public static Uri? LogoUri(string? url)
        => Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? uri : null;

    /// <summary>The initials a no-photo tile shows, up to two letters.</summary>
    public static string Monogram(string name)
    {
        var monogram = new string((name ?? "")
            .Split([' ', '-', '_', '.', '/'], StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.FirstOrDefault(char.IsLetterOrDigit))
            .Where(c => c != default)
            .Take(2).Select(char.ToUpperInvariant).ToArray());
        // Each word contributes its first letter or digit, so "alpha-beta trade" gives "AB". A
        // name with no such character gives "?".
        return monogram.Length > 0 ? monogram : "?";
    }
}
