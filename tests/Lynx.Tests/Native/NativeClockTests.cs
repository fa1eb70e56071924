/*
 * Tests three timing pieces on a manual clock. The quota scheduler admits only a set number of
 * calls per window. Read admission cancels and drains leases while suspended. The verified clock
 * corrects for server skew and refuses stale readings.
 */
using Lynx.TradingAdapters.Native;
using Xunit;

namespace Lynx.Tests.Native;

public class NativeClockTests
{
    [Fact]
    public async Task QuotaAndReadAdmissionHoldCallersToTheRate()
    {
        var clock = new ManualClock();
        var scheduler = new NativeQuotaScheduler(clock);
        // Allows 2 acquisitions per 1000 ms, so of the three requests below the third must wait
        // for the window to move.
        scheduler.Define("venue:create", 2, 1000);
        var granted = Enumerable.Range(0, 3).Select(_ => scheduler.AcquireAsync(new[] { "venue:create" }, 0, CancellationToken.None)).ToArray();
        await Native.Within(Task.WhenAll(granted[0], granted[1]).ContinueWith(_ => true));
        // Gives the third request real time to finish wrongly. Only the manual clock advance may
        // release it.
        await Task.Delay(200);
        Assert.False(granted[2].IsCompleted);
        clock.Advance(1000);
        await Native.Within(granted[2].ContinueWith(_ => true));

        var admission = new NativeReadAdmission();
        var lease = admission.Enter();
        // Suspending cancels the open lease's token, waits until the lease is disposed, and
        // refuses new entries until Resume.
        var drain = admission.SuspendAndDrainAsync(CancellationToken.None);
        Assert.True(lease.Token.IsCancellationRequested);
        Assert.False(drain.IsCompleted);
        Assert.Throws<OperationCanceledException>(() => admission.Enter());
        lease.Dispose();
        await Native.Within(drain.ContinueWith(_ => true));
        admission.Resume();
        using (admission.Enter()) { }
    }

    [Fact]
    public void VerifiedClockCorrectsForServerSkewAndExpires()
    {
        var clock = new ManualClock();
        var verified = new NativeVerifiedClock(clock);
        long start = clock.MonotonicMilliseconds;
        // A 1500 ms round trip is rejected.
        Assert.Throws<InvalidOperationException>(() => verified.Observe(1_800_000_000_000, start, start + 1500));
        // Server said 1_800_000_000_000 halfway through a 400 ms round trip; 300 ms after that midpoint it is 300 ms later there.
        verified.Observe(1_800_000_000_000, start, start + 400);
        clock.Advance(500);
        Assert.Equal(1_800_000_000_300, verified.Timestamp);
        // 60 s after start the observation has expired, so Ready is false and Timestamp throws.
        clock.Advance(59_500);
        Assert.False(verified.Ready);
        Assert.Throws<InvalidOperationException>(() => verified.Timestamp);
    }
}
