/*
 * Turns cache and market-feed measurements into a terminal readiness report.
 * CacheAvailabilityLatch keeps a cache counted as available through short runs of failed probes
 * after a success. UniverseWarmupObservation and HotUniverseWarmupSummary reduce per-symbol cache
 * rows to counts and extremes. TerminalReadinessInput carries those figures and the active chart's
 * feed state into TerminalReadinessAggregator, which names the first failing check, maps it to a
 * state, scores progress and records the time to first Ready. The aggregator keeps state between
 * calls, so its result depends on the order of earlier inputs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TickTerminalBench
{
    /// <summary>
    /// Before any success, every failure returns false. After a success, failures return true until
    /// the failure count reaches the limit and the offline time also exceeds the grace period. For
    /// example, with a limit of 3, a grace of 5000 and a success at 1000: failures at 2000 and 3000
    /// give true; a failure at 4000 (count 3, offline 3000) gives true; a failure at 7000 (count 4,
    /// offline 6000) gives false.
    /// </summary>
    public sealed class CacheAvailabilityLatch
    {
        private readonly int maximumConsecutiveFailures;
        private readonly long gracePeriodMs;
        private bool hasSuccessfulProbe;
        private long lastSuccessfulProbeMs;

        public CacheAvailabilityLatch(
            int maximumConsecutiveFailures,
            long gracePeriodMs)
        {
            // The limit is at least 1. With a limit of 1, only the grace period keeps a failing
            // cache available.
            this.maximumConsecutiveFailures = Math.Max(1, maximumConsecutiveFailures);
            this.gracePeriodMs = Math.Max(0, gracePeriodMs);
        }

        public int ConsecutiveFailures { get; private set; }

        public bool Observe(bool success, long observedAtMs)
        {
            if (success)
            {
                hasSuccessfulProbe = true;
                // Negative timestamps are stored as 0.
                lastSuccessfulProbeMs = Math.Max(0, observedAtMs);
                ConsecutiveFailures = 0;
                return true;
            }

            ConsecutiveFailures++;
            if (!hasSuccessfulProbe)
                return false;

            // Clamped to 0 when a failure is stamped earlier than the last success.
            long offlineDurationMs = Math.Max(
                0,
                observedAtMs - lastSuccessfulProbeMs);
            return ConsecutiveFailures < maximumConsecutiveFailures ||
                offlineDurationMs <= gracePeriodMs;
        }
    }

    /// <summary>
    /// Negatives are clamped to zero, the allowed gap to at least 1, and a null symbol becomes
    /// empty, so IsReady never compares negative values.
    /// </summary>
    public readonly struct UniverseWarmupObservation
    {
        public UniverseWarmupObservation(
            string symbol,
            float cachedMinutes,
            long feedLagMs,
            long internalGapMs,
            long maximumAllowedGapMs)
        {
            Symbol = symbol ?? string.Empty;
            CachedMinutes = Math.Max(0f, cachedMinutes);
            FeedLagMs = Math.Max(0, feedLagMs);
            InternalGapMs = Math.Max(0, internalGapMs);
            MaximumAllowedGapMs = Math.Max(1, maximumAllowedGapMs);
        }

        public string Symbol { get; }
        public float CachedMinutes { get; }
        public long FeedLagMs { get; }
        public long InternalGapMs { get; }
        public long MaximumAllowedGapMs { get; }

        public bool IsReady
        {
            get
            {
                // Equal values pass. A row needs at least 14.85 cached minutes, and both its feed
                // lag and its internal gap must be within the allowed gap.
                return CachedMinutes >= 14.85f &&
                    FeedLagMs <= MaximumAllowedGapMs &&
                    InternalGapMs <= MaximumAllowedGapMs;
            }
        }
    }

    public readonly struct HotUniverseWarmupSummary
    {
        public HotUniverseWarmupSummary(
            int ready,
            int total,
            float minimumHistoryMinutes,
            long maximumFeedLagMs,
            int blockingGaps)
        {
            Ready = Math.Max(0, ready);
            Total = Math.Max(0, total);
            MinimumHistoryMinutes = Math.Max(0f, minimumHistoryMinutes);
            MaximumFeedLagMs = Math.Max(0, maximumFeedLagMs);
            BlockingGaps = Math.Max(0, blockingGaps);
        }

        public int Ready { get; }
        public int Total { get; }
        public float MinimumHistoryMinutes { get; }
        public long MaximumFeedLagMs { get; }
        public int BlockingGaps { get; }

        public static HotUniverseWarmupSummary Calculate(
            IReadOnlyList<UniverseWarmupObservation> rows)
        {
            // A null or empty list yields all zeros. The minimum starts at float.MaxValue so the
            // first row sets it.
            int total = rows?.Count ?? 0;
            int ready = 0;
            int gaps = 0;
            float minimumHistory = total > 0 ? float.MaxValue : 0f;
            long maximumLag = 0;

            for (int i = 0; i < total; i++)
            {
                UniverseWarmupObservation row = rows[i];
                if (row.IsReady)
                    ready++;
                minimumHistory = Math.Min(minimumHistory, row.CachedMinutes);
                maximumLag = Math.Max(maximumLag, row.FeedLagMs);
                // Only internal gaps count as blocking. Excess feed lag makes a row not ready but
                // is not a gap. For example, rows (20 min, lag 300, gap 0, limit 1000) and (10
                // min, lag 1500, gap 2000, limit 1000) give ready 1, total 2, minimum 10, maximum
                // lag 1500, gaps 1.
                if (row.InternalGapMs > row.MaximumAllowedGapMs)
                    gaps++;
            }

            return new HotUniverseWarmupSummary(
                ready,
                total,
                minimumHistory == float.MaxValue ? 0f : minimumHistory,
                maximumLag,
                gaps);
        }
    }

    public readonly struct TerminalReadinessInput
    {
        /// <summary>
        /// Negatives are clamped to zero. The active lag limit is at least 1. An ObservedAtMs of 0
        /// means no timestamp, which makes the time to ready report 0.
        /// </summary>
        public TerminalReadinessInput(
            bool cacheServiceAvailable,
            bool universeAvailable,
            long universeAgeMs,
            int hotReady,
            int hotTotal,
            int minimumHotHistorySeconds,
            long maximumHotFeedLagMs,
            int hotBlockingGaps,
            bool activeChart,
            string activeSymbol,
            bool activeFeedStreaming,
            int activeHistorySeconds,
            long activeFeedLagMs,
            long activeMaximumFeedLagMs,
            int activeOpenGaps,
            bool activeBlockingGap,
            long observedAtMs = 0)
        {
            CacheServiceAvailable = cacheServiceAvailable;
            UniverseAvailable = universeAvailable;
            UniverseAgeMs = Math.Max(0, universeAgeMs);
            HotReady = Math.Max(0, hotReady);
            HotTotal = Math.Max(0, hotTotal);
            MinimumHotHistorySeconds = Math.Max(0, minimumHotHistorySeconds);
            MaximumHotFeedLagMs = Math.Max(0, maximumHotFeedLagMs);
            HotBlockingGaps = Math.Max(0, hotBlockingGaps);
            ActiveChart = activeChart;
            ActiveSymbol = activeSymbol ?? string.Empty;
            ActiveFeedStreaming = activeFeedStreaming;
            ActiveHistorySeconds = Math.Max(0, activeHistorySeconds);
            ActiveFeedLagMs = Math.Max(0, activeFeedLagMs);
            ActiveMaximumFeedLagMs = Math.Max(1, activeMaximumFeedLagMs);
            ActiveOpenGaps = Math.Max(0, activeOpenGaps);
            ActiveBlockingGap = activeBlockingGap;
            ObservedAtMs = Math.Max(0, observedAtMs);
        }

        public bool CacheServiceAvailable { get; }
        public bool UniverseAvailable { get; }
        public long UniverseAgeMs { get; }
        public int HotReady { get; }
        public int HotTotal { get; }
        public int MinimumHotHistorySeconds { get; }
        public long MaximumHotFeedLagMs { get; }
        public int HotBlockingGaps { get; }
        public bool ActiveChart { get; }
        public string ActiveSymbol { get; }
        public bool ActiveFeedStreaming { get; }
        public int ActiveHistorySeconds { get; }
        public long ActiveFeedLagMs { get; }
        public long ActiveMaximumFeedLagMs { get; }
        public int ActiveOpenGaps { get; }
        public bool ActiveBlockingGap { get; }

        public long ObservedAtMs { get; }
    }

    public readonly struct TerminalReadinessSnapshot
    {
        public TerminalReadinessSnapshot(
            TerminalReadinessState state,
            float progressPercent,
            int hotReady,
            int hotTotal,
            int minimumHotHistorySeconds,
            long maximumHotFeedLagMs,
            int hotBlockingGaps,
            string activeSymbol,
            string activeSymbolState,
            int activeHistorySeconds,
            long activeFeedLagMs,
            int activeOpenGaps,
            string blockingReason,
            long timeToReadyMs,
            string transition)
        {
            State = state;
            // Progress is clamped to 0–100. Other numbers are stored as given, and null strings
            // become empty.
            ProgressPercent = Math.Max(0f, Math.Min(100f, progressPercent));
            HotReady = hotReady;
            HotTotal = hotTotal;
            MinimumHotHistorySeconds = minimumHotHistorySeconds;
            MaximumHotFeedLagMs = maximumHotFeedLagMs;
            HotBlockingGaps = hotBlockingGaps;
            ActiveSymbol = activeSymbol ?? string.Empty;
            ActiveSymbolState = activeSymbolState ?? string.Empty;
            ActiveHistorySeconds = activeHistorySeconds;
            ActiveFeedLagMs = activeFeedLagMs;
            ActiveOpenGaps = activeOpenGaps;
            BlockingReason = blockingReason ?? string.Empty;
            TimeToReadyMs = timeToReadyMs;
            Transition = transition ?? string.Empty;
        }

        public TerminalReadinessState State { get; }
        public float ProgressPercent { get; }
        public int HotReady { get; }
        public int HotTotal { get; }
        public int MinimumHotHistorySeconds { get; }
        public long MaximumHotFeedLagMs { get; }
        public int HotBlockingGaps { get; }
        public string ActiveSymbol { get; }
        public string ActiveSymbolState { get; }
        public int ActiveHistorySeconds { get; }
        public long ActiveFeedLagMs { get; }
        public int ActiveOpenGaps { get; }
        public string BlockingReason { get; }
        public long TimeToReadyMs { get; }
        public string Transition { get; }
    }

    public sealed class TerminalReadinessAggregator
    {
        /// <summary>
        /// For example, 19 of 20 hot symbols ready is 0.95 and passes; 18 of 20 is 0.9 and fails.
        /// </summary>
        public const long MaximumUniverseAgeMs = 90000;
        public const int RequiredHistorySeconds = 900;
        public const float RequiredHotReadyRatio = 0.95f;

        /// <summary>
        /// hasReachedReady is never reset, so blockers after the first Ready give Degraded instead
        /// of Warming. timeToReadyMs stays -1 until then.
        /// </summary>
        bool hasEvaluated;
        bool hasReachedReady;
        long firstObservedAtMs;
        long timeToReadyMs = -1;
        TerminalReadinessState previousState;

        public TerminalReadinessSnapshot Evaluate(TerminalReadinessInput input)
        {
            if (!hasEvaluated)
            {
                hasEvaluated = true;
                // The first call sets the timing baseline and treats Cold as the earlier state, so
                // a first Cold result reports no transition.
                firstObservedAtMs = input.ObservedAtMs;
                previousState = TerminalReadinessState.Cold;
            }

            string blocker = FindBlocker(input);
            TerminalReadinessState state;
            // Cache and universe blockers always give Cold, even after Ready was reached.
            if (blocker == "cache_unavailable" ||
                blocker == "universe_unavailable" ||
                blocker == "universe_stale")
            {
                state = TerminalReadinessState.Cold;
            }
            else if (blocker == "none")
            {
                state = TerminalReadinessState.Ready;
                if (!hasReachedReady)
                {
                    hasReachedReady = true;
                    // Recorded only once. For example, a first input at 1000 and the first Ready
                    // at 46000 give 45000. It is 0 if either timestamp is 0.
                    timeToReadyMs = input.ObservedAtMs > 0 && firstObservedAtMs > 0
                        ? Math.Max(0, input.ObservedAtMs - firstObservedAtMs)
                        : 0;
                }
            }
            else
            {
                state = hasReachedReady ? TerminalReadinessState.Degraded : TerminalReadinessState.Warming;
            }

            // Only Ready reports 100; every other state's score is capped at 99.
            float progress = state == TerminalReadinessState.Ready
                ? 100f
                : CalculateProgress(input);
            // Uses the enum names, for example "Warming->Ready", and stays empty while the state
            // is unchanged.
            string transition = state == previousState
                ? string.Empty
                : previousState + "->" + state;
            previousState = state;
            // Judged separately from the blocker, so the chart can read READY while the hot
            // universe still blocks.
            string activeState = !input.ActiveChart
                ? "NO_CHART"
                : IsActiveChartReady(input) ? "READY" : "NOT_READY";

            return new TerminalReadinessSnapshot(
                state,
                progress,
                input.HotReady,
                input.HotTotal,
                input.MinimumHotHistorySeconds,
                input.MaximumHotFeedLagMs,
                input.HotBlockingGaps,
                input.ActiveSymbol,
                activeState,
                input.ActiveHistorySeconds,
                input.ActiveFeedLagMs,
                input.ActiveOpenGaps,
                blocker,
                timeToReadyMs,
                transition);
        }

        /// <summary>
        /// Checks run in order: infrastructure, then the hot universe, then the active chart. Only
        /// the first failure is reported. Without an active chart, the hot checks alone decide, and
        /// ActiveOpenGaps is never consulted.
        /// </summary>
        static string FindBlocker(TerminalReadinessInput input)
        {
            if (!input.CacheServiceAvailable) return "cache_unavailable";
            if (!input.UniverseAvailable) return "universe_unavailable";
            if (input.UniverseAgeMs > MaximumUniverseAgeMs) return "universe_stale";
            if (input.HotTotal <= 0) return "hot_universe_empty";
            // Float division, so 19/20 is 0.95 rather than 0.
            if (input.HotReady / (float)input.HotTotal < RequiredHotReadyRatio)
                return "hot_universe_incomplete";
            if (input.HotBlockingGaps > 0) return "hot_universe_gap";

            if (!input.ActiveChart) return "none";
            if (!input.ActiveFeedStreaming) return "active_feed_offline";
            if (input.ActiveHistorySeconds < RequiredHistorySeconds)
                return "active_history_incomplete";
            if (input.ActiveFeedLagMs > input.ActiveMaximumFeedLagMs)
                return "active_feed_stale";
            if (input.ActiveBlockingGap) return "active_gap";
            return "none";
        }

        static bool IsActiveChartReady(TerminalReadinessInput input)
        {
            return input.ActiveFeedStreaming &&
                input.ActiveHistorySeconds >= RequiredHistorySeconds &&
                input.ActiveFeedLagMs <= input.ActiveMaximumFeedLagMs &&
                !input.ActiveBlockingGap;
        }

        /// <summary>
        /// Weights are 10 for the cache, 10 for a fresh universe and up to 55 for the hot ratio.
        /// Without a chart a flat 25 is added; with one, streaming adds 10, history up to 10 and no
        /// blocking gap 5. Feed lag is not scored. For example, 15 of 20 hot ready and a streaming
        /// chart with 450 s of history and no gap gives 10+10+41.25+10+5+5 = 81.25.
        /// </summary>
        static float CalculateProgress(TerminalReadinessInput input)
        {
            float score = input.CacheServiceAvailable ? 10f : 0f;
            score += input.UniverseAvailable && input.UniverseAgeMs <= MaximumUniverseAgeMs
                ? 10f
                : 0f;
            float ratio = input.HotTotal > 0
                ? Math.Min(1f, input.HotReady / (float)input.HotTotal)
                : 0f;
            score += ratio * 55f;
            if (!input.ActiveChart)
                return Math.Min(99f, score + 25f);

            score += input.ActiveFeedStreaming ? 10f : 0f;
            score += Math.Min(1f, input.ActiveHistorySeconds / (float)RequiredHistorySeconds) * 10f;
            score += !input.ActiveBlockingGap ? 5f : 0f;
            return Math.Min(99f, score);
        }
    }

    /// <summary>
    /// Public fields under [Serializable], the shape Unity's serializer reads. The trade and watch
    /// arrays hold per-symbol rows.
    /// </summary>
    [Serializable]
    public sealed class UniverseReadinessPayload
    {
        public string at;
        public UniverseReadinessRow[] trade;
        public UniverseReadinessRow[] watch;
    }

    [Serializable]
    public sealed class UniverseReadinessRow
    {
        public string symbol;
        public string universe;
        public long lastTradeAgeMs;
        public long internalGapMs;
        public float cachedMinutes;
        public string cacheStatusSource;

        /// <summary>
        /// Rows whose source exactly equals "go-v2-hot-ring" (ordinal, case-sensitive) report 0
        /// known minutes whatever their cachedMinutes. All other rows, including those with a null
        /// source, report cachedMinutes.
        /// </summary>
        public float KnownHistoryMinutes
        {
            get
            {
                return string.Equals(
                    cacheStatusSource,
                    "go-v2-hot-ring",
                    StringComparison.Ordinal)
                    ? 0f
                    : cachedMinutes;
            }
        }
    }
}
