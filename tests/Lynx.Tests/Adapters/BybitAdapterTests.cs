/*
 * Run the Bybit contract adapter and warm service against a local venue object, built the same way
 * as the BingX tests. The file also supplies RealClock and the Until polling helper that the BingX
 * tests use too. The Adapter factory takes a timestamp skew, so one test can sign requests ten
 * seconds early and see an ambiguous receipt. Tests check amends that keep the native order id,
 * stop-loss and take-profit held on the position record, venue-booked PnL with no fees, and
 * private frames that leave entry readiness unavailable.
 */
using System.Diagnostics;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.Bybit;
using Lynx.TradingAdapters.Native;
using Xunit;

namespace Lynx.Tests.Adapters;

/// <summary>Wall time and a monotonic counter, as the terminal's clock gives them.</summary>
sealed class RealClock : IExecutionClock
{
    /// <summary>
    /// Started at construction; its elapsed time is unaffected by wall-clock changes, unlike
    /// UtcNow.
    /// </summary>
    readonly Stopwatch watch = Stopwatch.StartNew();
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    /// <summary>
    /// Offset by 1000 ms, so a read 250 ms after construction gives 1250; tests add 5000 to 20000
    /// to it for reductions, intents and captures.
    /// </summary>
    public long MonotonicMilliseconds => 1_000 + watch.ElapsedMilliseconds;
}

/// <summary>
/// The Bybit owner as the terminal builds it (BybitPrivateClient.CreateNativeExecutionOwner): one
/// warm service and one adapter on one signed transport, against the local venue.
/// </summary>
[Collection("Venue")]
public sealed class BybitAdapterTests : IDisposable
{
    /// <summary>
    /// Btc, Context and every key built by Key derive from this venue key.
    /// </summary>
    static readonly VenueKey Venue = new("BYBIT", ExchangeEnvironment.Mainnet);
    static readonly InstrumentKey Btc = new(Venue, "LINEAR", BybitVenue.Symbol);
    static readonly TradingContext Context = new(new ConnectionId(Venue, "main"), TradingMode.Real);
    readonly BybitVenue venue = new();
    readonly RealClock clock = new();
    readonly HttpClient client;
    readonly NativeQuotaScheduler scheduler;
    readonly BybitWarmService warm;
    readonly BybitContractAdapter adapter;

    public BybitAdapterTests()
    {
        client = venue.Client();
        // One scheduler serves both the warm service and the adapter.
        scheduler = new NativeQuotaScheduler(clock);
        var http = Transport(BybitVenue.Secret);
        warm = new BybitWarmService(Context, 1, http, clock, scheduler, "uid-1", () => true, () => true, () => true);
        adapter = Adapter(http);
        // The adapter is built after warm because Adapter dereferences warm for
        // ObservedPositionMode; binding needs both objects to exist.
        warm.BindAdapter(adapter);
    }

    /// <summary>
    /// The secret parameter lets the rejection test sign with a wrong secret and get code 10004.
    /// </summary>
    BybitNativeHttp Transport(string secret) => new(client, BybitNativeHttp.VenueOrigin(false), BybitVenue.Key, secret);
    /// <summary>
    /// The skew is added to the verified timestamp on every read; 0 by default, while −10_000 signs
    /// requests ten seconds earlier than that timestamp.
    /// </summary>
    BybitContractAdapter Adapter(BybitNativeHttp http, long skew = 0) => new(Context, 1, http, clock, scheduler, () => warm.VerifiedClock.Ready,
        () => warm.VerifiedClock.Timestamp + skew, warm.ObservedPositionMode, null, "uid-1");

    /// <summary>
    /// Keys compare by value, so keys rebuilt in assertions equal those sent.
    /// </summary>
    static OrderKey Key(string id) => new(Context, Btc, id);
    Task<DispatchReceipt> Send(ExecutionCommand command, string nativeTarget = null, BybitContractAdapter through = null) =>
        (through ?? adapter).DispatchAsync(command, nativeTarget, () => ExecutionError.None, default);
    /// <summary>
    /// Takes no policy argument, and the venue shows GTC for the resulting limit order.
    /// </summary>
    ExecutionCommand Entry(string id, ExecutionPrimitive primitive, decimal quantity, decimal price) =>
        new(Key(id), Key(id), 1, primitive, PositionSide.Long, quantity, price, clock.UtcNow.AddMinutes(1));

