using System.Globalization;
using TickTerminalBench;
using UnityEngine;
using Xunit;

namespace Lynx.Tests.Terminal;

/// <summary>
/// Emulation trading on a Bybit chart of the main scene, behind an opened licence: keys and pointer
/// input reach TradeOverlayRenderer and TerminalOverlay's hotkeys, and TradeStateSimulator's own paper
/// engine fills against the chart's trades and execution book.
/// </summary>
[Collection("Terminal player")]
public sealed class PaperChartTradingTests : IDisposable
{
    internal const string Symbol = "BTCUSDT";
    static long sequence = 1;
    internal static float Bid = 100f;
    static bool restoreReal;
    readonly TradeStateSimulator trade;

    public PaperChartTradingTests()
    {
        trade = Open();
        // TRADE SETTINGS: trailing from a 0.1 % rise at 0.05 %, decay at once over 1 s; chase 0.1 % under the bid, up to 0.5 %.
        TerminalPlayer.Run(() => { trade.SetExitManagement(false, 0.1f, 0.05f, false, 0f, 0.08f, 1f); trade.SetChaseSettings(0.1f, 0.5f, 10f); });
        Quote(100f, 3);
        TerminalPlayer.Run(() => { trade.CancelAllAndClose(); trade.CancelAllLimits(); });
    }

    public void Dispose() => Close();

    /// <summary>Paper orders and positions cancelled, the trading context and the licence closed again.</summary>
    internal static void Close()
    {
        TerminalPlayer.Run(() =>
        {
            var trade = UnityEngine.Object.FindAnyObjectByType<TradeStateSimulator>();
            trade.CancelAllAndClose();
            trade.CancelAllLimits();
            if (restoreReal) trade.SelectExecutionMode(true);
            UnityEngine.Object.FindAnyObjectByType<ExecutionBookFeed>().enabled = true;
            typeof(LicenseClient).GetProperty("SelectedTradingContext").SetValue(LicenseClient.Current, null);
        });
        TerminalPlayer.CloseLicence();
        TerminalPlayer.Frames(2);
    }

    /// <summary>The licence and the Personal trading context opened, and a Bybit chart on screen.</summary>
    internal static TradeStateSimulator Open()
    {
        TerminalPlayer.OpenLicenceForTest();
        var trade = TerminalPlayer.Find<TradeStateSimulator>();
        TerminalPlayer.Run(() =>
        {
            typeof(LicenseClient).GetProperty("SelectedTradingContext").SetValue(LicenseClient.Current,
                new ServerTradingContext { contextType = "PERSONAL", availability = "READY", enforcementEnabled = true });
            GUIUtility.keyboardControl = 0;
            // The test hands the chart its trades and book as the cache would; the scene's book feed, with no cache here, stays off.
            UnityEngine.Object.FindAnyObjectByType<ExecutionBookFeed>().enabled = false;
            trade.bybitPrivate.TrySetTradingMode(false, out _);
            // Emulation, as the mode switch selects it; Close selects real again for the tests after.
            restoreReal = trade.RealExecutionSelected;
            if (restoreReal) trade.SelectExecutionMode(false);
        });
        // On the workspace: Esc closes what other tests left open, dialogs first.
        for (int i = 0; i < 30 && TerminalPlayer.Run(() => trade.market.HasActiveSymbol); i++) TerminalPlayer.Input("key Escape", "wait 1");
        TerminalPlayer.Run(() => trade.market.AddOrSelectSymbol(Symbol, 100f));
        return trade;
    }

    /// <summary>One public trade at the bid and a fresh book one tick wide, as the feeds hand them to the market.</summary>
    internal static void Quote(float bid, int frames = 1)
    {
        Bid = bid;
        for (int i = 0; i < frames; i++)
        {
            TerminalPlayer.Run(() =>
            {
                var market = UnityEngine.Object.FindAnyObjectByType<MarketSimulator>();
                long mono = ExchangeClock.MonotonicMs, wall = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                ExchangeClock.Observe(wall, mono, mono, wall);
                long now = ExchangeClock.UtcNowMs;
                market.AddExternalTickForSymbol(Symbol, Bid, 1f, false, market.GetExternalVisualCursorForSymbol(Symbol) + 1f, -1f, false, now, "p" + sequence, 0, "live");
                var bids = new[] { new BookLevel(Bid, 50f), new BookLevel(Bid - 0.1f, 50f) };
                var asks = new[] { new BookLevel(Bid + 0.1f, 50f), new BookLevel(Bid + 0.2f, 50f) };
                market.SetExecutionBook(new ExecutionBook(Symbol, now, now, sequence, sequence, bids, asks));
                sequence++;
            });
            TerminalPlayer.Frames(1);
        }
    }

