/*
 * Exercise the BingX contract adapter and warm service over HTTP against a local venue object,
 * then check what each dispatch leaves in the venue's orders, balance, leverage and mode. The
 * constructor builds one signed transport and one quota scheduler and hands both to the warm
 * service and the adapter. It then binds the adapter into the warm service, and the adapter reads
 * readiness and timestamps from the warm service's verified clock on each call. Each test
 * refreshes the warm service for the instrument before dispatching anything. xUnit builds a fresh
 * instance per test, and the shared collection keeps these tests from running alongside the others
 * in it.
 */
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.BingX;
using Lynx.TradingAdapters.Native;
using Xunit;

namespace Lynx.Tests.Adapters;

/// <summary>
/// The BingX owner as the terminal builds it (BingXSession.OrphanCleanupAndSizing): one warm service and one adapter on
/// one signed transport, the adapter ready while the warm clock is, against the local venue.
/// </summary>
[Collection("Venue")]
public sealed class BingXAdapterTests : IDisposable
{
    /// <summary>
    /// Btc, Context and every key built by Key derive from this venue key, so all requests and
    /// facts share one connection scope.
    /// </summary>
    static readonly VenueKey Venue = new("BINGX", ExchangeEnvironment.Mainnet);
    static readonly InstrumentKey Btc = new(Venue, "LINEAR", BingXVenue.Symbol);
    /// <summary>
    /// One real-mode context on connection "main", handed alike to the warm service, the adapter
    /// and each OrderKey.
    /// </summary>
    static readonly TradingContext Context = new(new ConnectionId(Venue, "main"), TradingMode.Real);
    /// <summary>
    /// Constructing the venue waits on a process-wide semaphore, so a new test instance blocks here
    /// until the previous venue is disposed, for up to two minutes.
    /// </summary>
    readonly BingXVenue venue = new();
    readonly RealClock clock = new();
    readonly HttpClient client;
    /// <summary>
    /// One scheduler serves both the warm service and the adapter, so their requests draw on the
    /// same quota.
    /// </summary>
    readonly NativeQuotaScheduler scheduler;
    readonly BingXWarmService warm;
    readonly BingXContractAdapter adapter;

    /// <summary>
    /// Order matters here: warm must be assigned before Adapter runs, because Adapter dereferences
    /// warm for ObservedPositionMode while constructing, and BindAdapter needs the adapter to
    /// exist.
    /// </summary>
    public BingXAdapterTests()
    {
        // The HTTP client comes from the venue and is disposed in Dispose before the venue itself.
        client = venue.Client();
        scheduler = new NativeQuotaScheduler(clock);
        var http = Transport(BingXVenue.Secret);
        // The warm service gets the same transport, clock, scheduler and uid as the adapter built
        // next.
        warm = new BingXWarmService(Context, 1, http, clock, scheduler, "uid-1", () => true, () => true, () => true);
        adapter = Adapter(http);
        warm.BindAdapter(adapter);
    }

    /// <summary>
    /// Taking the secret as a parameter lets a test sign with the venue's key but a wrong secret;
    /// the rejection test uses this to provoke code 100001.
    /// </summary>
    BingXNativeHttp Transport(string secret) => new(client, BingXNativeHttp.VenueOrigin(false), BingXVenue.Key, secret);
    /// <summary>
    /// Readiness and timestamp are lambdas, so they read warm.VerifiedClock at each dispatch rather
    /// than once here.
    /// </summary>
    BingXContractAdapter Adapter(BingXNativeHttp http) => new(Context, 1, http, clock, scheduler, () => warm.VerifiedClock.Ready,
        () => warm.VerifiedClock.Timestamp, warm.ObservedPositionMode, null, "uid-1");

    /// <summary>
    /// Keys compare by value, so a Key("E1") built later equals the one given at dispatch, which
    /// the assertions rely on.
    /// </summary>
    static OrderKey Key(string id) => new(Context, Btc, id);
    /// <summary>
    /// Defaults to the shared adapter; the error callback returns ExecutionError.None and no
    /// cancellation token is passed.
    /// </summary>
    Task<DispatchReceipt> Send(ExecutionCommand command, string nativeTarget = null, BingXContractAdapter through = null) =>
        (through ?? adapter).DispatchAsync(command, nativeTarget, () => ExecutionError.None, default);
    /// <summary>
    /// Uses the same key as id and target, a long side and an expiry one minute ahead, and is
    /// good-till-cancel unless a policy is given.
    /// </summary>
    ExecutionCommand Entry(string id, ExecutionPrimitive primitive, decimal quantity, decimal price, LimitExecutionPolicy policy = LimitExecutionPolicy.Gtc) =>
        new(Key(id), Key(id), 1, primitive, PositionSide.Long, quantity, price, clock.UtcNow.AddMinutes(1), limitExecutionPolicy: policy);

