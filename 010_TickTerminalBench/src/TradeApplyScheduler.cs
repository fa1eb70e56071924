/*
 * Splits one frame's trade-apply budget across six lanes and tells long apply loops when to yield
 * to the next frame. Plan hands out the shared total in a fixed priority order, setup first paint,
 * live, repair, active history, inactive hot sync, then spot, with each lane capped by its own
 * per-frame maximum.
 */
using System;

namespace TickTerminalBench
{
    /// <summary>
    /// Budgeted trade application lane.
    ///
    /// The scheduler only decides how many already-validated trades may be applied in this
    /// frame and which lane may consume them. It never changes traffic identity: a trade is
    /// accepted or routed earlier by generation/symbol/session/timebase rules.
    /// </summary>
    public static class TradeApplyScheduler
    {
        /// <summary>
        /// Upper bound for inactive/detect cache-only trades per frame.
        /// </summary>
        public const int MaxInactiveTradesAppliedPerFrame = 32;

        /// <summary>
        /// An interval of 1 checks the clock after every item.
        /// </summary>
        public const int DefaultTimeCheckInterval = 1;

        public readonly struct PlanResult
        {
            public readonly int SetupFirstPaint;
            public readonly int Live;
            public readonly int Repair;
            public readonly int ActiveHistory;
            public readonly int InactiveHotSync;
            public readonly int Spot;
            public readonly int Total;

            public PlanResult(
                int setupFirstPaint,
                int live,
                int repair,
                int activeHistory,
                int inactiveHotSync,
                int spot,
                int total)
            {
                SetupFirstPaint = Math.Max(0, setupFirstPaint);
                Live = Math.Max(0, live);
                Repair = Math.Max(0, repair);
                ActiveHistory = Math.Max(0, activeHistory);
                InactiveHotSync = Math.Max(0, inactiveHotSync);
                Spot = Math.Max(0, spot);
                Total = Math.Max(0, total);
            }
        }

        public static PlanResult Plan(
            int setupPending,
            int livePending,
            int repairPending,
            int activeHistoryPending,
            int inactivePending,
            int spotPending,
            int maxSetupPerFrame,
            int maxLivePerFrame,
            int maxHistoryPerFrame,
            int maxTotalPerFrame)
        {
            // A total of 0 or less applies nothing, while lane maxima below 1 are raised to 1.
            int remaining = Math.Max(0, maxTotalPerFrame);

            // Example with total 100: setup with 10 pending (max 20) takes 10, live with 200
            // pending (max 50) takes 50, repair with 30 pending (history max 25) takes 25, active
            // history gets the last 15, inactive and spot get 0, and Total is 100.
            int setup = Take(ref remaining, setupPending, Math.Max(1, maxSetupPerFrame));
            int live = Take(ref remaining, livePending, Math.Max(1, maxLivePerFrame));
            int repair = Take(ref remaining, repairPending, Math.Max(1, maxHistoryPerFrame));
            int activeHistory = Take(ref remaining, activeHistoryPending, Math.Max(1, maxHistoryPerFrame));
            // Inactive trades share the history maximum but never exceed 32 per frame.
            int inactive = Take(ref remaining, inactivePending, Math.Min(Math.Max(1, maxHistoryPerFrame), MaxInactiveTradesAppliedPerFrame));
            int spot = Take(ref remaining, spotPending, Math.Max(1, maxLivePerFrame));

            // Total counts what the lanes took, which is below the budget when little is pending.
            return new PlanResult(setup, live, repair, activeHistory, inactive, spot, Math.Max(0, maxTotalPerFrame) - remaining);
        }

        private static int Take(ref int remaining, int pending, int maxBudget)
        {
            if (remaining <= 0 || pending <= 0 || maxBudget <= 0)
                return 0;

            int taken = Math.Min(pending, Math.Min(maxBudget, remaining));
            remaining -= taken;
            return taken;
        }

        /// <summary>
        /// Cooperative frame-budget guard for long synchronous apply loops.
        ///
        /// The budget applies only after at least one item was processed in this frame.
        /// </summary>
        public static bool ShouldYieldToFrame(
            int processedInFrame,
            float elapsedMs,
            float maxApplyMs,
            int checkInterval = DefaultTimeCheckInterval,
            int minimumProcessedBeforeYield = 0)
        {
            // Never yields before the first item or when the time budget is 0 or less, so each
            // frame makes progress.
            if (processedInFrame <= 0 || maxApplyMs <= 0f)
                return false;

            if (processedInFrame < Math.Max(0, minimumProcessedBeforeYield))
                return false;

            // Example: with interval 16, minimum 32 and a 4ms budget at 4.2ms elapsed, 40
            // processed does not yield because 40 is not a multiple of 16, while 64 does.
            int interval = Math.Max(1, checkInterval);
            if ((processedInFrame % interval) != 0)
                return false;

            return elapsedMs >= maxApplyMs;
        }
    }
}
