/*
 * Immutable outcome of seeding the canonical store from snapshot commands: readiness, the snapshot
 * size, how many commands were accepted, merged or rejected, and the event-time span.
 * CanonicalBootstrapCoverage.FromBootstrap copies the size, span and readiness.
 */
namespace TickTerminalBench
{
    public readonly struct CanonicalBootstrapResult
    {
        public bool IsReady { get; }
        public int SnapshotCount { get; }
        public int Accepted { get; }
        public int Merged { get; }
        public int Rejected { get; }
        public long MinEventTimeMs { get; }
        public long MaxEventTimeMs { get; }

        public CanonicalBootstrapResult(
            bool isReady,
            int snapshotCount,
            int accepted,
            int merged,
            int rejected,
            long minEventTimeMs,
            long maxEventTimeMs)
        {
            IsReady = isReady;
            SnapshotCount = snapshotCount;
            Accepted = accepted;
            Merged = merged;
            Rejected = rejected;
            MinEventTimeMs = minEventTimeMs;
            MaxEventTimeMs = maxEventTimeMs;
        }
    }
}
