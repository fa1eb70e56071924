/*
 * Tracks detect-setup repair transactions from creation, through completion of their payload and
 * cache sources, to a render check and a final state. Begin opens or merges a transaction under
 * the key from KeyFor. CompleteSource records each source and hands back a verification ticket
 * once every expected source is done or the deadline has passed; TryCreateDeadlineVerification
 * issues tickets for transactions whose deadline passed first. CompleteVerification compares
 * rendered trades with the expected count to settle the outcome. All state sits behind one lock,
 * and finished keys are remembered until Clear, so a settled transaction cannot be reopened.
 */
using System;
using System.Collections.Generic;

namespace TickTerminalBench
{
    /// <summary>
    /// A default ticket has ShouldVerify false, and CompleteVerification ignores it, so callers can
    /// pass every returned ticket straight through.
    /// </summary>
    public readonly struct DetectSetupVerificationTicket
    {
        public readonly bool ShouldVerify;
        public readonly string TransactionKey;
        public readonly TickRepairRequest Request;
        public readonly int ExpectedVisibleTrades;
        public readonly int AppliedTrades;
        public readonly bool DeadlineExpired;
        public readonly long DeadlineAtMs;

        public DetectSetupVerificationTicket(
            bool shouldVerify,
            string transactionKey,
            TickRepairRequest request,
            int expectedVisibleTrades,
            int appliedTrades,
            bool deadlineExpired,
            long deadlineAtMs)
        {
            ShouldVerify = shouldVerify;
            // A null key becomes empty, which CompleteVerification rejects through its
            // IsNullOrEmpty check.
            TransactionKey = transactionKey ?? string.Empty;
            Request = request;
            ExpectedVisibleTrades = Math.Max(0, expectedVisibleTrades);
            AppliedTrades = Math.Max(0, appliedTrades);
            DeadlineExpired = deadlineExpired;
            DeadlineAtMs = Math.Max(0L, deadlineAtMs);
        }
    }

    /// <summary>
    /// Outcome of one verification pass; a RenderVerifying state here means the transaction is
    /// still pending and may be verified again.
    /// </summary>
    public readonly struct DetectSetupTerminalResult
    {
        public readonly DetectSetupTransactionState State;
        public readonly TickRepairRequest Request;
        public readonly int ExpectedVisibleTrades;
        public readonly int AppliedTrades;
        public readonly int RenderTradesInWindow;
        public readonly float CoverageRatio;
        public readonly bool DeadlineExpired;

        public bool IsTerminal =>
            State == DetectSetupTransactionState.Ready ||
            State == DetectSetupTransactionState.DegradedReady ||
            State == DetectSetupTransactionState.Failed ||
            State == DetectSetupTransactionState.Cancelled;

        /// <summary>
        /// Anything other than Ready blocks, including DegradedReady and the non-terminal
        /// RenderVerifying result.
        /// </summary>
        public bool IsBlocking => State != DetectSetupTransactionState.Ready;

        public DetectSetupTerminalResult(
            DetectSetupTransactionState state,
            TickRepairRequest request,
            int expectedVisibleTrades,
            int appliedTrades,
            int renderTradesInWindow,
            float coverageRatio,
            bool deadlineExpired)
        {
            State = state;
            Request = request;
            ExpectedVisibleTrades = Math.Max(0, expectedVisibleTrades);
            AppliedTrades = Math.Max(0, appliedTrades);
            RenderTradesInWindow = Math.Max(0, renderTradesInWindow);
            CoverageRatio = Math.Max(0f, coverageRatio);
            DeadlineExpired = deadlineExpired;
        }
    }

    public sealed partial class DetectSetupTransactionCoordinator
    {
        /// <summary>
        /// Example with 100 expected trades: 95 rendered gives 0.95 and Ready at once; 92 rendered
        /// gives 0.92, which only becomes DegradedReady after the deadline expires.
        /// </summary>
        public const float ReadyCoverageRatio = 0.95f;
        public const float DegradedCoverageRatio = 0.90f;

        private readonly Dictionary<string, Transaction> transactions =
            new Dictionary<string, Transaction>(StringComparer.Ordinal);
        /// <summary>
        /// Keys that reached a terminal state; Begin and CompleteSource ignore them until Clear, so
        /// late callbacks cannot restart a finished repair.
        /// </summary>
        private readonly HashSet<string> terminalKeys =
            new HashSet<string>(StringComparer.Ordinal);
        private readonly object gate = new object();
        private int terminalCount;

        public int PendingCount
        {
            get
            {
                lock (gate)
                {
                    return transactions.Count;
                }
            }
        }

