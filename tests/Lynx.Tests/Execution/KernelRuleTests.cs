/*
 * Checks rules the execution kernel enforces before anything is sent. Closes are limited by the
 * position not already committed to live closes, entry margin is reserved across open intents, and
 * cancels of filled orders are refused. A restart must not resend commands left mid-flight. Each
 * refusal is confirmed by checking that the paper transport holds no native client order id for
 * the command.
 */
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;
using Xunit;

namespace Lynx.Tests.Execution;

public class KernelRuleTests
{
    [Fact]
    public async Task CloseCannotExceedThePositionLeftByLiveCloses()
    {
        using var desk = new PaperDesk();
        desk.Quote(100m, 100.5m);
        // A limit at the ask of 100.5 is expected to fill at once, leaving a one-unit long.
        await desk.EnterLimit("entry-1", 1m, 100.5m);
        desk.Quote(100m, 100.5m);
        // A resting close of the whole position commits it, so a second full close is refused.
        var first = desk.App.PrepareClose(desk.Scope, "close-1", desk.LongPosition, ExecutionPrimitive.CloseLimit, 1m, 110m, 30000);
        var second = desk.App.PrepareClose(desk.Scope, "close-2", desk.LongPosition, ExecutionPrimitive.CloseLimit, 1m, 111m, 30000);
        Assert.Equal(ReceiptStatus.Accepted, (await desk.App.SubmitAsync(first.Command!)).Status);
        var refused = await desk.App.SubmitAsync(second.Command!);
        Assert.Equal(ReceiptStatus.NotSent, refused.Status);
        Assert.Equal(ExecutionError.PositionChanged, refused.Error);
        Assert.False(desk.Transport.TryGetNativeClientOrderId(second.Command!.Id, out _));
    }

    [Fact]
    public async Task EntryMarginIsReservedAcrossIntents()
    {
        using var desk = new PaperDesk();
        desk.App.Dispose();
        desk.Open(new PaperAccountSettings(1000m, 10m, 0.02m, 0.055m, TradingPositionMode.OneWay, 50000m));
        desk.Quote(100m, 100.5m);
        // Each entry needs 60 x 99 / 10 x 1.05 of the 1000 margin; both fit alone, not together.
        var first = desk.App.PrepareLimit(desk.Scope, "a", PositionSide.Long, 60m, 99m, 30000, TradingPositionMode.OneWay);
        var second = desk.App.PrepareLimit(desk.Scope, "b", PositionSide.Long, 60m, 99m, 30000, TradingPositionMode.OneWay);
        Assert.Equal(ReceiptStatus.Accepted, (await desk.App.SubmitAsync(first.Command!)).Status);
        var refused = await desk.App.SubmitAsync(second.Command!);
        Assert.Equal(ReceiptStatus.NotSent, refused.Status);
        Assert.False(desk.Transport.TryGetNativeClientOrderId(second.Command!.Id, out _));
    }

    [Fact]
    public async Task CancelOfAFilledOrderIsRefusedAsTerminal()
    {
        using var desk = new PaperDesk();
        desk.Quote(100m, 100.5m);
        // The cancel is prepared while the order rests at 99. The quote with ask 98.9 then fills
        // it, so submitting the cancel finds a terminal target.
        var entry = await desk.EnterLimit("entry-1", 1m, 99m);
        var cancel = desk.App.PrepareCancel(desk.Scope, "cancel-1", desk.Order(entry.Target), 30000);
        desk.Quote(98.5m, 98.9m);
        Assert.Equal(OrderLifecycle.Filled, desk.Order(entry.Target).Lifecycle);
        var refused = await desk.App.SubmitAsync(cancel.Command!);
        Assert.Equal(ReceiptStatus.NotSent, refused.Status);
        Assert.Equal(ExecutionError.TerminalTarget, refused.Error);
    }

    [Fact]
    public async Task RestartNeverResendsUnfinishedCommands()
    {
        using var desk = new PaperDesk();
        desk.Quote(100m, 100.5m);
        // Both commands are only prepared here and never submitted before the restart.
        var reserved = desk.App.PrepareLimit(desk.Scope, "reserved", PositionSide.Long, 1m, 99m, 30000, TradingPositionMode.OneWay).Command!;
        var dispatching = desk.App.PrepareLimit(desk.Scope, "dispatching", PositionSide.Long, 1m, 98m, 30000, TradingPositionMode.OneWay).Command!;
        // A crash left one command only reserved and another persisted just before its send.
        desk.Restart(journal =>
        {
            Assert.True(journal.TryReserve(reserved));
            Assert.True(journal.TryReserve(dispatching));
            journal.Commit(new JournalRecord(dispatching, JournalCheckpoint.Dispatching));
        });
        // The reserved-only command reads NotSent. The one persisted as Dispatching reads Unknown
        // and its order needs recovery. Resubmitting it returns Unknown with no send.
        Assert.True(desk.App.TryGetReceipt(reserved.Id, out var notSent));
        Assert.Equal(ReceiptStatus.NotSent, notSent!.Status);
        Assert.True(desk.App.TryGetReceipt(dispatching.Id, out var unknown));
        Assert.Equal(ReceiptStatus.Unknown, unknown!.Status);
        Assert.True(desk.Order(dispatching.Target).RecoveryRequired);
        Assert.Equal(ReceiptStatus.Unknown, (await desk.App.SubmitAsync(dispatching)).Status);
        Assert.False(desk.Transport.TryGetNativeClientOrderId(dispatching.Id, out _));
    }
}