    [Fact]
    public async Task LimitEntryIsPlacedAmendedAndCancelledAtTheVenue()
    {
        await warm.RefreshAsync(Btc, default);
        var placed = await Send(Entry("E1", ExecutionPrimitive.Limit, 0.5m, 90m));
        Assert.Equal(ReceiptStatus.Accepted, placed.Status);
        // The single order object is read again after the amend and the cancel, so the venue
        // changes it in place.
        var order = Assert.Single(venue.Orders);
        Assert.Equal(((string)order["orderId"], "90", "Buy", "GTC"), (placed.NativeOrderId, (string)order["price"], (string)order["side"], (string)order["timeInForce"]));
        // 1000 − 0.5 × 90 / 10 = 995.5: the resting limit reserves price times quantity over 10x
        // leverage.
        Assert.Equal(1000m - 0.5m * 90m / 10m, venue.Available);

        // NativeAtomic amends the order in place, unlike BingX's cancel-replace: the native id
        // stays and only the price moves to 95.
        var change = new LimitAmendment(Key("A1"), Key("E1"), Key("X1"), Key("R1"), placed.NativeOrderId, AmendRoute.NativeAtomic,
            ExecutionOrderOrigin.TerminalCommand, ObservedOrderKind.Limit, ObservedOrderRole.Entry, 0.5m, 90m, 0m, 0.5m, 95m);
        var amended = await Send(new ExecutionCommand(change.Id, Key("E1"), 1, ExecutionPrimitive.AmendLimit, PositionSide.Long, 0.5m, 95m,
            clock.UtcNow.AddMinutes(1), basis: new PreparationBasis(10m, TradingPositionMode.OneWay, 0.001m, 0.1m, 1m), amend: change), placed.NativeOrderId);
        Assert.Equal((ReceiptStatus.Accepted, placed.NativeOrderId, "95"), (amended.Status, amended.NativeOrderId, (string)order["price"]));

        // The cancel uses the unchanged native id, and releasing the reservation restores 1000.
        var cancelled = await Send(new ExecutionCommand(Key("C1"), Key("E1"), 1, ExecutionPrimitive.Cancel, PositionSide.Long, 0m, 0m, clock.UtcNow.AddMinutes(1)), placed.NativeOrderId);
        Assert.Equal((ReceiptStatus.Accepted, "Cancelled", 1000m), (cancelled.Status, (string)order["orderStatus"], venue.Available));
        var query = await adapter.QueryOrderAsync(Key("E1"), 1, default);
        Assert.Contains(query, fact => fact.Kind == ExecutionEventKind.Cancelled);
    }

    [Fact]
    public async Task VenueRejectionsBecomeRejectedReceiptsWithTheirReason()
    {
        await warm.RefreshAsync(Btc, default);
        // 99 at 200 would reserve 1980 at 10x, over the 1000 available, so the venue refuses it
        // with 110007.
        var poor = await Send(Entry("E1", ExecutionPrimitive.Limit, 99m, 200m));
        Assert.Equal((ReceiptStatus.Rejected, ExecutionError.NativeRejected, "Bybit code 110007"), (poor.Status, poor.Error, poor.Reason));

        // Signing with a wrong secret is refused with 10004.
        var unsigned = await Send(Entry("E2", ExecutionPrimitive.Limit, 0.5m, 90m), through: Adapter(Transport("other-secret")));
        Assert.Equal((ReceiptStatus.Rejected, ExecutionError.NativeRejected, "Bybit code 10004"), (unsigned.Status, unsigned.Error, unsigned.Reason));

        // A market open refused with a code that does not prove it was never placed stays unknown.
        var stale = Adapter(Transport(BybitVenue.Secret), -10_000);
        var late = await Send(Entry("M1", ExecutionPrimitive.Market, 0.5m, 100m), through: stale);
        // The reason still carries the venue code even though the status is Unknown and the error
        // TransportAmbiguous.
        Assert.Equal((ReceiptStatus.Unknown, ExecutionError.TransportAmbiguous, "Bybit code 10002"), (late.Status, late.Error, late.Reason));
        // None of the three attempts reached the venue's order list.
        Assert.Empty(venue.Orders);
    }

