/*
 * Checks AlgoConfiguration's static helpers: ParseFields reading three schema shapes into one
 * AlgoField list, BuildParameters and BuildSafeguards writing typed JSON or throwing
 * FormatException with a message that names the box, and DisclosureText turning JSON disclosures
 * into lines.
 */
namespace JalroLia.App.Tests;

public class AlgoConfigurationTests
{
    /// <summary>
    /// The fields every schema form must yield, in order: the unlabelled mode field takes its key
    /// as label and becomes enum through its choice list, and numeric or boolean defaults are held
    /// as text.
    /// </summary>
    private static readonly AlgoField[] Expected =
    [
        new("lots", "Lot size", "number", "lots", "0.1", []),
        new("mode", "mode", "enum", "", "fast", ["fast", "slow"]),
        new("hedge", "Hedge", "bool", "", "false", []),
    ];

    /// <summary>
    /// The forms are a bare array, where a field is named by key or name and an entry with neither
    /// is dropped; an object with a fields array; and a properties object, where title is the
    /// label, integer reads as number, type is matched regardless of case and a non-object property
    /// is skipped.
    /// </summary>
    [Theory]
    [InlineData("""
        [{ "key": "lots", "label": "Lot size", "type": "number", "unit": "lots", "default": 0.1 },
         { "key": "mode", "choices": ["fast", "slow"], "default": "fast" },
         { "name": "hedge", "label": "Hedge", "type": "bool", "default": false }, { "label": "No key" }]
        """)]
    [InlineData("""
        { "fields": [{ "key": "lots", "label": "Lot size", "type": "number", "unit": "lots", "default": 0.1 },
          { "key": "mode", "type": "string", "options": ["fast", "slow"], "default": "fast" },
          { "key": "hedge", "label": "Hedge", "type": "bool", "default": false }] }
        """)]
    [InlineData("""
        { "type": "object", "properties": {
            "lots": { "title": "Lot size", "type": "integer", "unit": "lots", "default": 0.1 },
            "mode": { "type": "string", "enum": ["fast", "slow"], "default": "fast" },
            "hedge": { "title": "Hedge", "type": "BOOL", "default": false }, "note": "not a field" } }
        """)]
    public void ASchemaListsItsFieldsInAnyOfItsThreeForms(string schema)
    {
        var fields = AlgoConfiguration.ParseFields(schema);

        Assert.Equal(Expected.Length, fields.Length);
        foreach (var (expected, field) in Expected.Zip(fields))
            Assert.Equal(expected with { Choices = [] }, field with { Choices = [] });
        // Each form spells the choices differently (choices, options, enum), yet all must give the
        // same list.
        Assert.Equal(["fast", "slow"], fields[1].Choices);
    }

    /// <summary>
    /// Empty text, non-JSON, an object with no field container and a bare number all give an empty
    /// array rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("{}")]
    [InlineData("42")]
    public void AnEmptyOrUnreadableSchemaHasNoFields(string schema) => Assert.Empty(AlgoConfiguration.ParseFields(schema));

    [Fact]
    public void ParametersAreTypedByFieldAndAnEmptyNumberIsLeftToTheBot()
    {
        AlgoField[] fields =
        [
            new("lots", "Lot size", "number", "", "0.1", []), new("risk", "Risk", "percent", "", "", []),
            new("hedge", "Hedge", "bool", "", "false", []), new("symbols", "Symbols", "symbols", "", "", []),
            new("mode", "Mode", "enum", "", "fast", ["fast", "slow"]),
        ];

        // Values are trimmed and typed: " 0.25 " becomes 0.25, the blank risk is left out, symbols
        // split on commas and semicolons, and mode, given no value, falls back to its default
        // fast.
        var json = AlgoConfiguration.BuildParameters(fields,
            new Dictionary<string, string> { ["lots"] = " 0.25 ", ["risk"] = "", ["hedge"] = "true", ["symbols"] = "EURUSD, GBPUSD;XAUUSD" });

        Assert.Equal("""{"lots":0.25,"hedge":true,"symbols":["EURUSD","GBPUSD","XAUUSD"],"mode":"fast"}""", json);
        var error = Assert.Throws<FormatException>(() =>
            AlgoConfiguration.BuildParameters(fields, new Dictionary<string, string> { ["lots"] = "a lot" }));
        Assert.Equal("Lot size must be a number.", error.Message);
    }

    [Fact]
    public void SafeguardsLeaveEmptyBoxesOutAndTakeOnlyNumbersOfZeroOrMore()
    {
        // Arguments are capital, max drawdown, max exposure, leverage cap and symbols; blank boxes
        // are omitted, but zero is kept.
        Assert.Equal("""{"allocated_capital":1000,"leverage_cap":0,"allowed_symbols":["EURUSD","GBPUSD"]}""",
            AlgoConfiguration.BuildSafeguards("1000", " ", "", "0", "EURUSD,GBPUSD"));
        Assert.Equal("{}", AlgoConfiguration.BuildSafeguards("", "", "", "", ""));

        Assert.Equal("Max drawdown (%) can't be negative.",
            Assert.Throws<FormatException>(() => AlgoConfiguration.BuildSafeguards("", "-5", "", "", "")).Message);
        Assert.Equal("Max exposure must be a number.",
            Assert.Throws<FormatException>(() => AlgoConfiguration.BuildSafeguards("", "", "lots", "", "")).Message);
    }

    /// <summary>
    /// An array becomes lines, with empty entries kept as blank lines; an object's keys become
    /// capitalised words, and the note key contributes only its value.
    /// </summary>
    [Theory]
    [InlineData("", "")]
    [InlineData("Plain words, not JSON.", "Plain words, not JSON.")]
    [InlineData("""["Past results differ.", "", "Capital at risk."]""", "Past results differ.\n\nCapital at risk.")]
    [InlineData("""{ "max_drawdown": "7.9 %", "note": "Backtested.", "win-rate": 61 }""", "Max drawdown: 7.9 %\nBacktested.\nWin rate: 61")]
    public void DisclosuresReadAsText(string json, string expected) =>
        Assert.Equal(expected, AlgoConfiguration.DisclosureText(json));
}
