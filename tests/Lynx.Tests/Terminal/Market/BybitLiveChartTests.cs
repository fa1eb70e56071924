using System.Globalization;
using Lynx.Stubs;
using TickTerminalBench;
using UnityEngine;
using Xunit;
using static Lynx.Tests.Terminal.TerminalPlayer;

namespace Lynx.Tests.Terminal;

/// <summary>
/// A Bybit chart opened in the terminal as the player runs it, fed by the market cache stand-in: the
/// exchange's trades, book and Binance reference price reach the chart through the cache, and a gap
/// the cache repaired is filled.
/// </summary>
[Collection("Terminal player")]
public sealed class BybitLiveChartTests : IDisposable
{
    private LynxExchange exchange;
    private LynxMarketCache cache;
    private readonly long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private readonly StringWriter requests = new();
    private TextWriter log;
    private string opened, idleCache;

    public BybitLiveChartTests() => TerminalPlayer.Restart();

    /// <summary>The requests the stand-in has served so far.</summary>
    private string Served() { lock (log) return requests.ToString(); }

    /// <summary>Starts the cache stand-in (following the exchange when given) and opens the licence.</summary>
    private void Start(string exchangeUrl, string symbol)
    {
        cache = new LynxMarketCache(TerminalPlayer.FreePort(), exchangeUrl, [symbol]) { Log = log = TextWriter.Synchronized(requests) };
        cache.Start();
        // The terminal starts again with LYNX_MARKET_CACHE_URL at the stand-in, on a port of its own; the setting is put back after.
        idleCache = Environment.GetEnvironmentVariable("LYNX_MARKET_CACHE_URL");
        Environment.SetEnvironmentVariable("LYNX_MARKET_CACHE_URL", cache.Url);
        TerminalPlayer.Restart();
        TerminalPlayer.OpenLicenceForTest();
        TerminalPlayer.Frames(3);
    }

    public void Dispose()
    {
        TerminalPlayer.Run(() =>
        {
            var market = UnityEngine.Object.FindAnyObjectByType<MarketSimulator>();
            int tab = opened == null ? -1 : market.FindInstrumentTab(Lynx.Trading.LegacyBybitMarket.Instrument(opened));
            if (tab >= 0) market.RemoveSymbol(tab);
        });
        TerminalPlayer.CloseLicence();
        if (idleCache != null) Environment.SetEnvironmentVariable("LYNX_MARKET_CACHE_URL", idleCache);
        cache?.Dispose();
        exchange?.Dispose();
    }

    private List<LynxMarketCache.Trade> Trades(string prefix, long fromMs, long toMs, bool live, string symbol)
    {
        var trades = new List<LynxMarketCache.Trade>();
        for (long t = fromMs, i = 0; t <= toMs; t += 500, i++)
            trades.Add(new LynxMarketCache.Trade(t, t + 2, 14 + i * 0.01, 1 + i % 3, i % 2 == 0, prefix + i.ToString(CultureInfo.InvariantCulture)));
        cache.Record("BYBIT", symbol, trades, live);
        return trades;
    }

    /// <summary>Adds the symbol's tab (labelled with its base coin) and clicks it, as a trader selects a chart; the terminal then connects its feed.</summary>
    private void OpenChart(string symbol)
    {
        opened = symbol;
        TerminalPlayer.Run(() => UnityEngine.Object.FindAnyObjectByType<MarketSimulator>().AddOrSelectSymbol(symbol, 0f));
        string tab = null;
        Assert.True(Until(() => (tab = TerminalPlayer.Drawn.FirstOrDefault(l => l.StartsWith("Button (") && l.EndsWith(") " + symbol[..^4]))) != null), "the chart's tab is drawn");
        float[] r = Box(tab);
        TerminalPlayer.Input(string.Create(CultureInfo.InvariantCulture, $"click {r[0] + r[2] / 2} {r[1] + r[3] / 2}"));
    }

    private static bool OnChart(string symbol, IEnumerable<LynxMarketCache.Trade> trades) => TerminalPlayer.Run(() =>
    {
        var market = UnityEngine.Object.FindAnyObjectByType<MarketSimulator>();
        return trades.All(t => market.HasExternalTradeForSymbol(symbol, t.TimeMs, (float)t.Price, (float)t.Size, t.Buy, t.Id));
    });