    [Fact]
    public async Task MarketEntryAndMarketCloseFillAtTheVenueAndBookThePnl()
    {
        await warm.RefreshAsync(Btc, default);
        Assert.Equal(ReceiptStatus.Accepted, (await Send(Entry("M1", ExecutionPrimitive.Market, 0.5m, 100m))).Status);
        // The venue shows a Buy position of 0.5.
        Assert.Equal(("Buy", "0.5"), ((string)venue.Positions[0]["side"], (string)venue.Positions[0]["size"]));
        venue.Mark = 110m;
        var position = new PositionKey(Context, Btc, PositionSide.Long);
        var close = new ExecutionCommand(Key("X1"), Key("X1"), 1, ExecutionPrimitive.CloseMarket, PositionSide.Short, 0.5m, 110m, clock.UtcNow.AddMinutes(1),
            reduction: new PositionReduction(position, 1, 0.5m, 1, clock.MonotonicMilliseconds + 5000, TradingPositionMode.OneWay, 1m, 0.001m, 0.1m));
        Assert.Equal(ReceiptStatus.Accepted, (await Send(close)).Status);
        Assert.Equal((true, "Sell", "Market"), ((bool)venue.Orders[1]["reduceOnly"], (string)venue.Orders[1]["side"], (string)venue.Orders[1]["orderType"]));
        // The reduce-only sell at market closes the position entirely.
        Assert.Empty(venue.Positions);
        // This venue books closed PnL of 0.5 × (110 − 100) = 5.0 with no fee, so available reaches
        // 1005.0, not BingX's 1004.9475.
        Assert.Equal(("5.0", 1005.0m), ((string)Assert.Single(venue.ClosedPnl)["closedPnl"], venue.Available));
    }

    [Fact]
    public async Task StopLossAndTakeProfitAreSetOnThePositionSlotAndRemoved()
    {
        await warm.RefreshAsync(Btc, default);
        await Send(Entry("M1", ExecutionPrimitive.Market, 0.5m, 100m));
        var position = new PositionKey(Context, Btc, PositionSide.Long);
        // Protection goes to the native position slot, covers the whole position and passes no
        // previous order id.
        PositionProtectionIntent Intent(string id, PositionProtectionRole role, PositionProtectionAction action, decimal? trigger, ProtectionTriggerBasis basis) =>
            new(Key(id), position, 1, 1, 0.5m, TradingPositionMode.OneWay, role, action, trigger, basis, null, clock.MonotonicMilliseconds + 10000, clock.UtcNow, null, 0.1m, 0.001m,
                PositionProtectionRoute.NativePositionSlot, PositionProtectionCoverage.NativeWholePosition, ReductionGuarantee.NativeLegClose);
        // The stop-loss on mark at 90 and the take-profit on last at 120 are dispatched one after
        // the other, and each must be accepted.
        foreach (var intent in new[] { Intent("S1", PositionProtectionRole.StopLoss, PositionProtectionAction.Set, 90m, ProtectionTriggerBasis.Mark),
            Intent("T1", PositionProtectionRole.TakeProfit, PositionProtectionAction.Set, 120m, ProtectionTriggerBasis.Last) })
            Assert.Equal(ReceiptStatus.Accepted, (await adapter.DispatchProtectionAsync(intent, () => ExecutionError.None, default)).Status);
        // Both land as fields on the position record rather than as separate orders.
        Assert.Equal(("90", "120"), ((string)venue.Positions[0]["stopLoss"], (string)venue.Positions[0]["takeProfit"]));

        var removed = await adapter.DispatchProtectionAsync(Intent("S2", PositionProtectionRole.StopLoss, PositionProtectionAction.Remove, null, ProtectionTriggerBasis.Mark), () => ExecutionError.None, default);
        // Removing the stop clears only stopLoss, to an empty string, while take-profit stays at
        // 120.
        Assert.Equal((ReceiptStatus.Accepted, "", "120"), (removed.Status, (string)venue.Positions[0]["stopLoss"], (string)venue.Positions[0]["takeProfit"]));
    }

