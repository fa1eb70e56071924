/*
 * Splits a visible visual-index range into three render layers behind the live edge: a hot layer
 * of exact trades nearest liveVisualEnd, a warm aggregated layer before it, and a cold static
 * layer further back. Plan converts the seconds in the settings into visual units with
 * visualTicksPerSecond and shortens the hot layer when trade density would exceed the
 * exact-primitive budget. It sizes aggregate buckets so that neither aggregate layer exceeds its
 * primitive cap. The settings normalize their inputs so the layers nest and the hard limit covers
 * all three budgets; every count in the plan is an estimate.
 */
using UnityEngine;

namespace TickTerminalBench
{
    public readonly struct ChartRenderLayerWindow
    {
        public readonly ChartRenderLayerKind Kind;
        public readonly float VisualStart;
        public readonly float VisualEnd;
        public readonly float BucketVisualSize;
        public readonly int EstimatedPrimitives;
        public readonly int MaxPrimitives;
        public readonly bool ExactTrades;
        public float VisualSpan => Mathf.Max(0f, VisualEnd - VisualStart);
        /// <summary>
        /// Empty windows made by CreateAggregateWindow have End equal to Start, so they report as
        /// not valid.
        /// </summary>
        public bool IsValid => VisualEnd > VisualStart;

        public ChartRenderLayerWindow(
            ChartRenderLayerKind kind,
            float visualStart,
            float visualEnd,
            float bucketVisualSize,
            int estimatedPrimitives,
            int maxPrimitives,
            bool exactTrades)
        {
            Kind = kind;
            VisualStart = visualStart;
            VisualEnd = visualEnd;
            // Floors keep the bucket size positive, the estimate non-negative and the cap at least
            // 1.
            BucketVisualSize = Mathf.Max(0.001f, bucketVisualSize);
            EstimatedPrimitives = Mathf.Max(0, estimatedPrimitives);
            MaxPrimitives = Mathf.Max(1, maxPrimitives);
            ExactTrades = exactTrades;
        }
    }

    public readonly struct ChartRenderLayerPlan
    {
        public readonly ChartRenderLayerWindow Hot;
        public readonly ChartRenderLayerWindow Warm;
        public readonly ChartRenderLayerWindow Cold;
        public readonly int EstimatedPrimitiveTotal;
        public readonly float HotExactSeconds;
        public readonly float VisualTicksPerSecond;

        public ChartRenderLayerPlan(
            ChartRenderLayerWindow hot,
            ChartRenderLayerWindow warm,
            ChartRenderLayerWindow cold,
            float hotExactSeconds,
            float visualTicksPerSecond)
        {
            Hot = hot;
            Warm = warm;
            Cold = cold;
            // Sum of the three estimates, each already capped by its own window.
            EstimatedPrimitiveTotal = hot.EstimatedPrimitives + warm.EstimatedPrimitives + cold.EstimatedPrimitives;
            HotExactSeconds = hotExactSeconds;
            VisualTicksPerSecond = Mathf.Max(1f, visualTicksPerSecond);
        }
    }

