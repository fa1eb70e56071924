/*
 * Mirrors legacy trade-apply commands into a canonical store and leaves everything else unchanged.
 * Each command gets an increasing ingest sequence, the legacy contract adapter turns it into an
 * envelope, and the envelope goes to the store. Adaptation failures, store rejections and
 * quarantined conflicts are counted with Interlocked, and the most recent reason is kept as a
 * string. Bootstrap replays a whole snapshot through the same Observe path, then reports how the
 * outcomes split and the span of positive trade times.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lynx.ChartData.Canonical;
using Lynx.ChartData.Contracts;

namespace TickTerminalBench
{
    /// <summary>
    /// Behavior-preserving Shadow adapter around the existing MarketTradeApplyCommand ingress path.
    /// Canonical store failures are observable but never mutate the current ChartV2/terminal state.
    /// </summary>
    public sealed class CanonicalMarketStoreShadowObserver
    {
        /// <summary>
        /// May be null; Observe then rejects every command with a reason instead of throwing.
        /// </summary>
        private readonly CanonicalMarketStore store;
        /// <summary>
        /// Starts at zero, so the first ingest sequence handed to the adapter is 1.
        /// </summary>
        private long sequence;
        private long adapted;
        private long rejected;
        private long conflicts;
        /// <summary>
        /// Written without a lock by whichever caller of Observe runs last, so Stats may pair it
        /// with counts read a moment earlier or later.
        /// </summary>
        private string lastRejectReason = string.Empty;

        public CanonicalMarketStoreShadowObserver(CanonicalMarketStore store) { this.store = store; }

        public CanonicalMarketStoreShadowStats Stats => new CanonicalMarketStoreShadowStats(
            Interlocked.Read(ref adapted),
            Interlocked.Read(ref rejected),
            Interlocked.Read(ref conflicts),
            lastRejectReason);

        public CanonicalIngestOutcome Observe(MarketTradeApplyCommand command, int feedGeneration, long receiveTimeMs)
        {
            if (store == null)
            {
                Interlocked.Increment(ref rejected);
                lastRejectReason = "canonical_store_missing";
                return CanonicalIngestOutcome.RejectedInvalid;
            }
            // Incremented before adaptation, so a command that fails to adapt still uses up a
            // number and the sequences of accepted envelopes can have gaps.
            long ingestSequence = Interlocked.Increment(ref sequence);
            if (!LegacyMarketTradeContractAdapter.TryAdapt(command, feedGeneration, receiveTimeMs, ingestSequence, out MarketTradeEnvelope envelope, out string reject))
            {
                Interlocked.Increment(ref rejected);
                lastRejectReason = reject;
                return CanonicalIngestOutcome.RejectedInvalid;
            }
            // Counts successful adaptations, not store acceptances, so one command can be counted
            // here and also as a conflict or rejection below.
            Interlocked.Increment(ref adapted);
            CanonicalIngestResult result = store.Ingest(envelope);
            // Only conflict and invalid outcomes touch the counters and the reason; every other
            // outcome leaves them as they were.
            if (result.Outcome == CanonicalIngestOutcome.RejectedConflict) { Interlocked.Increment(ref conflicts); lastRejectReason = result.Reason; }
            else if (result.Outcome == CanonicalIngestOutcome.RejectedInvalid) { Interlocked.Increment(ref rejected); lastRejectReason = result.Reason; }
            return result.Outcome;
        }

        public CanonicalBootstrapResult Bootstrap(IReadOnlyList<MarketTradeApplyCommand> snapshot, int feedGeneration, long receiveTimeMs)
        {
            int count = snapshot != null ? snapshot.Count : 0;
            // This local rejected hides the field of the same name. It counts every outcome that
            // is neither new nor duplicate, so quarantined conflicts are tallied here too, while
            // Observe still updates the field.
            int inserted = 0, duplicate = 0, rejected = 0;
            long first = 0, last = 0;
            for (int i = 0; i < count; i++)
            {
                MarketTradeApplyCommand cmd = snapshot[i];
                if (cmd.TimeMs > 0)
                {
                    // Zero means unset, and only positive times reach this line, so first ends as
                    // the smallest positive time. Both stay 0 when no command has one; for
                    // example, times 0, 500 and 300 give first 300 and last 500.
                    first = first == 0 ? cmd.TimeMs : Math.Min(first, cmd.TimeMs);
                    last = Math.Max(last, cmd.TimeMs);
                }
                CanonicalIngestOutcome outcome = Observe(cmd, feedGeneration, receiveTimeMs);
                if (outcome == CanonicalIngestOutcome.AcceptedNew) inserted++;
                else if (outcome == CanonicalIngestOutcome.MergedDuplicate) duplicate++;
                else rejected++;
            }
            // An already-current same-feed history is valid bootstrap/fence evidence
            // even when repeated fills need no new canonical records. Reject only an
            // empty feed or one that contributed no valid evidence.
            return new CanonicalBootstrapResult(count > 0 && inserted + duplicate > 0, count, inserted, duplicate, rejected, first, last);
        }
    }
}
