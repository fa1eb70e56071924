/*
 * Amends resting limit orders through a venue entry-replace pair or a sequential
 * cancel-then-submit route, tracking the amend, its cancel half and its replacement child as
 * operations and order states keyed by order ids. Pair ids are reserved before dispatch. Venue
 * receipts are normalized so that anything short of a consistent pair result becomes
 * Indeterminate. The normalized receipt is then applied to order state, margin reservations and
 * the replacement child. Uncertain outcomes are settled later by ReconcileEntryReplace, which
 * checks fresh observed evidence, journals it and projects it onto the original and child orders,
 * while GetAmendStatus reports progress; both public entry points hold the gate lock while
 * touching the shared dictionaries.
 */
using System;
using System.Collections.Generic;

namespace Lynx.Trading.Execution
{
    public sealed partial class ExecutionKernel : IDisposable
    {
        /// <summary>
        /// Claims the cancel id and replacement id of a VenueEntryReplace SubmitOrder command for
        /// that command, so no other command can reuse them. Calling it again for the same command
        /// is allowed, because an id already owned by this command id passes the check; any other
        /// command is ignored.
        /// </summary>
        private void ReserveEntryReplaceIds(Contracts.ExecutionCommand command)
        {
            Contracts.LimitAmendment amend = command.Amend;
            if (amend == null || amend.Route != Contracts.AmendRoute.NativeEntryReplace ||
                command.Primitive != Contracts.ExecutionPrimitive.AmendLimit) return;
            foreach (OrderKey key in new[] { amend.CancelCommandId, amend.ReplacementOrderId })
            {
                OrderKey owner;
                // An id that already has an operation collides even when this command owns its
                // reservation, so reserving after the child operation exists throws.
                if (operations.ContainsKey(key) ||
                    entryReplaceIds.TryGetValue(key, out owner) && !owner.Equals(command.Id))
                    throw new InvalidOperationException("Reserved pair identity collision.");
                entryReplaceIds[key] = command.Id;
            }
        }

        /// <summary>
        /// Passes receipts of non-entry-replace commands through unchanged. For entry-replace it
        /// keeps an Accepted receipt only with both legs Accepted on the original native id. Every
        /// other case is rewritten as Indeterminate.
        /// </summary>
        private Contracts.DispatchReceipt NormalizeEntryReplaceReceipt(Operation op,
            Contracts.DispatchReceipt receipt)
        {
            Contracts.LimitAmendment amend = op.Command.Amend;
            if (amend == null || amend.Route != Contracts.AmendRoute.NativeEntryReplace ||
                op.Command.Primitive != Contracts.ExecutionPrimitive.AmendLimit) return receipt;
            Contracts.EntryReplaceResult r = receipt.EntryReplace;
            // An Uncommitted receipt is kept only when nothing was write-authorized and no pair
            // result came back; otherwise it falls through and ends as Indeterminate.
            if (receipt.Status == Contracts.ReceiptStatus.NotSent && !op.WriteAuthorized && r == null)
                return receipt;
            if (receipt.Status == Contracts.ReceiptStatus.Unknown)
                return receipt;
            // committedPair needs an exact match on the original native id.
            bool committedPair = r != null &&
                r.CancelStatus == Contracts.EntryReplaceLegStatus.Succeeded &&
                r.NewOrderStatus == Contracts.EntryReplaceLegStatus.Succeeded &&
                r.OriginalNativeOrderId == op.Command.Amend.NativeOrderId;
            if (op.WriteAuthorized &&
                receipt.Status == Contracts.ReceiptStatus.Accepted && committedPair)
                return receipt;
            // The pair result r is carried into the Indeterminate receipt so later reconciliation
            // can match proof against what the venue reported.
            return new Contracts.DispatchReceipt(op.Command.Id, Contracts.ReceiptStatus.Unknown,
                Contracts.ExecutionError.TransportAmbiguous, "Missing or contradictory native pair result.", null, r);
        }

