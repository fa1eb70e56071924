/*
 * Tracks each order's lifecycle from venue events and exposes a read-only snapshot of it.
 * OrderState starts either from a strategy command, in Planned, or from an adopted external
 * observation, and derives origin, kind, role and side from whichever is present. Apply filters
 * events by target, generation, native id and per-source event id, then advances fill and
 * lifecycle without ever moving progress back, raising RecoveryRequired on contradictions.
 * AdoptGeneration resets de-duplication history for a new generation. ExecutionOrderView copies
 * the state at one moment for the amend gates.
 */
using System;
using System.Collections.Generic;
using Lynx.Trading.Contracts;
namespace Lynx.Trading.Execution
{
public sealed class ExecutionOrderView
{
 public OrderKey Target{get;}
 public long Generation{get;}
 public OrderLifecycle Lifecycle{get;}
 public decimal Quantity{get;}
 public decimal Price{get;}
 public decimal? KnownQuantity{get;}
 public decimal? NativePrice{get;}
 public ExecutionOrderOrigin Origin{get;}
 public ObservedOrderKind OrderKind{get;}
 public ObservedOrderRole Role{get;}
 public bool IdentityVerified{get;}
 public bool TermsConfirmed{get;}
 public bool FinalCumulativeQuantity{get;}
 public DateTimeOffset? LatestSourceTime{get;}
 public ObservedOrderAdoption? Observation{get;}
 public OrdinaryLimitOrderProof? OrdinaryLimitProof=>Observation?.OrdinaryLimitProof;
 public string? NativeClientOrderId{get;}
 public ProtectionAttachment? AttachedProtection{get;}
 public LimitExecutionPolicy? LimitExecutionPolicy{get;}
 public LimitExecutionPolicy? ActualLimitExecutionPolicy=>Observation?.LimitExecutionPolicy;
 public bool StrategyOwned=>Origin==ExecutionOrderOrigin.TerminalCommand;
 public PositionSide Side{get;}
 public ExecutionPrimitive Primitive{get;}
 public bool IsEntry=>Primitive==ExecutionPrimitive.Limit||Primitive==ExecutionPrimitive.Market;
 public bool IsReducing=>Primitive==ExecutionPrimitive.CloseMarket||Primitive==ExecutionPrimitive.CloseLimit;
 public PositionReduction? Reduction{get;}
 /// <summary>
 /// Stop-market orders report no limit price.
 /// </summary>
 public decimal? LimitPrice=>OrderKind==ObservedOrderKind.Limit||OrderKind==ObservedOrderKind.ConditionalLimit?NativePrice:null;
 public decimal RiskReferencePrice=>Price;
 public decimal Filled{get;}
 public string? NativeOrderId{get;}
 public bool RecoveryRequired{get;}
 public bool Terminal=>Lifecycle==OrderLifecycle.Filled||Lifecycle==OrderLifecycle.Cancelled||Lifecycle==OrderLifecycle.Rejected;
 internal ExecutionOrderView(OrderState state)
 {
  // Quantity and Price fall back to zero when unknown; KnownQuantity and NativePrice keep the
  // null.
  Target=state.Target;Generation=state.Generation;KnownQuantity=state.KnownQuantity;NativePrice=state.NativePrice;Quantity=KnownQuantity??0;Price=NativePrice??0;Side=state.Side;
  Primitive=state.Command?.Primitive??ExecutionPrimitive.ObservedOrder;Reduction=state.Command?.Reduction;Origin=state.Origin;
  // Command-backed orders always count as verified; adopted ones need verification with no
  // recorded identity conflict.
  OrderKind=state.Kind;Role=state.Role;IdentityVerified=state.Command!=null||(state.IdentityVerified&&!state.IdentityConflict);
  // Terms count as confirmed only while no amendment outcome is uncertain.
  AttachedProtection=state.Command?.Protection;TermsConfirmed=!state.AmendUncertain;FinalCumulativeQuantity=state.FinalCumulativeQuantity;
  // The observed execution policy takes precedence over the command's.
  LatestSourceTime=state.LatestSourceTime;Observation=state.Observation;LimitExecutionPolicy=Observation?.LimitExecutionPolicy??state.Command?.LimitExecutionPolicy;NativeClientOrderId=Observation?.NativeClientOrderId;Lifecycle=state.Lifecycle;Filled=state.Filled;NativeOrderId=state.NativeId;RecoveryRequired=state.RecoveryRequired;
 }
}
internal sealed class OrderState
{
 internal readonly ExecutionCommand? Command;
 internal AdoptedOrderRecord? Adoption;
 internal ObservedOrderAdoption? TerminalObservation;
 internal decimal? CurrentQuantity,CurrentPrice;
 internal bool AmendUncertain;internal bool FinalCumulativeQuantity;internal decimal FinalCancellationFilled;
 internal bool ProtocolFault;
 internal DateTimeOffset? LatestSourceTime;
 internal bool IdentityVerified,IdentityConflict,OrdinaryProofInvalidated;
 // Event/native authority is separate from numeric per-lifecycle-frame amendment basis.
 readonly Dictionary<string,HashSet<string>> seen=new(StringComparer.Ordinal);
 /// <summary>
 /// A FIFO of event ids per source caps each seen set at 1024 entries.
 /// </summary>
 readonly Dictionary<string,Queue<string>> retention=new(StringComparer.Ordinal);
 /// <summary>
 /// This holds the highest sequence accepted per source; later events at or below it are stale.
 /// </summary>
 readonly Dictionary<string,long> sequence=new(StringComparer.Ordinal);
 internal ObservedOrderAdoption? Observation=>TerminalObservation??Adoption?.Observation;
 /// <summary>
 /// An amend command carries the origin of the order it amends, other commands are strategy-owned,
 /// and no command means external.
 /// </summary>
 internal ExecutionOrderOrigin Origin=>Command?.Amend?.Origin??(Command!=null?ExecutionOrderOrigin.TerminalCommand:ExecutionOrderOrigin.ExternalObserved);
 internal OrderKey Target=>Command?.Target??Adoption!.Target;
 internal decimal? KnownQuantity=>CurrentQuantity;
 internal decimal? NativePrice=>CurrentPrice;
 internal long Generation;
 internal PositionSide Side=>Command?.Side??Adoption!.Observation.Side;
 /// <summary>
 /// Entry and GuaranteedClose map to limit, and every other primitive maps to stop-market.
 /// </summary>
 internal ObservedOrderKind Kind=>Command==null?Adoption!.Observation.Kind:(Command.Primitive is ExecutionPrimitive.Limit or ExecutionPrimitive.CloseLimit?ObservedOrderKind.Limit:ObservedOrderKind.Market);
 /// <summary>
 /// The amendment's role wins, then reducing commands become reduce-only closes, and everything else is
 /// entry.
 /// </summary>
 internal ObservedOrderRole Role=>Command==null?Adoption!.Observation.Role:(Command.Amend is {} a?a.Role:(Command.IsReducing?ObservedOrderRole.ReduceOnlyClose:ObservedOrderRole.Entry));
 internal OrderLifecycle Lifecycle;
 internal decimal Filled;
 internal string? NativeId;
 internal bool RecoveryRequired;
 /// <summary>
 /// An adopted order that is not verified starts out requiring recovery.
 /// </summary>
 internal OrderState(AdoptedOrderRecord record,long generation,bool verified)
 {Adoption=record;CurrentQuantity=record.CurrentQuantity;CurrentPrice=record.CurrentPrice;LatestSourceTime=record.Observation.SourceTime;FinalCumulativeQuantity=record.FinalCumulativeQuantity;FinalCancellationFilled=record.Filled;Generation=generation;Lifecycle=record.Lifecycle;Filled=record.Filled;NativeId=record.Observation.NativeOrderId;IdentityVerified=verified;RecoveryRequired=!verified;}
 internal OrderState(ExecutionCommand command){Command=command;CurrentQuantity=command.Quantity;CurrentPrice=command.Price;Generation=command.Generation;Lifecycle=OrderLifecycle.Pending;}
 /// <summary>
 /// An empty id leaves the binding unchanged and succeeds. A conflicting id is refused, flags
 /// recovery, and for adopted orders records an identity conflict.
 /// </summary>
 internal bool BindNative(string? id)
 {
  if(string.IsNullOrEmpty(id))return true;
  if(NativeId!=null&&NativeId!=id)
  {RecoveryRequired=true;if(Command==null){IdentityConflict=true;IdentityVerified=false;}return false;}
  NativeId=id;return true;
 }
 internal bool Apply(ExecutionEvent value)
 {
  if(!Target.Equals(value.Target)||Generation!=value.Generation||!BindNative(value.NativeOrderId))return false;
  if(!seen.TryGetValue(value.Source,out var set)){
   // Source-identity binding is bounded; saturation marks recovery instead of growing unbounded.
   if(seen.Count>=8){RecoveryRequired=true;return false;}
   set=new HashSet<string>(StringComparer.Ordinal);seen.Add(value.Source,set);
   retention.Add(value.Source,new Queue<string>());
  }
  if(!set.Add(value.EventId))return false; // no second fill/cancel mutation; age retention is independent.
  // Reordered/older observation never rolls progress back; exact frontier duplicates carry no quantity rollback.
  if(LatestSourceTime==null||value.SourceTime>LatestSourceTime.Value)LatestSourceTime=value.SourceTime;
  // Beyond 1024 retained ids for a source, the oldest is forgotten, keeping memory bounded.
  var r=retention[value.Source];r.Enqueue(value.EventId);if(r.Count>1024)set.Remove(r.Dequeue());
  // Events without a sequence are never stale, and a stale event still raises the fill but does
  // not apply its kind.
  bool stale=value.Sequence.HasValue&&sequence.TryGetValue(value.Source,out var last)&&value.Sequence.Value<=last;
  if(value.Sequence.HasValue&&!stale)sequence[value.Source]=value.Sequence.Value;
  // The cumulative fill only grows, so a lower report is ignored.
  Filled=Math.Max(Filled,value.CumulativeFilled);
  // Filling past the quantity declared final at cancellation is a protocol fault, and the
  // Cancelled branch will not declare a final quantity again while it holds.
  if(FinalCumulativeQuantity&&Filled>FinalCancellationFilled){FinalCumulativeQuantity=false;ProtocolFault=true;RecoveryRequired=true;}
  if(Filled>0m&&Lifecycle==OrderLifecycle.Rejected)RecoveryRequired=true;
  if(KnownQuantity!=null&&Filled>KnownQuantity.Value)RecoveryRequired=true;
  // A full fill ends as Filled whatever the event kind; known 5 with cumulative 5 gives Filled.
  if(KnownQuantity!=null&&Filled>=KnownQuantity.Value){Lifecycle=OrderLifecycle.Filled;return true;}
  if(stale){if(Filled>0m&&!Terminal)Lifecycle=OrderLifecycle.Partial;return true;}
  switch(value.Kind)
  {
   case ExecutionEventKind.Acknowledged:if(Lifecycle==OrderLifecycle.Pending)Lifecycle=OrderLifecycle.Accepted;break;
   // A Partial event with zero fill stays Partial, and any positive fill is turned into
   // PartiallyFilled below.
   case ExecutionEventKind.Working:if(!Terminal&&Lifecycle!=OrderLifecycle.Partial)Lifecycle=OrderLifecycle.Working;if(Lifecycle==OrderLifecycle.Rejected)RecoveryRequired=true;break;
   // Cancelled overrides prior state. The final quantity is recorded only when the event's
   // cumulative fill equals the tracked fill.
   case ExecutionEventKind.Cancelled:if(Lifecycle==OrderLifecycle.Rejected)RecoveryRequired=true;Lifecycle=OrderLifecycle.Cancelled;if(!ProtocolFault&&value.FinalCumulativeQuantity&&KnownQuantity!=null&&value.CumulativeFilled==Filled&&Filled<=KnownQuantity.Value){FinalCumulativeQuantity=true;FinalCancellationFilled=Filled;}break;
   case ExecutionEventKind.Rejected:
    // A rejection after fills or cancellation keeps the state and flags recovery instead.
    if(Filled>0m||Lifecycle==OrderLifecycle.Working||Lifecycle==OrderLifecycle.Cancelled)RecoveryRequired=true;
    else if(!Terminal)Lifecycle=OrderLifecycle.Rejected;
    break;
  }
  // Any fill on a live order leaves it PartiallyFilled, replacing Pending or Partial.
  if(Filled>0m&&!Terminal)Lifecycle=OrderLifecycle.Partial;
  return true;
 }
 internal bool Terminal=>Lifecycle is OrderLifecycle.Filled or OrderLifecycle.Cancelled or OrderLifecycle.Rejected;
 /// <summary>
 /// Clears event-id and sequence history for the new generation. Adopted orders lose verification,
 /// and recovery is required unless a strategy order is already terminal.
 /// </summary>
 internal void AdoptGeneration(long generation)
 {Generation=generation;seen.Clear();retention.Clear();sequence.Clear();if(Command==null)IdentityVerified=false;if(!Terminal||Command==null)RecoveryRequired=true;}
}
}
