/*
 * Splits a chart-open wait budget into per-attempt timeouts and reports when that budget is spent.
 */
using System;

namespace TickTerminalBench
{
    /// <summary>
    /// Converts the overall low-latency chart-open budget into per-attempt REST timeouts.
    /// Once earlier waits consume the budget, the next attempts return 0ms.
    /// </summary>
    public static class ChartOpenCacheDeadline
    {
        public static int GetAttemptTimeoutMs(
            bool lowLatencyOpen,
            int elapsedMs,
            int maxWaitMs,
            int minAttemptMs,
            int defaultTimeoutMs)
        {
            if (!lowLatencyOpen)
                return Math.Max(0, defaultTimeoutMs);

            // Negative elapsed time counts as zero. With maxWaitMs 800, minAttemptMs 200 and
            // defaultTimeoutMs 1500, 300ms elapsed leaves 500 and the attempt gets 500, while
            // 650ms leaves 150, below the minimum, so it gets 0.
            int remaining = Math.Max(0, maxWaitMs - Math.Max(0, elapsedMs));
            if (remaining < Math.Max(1, minAttemptMs))
                return 0;

            return Math.Min(Math.Max(0, defaultTimeoutMs), remaining);
        }

        public static bool IsExpired(
            bool lowLatencyOpen,
            int elapsedMs,
            int maxWaitMs,
            int minAttemptMs)
        {
            // Passing minAttemptMs (at least 1ms) as the default makes the timeout positive exactly when the
            // minimum attempt time still remains; an open that is not low-latency never expires.
            return lowLatencyOpen && GetAttemptTimeoutMs(
                lowLatencyOpen: true,
                elapsedMs: elapsedMs,
                maxWaitMs: maxWaitMs,
                minAttemptMs: minAttemptMs,
                defaultTimeoutMs: Math.Max(1, minAttemptMs)) <= 0;
        }
    }
}
