/*
 * Builds read-only per-symbol chart snapshots from canonical trades and keeps the latest snapshot
 * for each symbol. Publish normalizes the symbol, checks the timebase and the time order of the
 * trades, and maps each trade to a MarketTick whose visual index comes from the timebase plus a
 * spread for trades in the same millisecond. A successful build gets the next per-symbol revision
 * and replaces the stored snapshot under a lock. A failed check returns an Invalid snapshot with a
 * reason and changes neither the stored snapshots nor the revisions.
 */
using System;
using System.Collections.Generic;

namespace TickTerminalBench
{
    /// <summary>
    /// Immutable render/query snapshot owned by a single chart session.
    /// It carries the already computed timebase and revision so UI/query code never infers another session.
    /// </summary>
    public sealed class ChartProjectionSnapshot
    {
        /// <summary>
        /// Publish builds a fresh array on every call, and the snapshot exposes it only through the
        /// read-only indexer.
        /// </summary>
        private readonly MarketTick[] ticks;

        public string Symbol { get; }
        public long Revision { get; }
        public int ChartSessionId { get; }
        public MarketVisualTimebase Timebase { get; }
        public string InvalidReason { get; }
        public bool IsValid => string.IsNullOrEmpty(InvalidReason);
        public int Count => ticks.Length;
        /// <summary>
        /// These read the first and last element, so they give the true range only when the ticks
        /// are ordered; Publish adds them in non-decreasing time order.
        /// </summary>
        public float MinVisualIndex => ticks.Length == 0 ? 0f : ticks[0].VisualIndex;
        public float MaxVisualIndex => ticks.Length == 0 ? 0f : ticks[ticks.Length - 1].VisualIndex;
        public long MinTimeMs => ticks.Length == 0 ? 0L : ticks[0].TimeMs;
        public long MaxTimeMs => ticks.Length == 0 ? 0L : ticks[ticks.Length - 1].TimeMs;
        public MarketTick this[int index] => ticks[index];

        internal ChartProjectionSnapshot(
            string symbol,
            long revision,
            int chartSessionId,
            MarketVisualTimebase timebase,
            MarketTick[] ticks,
            string invalidReason = "")
        {
            Symbol = symbol ?? string.Empty;
            Revision = revision;
            ChartSessionId = chartSessionId;
            Timebase = timebase;
            this.ticks = ticks ?? Array.Empty<MarketTick>();
            InvalidReason = invalidReason ?? string.Empty;
        }

        public bool IsMonotonicByVisualIndex()
        {
            // Starting at float.MinValue lets the first tick always pass; equal neighbours are
            // allowed, and an empty snapshot counts as monotonic.
            float previous = float.MinValue;
            for (int i = 0; i < ticks.Length; i++)
            {
                if (ticks[i].VisualIndex < previous) return false;
                previous = ticks[i].VisualIndex;
            }
            return true;
        }

        internal static ChartProjectionSnapshot Invalid(string symbol, int chartSessionId, MarketVisualTimebase timebase, string reason)
        {
            // Revision 0 never comes from Publish, whose revisions start at 1, so it marks a
            // snapshot that was never stored.
            return new ChartProjectionSnapshot(symbol, 0L, chartSessionId, timebase, Array.Empty<MarketTick>(), reason);
        }
    }

    public sealed class ChartProjectionStore
    {
        private readonly object gate = new object();
        /// <summary>
        /// Revisions and latest are updated together under the lock and keyed by the normalized
        /// symbol with ordinal comparison.
        /// </summary>
        private readonly Dictionary<string, long> revisions = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, ChartProjectionSnapshot> latest = new Dictionary<string, ChartProjectionSnapshot>(StringComparer.Ordinal);

        public ChartProjectionSnapshot Publish(
            string symbol,
            IReadOnlyList<CanonicalTradeValue> canonicalTrades,
            MarketVisualTimebase timebase,
            float visualTicksPerSecond,
            int chartSessionId)
        {
            // " btc " becomes "BTC", so Publish and TryGetLatest share one entry whatever the case
            // or spacing.
            string normalized = (symbol ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(normalized)) return ChartProjectionSnapshot.Invalid(normalized, chartSessionId, timebase, "invalid_symbol");
            if (!timebase.IsValid) return ChartProjectionSnapshot.Invalid(normalized, chartSessionId, timebase, "invalid_timebase");
            if (canonicalTrades == null) return ChartProjectionSnapshot.Invalid(normalized, chartSessionId, timebase, "missing_canonical_snapshot");
            var ticks = new MarketTick[canonicalTrades.Count];
            long previousTime = long.MinValue;
            int duplicateIndex = 0;
            // Scale is floored at 1 so that zero or negative rates still give a usable visual
            // scale.
            float visualScale = UnityEngine.Mathf.Max(1f, visualTicksPerSecond);
            for (int i = 0; i < canonicalTrades.Count; i++)
            {
                MarketTradeEvent trade = canonicalTrades[i].Trade;
                // One out-of-order trade rejects the whole publish; equal timestamps are allowed.
                if (trade.TimeMs < previousTime)
                {
                    return ChartProjectionSnapshot.Invalid(normalized, chartSessionId, timebase, "non_monotonic_canonical_snapshot");
                }
                // Counts the position inside a run of equal timestamps: times 100, 100, 100, 105
                // give 0, 1, 2, 0, and Apply receives this count together with the base index.
                duplicateIndex = trade.TimeMs == previousTime ? duplicateIndex + 1 : 0;
                previousTime = trade.TimeMs;
                float visualIndex = MarketTimestampVisualSpread.Apply(
                    timebase.ToVisualIndex(trade.TimeMs, visualScale),
                    duplicateIndex,
                    visualScale);
                ticks[i] = new MarketTick(-1f, trade.Price, trade.Size, trade.IsBuy, visualIndex, false, trade.TradeId, trade.TimeMs);
            }
            lock (gate)
            {
                // The revision is assigned only after the ticks are built, so concurrent publishes
                // for one symbol are numbered in lock order; failed publishes use no revision.
                long revision = revisions.TryGetValue(normalized, out long previous) ? previous + 1L : 1L;
                revisions[normalized] = revision;
                var snapshot = new ChartProjectionSnapshot(normalized, revision, chartSessionId, timebase, ticks);
                latest[normalized] = snapshot;
                return snapshot;
            }
        }

        public bool TryGetLatest(string symbol, out ChartProjectionSnapshot snapshot)
        {
            string normalized = (symbol ?? string.Empty).Trim().ToUpperInvariant();
            // The same normalization as Publish, so lookups match regardless of case or spacing.
            lock (gate) return latest.TryGetValue(normalized, out snapshot);
        }
    }
}
