/*
 * Tests strategies on a paper desk. A chase entry reprices toward the bid and is stopped, which
 * cancels the entry. A trailing dynamic exit raises the stop twice as the quote climbs. A decay
 * preset lowers the take-profit while the stop stays put. Each step is preceded by a clock advance
 * past the 100 ms cadence. Where protection exists, it is first re-proven with
 * RecoverProtectionAsync, because the quote before the step has moved the position revision.
 */
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;
using Xunit;

namespace Lynx.Tests.Execution;

public class StrategyTests
{
    [Fact]
    public async Task ChaseEntryRepricesThenStops()
    {
        using var desk = new PaperDesk();
        // The strategies still see ask 100.5 while the exchange has moved to 101.
        desk.Quote(100.6m, 101m, 100m, 100.5m);
        // The entry is a long limit for 1 at 100.5, which is the ask the strategies see, not the
        // exchange's 101.
        var entry = desk.App.PrepareLimit(desk.Scope, "chase-entry", PositionSide.Long, 1m, 100.5m, 30000, TradingPositionMode.OneWay);
        Assert.Equal(ExecutionError.None, entry.Error);
        // Cadence is 100 ms between steps, the chase gives up after 60 s, and each command it
        // sends lives 30 s.
        var settings = new StrategySettings(StrategyKind.Chase, cadenceMilliseconds: 100, chaseTimeoutMilliseconds: 60000, commandLifetimeMilliseconds: 30000);
        var started = await desk.App.StartEntryStrategyAsync(desk.Scope, "chase-1", entry.Command!, settings, desk.Market);
        Assert.True(started.Error == ExecutionError.None, started.Error.ToString());
        // Starting the strategy already submits the entry, so the order is Accepted before any
        // step runs.
        Assert.Equal(OrderLifecycle.Accepted, desk.Order(entry.Command!.Target).Lifecycle);

        // The first step sees the accepted entry and starts chasing; the next one, past the
        // cadence, reprices the entry to the bid the strategies see, inside the chase bound.
        desk.Quote(100.6m, 101m, 100.2m, 100.3m);
        var first = await desk.App.StepStrategyAsync(desk.Scope, "chase-1");
        Assert.Equal(StrategyPhase.Chasing, first.View!.Record.Phase);
        // 200 ms is past the 100 ms cadence, so this step may act instead of waiting.
        desk.Clock.Advance(200);
        desk.Quote(100.6m, 101m, 100.2m, 100.3m);
        var step = await desk.App.StepStrategyAsync(desk.Scope, "chase-1");
        Assert.True(step.Error == ExecutionError.None, step.Error + " " + step.View?.Record.Phase);
        Assert.Equal(ReceiptStatus.Accepted, step.Receipt!.Status);
        // The amend shows up in the desk's observed order only after another quote. ReconcileAmend
        // must then return true for the amend command against that observation.
        desk.Quote(100.6m, 101m, 100.2m, 100.3m);
        Assert.Equal(100.2m, desk.Observed(entry.Command.Target).Price);
        Assert.True(desk.App.ReconcileAmend(step.CommandId!.Value, desk.Observed(entry.Command.Target)));

        // Stopping the strategy while the entry still works must leave it Cancelled.
        var stop = await desk.App.StopStrategyAsync(desk.Scope, "chase-1");
        Assert.True(stop.Error == ExecutionError.None, stop.Error + " " + stop.View?.Record.Phase);
        Assert.Equal(OrderLifecycle.Cancelled, desk.Order(entry.Command.Target).Lifecycle);
    }

    [Fact]
    public async Task TrailingExitMovesTheStopAfterTheMarketRises()
    {
        using var desk = new PaperDesk();
        desk.Quote(100m, 100.5m);
        await desk.EnterLimit("entry-1", 1m, 100.5m);
        desk.Quote(100m, 100.5m);
        // The stop sits at 95, below the 100.5 entry, and only one protection exists, so the
        // Single calls below find it.
        var set = desk.App.PrepareProtection(desk.Scope, "sl-set", desk.LongPosition, PositionProtectionRole.StopLoss, PositionProtectionAction.Set, 95m, ProtectionTriggerBasis.Last, 30000);
        Assert.Equal(ReceiptStatus.Accepted, (await desk.App.SubmitProtectionAsync(set.Intent!)).Status);
        desk.Quote(100m, 100.5m);
        var stop = desk.Last!.Protection.Observations.Single();
        var position = desk.Last.StrategyPositions.Single(p => p.Target.Equals(desk.LongPosition));

        // Trailing starts once the quote has risen 0.25 %, then keeps the stop 0.15 % below the
        // price the strategy follows. The cadence is 100 ms.
        var settings = new StrategySettings(StrategyKind.DynamicExit, trailing: true, activationPercent: 0.25m, distancePercent: 0.15m, cadenceMilliseconds: 100);
        var started = desk.App.StartPositionStrategy(desk.Scope, "trail-1", position, settings, stop.Identity);
        Assert.True(started.Error == ExecutionError.None, started.Error.ToString());

        // Last rises to 102.25, past the 0.25 % activation, so the stop trails 0.15 % below it.
        desk.Clock.Advance(200);
        desk.Quote(102m, 102.5m);
        // The quote at 102 moved the revision, so the stop is re-proven under the id that last
        // changed it before the strategy may move it.
        Assert.True(await desk.App.RecoverProtectionAsync(desk.Scope, set.Intent!.Id));
        var step = await desk.App.StepStrategyAsync(desk.Scope, "trail-1");
        Assert.True(step.Error == ExecutionError.None && step.Receipt != null, step.Error + " " + step.View?.Record.Phase + " " + step.Receipt?.Status + " " + step.Receipt?.Reason + " " + step.View?.Record.Reason);
        Assert.Equal(ReceiptStatus.Accepted, step.Receipt!.Status);
        desk.Quote(102m, 102.5m);
        Assert.Equal(102m, desk.Last!.Protection.Observations.Single().Trigger);

        // Once the move is proven, the strategy trails again as the market keeps rising.
        desk.Clock.Advance(200);
        desk.Quote(103m, 103.5m);
        // After the first trail, the stop was last changed by the strategy's own command, so
        // recovery now uses that command's id, not the original set intent.
        Assert.True(await desk.App.RecoverProtectionAsync(desk.Scope, step.CommandId!.Value));
        step = await desk.App.StepStrategyAsync(desk.Scope, "trail-1");
        Assert.True(step.Receipt?.Status == ReceiptStatus.Accepted, step.Error + " " + step.View?.Record.Phase);
        desk.Quote(103m, 103.5m);
        Assert.Equal(103m, desk.Last!.Protection.Observations.Single().Trigger);
    }