        /// <summary>
        /// Creates the replacement child as an already-completed Accepted operation plus an order
        /// state flagged uncertain and needing recovery. A repeat call with the same native id
        /// changes nothing but the margin. A call with a different native id, or a missing order
        /// state, throws.
        /// </summary>
        private void MaterializeEntryReplaceChild(Operation parent, string nativeId)
        {
            Contracts.ExecutionCommand child = new Contracts.EntryReplaceRequest(parent.Command).Replacement;
            if (!operations.ContainsKey(child.Id))
            {
                var receipt = new Contracts.DispatchReceipt(child.Id, Contracts.ReceiptStatus.Accepted,
                    Contracts.ExecutionError.None, null, nativeId, null);
                // StartedAt is copied from the parent so freshness checks on replacement evidence
                // measure from when the amend started.
                var op = new Operation(child) { Receipt = receipt, StartedAt = parent.StartedAt };
                // The completion is set at creation, so anything awaiting the child sees it
                // finished at once.
                op.Completion.SetResult(receipt);
                operations.Add(child.Id, op);
                orders.Add(child.Id, new OrderState(child)
                {
                    Generation = generation, NativeId = nativeId,
                    Lifecycle = Contracts.OrderLifecycle.Accepted, AmendUncertain = true, RecoveryRequired = true
                });
            }
            else if (!orders.TryGetValue(child.Id, out OrderState existing) || existing.NativeId != nativeId)
                throw new InvalidOperationException("Changed native replacement child.");
            // Each call resets the child to the largest possible reservation;
            // ProjectEntryReplaceProof replaces it with a computed amount when not restoring.
            marginReservations[child.Id] = decimal.MaxValue;
        }

        /// <summary>
        /// Applies a normalized entry-replace receipt to the original order. Receipts without a
        /// proven pair mark the order uncertain, unless a confirmation is already recorded. It may
        /// create the replacement child and release part of the original's margin.
        /// </summary>
        private void ApplyEntryReplaceReceipt(Operation op, Contracts.DispatchReceipt receipt)
        {
            // With no order state for the target, nothing is applied.
            if (!orders.TryGetValue(op.Command.Target, out OrderState state)) return;
            Contracts.EntryReplaceResult r = receipt.EntryReplace;
            bool acceptedPair = receipt.Status == Contracts.ReceiptStatus.NotSent ||
                receipt.Status == Contracts.ReceiptStatus.Accepted && r != null &&
                r.CancelStatus == Contracts.EntryReplaceLegStatus.Unknown &&
                r.NewOrderStatus == Contracts.EntryReplaceLegStatus.Succeeded;
            if (!acceptedPair && !amendConfirmations.ContainsKey(op.Command.Id))
            {
                state.AmendUncertain = true; state.RecoveryRequired = true;
                // An Indeterminate outcome reserves the maximum margin on the original until proof
                // arrives.
                if (receipt.Status == Contracts.ReceiptStatus.Unknown) marginReservations[state.Target] = decimal.MaxValue;
            }
            // A binding mismatch stops here, before any child is created or margin is released.
            if (receipt.Error == Contracts.ExecutionError.Conflict) return;
            if (receipt.Status == Contracts.ReceiptStatus.Accepted && r != null &&
                r.NewOrderStatus == Contracts.EntryReplaceLegStatus.Succeeded)
                MaterializeEntryReplaceChild(op, r.ReplacementNativeOrderId);
            // Releases the amend's margin delta, floored at zero. For example, reserved 150 and
            // delta 40 leave 110, while delta 200 gives 0 and removes the entry.
            if (acceptedPair && op.AmendMarginDelta > 0 && marginReservations.TryGetValue(state.Target, out decimal reserved))
            {
                decimal next = Math.Max(0, reserved - op.AmendMarginDelta);
                if (next == 0) marginReservations.Remove(state.Target);
                else marginReservations[state.Target] = next;
            }
        }

        /// <summary>
        /// Treats an entry-replace as complete for an Uncommitted receipt, or for a Confirmed one
        /// with cancel Uncertain and new order Confirmed. Otherwise it requires a stored proof that
        /// matches the request and the receipt's pair result. A binding mismatch is never complete.
        /// </summary>
        private bool EntryReplaceCompletionProven(Operation op)
        {
            if (op.Receipt?.Error == Contracts.ExecutionError.Conflict) return false;
            Contracts.EntryReplaceResult r = op.Receipt?.EntryReplace;
            if (op.Receipt?.Status == Contracts.ReceiptStatus.NotSent) return true;
            if (op.Receipt?.Status == Contracts.ReceiptStatus.Accepted && r != null &&
                r.CancelStatus == Contracts.EntryReplaceLegStatus.Unknown &&
                r.NewOrderStatus == Contracts.EntryReplaceLegStatus.Succeeded) return true;
            return amendConfirmations.TryGetValue(op.Command.Id, out Contracts.AmendConfirmationRecord proof) &&
                new Contracts.EntryReplaceRequest(op.Command).MatchesConfirmation(proof, r);
        }

