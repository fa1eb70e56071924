/*
 * Tracks one reserved action per strategy from reservation through dispatch checks to verified
 * completion. BeginStrategyAction marks a strategy busy and in the Arming phase, then files its
 * decision under every command id the action may send. ValidateStrategyCommand looks up those ids
 * before sending and checks the decision against current generation, market, position and
 * protection evidence. CompleteStrategyAction clears the busy flag from the dispatch receipt and
 * parks failed or unknown outcomes. RefreshStrategyPrimitive and TryCompleteFlatProtectionStrategy
 * move the phase on only once observed orders, protection or positions prove the result. All of
 * them share the strategy, operation, order and observation dictionaries, and the two public
 * methods take gate before touching them.
 */
using Lynx.Trading.Contracts;
using System;

namespace Lynx.Trading.Execution;

public sealed partial class ExecutionKernel : IDisposable
{
    /// <summary>
    /// Wraps an entry as an Enter decision keyed by the command's own id. The command is passed on
    /// so that any amend ids it carries are registered too, and the method returns whatever
    /// BeginStrategyAction returns.
    /// </summary>
    public bool BeginStrategyEntry(StrategyView view, ExecutionCommand command, StrategyMarketEvidence market)
    {
        return BeginStrategyAction(new StrategyDecision
        {
            View = view,
            Action = StrategyAction.Entry,
            Market = market
        },
        command.Id,
        command);
    }