    [Fact]
    public async Task DecayPresetLowersTheTakeProfit()
    {
        using var desk = new PaperDesk();
        desk.Quote(100m, 100.5m);
        await desk.EnterLimit("entry-1", 1m, 100.5m);
        desk.Quote(100m, 100.5m);
        var stop = desk.App.PrepareProtection(desk.Scope, "sl", desk.LongPosition, PositionProtectionRole.StopLoss, PositionProtectionAction.Set, 95m, ProtectionTriggerBasis.Last, 30000).Intent!;
        Assert.Equal(ReceiptStatus.Accepted, (await desk.App.SubmitProtectionAsync(stop)).Status);
        var take = desk.App.PrepareProtection(desk.Scope, "tp", desk.LongPosition, PositionProtectionRole.TakeProfit, PositionProtectionAction.Set, 110m, ProtectionTriggerBasis.Last, 30000).Intent!;
        Assert.Equal(ReceiptStatus.Accepted, (await desk.App.SubmitProtectionAsync(take)).Status);
        desk.Quote(100m, 100.5m);
        var observed = desk.Last!.Protection.Observations;
        var stopIdentity = observed.Single(o => o.Identity.Role == PositionProtectionRole.StopLoss).Identity;
        var takeIdentity = observed.Single(o => o.Identity.Role == PositionProtectionRole.TakeProfit).Identity;
        // The 5 % activation is not reached while the quote stays at 100/100.5, and the stop is
        // asserted unchanged at 95 at the end.
        var settings = new StrategySettings(StrategyKind.DynamicExit, trailing: true, activationPercent: 5m, cadenceMilliseconds: 100);
        var started = desk.App.StartPositionStrategy(desk.Scope, "exit-1", desk.Last.StrategyPositions.Single(p => p.Target.Equals(desk.LongPosition)), settings, stopIdentity);
        Assert.Equal(ExecutionError.None, started.Error);

        // Decay pulls the take-profit from 110 toward 0.5 % above the 100.5 entry over one second.
        var enabled = desk.App.EnablePositionExitPreset(desk.Scope, "exit-1", started.View!.Record.Revision,
            desk.Last.StrategyPositions.Single(p => p.Target.Equals(desk.LongPosition)), StrategyExitPreset.Decay(0, 0.5m, 1000), takeIdentity);
        Assert.True(enabled.Error == ExecutionError.None, enabled.Error.ToString());
        // 2000 ms is past the preset's 1000 ms span, so the decay has fully run by the next step.
        desk.Clock.Advance(2000);
        desk.Quote(100m, 100.5m);
        Assert.True(await desk.App.RecoverProtectionAsync(desk.Scope, stop.Id));
        Assert.True(await desk.App.RecoverProtectionAsync(desk.Scope, take.Id));
        var step = await desk.App.StepStrategyAsync(desk.Scope, "exit-1");
        Assert.True(step.Error == ExecutionError.None && step.Receipt?.Status == ReceiptStatus.Accepted, step.Error + " " + step.View?.Record.Phase + " " + step.View?.Record.Reason);
        desk.Quote(100m, 100.5m);
        // The floor is 100.5 × 1.005 = 101.0025, and the moved take-profit is asserted at 101.1.
        Assert.Equal(101.1m, desk.Last!.Protection.Observations.Single(o => o.Identity.Role == PositionProtectionRole.TakeProfit).Trigger);
        Assert.Equal(95m, desk.Last.Protection.Observations.Single(o => o.Identity.Role == PositionProtectionRole.StopLoss).Trigger);
    }
}
