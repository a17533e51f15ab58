/*
 * Checks how Core data becomes chart data: ChartSeriesMapping parses price text and turns bars
 * into candles, FormingCandleSmoother moves the last open candle with quotes,
 * HistoricalChartInputs builds a UTC time and IndicatorCatalog reads indicator schemas. Bar and
 * Series build EURUSD 1m series from text prices, and ScriptTests imports them too.
 */
using System.Text.Json;
using JalroLia.State;
using Sylerex.Desktop.V1;

namespace JalroLia.App.Tests;

public class ChartDataTests
{
    internal static DisplayBar Bar(long startMs, string open, string high, string low, string close, bool forming = false) => new()
    {
        BarStartUnixMs = startMs, Open = open, High = high, Low = low, Close = close, TickVolume = 5, IsOpen = forming,
    };

    internal static BarSeriesChanged Series(params DisplayBar[] bars)
    {
        var series = new BarSeriesChanged { SymbolId = "EURUSD", Timeframe = "1m" };
        series.Bars.AddRange(bars);
        return series;
    }

    /// <summary>
    /// A closed bar, a bar whose high can't be read, and a forming bar starting half a second past
    /// its minute, so the time conversion must keep the milliseconds.
    /// </summary>
    private static readonly BarSeriesChanged Forming = Series(
        Bar(60_000, "1.10", "1.30", "1.00", "1.20"),
        Bar(120_000, "1.20", "n/a", "1.10", "1.15"),
        Bar(180_500, "1.15", "1.25", "1.10", "1.20", forming: true));

    [Fact]
    public void BarsBecomeCandlesInSecondsAndUnreadableBarsAreSkipped()
    {
        var candles = ChartSeriesMapping.ToCandles(Forming);

        // The unreadable middle bar is dropped, and times are milliseconds over 1000, so 180_500
        // gives 180.5.
        Assert.Equal([60.0, 180.5], candles.Select(candle => candle.Time));
        var first = candles[0];
        Assert.Equal((1.10, 1.30, 1.00, 1.20, 5.0, (byte)0), (first.Open, first.High, first.Low, first.Close, first.Volume, first.IsOpen));
        // IsOpen is a byte flag, 1 only for the forming bar.
        Assert.Equal(1, candles[1].IsOpen);
    }

    [Fact]
    public void TheFormingCandleFollowsTicksDropsOutliersAndSnapshotsAndSurvivesAReload()
    {
        var smoother = new FormingCandleSmoother();
        smoother.ApplySeries(ChartSeriesMapping.ToSmoothed(Forming));

        // From the forming candle (close 1.20, high 1.25), a 1.26 tick is taken and raises the
        // high, 1.50 is refused as an outlier, and a snapshot quote is not applied.
        Assert.True(smoother.SmoothQuote(1.26, isSnapshot: false));
        Assert.False(smoother.SmoothQuote(1.50, isSnapshot: false));
        Assert.False(smoother.SmoothQuote(1.21, isSnapshot: true));
        // Reapplying the same series keeps the ticked close and high instead of reverting to 1.20
        // and 1.25.
        smoother.ApplySeries(ChartSeriesMapping.ToSmoothed(Forming));

        var last = ChartSeriesMapping.ToCCandle(smoother.LastCandle!.Value);
        Assert.Equal((180.5, 1.26, 1.26, 1.10, (byte)1), (last.Time, last.Close, last.High, last.Low, last.IsOpen));
        // Both the smoother and its candle list skip the unreadable bar, leaving two candles.
        Assert.Equal(2, ChartSeriesMapping.ToCCandles(smoother.Candles).Length);

        // With no forming bar left, even an ordinary tick finds nothing to move and returns false.
        smoother.ApplySeries(ChartSeriesMapping.ToSmoothed(Series(Bar(60_000, "1.10", "1.30", "1.00", "1.20"))));
        Assert.False(smoother.SmoothQuote(1.21, isSnapshot: false));
    }

    /// <summary>
    /// The exponent form parses, while a thousands separator or empty text is refused.
    /// </summary>
    [Theory]
    [InlineData("1.25", true, 1.25)]
    [InlineData("2E-3", true, 0.002)]
    [InlineData("1,250.5", false, 0)]
    [InlineData("", false, 0)]
    public void PricesAreReadInTheInvariantCultureWithoutThousandsSeparators(string text, bool read, double expected)
    {
        Assert.Equal(read, ChartSeriesMapping.TryParsePrice(text, out var value));
        if (read) Assert.Equal(expected, value);
    }

