/*
 * Tracks protective orders per position and runs a cancel-then-create replacement for each
 * protection change. Status views, validation, waiter signalling and every journal write run under
 * gate. RunProtectionChange releases the lock only while child commands are submitted or awaited.
 * Each workflow step is committed to the protection journal before the in-memory record changes,
 * so a failed commit leaves memory matching the last saved state. Evidence that arrives for cancel
 * and replacement children is routed back to the parent operation, both to release the wait for
 * final cancellation and to verify the replacement. Passive protections saved earlier are reloaded
 * into observedProtection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading.Contracts;

namespace Lynx.Trading.Execution {
    public sealed partial class ExecutionKernel : IDisposable {
        /// <summary>
        /// Builds one view per operation in protectionOrder under gate, so status, currency and the
        /// linked child receipts all come from a single consistent state; later status checks
        /// override earlier ones.
        /// </summary>
        public IReadOnlyList<PositionProtectionView> SnapshotProtection() {
            lock (gate) {
                var result = new List<PositionProtectionView>();
                foreach (var op in protectionOrder) {
                    var p = op.Record;
                    // The base status comes from the receipt: no receipt yet means Requested,
                    // Refused, Rejected and Unknown map directly, and any other receipt status
                    // counts as Accepted.
                    var status = p.Receipt == null
                        ? PositionProtectionStatus.Pending
                        : p.Receipt.Status == ReceiptStatus.NotSent ? PositionProtectionStatus.NotSent
                        : p.Receipt.Status == ReceiptStatus.Rejected ? PositionProtectionStatus.Rejected
                        : p.Receipt.Status == ReceiptStatus.Unknown ? PositionProtectionStatus.Unknown
                        : PositionProtectionStatus.AcceptedPendingEvidence;
                    if (p.Workflow == PositionProtectionWorkflow.AwaitingCancellation && op.InFlight)
                        status = PositionProtectionStatus.AwaitingCancellation;
                    if (p.Workflow == PositionProtectionWorkflow.Replacing && op.InFlight)
                        status = PositionProtectionStatus.Replacing;
                    // A change whose original is Cancelled, or whose create is no longer in flight
                    // without an accepted receipt, has no known outcome and reports
                    // TerminalUnknown.
                    if (p.Workflow == PositionProtectionWorkflow.CancelledGap ||
                        (p.Workflow == PositionProtectionWorkflow.Replacing && !op.InFlight &&
                         p.Receipt?.Status != ReceiptStatus.Accepted))
                        status = PositionProtectionStatus.CancelledGap;
                    var current = false;
                    ProtectionOperation cur;
                    // Only the operation registered for its ProtectionKey is current; an older
                    // operation for the same key is reported with current false.
                    if (currentProtection.TryGetValue(ProtectionKey(p.Intent), out cur) && cur == op)
                        current = true;
                    var verified = false;
                    if (p.Evidence != null) {
                        ExecutionPositionObservation position;
                        // Verification needs the operation to be current, not restored and free of
                        // a protocol fault. The evidence and the position must share the live
                        // generation, the position deadline must still be ahead, and the revision
                        // (unless the evidence is a final removal, which no later read replaces)
                        // and mode must match the evidence.
                        verified = current &&
                            !op.Restored &&
                            !op.CancellationProtocolFault &&
                            p.Evidence.Generation == generation &&
                            positions.TryGetValue(p.Intent.Target, out position) &&
                            position.Generation == generation &&
                            position.DeadlineMilliseconds > clock.MonotonicMilliseconds &&
                            (position.Revision == p.Evidence.PositionRevision || p.Evidence.FinalCumulativeQuantity) &&
                            position.PositionMode == p.Evidence.PositionMode;
                        // Evidence overrides every earlier status. Verified removal gives
                        // RemovedVerified, and verified coverage equal to the position quantity
                        // gives ActiveVerified. Example: the position holds 10 and the evidence
                        // covers 8, so the result is StaleOrGapReported even when verified. The
                        // positions indexer runs only after verified succeeded, which required
                        // TryGetValue to find the entry.
                        status = verified &&
                            (p.Evidence.Removed ||
                             positions[p.Intent.Target].Quantity == p.Evidence.CoverageQuantity)
                            ? p.Evidence.Removed
                                ? PositionProtectionStatus.Removed
                                : PositionProtectionStatus.Confirmed
                            : PositionProtectionStatus.Stale;
                    }
                    // Cancel and replacement children are found by the command IDs stored on the
                    // intent; an ID with no registered operation leaves the reference null.
                    ProtectionOperation cancelOp = null, replacementOp = null;
                    if (p.Intent.CancelCommandId.HasValue)
                        protectionOperations.TryGetValue(p.Intent.CancelCommandId.Value, out cancelOp);
                    if (p.Intent.ReplacementCommandId.HasValue)
                        protectionOperations.TryGetValue(p.Intent.ReplacementCommandId.Value, out replacementOp);
                    // finalRemoved means the cancel child reported removal while this protection
                    // is not verified active.
                    var finalRemoved = cancelOp != null && cancelOp.Record.Evidence?.Removed == true && status != PositionProtectionStatus.Confirmed;
                    if (finalRemoved && !op.InFlight && p.Receipt?.Status != ReceiptStatus.Accepted)
                        status = PositionProtectionStatus.CancelledGap;
                    // The last flag reports whether a fresh create may follow the protection gap.
                    result.Add(new PositionProtectionView(p.Intent, p.Receipt, p.Evidence, status,
                        current, verified, finalRemoved, p.Workflow,
                        op.CancellationProtocolFault,
                        cancelOp?.Record.Receipt,
                        replacementOp?.Record.Receipt,
                        CanCreateAfterProtectionGap(op)));
                }
                return result.AsReadOnly();
            }
        }

        /// <summary>
        /// Checks a cancel or create child against its in-flight parent. It returns Contradictory
        /// for broken linkage or inconsistent state, IncapableAdapter when the transport
        /// capabilities differ from the parent, InvalidOperation for a wrong action or ID, and None
        /// otherwise.
        /// </summary>
        ExecutionError ValidateProtectionChild(PositionProtectionIntent i, ProtectionOperation parent) {
            if (i.ParentId == null || !i.ParentId.Value.Equals(parent.Record.Intent.Id) ||
                !parent.InFlight || parent.Restored || parent.CancellationProtocolFault)
                return ExecutionError.Conflict;
            var p = parent.Record.Intent;
            var capabilities = ((IPositionProtectionTransport)transport).GetProtectionCapabilities(
                p.Target.Instrument, p.Role, p.PositionMode);
            // The capabilities must still allow a Change through the CancelCreateRace route and
            // must match the parent exactly in guarantee, coverage, quantity step and trigger
            // tick.
            if (capabilities == null ||
                !capabilities.Supports(PositionProtectionAction.Change, p.PositionMode, p.Basis) ||
                capabilities.ChangeRoute != PositionProtectionRoute.CancelReplace ||
                capabilities.Guarantee != p.Guarantee ||
                capabilities.Coverage != p.Coverage ||
                capabilities.QuantityStep != p.QuantityStep ||
                capabilities.TriggerTick != p.TriggerTick)
                return ExecutionError.Unsupported;
            // A cancel child must carry the parent's CancelCommandId and the same previous native
            // ID.
            if (i.Action == PositionProtectionAction.Remove) {
                if (!p.CancelCommandId.Equals(i.Id) || i.PreviousNativeId != p.PreviousNativeId)
                    return ExecutionError.InvalidPlan;
                var previous = parent.Previous;
                // When the parent captured an observed protection, the result depends only on that
                // check, and the previous-operation comparison below is skipped.
                if (p.ObservedProtection != null) return ValidateCapturedObservedProtection(p);
                // Otherwise the previous operation's evidence must still show the native ID,
                // remaining quantity and fill count recorded on the parent.
                if (previous == null || previous.Restored ||
                    previous.Record.Evidence == null ||
                    previous.Record.Evidence.NativeId != p.PreviousNativeId ||
                    previous.Record.Evidence.CoverageQuantity != p.PreviousRemainingQuantity ||
                    previous.Record.Evidence.Filled != p.PreviousFilled)
                    return ExecutionError.Conflict;
                return ExecutionError.None;
            }
            // A create child must be the registered replacement command, and the cancel child must
            // exist.
            if (i.Action != PositionProtectionAction.Set || !p.ReplacementCommandId.Equals(i.Id) ||
                p.CancelCommandId == null || !protectionOperations.TryGetValue(p.CancelCommandId.Value, out var cancel))
                return ExecutionError.InvalidPlan;
            var cancelEvidence = cancel.Record.Evidence;
            // A create is valid only after the cancel child's authoritative final removal. Its
            // quantity is the parent coverage minus the fills since the change began. Example:
            // coverage 10, previous filled 2, final filled 5 gives 10 − (5 − 2) = 7.
            if (cancel.Restored || cancelEvidence == null || !cancelEvidence.Removed ||
                !cancelEvidence.FinalCumulativeQuantity || cancelEvidence.NativeId != p.PreviousNativeId ||
                cancelEvidence.Filled != i.PreviousFilled || cancel.CancellationProtocolFault ||
                i.CoverageQuantity != p.CoverageQuantity - (cancelEvidence.Filled - p.PreviousFilled) ||
                i.Trigger != p.Trigger || i.Basis != p.Basis)
                return ExecutionError.Conflict;
            return ExecutionError.None;
        }

        /// <summary>
        /// The journal commit comes first. If CommitProtection throws, parent.Record keeps its old
        /// value and the exception reaches the caller.
        /// </summary>
        void SetProtectionWorkflow(ProtectionOperation parent, PositionProtectionWorkflow workflow) {
            var next = new PositionProtectionRecord(parent.Record.Intent,
                parent.Record.Checkpoint, parent.Record.Receipt, parent.Record.Evidence,
                workflow, parent.Record.LegacyProof, parent.CancellationProtocolFault);
            ((IPositionProtectionJournal)journal).CommitProtection(next);
            parent.Record = next;
        }

        /// <summary>
        /// Cancels the old protection, waits for its final cancellation, then creates a replacement
        /// for the remaining quantity. Every path, including exceptions, ends in the block below:
        /// it commits a ReductionResolved record, clears the in-flight state and completes
        /// parent.Completion.
        /// </summary>
        private async Task RunProtectionChange(ProtectionOperation parent, CancellationToken cancellation) {
            DispatchReceipt result = null;
            var intent = parent.Record.Intent;
            try {
                DispatchReceipt terminal;
                PositionProtectionIntent cancel;
                lock (gate) {
                    // Cancelling is journaled before the cancel command exists, so a restart can
                    // tell that a cancel may have been sent.
                    SetProtectionWorkflow(parent, PositionProtectionWorkflow.Cancelling);
                    // The cancel child is built from the parent's fields, using the parent's
                    // CancelCommandId as its ID and the DirectCancel route.
                    cancel = new PositionProtectionIntent(intent.CancelCommandId.Value,
                        intent.Target, intent.Generation, intent.PositionRevision,
                        intent.CoverageQuantity, intent.PositionMode, intent.Role,
                        PositionProtectionAction.Remove, null, intent.PreviousBasis,
                        intent.PreviousNativeId, intent.DeadlineMilliseconds,
                        clock.UtcNow, intent.SourceTimeFloor, intent.TriggerTick,
                        intent.QuantityStep, PositionProtectionRoute.NativeConditionalCancel,
                        intent.Coverage, intent.Guarantee, intent.Id, null, null,
                        intent.PreviousRemainingQuantity, intent.PreviousFilled, null,
                        ProtectionCommandPurpose.ManagePosition, intent.ObservedProtection, null);
                }
                var task = SubmitProtection(cancel, cancellation, parent).ConfigureAwait(false);
                terminal = await task;
                // If the cancel is not accepted, the change ends with the cancel's status and no
                // replacement is attempted.
                if (terminal.Status != ReceiptStatus.Accepted) {
                    result = new DispatchReceipt(intent.Id, terminal.Status, terminal.Error,
                        "Protection cancellation: " + terminal.Reason, null);
                } else {
                    // AwaitingCancellation is journaled before the wait. After the wait, the
                    // cancel child's record is read again under the lock.
                    lock (gate) SetProtectionWorkflow(parent, PositionProtectionWorkflow.AwaitingCancellation);
                    await WaitForProtectionCancellation(parent, cancel, cancellation).ConfigureAwait(false);
                    PositionProtectionIntent replacement = null;
                    lock (gate) {
                        var cancelRecord = protectionOperations[cancel.Id];
                        var final = cancelRecord.Record.Evidence;
                        // No replacement is sent unless the cancel evidence is final and
                        // cumulative, the cancel is not restored, no protocol fault is set, and
                        // the fill count has not gone below the count recorded when the change
                        // began.
                        if (final == null || !final.FinalCumulativeQuantity ||
                            cancelRecord.Restored || parent.CancellationProtocolFault ||
                            final.Filled < intent.PreviousFilled) {
                            result = new DispatchReceipt(intent.Id, ReceiptStatus.Unknown,
                                ExecutionError.TransportAmbiguous,
                                "No authoritative final cancellation; replacement not sent.", null);
                        } else {
                            // Cancelled is journaled before admission is checked, so the record
                            // shows the original is gone even when no replacement follows.
                            SetProtectionWorkflow(parent, PositionProtectionWorkflow.CancelledGap);
                            var replacementQuantity = intent.CoverageQuantity - (final.Filled - intent.PreviousFilled);
                            ExecutionPositionObservation position;
                            // A closed admission, a cancelled token, a changed generation or a
                            // passed deadline rejects the replacement. The error is
                            // StaleGeneration only when the generation differs, and
                            // AdmissionClosed otherwise.
                            if (admissionClosed || cancellation.IsCancellationRequested ||
                                intent.Generation != generation ||
                                clock.MonotonicMilliseconds >= intent.DeadlineMilliseconds) {
                                result = new DispatchReceipt(intent.Id, ReceiptStatus.Rejected,
                                    intent.Generation != generation ? ExecutionError.SessionChanged : ExecutionError.NotReady,
                                    "Protection cancelled; replacement admission closed.", null);
                            } else if (replacementQuantity <= 0m || !positions.TryGetValue(intent.Target, out position) ||
                                position.Quantity != replacementQuantity || position.PositionMode != intent.PositionMode ||
                                position.DeadlineMilliseconds <= clock.MonotonicMilliseconds ||
                                position.Generation != generation ||
                                (replacementQuantity != intent.CoverageQuantity && position.Revision <= intent.PositionRevision)) {
                                // Reached when the remaining quantity is not positive or the
                                // current position does not match it exactly. When fills changed
                                // the quantity, the position revision must also have moved past
                                // the intent's revision, which shows the position data already
                                // include those fills.
                                result = new DispatchReceipt(intent.Id, ReceiptStatus.Rejected,
                                    ExecutionError.NativeRejected,
                                    "Protection cancelled; current position cannot authorize replacement.", null);
                            } else {
                                // The replacement takes the live generation and position revision,
                                // the remaining quantity and the parent's trigger and basis. It
                                // uses the final cancellation's source time as its floor and the
                                // final fill count as its previous filled.
                                replacement = new PositionProtectionIntent(intent.ReplacementCommandId.Value,
                                    intent.Target, generation, position.Revision,
                                    replacementQuantity, position.PositionMode, intent.Role,
                                    PositionProtectionAction.Set, intent.Trigger, intent.Basis, null,
                                    intent.DeadlineMilliseconds, clock.UtcNow, final.SourceTime,
                                    intent.TriggerTick, intent.QuantityStep,
                                    PositionProtectionRoute.NativeConditionalCreate, intent.Coverage,
                                    intent.Guarantee, intent.Id, null, null,
                                    0m, final.Filled, null,
                                    ProtectionCommandPurpose.ManagePosition, null, null);
                                // CreatePending is committed before the create is submitted
                                // outside the lock.
                                SetProtectionWorkflow(parent, PositionProtectionWorkflow.Replacing);
                            }
                        }
                    }
                    if (replacement != null) {
                        task = SubmitProtection(replacement, cancellation, parent).ConfigureAwait(false);
                        var replacementReceipt = await task;
                        // A Refused replacement is reported as Rejected on the parent, and the
                        // replacement's native order ID is carried through.
                        result = new DispatchReceipt(intent.Id,
                            replacementReceipt.Status == ReceiptStatus.NotSent
                                ? ReceiptStatus.Rejected : replacementReceipt.Status,
                            replacementReceipt.Error,
                            "Original protection cancelled; replacement: " + replacementReceipt.Reason,
                            replacementReceipt.NativeOrderId);
                        // Only an accepted replacement moves the workflow to ReplacementVerified;
                        // any other outcome leaves it Cancelled.
                        lock (gate) SetProtectionWorkflow(parent,
                            replacementReceipt.Status == ReceiptStatus.Accepted
                                ? PositionProtectionWorkflow.ReplacementAccepted
                                : PositionProtectionWorkflow.CancelledGap);
                    }
                }
            } catch {
                // Any exception, including a failed journal commit, resolves the change as Unknown
                // with PersistenceFault.
                result = new DispatchReceipt(intent.Id, ReceiptStatus.Unknown,
                    ExecutionError.JournalUnavailable, "Protection workflow requires recovery; never replay.", null);
            }
            lock (gate) {
                // This fallback covers any path that left result unset.
                result = result ?? new DispatchReceipt(intent.Id, ReceiptStatus.Unknown, ExecutionError.TransportAmbiguous);
                try {
                    // The resolved record drops the evidence and keeps the current workflow and
                    // fault flag.
                    var committed = new PositionProtectionRecord(intent, JournalCheckpoint.Completed,
                        result, null, parent.Record.Workflow, false, parent.CancellationProtocolFault);
                    ((IPositionProtectionJournal)journal).CommitProtection(committed);
                    parent.Record = committed;
                    // Replacement evidence is applied to the parent only once the parent is
                    // ReductionResolved, so evidence that arrived earlier is replayed here.
                    if (intent.ReplacementCommandId.HasValue && protectionOperations.TryGetValue(
                        intent.ReplacementCommandId.Value, out var repl))
                        OnProtectionChildEvidence(repl);
                } catch {
                    // If the journal write fails, the in-memory record alone becomes Unknown with
                    // PersistenceFault.
                    parent.Record = new PositionProtectionRecord(intent, JournalCheckpoint.Completed,
                        new DispatchReceipt(intent.Id, ReceiptStatus.Unknown, ExecutionError.JournalUnavailable),
                        null, parent.Record.Workflow, false, parent.CancellationProtocolFault);
                }
                // The in-flight count is released and the previous protection is restored before
                // any waiter sees the final receipt.
                parent.InFlight = false;
                protectionInFlight--;
                RestorePreviousProtection(parent);
                parent.Completion.TrySetResult(parent.Record.Receipt);
            }
        }

        /// <summary>
        /// Queries the final state of a cancel child. Evidence is ignored when the token is
        /// cancelled, the evidence is missing, not authoritative, not final cumulative, or observed
        /// before the query started. Exceptions are swallowed, so a failed query changes nothing.
        /// </summary>
        private async Task QueryFinalProtection(ProtectionOperation parent,
            PositionProtectionIntent cancel, CancellationToken cancellation) {
            // The start time is taken before the request, so evidence observed earlier than the
            // query is treated as stale.
            var started = clock.UtcNow;
            try {
                var evidence = await finalProtectionQuery.QueryProtectionAsync(
                    cancel, cancel.Generation, cancellation).ConfigureAwait(false);
                if (cancellation.IsCancellationRequested || evidence == null ||
                    evidence.Authority != OrderEvidenceAuthority.AuthoritativeQuery ||
                    evidence.ObservedAt < started || !evidence.FinalCumulativeQuantity)
                    return;
                ReconcileProtection(evidence);
            } catch { }
        }

        /// <summary>
        /// Waits for the final state of a cancel child, like the amend wait: the transport is
        /// queried only while the wait is open and a protection query exists, the waiters are then
        /// signalled, and the result is whatever completes FinalCancellation.
        /// </summary>
        private async Task WaitForProtectionCancellation(ProtectionOperation parent,
            PositionProtectionIntent cancel, CancellationToken cancellation) {
            if (!parent.FinalCancellation.Task.IsCompleted && finalProtectionQuery != null)
                await QueryFinalProtection(parent, cancel, cancellation).ConfigureAwait(false);
            lock (gate) SignalProtectionWaiters();
            await parent.FinalCancellation.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Ends the wait for final cancellation with false for in-flight CancelCreateRace changes
        /// that can no longer be replaced. That happens on closed admission, restoration, a
        /// generation change, a passed deadline or a protocol fault. TrySetResult keeps any result
        /// that was already set.
        /// </summary>
        private void SignalProtectionWaiters() {
            foreach (var op in protectionOrder) {
                if (!op.InFlight) continue;
                if (op.Record.Intent.Route != PositionProtectionRoute.CancelReplace)
                    continue;
                if (admissionClosed || op.Restored || op.Record.Intent.Generation != generation ||
                    clock.MonotonicMilliseconds >= op.Record.Intent.DeadlineMilliseconds ||
                    op.CancellationProtocolFault)
                    op.FinalCancellation.TrySetResult(false);
            }
        }

        /// <summary>
        /// Copies the evidence field by field with only the ID replaced by the parent's ID, so
        /// replacement evidence can be applied to the parent.
        /// </summary>
        static PositionProtectionEvidence ProtectionEvidenceForParent(
            OrderKey parentId, PositionProtectionEvidence e) {
            return new PositionProtectionEvidence(parentId, e.Target, e.Generation,
                e.PositionRevision, e.Role, e.PositionMode, e.NativeId, e.CoverageQuantity,
                e.Trigger, e.Basis, e.Guarantee, e.Removed, e.Authority, e.SourceTime,
                e.ObservedAt, e.Coverage, e.TransactionSide, e.ReduceOnly, e.NativeLegManaged,
                e.Filled, e.FinalCumulativeQuantity, e.ExplicitSlotCleared,
                e.NativePositionBinding);
        }

        /// <summary>
        /// Routes a child's evidence to its parent; children without a parent or without evidence
        /// are ignored.
        /// </summary>
        void OnProtectionChildEvidence(ProtectionOperation child) {
            if (child.Parent == null || child.Record.Evidence == null) return;
            var parent = child.Parent;
            var p = parent.Record.Intent;
            if (p.CancelCommandId != null && p.CancelCommandId.Value.Equals(child.Record.Intent.Id)) {
                // Only final cumulative evidence releases the waiting change with true.
                if (child.Record.Evidence.FinalCumulativeQuantity) parent.FinalCancellation.TrySetResult(true);
                // A parent that already resolved as Unknown is moved to Cancelled once the cancel
                // reports removal; journal failures are ignored here.
                if (!parent.InFlight && parent.Record.Receipt?.Status == ReceiptStatus.Unknown && child.Record.Evidence.Removed) {
                    try { SetProtectionWorkflow(parent, PositionProtectionWorkflow.CancelledGap); }
                    catch { }
                }
                return;
            }
            // Replacement evidence counts only after the parent resolved with an Accepted or
            // Unknown receipt.
            if (p.ReplacementCommandId != null &&
                p.ReplacementCommandId.Value.Equals(child.Record.Intent.Id) &&
                parent.Record.Checkpoint == JournalCheckpoint.Completed &&
                (parent.Record.Receipt.Status == ReceiptStatus.Accepted ||
                 parent.Record.Receipt.Status == ReceiptStatus.Unknown)) {
                // Replacement evidence that names the native order meant to be cancelled marks a
                // cancellation protocol fault instead of verifying the parent.
                if (child.Record.Evidence.NativeId == p.PreviousNativeId) MarkProtectionCancellationFault(parent);
                else ApplyProtectionEvidence(parent, ProtectionEvidenceForParent(p.Id, child.Record.Evidence));
            }
        }

        /// <summary>
        /// The fault and restored flags are set in memory before the journal write and stay set
        /// even if that write fails. They also spread to the parent, whose wait for final
        /// cancellation is ended with false.
        /// </summary>
        private void MarkProtectionCancellationFault(ProtectionOperation op) {
            op.CancellationProtocolFault = true;
            op.Restored = true;
            try {
                var fault = new PositionProtectionRecord(op.Record.Intent,
                    op.Record.Checkpoint, op.Record.Receipt, op.Record.Evidence,
                    op.Record.Workflow, op.Record.LegacyProof, true);
                ((IPositionProtectionJournal)journal).CommitProtection(fault);
                op.Record = fault;
            } catch { }
            if (op.Parent != null) {
                op.Parent.CancellationProtocolFault = true;
                op.Parent.Restored = true;
                try { SetProtectionWorkflow(op.Parent, PositionProtectionWorkflow.CancelledGap); }
                catch { }
                op.Parent.FinalCancellation.TrySetResult(false);
            }
        }

        /// <summary>
        /// Chooses the intent to recover for a command ID, or null when the ID is unknown. For
        /// CancelCreateRace it prefers an Accepted or Unknown replacement, then the cancel child,
        /// then the parent's own intent.
        /// </summary>
        public PositionProtectionIntent ProtectionRecoveryIntent(OrderKey commandId) {
            lock (gate) {
                ProtectionOperation op;
                if (!protectionOperations.TryGetValue(commandId, out op)) return null;
                var p = op.Record.Intent;
                if (p.Route == PositionProtectionRoute.CancelReplace) {
                    if (p.ReplacementCommandId != null && protectionOperations.TryGetValue(
                        p.ReplacementCommandId.Value, out var repl) &&
                        (repl.Record.Receipt?.Status == ReceiptStatus.Accepted ||
                         repl.Record.Receipt?.Status == ReceiptStatus.Unknown))
                        return repl.Record.Intent;
                    if (p.CancelCommandId != null &&
                        protectionOperations.TryGetValue(p.CancelCommandId.Value, out var cancel))
                        return cancel.Record.Intent;
                }
                return p;
            }
        }

        /// <summary>
        /// True only when a CancelCreateRace change ended Rejected without a fault, and the cancel
        /// child holds authoritative, final removal in the live generation. A registered
        /// replacement must also have been refused or rejected; without one the result is true.
        /// </summary>
        private bool CanCreateAfterProtectionGap(ProtectionOperation op) {
            var p = op.Record.Intent;
            if (op.InFlight || op.CancellationProtocolFault ||
                op.Record.Receipt?.Status != ReceiptStatus.Rejected ||
                p.Route != PositionProtectionRoute.CancelReplace)
                return false;
            if (p.CancelCommandId == null ||
                !protectionOperations.TryGetValue(p.CancelCommandId.Value, out var cancel) ||
                cancel.Restored || cancel.CancellationProtocolFault || cancel.Record.Evidence?.Removed != true ||
                !cancel.Record.Evidence.FinalCumulativeQuantity ||
                cancel.Record.Evidence.Generation != generation)
                return false;
            if (p.ReplacementCommandId != null &&
                protectionOperations.TryGetValue(p.ReplacementCommandId.Value, out var replacement))
                return replacement.Record.Receipt?.Status == ReceiptStatus.NotSent ||
                    replacement.Record.Receipt?.Status == ReceiptStatus.Rejected;
            return true;
        }

        /// <summary>
        /// Reloads saved passive protections when the journal supports them. It throws on a foreign
        /// context, a duplicate identity or more entries than commandCapacity, and entries added
        /// before the throw remain.
        /// </summary>
        private void RestoreObservedProtection() {
            var store = journal as IPositionProtectionObservationJournal;
            if (store == null) return;
            foreach (var observation in store.LoadObservedProtection(transport.Context)) {
                if (!observation.Identity.Target.Context.Equals(transport.Context) ||
                    observedProtection.ContainsKey(observation.Identity) ||
                    observedProtection.Count >= commandCapacity)
                    throw new InvalidOperationException("Invalid passive protection recovery.");
                observedProtection.Add(observation.Identity, new ObservedProtectionState(observation));
            }
        }

        /// <summary>
        /// Ready only when the observation is verified, free of conflict and carries a native
        /// guarantee. Both it and the position must be in the live generation with future
        /// deadlines, and the revision and position mode must match.
        /// </summary>
        private bool ObservedProtectionReady(ObservedProtectionState state) {
            var observation = state.Observation;
            ExecutionPositionObservation position;
            return state.Verified &&
                !state.Conflict &&
                observation.Generation == generation &&
                observation.DeadlineMilliseconds > clock.MonotonicMilliseconds &&
                observation.HasNativeGuarantee &&
                positions.TryGetValue(observation.Identity.Target, out position) &&
                position.Generation == generation &&
                position.Revision == observation.PositionRevision &&
                position.PositionMode == observation.Identity.PositionMode &&
                position.DeadlineMilliseconds > clock.MonotonicMilliseconds;
        }
    }
}
