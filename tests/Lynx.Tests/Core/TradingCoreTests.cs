/*
 * Exercises six parts of the trading core: the intent journal keeping unresolved intents across
 * reopening, the command router's lease check, and the account store's per-context freshness. It
 * also covers the batch plan's digest and verification, the dynamic exit strategy's planning, and
 * how fills and cashflows become closed trades. The shared venue, connection, real context and
 * BTCUSDT instrument feed the Snapshot and Long helpers, which build account snapshots with one
 * USDT balance and a long position.
 */
using Lynx.Trading;
using Xunit;

namespace Lynx.Tests.Core;

public class TradingCoreTests
{
    static readonly VenueKey Venue = new VenueKey("BINGX", ExchangeEnvironment.Mainnet);
    static readonly ConnectionId Connection = new ConnectionId(Venue, "main");
    static readonly TradingContext Real = new TradingContext(Connection, TradingMode.Real);
    static readonly InstrumentKey Btc = new InstrumentKey(Venue, "LINEAR", "BTCUSDT");

    static TradingAccountSnapshot Snapshot(long revision, double observedAt, AccountPosition[] positions, params AccountOrder[] orders) =>
        new TradingAccountSnapshot(Real, revision, observedAt, AccountSnapshotCoverage.RestAccount,
            new[] { new AccountBalance("USDT", 1000m, 1000m, 900m) }, positions, orders);

    /// <summary>
    /// Builds a long BTCUSDT position with exchange id P1, with an optional stop and an optional
    /// take-profit.
    /// </summary>
    static AccountPosition Long(decimal? stop = null, decimal? take = null) =>
        new AccountPosition(new PositionKey(Real, Btc, PositionSide.Long), "P1", 2m, 100m, 0m, stop, take);

    /// <summary>
    /// Adapter double that supports only MarketEntry and confirms each command it executes. It
    /// counts calls, so a test can show that a stale command never reached it.
    /// </summary>
    sealed class FakeAdapter : ITradingExecutionAdapter
    {
        public int Calls;
        public TradingContext Context => Real;
        public TradingCapabilities Capabilities { get; } = new TradingCapabilities(new[] { TradingCommandKind.MarketEntry });
        public bool Supports(TradingCommandKind command) => Capabilities.Supports(command);
        public Task<TradingCommandResult> ExecuteAsync(TradingCommand command, CancellationToken cancellation)
        {
            Calls++;
            return Task.FromResult(new TradingCommandResult(command.Intent, TradingCommandOutcome.Confirmed, "filled"));
        }
    }

    [Fact]
    public void IntentJournalKeepsAnUnknownIntentPendingAcrossRestart()
    {
        string directory = Path.Combine(Path.GetTempPath(), "lynx-core-" + Guid.NewGuid().ToString("N")), path = Path.Combine(directory, "intents.tsv");
        using (var journal = new TradingIntentJournal(path))
        {
            Assert.True(journal.TryReserve("A1", "BTCUSDT", "T1", (101.5m, 2m)));
            // While A1 is open, a second reservation on the same symbol is refused. Completing A1
            // as Unknown must leave it pending.
            Assert.False(journal.TryReserve("A2", "BTCUSDT"));
            journal.Complete("A1", "BTCUSDT", TradingCommandOutcome.Unknown);
        }
        using (var journal = new TradingIntentJournal(path))
        {
            // Reopened from the same file, the Unknown intent is still unresolved, and its target
            // and amendment are intact.
            Assert.True(journal.HasUnresolved);
            Assert.Equal(new KeyValuePair<string, string>("A1", "BTCUSDT"), Assert.Single(journal.Pending()));
            Assert.Equal("T1", journal.Target("A1"));
            Assert.Equal((101.5m, 2m), journal.Amendment("A1"));
            // Completing under a different symbol throws. Only the matching completion resolves A1
            // and frees BTCUSDT for A2.
            Assert.Throws<InvalidOperationException>(() => journal.Complete("A1", "ETHUSDT", TradingCommandOutcome.Confirmed));
            journal.Complete("A1", "BTCUSDT", TradingCommandOutcome.Confirmed);
            Assert.True(journal.TryReserve("A2", "BTCUSDT"));
            journal.Complete("A2", "BTCUSDT", TradingCommandOutcome.Rejected);
        }
        using (var journal = new TradingIntentJournal(path))
            Assert.False(journal.HasUnresolved);
        // A hand-appended row with a pending status makes the next open throw IOException instead
        // of loading it.
        File.AppendAllText(path, "A3\tBTCUSDT\tPENDING");
        Assert.Throws<IOException>(() => new TradingIntentJournal(path));
        Directory.Delete(directory, true);
    }