    public readonly struct ChartRenderLayerPlannerSettings
    {
        public readonly float HotTargetSeconds;
        public readonly float HotMinimumSeconds;
        public readonly float WarmSeconds;
        public readonly float WarmBucketSeconds;
        public readonly float ColdMinimumBucketSeconds;
        public readonly int MaxHotExactPrimitives;
        public readonly int MaxWarmPrimitives;
        public readonly int MaxColdPrimitives;
        public readonly int HardPrimitiveLimit;

        /// <summary>
        /// Hot layer targets 300 s with a 60 s minimum, warm reaches back 900 s with 2 s buckets,
        /// and cold buckets are at least 10 s; the budgets are 12000, 2500 and 1500, and the hard
        /// limit of 16000 equals their sum.
        /// </summary>
        public static ChartRenderLayerPlannerSettings Default => new ChartRenderLayerPlannerSettings(
            300f,
            60f,
            900f,
            2f,
            10f,
            12000,
            2500,
            1500,
            16000);

        public ChartRenderLayerPlannerSettings(
            float hotTargetSeconds,
            float hotMinimumSeconds,
            float warmSeconds,
            float warmBucketSeconds,
            float coldMinimumBucketSeconds,
            int maxHotExactPrimitives,
            int maxWarmPrimitives,
            int maxColdPrimitives,
            int hardPrimitiveLimit)
        {
            HotTargetSeconds = Mathf.Max(0.1f, hotTargetSeconds);
            // The minimum is clamped to the target, so the hot window can never have to be longer
            // than its target.
            HotMinimumSeconds = Mathf.Clamp(hotMinimumSeconds, 0.1f, HotTargetSeconds);
            // Warm seconds are at least the hot target, so the warm window never starts after the
            // hot one.
            WarmSeconds = Mathf.Max(HotTargetSeconds, warmSeconds);
            WarmBucketSeconds = Mathf.Max(0.1f, warmBucketSeconds);
            // Cold buckets are never finer than warm buckets.
            ColdMinimumBucketSeconds = Mathf.Max(WarmBucketSeconds, coldMinimumBucketSeconds);
            MaxHotExactPrimitives = Mathf.Max(1, maxHotExactPrimitives);
            MaxWarmPrimitives = Mathf.Max(1, maxWarmPrimitives);
            MaxColdPrimitives = Mathf.Max(1, maxColdPrimitives);
            // The hard limit is raised to at least the sum of the three budgets; with the defaults
            // the sum is 16000, which equals the given limit.
            HardPrimitiveLimit = Mathf.Max(MaxHotExactPrimitives + MaxWarmPrimitives + MaxColdPrimitives, hardPrimitiveLimit);
        }
    }

    public static class ChartRenderLayerPlanner
    {
        public static ChartRenderLayerPlan Plan(
            float visualStart,
            float visualEnd,
            float liveVisualEnd,
            float visualTicksPerSecond,
            int visibleTradeCount,
            ChartRenderLayerPlannerSettings settings)
        {
            // An empty or reversed range is widened to one visual unit, which also keeps the
            // density division below finite.
            if (visualEnd <= visualStart) visualEnd = visualStart + 1f;
            float visualTicksPerSecondSafe = Mathf.Max(1f, visualTicksPerSecond);
            float visibleVisualSpan = visualEnd - visualStart;
            // Average visible trades per visual unit; for example 6000 trades over 600 units give
            // 10.
            float tradesPerVisualTick = Mathf.Max(0f, visibleTradeCount) / Mathf.Max(1f, visibleVisualSpan);
            float hotSeconds = ChooseHotSeconds(visualTicksPerSecondSafe, tradesPerVisualTick, settings);
            // The live edge minus the hot seconds in visual units, but never before visualStart;
            // with 10 units per second, live edge 10000 and 300 s, the result is 7000.
            float hotStart = Mathf.Max(visualStart, liveVisualEnd - hotSeconds * visualTicksPerSecondSafe);
            // The same rule for the warm span; 900 s at 10 units per second from 10000 gives 1000.
            float warmStart = Mathf.Max(visualStart, liveVisualEnd - settings.WarmSeconds * visualTicksPerSecondSafe);
            // Warm ends where hot begins and cold ends where warm begins, both capped at
            // visualEnd. With visible range 0–10000 the layers are cold 0–1000, warm 1000–7000 and
            // hot 7000–10000.
            float warmEnd = Mathf.Min(hotStart, visualEnd);
            float coldEnd = Mathf.Min(warmStart, visualEnd);

            ChartRenderLayerWindow cold = CreateAggregateWindow(
                ChartRenderLayerKind.ColdStatic,
                visualStart,
                coldEnd,
                settings.ColdMinimumBucketSeconds * visualTicksPerSecondSafe,
                settings.MaxColdPrimitives,
                false);
            ChartRenderLayerWindow warm = CreateAggregateWindow(
                ChartRenderLayerKind.WarmAggregate,
                warmStart,
                warmEnd,
                settings.WarmBucketSeconds * visualTicksPerSecondSafe,
                settings.MaxWarmPrimitives,
                false);
            // The hot layer runs to visualEnd, not to liveVisualEnd, and its estimate is capped at
            // the exact budget.
            int hotCount = EstimateCount(hotStart, visualEnd, tradesPerVisualTick);
            hotCount = Mathf.Min(hotCount, settings.MaxHotExactPrimitives);
            var hot = new ChartRenderLayerWindow(
                ChartRenderLayerKind.HotExact,
                hotStart,
                visualEnd,
                0.001f,
                hotCount,
                settings.MaxHotExactPrimitives,
                true);
            return new ChartRenderLayerPlan(hot, warm, cold, hotSeconds, visualTicksPerSecondSafe);
        }

