/*
 * Covers changes to a resting limit order and what a restart restores. On the paper exchange a
 * price move is a native in-place amend: it is reconciled against the exchange's observed order,
 * and the order can then be cancelled. A restart restores orders, protection and strategies from
 * the journal, and restored items wait for fresh evidence. A venue double that swaps two
 * capability flags makes the same move run as cancel-and-replace.
 */
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;
using Xunit;

namespace Lynx.Tests.Execution;

public class OrderChangeTests
{
    [Fact]
    public async Task RestingLimitIsAmendedNativelyThenCancelled()
    {
        using var desk = new PaperDesk();
        desk.Quote(100m, 100.5m);
        var entry = await desk.EnterLimit("entry-1", 1m, 99m);

        // The paper exchange amends in place; a cancel-replace route is refused before any send.
        var replace = desk.App.PrepareMove(desk.Scope, "replace-1", desk.Order(entry.Target), 98.5m, 30000, route: AmendRoute.CancelReplace);
        Assert.False(replace.Prepared);
        // With no route given, the preparation is expected to choose NativeAtomic.
        var move = desk.App.PrepareMove(desk.Scope, "move-1", desk.Order(entry.Target), 98.5m, 30000);
        Assert.Equal(ExecutionError.None, move.Error);
        Assert.Equal(AmendRoute.NativeAtomic, move.Command!.Amend.Route);
        var moved = await desk.App.SubmitAsync(move.Command);
        Assert.True(moved.Status == ReceiptStatus.Accepted, moved.Error + " " + moved.Reason);
        // The quote refreshes the exchange view that Observed reads. Reconciling against it should
        // mark the amend Accepted and set the tracked native price to 98.5.
        desk.Quote(100m, 100.5m);
        Assert.Equal(98.5m, desk.Observed(entry.Target).Price);
        Assert.True(desk.App.ReconcileAmend(move.Command.Id, desk.Observed(entry.Target)));
        Assert.Equal(AmendStatus.Accepted, desk.App.Snapshot().Commands.Single(c => c.Command.Id.Equals(move.Command.Id)).AmendStatus);
        Assert.Equal(98.5m, desk.Order(entry.Target).NativePrice);

        var cancel = desk.App.PrepareCancel(desk.Scope, "cancel-1", desk.Order(entry.Target), 30000);
        Assert.Equal(ExecutionError.None, cancel.Error);
        Assert.Equal(ReceiptStatus.Accepted, (await desk.App.SubmitAsync(cancel.Command!)).Status);
        Assert.Equal(OrderLifecycle.Cancelled, desk.Order(entry.Target).Lifecycle);
        // A crossing quote no longer fills the cancelled order.
        desk.Quote(97m, 97.5m);
        Assert.Equal(0m, desk.Order(entry.Target).Filled);
        // The journal holding the in-place amend opens again at the next start.
        desk.Restart();
        // The cancelled order is still listed after the restart.
        Assert.Contains(desk.App.Snapshot().Orders, o => o.Target.Equals(entry.Target));
    }

    [Fact]
    public async Task RestartRebuildsOrdersFromTheJournal()
    {
        using var desk = new PaperDesk();
        desk.Quote(100m, 100.5m);
        // At the ask of 100.5 this entry fills, while the one at 95 keeps resting.
        var filled = await desk.EnterLimit("filled", 1m, 100.5m);
        var resting = await desk.EnterLimit("resting", 1m, 95m);
        Assert.Equal(OrderLifecycle.Filled, desk.Order(filled.Target).Lifecycle);

        desk.Restart();
        var orders = desk.App.Snapshot().Orders;
        Assert.Contains(orders, o => o.Target.Equals(filled.Target));
        Assert.Contains(orders, o => o.Target.Equals(resting.Target));
        // Restored accepted orders wait for fresh evidence, and a resubmitted id is never resent.
        Assert.True(desk.Order(resting.Target).RecoveryRequired);
        // Resubmitting the restored command returns Accepted, yet the exchange still reports only
        // the two original orders.
        var again = await desk.App.SubmitAsync(resting);
        Assert.Equal(ReceiptStatus.Accepted, again.Status);
        Assert.Equal(2, desk.Last!.Orders.Orders.Count);
    }