    [Fact]
    public async Task LeverageAndPositionModeAreChangedAtTheVenueWhileMarginModeIsRefused()
    {
        await warm.RefreshAsync(Btc, default);
        var position = new PositionKey(Context, Btc, PositionSide.Long);
        var leverage = adapter.GetAccountConfigurationCapabilities(position, TradingPositionMode.OneWay, AccountConfigurationOperation.SetLeverage);
        var raised = await adapter.DispatchAccountConfigurationAsync(new AccountConfigurationIntent(Key("L1"), leverage, 1, clock.MonotonicMilliseconds + 10000,
            clock.UtcNow, AccountConfigurationOperation.SetLeverage, requestedLeverage: 20m), () => ExecutionError.None, default);
        Assert.Equal((ReceiptStatus.Accepted, 20m), (raised.Status, venue.Leverage));

        // Here the position-mode intent passes 1 instead of the refreshed revision used in the
        // BingX test.
        await warm.RefreshAsync(Btc, default, true);
        var mode = await adapter.RefreshAccountConfigurationCapabilitiesAsync(position, TradingPositionMode.OneWay, AccountConfigurationOperation.SetPositionMode, default);
        var switched = await adapter.DispatchAccountConfigurationAsync(new AccountConfigurationIntent(Key("P1"), mode, 1, clock.MonotonicMilliseconds + 10000,
            clock.UtcNow, AccountConfigurationOperation.SetPositionMode, requestedPositionMode: TradingPositionMode.Hedge), () => ExecutionError.None, default);
        Assert.Equal((ReceiptStatus.Accepted, 3), (switched.Status, venue.Mode));
        // The margin-mode refusal comes from the synchronous capability lookup rather than from a
        // refresh.
        Assert.Throws<NotSupportedException>(() => adapter.GetAccountConfigurationCapabilities(position, TradingPositionMode.OneWay, AccountConfigurationOperation.SetMarginMode));
    }

    [Fact]
    public async Task ClosedTradeEvidenceReplaysTheFillsAndReadsTheVenuePnl()
    {
        await warm.RefreshAsync(Btc, default);
        // The window opens a second before the entry, so the opening fill falls inside it.
        var start = DateTimeOffset.UtcNow.AddSeconds(-1);
        var opened = await Send(Entry("M1", ExecutionPrimitive.Market, 0.5m, 100m));
        venue.Mark = 110m;
        var closed = await Send(new ExecutionCommand(Key("X1"), Key("X1"), 1, ExecutionPrimitive.CloseMarket, PositionSide.Short, 0.5m, 110m, clock.UtcNow.AddMinutes(1),
            reduction: new PositionReduction(new PositionKey(Context, Btc, PositionSide.Long), 1, 0.5m, 1, clock.MonotonicMilliseconds + 5000, TradingPositionMode.OneWay, 1m, 0.001m, 0.1m)));
        // After a 5 ms pause the window ends at the current time, after both fills.
        await Task.Delay(5);
        // "0" is the position-side string passed for one-way mode on this venue.
        var capture = new NativeDealCapture(new PositionKey(Context, Btc, PositionSide.Long), 1, "cycle-1", 1, TradingPositionMode.OneWay, "0", start, DateTimeOffset.UtcNow,
            clock.MonotonicMilliseconds + 15000, new[] { new NativeDealOrder(Key("M1"), opened.NativeOrderId, null, 0.5m) }, new[] { new NativeDealOrder(Key("X1"), closed.NativeOrderId, null, 0.5m) });
        using var source = adapter.CreateDealEvidenceSource(warm, "uid-1", _ => true);
        var evidence = await source.ReadCycleInBackgroundAsync(capture, default);
        // This venue reports ReadyToFinish where BingX reports CoverageComplete.
        Assert.Equal((NativeDealPendingReason.None, true, 0.5m, 0.5m), (evidence.PendingReason, evidence.ReadyToFinish, evidence.OpenedQuantity, evidence.ClosedQuantity));
        Assert.Equal((100m, 110m), (evidence.EntryVwap, evidence.ExitVwap));
        // With no fee booked, the native net equals the replayed gross of 5.0, in USDT.
        Assert.Equal((5.0m, 5.0m, "USDT"), (evidence.ClosedResult.NativeNet, evidence.ClosedResult.Gross, evidence.ClosedResult.Currency));
    }

