/*
 * Runs position-protection commands from admission to settlement. All shared state
 * (protectionOperations by command id, protectionOrder, currentProtection by ProtectionKey,
 * protectionInFlight, generation) is changed only under gate. SubmitProtection validates and
 * journals an IntentReserved record before any transport call. DispatchProtection then commits a
 * ReceiptCommitted record and completes the caller's task. Evidence that arrives while a command
 * is in flight is parked and applied only after the receipt is durable. A rejected or duplicate
 * top-level command puts its Previous protection back into currentProtection.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading.Contracts;
namespace Lynx.Trading.Execution;
public sealed partial class ExecutionKernel:IDisposable{
/// <summary>
/// A command is settled only once its receipt is journaled and nothing is in flight or faulted.
/// Rejected or Duplicate receipts count as settled unless the error was PersistenceFault. Accepted
/// or Indeterminate receipts also need matching evidence whose native id agrees with any id in the
/// receipt. A cancel-replace parent also needs both of its registered children settled: the cancel
/// must show removal at final cumulative quantity, and the replacement must be live under a new
/// native id equal to the parent's own evidence id.
/// </summary>
private bool ProtectionOperationSettled(ProtectionOperation op){var r=op.Record;if(op.InFlight||op.CancellationProtocolFault||r.ProtocolFault||r.Checkpoint!=JournalCheckpoint.Completed||r.Receipt==null)return false;if(r.Receipt.Status==ReceiptStatus.NotSent||r.Receipt.Status==ReceiptStatus.Rejected)return r.Receipt.Error!=ExecutionError.JournalUnavailable;if(r.Receipt.Status!=ReceiptStatus.Accepted&&r.Receipt.Status!=ReceiptStatus.Unknown||r.Evidence==null||!PositionProtectionEvidencePolicy.Matches(r.Intent,r.Evidence,r.LegacyProof)||(r.Receipt.NativeOrderId!=null&&r.Receipt.NativeOrderId!=r.Evidence.NativeId))return false;if(r.Intent.Route!=PositionProtectionRoute.CancelReplace)return true;ProtectionOperation cancel,replacement;return r.Intent.CancelCommandId.HasValue&&r.Intent.ReplacementCommandId.HasValue&&protectionOperations.TryGetValue(r.Intent.CancelCommandId.Value,out cancel)&&ReferenceEquals(cancel.Parent,op)&&ProtectionOperationSettled(cancel)&&cancel.Record.Evidence?.Removed==true&&cancel.Record.Evidence.FinalCumulativeQuantity&&protectionOperations.TryGetValue(r.Intent.ReplacementCommandId.Value,out replacement)&&ReferenceEquals(replacement.Parent,op)&&ProtectionOperationSettled(replacement)&&replacement.Record.Evidence!=null&&!replacement.Record.Evidence.Removed&&replacement.Record.Evidence.NativeId!=r.Intent.PreviousNativeId&&replacement.Record.Evidence.NativeId==r.Evidence.NativeId;}
/// <summary>
/// This is true when the map is empty, and false as soon as any single operation is unsettled.
/// </summary>
private bool ProtectionOwnerSettled(){foreach(var op in protectionOperations.Values)if(!ProtectionOperationSettled(op))return false;return true;}
/// <summary>
/// Checks run in a fixed order and the first failure decides the error. Capabilities must match the
/// intent exactly. CoverageQuantity must be a multiple of QuantityStep, and any trigger must be a
/// multiple of TriggerTick. For example, with a step of 0.5 and a coverage of 1.25, the remainder
/// is 0.25, so the result is InvalidRequest. The position must exist in the current generation, be
/// unexpired, and match the intent's revision, quantity and mode.
/// </summary>
private ExecutionError ValidateProtection(PositionProtectionIntent i){var strategyError=ValidateStrategyCommand(i.Id,i.Action==PositionProtectionAction.Remove);if(strategyError!=ExecutionError.None)return strategyError;if(stopped||admissionClosed)return ExecutionError.NotReady;if(ConfigurationFence(i.Target.Instrument))return ExecutionError.Conflict;if(!i.Id.Context.Equals(transport.Context)||i.Generation!=generation)return ExecutionError.SessionChanged;if(i.DeadlineMilliseconds<=clock.MonotonicMilliseconds)return ExecutionError.Expired;if(sessionPermission==null||!sessionPermission.AllowsWrite(clock.MonotonicMilliseconds))return ExecutionError.NotReady;if(!(transport is IPositionProtectionTransport caps)||!(journal is IPositionProtectionJournal))return ExecutionError.Unsupported;var actual=caps.GetProtectionCapabilities(i.Target.Instrument,i.Role,i.PositionMode);if(actual==null||!actual.Supports(i.Action,i.PositionMode,i.Basis)||actual.RouteFor(i.Action)!=i.Route||actual.Coverage!=i.Coverage||actual.Guarantee!=i.Guarantee)return ExecutionError.Unsupported;if(actual.TriggerTick!=i.TriggerTick||actual.QuantityStep!=i.QuantityStep||i.CoverageQuantity%actual.QuantityStep!=0m||(i.Trigger!=null&&i.Trigger.Value%actual.TriggerTick!=0m))return ExecutionError.InvalidPlan;if(!positions.TryGetValue(i.Target,out var position)||position.Generation!=generation||position.DeadlineMilliseconds<=clock.MonotonicMilliseconds)return ExecutionError.NotReady;if(position.Revision!=i.PositionRevision||position.Quantity!=i.CoverageQuantity||position.PositionMode!=i.PositionMode)return ExecutionError.PositionChanged;
// When current is this same intent, as on re-validation from the dispatch authorization callback,
// the check compares against its Previous instead. A non-create command without captured observed
// protection must name exactly the live predecessor's native id, position revision and source
// time.
if(i.Action==PositionProtectionAction.Set&&i.ParentId==null&&HasObservedProtectionCandidate(i.Target,i.Role))return ExecutionError.Conflict;if(i.ObservedProtection!=null&&i.ParentId==null){var observedError=ValidateCapturedObservedProtection(i);if(observedError!=ExecutionError.None)return observedError;}var key=ProtectionKey(i);if(currentProtection.TryGetValue(key,out var current)){if(i.ParentId!=null)return ValidateProtectionChild(i,current);if(current.Record.Intent.Id.Equals(i.Id)&&current.Restored)return ExecutionError.Conflict;var after=current.Record.Intent.Id.Equals(i.Id)?current.Previous:current;if(i.Action!=PositionProtectionAction.Set&&i.ObservedProtection==null&&(after==null||after.Restored||after.Record.Evidence==null||after.Record.Evidence.Generation!=generation||after.Record.Evidence.NativeId!=i.PreviousNativeId||after.Record.Evidence.PositionRevision!=i.PositionRevision||after.Record.Evidence.SourceTime!=i.SourceTimeFloor))return ExecutionError.Conflict;}return ExecutionError.None;}
/// <summary>Submits one position-protection command; the task completes after its receipt is durable.</summary>
public Task<DispatchReceipt> SubmitProtectionAsync(PositionProtectionIntent intent,CancellationToken cancellation=default) => SubmitProtection(intent,cancellation,null);
/// <summary>
/// Resubmitting a known id returns the same completion task. Error checks keep the last assignment,
/// so the capacity and cancellation checks override earlier errors. An exception during validation
/// becomes RouteUnavailable. The operation is registered and, if top-level, made current before the
/// IntentReserved commit. If the commit throws, a PersistenceFault rejection is recorded and the
/// previous protection restored. Previous comes from the parent's Previous for children, so a whole
/// change restores to one baseline.
/// </summary>
private Task<DispatchReceipt> SubmitProtection(PositionProtectionIntent intent,CancellationToken cancellation,ProtectionOperation parent){if(intent==null)throw new ArgumentNullException(nameof(intent));ProtectionOperation reserved=null;lock(gate){ThrowIfStopped();if(protectionOperations.TryGetValue(intent.Id,out var existing))return existing.Completion.Task;if(intent.ParentId!=null&&(parent==null||!intent.ParentId.Value.Equals(parent.Record.Intent.Id)))return Task.FromResult(new DispatchReceipt(intent.Id,ReceiptStatus.NotSent,ExecutionError.InvalidPlan));var error=ExecutionError.None;try{error=ValidateProtection(intent);}catch{error=ExecutionError.Unsupported;}if(operations.ContainsKey(intent.Id)||orders.ContainsKey(intent.Id)||configurations.ContainsKey(intent.Id))error=ExecutionError.Conflict;var key=ProtectionKey(intent);currentProtection.TryGetValue(key,out var currentBefore);if(parent==null&&currentBefore!=null){if(currentBefore.InFlight||currentBefore.Record.Receipt==null||currentBefore.Record.Receipt.Status==ReceiptStatus.Unknown||currentBefore.Record.Receipt.Status==ReceiptStatus.Accepted&&currentBefore.Record.Evidence==null)error=ExecutionError.Conflict;var currentEvidence=currentBefore.Record.Evidence;if(intent.Action==PositionProtectionAction.Set&&!CanCreateAfterProtectionGap(currentBefore)&&(currentEvidence!=null&&!currentEvidence.Removed||(currentEvidence==null&&currentBefore.Record.Intent.Action!=PositionProtectionAction.Set)))error=ExecutionError.Conflict;if(intent.Action!=PositionProtectionAction.Set&&intent.ObservedProtection==null&&(currentEvidence==null||currentEvidence.Removed||currentBefore.Restored||currentEvidence.Generation!=generation||currentEvidence.NativeId!=intent.PreviousNativeId||currentEvidence.PositionRevision!=intent.PositionRevision))error=ExecutionError.Conflict;}else if(parent==null&&intent.Action!=PositionProtectionAction.Set&&intent.ObservedProtection==null)error=ExecutionError.Conflict;if(operations.Count+protectionOperations.Count>=commandCapacity)error=ExecutionError.NotReady;if(error!=ExecutionError.None||cancellation.IsCancellationRequested)return Task.FromResult(new DispatchReceipt(intent.Id,ReceiptStatus.NotSent,cancellation.IsCancellationRequested?ExecutionError.NotReady:error));try{if(!((IPositionProtectionJournal)journal).TryReserveProtection(intent))return Task.FromResult(new DispatchReceipt(intent.Id,ReceiptStatus.NotSent,ExecutionError.Conflict));reserved=new ProtectionOperation(new PositionProtectionRecord(intent,JournalCheckpoint.Reserved,null,null,PositionProtectionWorkflow.None,false,false));reserved.Previous=parent?.Previous??currentBefore;reserved.Parent=parent;reserved.EvidenceAfter=clock.UtcNow;protectionOperations.Add(intent.Id,reserved);protectionOrder.Add(reserved);if(parent==null)currentProtection[key]=reserved;((IPositionProtectionJournal)journal).CommitProtection(new PositionProtectionRecord(intent,JournalCheckpoint.Dispatching,null,null,PositionProtectionWorkflow.None,false,false));reserved.Record=new(intent,JournalCheckpoint.Dispatching,null,null,PositionProtectionWorkflow.None,false,false);reserved.InFlight=true;protectionInFlight++;}catch{releasePersistenceFault=true;var rejected=new DispatchReceipt(intent.Id,ReceiptStatus.NotSent,ExecutionError.JournalUnavailable);if(reserved!=null){reserved.Record=new(intent,JournalCheckpoint.Completed,rejected,null,PositionProtectionWorkflow.None,false,false);RestorePreviousProtection(reserved);reserved.Completion.TrySetResult(rejected);}return Task.FromResult(rejected);}}
        // Dispatch starts outside the lock and the started task is discarded. Callers observe the
        // result only through Completion.
        if(intent.Route==PositionProtectionRoute.CancelReplace)_=RunProtectionChange(reserved,cancellation);
        else _=DispatchProtection(reserved,cancellation);return reserved.Completion.Task;}
/// <summary>
/// The transport must call the authorization callback before sending. The callback re-validates
/// under gate and grants authorization at most once, so a second call gets ConflictingCommand. A
/// malformed or throwing result becomes Indeterminate with ProtocolFault if authorization was
/// granted, and Rejected otherwise. This is because an unauthorized command cannot have reached the
/// venue. Early evidence is applied only after the receipt commit. InFlight is cleared and the task
/// completed even when that commit fails.
/// </summary>
private async Task DispatchProtection(ProtectionOperation op,CancellationToken cancellation){DispatchReceipt receipt;try{receipt=await((IPositionProtectionTransport)transport).DispatchProtectionAsync(op.Record.Intent,()=>{lock(gate){if(op.Authorized)return ExecutionError.Conflict;if(cancellation.IsCancellationRequested)return ExecutionError.NotReady;var error=ValidateProtection(op.Record.Intent);if(error==ExecutionError.None)op.Authorized=true;return error;}},cancellation).ConfigureAwait(false);if(receipt==null||!receipt.CommandId.Equals(op.Record.Intent.Id)||!Enum.IsDefined(typeof(ReceiptStatus),receipt.Status)||(!op.Authorized&&receipt.Status!=ReceiptStatus.NotSent))receipt=new DispatchReceipt(op.Record.Intent.Id,op.Authorized?ReceiptStatus.Unknown:ReceiptStatus.NotSent,op.Authorized?ExecutionError.TransportAmbiguous:ExecutionError.InvalidPlan);}catch{receipt=new DispatchReceipt(op.Record.Intent.Id,op.Authorized?ReceiptStatus.Unknown:ReceiptStatus.NotSent,op.Authorized?ExecutionError.TransportAmbiguous:ExecutionError.NotReady);}lock(gate){try{var completedRecord=new PositionProtectionRecord(op.Record.Intent,JournalCheckpoint.Completed,receipt,null,PositionProtectionWorkflow.None,false,false);((IPositionProtectionJournal)journal).CommitProtection(completedRecord);op.Record=completedRecord;if(op.EarlyEvidence!=null&&(receipt.Status==ReceiptStatus.NotSent||receipt.Status==ReceiptStatus.Rejected))if(op.Previous!=null)op.Previous.Restored=true;if(op.EarlyEvidence!=null&&(receipt.Status==ReceiptStatus.NotSent||receipt.Status==ReceiptStatus.Rejected))InvalidatePreviousObservedProtection(op);if(op.EarlyEvidence!=null)ApplyProtectionEvidence(op,op.EarlyEvidence);}catch{releasePersistenceFault=true;receipt=new DispatchReceipt(op.Record.Intent.Id,op.Authorized?ReceiptStatus.Unknown:ReceiptStatus.NotSent,ExecutionError.JournalUnavailable);op.Record=new PositionProtectionRecord(op.Record.Intent,JournalCheckpoint.Completed,receipt,null,PositionProtectionWorkflow.None,false,false);}op.InFlight=false;protectionInFlight--;RestorePreviousProtection(op);op.Completion.TrySetResult(op.Record.Receipt);}}
/// <summary>Applies evidence for a position-protection command; returns whether it was accepted.</summary>
public bool ReconcileProtection(PositionProtectionEvidence evidence){if(evidence==null)return false;lock(gate){ThrowIfStopped();if(!protectionOperations.TryGetValue(evidence.CommandId,out var op)||evidence.Generation!=generation||!FreshForProtectionOperation(op,evidence))return false;if(op.Record.Evidence?.FinalCumulativeQuantity==true){if(evidence.Target.Equals(op.Record.Intent.Target)&&evidence.NativeId==op.Record.Evidence.NativeId&&evidence.Filled>op.Record.Evidence.Filled)MarkProtectionCancellationFault(op);return false;}if(!ProtectionEvidenceMatches(op.Record.Intent,evidence)){var captured=op.Record.Evidence??op.EarlyEvidence;if(captured!=null&&evidence.Target.Equals(captured.Target)&&evidence.Role==captured.Role&&evidence.NativeId==captured.NativeId&&evidence.ObservedAt>=captured.ObservedAt)
    if(evidence.Authority==OrderEvidenceAuthority.AuthoritativeQuery||captured.SourceTime!=null&&(evidence.SourceTime==null||evidence.SourceTime<captured.SourceTime)){op.Restored=true;op.EarlyEvidence=null;op.EvidenceAfter=evidence.ObservedAt;op.LastSourceTime=evidence.SourceTime;op.RequiresLaterEvidence=true;}return false;}if(op.Record.Receipt?.Status==ReceiptStatus.NotSent||op.Record.Receipt?.Status==ReceiptStatus.Rejected)if(op.Previous!=null)op.Previous.Restored=true;if(op.InFlight){op.EarlyEvidence=evidence;return true;}return ApplyProtectionEvidence(op,evidence);}}
/// <summary>
/// Matching for live reconciliation never accepts legacy proof, unlike the check in
/// ProtectionOperationSettled.
/// </summary>
public static bool ProtectionEvidenceMatches(PositionProtectionIntent i,PositionProtectionEvidence e)=>Contracts.PositionProtectionEvidencePolicy.Matches(i,e,false);
/// <summary>
/// Evidence is accepted only for an Accepted or Indeterminate receipt whose operation, or its
/// parent, is still current for the key. Evidence observed earlier than the stored evidence is
/// dropped. An Indeterminate receipt is upgraded to Accepted using the evidence's native id. The
/// journal commit happens before memory changes, so a failed commit leaves the record untouched.
/// LastSourceTime only ever moves forward.
/// </summary>
private bool ApplyProtectionEvidence(ProtectionOperation op,PositionProtectionEvidence e){var r=op.Record;if(op.CancellationProtocolFault||!ProtectionEvidenceMatches(r.Intent,e)||!FreshForProtectionOperation(op,e)||e.Generation!=generation||r.Checkpoint!=JournalCheckpoint.Completed||r.Receipt==null||(r.Receipt.Status!=ReceiptStatus.Accepted&&r.Receipt.Status!=ReceiptStatus.Unknown||r.Receipt.NativeOrderId!=null&&r.Receipt.NativeOrderId!=e.NativeId||!currentProtection.TryGetValue(ProtectionKey(r.Intent),out var expectedCurrent)||!ReferenceEquals(expectedCurrent,op.Parent??op)))return false;if(r.Evidence!=null&&e.ObservedAt<r.Evidence.ObservedAt)return false;var receipt=r.Receipt.Status==ReceiptStatus.Unknown?new DispatchReceipt(r.Intent.Id,ReceiptStatus.Accepted,ExecutionError.None,null,e.NativeId):r.Receipt;var next=new PositionProtectionRecord(r.Intent,JournalCheckpoint.Completed,receipt,e,r.Workflow,false,false);try{((IPositionProtectionJournal)journal).CommitProtection(next);}catch{releasePersistenceFault=true;return false;}op.Record=next;op.Restored=false;if(e.SourceTime is{} sourceTime&&(op.LastSourceTime==null||sourceTime>op.LastSourceTime.Value))op.LastSourceTime=e.SourceTime;op.RequiresLaterEvidence=false;OnProtectionChildEvidence(op);return true;}
/// <summary>
/// Decides whether evidence is recent enough for the operation, by venue source time when the
/// evidence carries authority and by local observation time otherwise.
/// </summary>
private static bool FreshForProtectionOperation(ProtectionOperation op,PositionProtectionEvidence e)
{
    // Authoritative evidence needs a source time no earlier than EvidenceAfter and LastSourceTime.
    // After an invalidation it must be strictly later. For example, if LastSourceTime is 10:00:05
    // and RequiresLaterEvidence is set, evidence stamped 10:00:05 is refused.
    if(e.Authority!=OrderEvidenceAuthority.AuthoritativeQuery)
        return e.SourceTime!=null&&e.SourceTime.Value>=op.EvidenceAfter&&(op.LastSourceTime==null||(op.RequiresLaterEvidence?e.SourceTime.Value>op.LastSourceTime.Value:e.SourceTime.Value>=op.LastSourceTime.Value));
    // Evidence without authority has no source time to compare, so its ObservedAt is compared
    // against EvidenceAfter instead.
    return op.RequiresLaterEvidence?e.ObservedAt>op.EvidenceAfter:e.ObservedAt>=op.EvidenceAfter;
}
/// <summary>
/// This marks every operation, or only those on the given instrument, as restored and drops parked
/// early evidence. From then on only evidence strictly after the current time can revalidate it. It
/// returns true when context and generation match, even if no operation was touched.
/// </summary>
public bool InvalidateProtection(TradingContext context,long capturedGeneration,InstrumentKey? instrument=null){lock(gate){ThrowIfStopped();if(!context.Equals(transport.Context)||capturedGeneration!=generation||(instrument!=null&&!context.Accepts(instrument.Value)))return false;foreach(var op in protectionOrder){if(instrument!=null&&!op.Record.Intent.Target.Instrument.Equals(instrument.Value))continue;op.Restored=true;op.EarlyEvidence=null;op.EvidenceAfter=clock.UtcNow;op.RequiresLaterEvidence=true;}SignalProtectionWaiters();return true;}}
/// <summary>
/// Undoes the currentProtection change made at submit when a top-level submit ends Rejected or
/// Duplicate. Accepted and Indeterminate outcomes are left alone, which is why callers may invoke
/// it unconditionally.
/// </summary>
private void RestorePreviousProtection(ProtectionOperation op)
{
    // Children never took over the key at submit, and these workflows manage current protection
    // themselves, so neither is rolled back here.
    if(op.Parent!=null||op.Record.Workflow==PositionProtectionWorkflow.Cancelling||op.Record.Workflow==PositionProtectionWorkflow.AwaitingCancellation||op.Record.Workflow==PositionProtectionWorkflow.Replacing)return;
    if(op.Record.Receipt?.Status!=ReceiptStatus.NotSent&&op.Record.Receipt?.Status!=ReceiptStatus.Rejected)return;
    var key=ProtectionKey(op.Record.Intent);
    // With no predecessor, the key is cleared so a later Create is not blocked by the failed
    // command.
    if(op.Previous==null)currentProtection.Remove(key);
    else currentProtection[key]=op.Previous;
}
}
