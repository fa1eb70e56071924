/*
 * Checks amend requests and the replacement creates that follow a cancel, applies amend receipts,
 * rebuilds amend state from the journal after a restart, and settles the waiters that are blocked
 * on a fenced cancel. All of these read and write the same kernel tables: orders, operations,
 * marginReservations, amendConfirmations and amendFences, together with the current generation and
 * the clock. RestoreAmendments has to run after the orders and operations have been restored,
 * because it throws when a stored proof has no matching operation. SignalAmendWaiters reports true
 * only in the cancelled state that ValidateReplacement later requires before it accepts the
 * replacement create.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lynx.Trading.Contracts;

namespace Lynx.Trading.Execution
{
    public sealed partial class ExecutionKernel : IDisposable
    {
        /// <summary>
        /// The checks run in a fixed order and the first failure is returned. Cheap checks on the
        /// command come first, then the match against the tracked order, then the price and
        /// quantity grid, and for entry intents the margin last. Success means every check passed.
        /// </summary>
        private ExecutionError ValidateAmendCore(ExecutionCommand command,
            ExecutionCapabilities caps, PreparationFacts evidence)
        {
            LimitAmendment amend = command.Amend;
            // A deadline equal to the current monotonic time already counts as expired.
            if (command.DeadlineMilliseconds <= clock.MonotonicMilliseconds)
                return ExecutionError.Expired;
            if (command.Generation != generation)
                return ExecutionError.SessionChanged;
            // A missing session permission is treated the same way as one that refuses writes at
            // the current time.
            if (sessionPermission == null || !sessionPermission.AllowsWrite(
                clock.MonotonicMilliseconds))
                return ExecutionError.NotReady;
            // ReduceAndReplace needs the amend journal, because RestoreAmendments reloads the
            // confirmations for that route from it.
            if (amend.Route == AmendRoute.NativeAtomic &&
                !(journal is IExecutionAmendJournal))
                return ExecutionError.Unsupported;
            if (amend.Route == AmendRoute.NativeEntryReplace &&
                (amend.OriginalObservation == null ||
                !TryCaptureEntryReplaceEligibility(command, out
                    EntryReplaceEligibility preflight)))
                return ExecutionError.Unsupported;
            // When caps is null, caps?.PostOnlyLimit != true is true, so a post-only amend against
            // null caps is reported as unsupported.
            if (command.LimitExecutionPolicy == LimitExecutionPolicy.PostOnly &&
                caps?.PostOnlyLimit != true)
                return ExecutionError.Unsupported;
            if (!LimitAmendPreparation.Supports(caps, amend.Route, amend.Origin,
                amend.Kind, amend.Role, command.Protection))
                return ExecutionError.Unsupported;
            // ExpectedObservedRole may be null only for an ordinary entry-intent amend; in every
            // other case it must equal the amend role. For example, with role EntryIntent, kind
            // Ordinary and expected null, the check passes; with any other role and expected null,
            // null differs from the role and InvalidQuantity is returned.
            if (!(amend.Role == ObservedOrderRole.Entry &&
                amend.Kind == ObservedOrderKind.Limit &&
                command.ExpectedObservedRole == null) &&
                command.ExpectedObservedRole != amend.Role)
                return ExecutionError.InvalidPlan;
            if (!orders.TryGetValue(command.Target, out OrderState state))
                return ExecutionError.Conflict;
            if (state.Terminal)
                return ExecutionError.TerminalTarget;
            if (state.RecoveryRequired || state.AmendUncertain ||
                state.Lifecycle == OrderLifecycle.Pending)
                return ExecutionError.NotReady;
            // The amend must describe the order exactly as it is tracked. Fills may have grown
            // since the amend was captured, but a Filled value below the captured fill is
            // rejected.
            if (state.NativeId != amend.NativeOrderId ||
                state.KnownQuantity != amend.OriginalQuantity ||
                state.NativePrice != amend.OriginalPrice ||
                state.Side != command.Side || state.Role != amend.Role ||
                state.Kind != amend.Kind || state.Origin != amend.Origin ||
                state.Filled < amend.CapturedFilled)
                return ExecutionError.Conflict;
            // An order with no owning command was not created through a command here, so its
            // identity must be verified and free of conflict.
            if (state.Command == null)
            {
                if (!state.IdentityVerified || state.IdentityConflict)
                    return ExecutionError.Conflict;
            }
            // For an adopted external order, the observation the amend was built from must share
            // the command's generation and the current category, must not be newer than the
            // current observation, and must carry the same execution policy. The target must also
            // still be supported at the current time.
            if (amend.Origin == ExecutionOrderOrigin.ExternalObserved)
            {
                ObservedOrderAdoption current = state.Observation;
                if (amend.OriginalObservation?.Generation != command.Generation ||
                    !LimitAmendPreparation.SameExternalCategory(
                        amend.OriginalObservation, current) ||
                    current.Generation != generation ||
                    current.Revision < amend.OriginalObservation.Revision ||
                    command.LimitExecutionPolicy !=
                        current.LimitExecutionPolicy ||
                    !LimitAmendPreparation.SupportsTarget(caps, amend.Route, new
                        ExecutionOrderView(state), clock.UtcNow,
                        clock.MonotonicMilliseconds))
                    return ExecutionError.Conflict;
                // Adopted amends also need one-way position mode and may not outlive the deadline
                // or the ValidUntil of the original ordinary-limit proof.
                if (evidence?.PositionMode != TradingPositionMode.OneWay ||
                    command.DeadlineMilliseconds >
                        amend.OriginalObservation.OrdinaryLimitProof
                            .DeadlineMilliseconds ||
                    command.ExpiresAt >
                        amend.OriginalObservation.OrdinaryLimitProof.ValidUntil)
                    return ExecutionError.InvalidPlan;
            }
            // The new size must stay above what has already filled and must not exceed the
            // original size. With an original of 10 and 4 filled, a size of 4 or 11 is rejected
            // and sizes 5 through 10 pass.
            if (state.Filled >= command.Quantity ||
                command.Quantity > amend.OriginalQuantity)
                return ExecutionError.InvalidPlan;
            if (!LimitAmendPreparation.Fresh(evidence, command.Target,
                generation, clock.MonotonicMilliseconds))
                return ExecutionError.NotReady;
            // The basis the command was priced with must still match the evidence and the
            // capabilities, and the command cannot cite an evidence revision newer than the one
            // held.
            if (command.EvidenceRevision > evidence.Revision ||
                command.Basis.Leverage != evidence.Leverage ||
                command.Basis.PositionMode != evidence.PositionMode ||
                command.Basis.QuantityStep != caps.QuantityStep ||
                command.Basis.PriceTick != caps.PriceTick)
                return ExecutionError.InvalidPlan;
            // For example, with a step of 0.01, a quantity of 1.005 leaves 0.005 and is rejected,
            // and the notional is quantity times price, checked against both bounds.
            if (command.Quantity % caps.QuantityStep != 0m ||
                command.Price % caps.PriceTick != 0m ||
                command.Quantity < caps.MinimumQuantity ||
                command.Quantity * command.Price < caps.MinimumNotional ||
                command.Quantity * command.Price > caps.MaximumNotional)
                return ExecutionError.InvalidPlan;
            if (amend.Role == ObservedOrderRole.Entry)
            {
                // When no available margin is reported, the value counts as zero.
                decimal available = evidence.AvailableMargin.GetValueOrDefault();
                decimal required = LimitAmendPreparation.DeltaMargin(
                    command.Quantity, command.Price, amend.OriginalQuantity,
                    amend.OriginalPrice, state.Filled, command.Basis);
                // A zero delta needs no margin, so the reservations are never consulted.
                if (required == 0m)
                    return ExecutionError.None;
                // The reservation for this target includes this operation's own delta, which
                // ApplyAmendReceipt later releases, so the delta is added back to keep the command
                // from being charged twice.
                if (operations.TryGetValue(command.Id, out Operation op))
                    available += op.AmendMarginDelta;
                // Every reservation on every target is charged in turn, and the check fails as
                // soon as the running total drops below the requirement. With 100 available, 30
                // required and reservations of 50 and 40, the total goes 50 and then 10, and 10 is
                // below 30. The decimal.MaxValue placeholder set during restore therefore blocks
                // any positive delta.
                foreach (var pair in marginReservations)
                {
                    available -= pair.Value;
                    if (available < required)
                        return ExecutionError.NotReady;
                }
                // This catches the case where there are no reservations at all.
                if (required > available)
                    return ExecutionError.NotReady;
            }
            return ExecutionError.None;
        }
        /// <summary>
        /// Only a CreateOrder that carries an amend is checked, which is the create half of a
        /// superseding cancel and create; every other command passes unchanged. An EntryReplace
        /// pair is never admitted as a standalone create.
        /// </summary>
        private ExecutionError ValidateReplacement(ExecutionCommand command)
        {
            var amend = command.Amend;
            if (amend == null || command.Primitive !=
                ExecutionPrimitive.Limit)
                return ExecutionError.None;
            if (amend.Route == AmendRoute.NativeEntryReplace) return
                ExecutionError.Conflict;
            // The parent amend must still be pending in this generation and must hold the fence
            // for the original target. The original order must be cancelled with a final
            // cumulative quantity, carry no fault, recovery or uncertainty flag, and keep the same
            // native id, role and origin.
            if (!operations.TryGetValue(amend.Id, out Operation origin) ||
                origin.Completion.Task.IsCompleted ||
                origin.Command.Generation != generation ||
                !amendFences.TryGetValue(amend.OriginalTarget, out Operation
                    fence) || !ReferenceEquals(fence, origin) ||
                !orders.TryGetValue(amend.OriginalTarget, out OrderState state)
                || state.Lifecycle != OrderLifecycle.Cancelled ||
                !state.FinalCumulativeQuantity || state.ProtocolFault ||
                state.RecoveryRequired || state.AmendUncertain ||
                state.NativeId != amend.NativeOrderId ||
                state.Role != amend.Role || state.Origin != amend.Origin)
                return ExecutionError.Conflict;
            // With a desired total of 10 and 3 already filled, the replacement must be for exactly
            // 7.
            if (state.Filled + command.Quantity !=
                amend.DesiredTotalQuantity)
                return ExecutionError.InvalidPlan;
            // An adopted original must have a fresh ordinary proof from this generation whose
            // identifiers match the verified observation, including a non-null creation token. The
            // same policy and one-way mode are also required.
            if (amend.Origin == ExecutionOrderOrigin.ExternalObserved)
            {
                ObservedOrderAdoption terminal = amend.OriginalObservation;
                ObservedOrderAdoption verified = state.Observation;
                if (terminal?.OrdinaryLimitProof?.Ordinary != true ||
                    !terminal.OrdinaryLimitProof.Fresh(clock.UtcNow,
                        clock.MonotonicMilliseconds) ||
                    terminal.Generation != generation ||
                    verified == null || verified.Generation != generation ||
                    verified.NativeOrderId != terminal.NativeOrderId ||
                    verified.NativeClientOrderId !=
                        terminal.NativeClientOrderId ||
                    verified.NativeCreationToken !=
                        terminal.NativeCreationToken ||
                    terminal.NativeCreationToken == null ||
                    command.LimitExecutionPolicy !=
                        terminal.LimitExecutionPolicy ||
                    command.Basis?.PositionMode != TradingPositionMode.OneWay)
                    return ExecutionError.Conflict;
            }
            // The live capabilities of the instrument are checked for the superseding route.
            if (!LimitAmendPreparation.Supports(transport.GetCapabilities(
                command.Id.Instrument), AmendRoute.CancelReplace,
                amend.Origin, amend.Kind, amend.Role, command.Protection))
                return ExecutionError.Unsupported;
            return ExecutionError.None;
        }
        /// <summary>
        /// EntryReplace amends are handed off entirely. Only ReduceAndReplace amends on a tracked
        /// order are handled below, and everything else is ignored.
        /// </summary>
        private void ApplyAmendReceipt(Operation op, DispatchReceipt receipt)
        {
            if (op.Command.Primitive == ExecutionPrimitive.AmendLimit &&
                op.Command.Amend.Route == AmendRoute.NativeEntryReplace)
            {
                ApplyEntryReplaceReceipt(op, receipt);
                return;
            }
            if (op.Command.Primitive != ExecutionPrimitive.AmendLimit ||
                op.Command.Amend.Route != AmendRoute.NativeAtomic ||
                !orders.TryGetValue(op.Command.Target, out OrderState state))
                return;
            if (receipt.Status == ReceiptStatus.Unknown)
            {
                state.AmendUncertain = true;
                state.RecoveryRequired = true;
            }
            // An accepted or rejected receipt releases this operation's positive margin delta from
            // the target's reservation, clamped at zero, and the entry is removed once it reaches
            // zero. A reservation of 50 with a delta of 20 leaves 30; a reservation of 15 with a
            // delta of 20 leaves 0, and the entry is removed.
            if ((receipt.Status == ReceiptStatus.Accepted ||
                receipt.Status == ReceiptStatus.Rejected) &&
                op.AmendMarginDelta > 0m &&
                marginReservations.TryGetValue(state.Target, out Decimal reserved))
            {
                decimal next = Math.Max(0m, reserved - op.AmendMarginDelta);
                if (next == 0m) marginReservations.Remove(state.Target);
                else marginReservations[state.Target] = next;
            }
            // An already-applied receipt with no stored confirmation marks the terms as uncertain
            // but, unlike an uncertain receipt, does not set RecoveryRequired here.
            if (receipt.Status == ReceiptStatus.Accepted &&
                !amendConfirmations.ContainsKey(op.Command.Id))
                state.AmendUncertain = true;
            // A terminal observation is preferred over the adoption snapshot, and either one is
            // enough to attempt reconciliation right away.
            ObservedOrderAdoption evidence = state.TerminalObservation ??
                state.Adoption?.Observation;
            if (evidence != null)
                ConfirmObservedAmend(state, evidence);
        }
        private void ConfirmObservedAmend(OrderState state,
            ObservedOrderAdoption evidence)
        {
            // Every unconfirmed ReduceAndReplace on this target whose receipt is uncertain or
            // already applied is reconciled against the same evidence.
            foreach (Operation op in operations.Values)
                if (op.Command.Primitive == ExecutionPrimitive.AmendLimit &&
                    op.Command.Amend.Route ==
                        AmendRoute.NativeAtomic &&
                    op.Command.Target.Equals(state.Target) &&
                    (op.Receipt?.Status == ReceiptStatus.Unknown ||
                    op.Receipt?.Status == ReceiptStatus.Accepted) &&
                    !amendConfirmations.ContainsKey(op.Command.Id))
                    ReconcileAmend(op.Command.Id, evidence);
        }
        private void RestoreAmendments()
        {
            var amendJournal = journal as IExecutionAmendJournal;
            if (amendJournal != null)
                foreach (AmendConfirmationRecord confirmation in
                    amendJournal.LoadAmendConfirmations(transport.Context))
                {
                    // Each stored confirmation must belong to an AmendLimit operation on the same
                    // target; otherwise the restore stops with an exception.
                    if (!operations.TryGetValue(confirmation.CommandId,
                        out Operation op) ||
                        op.Command.Primitive != ExecutionPrimitive.AmendLimit ||
                        !op.Command.Target.Equals(confirmation.Target))
                        throw new InvalidOperationException(
                            "Orphan amendment terms proof.");
                    amendConfirmations.Add(confirmation.CommandId, confirmation);
                    // LatestSourceTime only moves forward, to the newest confirmed source time.
                    if (orders.TryGetValue(confirmation.Target, out OrderState
                        restoredState) &&
                        confirmation.Evidence.SourceTime != null &&
                        (restoredState.LatestSourceTime == null ||
                         confirmation.Evidence.SourceTime >
                            restoredState.LatestSourceTime))
                        restoredState.LatestSourceTime =
                            confirmation.Evidence.SourceTime;
                }
            // Ids are reserved for every EntryReplace pair before any pair is replayed.
            var pairs = new List<Operation>();
            foreach (Operation op in operations.Values)
                if (op.Command.Primitive == ExecutionPrimitive.AmendLimit &&
                    op.Command.Amend.Route == AmendRoute.NativeEntryReplace)
                {
                    ReserveEntryReplaceIds(op.Command);
                    pairs.Add(op);
                }
            // Passes repeat until one of them moves nothing, so pairs whose target order exists
            // only after another pair has been replayed are still handled. Walking backwards keeps
            // RemoveAt from skipping entries.
            for (bool pairMoved = true; pairMoved;)
            {
                pairMoved = false;
                for (int index = pairs.Count - 1; index >= 0; index--)
                {
                    Operation origin = pairs[index];
                    if (!orders.ContainsKey(origin.Command.Target))
                        continue;
                    ApplyEntryReplaceReceipt(origin, origin.Receipt);
                    // A stored confirmation must match both the request and the receipt's
                    // EntryReplace data, or the restore throws. A matching confirmation is then
                    // projected in restore mode.
                    if (amendConfirmations.TryGetValue(origin.Command.Id,
                        out AmendConfirmationRecord pairedConfirmation) &&
                        !new EntryReplaceRequest(origin.Command)
                            .MatchesConfirmation(pairedConfirmation,
                            origin.Receipt.EntryReplace))
                        throw new InvalidOperationException(
                            "Changed restored pair proof.");
                    if (amendConfirmations.TryGetValue(origin.Command.Id,
                        out pairedConfirmation))
                        ProjectEntryReplaceProof(origin, pairedConfirmation,
                            restoring: true);
                    pairs.RemoveAt(index);
                    pairMoved = true;
                }
            }
            // Any pair whose target never appeared leaves a durable parent with no order, which is
            // fatal.
            if (pairs.Count != 0)
                throw new InvalidOperationException(
                    "Orphan durable replacement parent.");
            var observedConfirmed = new List<Operation>();
            foreach (Operation op in new List<Operation>(operations.Values))
                if (op.Command.Primitive == ExecutionPrimitive.AmendLimit &&
                    orders.TryGetValue(op.Command.Target, out OrderState owner) &&
                    op.Command.Amend.Route != AmendRoute.NativeEntryReplace)
                {
                    // An uncertain receipt on any remaining route, or an unconfirmed
                    // already-applied ReduceAndReplace, flags the order. An entry intent also gets
                    // a decimal.MaxValue reservation, which blocks later positive-margin amends
                    // until a receipt releases it.
                    if (op.Receipt?.Status == ReceiptStatus.Unknown ||
                        op.Command.Amend.Route == AmendRoute.NativeAtomic &&
                        op.Receipt?.Status == ReceiptStatus.Accepted &&
                        !amendConfirmations.ContainsKey(op.Command.Id))
                    {
                        owner.AmendUncertain = true;
                        owner.RecoveryRequired = true;
                        if (op.Command.Amend.Role ==
                            ObservedOrderRole.Entry)
                            marginReservations[op.Command.Target] = decimal.MaxValue;
                    }
                    // Confirmed amends are replayed only on orders that this kernel owns through a
                    // command.
                    if (amendConfirmations.ContainsKey(op.Command.Id) &&
                        owner.Command != null)
                        observedConfirmed.Add(op);
                }
            // Confirmed amends are replayed as a chain. If the order still shows an amend's
            // original terms, the new terms are applied, the fill is raised but never lowered, and
            // the lifecycle is taken unless the order is terminal; if it already shows the new
            // terms, the amend is simply dropped. For 10@5 to 8@5 followed by 8@5 to 6@5, the
            // second amend waits one pass for the first.
            for (bool moved = true; moved;)
            {
                moved = false;
                for (int index = observedConfirmed.Count - 1; index >= 0; index--)
                {
                    var op = observedConfirmed[index];
                    var owner = orders[op.Command.Target];
                    if (owner.CurrentQuantity == op.Command.Amend.OriginalQuantity &&
                        owner.CurrentPrice == op.Command.Amend.OriginalPrice)
                    {
                        owner.CurrentQuantity = op.Command.Quantity;
                        owner.CurrentPrice = op.Command.Price;
                        var conf = amendConfirmations[op.Command.Id].Evidence;
                        owner.Filled = Math.Max(owner.Filled, conf.Filled);
                        if (!owner.Terminal)
                            owner.Lifecycle = conf.Lifecycle;
                        observedConfirmed.RemoveAt(index);
                        moved = true;
                    }
                    else if (owner.CurrentQuantity == op.Command.Quantity &&
                        owner.CurrentPrice == op.Command.Price)
                    {
                        observedConfirmed.RemoveAt(index);
                        moved = true;
                    }
                }
            }
            // Confirmed amends that fit neither the original nor the new terms leave the order
            // flagged for recovery.
            foreach (Operation op in observedConfirmed)
            {
                var owner = orders[op.Command.Target];
                owner.AmendUncertain = true;
                owner.RecoveryRequired = true;
            }
        }
        /// <summary>
        /// Only fences whose CancelObserved is still pending are considered, and TrySetResult
        /// leaves an already-completed waiter untouched.
        /// </summary>
        private void SignalAmendWaiters()
        {
            foreach (Operation fenced in amendFences.Values)
                if (fenced.CancelObserved != null &&
                    !fenced.CancelObserved.Task.IsCompleted)
                {
                    if (admissionClosed ||
                        fenced.Command.Generation != generation ||
                        fenced.Command.DeadlineMilliseconds <=
                            clock.MonotonicMilliseconds ||
                        fenced.Cancellation.IsCancellationRequested)
                    {
                        // A closed admission or a change of generation reports OutcomeConflict;
                        // otherwise a requested cancellation reports UnknownTarget, and otherwise
                        // the cause is the expired deadline.
                        fenced.AmendStopError =
                            fenced.Command.Generation != generation ||
                            admissionClosed ?
                                ExecutionError.SessionChanged :
                            fenced.Cancellation.IsCancellationRequested ?
                                ExecutionError.Conflict :
                                ExecutionError.Expired;
                        fenced.CancelObserved.TrySetResult(false);
                        fenced.FinalQueryCancellation?.Cancel();
                        continue;
                    }
                    // While the order is unknown, the waiter stays pending for a later call.
                    if (!orders.TryGetValue(fenced.Command.Target,
                        out OrderState state))
                        continue;
                    // True is reported only for the same cancelled state that ValidateReplacement
                    // demands of the original order.
                    if (state.Lifecycle == OrderLifecycle.Cancelled &&
                        state.FinalCumulativeQuantity &&
                        !state.RecoveryRequired &&
                        state.NativeId == fenced.Command.Amend.NativeOrderId)
                    {
                        fenced.CancelObserved.TrySetResult(true);
                        fenced.FinalQueryCancellation?.Cancel();
                    }
                    else if (state.Terminal &&
                        state.Lifecycle != OrderLifecycle.Cancelled ||
                        state.ProtocolFault)
                    {
                        fenced.AmendStopError = ExecutionError.TerminalTarget;
                        fenced.CancelObserved.TrySetResult(false);
                        fenced.FinalQueryCancellation?.Cancel();
                    }
                }
        }
    }
}
