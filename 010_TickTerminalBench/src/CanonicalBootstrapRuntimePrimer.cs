/*
 * Runs one throwaway bootstrap per process so that first-use cost is paid before real trades
 * arrive. Prime builds two probe trades for a fixed symbol, feeds them into a fresh observer over
 * a new store, and times only the Bootstrap call. The result is cached under a lock, so every
 * later call returns the first measurement without running again. The primer result clamps
 * negative durations to 0.
 */
using System.Diagnostics;
using Lynx.ChartData.Canonical;

namespace TickTerminalBench
{
    public readonly struct CanonicalBootstrapPrimerResult
    {
        public bool IsReady { get; }
        public int Accepted { get; }
        public int Merged { get; }
        public int Rejected { get; }
        public double DurationMs { get; }

        public CanonicalBootstrapPrimerResult(
            bool isReady,
            int accepted,
            int merged,
            int rejected,
            double durationMs)
        {
            IsReady = isReady;
            Accepted = accepted;
            Merged = merged;
            Rejected = rejected;
            DurationMs = System.Math.Max(0d, durationMs);
        }
    }

    /// <summary>
    /// Pays first-use cost away from a future trade by bootstrapping a throwaway
    /// store, without seeding business data or changing runtime storage state.
    /// </summary>
    public static class CanonicalBootstrapRuntimePrimer
    {
        /// <summary>
        /// Gate serializes Prime, so concurrent first callers wait for the single run and all
        /// receive the same cached result.
        /// </summary>
        static readonly object Gate = new object();
        static bool primed;
        static CanonicalBootstrapPrimerResult cachedResult;

        public static CanonicalBootstrapPrimerResult Prime()
        {
            lock (Gate)
            {
                if (primed) return cachedResult;

                var commands = new[]
                {
                    Probe("primer-1", 1000, true),
                    Probe("primer-2", 1001, false),
                };
                var observer = new CanonicalMarketStoreShadowObserver(new CanonicalMarketStore(4));
                Stopwatch stopwatch = Stopwatch.StartNew();
                // The stopwatch covers only Bootstrap, not the construction of the observer or the
                // commands.
                CanonicalBootstrapResult result = observer.Bootstrap(commands, 1, 1010);
                stopwatch.Stop();
                cachedResult = new CanonicalBootstrapPrimerResult(
                    result.IsReady,
                    result.Accepted,
                    result.Merged,
                    result.Rejected,
                    stopwatch.Elapsed.TotalMilliseconds);
                primed = true;
                return cachedResult;
            }
        }

        /// <summary>
        /// Probe trades share one symbol, session 1, price 1 and size 1; each uses its time as its
        /// visual index and has a distinct id.
        /// </summary>
        static MarketTradeApplyCommand Probe(string tradeId, long timeMs, bool isBuy)
        {
            return new MarketTradeApplyCommand(
                "PRIMERUSDT", 1f, 1f, isBuy, timeMs, 0f, false,
                timeMs, tradeId, 1,
                "warmup_snapshot");
        }
    }
}