    [Fact]
    public async Task RouterDispatchesOnTheLiveLeaseAndRefusesAStaleOne()
    {
        var registry = new ExchangeSessionRegistry();
        Assert.True(registry.TryRegister(Connection, out var lease));
        var router = new TradingCommandRouter(registry);
        var adapter = new FakeAdapter();
        router.Register(lease, adapter);
        var command = new TradingCommand(new OrderKey(Real, Btc, "C1"), TradingCommandKind.MarketEntry, PositionSide.Long, 1m);

        var result = await router.ExecuteAsync(router.Capture(command));
        Assert.Equal(TradingCommandOutcome.Confirmed, result.Outcome);
        // CloseMarket is outside the adapter's capabilities, so Capture throws before any
        // dispatch.
        Assert.Throws<NotSupportedException>(() => router.Capture(new TradingCommand(new OrderKey(Real, Btc, "C2"), TradingCommandKind.CloseMarket, PositionSide.Long)));

        // This command is captured on the live lease, which is then restarted. Executing it must
        // be rejected without reaching the adapter, so Calls stays at 1, and any new capture
        // throws.
        var captured = router.Capture(command);
        Assert.True(registry.TryRestart(lease, out _));
        result = await router.ExecuteAsync(captured);
        Assert.Equal(TradingCommandOutcome.Rejected, result.Outcome);
        Assert.Equal(1, adapter.Calls);
        Assert.Throws<InvalidOperationException>(() => router.Capture(command));
    }

    [Fact]
    public void AccountStoreReadsEachContextWithFreshness()
    {
        // The store reads the current time from this local, so the test can move time to check
        // freshness.
        double now = 100;
        var registry = new ExchangeSessionRegistry();
        Assert.True(registry.TryRegister(Connection, out var lease));
        registry.TryObserve(lease, new ConnectionObservation(true, false, true));
        var store = new TradingAccountStore(registry, () => now);
        var paper = new TradingContext(Connection, TradingMode.Emulation);

        Assert.True(store.Publish(lease, Snapshot(1, 99, new[] { Long() })));
        Assert.True(store.Publish(lease, new TradingAccountSnapshot(paper, 5, 99, AccountSnapshotCoverage.Observed,
            Array.Empty<AccountBalance>(), Array.Empty<AccountPosition>(), Array.Empty<AccountOrder>())));
        // Revision 1 is refused because it is already stored for the real context, and revision 2
        // observed at 101 is refused while the clock reads 100. The paper context keeps its own
        // revision 5 apart.
        Assert.False(store.Publish(lease, Snapshot(1, 99.5, Array.Empty<AccountPosition>())));
        Assert.False(store.Publish(lease, Snapshot(2, 101, Array.Empty<AccountPosition>())));

        // With the clock at 100 and the snapshot observed at 99, a read with 5 is fresh. At 105
        // the same read is not fresh, and after Invalidate it is stale even at 100.
        Assert.True(store.TryRead(Real, 5, out var snapshot, out bool fresh));
        Assert.True(fresh);
        Assert.Equal("P1", Assert.Single(snapshot.Positions).ExchangeId);
        Assert.Equal(900m, Assert.Single(snapshot.Balances).Available);
        Assert.True(store.TryRead(paper, 5, out snapshot, out _));
        Assert.Equal(5, snapshot.Revision);

        now = 105;
        store.TryRead(Real, 5, out _, out fresh);
        Assert.False(fresh);
        now = 100;
        store.Invalidate(lease, Real);
        store.TryRead(Real, 5, out _, out fresh);
        Assert.False(fresh);
        // After the restart the old lease can no longer publish, while the new lease starts over
        // and accepts revision 1.
        registry.TryRestart(lease, out var next);
        Assert.False(store.Publish(lease, Snapshot(3, 100, Array.Empty<AccountPosition>())));
        Assert.True(store.Publish(next, Snapshot(1, 100, Array.Empty<AccountPosition>())));
    }

