using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using static JalroLia.ChartEngineInterop;

namespace JalroLia;

internal sealed record IndicatorSchema(string Id, string Name, string Category, JsonObject DefaultParams);

/// <summary>
/// The engine's indicator catalogue — ingested, never hardcoded. The tree and the configuration sheet render from this.
/// </summary>
internal sealed class IndicatorCatalog
{
    internal IReadOnlyList<IndicatorSchema> Schemas { get; }
    internal IReadOnlyList<(string Id, string Label)> Categories { get; }

    private IndicatorCatalog(List<IndicatorSchema> schemas, List<(string, string)> categories)
    {
        Schemas = schemas;
        Categories = categories;
    }

    internal IndicatorSchema? Schema(string id) =>
        Schemas.FirstOrDefault(s => s.Id == id);

    /// <summary>Loads the bundled catalogue; an empty one if the asset is missing.</summary>
    internal static IndicatorCatalog Load()
    {
        // The native string is copied into a managed string before mfx_string_free releases it in
        // the finally block. This happens both on success and on a parse failure.
        var ptr = mfx_indicator_catalog();
        if (ptr == IntPtr.Zero)
            return new IndicatorCatalog([], []);
        try
        {
            return Parse(Marshal.PtrToStringUTF8(ptr) ?? "");
        }
        catch (JsonException)
        {
            return new IndicatorCatalog([], []);
        }
        finally
        {
            mfx_string_free(ptr);
        }
    }

    internal static IndicatorCatalog Parse(string json)
    {
        var schemas = new List<IndicatorSchema>();
        var categoryLabels = new Dictionary<string, string>();
        var categoryOrder = new List<string>();
        var root = JsonNode.Parse(json);
        // The catalogue may be a bare array or an object holding an "indicators" array. Anything
        // else yields no schemas.
        var indicators = root as JsonArray ?? root?["indicators"] as JsonArray;
        // Tooling such as sylerex-ui's generator wraps the list with a category
        // registry: `{ "categories": [{ "id", "label" }], "indicators": [...] }`.
        // Its order beats appearance order below, so a toolchain rebuild does not
        // reshuffle the tree.
        if (root is JsonObject rootObject && rootObject["categories"] is JsonArray registry)
            foreach (var entry in registry.OfType<JsonObject>())
                if (entry["id"]?.GetValue<string>() is { } id)
                    categoryLabels[id] = entry["label"]?.GetValue<string>()
                        ?? entry["name"]?.GetValue<string>() ?? TitleCase(id);
        foreach (var entry in indicators ?? new JsonArray())
        {
            // Entries without a string id and a string name are skipped. A missing category files
            // the indicator under "other".
            if (entry is not JsonObject o
                || o["id"]?.GetValue<string>() is not { } id
                || o["name"]?.GetValue<string>() is not { } name)
                continue;
            var category = o["category"]?.GetValue<string>() ?? "other";
            var defaults = new JsonObject();
            // Each default is deep-cloned because a JSON node can have only one parent.
            if (o["params"] is JsonArray specs)
                foreach (var spec in specs.OfType<JsonObject>())
                    if (spec["key"]?.GetValue<string>() is { } key
                        && spec["default"] is { } value)
                        defaults[key] = value.DeepClone();
            schemas.Add(new IndicatorSchema(id, name, category, defaults));
            if (!categoryOrder.Contains(category))
                categoryOrder.Add(category);
        }

        // Categories follow the order in which indicators first name them. The registry supplies
        // labels only, so a registered category with no indicators is left out.
        var categories = categoryOrder
            .Select(id => (id, categoryLabels.TryGetValue(id, out var label) ? label : TitleCase(id)))
            .ToList();
        return new IndicatorCatalog(schemas, categories);
    }

    /// <summary>
    /// For example, "moving_average" becomes "Moving Average". Empty segments from repeated
    /// underscores are dropped.
    /// </summary>
    private static string TitleCase(string id) =>
        string.Join(' ', id.Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => char.ToUpperInvariant(word[0]) + word[1..]));
}

/// <summary>An indicator applied to a chart: its catalogue type, concrete parameters,
/// and engine handle.</summary>
internal sealed class AppliedIndicator
{
    public required string Type { get; init; }
    public Guid LocalId { get; init; } = Guid.NewGuid();
    public required JsonObject Params { get; set; }
    public ulong EngineId { get; set; }
    public bool Visible { get; set; } = true;
}