        public int TerminalCount
        {
            get
            {
                lock (gate)
                {
                    return terminalCount;
                }
            }
        }

        public void Begin(TickRepairRequest request, long nowMs, long deadlineMs, bool expectPayload, bool expectCache)
        {
            string key = KeyFor(request);
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            lock (gate)
            {
                // A key that has already settled is not reopened, even with new expectations.
                if (terminalKeys.Contains(key))
                {
                    return;
                }

                // A repeated Begin only widens the expected sources with OR; the first call's
                // deadline and request stay unchanged.
                if (transactions.TryGetValue(key, out Transaction existing))
                {
                    existing.ExpectPayload |= expectPayload;
                    existing.ExpectCache |= expectCache;
                    return;
                }

                // The deadline is at least 1 ms after nowMs, e.g. nowMs 10000 with deadlineMs 0
                // gives 10001.
                transactions[key] = new Transaction
                {
                    Key = key,
                    Request = CanonicalRequest(request),
                    DeadlineAtMs = nowMs + Math.Max(1L, deadlineMs),
                    ExpectPayload = expectPayload,
                    ExpectCache = expectCache,
                    State = DetectSetupTransactionState.Created
                };
            }
        }

        public DetectSetupVerificationTicket CompleteSource(
            TickRepairRequest request,
            DetectSetupTransactionSource source,
            int expectedVisibleTrades,
            int appliedTrades,
            long nowMs)
        {
            string key = KeyFor(request);
            if (string.IsNullOrEmpty(key))
            {
                return default;
            }

            lock (gate)
            {
                // Sources that arrive after a ticket was issued, or for unknown or settled keys,
                // are dropped.
                if (terminalKeys.Contains(key) ||
                    !transactions.TryGetValue(key, out Transaction transaction) ||
                    transaction.State == DetectSetupTransactionState.RenderVerifying)
                {
                    return default;
                }

                // Each source counts once; any source other than Payload is treated as the cache
                // source.
                if (source == DetectSetupTransactionSource.Payload && transaction.PayloadCompleted)
                {
                    return default;
                }

                if (source != DetectSetupTransactionSource.Payload && transaction.CacheCompleted)
                {
                    return default;
                }

                if (source == DetectSetupTransactionSource.Payload)
                {
                    transaction.PayloadCompleted = true;
                }
                else
                {
                    transaction.CacheCompleted = true;
                }

                // Expected takes the largest count reported while applied is summed, e.g. payload
                // (expected 80, applied 80) then cache (expected 100, applied 20) gives expected
                // 100 and applied 100.
                transaction.ExpectedVisibleTrades = Math.Max(
                    transaction.ExpectedVisibleTrades,
                    Math.Max(0, expectedVisibleTrades));
                transaction.AppliedTrades += Math.Max(0, appliedTrades);
                transaction.State = DetectSetupTransactionState.ApplyingSources;

                // Waits for the remaining expected sources until the deadline; a source completing
                // at or after the deadline yields a ticket flagged as expired.
                bool allExpected = AllExpectedSourcesCompleted(transaction);
                if (!allExpected && nowMs < transaction.DeadlineAtMs)
                {
                    return default;
                }

                return CreateVerificationTicket(transaction, nowMs >= transaction.DeadlineAtMs);
            }
        }

        /// <summary>
        /// Returns at most one ticket per call, the first overdue transaction in dictionary order,
        /// so callers poll until a default ticket comes back; this also covers transactions still
        /// in Created that no source ever reached.
        /// </summary>
        public DetectSetupVerificationTicket TryCreateDeadlineVerification(long nowMs)
        {
            lock (gate)
            {
                foreach (Transaction transaction in transactions.Values)
                {
                    if (transaction.State == DetectSetupTransactionState.RenderVerifying ||
                        nowMs < transaction.DeadlineAtMs)
                    {
                        continue;
                    }

                    return CreateVerificationTicket(transaction, true);
                }
            }

            return default;
        }

