/*
 * Keeps one trading account's order book under a single lock. SubmitAsync admits each command,
 * reserves it in the journal and puts it on a FIFO queue for its target order. Pump drains that
 * queue. It validates the head, reserves margin or a close commitment, commits a
 * persisted-before-dispatch record and hands at most one operation per target to the transport
 * after releasing the lock. Complete journals every receipt, resolves the caller's task and
 * releases reservations that no longer apply. Position snapshots feed ValidateClose, and exchange
 * events enter through Apply; both are dropped unless they match the current generation and
 * transport context.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading.Contracts;

namespace Lynx.Trading.Execution
{
    public sealed partial class ExecutionKernel : IDisposable
    {
        /// <summary>
        /// Applies the snapshot only if it matches the current context and generation and is newer
        /// than the recorded revision of every instrument it affects. It returns false with nothing
        /// changed otherwise, and true once applied.
        /// </summary>
        public bool UpdatePositions(ExecutionPositionSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            lock (gate)
            {
                ThrowIfStopped();
                var context = snapshot.Context;
                if (!context.Equals(transport.Context) ||
                    snapshot.Generation != generation)
                    return false;
                // The touched instruments are those the snapshot declares complete and those with
                // a reported position. A complete snapshot also touches every instrument seen
                // before.
                var touched = new HashSet<InstrumentKey>(
                    snapshot.CompleteInstruments);
                foreach (var targetKey in snapshot.Positions.Keys)
                    touched.Add(targetKey.Instrument);
                if (snapshot.Complete)
                    foreach (var instrumentKey in positionRevisions.Keys)
                        touched.Add(instrumentKey);
                // Staleness is all-or-nothing: any touched instrument with an equal or higher
                // recorded revision rejects the whole snapshot before any write. Example:
                // revisions A=7 and B=4, with a snapshot at revision 5 touching both, returns
                // false and B stays at 4.
                foreach (var instrument in touched)
                {
                    long seen;
                    if (positionRevisions.TryGetValue(instrument, out seen) &&
                        snapshot.Revision <= seen)
                        return false; // stale
                }
                // Removing old observations for complete instruments (or all of them) first makes
                // a position missing from the snapshot count as closed. Keys are collected first
                // because the dictionary cannot change while it is enumerated.
                var deletes = new List<PositionKey>();
                foreach (PositionKey targetKey in positions.Keys)
                    if (snapshot.Complete ||
                        Contains(snapshot.CompleteInstruments, targetKey.Instrument))
                        deletes.Add(targetKey);
                foreach (var targetKey in deletes) positions.Remove(targetKey);
                foreach (var entry in snapshot.Positions)
                    positions[entry.Key] = new ExecutionPositionObservation(entry.Key,
                        snapshot.Generation, snapshot.Revision,
                        snapshot.DeadlineMilliseconds, snapshot.PositionMode,
                        entry.Value);
                // Revisions advance only after the data is written, so the next snapshot must
                // carry a strictly larger revision for these instruments.
                foreach (var instrument in touched)
                    positionRevisions[instrument] = snapshot.Revision;
                // Coverage is recorded only while the snapshot is within its deadline. A close
                // whose target this snapshot reports or fully describes gets its current fill as
                // CoveredFilled, so ValidateClose stops subtracting those filled units from the
                // observed position.
                if (snapshot.DeadlineMilliseconds > clock.MonotonicMilliseconds)
                    foreach (var commandId in snapshot.CoveredCloseOrders)
                    {
                        CloseCommitment commitment;
                        OrderState state;
                        // An order filled beyond its command quantity keeps its previous coverage.
                        if (closeCommitments.TryGetValue(commandId, out commitment) &&
                            orders.TryGetValue(commandId, out state) &&
                            state.Filled <= state.Command.Quantity &&
                            (snapshot.Positions.ContainsKey(commitment.Target) ||
                             snapshot.Complete ||
                             Contains(snapshot.CompleteInstruments,
                                commitment.Target.Instrument)))
                            commitment.CoveredFilled = state.Filled;
                    }
                return true;
            }
        }

        /// <summary>
        /// Linear scan by Equals; an empty list returns false.
        /// </summary>
        private static bool Contains(
            IReadOnlyList<InstrumentKey> instruments,
            InstrumentKey instrument)
        {
            foreach (var item in instruments) if (item.Equals(instrument)) return true;
            return false;
        }
        /// <summary>
        /// Returns the stored observation as is; expiry and generation are not checked here, only
        /// in ValidateClose.
        /// </summary>
        public bool TryGetPosition(PositionKey target,
            out ExecutionPositionObservation observation)
        {
            lock (gate) return positions.TryGetValue(target, out observation);
        }

        /// <summary>
        /// Drops stored observations, all of them when no instrument is given, so closes fail with
        /// QuantityConflict until a new snapshot arrives. Recorded revisions stay, so that snapshot
        /// must still be newer. A foreign context, another generation or an instrument the context
        /// refuses returns false with nothing changed.
        /// </summary>
        public bool InvalidatePositions(TradingContext context,
            long capturedGeneration, InstrumentKey? instrument = null)
        {
            lock (gate)
            {
                ThrowIfStopped();
                if (!context.Equals(transport.Context) ||
                    capturedGeneration != generation ||
                    (instrument.HasValue && !context.Accepts(instrument.Value)))
                    return false;
                var deletes = new List<PositionKey>();
                foreach (var target in positions.Keys)
                    if (!instrument.HasValue || target.Instrument.Equals(instrument.Value))
                        deletes.Add(target);
                foreach (var target in deletes) positions.Remove(target);
                return true;
            }
        }

        /// <summary>
        /// Checks a reducing command in a fixed order and returns the first failure: deadline,
        /// generation, write permission, close capability for the position mode, the stored
        /// observation, conformance to exchange rules, then the quantity left after the other
        /// commitments on the same target.
        /// </summary>
        private ExecutionError ValidateClose(ExecutionCommand command,
            ExecutionCapabilities capabilities)
        {
            if (command.DeadlineMilliseconds <= clock.MonotonicMilliseconds)
                return ExecutionError.Expired;
            if (command.Generation != generation) return ExecutionError.SessionChanged;
            if (sessionPermission == null || !sessionPermission.AllowsWrite(
                clock.MonotonicMilliseconds)) return ExecutionError.NotReady;
            var reduction = command.Reduction;
            if (reduction == null || !capabilities.SupportsClose(
                command.Primitive, reduction.PositionMode))
                return ExecutionError.Unsupported;
            ExecutionPositionObservation observation;
            // With no observation the close cannot be sized, so it is reported as
            // QuantityConflict, not Unauthorized.
            if (!positions.TryGetValue(reduction.Target, out observation))
                return ExecutionError.PositionChanged;
            // An observation from another generation or past its own deadline is treated as
            // lacking authority rather than as a quantity mismatch.
            if (observation.Generation != generation ||
                observation.DeadlineMilliseconds <= clock.MonotonicMilliseconds)
                return ExecutionError.NotReady;
            // The observation must be in the same position mode, at least as new as the revision
            // the command was prepared against, and hold at least the requested quantity.
            if (observation.PositionMode != reduction.PositionMode ||
                observation.Revision < reduction.ObservationRevision ||
                observation.Quantity < command.Quantity)
                return ExecutionError.PositionChanged;
            // The step and tick the command was prepared with must equal the live capabilities.
            // Quantity must sit on the step grid and notional inside the minimum and maximum.
            // Example: step 0.01 with quantity 1.005 leaves remainder 0.005 and fails. The tick
            // check applies to CloseLimit only, but notional uses command.Price for every
            // primitive.
            if (capabilities.QuantityStep != reduction.QuantityStep ||
                capabilities.PriceTick != reduction.PriceTick ||
                command.Quantity % capabilities.QuantityStep != 0m ||
                (command.Primitive == ExecutionPrimitive.CloseLimit &&
                    command.Price % capabilities.PriceTick != 0m) ||
                command.Quantity < capabilities.MinimumCloseQuantity ||
                command.Quantity * command.Price < capabilities.MinimumCloseNotional ||
                command.Quantity * command.Price > capabilities.MaximumNotional)
                return ExecutionError.InvalidPlan;
            // Each other commitment on the same target subtracts its unfilled exposure: the full
            // quantity while live, only the fill once terminal, less CoveredFilled and never below
            // zero. Example: position 10 and another live close of 4 with 1 covered leave 7, so a
            // close of 8 fails. The command's own id is skipped so revalidation does not count it
            // twice.
            decimal available = observation.Quantity;
            foreach (var pair in closeCommitments)
            {
                OrderState order;
                if (pair.Key.Equals(command.Id) ||
                    !pair.Value.Target.Equals(reduction.Target) ||
                    !orders.TryGetValue(pair.Key, out order))
                    continue;
                // A competing close whose outcome is unknown blocks sizing entirely.
                if (order.RecoveryRequired) return ExecutionError.Conflict;
                available -= Math.Max(0m,
                    (order.Terminal ? order.Filled : order.Command.Quantity) -
                    pair.Value.CoveredFilled);
            }
            if (command.Quantity > available) return ExecutionError.PositionChanged;
            return ExecutionError.None;
        }

        /// <summary>
        /// Runs the chase, strategy-correlation and configuration fences, then the checks for the
        /// primitive, and returns the first non-None result. It is called under the lock by Pump
        /// when choosing a head and again by AuthorizeWrite.
        /// </summary>
        private ExecutionError ValidateCommand(ExecutionCommand command,
            ExecutionCapabilities capabilities, PreparationFacts evidence)
        {
            if (UnregisteredChaseAmend(command))
                return ExecutionError.Conflict;
            if (StopsChaseExposure(command))
                return ExecutionError.Conflict;
            var correlation = ValidateStrategyCommand(command.Id,
                command.Primitive == ExecutionPrimitive.Cancel);
            if (correlation != ExecutionError.None) return correlation;
            if (ModeConfigurationFence(command.Id.Instrument))
                return ExecutionError.Conflict;
            // Cancels skip configuration checks. Reducing commands use the account-level close
            // check; everything else uses the instrument configuration fence.
            if (command.Primitive != ExecutionPrimitive.Cancel)
            {
                if (command.IsReducing ? AccountConfigurationBlocksClose(
                        command.Id.Instrument) :
                    ConfigurationFence(command.Id.Instrument))
                    return ExecutionError.Conflict;
            }
            if (command.Primitive == ExecutionPrimitive.AmendLimit)
                return ValidateAmend(command, capabilities, evidence);
            // A cancel that is the cancel leg of a pending cancel-replace amend first revalidates
            // that amend, and it is refused if the amend no longer validates.
            Operation pendingAmend;
            if (command.Primitive == ExecutionPrimitive.Cancel &&
                amendFences.TryGetValue(command.Target, out pendingAmend) &&
                command.Id.Equals(pendingAmend.Command.Amend.CancelCommandId))
            {
                var fence = ValidateAmend(pendingAmend.Command, capabilities, evidence);
                if (fence != ExecutionError.None) return fence;
            }
            var pairError = ValidateReplacement(command);
            if (pairError != ExecutionError.None) return pairError;
            // Reducing commands are sized against observed positions. All other commands, cancels
            // included, go through ExecutionPreparation.Validate with the instrument facts, the
            // clock and the session permission.
            return command.IsReducing
                ? ValidateClose(command, capabilities)
                : ExecutionPreparation.Validate(command, evidence, capabilities,
                    clock.UtcNow, clock.MonotonicMilliseconds,
                    sessionPermission, explicitPermissionRequired);
        }

        /// <summary>
        /// Builds views under the lock into a read-only list, so callers can enumerate it without
        /// holding gate.
        /// </summary>
        public IReadOnlyList<ExecutionOrderView> Snapshot()
        {
            lock (gate)
            {
                var results = new List<ExecutionOrderView>();
                foreach (var state in orders.Values) results.Add(new ExecutionOrderView(state));
                return new ReadOnlyCollection<ExecutionOrderView>(results);
            }
        }
        /// <summary>
        /// Returns the command of every operation still in the history, completed or pending.
        /// </summary>
        public IReadOnlyList<ExecutionCommand> SnapshotCommands()
        {
            lock (gate)
            {
                var results = new List<ExecutionCommand>();
                foreach (var operation in operations.Values) results.Add(operation.Command);
                return new ReadOnlyCollection<ExecutionCommand>(results);
            }
        }
        /// <summary>
        /// A receipt exists only once the operation has completed, so a pending command returns
        /// false.
        /// </summary>
        public bool TryGetReceipt(OrderKey commandId, out DispatchReceipt receipt)
        {
            lock (gate)
            {
                Operation operation;
                receipt = operations.TryGetValue(commandId, out operation) ? operation.Receipt : null;
                return receipt != null;
            }
        }
        /// <summary>
        /// Sums dispatched operations and the protection and configuration counters, read under the
        /// lock.
        /// </summary>
        public int InFlightCount { get { lock (gate) return inFlight.Count + protectionInFlight + configurationInFlight; } }

        /// <summary>Closes only new acceptance and admitted work not in flight;
        /// started side effects continue until their exact durable receipt.</summary>
        public void StopAdmission()
        {
            lock (gate)
            {
                ThrowIfStopped();
                // Once the flag is set SubmitAsync refuses new commands, and the waiters are woken
                // so they observe the closed admission.
                admissionClosed = true;
                SignalAmendWaiters();
                SignalProtectionWaiters();
                // Every queued operation not yet dispatched is completed as NotDispatched/Stopped,
                // which journals its receipt and releases its entry margin. Busy and in-flight
                // operations are not touched.
                foreach (var queue in queues.Values)
                    foreach (var queued in queue)
                        Complete(queued, new DispatchReceipt(queued.Command.Id,
                            ReceiptStatus.NotSent, ExecutionError.SessionChanged));
                queues.Clear();
            }
        }
        /// <summary>
        /// Events for another generation or context, null events and unknown orders return false
        /// with no effect. A change runs its follow-up steps in a fixed order: cancellation memory,
        /// release of a terminal close, adoption persistence, then the trace.
        /// </summary>
        public bool Apply(ExecutionEvent value)
        {
            bool changed;
            lock (gate)
            {
                ThrowIfStopped();
                OrderState state;
                if (value == null || value.Generation != generation ||
                    !value.Target.Context.Equals(transport.Context) ||
                    !orders.TryGetValue(value.Target, out state)) return false;
                changed = state.Apply(value);
                if (changed) RememberAppliedCancellation(state, value);
                if (changed) ReleaseTerminalClose(state);
                if (changed) PersistAdoption(state);
                if (changed) TraceOrder(state, ExecutionTraceStage.EventApplied);
                // A terminal order with nothing filled no longer needs margin; a partially filled
                // one keeps its reservation.
                if (changed && state.Terminal && state.Filled == 0m)
                    marginReservations.Remove(value.Target);
                Operation operation;
                // An order command whose lifecycle is now known frees its target, letting the next
                // queued command for it dispatch. Busy cancels and amends are not released here.
                if (changed && state.Lifecycle != OrderLifecycle.Pending &&
                    busy.TryGetValue(value.Target, out operation) && operation.Command.IsOrder)
                    busy.Remove(value.Target);
                // Waiters are woken on every accepted event, changed or not.
                SignalAmendWaiters();
                SignalProtectionWaiters();
            }
            // Pumping happens after the lock is released because Pump takes the lock itself and
            // may call the transport.
            Pump(value.Target);
            return changed;
        }
        /// <summary>
        /// Returns a task that completes with the command's durable receipt. Resubmitting an id
        /// already in the history returns the same task. Refusals before reservation return a
        /// completed task and write no journal record.
        /// </summary>
        public Task<DispatchReceipt> SubmitAsync(ExecutionCommand command, CancellationToken cancellation = default(CancellationToken))
        {
            if (command == null || !command.Id.Context.Equals(transport.Context))
                throw new ArgumentException("Foreign command context.");
            Operation operation;
            lock (gate)
            {
                ThrowIfStopped();
                // Ids reserved as children of a cancel-replace amend can only be issued by that
                // amend.
                if (entryReplaceIds.ContainsKey(command.Id))
                    return Task.FromResult(new DispatchReceipt(command.Id,
                        ReceiptStatus.NotSent, ExecutionError.Conflict,
                        "Pair child/logical cancel cannot be independently submitted."));
                if (operations.TryGetValue(command.Id, out operation)) return operation.Completion.Task;
                if (configurations.ContainsKey(command.Id))
                    return Task.FromResult(new DispatchReceipt(command.Id,
                        ReceiptStatus.NotSent, ExecutionError.Conflict));
                if (admissionClosed)
                    return Task.FromResult(new DispatchReceipt(command.Id,
                        ReceiptStatus.NotSent, ExecutionError.SessionChanged,
                        "Kernel admission closed for drain."));
                // The cap counts every operation in the history, completed ones too, so reaching
                // it refuses all new commands.
                if (operations.Count >= commandCapacity)
                    return Task.FromResult(new DispatchReceipt(command.Id,
                        ReceiptStatus.NotSent, ExecutionError.NotReady,
                        "Kernel history capacity reached; archive safely before admitting new commands."));
                Trace(command, ExecutionTraceStage.Input);
                operation = new Operation(command)
                {
                    Cancellation = cancellation,
                    StartedAt = clock.UtcNow
                };
                try
                {
                    // A cancel-replace amend needs both child ids unused in the history and in the
                    // child reservations; otherwise it is refused before anything is reserved.
                    if (command.Primitive == ExecutionPrimitive.AmendLimit &&
                        command.Amend.Route == AmendRoute.NativeEntryReplace)
                        foreach (var childId in new[] {
                            command.Amend.CancelCommandId,
                            command.Amend.ReplacementOrderId })
                            if (operations.ContainsKey(childId) ||
                                entryReplaceIds.ContainsKey(childId))
                                return Task.FromResult(new DispatchReceipt(
                                    command.Id, ReceiptStatus.NotSent,
                                    ExecutionError.Conflict));
                    // Any failure here, including a journal exception, sets the persistence fault
                    // and refuses the command with JournalWriteFailed before it enters operations.
                    if (!journal.TryReserve(command)) throw new InvalidOperationException(
                        "Command reservation already exists outside this owner.");
                    ReserveEntryReplaceIds(command);
                }
                catch (Exception cause)
                {
                    releasePersistenceFault = true;
                    return Task.FromResult(new DispatchReceipt(command.Id,
                        ReceiptStatus.NotSent, ExecutionError.JournalUnavailable,
                        cause.Message));
                }
                // From here the operation is in the history, so every later refusal goes through
                // Complete and is journaled.
                operations.Add(command.Id, operation);
                Trace(command, ExecutionTraceStage.Journal);
                if (command.IsOrder)
                {
                    // An order key already tracked is refused rather than overwriting the existing
                    // order's state.
                    if (orders.ContainsKey(command.Target))
                    {
                        Complete(operation, new DispatchReceipt(command.Id,
                            ReceiptStatus.NotSent, ExecutionError.Conflict));
                        return operation.Completion.Task;
                    }
                    orders.Add(command.Target, new OrderState(command));
                }
                // One FIFO queue per target keeps commands for an order in submission order while
                // different targets proceed independently.
                Queue<Operation> queue;
                if (!queues.TryGetValue(command.Target, out queue))
                {
                    queue = new Queue<Operation>();
                    queues.Add(command.Target, queue);
                }
                queue.Enqueue(operation);
            }
            Pump(command.Target);
            // Cancellation wakes the waiters and re-pumps the target, so a still-queued operation
            // is completed with ResultUnknown.
            if (cancellation.CanBeCanceled)
                cancellation.Register(() => { lock (gate) { SignalAmendWaiters();
                    SignalProtectionWaiters(); } Pump(command.Target); });
            return operation.Completion.Task;
        }
        /// <summary>
        /// Wakes waiters and re-pumps every queue, so deadlines are noticed even when no event
        /// arrives.
        /// </summary>
        public void Tick()
        {
            lock (gate) { SignalAmendWaiters(); SignalProtectionWaiters(); }
            PumpAll();
        }
        /// <summary>
        /// Keys are copied under the lock, then each target is pumped without it.
        /// </summary>
        private void PumpAll()
        {
            OrderKey[] targets;
            lock (gate) { targets = new OrderKey[queues.Count]; queues.Keys.CopyTo(targets, 0); }
            foreach (var target in targets) Pump(target);
        }
        /// <summary>
        /// Completes heads that are already done, stale, expired, cancelled, fenced or invalid,
        /// until one can dispatch or the target is busy. At most one operation is dispatched per
        /// call, and the transport is called only after the lock is released.
        /// </summary>
        private void Pump(OrderKey target)
        {
            Operation dispatchable = null;
            string authenticatedTarget = null;
            lock (gate)
            {
                Queue<Operation> queue;
                if (stopped || !queues.TryGetValue(target, out queue)) return;
                while (queue.Count > 0)
                {
                    var head = queue.Peek();
                    var command = head.Command;
                    if (head.Completion.Task.IsCompleted) { queue.Dequeue(); continue; }
                    // Generation is checked before deadline and cancellation, so a stale command
                    // reports Stopped even if it also expired.
                    var error = command.Generation != generation ? ExecutionError.SessionChanged :
                        command.DeadlineMilliseconds <= clock.MonotonicMilliseconds ? ExecutionError.Expired :
                        head.Cancellation.IsCancellationRequested ? ExecutionError.Conflict : ExecutionError.None;
                    if (error != ExecutionError.None)
                    {
                        queue.Dequeue();
                        Complete(head, new DispatchReceipt(command.Id, ReceiptStatus.NotSent, error));
                        continue;
                    }
                    // A busy target ends the loop and leaves the head queued until the in-flight
                    // operation frees it.
                    if (busy.ContainsKey(target)) break;
                    Operation fence;
                    // While a cancel-replace fence holds the target, only that amend's own cancel
                    // leg may pass.
                    if (amendFences.TryGetValue(target, out fence) &&
                        !command.Id.Equals(fence.Command.Amend.CancelCommandId))
                    {
                        queue.Dequeue();
                        Complete(head, new DispatchReceipt(command.Id,
                            ReceiptStatus.NotSent, ExecutionError.Conflict,
                            "Target is fenced by CancelReplace."));
                        continue;
                    }
                    PreparationFacts evidence;
                    facts.TryGetValue(command.Id.Instrument, out evidence);
                    ExecutionCapabilities capabilities;
                    // A capabilities lookup that throws counts as unavailable, so the exception
                    // does not leave the lock.
                    try { capabilities = transport.GetCapabilities(command.Id.Instrument); }
                    catch { capabilities = null; }
                    error = capabilities == null
                        ? ExecutionError.Unsupported
                        : ValidateCommand(command, capabilities, evidence);
                    if (error != ExecutionError.None)
                    {
                        queue.Dequeue();
                        Complete(head, new DispatchReceipt(command.Id, ReceiptStatus.NotSent, error));
                        continue;
                    }
                    if (command.Primitive == ExecutionPrimitive.AmendLimit)
                        authenticatedTarget = command.Amend.NativeOrderId;
                    else if (command.Primitive == ExecutionPrimitive.Cancel)
                    {
                        OrderState state;
                        if (!orders.TryGetValue(target, out state))
                        {
                            queue.Dequeue();
                            Complete(head, new DispatchReceipt(command.Id,
                                ReceiptStatus.NotSent, ExecutionError.Conflict));
                            continue;
                        }
                        if (state.Terminal)
                        {
                            queue.Dequeue();
                            Complete(head, new DispatchReceipt(command.Id,
                                ReceiptStatus.NotSent, ExecutionError.TerminalTarget));
                            continue;
                        }
                        if (state.Command == null && !ExternalCancelAllowed(state, command))
                        {
                            queue.Dequeue();
                            Complete(head, new DispatchReceipt(command.Id,
                                ReceiptStatus.NotSent, ExecutionError.Conflict));
                            continue;
                        }
                        // Unknown or recovering order state, or a missing native id when the venue
                        // cannot cancel by client id, leaves the cancel queued for a later pump
                        // instead of refusing it.
                        if (state.RecoveryRequired ||
                            state.Lifecycle == OrderLifecycle.Pending ||
                            (state.NativeId == null && !capabilities.CancelByClientId))
                            break;
                        authenticatedTarget = state.NativeId;
                    }
                    else if (command.IsEntry)
                    {
                        // Required margin is quantity × price / leverage × headroom, and existing
                        // reservations are subtracted until the remainder goes negative. Example:
                        // 2 × 100 / 10 × 1.2 needs 24. With 50 available and reservations of 20
                        // and 10, 20 remain, so the entry is refused.
                        decimal availableMargin = evidence.AvailableMargin.GetValueOrDefault();
                        decimal required = command.Quantity * command.Price / evidence.Leverage *
                            command.Basis.MarginHeadroom;
                        foreach (var reservation in marginReservations.Values)
                        {
                            availableMargin -= reservation;
                            if (availableMargin < 0m) break;
                        }
                        if (required > availableMargin)
                        {
                            queue.Dequeue();
                            Complete(head, new DispatchReceipt(command.Id,
                                ReceiptStatus.NotSent, ExecutionError.NotReady,
                                "Available margin is reserved by another intent."));
                            continue;
                        }
                        // The reservation is keyed by target and lasts until Complete or Apply
                        // releases it.
                        marginReservations[command.Target] = required;
                    }
                    else if (command.IsReducing)
                        closeCommitments[command.Id] =
                            new CloseCommitment(command.Reduction.Target);
                    // An entry-limit amend adds only a positive margin delta to the target's
                    // existing reservation; a decrease reserves nothing.
                    if (command.Primitive == ExecutionPrimitive.AmendLimit &&
                        (command.Amend.Route == AmendRoute.NativeAtomic ||
                         command.Amend.Route == AmendRoute.NativeEntryReplace) &&
                        command.Amend.Role == ObservedOrderRole.Entry)
                    {
                        head.AmendMarginDelta = LimitAmendPreparation.DeltaMargin(
                            command.Quantity, command.Price,
                            command.Amend.OriginalQuantity,
                            command.Amend.OriginalPrice, orders[target].Filled,
                            command.Basis);
                        if (head.AmendMarginDelta > 0m)
                        {
                            decimal prior;
                            marginReservations.TryGetValue(target, out prior);
                            marginReservations[target] = prior + head.AmendMarginDelta;
                        }
                    }
                    // The command is journaled before any external effect. If that write fails,
                    // the command is completed as NotDispatched and the next head is tried.
                    try { journal.Commit(new JournalRecord(command,
                        JournalCheckpoint.Dispatching)); }
                    catch
                    {
                        queue.Dequeue();
                        Complete(head, new DispatchReceipt(command.Id,
                            ReceiptStatus.NotSent, ExecutionError.JournalUnavailable));
                        continue;
                    }
                    queue.Dequeue();
                    head.Dispatched = true;
                    // A cancel-replace amend fences the target instead of marking it busy, so its
                    // cancel leg can still pass through this queue. Every other dispatched command
                    // makes the target busy.
                    if (command.Primitive == ExecutionPrimitive.AmendLimit &&
                        command.Amend.Route == AmendRoute.CancelReplace)
                    {
                        amendFences.Add(target, head);
                        head.AmendStage = AmendStatus.Cancelling;
                    }
                    else
                    {
                        busy.Add(target, head);
                        if (command.Primitive == ExecutionPrimitive.AmendLimit)
                            head.AmendStage = AmendStatus.Amending;
                    }
                    inFlight.Add(head);
                    dispatchable = head;
                    Trace(command, ExecutionTraceStage.Dispatch);
                    break;
                }
                if (queue.Count == 0) queues.Remove(target);
            }
            // A cancel-replace amend runs its own sequence. Anything else is dispatched with the
            // native id chosen above, which is null for entries and closes.
            if (dispatchable != null)
            {
                if (dispatchable.Command.Primitive == ExecutionPrimitive.AmendLimit &&
                    dispatchable.Command.Amend.Route == AmendRoute.CancelReplace)
                    RunCancelReplace(dispatchable);
                else Dispatch(dispatchable, authenticatedTarget);
            }
        }

        /// <summary>
        /// Sends one operation that Pump marked dispatched, outside the lock. The transport calls
        /// AuthorizeWrite before it writes. A null, foreign or undefined receipt, or one that claims
        /// more than NotSent without authorization, becomes Unknown when the write was authorized
        /// and NotSent otherwise; a throwing transport is handled the same way. The receipt is then
        /// completed under the lock, the target is freed unless an order's lifecycle is still
        /// Pending, and the target is pumped again.
        /// </summary>
        private async Task Dispatch(Operation op, string nativeTargetId)
        {
            DispatchReceipt receipt;
            try
            {
                receipt = await transport.DispatchAsync(op.Command, nativeTargetId,
                    () => AuthorizeWrite(op), op.Cancellation).ConfigureAwait(false);
                if (receipt == null || !receipt.CommandId.Equals(op.Command.Id) ||
                    !Enum.IsDefined(typeof(ReceiptStatus), receipt.Status) ||
                    (!op.WriteAuthorized && receipt.Status != ReceiptStatus.NotSent))
                    receipt = new DispatchReceipt(op.Command.Id,
                        op.WriteAuthorized ? ReceiptStatus.Unknown : ReceiptStatus.NotSent,
                        op.WriteAuthorized ? ExecutionError.TransportAmbiguous : ExecutionError.InvalidPlan);
            }
            catch
            {
                receipt = new DispatchReceipt(op.Command.Id,
                    op.WriteAuthorized ? ReceiptStatus.Unknown : ReceiptStatus.NotSent,
                    op.WriteAuthorized ? ExecutionError.TransportAmbiguous : ExecutionError.NotReady);
            }
            Trace(op.Command, ExecutionTraceStage.TransportSend);
            lock (gate)
            {
                Complete(op, NormalizeEntryReplaceReceipt(op, receipt));
                inFlight.Remove(op);
                Operation holder;
                OrderState state;
                if (busy.TryGetValue(op.Command.Target, out holder) && holder == op &&
                    (!op.Command.IsOrder || (orders.TryGetValue(op.Command.Target, out state) &&
                     state.Lifecycle != OrderLifecycle.Pending)))
                    busy.Remove(op.Command.Target);
                Trace(op.Command, ExecutionTraceStage.Ack);
            }
            Pump(op.Command.Target);
        }

        /// <summary>
        /// One-shot recheck under the lock, run just before a write. It returns Stopped on shutdown
        /// or generation change, and ResultUnknown on cancellation or a repeat call. Cancels
        /// against terminal, recovering or refused external orders get Duplicate or Unauthorized.
        /// Anything else gets the full ValidateCommand result, and only None sets WriteAuthorized.
        /// </summary>
        private ExecutionError AuthorizeWrite(Operation op)
        {
            lock (gate)
            {
                if (stopped || op.Command.Generation != generation) return ExecutionError.SessionChanged;
                if (op.Cancellation.IsCancellationRequested) return ExecutionError.Conflict;
                if (op.WriteAuthorized) return ExecutionError.Conflict;
                OrderState state;
                if (op.Command.Primitive == ExecutionPrimitive.Cancel &&
                    orders.TryGetValue(op.Command.Target, out state) && (state.Terminal ||
                    state.RecoveryRequired || (state.Command == null &&
                    !ExternalCancelAllowed(state, op.Command))))
                    return state.Terminal ? ExecutionError.TerminalTarget : ExecutionError.NotReady;
                PreparationFacts evidence;
                facts.TryGetValue(op.Command.Id.Instrument, out evidence);
                var result = ValidateCommand(op.Command,
                    transport.GetCapabilities(op.Command.Id.Instrument), evidence);
                if (result == ExecutionError.None) op.WriteAuthorized = true;
                return result;
            }
        }
        /// <summary>
        /// Callers hold gate. If the receipt journal write fails, the receipt becomes
        /// JournalWriteFailed, marked DispatchedUncertain when the command had already been
        /// dispatched, which ApplyReceipt turns into recovery for the order.
        /// </summary>
        private void Complete(Operation op, DispatchReceipt receipt)
        {
            try
            {
                var record = new JournalRecord(op.Command, JournalCheckpoint.Completed, receipt);
                journal.Commit(record);
                PublishCommittedEntryReplace(record);
            }
            catch
            {
                releasePersistenceFault = true;
                receipt = new DispatchReceipt(op.Command.Id, op.Dispatched
                    ? ReceiptStatus.Unknown : ReceiptStatus.NotSent,
                    ExecutionError.JournalUnavailable);
            }
            op.Receipt = receipt;
            ApplyAmendReceipt(op, receipt);
            op.Completion.TrySetResult(op.Receipt);
            // An order command refused because its key already belongs to another tracked order
            // leaves that order's state, margin and close commitment alone.
            OrderState own;
            if (op.Command.IsOrder && (!orders.TryGetValue(op.Command.Target, out own) ||
                !ReferenceEquals(own.Command, op.Command))) return;
            // Entry margin is released only when the command was never sent or was rejected.
            // Accepted entries keep it until Apply sees a terminal unfilled order.
            if (op.Command.IsEntry && (receipt.Status == ReceiptStatus.NotSent ||
                receipt.Status == ReceiptStatus.Rejected))
                marginReservations.Remove(op.Command.Target);
            // A close commitment is dropped only when its order exists with nothing filled; any
            // fill keeps it counting against the position.
            if (op.Command.IsReducing &&
                (receipt.Status == ReceiptStatus.NotSent ||
                 receipt.Status == ReceiptStatus.Rejected))
            {
                OrderState order;
                if (orders.TryGetValue(op.Command.Target, out order) &&
                    order.Filled == 0m)
                    closeCommitments.Remove(op.Command.Id);
            }
            OrderState state;
            if (orders.TryGetValue(op.Command.Target, out state)) ApplyReceipt(state, op, receipt);
        }
        /// <summary>
        /// Any uncertain receipt marks the order for recovery. For order commands the receipt's
        /// native id must bind first. The lifecycle then moves from Unknown only: to Acknowledged
        /// on acceptance, to Rejected on rejection or non-dispatch, never overwriting a state an
        /// event already set.
        /// </summary>
        private static void ApplyReceipt(OrderState state, Operation op, DispatchReceipt receipt)
        {
            if (receipt.Status == ReceiptStatus.Unknown) state.RecoveryRequired = true;
            if (!op.Command.IsOrder) return;
            if (!state.BindNative(receipt.NativeOrderId)) return;
            if (receipt.Status == ReceiptStatus.Accepted && state.Lifecycle == OrderLifecycle.Pending)
                state.Lifecycle = OrderLifecycle.Accepted;
            if (receipt.Status == ReceiptStatus.Rejected || receipt.Status == ReceiptStatus.NotSent)
                if (state.Lifecycle == OrderLifecycle.Pending) state.Lifecycle = OrderLifecycle.Rejected;
        }
    }

}
