using System.Reflection;
using Lynx.Tests.Adapters;
using Lynx.Trading;
using TickTerminalBench;
using TickTerminalBench.BingX;
using Xunit;

namespace Lynx.Tests.Terminal;

/// <summary>
/// The BingX jobs in the terminal as the player runs it, against the BingX venue stand-in: the chart
/// through the overlay's market router, the account through TerminalExchangeSessions as the overlay's
/// account panel calls it. Trading starts behind the licence gate, opened as the code's previews do.
/// </summary>
[Collection("Terminal player")]
public class BingXTradingTests
{
    public BingXTradingTests() => TerminalPlayer.Restart();

    static readonly InstrumentKey Btc = new(BingXPublicFeed.Venue, "LINEAR", BingXVenue.Symbol);

    /// <summary>Starts async work on the player thread and runs frames until it ends.</summary>
    static T Await<T>(Func<Task<T>> start)
    {
        var task = TerminalPlayer.Run(start);
        // A minute covers the longest wait a command makes (a protection move's observation window, about 19 s).
        for (var waited = System.Diagnostics.Stopwatch.StartNew(); !task.IsCompleted && waited.Elapsed < TimeSpan.FromMinutes(1);) { Thread.Sleep(5); TerminalPlayer.Frames(1); }
        return task.GetAwaiter().GetResult();
    }

    static bool Until(Func<bool> done)
    {
        for (int i = 0; i < 2000; i++) { if (done()) return true; Thread.Sleep(5); TerminalPlayer.Frames(1); }
        return false;
    }

    /// <summary>The validated licence with the Personal trading context selected, as after sign-in.</summary>
    internal static void Licence(bool open)
    {
        if (open) TerminalPlayer.OpenLicenceForTest(); else TerminalPlayer.CloseLicence();
        TerminalPlayer.Run(() => typeof(LicenseClient).GetProperty("SelectedTradingContext").SetValue(LicenseClient.Current,
            open ? new ServerTradingContext { contextType = "PERSONAL", availability = "READY", enforcementEnabled = true } : null));
    }

    /// <summary>A connected account: the session attached and read, the chart tab bound, trading enabled.</summary>
    sealed class Account : IDisposable
    {
        public readonly BingXVenue Venue = new() { Hedge = true };
        public VenueRoute Route;
        public readonly TerminalExchangeSessions Root = TerminalPlayer.Find<TerminalExchangeSessions>();
        public ChartTabContext Tab;
        public TabAccountView View;

        public Account()
        {
            try { Connect(); } catch { Dispose(); throw; }
        }

        void Connect()
        {
            Licence(true);
            string journals = Path.Combine(Path.GetTempPath(), "lynx-bingx-" + Guid.NewGuid().ToString("N"));
            Assert.Null(TerminalPlayer.Run(() => Root.TryAttachBingX(new BingXSession(BingXVenue.Key, BingXVenue.Secret, false, journals, new HttpClient(Route = new VenueRoute(Venue))), out string reason) ? null : reason));
            Assert.True(Await(() => Root.RefreshBingXAsync()));
            Tab = TerminalPlayer.Run(() => { var market = UnityEngine.Object.FindAnyObjectByType<MarketSimulator>(); return market.GetTabContext(market.OpenInstrumentTab(Btc)); });
            Assert.Null(TerminalPlayer.Run(() => Root.TryBindTabAccount(Tab, Root.BingXContext.Value, out string reason) ? null : reason));
            // "Enable MAINNET trading": the account is armed and the terminal leaves emulation.
            string refusal = null;
            Assert.True(Until(() => TerminalPlayer.Run(() => Root.TrySetBingXTrading(Root.BingXContext.Value, true, out refusal))), refusal);
            TerminalPlayer.Run(() => { emulation = trade.EmulationEnabled; trade.SelectExecutionMode(true); });
        }
        readonly TradeStateSimulator trade = TerminalPlayer.Find<TradeStateSimulator>();
        bool? emulation;