    /// <summary>Frames with fresh quotes until the condition holds (at most about 5 s).</summary>
    internal static bool Until(Func<bool> done)
    {
        for (int i = 0; i < 400 && !done(); i++) { Thread.Sleep(10); Quote(Bid); }
        return done();
    }

    /// <summary>Input lines, each on a frame with a fresh quote.</summary>
    internal static void Press(params string[] lines)
    {
        foreach (string line in lines) { Quote(Bid, 0); TerminalPlayer.Input(line); }
    }

    /// <summary>The screen point (pixels from the top left) of a price over the depth panel.</summary>
    internal static string AtPrice(float price, float dy = 0f) => TerminalPlayer.Run(() =>
    {
        var chart = UnityEngine.Object.FindAnyObjectByType<TickChartRenderer>();
        var depth = UnityEngine.Object.FindAnyObjectByType<DepthRenderer>();
        var point = Camera.main.WorldToScreenPoint(new Vector3((depth.LiquidityLeftX + depth.LiquidityRightX) / 2f, chart.PriceToY(price), 0f));
        return string.Create(CultureInfo.InvariantCulture, $"{point.x} {Screen.height - point.y + dy}");
    });

    static string[] Drag(float from, float dy) =>
        new[] { "down " + AtPrice(from), "move " + AtPrice(from, dy / 2), "move " + AtPrice(from, dy), "up " + AtPrice(from, dy) };

    TradeStateSimulator.PaperTrade Position => TerminalPlayer.Run(() => trade.ActiveTrades.SingleOrDefault());

    [Fact]
    public void Market_entry_by_hotkey_dragged_take_profit_trailing_stop_half_close_decay_and_market_close()
    {
        int closed = TerminalPlayer.Run(() => trade.TradeHistory.Count);
        Press("hold LeftAlt", "key D", "release LeftAlt");
        var entry = Position;
        Assert.NotNull(entry);
        Assert.True(entry.IsLong);
        Assert.Equal(100.1f, entry.EntryPrice, 3);            // bought at the book's ask
        Assert.True(entry.StopLossPrice < 100f && entry.TakeProfitPrice > 100.1f);
        float size = entry.PositionSize;

        // The take-profit line dragged 40 px up moves the take-profit up.
        float takeProfit = entry.TakeProfitPrice;
        Press(Drag(takeProfit, -40f));
        Assert.True(Position.TakeProfitPrice > takeProfit + 0.1f);

        // F8: the stop trails 0.05 % under the best price once the rise passes 0.1 %.
        Press("key F8");
        Assert.True(Position.TrailingHotKey);
        Quote(100.4f, 2);
        Assert.Equal(100.4f * 0.9995f, Position.StopLossPrice, 2);

        // F5: half the position rests at the ask and fills when the bid reaches it.
        Press("key F5");
        Quote(100.5f, 2);
        Assert.Equal(size / 2f, Position.PositionSize, 4);
        Assert.Equal("LIMIT_HALF", TerminalPlayer.Run(() => trade.TradeHistory[^1].Reason));

        // F10: the take-profit decays towards the entry within a second and the rest closes there.
        Press("key F10");
        Assert.True(Position.DecayHotKey);
        for (int i = 0; i < 30 && Position != null; i++) { Thread.Sleep(50); Quote(100.5f); }
        Assert.Null(Position);
        Assert.Equal("TP", TerminalPlayer.Run(() => trade.TradeHistory[^1].Reason));

        // F1 closes a new entry at the bid.
        Press("hold LeftAlt", "key D", "release LeftAlt", "key F1");
        Assert.Null(Position);
        var last = TerminalPlayer.Run(() => trade.TradeHistory[^1]);
        Assert.Equal(("MANUAL", 100.5f), (last.Reason, last.ExitPrice));
        Assert.Equal(closed + 3, TerminalPlayer.Run(() => trade.TradeHistory.Count));
    }

