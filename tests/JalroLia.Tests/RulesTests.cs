/*
 * Table-driven checks of static rule helpers that take and return prices, volumes and codes as
 * strings, exactly as the UI and the wire carry them. The helpers cover protection and
 * trailing-stop validation, basket rules, statements, partial closes, chart pending-order
 * placement, failure copy, watchlist defaults and drawing anchors. Each case calls a helper with
 * no TerminalState, so the cases pin exact user-facing messages and wire values. Most price cases
 * share the quote bid 1.10 and ask 1.11.
 */
using JalroLia.State;
using Sylerex.Desktop.V1;

namespace JalroLia.Tests;

public class RulesTests
{
    /// <summary>
    /// The comparison is by exact decimal value: trailing zeros, leading zeros, a plus sign and
    /// negative zero do not change the result, so "1.10" equals "1.1" and "-0.00" equals "0".
    /// </summary>
    [Theory]
    [InlineData("1.10", "1.1", 0)]
    [InlineData("007", "10", -1)]
    [InlineData("0.5", "0.45", 1)]
    [InlineData("-0.00", "0", 0)]
    [InlineData("-2", "-10", 1)]
    [InlineData("+3", "2.999", 1)]
    public void DecimalStringsCompareByValue(string left, string right, int expected) =>
        Assert.Equal(expected, DecimalStringOrder.Compare(left, right));

    /// <summary>
    /// Exponent notation, a comma separator, empty text and a lone point all give null rather than
    /// an ordering.
    /// </summary>
    [Theory]
    [InlineData("1e3")]
    [InlineData("1,5")]
    [InlineData("")]
    [InlineData(".")]
    public void TextThatIsNoDecimalDoesNotCompare(string text) => Assert.Null(DecimalStringOrder.Compare(text, "1"));

    /// <summary>
    /// A level equal to the price it would trigger on is refused: a long stop at the bid 1.10 and a
    /// short stop at the ask 1.11 both fail, while 1.09 and 1.12 pass. Empty means the level is not
    /// set.
    /// </summary>
    [Theory]
    [InlineData("LONG", "1.09", "", null)]
    [InlineData("LONG", "1.10", "", "Stop Loss must be BELOW the current price for a buy position — this level would close it immediately.")]
    [InlineData("LONG", "", "1.05", "Take Profit must be ABOVE the current price for a buy position — this level would close it immediately.")]
    [InlineData("SHORT", "1.12", "1.05", null)]
    [InlineData("SHORT", "1.11", "", "Stop Loss must be ABOVE the current price for a sell position — this level would close it immediately.")]
    [InlineData("LONG", "abc", "", "Stop Loss is not a valid price.")]
    public void ProtectionMustLieOnTheSafeSideOfThePrice(string direction, string stop, string take, string? expected) =>
        Assert.Equal(expected, ProtectionValidation.Validate(direction, "1.10", "1.11", stop, take));

    /// <summary>
    /// Empty and "0" both mean no trailing stop and pass. Otherwise the value must be a whole,
    /// non-negative number of points no smaller than the minimum, so 40 fails against 50 and 60
    /// passes.
    /// </summary>
    [Theory]
    [InlineData("", "50", null)]
    [InlineData("0", "50", null)]
    [InlineData("60", "50", null)]
    [InlineData("40", "50", "Trailing distance must be at least 50 points on this broker.")]
    [InlineData("4.5", "", "Trailing distance must be a whole number of points.")]
    [InlineData("-5", "", "Trailing distance must be a whole number of points.")]
    public void TrailingDistancesAreWholePointsAboveTheBrokersMinimum(string entered, string minimum, string? expected) =>
        Assert.Equal(expected, TrailingStopValidation.Validate(entered, minimum));

    [Fact]
    public void ClearingATrailingStopSendsZeroOnlyWhenOneWasSet()
    {
        // Input is trimmed first. Blank input over an existing "120" becomes "0" to clear it,
        // blank over blank sends nothing, and " 80 " goes out as "80".
        Assert.Equal("0", TrailingStopValidation.ToWire(" ", "120"));
        Assert.Equal("", TrailingStopValidation.ToWire("", ""));
        Assert.Equal("80", TrailingStopValidation.ToWire(" 80 ", "120"));
    }

