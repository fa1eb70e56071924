using Lynx.ChartData.Contracts;
using TickTerminalBench;
using Xunit;

namespace Lynx.Tests.Terminal;

/// <summary>
/// A contract paper simulation in the main scene started with LYNX_CONTRACT_EXECUTION=1, behind an
/// opened licence: the account panel starts and restores the simulation, keys and pointer input reach
/// the contract lane, and the chart's live feed (trades and books under its chart session) moves the
/// paper exchange.
/// </summary>
[Collection("Terminal player")]
public sealed class ContractPaperTradingTests : IDisposable
{
    public ContractPaperTradingTests()
    {
        // A start on contract execution, its Bybit rules from the player's exchange stand-in (other tests point that setting at venues of their own).
        TerminalPlayer.Frames(1);
        Environment.SetEnvironmentVariable("LYNX_CONTRACT_EXECUTION", "1");
        Environment.SetEnvironmentVariable("LYNX_BYBIT_API_URL", TerminalPlayer.Exchange.PlainUrl);
        TerminalPlayer.Restart();
    }

    public void Dispose()
    {
        PaperChartTradingTests.Close();
        Environment.SetEnvironmentVariable("LYNX_CONTRACT_EXECUTION", null);
        TerminalPlayer.Restart();
    }

    static MarketSimulator fed;
    static ChartSessionScope session;
    static long sequence = 1;

    /// <summary>Frames, each with one live trade at the bid and a book one tick wide, as a live feed hands them to the chart's session.</summary>
    static void Feed(float bid, int frames = 1)
    {
        for (int i = 0; i < frames; i++)
        {
            TerminalPlayer.Run(() =>
            {
                var market = UnityEngine.Object.FindAnyObjectByType<MarketSimulator>();
                var instrument = market.CurrentInstrument;
                long mono = ExchangeClock.MonotonicMs, now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                ExchangeClock.Observe(now, mono, mono, now);
                if (fed != market) { fed = market; session = market.BeginInstrumentSession(instrument, 1, now); }
                sequence++;
                Assert.True(market.ApplyInstrumentBook(session, new ExecutionBook(instrument.Symbol, now, now, sequence, sequence,
                    new[] { new BookLevel(bid, 50f), new BookLevel(bid - 0.1f, 50f) }, new[] { new BookLevel(bid + 0.1f, 50f), new BookLevel(bid + 0.2f, 50f) })));
                Assert.True(MarketTradeEnvelope.TryCreate(instrument, "t" + sequence, "t" + sequence, now, now, bid, 1, TradeSide.Sell, MarketDataOrigin.Live,
                    session.ChartSessionId, session.FeedGeneration, sequence, out var trade, out _));
                market.ApplyInstrumentTrade(session, trade);
            });
            TerminalPlayer.Frames(1);
        }
    }

