/*
 * Decides whether an incoming trade may change the visible chart by checking, in order, the trade
 * fields, the presence of exchange time, the chart session id, and the gap between the caller's
 * visual index and the index projected from exchange time. Decide only returns a decision value.
 * The apply source string decides whether a missing time and excess drift are handled strictly.
 */
using System;

namespace TickTerminalBench
{
    /// <summary>
    /// Deterministic policy for runtime chart/filter synchronization.
    /// The runtime watcher receives visual/data signals from the bench and uses this policy
    /// to decide whether a trade may mutate the visible chart, a detect filter, or only cache.
    /// </summary>
    public readonly struct ChartFilterWatcherDecision
    {
        public readonly ChartFilterWatcherAction Action;
        public readonly float CorrectedVisualIndex;
        public readonly float ExpectedVisualIndex;
        public readonly float VisualDrift;
        public readonly string Reason;

        /// <summary>
        /// Accepted and corrected trades are both applied; every rejection action is not.
        /// </summary>
        public bool ShouldApply => Action == ChartFilterWatcherAction.Accept ||
                                   Action == ChartFilterWatcherAction.CorrectVisualIndex;

        public bool IsCorrection => Action == ChartFilterWatcherAction.CorrectVisualIndex;

        public ChartFilterWatcherDecision(
            ChartFilterWatcherAction action,
            float correctedVisualIndex,
            float expectedVisualIndex,
            float visualDrift,
            string reason)
        {
            Action = action;
            CorrectedVisualIndex = correctedVisualIndex;
            ExpectedVisualIndex = expectedVisualIndex;
            // Drift is kept non-negative and a null reason becomes empty, so callers can log both
            // directly.
            VisualDrift = Math.Max(0f, visualDrift);
            Reason = reason ?? string.Empty;
        }
    }

    public static class ChartFilterWatcherAdapter
    {
        public static ChartFilterWatcherDecision Decide(
            string symbol,
            float price,
            float size,
            long timeMs,
            float visualIndex,
            int chartSessionId,
            int expectedSessionId,
            bool hasVisualTimebase,
            MarketVisualTimebase timebase,
            float visualTicksPerSecond,
            string applySource)
        {
            bool strictTimeSource = IsStrictTimebaseSource(applySource);

            if (string.IsNullOrWhiteSpace(symbol) ||
                price <= 0f ||
                size <= 0f ||
                float.IsNaN(visualIndex) ||
                float.IsInfinity(visualIndex))
                return new ChartFilterWatcherDecision(ChartFilterWatcherAction.RejectInvalid, visualIndex, visualIndex, 0f, "invalid_trade_or_visual");

            // A trade without exchange time passes from a non-strict source with its own visual
            // index but is rejected from a strict one such as "live".
            if (timeMs <= 0)
            {
                if (!strictTimeSource)
                    return new ChartFilterWatcherDecision(ChartFilterWatcherAction.Accept, visualIndex, visualIndex, 0f, "legacy_without_exchange_time");

                return new ChartFilterWatcherDecision(ChartFilterWatcherAction.RejectInvalid, visualIndex, visualIndex, 0f, "missing_exchange_time");
            }

            // The session check runs only when both ids are positive; a zero or negative id on
            // either side skips it.
            if (chartSessionId > 0 && expectedSessionId > 0 && chartSessionId != expectedSessionId)
                return new ChartFilterWatcherDecision(ChartFilterWatcherAction.RejectStaleSession, visualIndex, visualIndex, 0f, "stale_chart_session");

            // Without a timebase the caller's visualIndex remains the source of truth:
            // the watcher can only guard session staleness but cannot verify exchange-time drift.
            if (!hasVisualTimebase || !timebase.IsValid)
                return new ChartFilterWatcherDecision(ChartFilterWatcherAction.Accept, visualIndex, visualIndex, 0f, "no_timebase");

            // Ticks per second are floored at 1 and the tolerance is at least 2 visual ticks: at
            // 10 ticks per second it is 12.5, at 1 it is 2.
            float tps = Math.Max(1f, visualTicksPerSecond);
            float expected = timebase.ToVisualIndex(timeMs, tps);
            float drift = Math.Abs(visualIndex - expected);
            float tolerance = Math.Max(2f, tps * 1.25f);

            // Only strict sources are moved to the projected index; a non-strict source keeps its
            // own index but still reports the expected index and the drift.
            if (drift > tolerance && strictTimeSource)
            {
                return new ChartFilterWatcherDecision(
                    ChartFilterWatcherAction.CorrectVisualIndex,
                    expected,
                    expected,
                    drift,
                    "timebase_visual_drift_corrected");
            }

            return new ChartFilterWatcherDecision(ChartFilterWatcherAction.Accept, visualIndex, expected, drift, "accepted");
        }

        public static bool IsStrictTimebaseSource(string applySource)
        {
            // Matching ignores case and surrounding spaces. Any source containing "repair" or
            // "snapshot" is strict, the others must match exactly, and null or blank is never
            // strict.
            string source = (applySource ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(source))
                return false;

            return source == "live" ||
                   source.Contains("repair") ||
                   source.Contains("snapshot") ||
                   source == "progressive_history" ||
                   source == "inactive_hot_sync" ||
                   source == "detect_setup_snapshot" ||
                   source == "warmup_snapshot" ||
                   source == "rest_recent" ||
                   source == "local_restore";
        }
    }
}
