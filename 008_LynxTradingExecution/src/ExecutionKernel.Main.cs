/*
 * Holds the in-memory state of one account's execution kernel, rebuilds it from the journal during
 * construction, and then lets callers move to a new generation and refresh per-instrument facts,
 * session permission and strategy evidence under one lock. The constructor takes the exclusive
 * journal writer before restoring and disposes it if any restore step throws. Restore replays each
 * record into operations and orders, keeps reservations or close commitments for records past
 * Start, and resolves unfinished records to a receipt that never resends. A generation change
 * clears the facts and evidence gathered so far, so it must be supplied again; strategy resume and
 * invalidation check that evidence before saving a new phase.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lynx.Trading.Contracts;

namespace Lynx.Trading.Execution
{
public sealed partial class ExecutionKernel:IDisposable{
 readonly Dictionary<OrderKey,OrderState> orders=new Dictionary<OrderKey,OrderState>();
 readonly Dictionary<OrderKey,Operation> operations=new Dictionary<OrderKey,Operation>();
 readonly Dictionary<InstrumentKey,PreparationFacts> facts=new Dictionary<InstrumentKey,PreparationFacts>();
 readonly Dictionary<OrderKey,Queue<Operation>> queues=new Dictionary<OrderKey,Queue<Operation>>();
 readonly Dictionary<OrderKey,Operation> busy=new Dictionary<OrderKey,Operation>();
 readonly HashSet<Operation> inFlight=new HashSet<Operation>();
 /// <summary>
 /// Restore gives recovered entries a decimal.MaxValue reservation, and UpdateFacts removes a key
 /// only when fresh facts list it as covered.
 /// </summary>
 readonly Dictionary<OrderKey,decimal> marginReservations=new Dictionary<OrderKey,decimal>();
 readonly Dictionary<PositionKey,ExecutionPositionObservation> positions=new Dictionary<PositionKey,ExecutionPositionObservation>();
 readonly Dictionary<OrderKey,ExecutionEvent> appliedCancellationProofs=new Dictionary<OrderKey,ExecutionEvent>();
 readonly Dictionary<InstrumentKey,long> positionRevisions=new Dictionary<InstrumentKey,long>();
 readonly Dictionary<OrderKey,CloseCommitment> closeCommitments=new Dictionary<OrderKey,CloseCommitment>();
 readonly Dictionary<Tuple<OrderKey,string>,long> adoptionRevisions=new Dictionary<Tuple<OrderKey,string>,long>();
 readonly Dictionary<OrderKey,Operation> amendFences=new Dictionary<OrderKey,Operation>();
 readonly Dictionary<OrderKey,OrderKey> entryReplaceIds=new Dictionary<OrderKey,OrderKey>();
 readonly Dictionary<OrderKey,AmendConfirmationRecord> amendConfirmations=
     new Dictionary<OrderKey,AmendConfirmationRecord>();
 readonly Dictionary<OrderKey,ConfigurationOperation> configurations=
     new Dictionary<OrderKey,ConfigurationOperation>();
 readonly Dictionary<InstrumentKey,ConfigurationOperation> currentConfiguration=
     new Dictionary<InstrumentKey,ConfigurationOperation>();
 readonly Dictionary<OrderKey,ProtectionOperation> protectionOperations=
     new Dictionary<OrderKey,ProtectionOperation>();
 readonly List<ProtectionOperation> protectionOrder=new List<ProtectionOperation>();
 readonly Dictionary<Tuple<PositionKey,PositionProtectionRole>,ProtectionOperation> currentProtection=
     new Dictionary<Tuple<PositionKey,PositionProtectionRole>,ProtectionOperation>();
 readonly Dictionary<NativeProtectionIdentity,ObservedProtectionState> observedProtection=
     new Dictionary<NativeProtectionIdentity,ObservedProtectionState>();
 readonly Dictionary<PositionKey,AuthoritativeZeroPositionEvidence> zeroProtectionPositions=
     new Dictionary<PositionKey,AuthoritativeZeroPositionEvidence>();
 /// <summary>
 /// Strategy ids are compared ordinally, so ids that differ only by case are separate entries.
 /// </summary>
 readonly Dictionary<string,StrategyState> strategies=
     new Dictionary<string,StrategyState>(StringComparer.Ordinal);
 readonly Dictionary<InstrumentKey,StrategyMarketEvidence> strategyMarkets=
     new Dictionary<InstrumentKey,StrategyMarketEvidence>();
 readonly Dictionary<PositionKey,StrategyPositionEvidence> strategyPositions=
     new Dictionary<PositionKey,StrategyPositionEvidence>();
 readonly Dictionary<OrderKey,StrategyEntryFillEvidence> strategyFills=
     new Dictionary<OrderKey,StrategyEntryFillEvidence>();
 readonly Dictionary<OrderKey,StrategyDecision> strategyCommands=
     new Dictionary<OrderKey,StrategyDecision>();
 /// <summary>
 /// The public methods below take this lock before touching the dictionaries. Restore runs inside
 /// the constructor without it.
 /// </summary>
 readonly object gate=new object();
 /// <summary>
 /// commandCapacity caps how many journal records Restore will accept; the observer is optional.
 /// </summary>
 public ExecutionKernel(IExecutionTransport transport,IExecutionJournal journal,
  IExecutionClock clock,long generation,IExecutionObserver observer=null,
  int commandCapacity=10000,IPositionProtectionQuery protectionQuery=null
 ){
  this.transport=transport??throw new ArgumentNullException("transport");ownerContext=transport.Context;this.journal=journal??throw new ArgumentNullException("journal");
  this.clock=clock??throw new ArgumentNullException("clock");this.observer=observer;
  // An explicit protection query wins; otherwise the transport is used when it implements the
  // interface, else this is null.
  finalProtectionQuery=protectionQuery??transport as IPositionProtectionQuery;
  // Context must be valid, generation positive and capacity at least one.
  if(!transport.Context.IsValid||generation<=0||commandCapacity<1)throw new
   ArgumentException("Invalid kernel context/generation/capacity.");
  this.commandCapacity=commandCapacity;
  this.generation=generation;writer=journal.AcquireWriter(transport.Context);
  if(writer==null)throw new InvalidOperationException("Exclusive writer lease required.");
  // Restore runs first, then the other restore steps. On any failure the writer lease is released
  // and the exception rethrown.
  try{
   Restore(journal.Load(transport.Context));RestoreAdoptions();RestoreAmendments();
   RestoreObservedProtection();
   RestoreProtection();
   RestoreConfiguration();RestoreStrategies();
  }catch{writer.Dispose();throw;}
 }
 /// <summary>
 /// Observer failures are swallowed so tracing never throws into the caller.
 /// </summary>
 void Trace(ExecutionCommand command,ExecutionTraceStage stage){
  try{observer?.Record(command.Id,command.Generation,stage);}catch{}
 }
 void Restore(IReadOnlyList<JournalRecord> records){
  if(records==null)throw new InvalidOperationException("Journal returned no recovery data.");
  // The whole count is checked before any record is applied; with the default capacity, 10001
  // records throw.
  if(records.Count>commandCapacity)throw new InvalidOperationException("Journal requires archival/compaction preserving reservation tombstones before loading this kernel.");
  foreach(JournalRecord record in records){
   // Rejects a null record, any version other than "1.7.0", a foreign context, a repeated command
   // id, an undefined checkpoint, and a Completed record whose receipt is missing or belongs to
   // another command.
   if(record==null||record.Version!="1.7.0"||!record.Command.Id.Context.Equals(transport.Context)||operations.ContainsKey(record.Command.Id)||!Enum.IsDefined(typeof(JournalCheckpoint),record.Checkpoint)||
    (record.Checkpoint==JournalCheckpoint.Completed&&(record.Receipt==null||!record.Receipt.CommandId.Equals(record.Command.Id))))throw new
     InvalidOperationException("Corrupt, duplicate or unsupported journal record.");
   // StartedAt is the current clock time, not a journaled time.
   Operation operation=new Operation(record.Command){StartedAt=clock.UtcNow};operations.Add(operation.Command.Id,operation);
   if(operation.Command.IsOrder){orders.Add(operation.Command.Target,new OrderState(operation.Command){Generation=generation});
    // Past Start, an order keeps its obligation unless its receipt is Unknown or Rejected. An
    // entry gets a maximal margin reservation; any other order gets a close commitment on its
    // reduction target.
    if(record.Checkpoint!=JournalCheckpoint.Reserved&&(record.Receipt==null||(record.Receipt.Status!=ReceiptStatus.NotSent&&record.Receipt.Status!=ReceiptStatus.Rejected))){
     if(operation.Command.IsEntry)marginReservations[operation.Command.Target]=decimal.MaxValue;
     else closeCommitments[operation.Command.Target]=new CloseCommitment(operation.Command.Reduction.Target);
   }
   }
   // Completed reuses the journaled receipt. Start becomes Unknown/NotAccepted, and any later
   // checkpoint becomes Recovered/Timeout. The completion is resolved at once, so nothing is sent
   // again.
   DispatchReceipt receipt=record.Checkpoint==JournalCheckpoint.Completed?record.Receipt:new
    DispatchReceipt(operation.Command.Id,record.Checkpoint==JournalCheckpoint.Reserved?ReceiptStatus.NotSent:ReceiptStatus.Unknown,record.Checkpoint==JournalCheckpoint.Reserved?ExecutionError.SessionChanged:ExecutionError.TransportAmbiguous,"Recovered command never auto-resends.");
   operation.Dispatched=record.Checkpoint!=JournalCheckpoint.Reserved;operation.Receipt=receipt;operation.Completion.SetResult(receipt);
   // Accepted or Recovered receipts mark the order RecoveryRequired, which ResumeStrategy later
   // treats as stale for quote entries.
   OrderState orderState;if(orders.TryGetValue(operation.Command.Target,out orderState)){ApplyReceipt(orderState,operation,receipt);if(receipt.Status==ReceiptStatus.Accepted||receipt.Status==ReceiptStatus.Unknown)orderState.RecoveryRequired=true;}
  }
  // The second pass runs once every order exists, so an amend reaches its target order state even
  // when its record came before the order's record.
  foreach(Operation operation in operations.Values){
   OrderState state;
   if(operation.Command.Primitive==ExecutionPrimitive.AmendLimit&&orders.TryGetValue(operation.Command.Target,out state))ApplyReceipt(state,operation,operation.Receipt);
  }
 }
 /// <summary>Updates per-instrument facts and releases only covered reservations.</summary>
 public void UpdateFacts(PreparationFacts value) {if(value==null||!value.Context.Equals(transport.Context))throw new ArgumentException("Foreign account facts.");lock(gate){ThrowIfStopped();if(value.Generation!=generation)throw new InvalidOperationException("Stale facts generation.");PreparationFacts current;
  // A lower revision is ignored silently; an equal revision replaces the stored facts.
  if(facts.TryGetValue(value.Instrument,out current)&&value.Revision<current.Revision)return;
  facts[value.Instrument]=value;
  // Both balance and positions must be fresh by the monotonic clock. If either is stale, the facts
  // are still stored but every reservation stays.
  if(value.Balance?.Fresh(clock.MonotonicMilliseconds)==true
   &&value.Positions?.Fresh(clock.MonotonicMilliseconds)==true)
   foreach(OrderKey key in value.CoveredReservations)
    marginReservations.Remove(key);}}
 /// <summary>
 /// The next generation must be strictly greater: from 3, the value 4 is accepted and 3 throws.
 /// Facts, adoptions, permission, its revision, positions and cancellation proofs are all reset,
 /// and amend and protection waiters are signalled.
 /// </summary>
 public void ChangeGeneration(long next) {lock(gate){ThrowIfStopped();if(next<=generation)throw new ArgumentException("Generation must increase.");generation=next;facts.Clear();adoptionRevisions.Clear();SignalAmendWaiters();SignalProtectionWaiters();sessionPermission=null;sessionPermissionRevision=0;positions.Clear();positionRevisions.Clear();appliedCancellationProofs.Clear();
    // Configurations lose verification and only accept evidence from after this moment.
    foreach(ConfigurationOperation configuration in configurations.Values){configuration.Verified=false;configuration.EvidenceAfter=clock.UtcNow;}
    // PumpAll runs after the lock is released.
    foreach(OrderState state in orders.Values)state.AdoptGeneration(generation);}PumpAll();}
 /// <summary>
 /// Returns false instead of throwing for a foreign context, a stale captured generation, or an
 /// instrument the context does not accept. Without an instrument, all facts are cleared.
 /// </summary>
 public bool InvalidateFacts(TradingContext context,long capturedGeneration,InstrumentKey? instrument=null){lock(gate){ThrowIfStopped();
  if(!context.Equals(transport.Context)||capturedGeneration!=generation||(instrument.HasValue&&!context.Accepts(instrument.Value)))return false;
  if(instrument.HasValue)facts.Remove(instrument.Value);else facts.Clear();return true;}}
 /// <summary>Monotonically authorizes later privileged reductions; it is never an order permit.</summary>
 public bool UpdateSessionPermission(ExecutionSessionPermission value){
  if(value==null)throw new ArgumentNullException("value");
  lock(gate){ThrowIfStopped();
   if(!value.Context.Equals(transport.Context)||value.Generation!=generation
    ||value.Revision<=sessionPermissionRevision)return false;
   sessionPermission=value;sessionPermissionRevision=value.Revision;
   // Both this method and InvalidateSessionPermission set the flag, so once either has run,
   // permission has to be given explicitly.
   explicitPermissionRequired=true;
   return true;
  }
 }
 public bool InvalidateSessionPermission(
  TradingContext context,long capturedGeneration){
  lock(gate){ThrowIfStopped();
   if(!context.Equals(transport.Context)||capturedGeneration!=generation)return false;
   // The revision is left in place, so a later update in the same generation still needs a higher
   // revision.
   sessionPermission=null;explicitPermissionRequired=true;return true;}}
 /// <summary>Idempotent strategy recovery requires fresh evidence and never quotes.</summary>
 public StrategyStepResult ResumeStrategy(string id){lock(gate){StrategyState state;
  // An unknown id returns NotFound with no view.
  if(!strategies.TryGetValue(id,out state))return new StrategyStepResult(null,ExecutionError.InvalidPlan);
  // A requested chase-entry stop, a configuration fence on the instrument, a pending command or a
  // Failed phase all return Fenced.
  StrategyRecord record=state.Record;if(ChaseEntryStopRequested(state)||
   ModeConfigurationFence(record.Registration.Target.Instrument)||
   record.Phase==StrategyPhase.AwaitingPrimitiveEvidence||record.Phase==StrategyPhase.ReviewRequired)
   return new StrategyStepResult(new StrategyView(record,true),ExecutionError.Conflict);
  // A Closing strategy resumes only if its pending id names either an operation with an Accepted
  // receipt or a protection operation with an Accepted receipt and recorded evidence.
  if(record.Phase==StrategyPhase.Stopped){
   if(record.PendingCommandId==null)return new StrategyStepResult(new StrategyView(record,true),ExecutionError.Conflict);
   Operation restored;ProtectionOperation restoredProtection;
   if(!(operations.TryGetValue(record.PendingCommandId.Value,out restored)&&
    restored.Receipt!=null&&restored.Receipt.Status==ReceiptStatus.Accepted)&&
    !(protectionOperations.TryGetValue(record.PendingCommandId.Value,out
    restoredProtection)&&restoredProtection.Record.Receipt!=null&&
    restoredProtection.Record.Receipt.Status==ReceiptStatus.Accepted&&
    restoredProtection.Record.Evidence!=null))
    return new StrategyStepResult(new StrategyView(record,true),
     ExecutionError.Conflict);
  }
  // The pending primitive is refreshed first. If a command is still pending afterwards, the result
  // is Stale.
  if(record.PendingCommandId!=null){RefreshStrategyPrimitive(state);record=state.Record;if(record.PendingCommandId!=null)return new StrategyStepResult(new StrategyView(record,true),ExecutionError.NotReady);}
  StrategyPositionEvidence live;if(record.Registration.Settings.Kind==StrategyKind.DynamicExit&&record.ActivePosition==null)return new StrategyStepResult(new StrategyView(record,true),ExecutionError.PositionChanged);
  // A quote strategy with no position resumes as Protected only when its entry order belongs to
  // this generation, needs no recovery, and has both a native id and a terminal observation.
  if(record.Registration.Settings.Kind==StrategyKind.EntryPreset&&record.ActivePosition==null){OrderState entry;if(!record.CurrentEntryTarget.HasValue||!orders.TryGetValue(record.CurrentEntryTarget.Value,out entry)||entry.Generation!=generation||entry.RecoveryRequired||entry.NativeId==null||entry.TerminalObservation==null)return new StrategyStepResult(new StrategyView(record,true),ExecutionError.NotReady);
   state.Busy=false;state.Tick=clock.MonotonicMilliseconds;bool savedEntry=SaveStrategy(state,StrategyPhase.WaitingEntry,"Explicit resume of actual recovered entry; no position inferred.",null,null,null,null,null,null,null,null);
   // The generation is recorded only when the journal save succeeds; otherwise the result is
   // JournalUnavailable.
   if(savedEntry)state.Generation=generation;return new StrategyStepResult(new StrategyView(state.Record,true),savedEntry?ExecutionError.None:ExecutionError.JournalUnavailable);}
  // Live evidence must be ready, have positive quantity, and match the recorded quantity, entry
  // price and native binding exactly.
  if(!strategyPositions.TryGetValue(record.Registration.Target,out live)||!StrategyPositionReady(live)||live.Quantity<=0L||record.ActivePosition==null||live.Quantity!=record.ActivePosition.Quantity||live.ActualEntryPrice!=record.ActivePosition.ActualEntryPrice||live.NativePositionBinding!=record.ActivePosition.NativePositionBinding)return new StrategyStepResult(new StrategyView(record,true),ExecutionError.NotReady);
  if(live.PositionMode!=record.Registration.PositionMode)return new StrategyStepResult(new StrategyView(record,true),ExecutionError.NotReady);
  // A trailing strategy needs a stop-loss observation for its recorded identity. The trigger is
  // compared only when an expected stop loss above zero is recorded.
  if(live.PositionMode==record.Registration.PositionMode&&record.Registration.Settings.Trailing){ProtectionObservation s;if(!StrategyRole(live.Target,PositionProtectionRole.StopLoss,record.StopIdentity,out s)||(record.ExpectedStopLoss>0&&s.Trigger!=record.ExpectedStopLoss))return new StrategyStepResult(new StrategyView(record,true),ExecutionError.NotReady);}
  // A decaying strategy without a manual take profit needs a matching take-profit observation,
  // checked the same way.
  if(live.PositionMode==record.Registration.PositionMode&&record.Registration.Settings.Decay&&!record.Registration.Settings.ManualTakeProfit){ProtectionObservation s;if(!StrategyRole(live.Target,PositionProtectionRole.TakeProfit,record.TakeIdentity,out s)||(record.ExpectedTakeProfit>0&&s.Trigger!=record.ExpectedTakeProfit))return new StrategyStepResult(new StrategyView(record,true),ExecutionError.NotReady);}
  // The live evidence is saved with the Observed phase.
  state.Busy=false;state.Tick=clock.MonotonicMilliseconds;bool saved=SaveStrategy(state,StrategyPhase.Active,"Explicit resume with fresh position.",null,null,null,null,null,null,null,null,live);if(saved)state.Generation=generation;return new StrategyStepResult(new StrategyView(state.Record,true),saved?ExecutionError.None:ExecutionError.JournalUnavailable);}}
 public bool InvalidateStrategies(TradingContext context,long capturedGeneration,InstrumentKey? instrument=null){lock(gate){
  if(!context.Equals(transport.Context)||capturedGeneration!=generation)return false;
  foreach(StrategyState state in strategies.Values){
   if(instrument.HasValue&&!state.Record.Registration.Target.Instrument.Equals(instrument.Value))continue;
   // PendingCommand, Failed and Closing strategies keep their phase; every other strategy in scope
   // is saved as Invalidated.
   if(state.Record.Phase!=StrategyPhase.AwaitingPrimitiveEvidence&&state.Record.Phase!=StrategyPhase.ReviewRequired&&state.Record.Phase!=StrategyPhase.Stopped)
    SaveStrategy(state,StrategyPhase.Unknown,"Captured evidence invalidated.",null,null,null,null,null,null,null,null);}
  // Market evidence is dropped for the given instrument, or for all instruments when none is
  // given.
  if(instrument.HasValue)strategyMarkets.Remove(instrument.Value);else strategyMarkets.Clear();return true;}}
}
}