    [Fact]
    public async Task ProtectedEntryIsRepricedByNativeCancelReplaceAndCancelled()
    {
        await warm.RefreshAsync(Btc, default);
        var protection = new ProtectionAttachment(80m, null, ProtectionTriggerBasis.Mark);
        // The stop-loss at 80 on mark price travels with the entry and is checked again on the
        // replacement below.
        var placed = await Send(new ExecutionCommand(Key("E1"), Key("E1"), 1, ExecutionPrimitive.Limit, PositionSide.Long, 0.5m, 90m, clock.UtcNow.AddMinutes(1),
            protection: protection, limitExecutionPolicy: LimitExecutionPolicy.PostOnly));
        // In one-way mode the venue records side BUY with position side BOTH, and the post-only
        // policy shows as PostOnly.
        Assert.Equal((ReceiptStatus.Accepted, "BUY", "BOTH", "PostOnly"), (placed.Status, (string)venue.Orders[0]["side"], (string)venue.Orders[0]["positionSide"], (string)venue.Orders[0]["timeInForce"]));
        // NativeEntryReplace turns the amend into a cancel of the original plus a new order, and
        // the receipt reports each leg separately.
        var change = new LimitAmendment(Key("A1"), Key("E1"), Key("X1"), Key("R1"), placed.NativeOrderId, AmendRoute.NativeEntryReplace,
            ExecutionOrderOrigin.TerminalCommand, ObservedOrderKind.Limit, ObservedOrderRole.Entry, 0.5m, 90m, 0m, 0.5m, 95m);
        // The amend is sent to the original native id; the amendment names R1 as the replacement's
        // key, which the cancel and query below use.
        var replaced = await Send(new ExecutionCommand(change.Id, Key("E1"), 1, ExecutionPrimitive.AmendLimit, PositionSide.Long, 0.5m, 95m, clock.UtcNow.AddMinutes(1),
            protection: protection, basis: new PreparationBasis(10m, TradingPositionMode.OneWay, 0.0001m, 0.1m, 1m), amend: change, limitExecutionPolicy: LimitExecutionPolicy.PostOnly), placed.NativeOrderId);
        Assert.Equal((ReceiptStatus.Accepted, EntryReplaceLegStatus.Succeeded, EntryReplaceLegStatus.Succeeded), (replaced.Status, replaced.EntryReplace.CancelStatus, replaced.EntryReplace.NewOrderStatus));
        // The replacement is the last order the venue recorded, while the original at index 0 is
        // now cancelled.
        var replacement = venue.Orders.Last();
        Assert.Equal(("CANCELLED", "NEW", "95", replaced.EntryReplace.ReplacementNativeOrderId), ((string)venue.Orders[0]["status"], (string)replacement["status"], (string)replacement["price"], (string)replacement["orderId"]));
        Assert.Equal("80", replacement["stopLoss"]["stopPrice"].ToString());

        // The cancel addresses R1 through the replacement's native id; with nothing resting, the
        // reserved margin returns and available is back at 1000.
        var cancelled = await Send(new ExecutionCommand(Key("C1"), Key("R1"), 1, ExecutionPrimitive.Cancel, PositionSide.Long, 0m, 0m, clock.UtcNow.AddMinutes(1)), (string)replacement["orderId"]);
        Assert.Equal((ReceiptStatus.Accepted, "CANCELLED", 1000m), (cancelled.Status, (string)replacement["status"], venue.Available));
        // Querying by R1 yields a Cancelled fact, so the adapter tracks the replacement under that
        // key.
        Assert.Contains(await adapter.QueryOrderAsync(Key("R1"), 1, default), fact => fact.Kind == ExecutionEventKind.Cancelled);
    }