        /// <summary>
        /// Writes a verified proof into order state. The original becomes Cancelled with zero fill
        /// and loses its margin reservation, and it keeps needing recovery only on a protocol
        /// fault. If replacement evidence exists, the child is created or checked and then takes
        /// its quantity, price, lifecycle and fill from that evidence.
        /// </summary>
        private void ProjectEntryReplaceProof(Operation op, Contracts.AmendConfirmationRecord proof, bool restoring)
        {
            // The indexer throws if the target has no order state; ReconcileEntryReplace checks
            // for it first.
            OrderState original = orders[op.Command.Target];
            Contracts.ObservedOrderAdoption obs = proof.Evidence;
            original.Generation = generation;
            original.TerminalObservation = obs;
            original.Filled = decimal.Zero;
            original.Lifecycle = Contracts.OrderLifecycle.Cancelled;
            original.FinalCumulativeQuantity = true; original.FinalCancellationFilled = decimal.Zero;
            original.AmendUncertain = false; original.RecoveryRequired = original.ProtocolFault;
            original.CurrentQuantity = obs.Quantity; original.CurrentPrice = obs.Price; original.LatestSourceTime = obs.SourceTime;
            marginReservations.Remove(original.Target);
            if (proof.ReplacementEvidence != null)
            {
                Contracts.ObservedOrderAdoption rep = proof.ReplacementEvidence;
                MaterializeEntryReplaceChild(op, rep.NativeOrderId);
                OrderState child = orders[op.Command.Amend.ReplacementOrderId];
                // Math.Max keeps the child's fill from ever going down when the evidence reports
                // less.
                child.TerminalObservation = rep; child.Filled = Math.Max(child.Filled, rep.Filled);
                child.Lifecycle = rep.Lifecycle;
                child.CurrentQuantity = rep.Quantity; child.CurrentPrice = rep.Price; child.LatestSourceTime = rep.SourceTime;
                child.FinalCumulativeQuantity = rep.FinalCumulativeQuantity; child.FinalCancellationFilled = rep.Filled;
                // When restoring, the child stays flagged for recovery and keeps the maximum
                // reservation set by MaterializeEntryReplaceChild.
                child.AmendUncertain = false; child.RecoveryRequired = restoring || child.ProtocolFault;
                if (!restoring)
                {
                    // The reservation is quantity times price divided by leverage, times headroom.
                    // For example, 2 at 100 with leverage 10 and headroom 1.5 gives 30. It is
                    // dropped when the child is terminal and unfilled.
                    marginReservations[child.Target] = op.Command.Quantity * op.Command.Price /
                        op.Command.Basis.Leverage * op.Command.Basis.MarginHeadroom;
                    if (child.Terminal && child.Filled == 0) marginReservations.Remove(child.Target);
                }
            }
        }

