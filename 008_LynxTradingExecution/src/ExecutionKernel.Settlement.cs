/*
 * Settles tracked orders from exchange evidence and decides whether the write lease can be given
 * up cleanly. ResolveUnknown and Reconcile each work under the gate lock. They apply evidence to
 * the target's OrderState, keep cancellation proofs, release closing commitments, refresh chase
 * stops and wake waiters, and only then call Pump for the target outside the lock. Dispose fails
 * queued work, closes admission and stores whether ManagedOwnerSettled held.
 * CanCleanReleaseManagedOwner reports that stored result only after Dispose has released the
 * writer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading.Contracts;
namespace Lynx.Trading.Execution;
public sealed partial class ExecutionKernel:IDisposable{
/// <summary>
/// Because &amp;&amp; binds tighter than ||, the zero-fill and no-recovery conditions apply only to
/// Rejected. A rejection after a partial fill therefore keeps the close commitment, while Filled or
/// Cancelled always drop it.
/// </summary>
void ReleaseTerminalClose(OrderState state)
{
    if(state.Command!=null&&state.Command.IsReducing&&
        (state.Lifecycle==OrderLifecycle.Filled||state.Lifecycle==OrderLifecycle.Cancelled||
         state.Lifecycle==OrderLifecycle.Rejected && state.Filled==0 && !state.RecoveryRequired))
            closeCommitments.Remove(state.Command.Target);
}
/// <summary>
/// Retains, per target, the last clean cancellation whose native id and cumulative fill match the
/// order, so ResolveUnknown can later accept an identical replay without applying it again.
/// </summary>
void RememberAppliedCancellation(OrderState state,ExecutionEvent e)
{
    if(e.Kind==ExecutionEventKind.Cancelled&&state.Lifecycle==OrderLifecycle.Cancelled&&!state.ProtocolFault&&
        !state.AmendUncertain&&!string.IsNullOrEmpty(e.NativeOrderId)&&state.NativeId==e.NativeOrderId&&state.Filled==e.CumulativeFilled)
            appliedCancellationProofs[state.Target]=e;
}
/// <summary>
/// Accepts evidence as a replay only for a successful cancel receipt whose event equals the
/// retained proof field by field. The order's latest source time must not be later, and the event
/// must be observed no earlier than the retained copy or the operation start and not after now.
/// Example: retained observed at second 10, operation started at 11, replay at 12, clock at 13
/// gives true; replay at 9 gives false.
/// </summary>
bool RepeatedCancellationProof(Operation op,OrderState state,DispatchReceipt receipt,ExecutionEvent e)
{
    if(op.Command.Primitive!=ExecutionPrimitive.Cancel||receipt.Status!=ReceiptStatus.Accepted||
        e.Kind!=ExecutionEventKind.Cancelled||state.Lifecycle!=OrderLifecycle.Cancelled||state.ProtocolFault||
        state.AmendUncertain||state.Filled!=e.CumulativeFilled||string.IsNullOrEmpty(e.NativeOrderId)||
        receipt.NativeOrderId!=e.NativeOrderId||state.NativeId!=e.NativeOrderId||
        !appliedCancellationProofs.TryGetValue(state.Target,out var retained))return false;
    if(retained.Target.Equals(e.Target)&&retained.Generation==e.Generation&&retained.NativeOrderId==e.NativeOrderId&&
        retained.EventId==e.EventId&&retained.Source==e.Source&&retained.Sequence==e.Sequence&&
        retained.Kind==e.Kind&&retained.CumulativeFilled==e.CumulativeFilled&&retained.NativeTradeId==e.NativeTradeId&&
        retained.FinalCumulativeQuantity==e.FinalCumulativeQuantity&&retained.SourceTime==e.SourceTime&&
        (!state.LatestSourceTime.HasValue||state.LatestSourceTime.Value<=e.SourceTime)&&
        e.ObservedTime>=retained.ObservedTime&&e.ObservedTime>=op.StartedAt&&e.ObservedTime<=clock.UtcNow)
        return true;
    return false;
}
/// <summary>
/// Settles an operation whose receipt is still Unknown, using a definite receipt plus
/// current-generation evidence for the same target. Rejections need rejection events, successful
/// cancels need cancellation events, and amendments are always refused. If the journal commit
/// throws, releasePersistenceFault is set, which keeps ManagedOwnerSettled false, and the operation
/// keeps its Unknown receipt.
/// </summary>
public void ResolveUnknown(OrderKey commandId,DispatchReceipt receipt,ExecutionEvent evidence)
{
    lock(gate){ThrowIfStopped();
        if(receipt==null||evidence==null||!receipt.CommandId.Equals(commandId)||receipt.Status==ReceiptStatus.Unknown||
            receipt.Status==ReceiptStatus.NotSent||!operations.TryGetValue(commandId,out var op)||op.Receipt?.Status!=ReceiptStatus.Unknown||
            evidence.Generation!=generation||!op.Command.Target.Equals(evidence.Target)||!orders.TryGetValue(evidence.Target,out var state))
            throw new InvalidOperationException("Invalid targeted recovery evidence.");
        if(receipt.Status==ReceiptStatus.Rejected&&evidence.Kind!=ExecutionEventKind.Rejected)throw new InvalidOperationException("Rejection requires explicit rejection evidence.");
        if(op.Command.Primitive==ExecutionPrimitive.Cancel&&receipt.Status==ReceiptStatus.Accepted&&evidence.Kind!=ExecutionEventKind.Cancelled)throw new InvalidOperationException("Unknown cancel requires explicit cancellation evidence.");
        if(op.Command.Primitive==ExecutionPrimitive.AmendLimit)throw new InvalidOperationException("Amendment requires positive native quantity/price evidence; lifecycle alone is insufficient.");
        // A replayed proof skips BindNative and Apply so the order is not changed twice. Adoption
        // is then persisted only if RecoveryRequired flips.
        bool repeatedCancelProof=RepeatedCancellationProof(op,state,receipt,evidence);
        if(!repeatedCancelProof&&(!state.BindNative(receipt.NativeOrderId)||!state.Apply(evidence)))throw new InvalidOperationException("Recovery correlation mismatch or duplicate evidence.");
        if(!repeatedCancelProof)RememberAppliedCancellation(state,evidence);
        try{journal.Commit(new JournalRecord(op.Command,JournalCheckpoint.Completed,receipt));}
        catch{releasePersistenceFault=true;throw;}
        bool adoptionChanged=state.RecoveryRequired;
        op.Receipt=receipt;
        // Recovery stays required on a protocol fault or uncertain amendment. For an order with no
        // command, it also stays required while identity is unverified or conflicting.
        state.RecoveryRequired=state.ProtocolFault||state.AmendUncertain||state.Command==null&&(!state.IdentityVerified||state.IdentityConflict);
        if(!repeatedCancelProof||adoptionChanged!=state.RecoveryRequired)PersistAdoption(state);
        ApplyReceipt(state,op,receipt);
        Trace(op.Command,ExecutionTraceStage.Reconcile);
        ReleaseTerminalClose(state);
        RefreshReconciledChaseStops();
        SignalAmendWaiters();SignalProtectionWaiters();}Pump(evidence.Target);}
/// <summary>
/// Returns false without throwing for null, stale-generation, foreign-context or untracked
/// evidence; otherwise returns what Apply returns. If the cumulative fill exceeds KnownQuantity
/// (for example 7 against 5), the event still applies and can release a close commitment, but
/// recovery, adoption and margin are left untouched. Waiters are signalled even when nothing was
/// applied.
/// </summary>
public bool Reconcile(ExecutionEvent evidence)
{
    bool applied;
    lock(gate){ThrowIfStopped();if(evidence==null||evidence.Generation!=generation||!evidence.Target.Context.Equals(transport.Context)||!orders.TryGetValue(evidence.Target,out var state))return false;
        applied=state.Apply(evidence);if(applied)RememberAppliedCancellation(state,evidence);
        if(applied)ReleaseTerminalClose(state);
        if(applied&&(!state.KnownQuantity.HasValue||evidence.CumulativeFilled<=state.KnownQuantity.Value)){state.RecoveryRequired=state.ProtocolFault||state.AmendUncertain||state.Command==null&&(!state.IdentityVerified||state.IdentityConflict);PersistAdoption(state);
        TraceOrder(state,ExecutionTraceStage.Reconcile);
        // Margin is freed only for orders that ended with nothing filled.
        if(state.Terminal&&state.Filled==0)marginReservations.Remove(evidence.Target);}
        if(applied)RefreshReconciledChaseStops();
        SignalAmendWaiters();SignalProtectionWaiters();}Pump(evidence.Target);return applied;}
void ThrowIfStopped(){if(stopped)throw new ObjectDisposedException(nameof(ExecutionKernel));}
/// <summary>
/// Answers only for the current owner scope and only after Dispose has released the writer; reason
/// is null when the release was clean.
/// </summary>
public bool CanCleanReleaseManagedOwner(TradingContext expectedContext,long expectedGeneration,out string reason)
{
    lock(gate)
    {
        if(!expectedContext.Equals(ownerContext)||expectedGeneration!=generation){reason="OwnerScopeChanged";return false;}
        if(!writerReleased){reason="OwnerNotQuiesced";return false;}
        reason=cleanReleaseManagedOwner?null:"UnresolvedManagedAuthority";
        return cleanReleaseManagedOwner;
    }
}
/// <summary>
/// A clean release needs the following: no persistence fault, no close commitments, busy targets or
/// amend fences, and no order with a protocol fault or identity conflict. Every operation must also
/// be settled, along with the configuration, protection and strategy owners.
/// </summary>
bool ManagedOwnerSettled()
{
    if(releasePersistenceFault||closeCommitments.Count!=0||busy.Count!=0||amendFences.Count!=0)return false;
    foreach(var order in orders.Values)
        if(order.ProtocolFault||order.IdentityConflict)return false;
    foreach(var op in operations.Values)
    {
        if(!OrdinaryOperationSettled(op))return false;
    }
    return ConfigurationOwnerSettled()&&ProtectionOwnerSettled()&&StrategyOwnerSettled();
}
/// <summary>
/// An operation without a receipt is never settled. Cancel-replace amendments depend only on
/// EntryReplaceCompletionProven. Modify-order amendments with a Succeeded or Unknown receipt depend
/// on AmendCompletionProven.
/// </summary>
bool OrdinaryOperationSettled(Operation op)
{
    var receipt=op.Receipt;
    if(receipt==null)return false;
    if(op.Command.Primitive==ExecutionPrimitive.AmendLimit&&op.Command.Amend.Route==AmendRoute.CancelReplace)
        return EntryReplaceCompletionProven(op);
    if((receipt.Status==ReceiptStatus.Accepted||receipt.Status==ReceiptStatus.Unknown)&&
        op.Command.Primitive==ExecutionPrimitive.AmendLimit&&op.Command.Amend.Route==AmendRoute.NativeAtomic)
        return AmendCompletionProven(op);
    if(receipt.Error==ExecutionError.TransportAmbiguous)return false;
    // Rejection and preflight failure settle at once; Unknown and other non-success statuses do
    // not.
    if(receipt.Status==ReceiptStatus.Rejected||receipt.Status==ReceiptStatus.NotSent)return true;
    if(receipt.Status!=ReceiptStatus.Accepted)return false;
    // A successful cancel settles when its order is terminal without fault or conflict. It also
    // settles when an amendment that uses this command as its CancelCommandId has proven composed
    // completion.
    if(op.Command.Primitive==ExecutionPrimitive.Cancel)
    {
        if(orders.TryGetValue(op.Command.Target,out var canceledState)&&canceledState.Terminal&&!canceledState.ProtocolFault&&!canceledState.IdentityConflict)return true;
        foreach(var candidate in operations.Values)
            if(candidate.Command.Primitive==ExecutionPrimitive.AmendLimit&&
                candidate.Command.Amend.CancelCommandId.Equals(op.Command.Id)&&ComposedAmendCompletionProven(candidate))return true;
        return false;
    }
    // Successful amendments on any other route need ComposedAmendCompletionProven; every other
    // successful primitive settles.
    if(op.Command.Primitive==ExecutionPrimitive.AmendLimit)return ComposedAmendCompletionProven(op);
    return true;
}
/// <summary>
/// Dispose does nothing if already stopped and refuses to run while any order, protection or
/// configuration write is in flight. Queued operations complete as PreflightFailed with
/// ScopeMismatch before settlement is judged. If writer.Dispose throws, stopped is already true but
/// writerReleased stays false, so CanCleanReleaseManagedOwner keeps reporting OwnerNotQuiesced.
/// </summary>
public void Dispose()
{
    lock(gate)
    {
        if(stopped)return;
        if(inFlight.Count!=0||protectionInFlight!=0||configurationInFlight!=0)
            throw new InvalidOperationException("Drain in-flight writes before releasing the writer lease.");
        foreach(var q in queues.Values)foreach(var op in q)Complete(op,new DispatchReceipt(op.Command.Id,ReceiptStatus.NotSent,ExecutionError.SessionChanged));
        queues.Clear();admissionClosed=true;
        bool clean=ManagedOwnerSettled();
        stopped=true;
        writer.Dispose();
        cleanReleaseManagedOwner=clean;
        writerReleased=true;
    }
}
    /// <summary>
    /// State of one account configuration write. Completion runs continuations asynchronously, so
    /// awaiting code never runs inline on the completing thread.
    /// </summary>
    sealed class ConfigurationOperation
    {
        internal AccountConfigurationRecord Record;
        internal bool InFlight;
        internal bool Authorized;
        internal bool Verified;
        internal DateTimeOffset EvidenceAfter;
        internal AccountConfigurationEvidence EarlyEvidence;
        internal readonly TaskCompletionSource<DispatchReceipt> Completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal ConfigurationOperation(AccountConfigurationRecord record,DateTimeOffset after){Record=record;EvidenceAfter=after;}
    }
    /// <summary>
    /// State of one protection write, linked through Previous and Parent. It has separate
    /// completion sources for the dispatch receipt and for the final cancellation outcome.
    /// </summary>
    sealed class ProtectionOperation
    {
        internal PositionProtectionRecord Record;
        internal bool InFlight;
        internal bool Authorized;
        internal bool Restored;
        internal PositionProtectionEvidence EarlyEvidence;
        internal ProtectionOperation Previous;
        internal DateTimeOffset EvidenceAfter;
        internal DateTimeOffset? LastSourceTime;
        internal bool RequiresLaterEvidence;
        internal ProtectionOperation Parent;
        internal bool CancellationProtocolFault;
        internal CancellationTokenSource WorkflowCancellation;
        internal readonly TaskCompletionSource<DispatchReceipt> Completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal readonly TaskCompletionSource<bool> FinalCancellation =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal ProtectionOperation(PositionProtectionRecord record){Record=record;}
    }
    sealed class ObservedProtectionState
    {
        internal ProtectionObservation Observation;
        internal bool Verified;
        internal bool Conflict;
        internal ObservedProtectionState(ProtectionObservation observation){Observation=observation;}
    }
    sealed class StrategyState{internal StrategyRecord Record;internal long Tick,Next,Generation;internal bool Busy,EntryStopRequested;}
    /// <summary>
    /// Entries are dropped by ReleaseTerminalClose, and any remaining entry blocks a clean release.
    /// </summary>
    sealed class CloseCommitment
    {
        internal PositionKey Target;
        internal decimal CoveredFilled;
        internal CloseCommitment(PositionKey target){Target=target;}
    }
    /// <summary>
    /// Receipt stays null until completion and is what the settlement checks read. StartedAt bounds
    /// which replayed cancellation proofs count.
    /// </summary>
    sealed class Operation
    {
        internal readonly ExecutionCommand Command;
        internal CancellationToken Cancellation;
        internal bool Dispatched;
        internal bool WriteAuthorized;
        internal DispatchReceipt Receipt;
        internal TaskCompletionSource<bool> CancelObserved;
        internal ExecutionError AmendStopError;
        internal DateTimeOffset StartedAt;
        internal decimal AmendMarginDelta;
        internal CancellationTokenSource FinalQueryCancellation;
        internal readonly TaskCompletionSource<DispatchReceipt> Completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal AmendStatus AmendStage=AmendStatus.None;
        internal Operation(ExecutionCommand command){Command=command;}
    }
}
