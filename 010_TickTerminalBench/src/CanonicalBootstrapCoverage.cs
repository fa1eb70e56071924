/*
 * Records which symbol and chart session a single bootstrap attempt covered, and answers whether
 * later trades fall under it. Instances come only from Ready, which treats any non-empty snapshot
 * as ready, or from FromBootstrap, which takes readiness from the bootstrap result. Symbols are
 * normalized by trimming and upper-casing both when stored and in every query. FeedGeneration is
 * stored but plays no part in any predicate.
 */
using System;

namespace TickTerminalBench
{
    /// <summary>
    /// Coverage proof for one exact canonical bootstrap attempt.
    /// </summary>
    public readonly struct CanonicalBootstrapCoverage
    {
        public string Symbol { get; }
        public int ChartSessionId { get; }
        public int FeedGeneration { get; }
        public int SnapshotCount { get; }
        public long MinEventTimeMs { get; }
        public long MaxEventTimeMs { get; }
        public bool IsReady { get; }

        CanonicalBootstrapCoverage(
            string symbol,
            int chartSessionId,
            int feedGeneration,
            int snapshotCount,
            long minEventTimeMs,
            long maxEventTimeMs,
            bool isReady)
        {
            // Normalizing here and in each query makes matching ignore case and surrounding
            // spaces; for example, " ab " and "AB" compare equal.
            Symbol = NormalizeSymbol(symbol);
            ChartSessionId = chartSessionId;
            FeedGeneration = feedGeneration;
            // A negative snapshot count is stored as 0.
            SnapshotCount = Math.Max(0, snapshotCount);
            MinEventTimeMs = minEventTimeMs;
            MaxEventTimeMs = maxEventTimeMs;
            IsReady = isReady;
        }

        /// <summary>
        /// Readiness follows the count alone: with zero snapshots, Matches and
        /// ShouldCompareRejectedNew return false for every input.
        /// </summary>
        public static CanonicalBootstrapCoverage Ready(
            string symbol,
            int chartSessionId,
            int feedGeneration,
            int snapshotCount,
            long minEventTimeMs,
            long maxEventTimeMs)
        {
            return new CanonicalBootstrapCoverage(
                symbol,
                chartSessionId,
                feedGeneration,
                snapshotCount,
                minEventTimeMs,
                maxEventTimeMs,
                snapshotCount > 0);
        }

        public static CanonicalBootstrapCoverage FromBootstrap(
            string symbol,
            int chartSessionId,
            int feedGeneration,
            CanonicalBootstrapResult result)
        {
            return new CanonicalBootstrapCoverage(
                symbol,
                chartSessionId,
                feedGeneration,
                result.SnapshotCount,
                result.MinEventTimeMs,
                result.MaxEventTimeMs,
                result.IsReady);
        }

        /// <summary>
        /// Warmup performs one attempt per symbol/session, regardless of whether the
        /// attempt produced usable trades. Keeping this predicate exact prevents a later
        /// empty bootstrap from inventing coverage for another symbol or older session.
        /// </summary>
        public bool WasAttemptedFor(string symbol, int chartSessionId)
        {
            return ChartSessionId == chartSessionId &&
                string.Equals(Symbol, NormalizeSymbol(symbol), StringComparison.Ordinal);
        }

        /// <summary>
        /// Same test as WasAttemptedFor, plus IsReady.
        /// </summary>
        public bool Matches(string symbol, int chartSessionId)
        {
            return IsReady && ChartSessionId == chartSessionId &&
                string.Equals(Symbol, NormalizeSymbol(symbol), StringComparison.Ordinal);
        }

        /// <summary>
        /// Counts a legacy-only trade as an observer regression only when the
        /// bootstrap for this symbol and session is ready. A trade older than the
        /// imported range is not compared.
        /// </summary>
        public bool ShouldCompareRejectedNew(
            string symbol,
            int chartSessionId,
            long eventTimeMs)
        {
            if (!Matches(symbol, chartSessionId) || eventTimeMs <= 0) return false;
            // With MinEventTimeMs = 5000, an event at 4999 is skipped and one at 5000 is compared;
            // when the count is 0 or the minimum is unknown (0 or less), every positive event time
            // is compared.
            return SnapshotCount == 0 || MinEventTimeMs <= 0 || eventTimeMs >= MinEventTimeMs;
        }

        static string NormalizeSymbol(string symbol) =>
            (symbol ?? string.Empty).Trim().ToUpperInvariant();
    }
}
