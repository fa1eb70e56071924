/*
 * Compares a canonical chart snapshot with a legacy render snapshot by matching trades on time,
 * quantized price, quantized size and side. Legacy ticks inside the canonical time range are
 * grouped into first-in-first-out queues by fingerprint. Each canonical tick takes one legacy tick
 * from its queue, and the gap between their visual indexes is checked against a tolerance.
 * Canonical ticks left unmatched count as missing, and legacy ticks left in the queues count as
 * extra.
 */
using System;
using System.Collections.Generic;

namespace TickTerminalBench
{
    /// <summary>
    /// IsEquivalent depends only on the missing, extra and drifted counts; Matched and
    /// MaxVisualDrift do not affect it.
    /// </summary>
    public readonly struct ChartProjectionComparison
    {
        public readonly int CanonicalCount;
        public readonly int LegacyCount;
        public readonly int Matched;
        public readonly int MissingInLegacy;
        public readonly int ExtraInLegacy;
        public readonly int VisualDrifted;
        public readonly float MaxVisualDrift;
        public bool IsEquivalent => MissingInLegacy == 0 && ExtraInLegacy == 0 && VisualDrifted == 0;

        public ChartProjectionComparison(
            int canonicalCount,
            int legacyCount,
            int matched,
            int missingInLegacy,
            int extraInLegacy,
            int visualDrifted,
            float maxVisualDrift)
        {
            CanonicalCount = canonicalCount;
            LegacyCount = legacyCount;
            Matched = matched;
            MissingInLegacy = missingInLegacy;
            ExtraInLegacy = extraInLegacy;
            VisualDrifted = visualDrifted;
            MaxVisualDrift = Math.Max(0f, maxVisualDrift);
        }
    }

    /// <summary>
    /// Boundary-only comparison used for diagnostics. It owns no Unity objects and does not
    /// infer missing old row indexes; identity is compared through time, price, size, and side.
    /// </summary>
    public static class ChartProjectionComparer
    {
        public static ChartProjectionComparison Compare(
            ChartProjectionSnapshot canonical,
            MarketTickRenderSnapshot legacy,
            float visualTolerance)
        {
            // A null canonical snapshot counts as empty, so the range filter below is skipped and
            // every legacy tick ends up as extra.
            int canonicalCount = canonical != null ? canonical.Count : 0;
            int legacyCount = 0;
            var legacyByTrade = new Dictionary<ProjectionTradeFingerprint, Queue<MarketTick>>();
            for (int i = 0; i < legacy.Count; i++)
            {
                MarketTick tick = legacy[i];
                // Legacy ticks outside the canonical time range are left out of every count, so
                // older or newer legacy history is not reported as extra.
                if (canonicalCount > 0 && (tick.TimeMs < canonical.MinTimeMs || tick.TimeMs > canonical.MaxTimeMs)) continue;
                legacyCount++;
                var key = ProjectionTradeFingerprint.From(tick);
                if (!legacyByTrade.TryGetValue(key, out Queue<MarketTick> bucket))
                {
                    bucket = new Queue<MarketTick>();
                    legacyByTrade.Add(key, bucket);
                }
                // Queues keep legacy order, so duplicate trades pair up in order; two identical
                // legacy trades against three canonical ones give 2 matched and 1 missing.
                bucket.Enqueue(tick);
            }

            int matched = 0, missingInLegacy = 0, extraInLegacy = 0, visualDrifted = 0;
            float maxDrift = 0f;
            // The tolerance is floored at 0.001 so that float noise alone does not count as drift.
            float tolerance = Math.Max(0.001f, visualTolerance);
            for (int i = 0; i < canonicalCount; i++)
            {
                MarketTick canonicalTick = canonical[i];
                var key = ProjectionTradeFingerprint.From(canonicalTick);
                if (!legacyByTrade.TryGetValue(key, out Queue<MarketTick> bucket) || bucket.Count == 0)
                {
                    missingInLegacy++;
                    continue;
                }
                MarketTick legacyTick = bucket.Dequeue();
                matched++;
                float drift = Math.Abs(canonicalTick.VisualIndex - legacyTick.VisualIndex);
                // A drift exactly equal to the tolerance is not counted, and maxDrift only tracks
                // drifted ticks, so it stays 0 when every match is within tolerance.
                if (drift > tolerance)
                {
                    visualDrifted++;
                    maxDrift = Math.Max(maxDrift, drift);
                }
            }

            // Whatever no canonical tick consumed is extra in the legacy snapshot.
            foreach (Queue<MarketTick> bucket in legacyByTrade.Values) extraInLegacy += bucket.Count;
            return new ChartProjectionComparison(
                canonicalCount,
                legacyCount,
                matched,
                missingInLegacy,
                extraInLegacy,
                visualDrifted,
                maxDrift);
        }

        /// <summary>
        /// Identity key for a trade; row indexes and trade ids are left out, so two snapshots built
        /// by different paths can still match.
        /// </summary>
        private readonly struct ProjectionTradeFingerprint : IEquatable<ProjectionTradeFingerprint>
        {
            private readonly long timeMs;
            private readonly long priceTicks;
            private readonly long sizeTicks;
            private readonly bool isBuy;

            private ProjectionTradeFingerprint(long timeMs, long priceTicks, long sizeTicks, bool isBuy)
            {
                this.timeMs = timeMs;
                this.priceTicks = priceTicks;
                this.sizeTicks = sizeTicks;
                this.isBuy = isBuy;
            }

            public static ProjectionTradeFingerprint From(MarketTick tick)
            {
                return new ProjectionTradeFingerprint(tick.TimeMs, Quantize(tick.Price), Quantize(tick.Size), tick.IsBuy);
            }

            public bool Equals(ProjectionTradeFingerprint other)
            {
                return timeMs == other.timeMs && priceTicks == other.priceTicks && sizeTicks == other.sizeTicks && isBuy == other.isBuy;
            }

            public override bool Equals(object obj) => obj is ProjectionTradeFingerprint other && Equals(other);
            public override int GetHashCode() => HashCode.Combine(timeMs, priceTicks, sizeTicks, isBuy);

            private static long Quantize(float value)
            {
                // Scales by 1e8 and rounds away from zero in double precision, so two floats match
                // when they agree to 8 decimal places; for example 0.5 becomes 50,000,000.
                return (long)Math.Round(value * 100000000.0, MidpointRounding.AwayFromZero);
            }
        }
    }
}