    /// <summary>
    /// At least one level is required, price levels must be positive and a money loss negative.
    /// Close-above cannot be combined with a profit in money. Close-below 1.1 with profit 50
    /// passes, and close-above must exceed close-below.
    /// </summary>
    [Theory]
    [InlineData("", "", "", "", "Set at least one level or trailing distance.")]
    [InlineData("0", "", "", "", "Close-above price must be positive.")]
    [InlineData("", "", "", "20", "A loss limit in money must be negative.")]
    [InlineData("1.2", "", "50", "", "Choose price or money for each level.")]
    [InlineData("1.1", "1.2", "", "", "Close-above must be higher than close-below.")]
    [InlineData("1.2", "1.1", "", "", null)]
    [InlineData("", "1.1", "50", "", null)]
    public void BasketRulesNeedOneConsistentLevel(string above, string below, string profit, string loss, string? expected) =>
        Assert.Equal(expected, BasketRules.Validate(new BasketRule
        {
            CloseAbovePrice = above, CloseBelowPrice = below, TakeProfitMoney = profit, StopLossMoney = loss,
        }));

    [Theory]
    [InlineData("ACTIVE", true)]
    [InlineData("ERROR", true)]
    [InlineData("CLOSING", false)]
    public void OnlyActiveOrFailedBasketsCanBeEdited(string status, bool editable) =>
        Assert.Equal(editable, BasketRules.IsEditable(new BasketState { Status = status }));

    /// <summary>
    /// Type matching ignores case, so "trade_close" falls under Trades; All accepts any type.
    /// </summary>
    [Theory]
    [InlineData(StatementEntryFilter.Trades, "trade_close", true)]
    [InlineData(StatementEntryFilter.Funding, "WITHDRAWAL", true)]
    [InlineData(StatementEntryFilter.Funding, "TRADE_OPEN", false)]
    [InlineData(StatementEntryFilter.CreditAndBonus, "BONUS", true)]
    [InlineData(StatementEntryFilter.All, "ANYTHING", true)]
    public void StatementFiltersMatchByEntryType(StatementEntryFilter filter, string type, bool matches) =>
        Assert.Equal(matches, Statement.Matches(filter, type));

    [Fact]
    public void StatementPeriodsAreUtcWindowsEndingNow()
    {
        // 12:30 at +05:00 is 07:30Z. Last7Days runs from UTC midnight six days before that date
        // (03-09) up to now. LastMonth is the whole previous calendar month, ending at March 1.
        // BrokerDefault gives two empty bounds.
        var now = new DateTimeOffset(2026, 3, 15, 12, 30, 0, TimeSpan.FromHours(5));
        Assert.Equal(("2026-03-09T00:00:00Z", "2026-03-15T07:30:00Z"), Statement.Bounds(StatementPeriod.Last7Days, now));
        Assert.Equal(("2026-02-01T00:00:00Z", "2026-03-01T00:00:00Z"), Statement.Bounds(StatementPeriod.LastMonth, now));
        Assert.Equal(("", ""), Statement.Bounds(StatementPeriod.BrokerDefault, now));
    }

    [Fact]
    public void TheStatementCsvQuotesFieldsThatNeedIt()
    {
        var csv = Statement.Csv(new[] { new JournalRow { CreatedAt = "t", EntryType = "DEPOSIT", Description = "Wire, \"bank\"", Amount = "10" } });
        // A description containing a comma and quotes is wrapped in quotes with inner quotes
        // doubled. Unset fields stay empty, and rows end with CRLF after whatever header comes
        // first.
        Assert.EndsWith("t,DEPOSIT,\"Wire, \"\"bank\"\"\",,10,,\r\n", csv);
    }

    /// <summary>
    /// Empty input, or input equal to the open volume by value ("0.20" against "0.2"), gives "" for
    /// a full close. A smaller volume goes out as typed. Zero or more than open gives null.
    /// </summary>
    [Theory]
    [InlineData("", "0.20", "")]
    [InlineData("0.1", "0.20", "0.1")]
    [InlineData("0.20", "0.2", "")]
    [InlineData("0.3", "0.20", null)]
    [InlineData("0", "0.20", null)]
    public void APartialCloseVolumeStaysBelowTheOpenVolume(string typed, string open, string? wire) =>
        Assert.Equal(wire, PositionCloseVolume.WireVolume(typed, open));

    /// <summary>
    /// With bid 1.10 and ask 1.11, a level below the bid offers Buy Limit then Sell Stop, and a
    /// level above the ask offers Sell Limit then Buy Stop. A level inside the spread offers
    /// nothing. The order matters because the sequences are compared.
    /// </summary>
    [Theory]
    [InlineData("1.05", new[] { "Buy Limit", "Sell Stop" })]
    [InlineData("1.15", new[] { "Sell Limit", "Buy Stop" })]
    [InlineData("1.105", new string[0])]
    public void AChartLevelOffersThePendingTypesOnItsSideOfTheQuote(string level, string[] options) =>
        Assert.Equal(options, ChartPendingOrderPlacement.Options(level, "1.10", "1.11"));

