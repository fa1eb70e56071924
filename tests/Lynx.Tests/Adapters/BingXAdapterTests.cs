using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.BingX;
using Lynx.TradingAdapters.Native;
using Xunit;

namespace Lynx.Tests.Adapters;

/// <summary>
/// The BingX owner as the terminal builds it (BingXSession.14): one warm service and one adapter on
/// one signed transport, the adapter ready while the warm clock is, against the local venue.
/// </summary>
[Collection("Venue")]
public sealed class BingXAdapterTests : IDisposable
{
    static readonly VenueKey Venue = new("BINGX", ExchangeEnvironment.Mainnet);
    static readonly InstrumentKey Btc = new(Venue, "LINEAR", BingXVenue.Symbol);
    static readonly TradingContext Context = new(new ConnectionId(Venue, "main"), TradingMode.Real);
    readonly BingXVenue venue = new();
    readonly RealClock clock = new();
    readonly HttpClient client;
    readonly NativeQuotaScheduler scheduler;
    readonly BingXWarmService warm;
    readonly BingXContractAdapter adapter;

    public BingXAdapterTests()
    {
        client = venue.Client();
        scheduler = new NativeQuotaScheduler(clock);
        var http = Transport(BingXVenue.Secret);
        warm = new BingXWarmService(Context, 1, http, clock, scheduler, "uid-1", () => true, () => true, () => true);
        adapter = Adapter(http);
        warm.BindAdapter(adapter);
    }

    BingXNativeHttp Transport(string secret) => new(client, BingXNativeHttp.VenueOrigin(false), BingXVenue.Key, secret);
    BingXContractAdapter Adapter(BingXNativeHttp http) => new(Context, 1, http, clock, scheduler, () => warm.VerifiedClock.Ready,
        () => warm.VerifiedClock.Timestamp, warm.ObservedPositionMode, null, "uid-1");

    static OrderKey Key(string id) => new(Context, Btc, id);
    Task<DispatchReceipt> Send(ExecutionCommand command, string nativeTarget = null, BingXContractAdapter through = null) =>
        (through ?? adapter).DispatchAsync(command, nativeTarget, () => ExecutionError.None, default);
    ExecutionCommand Entry(string id, ExecutionPrimitive primitive, decimal quantity, decimal price, LimitExecutionPolicy policy = LimitExecutionPolicy.Gtc) =>
        new(Key(id), Key(id), 1, primitive, PositionSide.Long, quantity, price, clock.UtcNow.AddMinutes(1), limitExecutionPolicy: policy);

    [Fact]
    public async Task LimitEntryIsPlacedAndCancelledAtTheVenue()
    {
        await warm.RefreshAsync(Btc, default);
        var placed = await Send(Entry("E1", ExecutionPrimitive.Limit, 0.5m, 90m, LimitExecutionPolicy.PostOnly));
        Assert.Equal(ReceiptStatus.Accepted, placed.Status);
        var order = Assert.Single(venue.Orders);
        Assert.Equal((placed.NativeOrderId, "90", "BUY", "BOTH", "PostOnly"),
            ((string)order["orderId"], (string)order["price"], (string)order["side"], (string)order["positionSide"], (string)order["timeInForce"]));

        var cancelled = await Send(new ExecutionCommand(Key("C1"), Key("E1"), 1, ExecutionPrimitive.Cancel, PositionSide.Long, 0m, 0m, clock.UtcNow.AddMinutes(1)), placed.NativeOrderId);
        Assert.Equal((ReceiptStatus.Accepted, "CANCELLED", 1000m), (cancelled.Status, (string)order["status"], venue.Available));
        var query = await adapter.QueryOrderAsync(Key("E1"), 1, default);
        Assert.Contains(query, fact => fact.Kind == ExecutionEventKind.Cancelled);
    }

    [Fact]
    public async Task VenueRejectionsBecomeRejectedReceiptsWithTheirReason()
    {
        await warm.RefreshAsync(Btc, default);
        var poor = await Send(Entry("E1", ExecutionPrimitive.Limit, 99m, 200m));
        Assert.Equal((ReceiptStatus.Rejected, ExecutionError.NativeRejected, "BingX code 101204"), (poor.Status, poor.Error, poor.Reason));

        var unsigned = await Send(Entry("E2", ExecutionPrimitive.Limit, 0.5m, 90m), through: Adapter(Transport("other-secret")));
        Assert.Equal((ReceiptStatus.Rejected, ExecutionError.NativeRejected, "BingX code 100001"), (unsigned.Status, unsigned.Error, unsigned.Reason));
        Assert.Empty(venue.Orders);
    }

    public void Dispose() { warm.Dispose(); client.Dispose(); venue.Dispose(); }
}