    [Fact]
    public void BatchPlanVerifiesItsDigestAndKeepsReduceOrdersForLast()
    {
        // The exit differs from the entry in side, quantity, price and its last flag, and
        // IsReduceOrder follows that flag.
        var entry = new AccountOrder(Btc, "O1", "c1", "NEW", "BUY", 1m, 0m, 95m, "LIMIT", false);
        var exit = new AccountOrder(Btc, "O2", "c2", "NEW", "SELL", 2m, 0m, 120m, "LIMIT", true);
        var view = new TabAccountView(Real, Btc, Snapshot(7, 1, new[] { Long() }, entry, exit));
        var plan = new BatchPlan(view, true, TradingPositionMode.OneWay);
        // The digest repeats for equal inputs and changes with the boolean argument.
        Assert.Equal(plan.Digest, new BatchPlan(view, true, TradingPositionMode.OneWay).Digest);
        Assert.NotEqual(plan.Digest, new BatchPlan(view, false, TradingPositionMode.OneWay).Digest);
        Assert.False(BatchPlan.IsReduceOrder(entry));
        Assert.True(BatchPlan.IsReduceOrder(exit));

        var cancelled = new HashSet<string> { "O1" };
        var closed = new HashSet<string>();
        // Revision 8 without O1 passes, because O1 is in the cancelled set. A partial fill of the
        // exit, a missing position, or revision 6 (older than the plan's 7) each throw.
        plan.Verify(new TabAccountView(Real, Btc, Snapshot(8, 2, new[] { Long() }, exit)), cancelled, closed);
        var partlyFilled = new AccountOrder(Btc, "O2", "c2", "PARTIALLY_FILLED", "SELL", 2m, 1m, 120m, "LIMIT", true);
        Assert.Throws<InvalidOperationException>(() =>
            plan.Verify(new TabAccountView(Real, Btc, Snapshot(8, 2, new[] { Long() }, partlyFilled)), cancelled, closed));
        Assert.Throws<InvalidOperationException>(() =>
            plan.Verify(new TabAccountView(Real, Btc, Snapshot(8, 2, Array.Empty<AccountPosition>(), exit)), cancelled, closed));
        Assert.Throws<InvalidOperationException>(() =>
            plan.Verify(new TabAccountView(Real, Btc, Snapshot(6, 2, new[] { Long() }, exit)), cancelled, closed));
    }

    [Fact]
    public void DynamicExitTrailsTheStopAndDecaysTheTakeProfit()
    {
        var settings = new DynamicExitSettings(true, 5f, 2f, true, 60f, 2f, 600f);
        var strategy = new DynamicExitStrategy(Long(95m, 120m), settings, 1000, "run", positionMode: TradingPositionMode.OneWay);
        var snapshot = Snapshot(3, 1, new[] { Long(95m, 120m) });
        // 360 000 ms after the strategy's start time of 1000.
        long now = 1000 + 360_000;

        // At a price of 110 the plan raises the stop from 95 to 107.8, lowers the take-profit from
        // 120 to 111 and records 110 as the best price. The same inputs again give no plan.
        var plan = strategy.Plan(snapshot, true, "run", 110m, now, now);
        Assert.NotNull(plan);
        Assert.Equal(107.8m, plan.StopLoss);
        Assert.Equal(111m, plan.TakeProfit);
        Assert.False(plan.TakeProfitCrossed);
        Assert.Equal(110m, strategy.Best);
        Assert.Null(strategy.Plan(snapshot, true, "run", 110m, now, now));

        // A snapshot whose stop is 96 rather than the planned value yields no plan and moves the
        // strategy to ReviewRequired.
        Assert.Null(strategy.Plan(Snapshot(4, 1, new[] { Long(96m, 120m) }), true, "run", 111m, now + 1, now + 1));
        Assert.Equal(DynamicExitPhase.ReviewRequired, strategy.Phase);
    }

