/*
 * Tests a native venue adapter through TestVenue, which records each request as a line in Sent and
 * answers with the reply queued before the call. Command dispatch maps answers to receipts:
 * accepted, rejected on a nonzero code, unknown on a transport error, and not sent when the last
 * authorize callback refuses. Protection orders are placed and read back. A leverage write is
 * refused once the limits its capabilities came from have moved on. Private stream rows resolve by
 * client order id, and a malformed row demands recovery and blocks writes. The clock, scheduler
 * and readiness flag are fields, created fresh for each test.
 */
using System.Net;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.Native;
using Xunit;

namespace Lynx.Tests.Native;

public class NativeAdapterBaseTests
{
    /// <summary>
    /// Time moves only when a test advances this clock, so expiries and quota windows are
    /// deterministic.
    /// </summary>
    readonly ManualClock clock = new();
    readonly TestVenue venue;
    /// <summary>
    /// The venue reads this flag through a lambda at each check; the shown tests leave it true.
    /// </summary>
    bool ready = true;

    public NativeAdapterBaseTests() => venue = new TestVenue(clock, new NativeQuotaScheduler(clock), () => ready);

    /// <summary>
    /// Dispatches a long limit for 0.5 at 60000, using the key as both command id and target, with
    /// a one-minute expiry. When no authorize callback is given, one that allows the send is used.
    /// </summary>
    async Task<DispatchReceipt> OpenAsync(OrderKey entry, Func<ExecutionError> authorize = null) =>
        await venue.DispatchAsync(new ExecutionCommand(entry, entry, 1, ExecutionPrimitive.Limit, PositionSide.Long, 0.5m, 60000m,
            clock.UtcNow.AddMinutes(1)), null, authorize ?? (() => ExecutionError.None), default);

    [Fact]
    public async Task CommandsBecomeVenueCallsAndAnswersBecomeReceipts()
    {
        var entry = Native.Key("E1");
        venue.Reply("{\"code\":0,\"data\":{\"orderId\":\"N1\",\"clientOrderId\":\"{client}\",\"symbol\":\"BTC-USDT\"}}");
        var accepted = await OpenAsync(entry);
        Assert.Equal((ReceiptStatus.Accepted, "N1"), (accepted.Status, accepted.NativeOrderId));
        Assert.True(venue.TryGetNativeClientOrderId(entry, out var client));
        // Sent lines take the form primitive plus identifier. For a limit this is the generated
        // client order id, which TryGetNativeClientOrderId returns for the entry key.
        Assert.Equal("Limit " + client, venue.Sent[0]);

        var cancel = new ExecutionCommand(Native.Key("C1"), entry, 1, ExecutionPrimitive.Cancel, PositionSide.Long, 0m, 0m, clock.UtcNow.AddMinutes(1));
        // A nonzero code in a well-formed answer is a definite refusal from the venue, so the
        // cancel is Rejected with NativeRejected.
        venue.Reply("{\"code\":109400,\"msg\":\"order not exist\"}");
        var rejected = await venue.DispatchAsync(cancel, "N1", () => ExecutionError.None, default);
        Assert.Equal((ReceiptStatus.Rejected, ExecutionError.NativeRejected), (rejected.Status, rejected.Error));
        Assert.Equal("Cancel N1", venue.Sent[1]);

        var change = new LimitAmendment(Native.Key("A1"), entry, Native.Key("X1"), Native.Key("R1"), "N1", AmendRoute.NativeAtomic,
            ExecutionOrderOrigin.TerminalCommand, ObservedOrderKind.Limit, ObservedOrderRole.Entry, 0.5m, 60000m, 0m, 0.5m, 59000m);
        var amend = new ExecutionCommand(change.Id, entry, 1, ExecutionPrimitive.AmendLimit, PositionSide.Long, 0.5m, 59000m, clock.UtcNow.AddMinutes(1),
            basis: new PreparationBasis(5m, TradingPositionMode.OneWay, 0.001m, 0.1m, 1m), amend: change);
        // A 502 after the request left means the venue may or may not have applied the amend. The
        // receipt is therefore Unknown with TransportAmbiguous, not Rejected.
        venue.Reply("upstream busy", HttpStatusCode.BadGateway);
        var unknown = await venue.DispatchAsync(amend, "N1", () => ExecutionError.None, default);
        Assert.Equal((ReceiptStatus.Unknown, ExecutionError.TransportAmbiguous), (unknown.Status, unknown.Error));
        Assert.Equal("AmendLimit N1", venue.Sent[2]);

        // Refused in the last callback before the request leaves: nothing reaches the venue.
        var refused = await OpenAsync(Native.Key("E2"), () => ExecutionError.PositionChanged);
        Assert.Equal((ReceiptStatus.NotSent, ExecutionError.PositionChanged), (refused.Status, refused.Error));
        // The refused open added no line, so the count stays at the three earlier requests.
        Assert.Equal(3, venue.Sent.Count);
    }