    /// <summary>
    /// Precision is clamped to 0 through 12 digits, so -1 prints no decimals and 20 prints twelve.
    /// </summary>
    [Theory]
    [InlineData(1.234567, 3, "1.235")]
    [InlineData(1.4, -1, "1")]
    [InlineData(0.1, 20, "0.100000000000")]
    public void PricesAreFormattedToAPrecisionClampedToTwelveDigits(double value, int precision, string expected) =>
        Assert.Equal(expected, ChartSeriesMapping.FormatPrice(value, precision));

    [Fact]
    public void OnlyAnAvailableQuoteWithBothPricesIsRead()
    {
        var quote = new ShapedQuoteUpdated { SymbolId = "EURUSD", Bid = "1.1", Ask = "1.2", Available = true };
        Assert.True(ChartSeriesMapping.TryParseQuote(quote, out var bid, out var ask));
        Assert.Equal((1.1, 1.2), (bid, ask));

        // Each copy breaks one condition: the quote is unavailable, or the ask is empty.
        Assert.False(ChartSeriesMapping.TryParseQuote(new ShapedQuoteUpdated(quote) { Available = false }, out _, out _));
        Assert.False(ChartSeriesMapping.TryParseQuote(new ShapedQuoteUpdated(quote) { Ask = "" }, out _, out _));
    }

    [Fact]
    public void AHistoricalDateAndTimeAreReadAsUtcDroppingThePickersOffset()
    {
        // The picker's calendar date is kept as a UTC day and the time of day is added, so 5 March
        // 18:00 at +05:00 with 09:30 gives 09:30 UTC on 5 March; no date gives 0.
        var picked = new DateTimeOffset(2024, 3, 5, 18, 0, 0, TimeSpan.FromHours(5));

        Assert.Equal(new DateTimeOffset(2024, 3, 5, 9, 30, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(),
            HistoricalChartInputs.Utc(picked, new TimeSpan(9, 30, 0)));
        Assert.Equal(0, HistoricalChartInputs.Utc(null, new TimeSpan(9, 30, 0)));
    }

    [Fact]
    public void TheIndicatorCatalogReadsSchemasDefaultsAndCategoriesInTheOrderIndicatorsNameThem()
    {
        // An indicator without an id is skipped, and one without a category falls into other. A
        // param without a default stays out of DefaultParams. Categories are listed in the order
        // indicators first use them, so the unused volume is absent, an undeclared id is labelled
        // from its words, and other is labelled Other.
        var catalog = IndicatorCatalog.Parse("""
            {
              "categories": [{ "id": "trend", "label": "Trend Following" }, { "id": "volume", "label": "Volume" }],
              "indicators": [
                { "id": "rsi", "name": "RSI", "category": "momentum__oscillators",
                  "params": [{ "key": "period", "default": 14 }, { "key": "source" }] },
                { "id": "sma", "name": "SMA", "category": "trend", "params": [{ "key": "length", "default": 20 }] },
                { "name": "No id" },
                { "id": "obv", "name": "OBV" }
              ]
            }
            """);

        Assert.Equal(["rsi", "sma", "obv"], catalog.Schemas.Select(schema => schema.Id));
        Assert.Equal("""{"period":14}""", catalog.Schema("rsi")!.DefaultParams.ToJsonString());
        Assert.Equal(("OBV", "other"), (catalog.Schema("obv")!.Name, catalog.Schema("obv")!.Category));
        Assert.Null(catalog.Schema("macd"));
        Assert.Equal([("momentum__oscillators", "Momentum Oscillators"), ("trend", "Trend Following"), ("other", "Other")],
            catalog.Categories);
    }

    /// <summary>
    /// Only a bare array, or an object whose indicators is an array, yields schemas.
    /// </summary>
    [Theory]
    [InlineData("""[{ "id": "sma", "name": "SMA" }]""", 1)]
    [InlineData("""{ "indicators": { "id": "sma" } }""", 0)]
    [InlineData("{}", 0)]
    [InlineData("null", 0)]
    public void TheCatalogIsABareListOrAnIndicatorsListAndAnythingElseIsEmpty(string json, int schemas) =>
        Assert.Equal(schemas, IndicatorCatalog.Parse(json).Schemas.Count);

    /// <summary>
    /// Truncated JSON is not swallowed: Parse throws a JsonException.
    /// </summary>
    [Fact]
    public void AMalformedCatalogThrowsTheJsonErrorThatLoadFallsBackOn() =>
        Assert.ThrowsAny<JsonException>(() => IndicatorCatalog.Parse("{ \"indicators\": ["));
}