        public DetectSetupTerminalResult CompleteVerification(
            DetectSetupVerificationTicket ticket,
            int renderTradesInWindow,
            bool requestStillValid,
            long nowMs = 0L)
        {
            if (!ticket.ShouldVerify || string.IsNullOrEmpty(ticket.TransactionKey))
            {
                return default;
            }

            lock (gate)
            {
                // The ticket must match a transaction still in RenderVerifying; a settled key has
                // been removed, so a repeated completion returns default.
                if (!transactions.TryGetValue(ticket.TransactionKey, out Transaction transaction) ||
                    transaction.State != DetectSetupTransactionState.RenderVerifying)
                {
                    return default;
                }

                // Coverage uses the rendered count, not AppliedTrades; with zero expected trades
                // the ratio stays 0, so such a transaction can only end as Failed after the
                // deadline, or Cancelled.
                int expected = Math.Max(0, transaction.ExpectedVisibleTrades);
                int applied = Math.Max(0, renderTradesInWindow);
                float ratio = expected > 0
                    ? applied / (float)expected
                    : 0f;
                // With the default nowMs of 0, only the ticket's own expiry flag counts.
                bool deadlineExpired = ticket.DeadlineExpired ||
                    (nowMs > 0L && transaction.DeadlineAtMs > 0L && nowMs >= transaction.DeadlineAtMs);

                DetectSetupTransactionState finalState;
                if (!requestStillValid)
                {
                    finalState = DetectSetupTransactionState.Cancelled;
                }
                else if (expected > 0 && ratio >= ReadyCoverageRatio)
                {
                    finalState = DetectSetupTransactionState.Ready;
                }
                else if (!deadlineExpired)
                {
                    // Not yet covered and still in time: the transaction stays pending so the
                    // caller can verify again later with the same ticket.
                    transaction.State = DetectSetupTransactionState.RenderVerifying;
                    return new DetectSetupTerminalResult(
                        DetectSetupTransactionState.RenderVerifying,
                        transaction.Request,
                        expected,
                        transaction.AppliedTrades,
                        applied,
                        ratio,
                        false);
                }
                else if (expected > 0 && ratio >= DegradedCoverageRatio)
                {
                    finalState = DetectSetupTransactionState.DegradedReady;
                }
                else
                {
                    finalState = DetectSetupTransactionState.Failed;
                }

                // Terminal path: the transaction leaves the pending map and its key is blocked
                // from Begin until Clear.
                transaction.State = finalState;
                transactions.Remove(ticket.TransactionKey);
                terminalKeys.Add(ticket.TransactionKey);
                terminalCount++;

                return new DetectSetupTerminalResult(
                    finalState,
                    transaction.Request,
                    expected,
                    transaction.AppliedTrades,
                    applied,
                    ratio,
                    deadlineExpired);
            }
        }

        /// <summary>
        /// Forgets pending and settled keys alike, so the same requests can begin new transactions
        /// afterwards.
        /// </summary>
        public void Clear()
        {
            lock (gate)
            {
                transactions.Clear();
                terminalKeys.Clear();
                terminalCount = 0;
            }
        }

        /// <summary>
        /// An unexpected source counts as done; if neither source is expected, the first
        /// CompleteSource already qualifies.
        /// </summary>
        private static bool AllExpectedSourcesCompleted(Transaction transaction)
        {
            return (!transaction.ExpectPayload || transaction.PayloadCompleted) &&
                (!transaction.ExpectCache || transaction.CacheCompleted);
        }

        private static DetectSetupVerificationTicket CreateVerificationTicket(
            Transaction transaction,
            bool deadlineExpired)
        {
            // The state is set before the ticket is built so that later CompleteSource calls and
            // deadline scans skip this transaction.
            transaction.State = DetectSetupTransactionState.RenderVerifying;
            return new DetectSetupVerificationTicket(
                true,
                transaction.Key,
                transaction.Request,
                transaction.ExpectedVisibleTrades,
                transaction.AppliedTrades,
                deadlineExpired,
                transaction.DeadlineAtMs);
        }

        /// <summary>
        /// Rewrites the request as a detect-setup request: source "detect_setup", kind
        /// "DETECT_SETUP", no active feed session required, and RequestId taken from GapId or else
        /// the old RequestId. The constructor recomputes Key from the new Source and CooldownKey
        /// from the new Kind.
        /// </summary>
        private static TickRepairRequest CanonicalRequest(TickRepairRequest request)
        {
            string gapId = string.IsNullOrWhiteSpace(request.GapId)
                ? request.RequestId
                : request.GapId;
            return new TickRepairRequest(
                request.Symbol,
                request.Generation,
                request.ChartSessionId,
                request.StartMs,
                request.EndMs,
                request.Priority,
                "detect_setup",
                false,
                "DETECT_SETUP",
                request.Reason,
                request.GapId,
                gapId,
                request.RecheckStartMs,
                request.RecheckEndMs);
        }

        /// <summary>
        /// Mutable record that is read and written only while gate is held.
        /// </summary>
        private sealed class Transaction
        {
            public string Key;
            public TickRepairRequest Request;
            public long DeadlineAtMs;
            public bool ExpectPayload;
            public bool ExpectCache;
            public bool PayloadCompleted;
            public bool CacheCompleted;
            public int ExpectedVisibleTrades;
            public int AppliedTrades;
            public DetectSetupTransactionState State;
        }
    }
}