    /// <summary>Fed frames in real time until the condition holds (about 10 s at most).</summary>
    static bool Until(float bid, Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) { Thread.Sleep(50); Feed(bid); }
        return done();
    }

    /// <summary>Clicks a drawn button, then moves the pointer off the panel onto the chart.</summary>
    static void Click(string text)
    {
        var box = TerminalPlayer.Box(TerminalPlayer.Drawn.Last(l => l.StartsWith("Button") && TerminalPlayer.Text(l) == text));
        TerminalPlayer.Input(FormattableString.Invariant($"click {box[0] + box[2] / 2} {box[1] + box[3] / 2}"), "move 700 500");
    }

    /// <summary>The account panel's lines about orders, the position and its protection.</summary>
    static string Panel => string.Join(" | ", TerminalPlayer.Drawn.Where(l => l.StartsWith("Label (1411.5")).Select(TerminalPlayer.Text)
        .Where(t => t.StartsWith("LIMIT") || t.StartsWith("Long") || t.StartsWith("SL") || t.StartsWith("TP") || t.StartsWith("DynamicExit")));

    /// <summary>The order and strategy notice under the chart.</summary>
    static string Notice => TerminalPlayer.Drawn.Where(l => l.StartsWith("Box (12, 1020")).Select(TerminalPlayer.Text).LastOrDefault();

    static string[] Drag(float from, float to) =>
        new[] { "down " + PaperChartTradingTests.AtPrice(from), "move " + PaperChartTradingTests.AtPrice((from + to) / 2), "move " + PaperChartTradingTests.AtPrice(to), "up " + PaperChartTradingTests.AtPrice(to) };

    [Fact]
    public void Simulation_entry_limit_amend_trailing_and_decay_then_restored_after_restart_with_a_movable_stop()
    {
        var trade = PaperChartTradingTests.Open();
        // TRADE SETTINGS: TP 1 %, SL 0.15 %; trailing from a 0.1 % rise at 0.05 %, TP decay at once to 0.5 % over 3 s (both off at entry).
        TerminalPlayer.Run(() => { trade.SetDefaultExitPercents(1f, 0.15f); trade.SetExitManagement(false, 0.1f, 0.05f, false, 0f, 0.5f, 3f); });
        Feed(100f, 3);
        Click("FEED QUALITY  >");
        Click("Start new simulation");
        Assert.True(Until(100f, () => TerminalPlayer.Drawn.Any(l => l.EndsWith("Available: 1,000.00 USDT / Fees: 0"))),
            string.Join(" | ", TerminalPlayer.Drawn.Where(l => l.StartsWith("Label (1411.5")).Select(TerminalPlayer.Text)));

        // Depth double-click: a long limit at 99.5; its line dragged down amends it in place.
        TerminalPlayer.Input("click " + PaperChartTradingTests.AtPrice(99.5f), "click " + PaperChartTradingTests.AtPrice(99.5f));
        Assert.True(Until(100f, () => Panel.Contains("LIMIT Long @ 99.5")), Panel);
        TerminalPlayer.Input(Drag(99.5f, 99.1f));
        Assert.True(Until(100f, () => Panel.Contains("LIMIT Long @ 99.1")), Panel);

        // Alt+D: a market entry with its SL and TP confirmed on the paper exchange.
        TerminalPlayer.Input("hold LeftAlt", "key D", "release LeftAlt");
        Assert.True(Until(100f, () => Panel.Contains("Long / 1.000 | SL / Confirmed @ 99.9 | TP / Confirmed @ 101.0")), Panel);

        // The stop removed in the protection panel and, while the feed moves the position on, set again there at a typed trigger.
        Click("Remove SL");
        Assert.True(Until(100f, () => Panel.Contains("SL / Removed")), Notice + " / " + Panel);
        Feed(100f, 3);
        var field = TerminalPlayer.Box(TerminalPlayer.Drawn.SkipWhile(l => !l.EndsWith(") Trigger price")).Skip(1).First());
        TerminalPlayer.Input(FormattableString.Invariant($"click {field[0] + field[2] / 2} {field[1] + field[3] / 2}"), "type 99.8");
        Click("Set SL");
        Assert.True(Until(100f, () => Panel.Contains("SL / Confirmed @ 99.8")), string.Join(" | ", TerminalPlayer.Drawn.Where(l => l.StartsWith("Label (1411.5")).Select(TerminalPlayer.Text)));

        // F10: the take-profit decays step by step.
        TerminalPlayer.Input("key F10");
        var takes = new List<string>();
        Assert.True(Until(100f, () =>
        {
            string take = Panel.Split(" | ").FirstOrDefault(t => t.StartsWith("TP / Confirmed @ "));
            if (take != null && !takes.Contains(take)) takes.Add(take);
            return takes.Count >= 3;
        }), string.Join(", ", takes) + " / " + Panel);

        // F8, pressed again while a decay step awaits its evidence: the stop trails 0.05 % under the rising price.
        Assert.True(Until(100f, () => { TerminalPlayer.Input("key F8"); return Notice == "Strategy: None / Active"; }), Notice);
        Assert.True(Until(100.4f, () => Panel.Contains("SL / Confirmed @ 100.3")), Notice + " / " + Panel);

        // Closed and started again over the same data: the saved simulation is restored, re-enabled, its strategy reviewed and resumed.
        TerminalPlayer.Restart(keepData: true);
        PaperChartTradingTests.Open();
        Feed(100.4f, 3);
        Click("FEED QUALITY  >");
        Click("Restore saved simulation (execution disabled)");
        Feed(100.4f, 2);
        Click("Enable restored execution after market synchronization");
        Assert.True(Until(100.4f, () => Panel.Contains("Long / 1.000 | SL / Confirmed @ 100.3")), Panel);
        TerminalPlayer.Input("move 1550 400", "scroll -10");
        Assert.True(Until(100.4f, () => Panel.Contains("DynamicExit / Long / Unknown")), Panel);
        Click("Review & resume");
        Assert.True(Until(100.4f, () => Panel.Contains("DynamicExit / Long / Active")), Panel);

        // The restored stop's line dragged down to a pixel between ticks moves the stop onto the tick below.
        TerminalPlayer.Input(Drag(100.3f, 100.13f));
        TerminalPlayer.Input("move 1550 400", "scroll 10", "move 700 500");
        Assert.True(Until(100.4f, () => Panel.Contains("SL / Confirmed @ 100.1")), Panel);
    }

    [Fact]
    public void On_a_live_Bybit_chart_through_the_cache_service_F10_decays_the_take_profit()
    {
        // The exchange stand-in's own trade flow and book reach the chart through the cache stand-in; the terminal starts again pointed at both.
        using var venue = new Lynx.Stubs.BybitExchange();
        using var cache = new Lynx.Stubs.LynxMarketCache(TerminalPlayer.FreePort(), venue.PlainUrl, [PaperChartTradingTests.Symbol]);
        cache.Start();
        string idleCache = Environment.GetEnvironmentVariable("LYNX_MARKET_CACHE_URL");
        Environment.SetEnvironmentVariable("LYNX_BYBIT_API_URL", venue.PlainUrl);
        Environment.SetEnvironmentVariable("LYNX_MARKET_CACHE_URL", cache.Url);
        try
        {
            TerminalPlayer.Restart();
            var trade = PaperChartTradingTests.Open();
            // TRADE SETTINGS: TP 1 %, SL 1 %; TP decay at once to 0.5 % over 3 s. The scene's book feed reads the cache's book.
            TerminalPlayer.Run(() => { UnityEngine.Object.FindAnyObjectByType<ExecutionBookFeed>().enabled = true; trade.SetDefaultExitPercents(1f, 1f); trade.SetExitManagement(false, 0.1f, 0.05f, false, 0f, 0.5f, 3f); });
            TerminalPlayer.Frames(5);
            Click("BTC");
            Assert.True(TerminalPlayer.Until(() => TerminalPlayer.Run(() => trade.market.LastTradablePriceAgeSeconds < 1f)));
            Click("FEED QUALITY  >");
            Click("Start new simulation");
            Assert.True(TerminalPlayer.Until(() => TerminalPlayer.Drawn.Any(l => l.EndsWith("Available: 1,000.00 USDT / Fees: 0"))), Panel);
            TerminalPlayer.Input("hold LeftAlt", "key D", "release LeftAlt");
            string take = null;
            Assert.True(TerminalPlayer.Until(() => (take = Panel.Split(" | ").FirstOrDefault(t => t.StartsWith("TP / Confirmed @ "))) != null), Notice + " / " + Panel);
            // F10: the strategy prices from the live chart's trades, and the take-profit decays.
            TerminalPlayer.Input("key F10");
            Assert.True(TerminalPlayer.Until(() => !Panel.Contains(take)), Notice + " / " + Panel);
        }
        finally
        {
            Environment.SetEnvironmentVariable("LYNX_BYBIT_API_URL", TerminalPlayer.Exchange.PlainUrl);
            Environment.SetEnvironmentVariable("LYNX_MARKET_CACHE_URL", idleCache);
        }
    }
}
