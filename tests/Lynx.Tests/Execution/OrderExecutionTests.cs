/*
 * Tests the paper execution path: a PaperDesk opens an app over a paper transport, quotes drive
 * fills, and each test prepares commands with the app, submits them, then checks receipts, order
 * lifecycle and positions. Commands refused at preparation or gone stale stop before the
 * transport. A wrapping transport that always throws shows how send failures map to receipts. A
 * ledger-backed transport refuses new frames, commands and instrument rules once its market is
 * invalidated.
 */
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;
using Lynx.Trading.Persistence;
using Xunit;

namespace Lynx.Tests.Execution;

public class OrderExecutionTests
{
    [Fact]
    public async Task LimitEntryIsTrackedToFillByCrossingQuote()
    {
        using var desk = new PaperDesk();
        // With the ask at 100.5, the buy limit at 99 does not cross and rests accepted and
        // unfilled.
        Assert.True(desk.Quote(100m, 100.5m));
        var entry = await desk.EnterLimit("entry-1", 1m, 99m);
        Assert.Equal(OrderLifecycle.Accepted, desk.Order(entry.Target).Lifecycle);
        Assert.Equal(0m, desk.Order(entry.Target).Filled);

        // The ask of 98.9 is now below the limit of 99, so the resting buy crosses and fills its
        // whole quantity of 1.
        Assert.True(desk.Quote(98.5m, 98.9m));
        var order = desk.Order(entry.Target);
        Assert.Equal(OrderLifecycle.Filled, order.Lifecycle);
        Assert.Equal(1m, order.Filled);
        Assert.True(desk.App.TryGetPosition(desk.Scope, desk.LongPosition, out var position));
        Assert.Equal(1m, position!.Quantity);
    }

    [Fact]
    public async Task MarketEntryThenCloseReducesThePosition()
    {
        using var desk = new PaperDesk();
        desk.Quote(100m, 100.5m);
        var market = desk.App.PrepareMarket(desk.Scope, "market-1", PositionSide.Long, 2m, 100.5m, 30000, TradingPositionMode.OneWay);
        Assert.Equal(ExecutionError.None, market.Error);
        Assert.Equal(ReceiptStatus.Accepted, (await desk.App.SubmitAsync(market.Command!)).Status);
        Assert.Equal(OrderLifecycle.Filled, desk.Order(market.Command!.Target).Lifecycle);
        desk.Quote(100m, 100.5m);

        // Closing part of a long is sent as a short-side command for 0.5 of the position.
        var close = desk.App.PrepareClose(desk.Scope, "close-1", desk.LongPosition, ExecutionPrimitive.CloseMarket, 0.5m, 100m, 30000);
        Assert.Equal(ExecutionError.None, close.Error);
        Assert.Equal(PositionSide.Short, close.Command!.Side);
        Assert.Equal(ReceiptStatus.Accepted, (await desk.App.SubmitAsync(close.Command)).Status);
        Assert.Equal(OrderLifecycle.Filled, desk.Order(close.Command.Target).Lifecycle);
        desk.Quote(100m, 100.5m);
        Assert.True(desk.App.TryGetPosition(desk.Scope, desk.LongPosition, out var position));
        Assert.Equal(1m, position!.Quantity);
    }

    [Fact]
    public async Task PreparationRefusalsNeverReachTheTransport()
    {
        using var desk = new PaperDesk();
        desk.Quote(100m, 100.5m);
        // Notional 900 x 100 exceeds the margin of a 10000 balance at leverage 10.
        var tooLarge = desk.App.PrepareLimit(desk.Scope, "big", PositionSide.Long, 900m, 99m, 30000, TradingPositionMode.OneWay);
        Assert.False(tooLarge.Prepared);
        Assert.NotEqual(ExecutionError.None, tooLarge.Error);

        // A command prepared on facts that have since gone stale is refused by the kernel.
        var prepared = desk.App.PrepareLimit(desk.Scope, "stale", PositionSide.Long, 1m, 99m, 30000, TradingPositionMode.OneWay);
        Assert.True(prepared.Prepared);
        // The clock moves 120000 ms, past the 30000 passed at preparation, so the prepared facts
        // are stale when submitted.
        desk.Clock.Advance(120000);
        desk.Permit();
        var receipt = await desk.App.SubmitAsync(prepared.Command!);
        Assert.Equal(ReceiptStatus.NotSent, receipt.Status);
        // No native client order id exists for the command, which shows it never reached the
        // transport.
        Assert.False(desk.Transport.TryGetNativeClientOrderId(prepared.Command!.Id, out _));
    }