        /// <summary>Reads the tab's account view, while the terminal's own work on the session (refreshes, SL/TP resizes) is settled, until done holds.</summary>
        public TabAccountView Read(Func<TabAccountView, bool> done)
        {
            var session = typeof(TerminalExchangeSessions).GetField("bingx", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.True(Until(() => TerminalPlayer.Run(() => !(Root.BingXCommandInFlight || Root.BingXRefreshing || ((BingXSession)session.GetValue(Root)).Busy || !Root.BingXConnected) &&
                Root.TryReadTabAccount(Tab, out View, out bool fresh) && fresh) && done(View)));
            return View;
        }

        /// <summary>Checks a long market entry (20 USDT margin at 10x, SL 2 %, TP 4 %) as the panel does, then sends it.</summary>
        public TradingCommandResult EnterLong(Action beforeSend = null)
        {
            Read(_ => true);
            var preview = Await(() => Root.PrepareTabEntryAsync(Tab, true, 20m, 10, 2m, 4m));
            beforeSend?.Invoke();
            return Await(() => Root.SubmitTabEntryAsync(Tab, preview));
        }

        public void Dispose()
        {
            TerminalPlayer.Run(() => { Tab?.ClearTrading(); if (emulation.HasValue) trade.SelectExecutionMode(!emulation.Value); });
            Until(() => TerminalPlayer.Run(() => Root.TryDetachBingX(out _)));
            CloseChart();
            Licence(false);
            Venue.Dispose();
        }
    }

    static void CloseChart() => TerminalPlayer.Run(() => { var market = UnityEngine.Object.FindAnyObjectByType<MarketSimulator>(); market.RemoveSymbol(market.FindInstrumentTab(Btc)); });