    [Fact]
    public async Task VenueRejectionsBecomeRejectedReceiptsWithTheirReason()
    {
        await warm.RefreshAsync(Btc, default);
        // 99 at 200 would need 99 × 200 / 10 = 1980 of margin at the 10x leverage seen in the
        // readiness test, more than the 1000 available, so the venue refuses it with 101204.
        var poor = await Send(Entry("E1", ExecutionPrimitive.Limit, 99m, 200m));
        Assert.Equal((ReceiptStatus.Rejected, ExecutionError.NativeRejected, "BingX code 101204"), (poor.Status, poor.Error, poor.Reason));

        // A separate adapter whose transport signs with a wrong secret is refused with 100001.
        var unsigned = await Send(Entry("E2", ExecutionPrimitive.Limit, 0.5m, 90m), through: Adapter(Transport("other-secret")));
        Assert.Equal((ReceiptStatus.Rejected, ExecutionError.NativeRejected, "BingX code 100001"), (unsigned.Status, unsigned.Error, unsigned.Reason));
        // Neither refused order reaches the venue's order list.
        Assert.Empty(venue.Orders);
    }

    [Fact]
    public async Task MarketEntryAndMarketCloseFillAtTheVenue()
    {
        await warm.RefreshAsync(Btc, default);
        Assert.Equal(ReceiptStatus.Accepted, (await Send(Entry("M1", ExecutionPrimitive.Market, 0.5m, 100m))).Status);
        // Moving the mark to 110 makes the close fill there, for a gross of 0.5 × (110 − 100) = 5.
        venue.Mark = 110m;
        // A long is closed by a Short-side CloseMarket command carrying a PositionReduction
        // against the long position key.
        var close = new ExecutionCommand(Key("X1"), Key("X1"), 1, ExecutionPrimitive.CloseMarket, PositionSide.Short, 0.5m, 110m, clock.UtcNow.AddMinutes(1),
            reduction: new PositionReduction(new PositionKey(Context, Btc, PositionSide.Long), 1, 0.5m, 1, clock.MonotonicMilliseconds + 5000, TradingPositionMode.OneWay, 1m, 0.0001m, 0.1m));
        Assert.Equal(ReceiptStatus.Accepted, (await Send(close)).Status);
        // The venue records the close as the second order: a reduce-only SELL at market.
        Assert.Equal(("SELL", "MARKET", true), ((string)venue.Orders[1]["side"], (string)venue.Orders[1]["type"], (bool)venue.Orders[1]["reduceOnly"]));
        // Fees of 0.05% on each fill (0.025 and 0.0275) leave 1004.9475.
        Assert.Equal((0m, 5.0m, 1004.9475m), (venue.Position, venue.Realized, venue.Available));
    }

    [Fact]
    public async Task StopLossIsPlacedAsReduceOnlyConditionalOrderAndCancelled()
    {
        await warm.RefreshAsync(Btc, default);
        await Send(Entry("M1", ExecutionPrimitive.Market, 0.5m, 100m));
        // Builds stop-loss intents for the long 0.5 position; Remove passes no trigger price, and
        // previous names the native order to act on.
        PositionProtectionIntent Intent(string id, PositionProtectionAction action, PositionProtectionRoute route, string previous) =>
            new(Key(id), new PositionKey(Context, Btc, PositionSide.Long), 1, 1, 0.5m, TradingPositionMode.OneWay, PositionProtectionRole.StopLoss, action,
                action == PositionProtectionAction.Remove ? null : 90m, ProtectionTriggerBasis.Mark, previous, clock.MonotonicMilliseconds + 10000, clock.UtcNow, null,
                0.1m, 0.0001m, route, PositionProtectionCoverage.FixedQuantity, ReductionGuarantee.NativeReduceOnly);
        // NativeConditionalCreate places a separate conditional order rather than attaching to the
        // position.
        var placed = await adapter.DispatchProtectionAsync(Intent("S1", PositionProtectionAction.Set, PositionProtectionRoute.NativeConditionalCreate, null), () => ExecutionError.None, default);
        var stop = venue.Orders.Last();
        Assert.Equal((ReceiptStatus.Accepted, placed.NativeOrderId), (placed.Status, (string)stop["orderId"]));
        // The stop sells reduce-only to close the long, and the Mark basis appears as the
        // MARK_PRICE working type.
        Assert.Equal(("STOP_MARKET", "SELL", true, "90", "MARK_PRICE"), ((string)stop["type"], (string)stop["side"], (bool)stop["reduceOnly"], (string)stop["stopPrice"], (string)stop["workingType"]));

        // Removal carries the stop's native id as previous; the stop object read earlier now shows
        // CANCELLED, so the venue updates its records in place.
        var removed = await adapter.DispatchProtectionAsync(Intent("S2", PositionProtectionAction.Remove, PositionProtectionRoute.NativeConditionalCancel, placed.NativeOrderId), () => ExecutionError.None, default);
        Assert.Equal((ReceiptStatus.Accepted, "CANCELLED"), (removed.Status, (string)stop["status"]));
    }