    [Fact]
    public async Task ReadinessReadsBalancePositionsAndOpenOrders()
    {
        await warm.RefreshAsync(Btc, default);
        await Send(Entry("M1", ExecutionPrimitive.Market, 0.5m, 100m));
        var resting = await Send(Entry("E1", ExecutionPrimitive.Limit, 0.5m, 90m));
        var facts = await warm.RefreshAsync(Btc, default, true);
        // 990.5 = 1000 − 5 (0.5 at 100 over 10x) − 4.5 (the resting 0.5 at 90 over 10x), with no
        // fee.
        Assert.Equal((990.5m, 10m, TradingPositionMode.OneWay), (facts.AvailableMargin, facts.Leverage, facts.PositionMode));
        Assert.Equal(0.5m, warm.PositionQuantities(Btc)[new PositionKey(Context, Btc, PositionSide.Long)]);
        // The forced refresh also stored an account observation under Context and 1 with the same
        // margin.
        Assert.True(warm.TryGetAccountObservation(Context, 1, out var account));
        Assert.Equal(990.5m, account.AvailableMargin);
        var inventory = await warm.RefreshInventoryAsync(default);
        // Only the resting limit is open; the market order has filled.
        Assert.Equal(resting.NativeOrderId, Assert.Single(inventory.Orders).NativeOrderId);
        // The terminal's passive account view reads the same venue state through its own reads.
        var passive = await warm.RefreshAccountInBackgroundAsync(Btc, default);
        // The passive read sees the same margin and a single leg of 0.5 entered at 100.
        Assert.Equal((990.5m, 0.5m, 100m), (passive.Account.AvailableMargin, Assert.Single(passive.Positions.Legs).Quantity, passive.Positions.Legs[0].ActualEntryPrice));
    }

    [Fact]
    public async Task PrivateStreamEventsBecomeOrderFactsAndMarkReadinessStale()
    {
        await warm.RefreshAsync(Btc, default);
        // The session signs with the key and secret and takes its timestamps from the warm
        // service's verified clock.
        using var session = new BybitNativeSession(BybitVenue.Key, BybitVenue.Secret, () => warm.VerifiedClock.Timestamp, clock);
        var facts = new List<ExecutionEvent>();
        adapter.EventReceived += fact => { lock (facts) facts.Add(fact); };
        // Each frame goes to the warm service first and then to the adapter.
        session.JsonReceived += json => { warm.ObservePrivateJson(json, 1); adapter.ReceivePrivateJson(json, 1); };
        await session.ConnectAsync(false, default);
        // Ready right after connecting, with no wait on the venue's client count as in the BingX
        // test.
        Assert.True(session.IsReady);

        var placed = await Send(Entry("M1", ExecutionPrimitive.Market, 0.5m, 100m));
        // The assertions below expect the acknowledgement and the 0.5 cumulative observation to
        // have arrived by the time a Fill is seen.
        await Until(() => { lock (facts) return facts.Any(fact => fact.Kind == ExecutionEventKind.Fill); });
        lock (facts)
        {
            Assert.All(facts, fact => Assert.Equal((Key("M1"), placed.NativeOrderId), (fact.Target, fact.NativeOrderId)));
            Assert.Contains(facts, fact => fact.Kind == ExecutionEventKind.CumulativeFillObservation && fact.CumulativeFilled == 0.5m);
            Assert.Contains(facts, fact => fact.Kind == ExecutionEventKind.Acknowledged);
        }
        // After the private frames, the warm facts for Btc are gone and entry readiness reports
        // unavailable.
        Assert.False(warm.TryGetFacts(Btc, out _));
        Assert.True(warm.EntryReadinessUnavailable(Btc));
    }

    /// <summary>
    /// Checks up to 100 times, 50 ms apart, about five seconds in all; the final assert fails the
    /// test if the condition never held, and also catches it turning true during the last delay.
    /// </summary>
    internal static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    /// <summary>
    /// The warm service goes first, then the client it uses, then the venue.
    /// </summary>
    public void Dispose() { warm.Dispose(); client.Dispose(); venue.Dispose(); }
}