    [Fact]
    public async Task ProtectionIsPlacedAndReadBackThroughTheVenue()
    {
        var intent = new PositionProtectionIntent(Native.Key("P1"), new PositionKey(Native.Context, Native.Btc, PositionSide.Long), 1, 1, 0.5m,
            TradingPositionMode.OneWay, PositionProtectionRole.StopLoss, PositionProtectionAction.Set, 58000m, ProtectionTriggerBasis.Mark, null,
            clock.MonotonicMilliseconds + 10000, clock.UtcNow, null, 0.1m, 0.001m, PositionProtectionRoute.NativeConditionalCreate,
            PositionProtectionCoverage.FixedQuantity, ReductionGuarantee.NativeReduceOnly);
        // The protection answer nests the id one level deeper, under order.
        venue.Reply("{\"code\":0,\"data\":{\"order\":{\"orderId\":\"S7\"}}}");
        var receipt = await venue.DispatchProtectionAsync(intent, () => ExecutionError.None, default);
        Assert.Equal((ReceiptStatus.Accepted, "S7"), (receipt.Status, receipt.NativeOrderId));
        Assert.Equal("protection Set StopLoss 58000", venue.Sent.Single());

        // ProtectionReceived fires once per query read, which the count of 2 after two queries
        // checks.
        var seen = new List<PositionProtectionEvidence>();
        venue.ProtectionReceived += seen.Add;
        venue.ProtectionSnapshot = NativeJson.Parse("{\"positions\":[],\"orders\":[{\"orderId\":\"S7\",\"status\":\"NEW\",\"stopPrice\":\"58000\",\"origQty\":\"0.5\",\"executedQty\":\"0\"}]}");
        var live = await venue.QueryProtectionAsync(intent, 1, default);
        Assert.Equal("S7", venue.ProtectionReadId);
        // The stop price 58000 and size 0.5 are read from the order row, whose stopPrice is 58000,
        // origQty 0.5 and executedQty 0.
        Assert.Equal((false, 58000m, 0.5m), (live.Removed, live.Trigger.Value, live.CoverageQuantity));
        venue.ProtectionSnapshot = NativeJson.Parse("{\"positions\":[],\"orders\":[{\"orderId\":\"S7\",\"status\":\"CANCELED\",\"stopPrice\":\"58000\",\"origQty\":\"0.5\",\"executedQty\":\"0\"}]}");
        // A CANCELED status on the same order reads back as Removed.
        Assert.True((await venue.QueryProtectionAsync(intent, 1, default)).Removed);
        Assert.Equal(2, seen.Count);
    }