    [Fact]
    public async Task LeverageAndPositionModeAreChangedAtTheVenueWhileMarginModeIsRefused()
    {
        await warm.RefreshAsync(Btc, default);
        var position = new PositionKey(Context, Btc, PositionSide.Long);
        // Leverage capabilities come synchronously, with no refresh before them; the intent then
        // asks for 20x and the venue's leverage follows.
        var leverage = adapter.GetAccountConfigurationCapabilities(position, TradingPositionMode.OneWay, AccountConfigurationOperation.SetLeverage);
        var raised = await adapter.DispatchAccountConfigurationAsync(new AccountConfigurationIntent(Key("L1"), leverage, 1, clock.MonotonicMilliseconds + 10000,
            clock.UtcNow, AccountConfigurationOperation.SetLeverage, requestedLeverage: 20m), () => ExecutionError.None, default);
        Assert.Equal((ReceiptStatus.Accepted, 20m), (raised.Status, venue.Leverage));

        // The forced refresh (third argument true) yields the position revision that the
        // position-mode intent carries.
        var observed = await warm.RefreshAsync(Btc, default, true);
        var mode = await adapter.RefreshAccountConfigurationCapabilitiesAsync(position, TradingPositionMode.OneWay, AccountConfigurationOperation.SetPositionMode, default);
        var switched = await adapter.DispatchAccountConfigurationAsync(new AccountConfigurationIntent(Key("P1"), mode, observed.Positions.Revision, clock.MonotonicMilliseconds + 10000,
            clock.UtcNow, AccountConfigurationOperation.SetPositionMode, requestedPositionMode: TradingPositionMode.Hedge), () => ExecutionError.None, default);
        Assert.Equal((ReceiptStatus.Accepted, true), (switched.Status, venue.Hedge));
        // Margin mode is refused by the capability refresh itself throwing NotSupportedException,
        // before any intent exists.
        await Assert.ThrowsAsync<NotSupportedException>(() => adapter.RefreshAccountConfigurationCapabilitiesAsync(position, TradingPositionMode.Hedge, AccountConfigurationOperation.SetMarginMode, default));
    }

    [Fact]
    public async Task ClosedTradeEvidenceReplaysTheFillsAndConfirmsTheVenueNet()
    {
        await warm.RefreshAsync(Btc, default);
        // The window opens a second before the entry, so the opening fill falls inside it.
        var start = DateTimeOffset.UtcNow.AddSeconds(-1);
        var opened = await Send(Entry("M1", ExecutionPrimitive.Market, 0.5m, 100m));
        await Task.Delay(5);
        venue.Mark = 110m;
        var closed = await Send(new ExecutionCommand(Key("X1"), Key("X1"), 1, ExecutionPrimitive.CloseMarket, PositionSide.Short, 0.5m, 110m, clock.UtcNow.AddMinutes(1),
            reduction: new PositionReduction(new PositionKey(Context, Btc, PositionSide.Long), 1, 0.5m, 1, clock.MonotonicMilliseconds + 5000, TradingPositionMode.OneWay, 1m, 0.0001m, 0.1m)));
        // After a 100 ms pause, a window end of now minus 50 ms still lies after both fills, so
        // the capture covers the whole cycle.
        await Task.Delay(100);
        // M1 is listed as the opening order and X1 as the closing order, each with its native id
        // and 0.5; "BOTH" is the one-way position side.
        var capture = new NativeDealCapture(new PositionKey(Context, Btc, PositionSide.Long), 1, "cycle-1", 1, TradingPositionMode.OneWay, "BOTH", start, DateTimeOffset.UtcNow.AddMilliseconds(-50),
            clock.MonotonicMilliseconds + 20000, new[] { new NativeDealOrder(Key("M1"), opened.NativeOrderId, null, 0.5m) }, new[] { new NativeDealOrder(Key("X1"), closed.NativeOrderId, null, 0.5m) });
        // The evidence source reads through the warm service and is disposed when the test ends.
        using var source = adapter.CreateDealEvidenceSource(warm, "uid-1", _ => true);
        var evidence = await source.ReadCycleInBackgroundAsync(capture, default);
        Assert.Equal((NativeDealPendingReason.None, true, 0.5m, 0.5m), (evidence.PendingReason, evidence.CoverageComplete, evidence.OpenedQuantity, evidence.ClosedQuantity));
        // With one fill on each side, the VWAPs are simply the fill prices, 100 and 110.
        Assert.Equal((100m, 110m), (evidence.EntryVwap, evidence.ExitVwap));
        // Gross 5 from the replay; fees 0.025 + 0.0275 from the venue's history net.
        Assert.Equal((5.0m, 0.0525m, 4.9475m, true), (evidence.ClosedResult.Gross, evidence.ClosedResult.Fees, evidence.ClosedResult.NativeNet, evidence.ClosedResult.NetConfirmed));
    }