    [Fact]
    public void Depth_double_click_limit_moved_by_drag_fills_then_the_dragged_stop_and_a_limit_close()
    {
        Press("click " + AtPrice(99.5f), "click " + AtPrice(99.5f));
        var limit = TerminalPlayer.Run(() => trade.PendingLimits.Single());
        Assert.True(limit.IsLong);
        Assert.Equal(99.5f, limit.Price, 1);

        // The limit line dragged 40 px down rests lower; the book's ask reaching it fills it there.
        Press(Drag(limit.Price, 40f));
        float moved = TerminalPlayer.Run(() => trade.PendingLimits.Single().Price);
        Assert.True(moved < limit.Price - 0.1f);
        // The ask still above it: the limit rests where it was moved, and no position opens.
        Quote(moved + 0.05f, 2);
        Assert.Equal(moved, TerminalPlayer.Run(() => trade.PendingLimits.Single().Price));
        Assert.Null(Position);
        Quote(moved - 0.15f, 2);
        var position = Position;
        Assert.True(position.EntryPrice <= moved);
        Assert.Empty(TerminalPlayer.Run(() => trade.PendingLimits));

        // The stop line dragged down moves the stop; F3 closes at the bid as a limit exit.
        float stop = position.StopLossPrice;
        Press(Drag(stop, 40f));
        Assert.True(Position.StopLossPrice < stop - 0.1f);
        Press("key F3");
        Assert.Null(Position);
        var last = TerminalPlayer.Run(() => trade.TradeHistory[^1]);
        Assert.Equal(("LIMIT", Bid), (last.Reason, last.ExitPrice));
    }

    [Fact]
    public void Chase_entry_follows_the_rising_bid_each_second_and_fills_when_the_ask_comes_down()
    {
        Press("hold LeftAlt", "key Alpha3", "release LeftAlt");
        var chase = TerminalPlayer.Run(() => trade.PendingLimits.Single());
        Assert.True(chase.Price < 100f);
        Assert.True(TerminalPlayer.Run(() => trade.IsPaperChase(chase.Id)));

        for (int i = 0; i < 30 && TerminalPlayer.Run(() => trade.PendingLimits.Single().Price) <= chase.Price; i++) { Thread.Sleep(50); Quote(100.3f); }
        float followed = TerminalPlayer.Run(() => trade.PendingLimits.Single().Price);
        Assert.True(followed > chase.Price && followed < 100.3f);

        Quote(followed - 0.15f, 2);
        Assert.True(Position.EntryPrice <= followed);
        Assert.Empty(TerminalPlayer.Run(() => trade.PendingLimits));
        Press("key F1");
        Assert.Null(Position);
    }

    [Fact]
    public void Open_paper_position_saved_at_quit_comes_back_at_the_next_start()
    {
        Press("hold LeftAlt", "key D", "release LeftAlt", "key F8");
        var open = Position;
        TerminalPlayer.Run(() => PlayerLoop.Send(trade, "OnApplicationQuit"));

        // The next start's simulator reads the saved state as it wakes.
        var restored = TerminalPlayer.Run(() =>
        {
            var core = new GameObject("Terminal core");
            core.SetActive(false);
            var next = core.AddComponent<TradeStateSimulator>();
            next.market = trade.market;
            core.SetActive(true);
            var trades = next.ActiveTrades.ToList();
            UnityEngine.Object.DestroyImmediate(core);
            return trades;
        });
        var back = Assert.Single(restored);
        Assert.Equal((open.Id, open.Symbol, open.EntryPrice, open.StopLossPrice, open.TakeProfitPrice, open.PositionSize, true, false),
            (back.Id, back.Symbol, back.EntryPrice, back.StopLossPrice, back.TakeProfitPrice, back.PositionSize, back.TrailingHotKey, back.IsReal));
        Press("key F1");
    }
}
