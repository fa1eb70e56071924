/*
 * Wraps another clock so restored monotonic time continues from a persisted value and never falls
 * below it.
 */
using System;
using Lynx.Trading.Contracts;

namespace TickTerminalBench
{
    /// <summary>Restored Paper truth starts after the frozen deadlines and never accepts backward time.</summary>
    internal sealed class PaperSessionClock:IExecutionClock
    {
        private readonly IExecutionClock source; private readonly long origin,start;
        public PaperSessionClock(IExecutionClock source,long persistedClock)
        { this.source=source ?? throw new ArgumentNullException("source"); if (persistedClock<0) throw new ArgumentOutOfRangeException("persistedClock");
          // Example: source at 1000 with persisted 5000 gives start 5000, so a later source
          // reading of 1200 reads 5200; with persisted 300, time matches the source.
          origin=source.MonotonicMilliseconds; start=Math.Max(origin,persistedClock); }
        public long MonotonicMilliseconds { get { return checked(start+source.MonotonicMilliseconds-origin); } }
        public DateTimeOffset UtcNow { get { return source.UtcNow; } }
    }
}