    [Fact]
    public async Task RestartRebuildsProtectionAndStrategies()
    {
        using var desk = new PaperDesk();
        desk.Quote(100m, 100.5m);
        await desk.EnterLimit("entry-1", 1m, 100.5m);
        desk.Quote(100m, 100.5m);
        // Sets a stop at 95 on the one-unit long filled above.
        var stop = desk.App.PrepareProtection(desk.Scope, "sl", desk.LongPosition, PositionProtectionRole.StopLoss, PositionProtectionAction.Set, 95m, ProtectionTriggerBasis.Last, 30000).Intent!;
        Assert.Equal(ReceiptStatus.Accepted, (await desk.App.SubmitProtectionAsync(stop)).Status);
        desk.Quote(100m, 100.5m);
        // Starts a trailing dynamic-exit strategy against the desk's observed long position and
        // the stop's observed identity.
        var settings = new StrategySettings(StrategyKind.DynamicExit, trailing: true, cadenceMilliseconds: 100);
        Assert.Equal(ExecutionError.None, desk.App.StartPositionStrategy(desk.Scope, "exit-1",
            desk.Last!.StrategyPositions.Single(p => p.Target.Equals(desk.LongPosition)), settings,
            desk.Last.Protection.Observations.Single().Identity).Error);

        desk.Restart();
        // After the restart the stop's receipt is still Accepted, and its evidence keeps the
        // trigger of 95.
        var protection = desk.App.SnapshotProtection().Single(v => v.Intent.Id.Equals(stop.Id));
        Assert.Equal(ReceiptStatus.Accepted, protection.Receipt.Status);
        Assert.Equal(95m, protection.Evidence.Trigger);
        // A restored strategy waits for fresh evidence before it plans again.
        var strategy = desk.App.SnapshotStrategies().Single();
        Assert.Equal("exit-1", strategy.StrategyId);
        Assert.NotEqual(StrategyPhase.Active, strategy.Record.Phase);
        desk.Quote(100m, 100.5m);
        // The quote just before gives the restored strategy the fresh evidence it needs to become
        // Active again.
        var resumed = desk.App.ResumeStrategy(desk.Scope, "exit-1");
        Assert.True(resumed.Error == ExecutionError.None, resumed.Error + " " + strategy.Record.Phase);
        Assert.Equal(StrategyPhase.Active, resumed.View!.Record.Phase);
        // The restored stop stays Stale, and moves on the exchange's fresh observation of it.
        var move = desk.App.PrepareProtection(desk.Scope, "sl-move", desk.LongPosition, PositionProtectionRole.StopLoss, PositionProtectionAction.Change, 96m,
            ProtectionTriggerBasis.Last, 30000, desk.Last!.Protection.Observations.Single().Identity);
        Assert.Equal(ExecutionError.None, move.Error);
        Assert.Equal(ReceiptStatus.Accepted, (await desk.App.SubmitProtectionAsync(move.Intent!)).Status);
        desk.Quote(100m, 100.5m);
        // The quote after the submission lets the exchange's observation show the new trigger of
        // 96.
        Assert.Equal(96m, desk.Last!.Protection.Observations.Single().Trigger);
    }

    /// <summary>
    /// A venue that replaces a limit by cancel and new order instead of amending it in place; its
    /// orders and events are the paper exchange's.
    /// </summary>
    sealed class CancelReplaceVenue : IExecutionTransport, IPaperExecutionRecoveryGuard
    {
        readonly PaperDesk desk;
        public CancelReplaceVenue(PaperDesk desk) { this.desk = desk; }
        PaperExecutionTransport paper => desk.Transport;
        public TradingContext Context => paper.Context;
        public ExecutionCapabilities GetCapabilities(InstrumentKey instrument)
        {
            // Copies every paper capability except two flags, which are replaced by false and
            // true. The test below expects that to make PrepareMove choose CancelReplace.
            var c = paper.GetCapabilities(instrument);
            return new ExecutionCapabilities(c.Limit, c.Cancel, c.CancelByClientId, c.QuantityStep, c.PriceTick, c.MinimumQuantity,
                c.MinimumNotional, c.MaximumNotional, c.AttachedProtection, c.ProtectionBases, c.Market, c.CloseMarket, c.CloseLimit,
                c.ReductionGuarantee, c.HedgeReduction, c.MinimumCloseQuantity, c.MinimumCloseNotional, false, true,
                c.FinalCancellationQuantity, c.AmendExternal, c.AmendReducing, c.AmendProtection, c.AmendAttachedProtection, c.PostOnlyLimit);
        }
        /// <summary>
        /// Orders still go to the paper exchange, and checks of restored commands are handed to it
        /// as well.
        /// </summary>
        public Task<DispatchReceipt> DispatchAsync(ExecutionCommand command, string nativeTargetId, Func<ExecutionError> authorizeWrite, CancellationToken cancellation) =>
            paper.DispatchAsync(command, nativeTargetId, authorizeWrite, cancellation);
        public void CheckRestoredCommands(IReadOnlyList<ExecutionCommand> commands) => paper.CheckRestoredCommands(commands);
    }

    [Fact]
    public async Task RestingLimitIsMovedByCancelAndReplace()
    {
        using var desk = new PaperDesk();
        desk.App.Dispose();
        desk.Open(new PaperAccountSettings(10000m, 10m, 0.02m, 0.055m, TradingPositionMode.OneWay, 50000m), new CancelReplaceVenue(desk));
        desk.Quote(100m, 100.5m);
        var entry = await desk.EnterLimit("entry-1", 1m, 99m);
        var move = desk.App.PrepareMove(desk.Scope, "move-1", desk.Order(entry.Target), 98.5m, 30000);
        Assert.Equal(ExecutionError.None, move.Error);
        Assert.Equal(AmendRoute.CancelReplace, move.Command!.Amend.Route);
        var receipt = await desk.App.SubmitAsync(move.Command);
        Assert.True(receipt.Status == ReceiptStatus.Accepted, receipt.Status + " " + receipt.Error + " " + receipt.Reason);
        // The move cancels the original order and places a replacement at 98.5, which the crossing
        // quote then fills.
        Assert.Equal(OrderLifecycle.Cancelled, desk.Order(entry.Target).Lifecycle);
        var replacement = desk.Order(move.Command.Amend.ReplacementOrderId);
        Assert.Equal(98.5m, replacement.Price);
        desk.Quote(97m, 97.5m);
        Assert.Equal(OrderLifecycle.Filled, desk.Order(replacement.Target).Lifecycle);
    }
}
