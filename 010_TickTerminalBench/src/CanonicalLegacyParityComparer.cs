/*
 * Measures whether a canonical chart projection and the legacy tick cache hold the same trades at
 * the same chart positions. Both comparisons index the legacy ticks by MarketTradeKey, built from
 * the normalized symbol, time, price, size, side and trade id, then walk the canonical ticks and
 * look each one up. CompareIdentity counts matches, one-sided trades and payload conflicts.
 * CompareProjection measures VisualIndex drift for matched trades whose payloads agree. A null
 * canonical snapshot counts as empty.
 */
using System;
using System.Collections.Generic;

namespace TickTerminalBench
{
    public readonly struct CanonicalIdentityComparison
    {
        public readonly int CanonicalCount;
        public readonly int LegacyCount;
        public readonly int Matched;
        public readonly int MissingInLegacy;
        public readonly int ExtraInLegacy;
        public readonly int PayloadConflicts;

        /// <summary>
        /// Matched does not take part; only one-sided trades and conflicts break equivalence.
        /// </summary>
        public bool IsEquivalent => MissingInLegacy == 0 && ExtraInLegacy == 0 && PayloadConflicts == 0;

        public CanonicalIdentityComparison(int canonicalCount, int legacyCount, int matched,
            int missingInLegacy, int extraInLegacy, int payloadConflicts)
        {
            CanonicalCount = canonicalCount;
            LegacyCount = legacyCount;
            Matched = matched;
            MissingInLegacy = missingInLegacy;
            ExtraInLegacy = extraInLegacy;
            PayloadConflicts = payloadConflicts;
        }
    }

    public readonly struct CanonicalProjectionParity
    {
        public readonly int IdentityMatched;
        public readonly int VisualCompared;
        public readonly int VisualDrifted;
        public readonly float MaxVisualDrift;

        /// <summary>
        /// Equivalent only when every identity match also had an equal payload and none drifted
        /// past the tolerance.
        /// </summary>
        public bool IsEquivalent => VisualCompared == IdentityMatched && VisualDrifted == 0;

        public CanonicalProjectionParity(int identityMatched, int visualCompared,
            int visualDrifted, float maxVisualDrift)
        {
            IdentityMatched = identityMatched;
            VisualCompared = visualCompared;
            VisualDrifted = visualDrifted;
            MaxVisualDrift = Math.Max(0f, maxVisualDrift);
        }
    }

    public static class CanonicalLegacyParityComparer
    {
        public static CanonicalIdentityComparison CompareIdentity(
            string symbol,
            ChartProjectionSnapshot canonical,
            MarketTickRenderSnapshot legacyMatches,
            int legacyCountInCanonicalTimeRange)
        {
            int canonicalCount = canonical != null ? canonical.Count : 0;
            Dictionary<MarketTradeKey, MarketTick> legacy = BuildIdentityMap(symbol, legacyMatches);
            int matched = 0;
            int payloadConflicts = 0;
            for (int index = 0; index < canonicalCount; index++)
            {
                MarketTick tick = canonical[index];
                var key = MarketTradeKey.FromTrade(
                    NormalizeSymbol(symbol), tick.TimeMs, tick.Price, tick.Size, tick.IsBuy, tick.TradeId);
                // A canonical tick with no legacy counterpart, including one whose key is invalid,
                // is counted later as missing in legacy.
                if (!legacy.TryGetValue(key, out MarketTick legacyTick)) continue;
                matched++;
                if (!SamePayload(tick, legacyTick)) payloadConflicts++;
            }
            // Legacy trades in the canonical time range but absent from legacyMatches still count
            // as extra; for example, 10 canonical, 9 matches, 12 in range and 9 matched give 1
            // missing and 3 extra.
            int comparableLegacyCount = Math.Max(legacyMatches.Count, legacyCountInCanonicalTimeRange);
            return new CanonicalIdentityComparison(
                canonicalCount,
                comparableLegacyCount,
                matched,
                Math.Max(0, canonicalCount - matched),
                Math.Max(0, comparableLegacyCount - matched),
                payloadConflicts);
        }

        public static CanonicalProjectionParity CompareProjection(
            string symbol,
            ChartProjectionSnapshot canonical,
            MarketTickRenderSnapshot legacyMatches,
            float visualTolerance)
        {
            int canonicalCount = canonical != null ? canonical.Count : 0;
            Dictionary<MarketTradeKey, MarketTick> legacy = BuildIdentityMap(symbol, legacyMatches);
            int identityMatched = 0;
            int compared = 0;
            int drifted = 0;
            float maxDrift = 0f;
            // The tolerance is floored at 0.001, so a zero or negative input still allows tiny
            // drift.
            float tolerance = Math.Max(0.001f, visualTolerance);
            for (int index = 0; index < canonicalCount; index++)
            {
                MarketTick tick = canonical[index];
                var key = MarketTradeKey.FromTrade(
                    NormalizeSymbol(symbol), tick.TimeMs, tick.Price, tick.Size, tick.IsBuy, tick.TradeId);
                if (!legacy.TryGetValue(key, out MarketTick legacyTick)) continue;
                identityMatched++;
                if (!SamePayload(tick, legacyTick)) continue;
                compared++;
                // With a tolerance of 0.25, visual indexes 10.0 and 10.3 give a drift of 0.3,
                // which is counted and becomes maxDrift if largest.
                float drift = Math.Abs(tick.VisualIndex - legacyTick.VisualIndex);
                if (drift <= tolerance) continue;
                drifted++;
                maxDrift = Math.Max(maxDrift, drift);
            }
            return new CanonicalProjectionParity(identityMatched, compared, drifted, maxDrift);
        }

        static Dictionary<MarketTradeKey, MarketTick> BuildIdentityMap(string symbol, MarketTickRenderSnapshot snapshot)
        {
            string normalized = NormalizeSymbol(symbol);
            var result = new Dictionary<MarketTradeKey, MarketTick>(snapshot.Count);
            for (int index = 0; index < snapshot.Count; index++)
            {
                MarketTick tick = snapshot[index];
                var key = MarketTradeKey.FromTrade(normalized, tick.TimeMs, tick.Price, tick.Size, tick.IsBuy, tick.TradeId);
                // Invalid keys are dropped, and for a duplicate key the first tick in snapshot
                // order wins.
                if (key.IsValid && !result.ContainsKey(key))
                    result.Add(key, tick);
            }
            return result;
        }

        /// <summary>
        /// For float values of magnitude 1 or more, adjacent representable floats differ by more
        /// than 0.0000001, so price and size then pass only when exactly equal.
        /// </summary>
        static bool SamePayload(MarketTick expected, MarketTick actual)
        {
            return expected.TimeMs == actual.TimeMs &&
                Math.Abs(expected.Price - actual.Price) <= 0.0000001f &&
                Math.Abs(expected.Size - actual.Size) <= 0.0000001f &&
                expected.IsBuy == actual.IsBuy;
        }

        static string NormalizeSymbol(string symbol) => (symbol ?? string.Empty).Trim().ToUpperInvariant();
    }
}