    [Fact]
    public void ClosedTradesReconcileFillsWithCashflows()
    {
        // Buying 2 at 100 and 1 at 130, then selling 3 at 120, is the first round trip. Buying 1
        // at 100 and selling 1 at 90 is the second.
        var fills = new[]
        {
            new AccountExecution(Real, Btc, "t1", "o1", "BUY", 1000, 100m, 2m, 0.1m, "USDT"),
            new AccountExecution(Real, Btc, "t2", "o2", "BUY", 2000, 130m, 1m, 0.1m, "USDT"),
            new AccountExecution(Real, Btc, "t3", "o3", "SELL", 3000, 120m, 3m, 0.1m, "USDT"),
            new AccountExecution(Real, Btc, "t4", "o4", "BUY", 4000, 100m, 1m, 0.1m, "USDT"),
            new AccountExecution(Real, Btc, "t5", "o5", "SELL", 5000, 90m, 1m, 0.1m, "USDT"),
        };
        var flows = new List<AccountCashFlow>
        {
            new AccountCashFlow(Real, "f1", "BTCUSDT", "t3", "REALIZED_PNL", "USDT", 3000, 30m),
            new AccountCashFlow(Real, "f2", "BTCUSDT", null, "FUNDING_FEE", "USDT", 2500, -0.5m),
            new AccountCashFlow(Real, "f3", "BTCUSDT", "t5", "REALIZED_PNL", "USDT", 5000, -10m),
        };
        // Adds a -0.1 trading fee flow for each fill, then removes the one for t5.
        foreach (var fill in fills)
            flows.Add(new AccountCashFlow(Real, "fee-" + fill.Id, "BTCUSDT", fill.Id, "TRADING_FEE", "USDT", fill.Time, -0.1m));
        flows.RemoveAll(f => f.Id == "fee-t5");

        // The first trade has gross 30 from t3's realised flow, funding -0.5 from the flow at 2500
        // and fees of 3 x -0.1. That gives net 30 - 0.5 - 0.3 = 29.2. The second trade lacks t5's
        // fee and is expected to be unverified.
        var closed = ClosedPositionAccounting.Build(Real, fills, flows, (from, to) => true, start => true, "USDT");
        Assert.Equal(2, closed.Count);
        Assert.True(closed[0].Verified);
        Assert.Equal(30m, closed[0].Gross);
        Assert.Equal(-0.5m, closed[0].Funding);
        Assert.Equal(29.2m, closed[0].Net);
        Assert.False(closed[1].Verified);

        // The lowercase filter "btc" keeps both rows, and Net counts only the confirmed 29.2. The
        // one confirmed trade is a gain, and InfiniteProfitFactor is expected true. With the last
        // flag true only one row remains.
        var history = ClosedTradeHistory.Create(Real, closed, 0, 10_000, "btc", false);
        Assert.Equal(2, history.Rows.Count);
        Assert.Equal(1, history.Confirmed);
        Assert.Equal(1, history.Unverified);
        Assert.Equal(29.2m, history.Net);
        Assert.True(history.InfiniteProfitFactor);
        Assert.Single(ClosedTradeHistory.Create(Real, closed, 0, 10_000, null, true).Rows);
    }
}
