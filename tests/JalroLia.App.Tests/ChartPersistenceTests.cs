/*
 * Tests that chart settings survive a save and reload: theme colours with grid style and
 * price-line mode, chart templates sent through JSON, drawings per symbol, and workspace profiles,
 * plus the direction of arrow artwork. Each test works in its own TempDir, so a ChartColors or
 * ChartDrawingStore built on that path reads only what the test wrote there. The damaged-file
 * cases check that bad input falls back to defaults or is dropped, and is not written over.
 */
using System.Text.Json;
using JalroLia.State;
using JalroLia.Tests;

namespace JalroLia.App.Tests;

public class ChartPersistenceTests
{
    /// <summary>
    /// Single throws unless exactly one field has the label, so a renamed label fails the test
    /// here.
    /// </summary>
    private static ChartColors.Field Colour(string label) => ChartColors.Fields.Single(field => field.Label == label);

    [Fact]
    public void ChartColoursPersistPerThemeWithTheGridStyleAndPriceLineMode()
    {
        using var dir = new TempDir();
        var colors = new ChartColors(dir.Path);
        // Only the dark value changes, so the assertion below can show that the light value keeps
        // its default.
        colors.SetColor(Colour("Bull fill"), dark: true, 0xFF00FF00);
        colors.GridStyle = 2;
        colors.PriceLineMode = 0;
        colors.Save();

        var loaded = new ChartColors(dir.Path);
        Assert.Equal(0xFF00FF00u, loaded.Value(Colour("Bull fill"), dark: true));
        Assert.Equal(Colour("Bull fill").Light, loaded.Value(Colour("Bull fill"), dark: false));
        Assert.Equal((2, 0), (loaded.GridStyle, loaded.PriceLineMode));
    }

    /// <summary>
    /// The cases are: no file, broken JSON, a literal null, null theme maps with out-of-range
    /// numbers, and empty maps. The defaults are GridStyle 0 and PriceLineMode 1. GridStyle 5 is
    /// expected to load as 2, and PriceLineMode -1 as 0.
    /// </summary>
    [Theory]
    [InlineData(null, 0, 1)]
    [InlineData("{ not json", 0, 1)]
    [InlineData("null", 0, 1)]
    [InlineData("""{ "Dark": null, "Light": null, "GridStyle": 5, "PriceLineMode": -1 }""", 2, 0)]
    [InlineData("""{ "Dark": {}, "Light": {} }""", 0, 1)]
    public void AMissingDamagedOrOutOfRangeColourFileLoadsTheDefaultsClamped(string? json, int gridStyle, int priceLineMode)
    {
        using var dir = new TempDir();
        if (json is not null) File.WriteAllText(Path.Combine(dir.Path, "chart-colors.json"), json);

        var colors = new ChartColors(dir.Path);

        Assert.Equal((gridStyle, priceLineMode), (colors.GridStyle, colors.PriceLineMode));
        // In every case, each field's dark value must equal its default.
        Assert.All(ChartColors.Fields, field => Assert.Equal(field.Dark, colors.Value(field, dark: true)));
    }

    [Fact]
    public void AChartTemplateCarriesItsColoursThroughThePresetsFileAndResetsWhatItLacks()
    {
        using var dir = new TempDir();
        var source = new ChartColors(dir.Path);
        source.ApplyClassicGreenRed();
        source.GridStyle = 1;
        var captured = new ChartTemplate("Classic", 1, true, false, "[]", source.Capture(true), source.Capture(false), source.GridStyle, 0);
        // Bear fill is left out of the template's dark colours so the test can show that a missing
        // field is reset to its default. Without this, the 0xFF123456 set on the target would
        // remain.
        captured.DarkColors.Remove("Bear fill");
        // A one-item list is serialized and read back, as the presets file would be, so the
        // template must survive System.Text.Json.
        var stored = JsonSerializer.Deserialize<List<ChartTemplate>>(JsonSerializer.Serialize(new List<ChartTemplate> { captured }))!.Single();

        var target = new ChartColors(dir.Path);
        target.SetColor(Colour("Bear fill"), dark: true, 0xFF123456);
        target.ApplyTemplate(stored);

        Assert.Equal(ChartColors.ClassicGreenRed["Bull fill"].Dark, target.Value(Colour("Bull fill"), dark: true));
        Assert.Equal(ChartColors.ClassicGreenRed["Bull fill"].Light, target.Value(Colour("Bull fill"), dark: false));
        Assert.Equal(Colour("Bear fill").Dark, target.Value(Colour("Bear fill"), dark: true));
        Assert.Equal((1, 0), (target.GridStyle, target.PriceLineMode));
    }

    [Fact]
    public void DrawingsPersistPerSymbol()
    {
        using var dir = new TempDir();
        var store = new ChartDrawingStore(dir.Path);
        // Viewport is set by an initializer, so it is checked in the round trip as well.
        var note = new ChartDrawing(Guid.NewGuid(), ChartDrawingTool.Pin, [new(60, 1.1)], "#2F8CFF", "entry") { Viewport = new(10, 20) };
        store.BySymbol["EURUSD"] = [note];
        store.Save();

        var loaded = new ChartDrawingStore(dir.Path).BySymbol["EURUSD"].Single();
        Assert.Equal((note.Id, note.Tool, note.Color, note.Text, note.Viewport), (loaded.Id, loaded.Tool, loaded.Color, loaded.Text, loaded.Viewport));
        Assert.Equal(note.Anchors, loaded.Anchors);
    }