        /// <summary>
        /// Settles an entry-replace amend from observed evidence, returning false instead of
        /// throwing when the proof is unusable. Evidence must come from the current generation, be
        /// observed between the amend start and now, and be no older than five seconds. The
        /// original must be unfilled and free of protocol fault, and the proof must match the
        /// request and the receipt's pair result.
        /// </summary>
        public bool ReconcileEntryReplace(OrderKey commandId, Contracts.AmendConfirmationRecord proof)
        {
            lock (gate)
            {
                ThrowIfStopped();
                if (proof == null || !operations.TryGetValue(commandId, out Operation op) ||
                    op.Command.Primitive != Contracts.ExecutionPrimitive.AmendLimit ||
                    op.Command.Amend.Route != Contracts.AmendRoute.NativeEntryReplace ||
                    op.Receipt == null || op.Receipt.Status == Contracts.ReceiptStatus.NotSent ||
                    op.Receipt.Error == Contracts.ExecutionError.Conflict ||
                    !(journal is Contracts.IExecutionAmendJournal amendJournal) ||
                    proof.Evidence.Generation != generation || proof.Evidence.ObservedTime < op.StartedAt ||
                    proof.Evidence.ObservedTime > clock.UtcNow || proof.Evidence.ObservedTime < clock.UtcNow.AddSeconds(-5) ||
                    !orders.TryGetValue(op.Command.Target, out OrderState originalState) ||
                    originalState.ProtocolFault || originalState.Filled != 0 ||
                    !new Contracts.EntryReplaceRequest(op.Command).MatchesConfirmation(proof, op.Receipt.EntryReplace))
                    return false;
                // When a source time is already known for the original, the evidence must carry
                // one that is not older, so state never moves backwards.
                Contracts.ObservedOrderAdoption rep = proof.ReplacementEvidence; if (originalState.LatestSourceTime != null && (proof.Evidence.SourceTime == null || proof.Evidence.SourceTime < originalState.LatestSourceTime)) return false;
                // Replacement evidence must pass the same freshness window. It must also carry the
                // client order id that the transport maps to the replacement id.
                if (rep != null)
                {
                    if (rep.Generation != generation || rep.ObservedTime < op.StartedAt ||
                        rep.ObservedTime > clock.UtcNow || rep.ObservedTime < clock.UtcNow.AddSeconds(-5) ||
                        !(transport is Contracts.IExecutionNativeClientIdentity identity) ||
                        !identity.TryGetNativeClientOrderId(op.Command.Amend.ReplacementOrderId, out string creationTag) ||
                        creationTag != rep.NativeClientOrderId)
                        return false;
                    // Rejects a native id that is already bound to any order other than the
                    // replacement.
                    foreach (OrderState s in orders.Values)
                        if (!s.Target.Equals(op.Command.Amend.ReplacementOrderId) && s.NativeId == rep.NativeOrderId) return false;
                    // An existing child must agree with the evidence on native id and identity,
                    // must not have filled more, and must not hold a newer source time.
                    if (orders.TryGetValue(op.Command.Amend.ReplacementOrderId, out OrderState child) &&
                        (child.ProtocolFault || child.NativeId != rep.NativeOrderId || child.Filled > rep.Filled ||
                         child.Observation != null && !Contracts.ObservedOrderIdentity.Compatible(child.Observation, rep) ||
                         child.LatestSourceTime != null && (rep.SourceTime == null || rep.SourceTime < child.LatestSourceTime))) return false;
                }
                // The proof is journaled before any in-memory change. If any journal or publish
                // step throws, the persistence fault flag is raised and the original is marked for
                // recovery; the proof is then neither recorded nor projected.
                try
                {
                    amendJournal.CommitAmendConfirmation(proof);
                    // Only an Indeterminate receipt is rewritten. Without replacement evidence it
                    // becomes Confirmed with PostCommitAfterRestart and the original pair result;
                    // with it, it becomes Accepted with both legs Accepted and native ids from the
                    // evidence.
                    if (op.Receipt.Status == Contracts.ReceiptStatus.Unknown)
                    {
                        Contracts.EntryReplaceResult result = rep == null ? op.Receipt.EntryReplace :
                            new Contracts.EntryReplaceResult(Contracts.EntryReplaceLegStatus.Succeeded,
                                Contracts.EntryReplaceLegStatus.Succeeded, proof.Evidence.NativeOrderId, rep.NativeOrderId);
                        var receipt = new Contracts.DispatchReceipt(commandId,
                            rep == null ? Contracts.ReceiptStatus.Accepted : Contracts.ReceiptStatus.Accepted,
                            rep == null ? Contracts.ExecutionError.SessionChanged : Contracts.ExecutionError.None,
                            "Authoritative scoped pair outcome verified.", op.Command.Amend.NativeOrderId, result);
                        var record = new Contracts.JournalRecord(op.Command, Contracts.JournalCheckpoint.Completed, receipt);
                        // The completed record is committed before it is published, and op.Receipt
                        // is swapped in last.
                        journal.Commit(record); PublishCommittedEntryReplace(record); op.Receipt = receipt;
                    }
                }
                catch { releasePersistenceFault = true; originalState.AmendUncertain = true; originalState.RecoveryRequired = true; return false; }
                // Recording the proof lets GetAmendStatus report Committed for Accepted
                // entry-replace receipts, and lets EntryReplaceCompletionProven succeed.
                amendConfirmations[commandId] = proof; ProjectEntryReplaceProof(op, proof, false);
                RefreshReconciledChaseStops(); SignalAmendWaiters(); return true;
            }
        }

