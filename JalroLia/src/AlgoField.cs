using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalroLia;

/// <summary>
/// One field of a bot's configuration schema (<c>AlgoBotLoaded.ConfigSchemaJson</c>). Default is
/// the field's default as text ("" when none); Choices are the options of an enum field.
/// </summary>
internal sealed record AlgoField(string Key, string Label, string Type, string Unit, string Default, string[] Choices);

/// <summary>
/// Reads a bot's configuration schema and disclosures, and writes the two activation payloads:
/// the strategy parameters (ConfigJson) and the safeguards (RiskJson). The Build methods throw a
/// FormatException whose message the setup wizard shows on the page that holds the bad value.
/// </summary>
internal static class AlgoConfiguration
{
    /// <summary>
    /// The schema lists its fields either as an array of objects (bare, or under "fields") that
    /// name their key, or as a JSON Schema "properties" object keyed by field. An empty or
    /// unreadable schema has no fields. Repeated keys are returned as they stand.
    /// </summary>
    internal static AlgoField[] ParseFields(string schemaJson)
    {
        IEnumerable<(string Key, JsonObject Spec)> specs = Parse(schemaJson) switch
        {
            JsonArray list => Listed(list),
            JsonObject schema when schema["fields"] is JsonArray list => Listed(list),
            JsonObject schema when schema["properties"] is JsonObject properties => properties
                .Where(property => property.Value is JsonObject)
                .Select(property => (property.Key, (JsonObject)property.Value!)),
            _ => [],
        };
        return specs.Where(spec => spec.Key.Length > 0).Select(spec =>
        {
            var choices = (spec.Spec["choices"] ?? spec.Spec["enum"] ?? spec.Spec["options"]) is JsonArray options
                ? options.Select(Text).ToArray() : [];
            var type = Text(spec.Spec["type"]).ToLowerInvariant();
            // JSON Schema spellings: an integer is a number, and a string with an enum is a choice.
            if (type == "integer") type = "number";
            if (type is "string" or "" && choices.Length > 0) type = "enum";
            var label = Text(spec.Spec["label"] ?? spec.Spec["title"]);
            return new AlgoField(spec.Key, label.Length > 0 ? label : spec.Key, type,
                Text(spec.Spec["unit"]), Text(spec.Spec["default"]), choices);
        }).ToArray();

        static IEnumerable<(string, JsonObject)> Listed(JsonArray list) => list.OfType<JsonObject>()
            .Select(spec => (Text(spec["key"] ?? spec["name"]), spec));
    }

    /// <summary>
    /// The parameters as one JSON object keyed by field: booleans as true/false, numbers as
    /// numbers, symbol lists as arrays, everything else as text. An empty number is left out, so
    /// the bot uses its own default.
    /// </summary>
    internal static string BuildParameters(IEnumerable<AlgoField> fields, IReadOnlyDictionary<string, string> values)
    {
        var parameters = new JsonObject();
        foreach (AlgoField field in fields)
        {
            string value = values.TryGetValue(field.Key, out var read) ? read.Trim() : field.Default;
            switch (field.Type)
            {
                case "bool" or "boolean":
                    parameters[field.Key] = value == "true";
                    break;
                case "number" or "money" or "percent":
                    if (value.Length > 0) parameters[field.Key] = Number(field.Label, value);
                    break;
                case "symbol_multi" or "symbols":
                    parameters[field.Key] = new JsonArray(Symbols(value).Select(symbol => (JsonNode?)symbol).ToArray());
                    break;
                default:
                    parameters[field.Key] = value;
                    break;
            }
        }
        return parameters.ToJsonString();
    }

    /// <summary>
    /// The safeguards stored with the deployment. Empty boxes are left out; the others must be
    /// numbers of zero or more, and the allowed symbols a comma-separated list.
    /// </summary>
    internal static string BuildSafeguards(string capital, string drawdown, string exposure, string leverage, string symbols)
    {
        var safeguards = new JsonObject();
        foreach (var (key, label, text) in new[]
        {
            ("allocated_capital", "Allocated capital", capital),
            ("max_drawdown_pct", "Max drawdown (%)", drawdown),
            ("max_exposure", "Max exposure", exposure),
            ("leverage_cap", "Leverage cap", leverage),
        })
        {
            if (text.Trim().Length == 0) continue;
            var number = Number(label, text.Trim());
            if (number < 0) throw new FormatException($"{label} can't be negative.");
            safeguards[key] = number;
        }
        var allowed = Symbols(symbols).ToArray();
        if (allowed.Length > 0)
            safeguards["allowed_symbols"] = new JsonArray(allowed.Select(symbol => (JsonNode?)symbol).ToArray());
        return safeguards.ToJsonString();
    }

    /// <summary>
    /// Readable text from a disclosures or performance JSON: a string as it is, a list one item a
    /// paragraph, an object one line a property ("Max drawdown: 7.9 %"; a note or text property
    /// without its name). Text that is not JSON is shown as it is; empty gives "".
    /// </summary>
    internal static string DisclosureText(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return "";
        return Parse(json) is { } node ? Readable(node).Trim() : json.Trim();

        static string Readable(JsonNode? node) => node switch
        {
            JsonArray list => string.Join("\n\n", list.Select(Readable).Where(text => text.Length > 0)),
            JsonObject fields => string.Join("\n", fields.Select(field =>
                field.Key is "text" or "note" or "body" or "summary" or "disclosure" || field.Value is JsonObject or JsonArray
                    ? Readable(field.Value)
                    : $"{Name(field.Key)}: {Readable(field.Value)}").Where(text => text.Length > 0)),
            _ => Text(node),
        };

        static string Name(string key)
        {
            var words = key.Replace('_', ' ').Replace('-', ' ').Trim();
            return words.Length == 0 ? key : char.ToUpperInvariant(words[0]) + words[1..];
        }
    }

    private static JsonNode? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonNode.Parse(json); }
        catch (JsonException) { return null; }
    }

    // A string value as it is, another scalar in its JSON spelling, a list joined by commas.
    private static string Text(JsonNode? node) => node switch
    {
        null => "",
        JsonValue value when value.GetValueKind() == JsonValueKind.String => value.GetValue<string>(),
        JsonArray list => string.Join(",", list.Select(Text)),
        _ => node.ToJsonString(),
    };

    private static decimal Number(string label, string text) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
            ? number : throw new FormatException($"{label} must be a number.");

    private static IEnumerable<string> Symbols(string text) =>
        text.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