    /// <summary>
    /// Reserves the strategy only if every check passes; otherwise it returns false and changes
    /// nothing. The checks are: a non-null decision, a known strategy that is not busy, a view
    /// revision equal to the stored one, a command context equal to the transport's, and no
    /// chase-stop request unless the action is Cancel.
    /// </summary>
    public bool BeginStrategyAction(
        StrategyDecision decision,
        OrderKey commandId,
        ExecutionCommand? command = null,
        PositionProtectionIntent? protection = null)
    {
        lock (gate)
        {
            // SaveStrategy comes last in the chain, so the Arming phase is persisted only after
            // every cheaper check has passed.
            if (decision?.View is not null
                && strategies.TryGetValue(decision.View.StrategyId, out var state)
                && !state.Busy
                && state.Record.Revision == decision.View.Record.Revision
                && commandId.Context.Equals(transport.Context)
                && (!ChaseEntryStopRequested(state) || decision.Action == StrategyAction.StopEntry)
                && SaveStrategy(
                    state,
                    StrategyPhase.AwaitingPrimitiveEvidence,
                    "Financial primitive reserved.",
                    decision.Action,
                    commandId))
            {
                state.Busy = true;
                // Sets the next cadence point, for example 10,000 + 500 = 10,500 ms. Checked
                // arithmetic throws on overflow instead of wrapping.
                state.Next = checked(clock.MonotonicMilliseconds
                    + state.Record.Registration.Settings.CadenceMilliseconds);
                // Files the decision under each id the action may dispatch, so
                // ValidateStrategyCommand can find it for the cancel and replacement legs as well.
                // Invalid amend ids and absent protection ids are skipped.
                strategyCommands[commandId] = decision;
                if (command?.Amend is not null)
                {
                    if (command.Amend.CancelCommandId.IsValid)
                        strategyCommands[command.Amend.CancelCommandId] = decision;
                    if (command.Amend.ReplacementOrderId.IsValid)
                        strategyCommands[command.Amend.ReplacementOrderId] = decision;
                }
                if (protection is not null)
                {
                    if (protection.CancelCommandId is { } cancelCommandId)
                        strategyCommands[cancelCommandId] = decision;
                    if (protection.ReplacementCommandId is { } replacementCommandId)
                        strategyCommands[replacementCommandId] = decision;
                }
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// An unknown strategy id is ignored. Busy is cleared for every receipt status. An Accepted
    /// receipt leaves the phase at Arming so that RefreshStrategyPrimitive can advance it once the
    /// result is proven.
    /// </summary>
    public void CompleteStrategyAction(string id, DispatchReceipt receipt)
    {
        lock (gate)
        {
            if (!strategies.TryGetValue(id, out var state))
                return;
            state.Busy = false;
            // With an unknown outcome the action and command id are kept and reconciliation is
            // required, because resending could duplicate a financial effect.
            if (receipt.Status == ReceiptStatus.Unknown)
            {
                SaveStrategy(
                    state,
                    StrategyPhase.ReviewRequired,
                    "Financial outcome unknown; no automatic replay.",
                    state.Record.Action,
                    receipt.CommandId);
            }
            else if (receipt.Status == ReceiptStatus.Rejected
                && operations.TryGetValue(receipt.CommandId, out var operation)
                && operation.Command.Amend?.Route == AmendRoute.NativeEntryReplace
                && !EntryReplaceCompletionProven(operation))
            {
                // A rejected multi-order replacement whose original order's final quantity is not
                // yet proven keeps the action and command id, so the pending operation can still
                // be matched.
                SaveStrategy(
                    state,
                    StrategyPhase.Unknown,
                    "Native pair rejected; original final quantity proof pending.",
                    state.Record.Action,
                    receipt.CommandId);
            }
            else if (receipt.Status != ReceiptStatus.Accepted)
            {
                // Any other non-accepted status goes to Cooldown without an action or command id.
                SaveStrategy(
                    state,
                    StrategyPhase.Unknown,
                    "Financial primitive did not complete.");
            }
        }
    }

    /// <summary>
    /// Marks a stop or take action Complete only when an accepted, settled and supported protection
    /// operation is followed by an external zero-position proof. That proof must carry the same
    /// binding and mode, the current generation, a revision newer than the active position's, an
    /// unexpired deadline, and an observation time no earlier than the operation's EvidenceAfter.
    /// </summary>
    private bool TryCompleteFlatProtectionStrategy(StrategyState state)
    {
        var record = state.Record;
        var target = record.Registration.Target;
        if (clock.MonotonicMilliseconds < state.Tick
            || record.ActivePosition is null
            || record.Action is not StrategyAction.TrailStop and not StrategyAction.DecayTake
            || record.PendingCommandId is not { } operationId
            || !protectionOperations.TryGetValue(operationId, out var protectionOperation)
            || protectionOperation.InFlight
            || protectionOperation.Record.Receipt?.Status != ReceiptStatus.Accepted
            || protectionOperation.Record.Intent.Route == PositionProtectionRoute.Unsupported
            || !strategyPositions.TryGetValue(target, out var position)
            || !StrategyPositionReady(position)
            || position.Quantity != 0m
            || position.NativePositionBinding != record.ActivePosition.NativePositionBinding
            || position.PositionMode != record.Registration.PositionMode
            || position.ZeroProof is not { } zeroProof
            || !zeroProof.Target.Equals(target)
            || zeroProof.Generation != generation
            || zeroProof.PositionRevision != position.PositionRevision
            || zeroProof.PositionRevision <= record.ActivePosition.PositionRevision
            || zeroProof.PositionMode != position.PositionMode
            || zeroProof.NativePositionBinding != position.NativePositionBinding
            || zeroProof.DeadlineMilliseconds <= clock.MonotonicMilliseconds
            || zeroProof.ObservedAt < protectionOperation.EvidenceAfter)
        {
            return false;
        }

        // Picks the identity for the action's role. If the receipt names a native order id, it
        // must equal that identity's id.
        var identity = record.Action == StrategyAction.TrailStop ? record.StopIdentity : record.TakeIdentity;
        if (identity is null || protectionOperation.Record.Receipt.NativeOrderId is { } receiptDependency
            && receiptDependency != identity.NativeOrderId)
        {
            return false;
        }
        // Every stop or take identity still recorded must be observed as removed, with zero
        // coverage, at the zero proof's position revision, so no original protection is left
        // behind.
        foreach (var dependency in new[] { record.StopIdentity, record.TakeIdentity })
        {
            if (dependency is not null
                && (!observedProtection.TryGetValue(dependency, out var observed)
                    || !ObservedProtectionReady(observed)
                    || !observed.Observation.Removed
                    || observed.Observation.CoverageQuantity != 0m
                    || observed.Observation.PositionRevision != zeroProof.PositionRevision
                    || observed.Observation.ObservedAt < protectionOperation.EvidenceAfter))
            {
                return false;
            }
        }

        return SaveStrategy(state, StrategyPhase.Completed,
            "External authoritative flat position and original protection cleanup verified.");
    }

    /// <summary>
    /// A chase-stop request takes priority over everything else. Without a pending command there is
    /// nothing to verify. In the Cooldown and ReconciliationRequired phases a verified result
    /// returns to Cooldown rather than resuming active management.
    /// </summary>
    private void RefreshStrategyPrimitive(StrategyState state)
    {
        if (ChaseEntryStopRequested(state))
        {
            RefreshChaseStopPrimitive(state);
            return;
        }
        var record = state.Record;
        if (record.PendingCommandId is not { } operationId)
            return;
        var protectionProtectedExit = record.Action is StrategyAction.TrailStop or StrategyAction.DecayTake;
        var reconciling = record.Phase is StrategyPhase.Unknown or StrategyPhase.ReviewRequired;
        if (protectionProtectedExit)
        {
            if (!protectionOperations.TryGetValue(operationId, out var operation))
                return;
            // The loop keeps the last view whose intent id matches.
            var views = SnapshotProtection();
            PositionProtectionView? view = null;
            foreach (var candidate in views)
                if (candidate.Intent.Id.Equals(operationId))
                    view = candidate;
            if (view is null || view.Status != PositionProtectionStatus.Confirmed || !view.IdentityVerified)
                return;
            var intent = view.Intent;
            NativeProtectionIdentity? exact = null;
            // Looks for exactly one live observed protection that matches the intent's target,
            // role, trigger, basis and binding. If two different identities match, the method
            // returns without saving, since the native order is ambiguous.
            foreach (var observation in observedProtection.Values)
            {
                if (!ObservedProtectionReady(observation) || !observation.Observation.Identity.Target.Equals(intent.Target)
                    || observation.Observation.Identity.Role != intent.Role || observation.Observation.Removed
                    || observation.Observation.Trigger != intent.Trigger || observation.Observation.Basis != intent.Basis
                    || observation.Observation.Identity.NativePositionBinding != record.ActivePosition!.NativePositionBinding)
                    continue;
                if (exact is not null && !exact.Equals(observation.Observation.Identity))
                    return;
                exact = observation.Observation.Identity;
            }
            if (exact is null)
                return;
            SaveStrategy(
                state,
                reconciling ? StrategyPhase.Unknown : StrategyPhase.Active,
                "Native protection change verified.",
                stop: record.Action == StrategyAction.TrailStop ? intent.Trigger : null,
                take: record.Action == StrategyAction.DecayTake ? intent.Trigger : null,
                stopId: record.Action == StrategyAction.TrailStop ? exact : null,
                takeId: record.Action == StrategyAction.DecayTake ? exact : null);
            return;
        }
        // Execution actions advance only after the dispatch receipt was accepted.
        if (!operations.TryGetValue(operationId, out var executionOperation)
            || executionOperation.Receipt?.Status != ReceiptStatus.Accepted)
            return;
        // A ChaseEnter strategy goes on to manage its entry order, while other kinds only observe.
        // Fills are attributed later.
        if (record.Action == StrategyAction.Entry)
            SaveStrategy(
                state,
                reconciling ? StrategyPhase.Unknown
                    : record.Registration.Settings.Kind == StrategyKind.Chase
                        ? StrategyPhase.Chasing : StrategyPhase.WaitingEntry,
                "Entry primitive accepted; actual fills pending.");
        else if (record.Action == StrategyAction.Reprice)
        {
            if (GetAmendStatus(operationId) != AmendStatus.Accepted)
                return;
            // Replacement routes verify the new order id, and in-place amends verify the original
            // target. The order must carry a native id, be free of recovery or amend uncertainty,
            // and show exactly the commanded price.
            var target = executionOperation.Command.Amend!.Route is AmendRoute.CancelReplace or AmendRoute.NativeEntryReplace
                ? executionOperation.Command.Amend.ReplacementOrderId : executionOperation.Command.Target;
            if (!orders.TryGetValue(target, out var order) || order.RecoveryRequired
                || order.AmendUncertain || order.NativePrice != executionOperation.Command.Price || order.NativeId is null)
                return;
            SaveStrategy(
                state,
                reconciling ? StrategyPhase.Unknown : StrategyPhase.Chasing,
                "Native limit reprice verified.",
                entry: target);
        }
        else if (record.Action == StrategyAction.StopEntry)
        {
            // A cancel is settled only when the order is terminal and its cumulative quantity is
            // final.
            if (!orders.TryGetValue(executionOperation.Command.Target, out var order) || !order.Terminal || !order.FinalCumulativeQuantity)
                return;
            SaveStrategy(
                state,
                reconciling ? StrategyPhase.Unknown : StrategyPhase.WaitingEntry,
                "Entry remainder terminal; awaiting actual fill attribution.");
        }
        else if (record.Action == StrategyAction.CrossedExit
            && strategyPositions.TryGetValue(record.Registration.Target, out var position)
            && StrategyPositionReady(position) && position.Quantity == 0m && position.ZeroProof is not null)
            SaveStrategy(
                state,
                StrategyPhase.Completed,
                "Actual reducing close and authoritative flat proof.");
    }

    /// <summary>
    /// Ids that no strategy reserved return None, so they pass through without these checks.
    /// Otherwise the checks run in order, and the first failure decides the error.
    /// </summary>
    private ExecutionError ValidateStrategyCommand(OrderKey id, bool cancellation = false)
    {
        if (!strategyCommands.TryGetValue(id, out var decision))
            return ExecutionError.None;
        // A strategy from an older generation cannot dispatch.
        if (!strategies.TryGetValue(decision.View.StrategyId, out var state) || state.Generation != generation)
            return ExecutionError.Conflict;
        // While a chase stop is requested, only cancellations may proceed.
        if (ChaseEntryStopRequested(state))
            return cancellation ? ExecutionError.None : ExecutionError.Conflict;
        // Once CompleteStrategyAction or a refresh has moved the phase on from Arming, resending
        // is refused.
        if (state.Record.Phase != StrategyPhase.AwaitingPrimitiveEvidence)
            return ExecutionError.Conflict;
        // Cancellations need no market or position evidence.
        if (cancellation || decision.Action == StrategyAction.StopEntry)
            return ExecutionError.None;
        if (decision.Action == StrategyAction.Entry && state.Record.Registration.Settings.Kind != StrategyKind.Chase)
        {
            // A non-chase entry needs no market evidence. Tick records the dispatch time, and
            // TryCompleteFlatProtectionStrategy waits for that time.
            state.Tick = clock.MonotonicMilliseconds;
            return ExecutionError.None;
        }
        // The market evidence must be unexpired and must match the stored market's generation,
        // source and revision exactly; otherwise the error is StaleEvidence.
        if (decision.Market is null || decision.Market.DeadlineMilliseconds <= clock.MonotonicMilliseconds
            || !strategyMarkets.TryGetValue(decision.Market.Instrument, out var market)
            || market.Generation != generation || market.Source != decision.Market.Source
            || market.Revision != decision.Market.Revision)
            return ExecutionError.NotReady;
        if (decision.Action == StrategyAction.Entry)
        {
            // A chase entry restarts the cadence from now.
            state.Tick = clock.MonotonicMilliseconds;
            state.Next = checked(state.Tick + state.Record.Registration.Settings.CadenceMilliseconds);
            return ExecutionError.None;
        }
        else if (decision.Action == StrategyAction.Reprice)
        {
            // A reprice is refused once the entry has any fill or the chase has timed out. For
            // example, with Tick 1,000, now 4,000, elapsed 2,000 and timeout 5,000, the sum is
            // 3,000 + 2,000 = 5,000, which is at least 5,000, so the result is a conflict.
            if (!orders.TryGetValue(decision.Entry!.Target, out var entryOrder) || entryOrder.Filled != 0m
                || clock.MonotonicMilliseconds - state.Tick + state.Record.ElapsedMilliseconds
                    >= state.Record.Registration.Settings.ChaseTimeoutMilliseconds)
                return ExecutionError.Conflict;
        }
        else if (decision.Position is null || !strategyPositions.TryGetValue(decision.Position.Target, out var position)
            || !StrategyPositionReady(position) || position.PositionRevision != decision.Position.PositionRevision
            || position.Quantity != decision.Position.Quantity
            || position.ActualEntryPrice != decision.Position.ActualEntryPrice
            || position.NativePositionBinding != decision.Position.NativePositionBinding)
            return ExecutionError.PositionChanged;
        // A referenced protection order must still be observed and present, with the trigger
        // expected for its role and the decided basis.
        if (decision.Identity is not null)
        {
            if (!observedProtection.TryGetValue(decision.Identity, out var observed)
                || !ObservedProtectionReady(observed)
                || observed.Observation.Removed
                || observed.Observation.Trigger != (decision.Identity.Role == PositionProtectionRole.StopLoss
                    ? state.Record.ExpectedStopLoss : state.Record.ExpectedTakeProfit)
                || observed.Observation.Basis != decision.Basis)
                return ExecutionError.Conflict;
        }
        return ExecutionError.None;
    }
}
