/*
 * Tests that a deal evidence source shares one background read among equal captures. It also tests
 * that a capture whose revision no longer passes the current predicate is answered as superseded.
 * TestDeals counts its reads and blocks on Gate, so both requests overlap before either finishes.
 */
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.Native;
using Xunit;

namespace Lynx.Tests.Native;

public class NativeDealEvidenceTests
{
    /// <summary>Reads a cycle that opened 2 and closed 2 with a flat witness and a settled net, once the test opens the gate.</summary>
    sealed class TestDeals : NativeDealEvidenceSource
    {
        public int Reads;
        public readonly TaskCompletionSource Gate = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// The current predicate decides whether a capture is still valid; each test supplies its
        /// own.
        /// </summary>
        public TestDeals(ManualClock clock, Func<NativeDealCapture, bool> current) : base(Native.Context, 1, clock, () => true, current) { }
        protected override async Task<NativeDealEvidence> ReadCycleAsync(NativeDealCapture capture, CancellationToken token)
        {
            Interlocked.Increment(ref Reads);
            // Holding here keeps the first read in flight, so the second request arrives while it
            // runs.
            await Gate.Task;
            var at = capture.WindowEnd;
            var executions = new[]
            {
                new NativeDealExecution("x1", "N1", "c1", capture.EntryOrders[0].LogicalId, at, 1, PositionSide.Long, "Trade", "Limit", true, 2m, 100m, null, 0.1m, "USDT"),
                new NativeDealExecution("x2", "N2", null, null, at, 2, PositionSide.Short, "Trade", "Market", false, 2m, 110m, 2m, 0.1m, "USDT")
            };
            return new NativeDealEvidence(capture, at, Clock.MonotonicMilliseconds + 5000, "test.deals", true, executions,
                new NativeDealPosition(0m, null, at, 3, capture.NativePositionBinding, true, "test.positions"),
                new NativeDealClosedResult(20m, -0.2m, 0m, 19.8m, "USDT", true, NativeDealPendingReason.None, "test.closed"),
                2m, 2m, 100m, 110m, NativeDealPendingReason.None);
        }
    }

    /// <summary>
    /// Builds a capture of one long cycle over the last five minutes. It has entry E1 (native N1)
    /// and exit N2, each for 2, and revision 1 unless given.
    /// </summary>
    static NativeDealCapture Capture(ManualClock clock, long revision = 1) => new(new PositionKey(Native.Context, Native.Btc, PositionSide.Long), 1, "cycle-1",
        revision, TradingPositionMode.OneWay, "BOTH", clock.UtcNow.AddMinutes(-5), clock.UtcNow, clock.MonotonicMilliseconds + 10000,
        new[] { new NativeDealOrder(Native.Key("E1"), "N1", "c1", 2m) }, new[] { new NativeDealOrder(null, "N2", null, 2m) });

    [Fact]
    public async Task AClosedDealIsReadOnceForEqualCapturesAndIsReadyToFinish()
    {
        var clock = new ManualClock();
        var deals = new TestDeals(clock, capture => capture.Revision == 1);
        // Two captures rebuilt from the same orders are one cycle and share one read.
        var first = deals.ReadCycleInBackgroundAsync(Capture(clock), CancellationToken.None);
        var second = deals.ReadCycleInBackgroundAsync(Capture(clock), CancellationToken.None);
        deals.Gate.SetResult();
        var evidence = await Native.Within(first);
        await Native.Within(second);
        // One read for two requests proves equal captures shared the same in-flight read.
        Assert.Equal(1, deals.Reads);
        Assert.True(evidence.ReadyToFinish);
        Assert.Equal((0m, 19.8m), (evidence.RemainingQuantity, evidence.ClosedResult.NativeNet.Value));

        // Revision 2 fails the predicate, so the evidence comes back pending as CaptureSuperseded.
        var superseded = await deals.ReadCycleInBackgroundAsync(Capture(clock, 2), CancellationToken.None);
        Assert.Equal(NativeDealPendingReason.CaptureSuperseded, superseded.PendingReason);
        Assert.False(superseded.ReadyToFinish);
        // Waits for background reads to finish before the test ends.
        await deals.StopAndDrainAsync();
    }
}