        /// <summary>
        /// Proves an amend from a stored confirmation for the same target. The evidence must show
        /// the owner context, instrument and original native id, the requested quantity, price,
        /// kind, role and side, and a fill at least the captured fill. An ExternalLimit request
        /// also needs ExternalLimit evidence, and an external-origin order must stay in the same
        /// external category.
        /// </summary>
        private bool AmendCompletionProven(Operation op)
        {
            if (!amendConfirmations.TryGetValue(op.Command.Id, out Contracts.AmendConfirmationRecord proof) ||
                !proof.Target.Equals(op.Command.Target)) return false;
            Contracts.ExecutionCommand request = op.Command;
            Contracts.LimitAmendment amend = request.Amend;
            Contracts.ObservedOrderAdoption observation = proof.Evidence;
            if (!observation.Context.Equals(ownerContext) ||
                !observation.Instrument.Equals(request.Id.Instrument) ||
                observation.NativeOrderId != amend.NativeOrderId ||
                observation.Quantity != request.Quantity ||
                observation.Price != request.Price ||
                observation.Kind != amend.Kind ||
                observation.Role != amend.Role ||
                observation.Side != request.Side ||
                observation.Filled < amend.CapturedFilled ||
                request.LimitExecutionPolicy == Contracts.LimitExecutionPolicy.PostOnly &&
                observation.LimitExecutionPolicy != Contracts.LimitExecutionPolicy.PostOnly)
                return false;
            return amend.Origin != Contracts.ExecutionOrderOrigin.ExternalObserved ||
                   LimitAmendPreparation.SameExternalCategory(amend.OriginalObservation, observation);
        }

        /// <summary>
        /// Proves a sequential replacement. The cancel operation must be a Cancel of the original
        /// target in the same generation, Accepted without binding mismatch, and its native id,
        /// when reported, must be the original's.
        /// </summary>
        private bool ComposedAmendCompletionProven(Operation op)
        {
            Contracts.LimitAmendment amend = op.Command.Amend;
            Operation canceller;
            if (amend.Route != Contracts.AmendRoute.CancelReplace ||
                op.Receipt?.Status != Contracts.ReceiptStatus.Accepted ||
                !operations.TryGetValue(amend.CancelCommandId, out canceller) ||
                canceller.Command.Primitive != Contracts.ExecutionPrimitive.Cancel ||
                !canceller.Command.Target.Equals(amend.OriginalTarget) ||
                canceller.Command.Generation != op.Command.Generation ||
                canceller.Receipt?.Status != Contracts.ReceiptStatus.Accepted ||
                canceller.Receipt.Error == Contracts.ExecutionError.Conflict ||
                (canceller.Receipt.NativeOrderId != null && canceller.Receipt.NativeOrderId != amend.NativeOrderId) ||
                op.Receipt.Error == Contracts.ExecutionError.Conflict)
                return false;
            Operation replacement;
            if (!operations.TryGetValue(amend.ReplacementOrderId, out replacement))
                return op.Receipt.Status == Contracts.ReceiptStatus.Accepted && op.Receipt.NativeOrderId == amend.NativeOrderId;
            // An existing replacement must be a settled order with an identical amend capture,
            // side and generation. Its Accepted receipt must carry a native id different from the
            // original's.
            if (!replacement.Command.IsOrder || !SameComposedAmendCapture(amend, replacement.Command.Amend) ||
                replacement.Command.Side != op.Command.Side ||
                replacement.Command.Generation != op.Command.Generation ||
                !OrdinaryOperationSettled(replacement)) return false;
            return replacement.Receipt.Status == Contracts.ReceiptStatus.Accepted &&
                   replacement.Receipt.NativeOrderId != amend.NativeOrderId;
        }