    [Fact]
    public void StoredDrawingsTheCatalogWouldRefuseAreDroppedOnLoad()
    {
        using var dir = new TempDir();
        // Builds a drawing with the given number of anchors, 60 apart in time, all at price 1.1.
        ChartDrawing Drawing(ChartDrawingTool tool, int anchors) =>
            new(Guid.NewGuid(), tool, Enumerable.Range(0, anchors).Select(i => new ChartDrawingAnchor(60 * i, 1.1)).ToArray());
        var kept = new[] { Drawing(ChartDrawingTool.Trendline, 2), Drawing(ChartDrawingTool.Brush, 5) };
        // Rejected entries: a Trendline with 3 anchors, a Brush with 1, a Crosshair, a
        // HorizontalLine with none, a Text with null anchors, and a null entry. Only the two kept
        // ids, in their order, may load.
        var saved = new List<ChartDrawing?>(kept)
        {
            Drawing(ChartDrawingTool.Trendline, 3), Drawing(ChartDrawingTool.Brush, 1), Drawing(ChartDrawingTool.Crosshair, 1),
            Drawing(ChartDrawingTool.HorizontalLine, 0), new(Guid.NewGuid(), ChartDrawingTool.Text, null!), null,
        };
        File.WriteAllText(Path.Combine(dir.Path, "chart-drawings.json"),
            JsonSerializer.Serialize(new Dictionary<string, List<ChartDrawing?>> { ["EURUSD"] = saved }));

        Assert.Equal(kept.Select(drawing => drawing.Id), new ChartDrawingStore(dir.Path).BySymbol["EURUSD"].Select(drawing => drawing.Id));
    }

    [Theory]
    [InlineData(ChartDrawingTool.ArrowUp, 0, -1)]
    [InlineData(ChartDrawingTool.ArrowDown, 0, 1)]
    [InlineData(ChartDrawingTool.ArrowLeft, -1, 0)]
    [InlineData(ChartDrawingTool.ArrowRight, 1, 0)]
    public void AnArrowMarkPointsTheWayItIsNamed(ChartDrawingTool tool, int x, int y)
    {
        // One anchor at (100,100) on an 800 by 600 area; the first two points of the first stroke
        // give the shaft direction. Screen Y grows downward, so ArrowUp expects -1.
        var shaft = DrawingArtwork.Make(tool, [new Windows.Foundation.Point(100, 100)], 800, 600).Strokes[0].Points;
        Assert.Equal((x, y), (Math.Sign(shaft[1].X - shaft[0].X), Math.Sign(shaft[1].Y - shaft[0].Y)));
    }

    [Fact]
    public void AnUnreadableDrawingFileStartsEmptyIsNeverWrittenOverAndAStoreWithoutAFolderWritesNothing()
    {
        using var dir = new TempDir();
        // The JSON is cut off; the store must load empty, and after Save the file must still hold
        // the same text.
        File.WriteAllText(Path.Combine(dir.Path, "chart-drawings.json"), "{ \"EURUSD\": [");
        var store = new ChartDrawingStore(dir.Path);
        Assert.Empty(store.BySymbol);
        store.BySymbol["GBPUSD"] = [new(Guid.NewGuid(), ChartDrawingTool.Text, [new(60, 1.2)])];
        store.Save();
        Assert.Equal("{ \"EURUSD\": [", File.ReadAllText(Path.Combine(dir.Path, "chart-drawings.json")));

        // A store with a null folder saves nothing, so the directory keeps only the damaged file.
        var memory = new ChartDrawingStore(null);
        memory.BySymbol["EURUSD"] = [new(Guid.NewGuid(), ChartDrawingTool.Text, [new(60, 1.1)])];
        memory.Save();
        Assert.Single(Directory.GetFiles(dir.Path));
    }

    [Fact]
    public void WorkspaceProfilesRoundTripThroughThePresetsFileWithAndWithoutAChartGrid()
    {
        ChartGridCell[] cells = [new(Guid.NewGuid(), "EURUSD", "1h"), new(Guid.NewGuid(), "GBPUSD", "5m")];
        List<WorkspaceProfile> profiles =
        [
            new("Scalping", true, false, true, false, true, true, "History", "EURUSD", "5m", 1,
                new ChartGridSnapshot(ChartGridLayout.TwoColumns, cells, cells[1].Id, true)),
            new("Plain", false, true, false, true, false, false, "Positions", "GBPUSD", "1d", 0),
        ];

        var loaded = JsonSerializer.Deserialize<List<WorkspaceProfile>>(
            JsonSerializer.Serialize(profiles, new JsonSerializerOptions { WriteIndented = true }))!;

        // The grid is set to null on both sides, so the record comparison covers the other fields.
        // The grid itself is checked below, with its cells compared as a sequence.
        Assert.Equal(profiles[0] with { ChartGrid = null }, loaded[0] with { ChartGrid = null });
        var grid = loaded[0].ChartGrid!;
        Assert.Equal((ChartGridLayout.TwoColumns, cells[1].Id, true), (grid.Layout, grid.ActiveCell, grid.LinkedCrosshairs));
        Assert.Equal(cells, grid.Cells);
        Assert.Equal(profiles[1], loaded[1]);
    }
}
