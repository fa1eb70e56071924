/*
 * Checks the trading contract value types by building them from one bybit venue and its BTCUSDT
 * instrument, then asserting equality, acceptance or the exception a constructor or merge throws.
 * The checks cover key identity across mode and environment, command validation, association
 * merging and protection evidence matching.
 */
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Xunit;

namespace Lynx.Tests.Trading;

public class TradingContractTests
{
    static readonly VenueKey Venue = new VenueKey("bybit", ExchangeEnvironment.Mainnet);
    static readonly InstrumentKey Btc = new InstrumentKey(Venue, "linear", "BTCUSDT");
    static TradingContext Context(TradingMode mode) => new TradingContext(new ConnectionId(Venue, "main"), mode);

    [Fact]
    public void RealAndEmulationKeysNeverCollide()
    {
        // A venue named "bybit" equals one named "BYBIT", while a different environment alone
        // makes the keys unequal.
        Assert.Equal(Venue, new VenueKey("BYBIT", ExchangeEnvironment.Mainnet));
        Assert.NotEqual(Venue, new VenueKey("BYBIT", ExchangeEnvironment.Testnet));
        var real = new OrderKey(Context(TradingMode.Real), Btc, "A1");
        var paper = new OrderKey(Context(TradingMode.Emulation), Btc, "A1");
        // The same client id "A1" yields distinct order keys once the context mode differs.
        Assert.NotEqual(real, paper);
        // A bybit context does not accept an instrument whose venue is bingx.
        Assert.False(Context(TradingMode.Real).Accepts(new InstrumentKey(new VenueKey("bingx", ExchangeEnvironment.Mainnet), "linear", "BTCUSDT")));
        Assert.Throws<ArgumentOutOfRangeException>(() => new TradingContext(new ConnectionId(Venue, "main"), TradingMode.Unknown));
    }

    [Fact]
    public void ExecutionCommandAcceptsAGoodEntryAndRefusesABadOne()
    {
        var id = new OrderKey(Context(TradingMode.Real), Btc, "E1");
        var entry = new ExecutionCommand(id, id, 1, ExecutionPrimitive.Limit, PositionSide.Long, 0.5m, 60000m, DateTimeOffset.UtcNow.AddMinutes(1));
        Assert.True(entry.IsEntry);
        Assert.Equal(60000m, entry.LimitPrice);
        // Three refusals: an Unknown side, a Cancel carrying zero quantity and price, and a
        // PostOnly policy on a Market order.
        Assert.Throws<ArgumentException>(() => new ExecutionCommand(id, id, 1, ExecutionPrimitive.Limit, PositionSide.Unknown, 0.5m, 60000m, DateTimeOffset.UtcNow));
        Assert.Throws<ArgumentException>(() => new ExecutionCommand(id, id, 1, ExecutionPrimitive.Cancel, PositionSide.Long, 0m, 0m, DateTimeOffset.UtcNow));
        Assert.Throws<ArgumentException>(() => new ExecutionCommand(id, id, 1, ExecutionPrimitive.Market, PositionSide.Long, 1m, 1m, DateTimeOffset.UtcNow, limitExecutionPolicy: LimitExecutionPolicy.PostOnly));
    }

    [Fact]
    public void PositionAssociationMergesWildcardAndRefusesConflict()
    {
        var net = new PositionAssociation(PositionScope.Net);
        var longA = new PositionAssociation(PositionScope.Long, "A");
        // Net behaves as a wildcard, taking on Long and its "A"; two fixed, opposite scopes
        // conflict instead.
        Assert.Equal(longA, net.Merge(longA));
        Assert.Throws<InvalidOperationException>(() => longA.Merge(new PositionAssociation(PositionScope.Short)));
        Assert.Throws<ArgumentOutOfRangeException>(() => new PositionAssociation(PositionScope.Unknown));
    }
    [Fact]
    public void ProtectionEvidenceMatchesOnlyItsIntent()
    {
        var context = Context(TradingMode.Real);
        var id = new OrderKey(context, Btc, "SL1");
        var target = new PositionKey(context, Btc, PositionSide.Long);
        var created = DateTimeOffset.UtcNow;
        // The intent is a hedge-mode stop loss at a 58000 mark trigger, created at the captured
        // instant.
        var intent = new PositionProtectionIntent(id, target, 1, 1, 0.5m, TradingPositionMode.Hedge, PositionProtectionRole.StopLoss,
            PositionProtectionAction.Set, 58000m, ProtectionTriggerBasis.Mark, null, 5000, created, null, 0.1m, 0.001m,
            PositionProtectionRoute.NativeConditionalCreate);
        // Builds evidence that differs from the intent only in trigger, source time and whether
        // the leg is natively managed; it is received a second after creation.
        PositionProtectionEvidence Evidence(decimal trigger, DateTimeOffset? source, bool legManaged = true) => new PositionProtectionEvidence(id, target, 1, 1,
            PositionProtectionRole.StopLoss, TradingPositionMode.Hedge, "N1", 0.5m, trigger, ProtectionTriggerBasis.Mark, ReductionGuarantee.NativeLegClose,
            false, OrderEvidenceAuthority.AuthoritativePrivateEvent, source, created.AddSeconds(1), nativeLegManaged: legManaged);
        Assert.True(PositionProtectionEvidencePolicy.Matches(intent, Evidence(58000m, created.AddMilliseconds(10))));
        // A 57000 trigger, a source time before creation, or an unmanaged leg each breaks the
        // match that the first case makes.
        Assert.False(PositionProtectionEvidencePolicy.Matches(intent, Evidence(57000m, created.AddMilliseconds(10))));
        Assert.False(PositionProtectionEvidencePolicy.Matches(intent, Evidence(58000m, created.AddSeconds(-1))));
        Assert.False(PositionProtectionEvidencePolicy.Matches(intent, Evidence(58000m, created.AddMilliseconds(10), legManaged: false)));
    }
}