    [Fact]
    public void LiveChartShowsTheVenuesTradesAndBook()
    {
        using var venue = new BingXVenue();
        venue.Flow(true);
        // The public feed reads with its own client, which trusts no test certificate: its REST goes to the plain port.
        Environment.SetEnvironmentVariable("LYNX_BINGX_API_URL", venue.PlainUrl);
        var overlay = TerminalPlayer.Find<TerminalOverlay>();
        var router = TerminalPlayer.Run(() => (TerminalMarketRouter)typeof(TerminalOverlay).GetProperty("MarketRouter", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(overlay));
        var instrument = Await(() => router.ResolveAsync(BingXPublicFeed.Venue, "btc"));
        Assert.Equal(Btc, instrument);
        TerminalPlayer.Run(() => router.Open(instrument));
        var market = TerminalPlayer.Find<MarketSimulator>();
        Assert.True(Until(() => TerminalPlayer.Run(() => market.GetRenderTradeCount(Btc) > 3 && market.GetExecutionBook(Btc) != null)), TerminalPlayer.Run(() => router.BingX.Status(Btc)));
        Assert.StartsWith("Live", TerminalPlayer.Run(() => router.BingX.Status(Btc)));
        var book = TerminalPlayer.Run(() => market.GetExecutionBook(Btc));
        Assert.True(book.Bids[0].Price < book.Asks[0].Price);
        Assert.True(TerminalPlayer.Run(() => market.TryGetInstrumentLastPrice(Btc, out float price) && Math.Abs(price - (float)venue.Mark) < 1f));
        CloseChart();
    }

    [Fact]
    public void KeysConnectTheChosenEnvironmentAndTheVaultStaysWindowsOnly()
    {
        using var venue = new BingXVenue { Hedge = true };
        // The session the card makes reads with its own client, which trusts no test certificate: its REST goes to the plain port.
        Environment.SetEnvironmentVariable("LYNX_BINGX_API_URL", venue.PlainUrl);
        var overlay = TerminalPlayer.Find<TerminalOverlay>();
        var root = TerminalPlayer.Find<TerminalExchangeSessions>();
        const BindingFlags own = BindingFlags.Instance | BindingFlags.NonPublic;
        object Field(string name) => TerminalPlayer.Run(() => typeof(TerminalOverlay).GetField(name, own).GetValue(overlay));
        void Click(string method, params object[] arguments)
        {
            TerminalPlayer.Run(() => typeof(TerminalOverlay).GetMethod(method, own).Invoke(overlay, arguments));
            Assert.True(Until(() => !(bool)Field("bingxConnectInFlight")));
        }
        try
        {
            // The CONNECTIONS card: keys typed, VST ticked, "Connect / Test".
            TerminalPlayer.Run(() => { foreach (var (name, value) in new (string, object)[] { ("bingxApiKeyText", BingXVenue.Key), ("bingxSecretText", BingXVenue.Secret), ("bingxUseVst", true) })
                typeof(TerminalOverlay).GetField(name, own).SetValue(overlay, value); });
            Click("ConnectBingX");
            Assert.Equal((ExchangeEnvironment.Testnet, "Connected / read only"), TerminalPlayer.Run(() => (root.BingXContext.Value.Connection.Venue.Environment, root.BingXStatus)));
            Assert.Equal("", Field("bingxApiKeyText"));
            // Windows user protection is what keeps the keys; outside Windows the vault refuses and stores nothing.
            Assert.Equal("Profile NOT saved: PlatformNotSupportedException. Re-enter keys after restart.", Field("bingxProfileWarning"));
            Assert.False(TerminalPlayer.Run(() => new BingXCredentialVault().Exists));
            // "Use Mainnet / read only" switches through the saved profile, which is not there.
            Click("ChangeBingXEnvironment", false);
            Assert.Equal("Connect BingX first; no saved profile to switch.", Field("bingxUiStatus"));
            Assert.Equal(ExchangeEnvironment.Testnet, TerminalPlayer.Run(() => root.BingXContext.Value.Connection.Venue.Environment));
        }
        finally { Until(() => TerminalPlayer.Run(() => root.TryDetachBingX(out _))); }
    }

    [Fact]
    public void LeverageThenALimitEntryIsAmendedAndCancelledOnTheVenue()
    {
        using var account = new Account();
        var root = account.Root; var tab = account.Tab; var venue = account.Venue;
        Assert.Contains("leverage confirmed", Await(() => root.SetTabLeverageAsync(tab, 5, PositionSide.Long)).Message);
        Assert.Equal(5m, venue.Leverage);

        account.Read(_ => true);
        var preview = Await(() => root.PrepareTabEntryAsync(tab, true, 20m, 5, 2m, 4m, 95m));
        Assert.Equal((TradingCommandKind.LimitEntry, 95m, 93.1m, 98.8m), (preview.Command.Kind, preview.Command.Price, preview.Command.StopLoss, preview.Command.TakeProfit));
        Assert.Equal(TradingCommandOutcome.Confirmed, Await(() => root.SubmitTabEntryAsync(tab, preview)).Outcome);
        var placed = Assert.Single(venue.Orders);
        Assert.Equal(("LIMIT", "BUY", "LONG", "95", "NEW"), ((string)placed["type"], (string)placed["side"], (string)placed["positionSide"], (string)placed["price"], (string)placed["status"]));

        var limit = Assert.Single(account.Read(v => v.Orders.Count == 1).Orders);
        Assert.Equal(TradingCommandOutcome.Confirmed, Await(() => root.MoveTabLimitAsync(tab, limit, 96m)).Outcome);
        Assert.Equal(("CANCELLED", "96", "NEW"), ((string)placed["status"], (string)venue.Orders[1]["price"], (string)venue.Orders[1]["status"]));

        limit = Assert.Single(account.Read(v => v.Orders.Count == 1 && v.Orders[0].Price == 96m).Orders);
        Assert.Equal(TradingCommandOutcome.Confirmed, Await(() => root.CancelTabOrderAsync(tab, limit)).Outcome);
        Assert.All(venue.Orders, o => Assert.Equal("CANCELLED", (string)o["status"]));
        Assert.Empty(account.Read(v => v.Orders.Count == 0).Orders);
        Assert.Equal(1000m, venue.Available);
    }

    [Fact]
    public void ALimitEntryWithATrailingPresetIsSentAndItsPresetWaitsForTheFill()
    {
        using var account = new Account();
        var root = account.Root; var tab = account.Tab; var venue = account.Venue;
        account.Read(_ => true);
        var trailing = new DynamicExitSettings(true, 1f, 0.5f, false, 0f, 0f, 0f);
        var preview = Await(() => root.PrepareTabEntryAsync(tab, true, 20m, 10, 2m, 4m, 95m, entryPreset: trailing));
        Assert.Equal(TradingCommandOutcome.Confirmed, Await(() => root.SubmitTabEntryAsync(tab, preview)).Outcome);
        Assert.Equal(("LIMIT", "NEW"), ((string)venue.Orders[0]["type"], (string)venue.Orders[0]["status"]));
        var preset = Assert.Single(TerminalPlayer.Run(() => root.MarketSession.EntryPresets.ToArray()));
        Assert.Equal(((string)venue.Orders[0]["clientOrderId"], true, "Waiting"), (preset.ClientId, preset.Trailing, preset.Phase));
    }

    /// <summary>Open orders of one type at the venue, as "price" for limits and "stopPrice" for the others; read while the venue may answer.</summary>
    static string[] Working(BingXVenue venue, string type) =>
        venue.Orders.ToArray().Where(o => (string)o["type"] == type && (string)o["status"] == "NEW").Select(o => (string)o[type == "LIMIT" ? "price" : "stopPrice"]).ToArray();

    [Fact]
    public void AMarketEntryWithATrailingPresetMovesItsStopAtTheVenueAsThePriceRises()
    {
        using var account = new Account();
        var root = account.Root; var tab = account.Tab; var venue = account.Venue;
        account.Read(_ => true);
        // F8: trailing 0.5 % behind the best price once 1 % in profit.
        var preview = Await(() => root.PrepareTabEntryAsync(tab, true, 20m, 10, 2m, 4m, entryPreset: new DynamicExitSettings(true, 1f, 0.5f, false, 0f, 0f, 0f)));
        Assert.Equal(TradingCommandOutcome.Confirmed, Await(() => root.SubmitTabEntryAsync(tab, preview)).Outcome);
        var preset = Assert.Single(TerminalPlayer.Run(() => root.MarketSession.EntryPresets.ToArray()));
        Assert.True(Until(() => TerminalPlayer.Run(() => preset.Phase) == "Activated"), preset.Reason);
        venue.Print(102m, 1m, false);
        Assert.True(Until(() => Working(venue, "STOP_MARKET").SequenceEqual(new[] { "101.5" })), root.BingXDynamicExitNotice);
        Assert.Equal(new[] { "104" }, Working(venue, "TAKE_PROFIT_MARKET"));
    }

    [Fact]
    public void AFilledLimitEntryWithADecayPresetLowersItsTakeProfitAtTheVenue()
    {
        using var account = new Account();
        var root = account.Root; var tab = account.Tab; var venue = account.Venue;
        account.Read(_ => true);
        // F10: the take-profit decays toward 1 % over 20 s.
        var preview = Await(() => root.PrepareTabEntryAsync(tab, true, 20m, 10, 2m, 4m, 95m, entryPreset: new DynamicExitSettings(false, 0f, 0f, true, 0f, 1f, 20f)));
        Assert.Equal(TradingCommandOutcome.Confirmed, Await(() => root.SubmitTabEntryAsync(tab, preview)).Outcome);
        venue.Print(95m, 3m, false);
        var preset = Assert.Single(TerminalPlayer.Run(() => root.MarketSession.EntryPresets.ToArray()));
        Assert.True(Until(() => TerminalPlayer.Run(() => preset.Phase) == "Activated"), preset.Reason);
        Assert.True(Until(() => Working(venue, "TAKE_PROFIT_MARKET").Select(p => decimal.Parse(p, System.Globalization.CultureInfo.InvariantCulture)).SingleOrDefault() is > 95.95m and < 98.8m), root.BingXDynamicExitNotice);
        Assert.Equal(new[] { "93.1" }, Working(venue, "STOP_MARKET"));
    }

    [Fact]
    public void CloseHalfWithALimitPlacesAReducingLimitForHalfThePosition()
    {
        using var account = new Account();
        var root = account.Root; var tab = account.Tab; var venue = account.Venue;
        Assert.Equal(TradingCommandOutcome.Confirmed, account.EnterLong().Outcome);
        var position = account.Read(v => v.Positions.Count == 1).Positions[0];
        // The session confirms the resting exit; the position's closure is observed later.
        Assert.Equal("Reducing LIMIT NEW observed; position closure is confirmed separately.", Await(() => root.ExitTabPositionAsync(tab, position, true, 0m, 103m, half: true)).Message);
        var exit = venue.Orders[^1];
        Assert.Equal(("SELL", "LONG", "1", "GTC"), ((string)exit["side"], (string)exit["positionSide"], (string)exit["origQty"], (string)exit["timeInForce"]));
        Assert.Equal(new[] { "103" }, Working(venue, "LIMIT"));
        // At 103 it fills and closes half the long.
        venue.Print(103m, 1m, true);
        Assert.Equal(1m, venue.Position);
    }

    [Fact]
    public void CancelEntriesAndCloseClosesTheLongAtMarket()
    {
        using var account = new Account();
        var root = account.Root; var tab = account.Tab; var venue = account.Venue;
        Assert.Equal(TradingCommandOutcome.Confirmed, account.EnterLong().Outcome);
        account.Read(v => v.Positions.Count == 1);
        // The panel's "Cancel entries + close / market": no entry limit rests, so the long alone is closed.
        var result = Await(() => root.CancelTabEntriesAsync(tab, true, tab.SelectedPositionSide));
        Assert.True(result.Outcome == TradingCommandOutcome.Confirmed, result.Message);
        Assert.Equal(0m, venue.Position);
    }

    [Fact]
    public void AProtectedMarketEntryShowsInTheAccountPanelMovesItsStopClosesHalfAtMarketThenAllAndReachesTheHistory()
    {
        using var account = new Account();
        var root = account.Root; var tab = account.Tab; var venue = account.Venue;
        Assert.Equal(TradingCommandOutcome.Confirmed, account.EnterLong().Outcome);
        Assert.Equal(2m, venue.Position);

        // The account panel: the position, its stop and take-profit orders, and the balance.
        var view = account.Read(v => v.Positions.Count == 1 && v.Orders.Count == 2);
        var position = view.Positions[0];
        Assert.Equal((PositionSide.Long, 2m, 100m), (position.Key.Side, position.Quantity, position.EntryPrice));
        Assert.Equal(new[] { "STOP_MARKET@98", "TAKE_PROFIT_MARKET@104" }, view.Orders.Select(o => o.OrderType + "@" + o.Price).OrderBy(o => o));
        var balance = TerminalPlayer.Run(() => root.TryReadBingXAccount(out var snapshot, out _) ? snapshot.Balances[0] : null);
        Assert.Equal(("USDT", venue.Available), (balance.Asset, balance.Available));

        Assert.Equal(TradingCommandOutcome.Confirmed, Await(() => root.SetTabProtectionAsync(tab, position, true, 97m)).Outcome);
        view = account.Read(v => v.Orders.Any(o => o.Price == 97m));
        Assert.Equal(new[] { "STOP_MARKET@97", "TAKE_PROFIT_MARKET@104" }, view.Orders.Select(o => o.OrderType + "@" + o.Price).OrderBy(o => o));

        venue.Print(101m, 1m, false);
        // The panel's half MARKET exit closes half the long at market, the position close the rest.
        Assert.Equal(TradingCommandOutcome.Confirmed, Await(() => root.ExitTabPositionAsync(tab, view.Positions[0], false, 0m, 0m, half: true)).Outcome);
        Assert.Equal(("MARKET", 1m), ((string)venue.Orders[^1]["type"], venue.Position));
        // The terminal then resizes the stop to what is left.
        view = account.Read(v => v.Positions.Count == 1 && v.Positions[0].Quantity == 1m && v.Orders.Any(o => o.OrderType == "STOP_MARKET" && o.Quantity == 1m));
        Assert.Equal(TradingCommandOutcome.Confirmed, Await(() => root.CloseTabPositionAsync(tab, view.Positions[0])).Outcome);
        Assert.Equal((0m, 2m), (venue.Position, venue.Realized));
        Assert.Empty(account.Read(v => v.Positions.Count == 0 && v.Orders.Count == 0).Positions);

        // BingX trade history: the closed long with its gross, fees and net.
        Assert.True(Until(() => Await(() => root.RefreshBingXExecutionsAsync())));
        var closed = Assert.Single(TerminalPlayer.Run(() => root.BingXClosedPositions.ToArray()));
        Assert.Equal((true, 2m, 0.201m, 1.799m), (closed.IsLong, closed.Gross, closed.FeeCost, closed.Net));
    }

    [Fact]
    public void AStopTheVenueRejectsAfterAcceptingItIsNotReportedAsObserved()
    {
        using var account = new Account();
        var root = account.Root; var tab = account.Tab; var venue = account.Venue;
        Assert.Equal(TradingCommandOutcome.Confirmed, account.EnterLong().Outcome);
        var position = account.Read(v => v.Positions.Count == 1 && v.Orders.Count == 2).Positions[0];
        // The venue takes the replacement stop, then rejects it before the account is read again.
        account.Route.AfterAnswerOf = ("/openApi/swap/v1/trade/cancelReplace", () => venue.Orders[^1]["status"] = "REJECTED");
        var result = Await(() => root.SetTabProtectionAsync(tab, position, true, 97m));
        Assert.Equal((TradingCommandOutcome.Rejected, "Protection NOT VERIFIED. Review original account; no automatic retry."), (result.Outcome, result.Message));
    }

    [Fact]
    public void DraggingTheStopReplacesItAtTheVenueAndOnlyAnObservedReplacementConfirmsTheMove()
    {
        using var account = new Account();
        var root = account.Root; var tab = account.Tab; var venue = account.Venue;
        Assert.Equal(TradingCommandOutcome.Confirmed, account.EnterLong().Outcome);
        var position = account.Read(v => v.Positions.Count == 1 && v.Orders.Count == 2).Positions[0];
        // The stop line dragged from 98 to 97 on the chart and released.
        var drag = TerminalPlayer.Run(() => root.CaptureProtectionDrag(tab, position, true));
        var moved = Await(() => root.CommitProtectionDragAsync(drag, tab, 97m));
        Assert.Equal((TradingCommandOutcome.Confirmed, "normal_account_read"), (moved.Outcome, TerminalPlayer.Run(() => root.MarketSession.LastProtectionObservationSource)));
        Assert.Equal(new[] { "97" }, Working(venue, "STOP_MARKET"));

        // Dragged on to 96, the replacement is taken and then rejected: the move stays unverified and is journaled so.
        position = account.Read(v => v.Orders.Any(o => o.Price == 97m)).Positions[0];
        account.Route.AfterAnswerOf = ("/openApi/swap/v1/trade/cancelReplace", () => venue.Orders[^1]["status"] = "REJECTED");
        drag = TerminalPlayer.Run(() => root.CaptureProtectionDrag(tab, position, true));
        moved = Await(() => root.CommitProtectionDragAsync(drag, tab, 96m));
        Assert.Equal((TradingCommandOutcome.Unknown, "Protection NOT VERIFIED. Review original account; no automatic retry."), (moved.Outcome, moved.Message));
        Assert.StartsWith("Completion window ended", TerminalPlayer.Run(() => root.MarketSession.Resolutions[^1].Evidence));
    }

    [Fact]
    public void ARefusedOrderShowsTheVenuesReasonAndTheStaleSessionRefusesTheNextCommand()
    {
        using var account = new Account();
        var root = account.Root; var tab = account.Tab; var venue = account.Venue;
        var refused = account.EnterLong(() => venue.Available = 10m);
        Assert.Equal(TradingCommandOutcome.Rejected, refused.Outcome);
        Assert.Contains("BingX (101204)", refused.Message);
        Assert.Empty(venue.Orders);

        // The venue stops answering: the next account read fails, the session goes stale and refuses commands.
        venue.Dispose();
        Assert.True(Until(() => !TerminalPlayer.Run(() => root.BingXCommandInFlight || root.BingXRefreshing)));
        Assert.False(Await(() => root.RefreshBingXAsync()));
        Assert.Equal("Account data stale", TerminalPlayer.Run(() => root.BingXStatus));
        var stale = Assert.Throws<TargetInvocationException>(() => TerminalPlayer.Run(() => { root.SetTabLeverageAsync(tab, 3, PositionSide.Long); }));
        Assert.Equal("Select a fresh tab on the enabled original account.", stale.InnerException.Message);
        Assert.Equal("Sync / Test the original BingX account first.", TerminalPlayer.Run(() => root.TrySetBingXTrading(root.BingXContext.Value, true, out string reason) ? null : reason));
        Assert.Equal(10m, venue.Leverage);
    }
}