    [Fact]
    public async Task ReadinessReadsBalancePositionsAndOpenOrders()
    {
        await warm.RefreshAsync(Btc, default);
        await Send(Entry("M1", ExecutionPrimitive.Market, 0.5m, 100m));
        var resting = await Send(Entry("E1", ExecutionPrimitive.Limit, 0.5m, 90m));
        var facts = await warm.RefreshAsync(Btc, default, true);
        // 990.475 = 1000 − 5 margin for 0.5 at 100 over 10x − 0.025 entry fee − 4.5 reserved for
        // the resting 0.5 at 90.
        Assert.Equal((990.475m, 10m, TradingPositionMode.OneWay), (facts.AvailableMargin, facts.Leverage, facts.PositionMode));
        Assert.Equal(0.5m, warm.PositionQuantities(Btc)[new PositionKey(Context, Btc, PositionSide.Long)]);
        // The resting limit E1 is the only covered reservation; the filled market order holds
        // none.
        Assert.Equal(Key("E1"), Assert.Single(facts.CoveredReservations));
        var inventory = await warm.RefreshInventoryAsync(default);
        // Inventory lists open orders, so the filled M1 is absent and the resting order is the
        // single entry.
        Assert.Equal(resting.NativeOrderId, Assert.Single(inventory.Orders).NativeOrderId);
    }

    [Fact]
    public async Task PrivateStreamDecodesVenueFramesIntoOrderFactsAndAnswersPings()
    {
        await warm.RefreshAsync(Btc, default);
        // The session reaches the venue's stream through the same client, key, uid, scheduler and
        // clock.
        using var session = new BingXNativeSession(client, BingXVenue.Key, false, "uid-1", scheduler, clock);
        var facts = new List<ExecutionEvent>();
        // The handler may run off the test's thread, so every add and read of the list takes its
        // lock.
        adapter.EventReceived += fact => { lock (facts) facts.Add(fact); };
        // Each frame goes first to the warm service and then to the adapter.
        session.JsonReceived += json => { warm.ObservePrivateJson(json, 1); adapter.RoutePrivateEvent(json); };
        await session.ConnectAsync(default);
        // Dispatching only once the venue counts one stream client means the order's frames have a
        // listener.
        await BybitAdapterTests.Until(() => venue.StreamClients == 1);

        var placed = await Send(Entry("M1", ExecutionPrimitive.Market, 0.5m, 100m));
        await BybitAdapterTests.Until(() => { lock (facts) return facts.Any(fact => fact.Kind == ExecutionEventKind.CumulativeFillObservation); });
        // Every fact so far belongs to M1 and carries the native id from the receipt.
        lock (facts) Assert.All(facts, fact => Assert.Equal((Key("M1"), placed.NativeOrderId), (fact.Target, fact.NativeOrderId)));
        // After the order frames, the warm service no longer offers facts for Btc, even though the
        // test refreshed it at the start.
        Assert.False(warm.TryGetFacts(Btc, out _));
        // The wait ends only once the session answers the venue's ping with Pong, and the session
        // is still ready afterwards.
        venue.Ping();
        await BybitAdapterTests.Until(() => venue.Heard.Contains("Pong"));
        Assert.True(session.IsReady);
    }

    /// <summary>
    /// The warm service goes first, then the client it uses, then the venue, whose Dispose releases
    /// the semaphore for the next instance.
    /// </summary>
    public void Dispose() { warm.Dispose(); client.Dispose(); venue.Dispose(); }
}
