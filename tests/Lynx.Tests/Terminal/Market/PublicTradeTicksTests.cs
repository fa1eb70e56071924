/*
 * Checks that Bybit public trade messages and cache snapshots parse into trades, and that
 * MarketDataCache keeps each trade once, answers queries by symbol and time window, and reads
 * trades and candles back from its files. Every cache a test builds through Cache() stores under
 * the same temporary root, so a later cache reads what an earlier one wrote. FlushAll and a
 * successful DrainWrites come before any reload. Dispose destroys every created object, then
 * deletes the folder with its files.
 */
using TickTerminalBench;
using UnityEngine;
using Xunit;

namespace Lynx.Tests.Terminal;

/// <summary>A Bybit public trade message through the feed's parser into the market data cache, and back from its files.</summary>
public sealed class PublicTradeTicksTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("lynx-terminal-ticks-").FullName;
    private readonly List<GameObject> objects = [];

    public void Dispose()
    {
        foreach (var o in objects) UnityEngine.Object.DestroyImmediate(o);
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Each call makes a new GameObject with its own cache over the shared root; the object is kept
    /// so Dispose can destroy it.
    /// </summary>
    private MarketDataCache Cache()
    {
        var feed = new GameObject("Market feed");
        objects.Add(feed);
        var cache = feed.AddComponent<MarketDataCache>();
        cache.ConfigureBenchmarkStorage(root);
        return cache;
    }

    [Fact]
    public async Task Public_trades_become_ticks_cached_once_per_trade_and_reloaded_from_disk()
    {
        long t = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 5000;
        // Three trade entries, the first with extra fields and the second with its keys reordered;
        // the third has no p or v, and the parse count expected below is two.
        string message = "{\"topic\":\"publicTrade.SOLUSDT\",\"type\":\"snapshot\",\"ts\":" + (t + 9) + ",\"data\":[" +
            "{\"T\":" + t + ",\"s\":\"SOLUSDT\",\"S\":\"Buy\",\"v\":\"1.5\",\"p\":\"142.25\",\"L\":\"PlusTick\",\"i\":\"a1\",\"BT\":false}," +
            "{\"i\":\"a2\",\"p\":\"142.2\",\"v\":\"0.4\",\"S\":\"Sell\",\"s\":\"SOLUSDT\",\"T\":" + (t + 3) + "}," +
            "{\"T\":" + (t + 4) + ",\"s\":\"SOLUSDT\",\"S\":\"Sell\",\"i\":\"a3\"}]}";
        var ticks = new List<BybitPublicTradeParser.Trade>();
        Assert.Equal(2, BybitPublicTradeParser.ParseTrades(message, ticks));
        Assert.Equal("SOLUSDT", BybitPublicTradeParser.ExtractTopicSymbol(message));
        Assert.Equal((142.25f, 1.5f, true, t, "a1"), (ticks[0].Price, ticks[0].Size, ticks[0].IsBuy, ticks[0].TimeMs, ticks[0].TradeId));
        Assert.Equal((142.2f, 0.4f, false, t + 3, "a2"), (ticks[1].Price, ticks[1].Size, ticks[1].IsBuy, ticks[1].TimeMs, ticks[1].TradeId));

        // The feed records each tick in the cache; a repeated message adds nothing.
        var cache = Cache();
        foreach (var tick in ticks.Concat(ticks)) cache.RecordTrade("SOLUSDT", tick.TimeMs, tick.Price, tick.Size, tick.IsBuy, tick.TradeId);
        var read = new List<CachedMarketTrade>();
        // A leading space and lower case in the symbol still match the two SOLUSDT trades.
        Assert.Equal(2, cache.CopyRecentTrades(" solusdt", t, t + 10, read));
        // The window now starts at t + 1, so a1 at t drops out and only a2 at t + 3 is counted.
        Assert.Equal(1, cache.CopyRecentTrades("SOLUSDT", t + 1, t + 10, read));
        Assert.Equal(0, cache.CopyRecentTrades("BTCUSDT", t, t + 10, read));

        cache.FlushAll();
        Assert.True(cache.DrainWrites());
        // A fresh cache holds nothing in memory, so these two trades come from the files the first
        // cache flushed.
        Assert.Equal(2, await Cache().LoadAndCopyRecentAsync("SOLUSDT", t, t + 10, read, CancellationToken.None));
        Assert.Equal(new[] { "a1", "a2" }, read.Select(r => r.TradeId));
        Assert.Equal((142.2f, 0.4f, false), (read[1].Price, read[1].Size, read[1].IsBuy));
    }

    [Fact]
    public async Task Trades_reloaded_from_disk_sit_before_the_live_trades_already_held()
    {
        long t = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 5000;
        var earlier = Cache();
        earlier.RecordTrade("SOLUSDT", t, 142.25f, 1.5f, true, "a1");
        earlier.FlushAll();
        Assert.True(earlier.DrainWrites());

        var cache = Cache();
        cache.RecordTrade("SOLUSDT", t + 1000, 142.3f, 0.4f, false, "a2");
        // The disk trade at t is the only one loaded; coverage then runs from it to the live trade
        // at t + 1000, two trades in all.
        Assert.Equal(1, await cache.LoadRecentFromDiskAsync("SOLUSDT", t - 10, t + 10, CancellationToken.None));
        Assert.True(cache.TryGetTradeCoverage("SOLUSDT", out long first, out long last, out int count));
        Assert.Equal((t, t + 1000, 2), (first, last, count));
    }

    [Fact]
    public async Task Candles_reloaded_from_disk_are_held_once_beside_the_live_candles()
    {
        // Floors now to a whole minute and steps back two minutes, so both candles sit in finished
        // minutes.
        long minute = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 60000 * 60000 - 120000;
        var cache = Cache();
        cache.RecordCandle("SOLUSDT", minute, 142f, 143f, 141f, 142.5f, 10f);
        cache.RecordCandle("SOLUSDT", minute + 60000, 142.5f, 144f, 142f, 143f, 12f);
        cache.FlushAll();
        Assert.True(cache.DrainWrites());

        var read = new List<CachedMarketCandle>();
        Assert.Equal(2, await cache.LoadAndCopyRecentCandlesAsync("SOLUSDT", minute, minute + 60000, read, CancellationToken.None));
        // A second load still yields two candles, and read then holds exactly the two timestamps,
        // so nothing loaded twice is kept twice.
        Assert.Equal(2, await cache.LoadAndCopyRecentCandlesAsync("SOLUSDT", minute, minute + 60000, read, CancellationToken.None));
        Assert.Equal(new[] { minute, minute + 60000 }, read.Select(c => c.TimeMs));
    }

    [Fact]
    public void Cache_snapshots_read_either_layout_and_the_go_cache_layout_alone_when_forced()
    {
        // Go-layout entries use capitalised keys and a numeric side code; the s1 entry uses the
        // other layout, with strings for price and size.
        const string snapshot = "{\"symbol\":\"SOLUSDT\",\"trades\":[" +
            "{\"ExchangeTime\":1700000000000,\"Price\":142.25,\"Size\":1.5,\"Side\":66,\"ID\":\"g1\"}," +
            "{\"timeMs\":1700000000001,\"price\":\"142.2\",\"size\":\"0.4\",\"isBuy\":true,\"tradeId\":\"s1\"}," +
            "{\"ExchangeTime\":1700000000002,\"Price\":142.3,\"Size\":0,\"Side\":83,\"ID\":\"g2\"}]}";
        var trades = new List<BybitPublicTradeParser.Trade>();
        Assert.Equal(3, BybitPublicTradeParser.CountSnapshotTrades(snapshot));
        // A Go-layout print of size 0 is refused; side 66 is a buy.
        Assert.Equal(2, BybitPublicTradeParser.ParseSnapshotTrades(snapshot, trades));
        Assert.Equal(new[] { ("g1", true, 1700000000000L), ("s1", true, 1700000000001L) }, trades.Select(t => (t.TradeId, t.IsBuy, t.TimeMs)));
        // With goCacheV2 forced, only Go-layout entries are read: s1 is skipped and g2, of size 0,
        // is refused, leaving g1.
        Assert.Equal(1, BybitPublicTradeParser.ParseSnapshotTrades(snapshot, trades, goCacheV2: true));
        Assert.Equal("g1", trades[0].TradeId);
    }

    [Fact]
    public void A_pretty_printed_cache_snapshot_keeps_the_buy_side()
    {
        // Line breaks and spaces around the keys must not stop isBuy being read.
        const string snapshot = "{\n  \"symbol\": \"SOLUSDT\",\n  \"trades\": [\n    {\n      \"timeMs\": 1700000000001,\n" +
            "      \"price\": \"142.2\",\n      \"size\": \"0.4\",\n      \"isBuy\": true\n    }\n  ]\n}";
        var trades = new List<BybitPublicTradeParser.Trade>();
        Assert.Equal(1, BybitPublicTradeParser.ParseSnapshotTrades(snapshot, trades));
        Assert.True(trades[0].IsBuy);
    }
}