    [Fact]
    public void MovingAPendingLevelAcrossTheQuoteIsRefused()
    {
        // The order type matches case-insensitively, and the message quotes the bid it must stay
        // below; a Buy Stop at 1.2 sits correctly above the ask.
        Assert.Equal("A Buy Limit must stay below the bid (1.10).", ChartPendingOrderPlacement.MoveError("buy limit", "1.2", "1.10", "1.11"));
        Assert.Null(ChartPendingOrderPlacement.MoveError("Buy Stop", "1.2", "1.10", "1.11"));
    }

    [Fact]
    public void SizeRefusalsWinOverTheCodeTable()
    {
        // A broker message about the trade volume wins over the code and is shown upper-cased. An
        // empty code shows as UNKNOWN, and an unrecognised code is passed through.
        Assert.Equal("TRADE VOLUME TOO SMALL", TradeFailureDisplay.From("BROKER_REJECTED", "trade volume too small").Copy);
        Assert.Equal("Order failed (UNKNOWN).", TradeFailureDisplay.From("").Copy);
        Assert.Equal("Order failed (ODD).", TradeFailureDisplay.From("ODD").Copy);
    }

    [Fact]
    public void DefaultWatchlistsPreferKnownSymbolsAcrossBrokerSuffixes()
    {
        // Known symbols carrying broker suffixes (".m", "#") come before the rest. Sanitized drops
        // ids missing from the available list and repeats, keeping first-seen order.
        Assert.Equal(["XAUUSD.m", "EURUSD#", "AAA"], WatchlistSelectionPolicy.DefaultIds(["AAA", "EURUSD#", "XAGUSDX", "XAUUSD.m"]).Take(3));
        Assert.Equal(["B", "A"], WatchlistSelectionPolicy.Sanitized(["B", "GONE", "A", "B"], ["A", "B"]));
    }

    [Fact]
    public void ProtectionSuggestionsKeepATickFromThePrice()
    {
        // With bid 1.10000, ask 1.10010 and precision 5, both suggestions sit 0.00215 beyond the
        // quote: 1.09785 below the bid and 1.10225 above the ask, swapped between stop and take
        // for a sell. An ask below the bid gives null.
        Assert.Equal(("1.09785", "1.10225"), ProtectionSuggestion.Make("1.10000", "1.10010", 5, isBuy: true));
        Assert.Equal(("1.10225", "1.09785"), ProtectionSuggestion.Make("1.10000", "1.10010", 5, isBuy: false));
        Assert.Null(ProtectionSuggestion.Make("1.2", "1.1", 5, isBuy: true));
    }

    /// <summary>
    /// Fixed-shape tools need exactly their anchor count (Trendline 2, HeadShoulders 7); freehand
    /// tools accept 2 to 2048 points; Crosshair refuses anchors.
    /// </summary>
    [Theory]
    [InlineData(ChartDrawingTool.Trendline, 2, true)]
    [InlineData(ChartDrawingTool.Trendline, 3, false)]
    [InlineData(ChartDrawingTool.HeadShoulders, 7, true)]
    [InlineData(ChartDrawingTool.Brush, 1, false)]
    [InlineData(ChartDrawingTool.Polyline, 2048, true)]
    [InlineData(ChartDrawingTool.Highlighter, 2049, false)]
    [InlineData(ChartDrawingTool.Crosshair, 1, false)]
    public void ADrawingTakesItsToolsAnchorCountAndFreehandToolsTwoTo2048Points(ChartDrawingTool tool, int anchors, bool accepted) =>
        Assert.Equal(accepted, ChartDrawingCatalog.Accepts(tool, anchors));

    [Fact]
    public void LabelledDrawingToolsNameEachAnchorAndTextAndNotesAreAnnotations()
    {
        // Labels holds one space-separated word per anchor.
        Assert.All(ChartDrawingCatalog.Tools.Where(info => info.Labels is not null),
            info => Assert.Equal(info.Anchors, info.Labels!.Split(' ').Length));
        Assert.True(ChartDrawingCatalog.IsAnnotation(ChartDrawingTool.Pin));
        Assert.False(ChartDrawingCatalog.IsAnnotation(ChartDrawingTool.Flag));
        Assert.False(ChartDrawingCatalog.IsAnnotation(ChartDrawingTool.Crosshair));
    }
}