    [Fact]
    public async Task LeverageIsWrittenOnlyWithTheLimitsItsCapabilitiesCameFrom()
    {
        // Builds preparation facts at the given revision, with every readiness facet valid for 15
        // s on both the wall and monotonic clocks.
        PreparationFacts Limits(long revision)
        {
            var facet = new ReadinessFacet(true, revision, clock.UtcNow.AddSeconds(15), clock.MonotonicMilliseconds + 15000);
            return new PreparationFacts(Native.Context, Native.Btc, 1, revision, true, true, true, facet, facet, facet, facet, facet, 1000m, 5m, TradingPositionMode.OneWay);
        }
        var leg = new PositionKey(Native.Context, Native.Btc, PositionSide.Long);
        venue.ObserveLimits(Limits(7));
        var capabilities = venue.GetAccountConfigurationCapabilities(leg, TradingPositionMode.OneWay);
        // The capabilities carry revision 7 from the limits they came from, with shared
        // per-instrument scope and the one-way binding BOTH.
        Assert.Equal((AccountConfigurationScope.InstrumentShared, "BOTH", 7L), (capabilities.Scope, capabilities.NativeBinding, capabilities.Revision));
        AccountConfigurationIntent Leverage(string id) => new(Native.Key(id), capabilities, 1, clock.MonotonicMilliseconds + 10000, clock.UtcNow,
            AccountConfigurationOperation.SetLeverage, 10m);

        venue.Reply("{\"code\":0,\"data\":{\"leverage\":10,\"symbol\":\"BTC-USDT\"}}");
        var written = await venue.DispatchAccountConfigurationAsync(Leverage("L1"), () => ExecutionError.None, default);
        Assert.Equal(ReceiptStatus.Accepted, written.Status);
        Assert.Equal("configuration SetLeverage 10", venue.Sent.Single());

        // Revision 8 replaces the limits that capabilities were built from. The second write is
        // therefore NotSent with Expired, and Sent still holds one line.
        venue.ObserveLimits(Limits(8));
        var stale = await venue.DispatchAccountConfigurationAsync(Leverage("L2"), () => ExecutionError.None, default);
        Assert.Equal((ReceiptStatus.NotSent, ExecutionError.Expired), (stale.Status, stale.Error));
        Assert.Single(venue.Sent);
    }

    [Fact]
    public async Task StreamAndQueryRowsResolveToTheirCommandAndAGapStopsWrites()
    {
        var entry = Native.Key("E1");
        venue.Reply("{\"code\":0,\"data\":{\"orderId\":\"N1\",\"clientOrderId\":\"{client}\",\"symbol\":\"BTC-USDT\"}}");
        await OpenAsync(entry);
        venue.TryGetNativeClientOrderId(entry, out var client);
        var facts = new List<ExecutionEvent>();
        venue.EventReceived += facts.Add;

        // The first row matches the entry by native id and client id and yields one fill event of
        // 0.2. The second row's client id belongs to no command here, so it produces no event.
        venue.RoutePrivateEvent("{\"o\":{\"i\":\"N1\",\"c\":\"" + client + "\",\"s\":\"BTC-USDT\",\"z\":\"0.2\",\"T\":1700000000100}}");
        venue.RoutePrivateEvent("{\"o\":{\"i\":\"N9\",\"c\":\"someone-else\",\"s\":\"BTC-USDT\",\"z\":\"1\",\"T\":1700000000100}}");
        Assert.Equal((entry, 0.2m), (facts.Single().Target, facts.Single().CumulativeFilled));

        venue.Reply("{\"data\":{\"orderId\":\"N1\",\"clientOrderId\":\"{client}\",\"symbol\":\"BTC-USDT\",\"status\":\"CANCELED\",\"executedQty\":\"0.2\",\"updateTime\":\"1700000000500\"}}");
        // The final-cancellation read is sent as read N1, and its executedQty of 0.2 becomes the
        // cumulative fill.
        var final = await venue.QueryFinalCancellationAsync(entry, 1, default);
        Assert.Equal(("read N1", 0.2m), (venue.Sent[1], final.CumulativeFilled));

        int recoveries = 0;
        venue.RecoveryNeeded += () => recoveries++;
        // The fill quantity cannot be parsed. This sets RecoveryRequired and raises RecoveryNeeded
        // exactly once.
        venue.RoutePrivateEvent("{\"o\":{\"i\":\"N1\",\"c\":\"" + client + "\",\"s\":\"BTC-USDT\",\"z\":\"broken\"}}");
        Assert.True(venue.RecoveryRequired);
        Assert.Equal(1, recoveries);
        // While recovery is required, a new open is NotSent with NotReady and nothing is added to
        // Sent.
        var blocked = await OpenAsync(Native.Key("E3"));
        Assert.Equal((ReceiptStatus.NotSent, ExecutionError.NotReady), (blocked.Status, blocked.Error));
        Assert.Equal(2, venue.Sent.Count);
    }
}