        /// <summary>
        /// Compares every captured amend field. Observations match when both are null.
        /// Strategy-origin entry-replace observations use strict field equality, and all other
        /// cases use the external category comparison.
        /// </summary>
        private static bool SameComposedAmendCapture(Contracts.LimitAmendment left,
            Contracts.LimitAmendment right)
        {
            if (right == null || !left.Id.Equals(right.Id) ||
                !left.OriginalTarget.Equals(right.OriginalTarget) ||
                !left.CancelCommandId.Equals(right.CancelCommandId) ||
                !left.ReplacementOrderId.Equals(right.ReplacementOrderId) ||
                left.NativeOrderId != right.NativeOrderId ||
                left.Route != right.Route ||
                left.Origin != right.Origin ||
                left.Kind != right.Kind ||
                left.Role != right.Role ||
                left.OriginalQuantity != right.OriginalQuantity ||
                left.OriginalPrice != right.OriginalPrice ||
                left.CapturedFilled != right.CapturedFilled ||
                left.DesiredTotalQuantity != right.DesiredTotalQuantity ||
                left.DesiredPrice != right.DesiredPrice ||
                left.SourceTimeFloor != right.SourceTimeFloor) return false;
            return left.OriginalObservation == null ? right.OriginalObservation == null :
                left.Route == Contracts.AmendRoute.NativeEntryReplace &&
                left.Origin == Contracts.ExecutionOrderOrigin.TerminalCommand ?
                SameEntryReplaceObservation(left.OriginalObservation, right.OriginalObservation) :
                LimitAmendPreparation.SameExternalCategory(left.OriginalObservation, right.OriginalObservation);
        }

        private static bool SameEntryReplaceObservation(Contracts.ObservedOrderAdoption left,
            Contracts.ObservedOrderAdoption right)
        {
            // Revision, SourceTime and ObservedTime are all compared, so the same order observed
            // at another moment does not match.
            return left != null && right != null && left.Context.Equals(right.Context) &&
                   left.Instrument.Equals(right.Instrument) && left.Generation == right.Generation &&
                   left.NativeOrderId == right.NativeOrderId &&
                   left.NativeClientOrderId == right.NativeClientOrderId &&
                   left.NativeCreationToken == right.NativeCreationToken &&
                   left.NativeIdIsLifetimeUnique == right.NativeIdIsLifetimeUnique &&
                   left.Authority == right.Authority && left.Revision == right.Revision &&
                   left.Source == right.Source && left.SourceTime == right.SourceTime &&
                   left.ObservedTime == right.ObservedTime && left.Kind == right.Kind &&
                   left.Role == right.Role && left.Side == right.Side &&
                   left.Quantity == right.Quantity && left.Price == right.Price &&
                   left.Filled == right.Filled && left.Lifecycle == right.Lifecycle &&
                   left.FinalCumulativeQuantity == right.FinalCumulativeQuantity &&
                   left.LimitExecutionPolicy == right.LimitExecutionPolicy;
        }

        /// <summary>
        /// Returns NotAmend for unknown or non-SubmitOrder ids, and the operation's AmendStage
        /// before any receipt. An Accepted Atomic or VenueEntryReplace amend without a recorded
        /// proof reports OriginalAlreadyMutated. Indeterminate reports Uncertain, and any unlisted
        /// status, including Uncommitted, reports Rejected.
        /// </summary>
        public Contracts.AmendStatus GetAmendStatus(OrderKey id)
        {
            lock (gate)
            {
                if (!operations.TryGetValue(id, out Operation op) ||
                    op.Command.Primitive != Contracts.ExecutionPrimitive.AmendLimit) return Contracts.AmendStatus.None;
                if (op.Receipt == null) return op.AmendStage;
                if (op.Receipt.Status == Contracts.ReceiptStatus.Accepted)
                    return (op.Command.Amend.Route == Contracts.AmendRoute.NativeAtomic ||
                            op.Command.Amend.Route == Contracts.AmendRoute.NativeEntryReplace) &&
                            !amendConfirmations.ContainsKey(id) ? Contracts.AmendStatus.AcceptedPendingEvidence :
                        Contracts.AmendStatus.Accepted;
                if (op.Receipt.Status == Contracts.ReceiptStatus.Unknown) return Contracts.AmendStatus.Unknown;
                return Contracts.AmendStatus.Rejected;
            }
        }

        /// <summary>
        /// Arithmetic overflow during validation is reported as CapabilityUnsupported; any other
        /// exception propagates to the caller.
        /// </summary>
        private Contracts.ExecutionError ValidateAmend(Contracts.ExecutionCommand command,
            Contracts.ExecutionCapabilities caps, Contracts.PreparationFacts evidence)
        {
            try { return ValidateAmendCore(command, caps, evidence); }
            catch (OverflowException) { return Contracts.ExecutionError.Unsupported; }
        }
    }
}
