/*
 * Checks that NativeWarmService.RefreshAsync shares one warm read between concurrent callers for
 * the same instrument. It also checks that the published facts are served while fresh, and that a
 * new read happens once the manual clock reaches the end of their freshness window. TestWarm
 * counts its reads and holds each one on Gate, so both refreshes in the test begin before the
 * first read can finish.
 */
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.Native;
using Xunit;

namespace Lynx.Tests.Native;

public class NativeWarmServiceTests
{
    /// <summary>A venue whose warm read waits for the test, then publishes facts that stay fresh for five seconds.</summary>
    sealed class TestWarm : NativeWarmService
    {
        public int Reads;
        /// <summary>
        /// RunContinuationsAsynchronously keeps SetResult from running the read's remaining work
        /// inline on the test thread.
        /// </summary>
        public TaskCompletionSource Gate = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TestWarm(ManualClock clock) : base(Native.Context, 1, clock, new NativeQuotaScheduler(clock), "uid-1", () => true, () => true, () => true) { }
        protected override async Task<PreparationFacts> ReadWarmAsync(InstrumentKey instrument, CancellationToken token)
        {
            Interlocked.Increment(ref Reads);
            // The epoch, start time and revision are taken before waiting on Gate, so the
            // published facts describe the moment the read began.
            long epoch = ObservationEpoch, start = Clock.MonotonicMilliseconds, revision = NextRevision();
            await Gate.Task;
            VerifiedClock.Observe(1_800_000_000_000, start, start + 100);
            // Every facet starts at the read's start time with a 5000 ms window. With the clock at
            // 10,000, the facts are fresh until 15,000.
            var facts = new PreparationFacts(Context, instrument, Generation, revision, true, true, true, Facet(start, 5000, revision),
                Facet(start, 5000, revision), Facet(start, 5000, revision), Facet(start, 5000, revision), Facet(start, 5000, revision),
                1000m, 5m, TradingPositionMode.OneWay);
            return Publish(facts, ExecutionCapabilities.ForCancelOnly(), new Dictionary<PositionKey, decimal>(), token, epoch);
        }
    }

    [Fact]
    public async Task ConcurrentCallersShareOneReadAndStaleFactsAreNotServed()
    {
        var clock = new ManualClock();
        var warm = new TestWarm(clock);
        var first = warm.RefreshAsync(Native.Btc, CancellationToken.None);
        var second = warm.RefreshAsync(Native.Btc, CancellationToken.None);
        warm.Gate.SetResult();
        var facts = await Native.Within(first);
        Assert.Same(facts, await Native.Within(second));
        Assert.Equal(1, warm.Reads);
        Assert.Same(facts, await warm.RefreshAsync(Native.Btc, CancellationToken.None));
        Assert.True(warm.TryGetFacts(Native.Btc, out _));

        // Advancing exactly 5000 ms brings the clock to start + 5000, and TryGetFacts already
        // refuses. Freshness therefore ends at the boundary, not after it.
        clock.Advance(5000);
        Assert.False(warm.TryGetFacts(Native.Btc, out _));
        var renewed = await Native.Within(warm.RefreshAsync(Native.Btc, CancellationToken.None));
        Assert.NotSame(facts, renewed);
        Assert.Equal(2, warm.Reads);
        await warm.StopAndDrainAsync();
    }
}
