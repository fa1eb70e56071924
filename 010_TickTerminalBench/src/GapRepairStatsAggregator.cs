/*
 * Counts gap-repair responses: Record ignores non-terminal stages, adds returned, applied and
 * healed totals, and puts each counted response into at most one outcome bucket, while Snapshot
 * copies the counters into an immutable struct whose rates divide by the request count.
 */
using System;
using System.Globalization;

namespace TickTerminalBench
{
    public readonly struct GapRepairStatsSnapshot
    {
        public readonly int TotalRequests;
        public readonly int Timeouts;
        public readonly int EmptyResponses;
        public readonly int DuplicateOnlyResponses;
        public readonly int UsefulResponses;
        public readonly int ReturnedTradesTotal;
        public readonly int AppliedTradesTotal;
        public readonly int RenderHealedTotal;

        public GapRepairStatsSnapshot(int totalRequests, int timeouts, int emptyResponses, int duplicateOnlyResponses, int usefulResponses, int returnedTradesTotal, int appliedTradesTotal, int renderHealedTotal)
        {
            TotalRequests = totalRequests; Timeouts = timeouts; EmptyResponses = emptyResponses;
            DuplicateOnlyResponses = duplicateOnlyResponses; UsefulResponses = usefulResponses;
            ReturnedTradesTotal = returnedTradesTotal; AppliedTradesTotal = appliedTradesTotal; RenderHealedTotal = renderHealedTotal;
        }

        public float TimeoutRate { get { return Rate(Timeouts); } }
        public float EmptyRate { get { return Rate(EmptyResponses); } }
        public float DuplicateOnlyRate { get { return Rate(DuplicateOnlyResponses); } }
        public float UsefulRate { get { return Rate(UsefulResponses); } }

        /// <summary>
        /// The counts and rates in the gap-repair summary's column order (after utc, realtime and
        /// frame), tab-separated, rates with four decimals.
        /// </summary>
        public string ToTelemetryLine()
        {
            return string.Join("\t", new[]
            {
                TotalRequests.ToString(CultureInfo.InvariantCulture), Timeouts.ToString(CultureInfo.InvariantCulture),
                EmptyResponses.ToString(CultureInfo.InvariantCulture), DuplicateOnlyResponses.ToString(CultureInfo.InvariantCulture),
                UsefulResponses.ToString(CultureInfo.InvariantCulture),
                TimeoutRate.ToString("0.0000", CultureInfo.InvariantCulture), EmptyRate.ToString("0.0000", CultureInfo.InvariantCulture),
                DuplicateOnlyRate.ToString("0.0000", CultureInfo.InvariantCulture), UsefulRate.ToString("0.0000", CultureInfo.InvariantCulture),
                ReturnedTradesTotal.ToString(CultureInfo.InvariantCulture), AppliedTradesTotal.ToString(CultureInfo.InvariantCulture),
                RenderHealedTotal.ToString(CultureInfo.InvariantCulture)
            });
        }
        /// <summary>
        /// Returns 0 when nothing was counted instead of dividing by zero; 3 timeouts of 12
        /// requests gives 0.25.
        /// </summary>
        float Rate(int value) { return TotalRequests > 0 ? (float)value / TotalRequests : 0f; }
    }

    /// <summary>
    /// Pure aggregator for existing bybit.gapRepairStats outcomes.
    /// It never influences repair, scheduling, replay, or scene mutation.
    /// </summary>
    public sealed class GapRepairStatsAggregator
    {
        int totalRequests;
        int timeouts;
        int emptyResponses;
        int duplicateOnlyResponses;
        int usefulResponses;
        int returnedTradesTotal;
        int appliedTradesTotal;
        int renderHealedTotal;
        /// <summary>
        /// Built fresh on each read, so a snapshot never changes with later Record calls.
        /// </summary>
        public GapRepairStatsSnapshot Snapshot { get { return new GapRepairStatsSnapshot(totalRequests, timeouts, emptyResponses, duplicateOnlyResponses, usefulResponses, returnedTradesTotal, appliedTradesTotal, renderHealedTotal); } }

        /// <param name="stage">Existing gapRepairStats callback stage.</param>
        /// <param name="returnedTrades">existing returnedTradesTotal delta for the terminal response.</param>
        /// <param name="appliedTrades">existing appliedTradesTotal delta for the terminal response.</param>
        /// <param name="duplicateEvents">existing duplicateEventsIgnored delta for the terminal response.</param>
        /// <param name="renderHealed">existing renderCandlesHealed delta for the terminal response.</param>
        public void Record(string stage, int returnedTrades, int appliedTrades, int duplicateEvents, int renderHealed)
        {
            // A null stage becomes empty and is therefore ignored.
            string s = stage ?? string.Empty;
            // Only stages with one of these endings or exact names are counted; any other stage
            // returns with every counter unchanged.
            if (!(s.EndsWith("timeout", StringComparison.OrdinalIgnoreCase) || s.EndsWith("empty", StringComparison.OrdinalIgnoreCase) ||
                s.EndsWith("applied", StringComparison.OrdinalIgnoreCase) || s.EndsWith("apply", StringComparison.OrdinalIgnoreCase) ||
                s.EndsWith("apply_queued", StringComparison.OrdinalIgnoreCase) || s.EndsWith("no_apply", StringComparison.OrdinalIgnoreCase) ||
                s.EndsWith("data", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(s, "local_empty", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "remote_empty", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(s, "local_apply_queued", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "remote_apply_queued", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(s, "local_no_apply", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "remote_no_apply", StringComparison.OrdinalIgnoreCase))) return;
            totalRequests++;
            // Negative deltas add nothing to the totals.
            returnedTradesTotal += Math.Max(0, returnedTrades);
            appliedTradesTotal += Math.Max(0, appliedTrades);
            renderHealedTotal += Math.Max(0, renderHealed);
            // Buckets are chosen in order: timeout, no returned trades, duplicates only, useful. 5
            // returned, 0 applied, 5 duplicates is duplicate-only; 5 returned, 0 applied, 2
            // duplicates and nothing healed adds only to the total.
            if (s.EndsWith("timeout", StringComparison.OrdinalIgnoreCase)) { timeouts++; return; }
            if (returnedTrades <= 0) { emptyResponses++; return; }
            if (appliedTrades <= 0 && duplicateEvents >= returnedTrades) { duplicateOnlyResponses++; return; }
            if (appliedTrades > 0 || renderHealed > 0) usefulResponses++;
        }
    }
}