        private static float ChooseHotSeconds(
            float visualTicksPerSecond,
            float tradesPerVisual,
            ChartRenderLayerPlannerSettings settings)
        {
            // With no visible trades the hot window keeps its full target length.
            if (tradesPerVisual <= 0f) return settings.HotTargetSeconds;
            float hotVisualSpan = settings.HotTargetSeconds * visualTicksPerSecond;
            // If the whole target span fits the exact budget, the target is kept.
            if (EstimateCount(0f, hotVisualSpan, tradesPerVisual) <= settings.MaxHotExactPrimitives)
            {
                return settings.HotTargetSeconds;
            }
            // Otherwise the length is the number of seconds the budget can cover at the current
            // trade rate. At 10 trades per unit and 10 units per second, 300 s would need 30000
            // trades, so 12000 / 100 gives 120 s, which is then clamped between the minimum and
            // the target.
            return Mathf.Clamp(
                settings.MaxHotExactPrimitives / Mathf.Max(1f, tradesPerVisual * visualTicksPerSecond),
                settings.HotMinimumSeconds,
                settings.HotTargetSeconds);
        }

        private static ChartRenderLayerWindow CreateAggregateWindow(
            ChartRenderLayerKind kind,
            float visualStart,
            float visualEnd,
            float preferredBucketVisualSize,
            int maxPrimitives,
            bool exactTrades)
        {
            if (visualEnd <= visualStart)
            {
                // An empty span becomes a zero-width window at visualStart with no primitives.
                return new ChartRenderLayerWindow(kind, visualStart, visualStart, preferredBucketVisualSize, 0, maxPrimitives, exactTrades);
            }
            float visualSpan = visualEnd - visualStart;
            float requiredBucketVisualSize = visualSpan / Mathf.Max(1, maxPrimitives);
            // The preferred bucket size is kept unless the span would need more buckets than the
            // cap allows. For warm 1000–7000 at 10 units per second, the preferred size is 20 and
            // the required size is 6000 / 2500 = 2.4, so buckets are 20 and the estimate is 300.
            float bucketSize = Mathf.Max(preferredBucketVisualSize, requiredBucketVisualSize);
            int estimated = Mathf.Min(maxPrimitives, Mathf.CeilToInt(visualSpan / Mathf.Max(0.001f, bucketSize)));
            return new ChartRenderLayerWindow(
                kind,
                visualStart,
                visualEnd,
                bucketSize,
                estimated,
                maxPrimitives,
                exactTrades);
        }

        private static int EstimateCount(float visualStart, float visualEnd, float tradesPerVisual)
        {
            if (visualEnd <= visualStart || tradesPerVisual <= 0f) return 0;
            // Rounding up means any positive density over a non-empty span gives at least one
            // primitive.
            return Mathf.CeilToInt((visualEnd - visualStart) * tradesPerVisual);
        }
    }
}
