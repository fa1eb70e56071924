/*
 * Immutable snapshot of the market-store shadow observer's counters: adapted, rejected, conflicts
 * and the last reject reason, where a null reason is stored as an empty string.
 */
namespace TickTerminalBench
{
    public readonly struct CanonicalMarketStoreShadowStats
    {
        public long Adapted { get; }
        public long Rejected { get; }
        public long Conflicts { get; }
        public string LastRejectReason { get; }

        public CanonicalMarketStoreShadowStats(
            long adapted,
            long rejected,
            long conflicts,
            string lastRejectReason)
        {
            Adapted = adapted;
            Rejected = rejected;
            Conflicts = conflicts;
            LastRejectReason = lastRejectReason ?? string.Empty;
        }
    }
}
