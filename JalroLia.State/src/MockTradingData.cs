/*
 * Builds fixed sample data for a preview mode from one quote table and hard-coded rows. Seed turns
 * the table into watch rows and passes them, together with positions, pending orders, closed
 * deals, account metrics and saved accounts, into a TerminalState through its SeedPreview methods.
 * PreviewBarSeries uses the same table to build a chart bar batch from a fixed-seed pseudo-random
 * walk, so equal arguments give equal bars. AlgoSamples builds algo-store cards once and reuses
 * them for the bot detail and the deployments. Nothing here reads the clock, so repeated runs show
 * identical data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sylerex.Desktop.V1;

namespace JalroLia.State;

/// <summary>Fixed preview rows for visual checks.</summary>
public static class MockTradingData
{
    public const string BrokerName = "Sylerex Demo";
    public const string AccountNumber = "100234";
    public const string Watermark = "PREVIEW — SAMPLE DATA";

    /// <summary>(symbolId, name, mid, bid, spread, precision, change).</summary>
    private static readonly (string Symbol, string Name, double Mid, string Bid, string Spread, int Precision, string Change)[]
        Quotes =
        {
            ("XAGUSD", "Silver / US Dollar", 73.01, "73.0680", "58.0", 4, "-0.42"),
            ("XAUUSD", "Gold / US Dollar", 4677.88, "4678.18", "30.0", 2, "+0.50"),
            ("GBPUSD", "British Pound / US Dollar", 1.32016, "1.32022", "0.6", 5, "+0.07"),
            ("AUDUSD", "Australian Dollar / US Dollar", 0.68096, "0.68097", "0.1", 5, "-0.11"),
            ("EURUSD", "Euro / US Dollar", 1.15107, "1.15208", "10.1", 5, "-0.18"),
            ("EURAUD", "Euro / Australian Dollar", 1.67072, "1.67194", "12.2", 5, "+0.05"),
            ("NDQ", "NASDAQ CFD", 86.55, "86.80", "25.0", 2, "+0.64"),
            ("USDJPY", "US Dollar / Japanese Yen", 159.656, "159.659", "0.3", 3, "+0.21"),
            ("BTCUSD", "Bitcoin / US Dollar", 67385.93, "67417.17", "31.2", 2, "+1.84"),
            ("USDCAD", "US Dollar / Canadian Dollar", 1.39404, "1.39507", "10.3", 5, "-0.03"),
        };

    /// <summary>Seeds the state's watch rows and the four deterministic preview tabs.</summary>
    internal static void Seed(TerminalState state)
    {
        var watch = new List<WatchRow>();
        foreach (var (symbol, name, mid, bid, spread, precision, change) in Quotes)
        {
            var row = new WatchRow(symbol) { DisplayName = name, PricePrecision = precision, IsTradable = true };
            // The mid is formatted at the row's own precision in invariant culture so the decimal
            // separator is always '.', e.g. 1.32016 at precision 5 gives "1.32016". Bid, spread
            // and change are passed through as the table's strings.
            row.SeedPreviewQuote(mid.ToString($"F{precision}", CultureInfo.InvariantCulture), bid, spread, change);
            watch.Add(row);
        }
        var positions = new[]
        {
            new PositionRow("mock_pos_001", "mock_ord_001", "XAUUSD", "LONG", "0.20", "4653.81", "481.35", "", "—", "4690.00", "0.00", "2026-08-27 05:10"),
            new PositionRow("mock_pos_002", "mock_ord_002", "BTCUSD", "LONG", "0.01", "66836.17", "4.97", "", "66200.00", "68250.00", "0.00", "2026-08-27 07:20"),
            new PositionRow("mock_pos_003", "mock_ord_003", "EURUSD", "SHORT", "0.35", "1.15294", "107.39", "", "1.15510", "1.14600", "0.00", "2026-08-27 09:05"),
        };
        var pending = new[]
        {
            new PendingRow("mock_pord_001", "XAUUSD", "SIDE_BUY", "ORDER_TYPE_LIMIT", "PENDING_ORDER_STATE_PENDING", "0.30", "4665.20", "—", "—", "2026-08-27 07:00"),
            new PendingRow("mock_pord_002", "BTCUSD", "SIDE_SELL", "ORDER_TYPE_STOP", "PENDING_ORDER_STATE_PENDING", "0.01", "66240.00", "—", "—", "2026-08-27 03:00"),
            new PendingRow("mock_pord_003", "GBPUSD", "SIDE_BUY", "ORDER_TYPE_STOP", "PENDING_ORDER_STATE_PENDING", "0.10", "1.32480", "—", "—", "2026-08-26 08:00"),
        };
        var deals = new[]
        {
            Deal("mock_deal_001", "XAUUSD", "SIDE_BUY", "0.20", "4664.58", "4665.95", "27.40", "2026-08-24 09:00"),
            Deal("mock_deal_002", "XAGUSD", "SIDE_BUY", "0.01", "93.178", "93.529", "17.55", "2026-08-24 08:00"),
            Deal("mock_deal_003", "XAUUSD", "SIDE_BUY", "0.03", "4668.80", "4671.69333", "8.68", "2026-08-24 07:00"),
            Deal("mock_deal_004", "XAGUSD", "SIDE_BUY", "0.02", "92.835", "93.039", "20.40", "2026-08-24 06:00"),
            Deal("mock_deal_005", "XAUUSD", "SIDE_SELL", "0.01", "4670.89", "4668.69", "2.20", "2026-08-25 04:00"),
            Deal("mock_deal_006", "XAUUSD", "SIDE_BUY", "0.07", "4672.14", "4667.81", "-30.31", "2026-08-27 09:00"),
        };
        // A local function may be called above its declaration. It fixes the order type and state,
        // gives Volume and ClosedVolume the same string, and passes the result through
        // HistoryDisplayRow.From.
        HistoryDisplayRow Deal(string orderId, string sym, string side, string vol, string open, string close, string net, string at) =>
            HistoryDisplayRow.From(new HistoryRow
            {
                OrderId = orderId, SymbolId = sym, Side = side, OrderType = "ORDER_TYPE_MARKET", State = "ORDER_STATE_CLOSED",
                Volume = vol, ClosedVolume = vol, OpenPrice = open, ClosePrice = close, RealizedPnlNet = net, ClosedAt = at,
            });
        var metrics = new AccountMetricsSeed("7023.33", "7483.88", "939.19", "6544.69", "796.84%", "460.55");
        state.SeedPreviewRows(watch, positions, pending, deals, metrics);
        // Both saved accounts share the same id and broker name and differ only in account number.
        state.SeedPreviewAccounts(new[]
        {
            new SavedAccount("sylerex-demo", BrokerName, "", AccountNumber, true),
            new SavedAccount("sylerex-demo", BrokerName, "", "100871", true),
        });
    }

    /// <summary>A deterministic, finite mock bar series (~5000 bars over the past 5 days).</summary>
    public static BarSeriesChanged PreviewBarSeries(string symbolId, int count = 5000, string timeframe = "15m")
    {
        var changed = new BarSeriesChanged
        {
            SymbolId = symbolId, Timeframe = timeframe, HighWaterSequence = 1, ReseedRequired = false,
        };
        // The fixed seed makes the sequence, and therefore every bar, repeat on each call. The
        // local Random function captures this variable and advances it on every draw.
        var seed = 20260827u;
        double Random()
        {
            // unchecked lets the multiply-add wrap modulo 2^32 instead of throwing in a checked
            // context, giving a linear congruential step.
            seed = unchecked(seed * 1664525u + 1013904223u);
            // Dividing by 0xFFFFFFFF maps the 32-bit state into the range 0 to 1 inclusive.
            return seed / (double)0xFFFFFFFF;
        }
        // For a symbol not in the table, FirstOrDefault returns the default tuple with Mid 0, so
        // the next two lines fall back to a mid of 1 and precision 5.
        var quote = Quotes.FirstOrDefault(quote => quote.Symbol == symbolId);
        var mid = quote.Mid > 0 ? quote.Mid : 1;
        var precision = quote.Mid > 0 ? quote.Precision : 5;
        var format = $"F{precision}";
        // A fixed "now" keeps every timestamp deterministic.
        var now = new DateTimeOffset(2026, 8, 27, 9, 0, 0, TimeSpan.Zero);
        var monthStart = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero);
        // Unknown timeframes fall back to 15 minutes. "1mo" also gets 15 here, but its bar starts
        // come from calendar months instead.
        var minutes = timeframe switch
        {
            "1m" => 1,
            "5m" => 5,
            "15m" => 15,
            "30m" => 30,
            "1h" => 60,
            "4h" => 240,
            "1d" => 1440,
            "1w" => 10080,
            _ => 15,
        };
        var minutesMs = minutes * 60_000L;
        // Integer division floors "now" to the start of its timeframe bucket. At 09:00 with "15m"
        // the time is already aligned, so endStart equals now; with "1w" it floors to a multiple
        // of 10080 minutes since the Unix epoch.
        var endStart = now.ToUnixTimeMilliseconds() / minutesMs * minutesMs;
        var close = mid;
        for (var index = 0; index < count; index++)
        {
            var open = close;
            // Each close moves by up to ±0.065% of mid, because (r − 0.5) × 0.0013 lies between
            // −0.00065 and +0.00065. The last bar's close is forced back to mid so the open bar
            // ends at the table's mid price.
            close = index == count - 1 ? mid : open + (Random() - 0.5) * mid * 0.0013;
            // Wicks reach up to 0.044% of mid beyond the body. High and low each draw their own
            // random value, and both draws advance the shared seed.
            var high = Math.Max(open, close) + Random() * mid * 0.00044;
            var low = Math.Min(open, close) - Random() * mid * 0.00044;
            // Bars are added oldest first: index 0 starts count − 1 intervals before endStart, and
            // index count − 1 starts at endStart and is the only bar marked open. For "1mo" the
            // starts step back whole months from the first day of the month. Tick volume falls
            // between 40 and 160.
            changed.Bars.Add(new DisplayBar
            {
                SymbolId = symbolId, Timeframe = timeframe,
                BarStartUnixMs = timeframe == "1mo" ? monthStart.AddMonths(index - count + 1).ToUnixTimeMilliseconds() : endStart - (count - 1 - index) * minutesMs,
                Open = open.ToString(format, CultureInfo.InvariantCulture),
                High = high.ToString(format, CultureInfo.InvariantCulture),
                Low = low.ToString(format, CultureInfo.InvariantCulture),
                Close = close.ToString(format, CultureInfo.InvariantCulture),
                TickVolume = (long)(40 + Random() * 120), IsOpen = index == count - 1,
                ScopeStatus = "RAW_BID_UNSCOPED_NO_ASK",
            });
        }
        return changed;
    }

    /// <summary>Sample algo-store data: bot cards, one rich detail with a performance sample, deployments, API keys and key access limits.</summary>
    internal static (AlgoBotCard[] Cards, AlgoBotLoaded Bot, AlgoDeploymentView[] Deployments, AlgoApiKeyView[] ApiKeys, AlgoAccessLoaded Access) AlgoSamples()
    {
        // The card's Slug reuses its id, and Markets is filled from the params list with AddRange.
        AlgoBotCard Card(string id, string name, string tagline, string provider, string kind, string risk, string capital, params string[] markets)
        {
            var card = new AlgoBotCard
            {
                Id = id, Slug = id, Name = name, Tagline = tagline, Provider = provider,
                ExecutionKind = kind, RiskLevel = risk, MinCapital = capital,
            };
            card.Markets.AddRange(markets);
            return card;
        }
        var cards = new[]
        {
            Card("gold-trend", "Gold Trend Rider", "Follows the H1 trend on gold with ATR-based stops", "Sylerex Labs", "HOSTED", "MEDIUM", "1000 USD", "XAUUSD"),
            Card("eur-reversion", "EURUSD Mean Reversion", "Fades stretched moves back to the session average", "Sylerex Labs", "HOSTED", "LOW", "500 USD", "EURUSD", "GBPUSD"),
            Card("tradingview", "TradingView Alerts", "Run your TradingView alerts as orders on this account", "Sylerex", "CONNECTOR", "MEDIUM", "", "XAUUSD", "EURUSD", "GBPUSD", "BTCUSD"),
            Card("london-breakout", "London Breakout", "Trades the range break at the London open on the majors", "Northbridge Quant", "HOSTED", "HIGH", "2000 USD", "EURUSD", "GBPUSD", "USDJPY"),
            Card("btc-momentum", "BTC Momentum", "Daily momentum with volatility-scaled position size", "Kestrel Systems", "SIGNAL", "HIGH", "1500 USD", "BTCUSD"),
        };
        // The detail holds cards[0] itself, so it shows the same card object as the first list
        // entry.
        var bot = new AlgoBotLoaded
        {
            Card = cards[0],
            Description = "Trades XAUUSD on H1 in the direction of the 50/200 moving-average trend. Entries wait for a pullback to the 20-period average; stops sit 1.5 ATR away and trail once the trade is 1 ATR in profit. One position at a time, no martingale or grid.",
            PerfStatsJson = "{\"note\":\"Sample figures for the preview: 2025 net +18.4 %, max drawdown 7.9 %, 212 trades, profit factor 1.46. Past performance does not guarantee future results.\"}",
        };
        // Each deployment copies its bot id, name and execution kind from the given card, so
        // deployment rows match the cards they name.
        AlgoDeploymentView Deployment(string id, AlgoBotCard card, string label, string status) => new()
        {
            Id = id, BotId = card.Id, BotName = card.Name, ExecutionKind = card.ExecutionKind, Label = label, Status = status,
        };
        // The deployments reference cards 0, 2, 1 and 3 with mixed statuses, and the last one has
        // an empty label.
        var deployments = new[]
        {
            Deployment("dep-001", cards[0], "Gold trend · main", "ACTIVE"),
            Deployment("dep-002", cards[2], "TV · scalps", "ACTIVE"),
            Deployment("dep-003", cards[1], "EUR reversion", "PAUSED"),
            Deployment("dep-004", cards[3], "", "STOPPED"),
        };
        var apiKeys = new[]
        {
            new AlgoApiKeyView { KeyId = "ak_7f3c91", Label = "VPS bot", Status = "ACTIVE", LastUsedAt = "2026-08-27T09:12:00Z" },
            new AlgoApiKeyView { KeyId = "ak_21b0d4", Label = "Backtest runner", Status = "REVOKED", LastUsedAt = "2026-08-02T17:40:00Z" },
        };
        // ActiveKeyCount of 1 matches the single ACTIVE key in apiKeys, and MaxKeys leaves room
        // for CanCreateKey to be true.
        var access = new AlgoAccessLoaded { CanCreateKey = true, ActiveKeyCount = 1, MaxKeys = 5 };
        return (cards, bot, deployments, apiKeys, access);
    }
}