    [Fact]
    public async Task TransportFailureEndsInTheMatchingReceipt()
    {
        using var desk = new PaperDesk();
        var failing = new FailingTransport(desk.Transport, authorizeFirst: true);
        // The desk's first app is disposed before a new one is opened over the failing wrapper
        // with the same account settings.
        desk.App.Dispose();
        desk.Open(new PaperAccountSettings(10000m, 10m, 0.02m, 0.055m, TradingPositionMode.OneWay, 50000m), failing);
        desk.Quote(100m, 100.5m);
        var afterWrite = desk.App.PrepareLimit(desk.Scope, "lost", PositionSide.Long, 1m, 99m, 30000, TradingPositionMode.OneWay);
        // With AuthorizeFirst set, the write is authorized before the throw, so the outcome is
        // ambiguous: Unknown, and the order is marked for recovery.
        var unknown = await desk.App.SubmitAsync(afterWrite.Command!);
        Assert.Equal(ReceiptStatus.Unknown, unknown.Status);
        Assert.Equal(ExecutionError.TransportAmbiguous, unknown.Error);
        Assert.True(desk.Order(afterWrite.Command!.Target).RecoveryRequired);

        // Now the throw comes before any authorization, so nothing can have been written: the
        // receipt is NotSent and the order is Rejected.
        failing.AuthorizeFirst = false;
        var beforeWrite = desk.App.PrepareLimit(desk.Scope, "refused", PositionSide.Long, 1m, 98m, 30000, TradingPositionMode.OneWay);
        var notSent = await desk.App.SubmitAsync(beforeWrite.Command!);
        Assert.Equal(ReceiptStatus.NotSent, notSent.Status);
        Assert.Equal(OrderLifecycle.Rejected, desk.Order(beforeWrite.Command!.Target).Lifecycle);
    }

    [Fact]
    public async Task LedgerPaperRefusesFramesCommandsAndRulesOnceEveryMarketIsInvalidated()
    {
        var clock = new ManualClock();
        var context = new TradingContext(new ConnectionId(PaperDesk.Venue, "ledger"), TradingMode.Emulation);
        // A unique temp directory per run keeps ledgers apart; the finally block deletes it and
        // ignores any failure to do so.
        string directory = Path.Combine(Path.GetTempPath(), "lynx-ledger-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var ledger = new FilePaperLedgerStore(directory, context, "session-1");
            var transport = new PaperExecutionTransport(new PaperExecutionBackend(context, clock, 1,
                new PaperAccountSettings(10000m, 10m, 0.02m, 0.055m, TradingPositionMode.OneWay, 50000m),
                new[] { new PaperInstrumentRules(PaperDesk.Instrument, 0.001m, 0.1m, 0.001m, 5m, 100000m) }, "session-1", ledger));
            // Each frame expires 60000 ms after the current monotonic time; only the revision
            // changes between calls.
            PaperMarketFrame Frame(long revision) => new PaperMarketFrame(context, PaperDesk.Instrument, 1, revision,
                clock.MonotonicMilliseconds + 60000, "feed", "life-1", clock.MonotonicMilliseconds, clock.UtcNow, 100m, 100.5m, 5m, 5m, 100.25m, 100.25m);
            Assert.True(transport.ObserveMarket(Frame(1)));
            Assert.True(transport.InvalidateMarket(context, 1));

            clock.Advance(10);
            // Ten milliseconds later a frame with a higher revision is still refused, because the
            // market stays invalidated.
            Assert.False(transport.ObserveMarket(Frame(2)));
            var id = new OrderKey(context, PaperDesk.Instrument, "entry-1");
            var entry = new ExecutionCommand(id, id, 1, ExecutionPrimitive.Limit, PositionSide.Long, 1m, 99m, clock.UtcNow.AddMinutes(1),
                1, clock.MonotonicMilliseconds + 30000, basis: new PreparationBasis(10m, TradingPositionMode.OneWay, 0.001m, 0.1m, 1.05m));
            // The authorization callback returns None, so the NotSent receipt comes from the
            // invalidated market and not from a refused write.
            var receipt = await transport.DispatchAsync(entry, null!, () => ExecutionError.None, CancellationToken.None);
            Assert.Equal(ReceiptStatus.NotSent, receipt.Status);
            // Rules for a different symbol are refused too once the market is invalidated.
            Assert.False(transport.TryRegisterInstrument(new PaperInstrumentRules(new InstrumentKey(PaperDesk.Venue, "LINEAR", "ETHUSDT"), 0.01m, 0.01m, 0.01m, 5m, 100000m)));
        }
        finally { try { Directory.Delete(directory, true); } catch { } }
    }

    /// <summary>A transport whose send fails, after or before asking for write authorization.</summary>
    sealed class FailingTransport : IExecutionTransport
    {
        /// <summary>
        /// The wrapped transport supplies the context and capabilities but is never asked to
        /// dispatch.
        /// </summary>
        readonly IExecutionTransport inner;
        public bool AuthorizeFirst;
        public FailingTransport(IExecutionTransport inner, bool authorizeFirst) { this.inner = inner; AuthorizeFirst = authorizeFirst; }
        public TradingContext Context => inner.Context;
        public ExecutionCapabilities GetCapabilities(InstrumentKey instrument) => inner.GetCapabilities(instrument);
        public Task<DispatchReceipt> DispatchAsync(ExecutionCommand command, string nativeTargetId, Func<ExecutionError> authorizeWrite, CancellationToken cancellation)
        {
            // When AuthorizeFirst is set, authorization is requested before failing; a refusal
            // throws InvalidOperationException instead of the IOException.
            if (AuthorizeFirst && authorizeWrite() != ExecutionError.None) throw new InvalidOperationException("not authorized");
            // Every dispatch ends in an exception, so no receipt is ever returned from here.
            throw new IOException("connection reset");
        }
    }
}
