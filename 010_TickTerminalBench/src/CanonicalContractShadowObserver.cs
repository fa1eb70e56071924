/*
 * Feeds copied legacy trade commands into a canonical trade store and counts the outcomes. Observe
 * first converts the command through LegacyMarketTradeContractAdapter, stamping it with a
 * per-observer sequence number, then hands the envelope to the store and returns the store's
 * outcome. Adapted and rejected counts are updated with Interlocked, and Stats copies them,
 * together with the latest reject reason, into an immutable snapshot.
 */
using System.Threading;
using Lynx.ChartData.Contracts;

namespace TickTerminalBench
{
    /// <summary>
    /// Parity-only boundary. It adapts a copied legacy command and calls the pure
    /// canonical store.
    /// </summary>
    public readonly struct CanonicalContractShadowStats
    {
        public readonly long Adapted;
        public readonly long Rejected;
        public readonly string LastRejectReason;

        public CanonicalContractShadowStats(long adapted, long rejected, string lastRejectReason)
        {
            Adapted = adapted;
            Rejected = rejected;
            LastRejectReason = lastRejectReason ?? string.Empty;
        }
    }

    public sealed class CanonicalContractShadowObserver
    {
        readonly CanonicalTradeStore store;
        /// <summary>
        /// Shared by all callers; Interlocked.Increment hands each adapted attempt a distinct,
        /// increasing value.
        /// </summary>
        long sequence;
        long adapted;
        long rejected;
        string lastRejectReason = string.Empty;

        public CanonicalContractShadowObserver(CanonicalTradeStore store)
        {
            this.store = store;
        }

        public CanonicalContractShadowStats Stats =>
            new CanonicalContractShadowStats(
                Interlocked.Read(ref adapted), Interlocked.Read(ref rejected), lastRejectReason);

        /// <summary>
        /// Adapts a copied legacy command into the canonical store.
        /// </summary>
        public CanonicalTradeIngestOutcome Observe(
            MarketTradeApplyCommand command,
            int feedGeneration,
            long receiveTimeMs)
        {
            // Without a store, the call is rejected before a sequence number is taken.
            if (store == null)
            {
                Interlocked.Increment(ref rejected);
                lastRejectReason = "canonical_store_missing";
                return CanonicalTradeIngestOutcome.RejectedInvalid;
            }
            // The number is consumed even when adaptation then fails, so the sequences reaching
            // the store can have gaps.
            long localSequence = Interlocked.Increment(ref sequence);
            if (!LegacyMarketTradeContractAdapter.TryAdapt(
                command, feedGeneration, receiveTimeMs, localSequence,
                out MarketTradeEnvelope envelope, out string reason))
            {
                Interlocked.Increment(ref rejected);
                lastRejectReason = reason;
                return CanonicalTradeIngestOutcome.RejectedInvalid;
            }
            // Counts commands that adapted successfully, not commands the store accepted; the
            // store's own outcome is only returned.
            Interlocked.Increment(ref adapted);
            return store.IngestOutcome(envelope);
        }
    }
}