    [Fact]
    public void A_chart_shows_the_exchanges_trades_book_volume_and_Binance_reference_price_through_the_cache_service()
    {
        const string symbol = "LINKUSDT";
        exchange = new LynxExchange(0);
        exchange.Start();
        exchange.Bybit.List(symbol, 14m, 0.001m, 0.1m);
        Start(exchange.Bybit.PlainUrl, symbol);
        OpenChart(symbol);
        using var http = new HttpClient();
        // The newest trade the exchange has printed by now, as its public REST tells it.
        System.Text.Json.Nodes.JsonNode last = null;
        Assert.True(Until(() => (last = System.Text.Json.Nodes.JsonNode.Parse(http.GetStringAsync(exchange.Bybit.PlainUrl + "/v5/market/recent-trade?category=linear&symbol=" + symbol + "&limit=1").Result)!["result"]!["list"]!.AsArray().FirstOrDefault()) != null));
        var printed = new LynxMarketCache.Trade(long.Parse((string)last["time"]!), 0, double.Parse((string)last["price"]!, CultureInfo.InvariantCulture),
            double.Parse((string)last["size"]!, CultureInfo.InvariantCulture), (string)last["side"] == "Buy", (string)last["execId"]!);
        var binance = TerminalPlayer.Find<BinanceReferencePriceFeed>();
        var market = TerminalPlayer.Find<MarketSimulator>();
        var volume = TerminalPlayer.Find<VolumeRenderer>();
        float bid = 0, ask = 0, reference = 0;
        string status = null;
        Assert.True(Until(() => OnChart(symbol, [printed]) && TerminalPlayer.Run(() =>
        {
            // The chart's book: the active symbol's best levels.
            if (market.CurrentSymbol != symbol || market.Bids.Length == 0 || market.Asks.Length == 0) return false;
            (bid, ask, reference, status) = (market.Bids[0].Price, market.Asks[0].Price, binance.LastPrice, binance.Status);
            return bid > 0 && binance.IsFresh && volume.LastMaxBucketVolume > 0;
        })), "the exchange's trades, its book, volume and the reference price reach the chart");
        Assert.True(bid < ask && Math.Abs(bid / printed.Price - 1) < 0.01 && Math.Abs(reference / printed.Price - 1) < 0.01, $"book {bid}/{ask}, reference {reference}, trade {printed.Price}");
        Assert.Equal("BINANCE CACHE LIVE " + symbol, status);
        Assert.NotEmpty(TerminalPlayer.Run(() => binance.BuildSnapshot(symbol, float.MinValue, float.MaxValue)));
        // The scene's execution book feed reads the cache's binary book, which paper orders fill against.
        Assert.True(Until(() => TerminalPlayer.Run(() => market.GetExecutionBook(symbol)) != null), "the execution book is accepted");
    }

    [Fact]
    public void A_gap_the_cache_repaired_is_filled_on_the_chart()
    {
        const string symbol = "DOGEUSDT";
        Start(null, symbol);
        var before = Trades("b", now - 30000, now - 20000, true, symbol);
        OpenChart(symbol);
        Assert.True(Until(() => OnChart(symbol, before)));
        var after = Trades("a", now - 8000, now, true, symbol);
        // The open has loaded its history (the last five minutes' raw tail) once the later trades are on the chart.
        Assert.True(Until(() => OnChart(symbol, after) && Served().Contains("/api/hot-snapshot?symbol=" + symbol + "&seconds=300")));
        // The cache fetched what it had missed from the exchange (a repair, not streamed live): the chart has a gap there.
        int asked = Served().Length;
        var gap = Trades("g", now - 19500, now - 8500, false, symbol);
        Assert.False(OnChart(symbol, gap.Take(1)));
        Assert.True(Until(() => OnChart(symbol, gap)), "the repaired history fills the gap");
        Assert.Contains("/api/history-window?symbol=" + symbol, Served().Substring(asked));
    }
}
