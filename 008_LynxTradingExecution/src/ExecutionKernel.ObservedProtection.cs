/*
 * Keeps a map of exchange-side stop and take-profit observations, keyed by native identity,
 * together with per-position evidence that a position is flat; every public entry takes the gate
 * lock. Adoption checks context, generation, position revision and deadlines, orders the new
 * observation against the stored one, and commits it to the journal before changing the map.
 * Capture picks exactly one live observation for a position and role, and validation later
 * compares that capture field by field with what is stored now. The current-protection snapshot
 * merges managed protection operations with these observations. Restart recovery reloads
 * strategies into non-running phases, and CopyStrategy derives each next strategy revision.
 */
using System;
using System.Collections.Generic;
using Lynx.Trading.Contracts;

namespace Lynx.Trading.Execution {
    public sealed partial class ExecutionKernel : IDisposable {
        /// <summary>
        /// Rejections are checked in this order: foreign context or generation (Ambiguous), then
        /// ineligible evidence (NotEligible), then a stale position view or an expired deadline
        /// (Ambiguous). An update counts as Duplicate when it is not newer. For example, the same
        /// source at revision 5 against a stored 5 is Duplicate, while 6 passes. For fixed-quantity
        /// coverage, reappearing after removal or a lower filled amount flags the stored entry as
        /// Conflict. Other live entries sharing the native order id are flagged too. The journal
        /// commit precedes the map write, so a failed commit leaves the observation unstored.
        /// </summary>
        public ProtectionAdoptionStatus AdoptProtection(ProtectionObservation o){ if(o==null)throw new ArgumentNullException("o"); NativeProtectionIdentity id; IPositionProtectionObservationJournal j; ExecutionPositionObservation current; ObservedProtectionState state; bool conflict; ObservedProtectionState candidate; lock(gate){ ThrowIfStopped(); id=o.Identity; if(!id.Target.Context.Equals(transport.Context)||o.Generation!=generation)return ProtectionAdoptionStatus.RejectedScope; if(!o.HasNativeGuarantee||o.Authority==OrderEvidenceAuthority.AuthoritativePrivateEvent&&!o.SourceTime.HasValue||(j=journal as IPositionProtectionObservationJournal)==null)return ProtectionAdoptionStatus.Unsupported; if(!positions.TryGetValue(id.Target,out current)||current.Generation!=generation||current.PositionMode!=id.PositionMode||current.Revision!=o.PositionRevision||current.DeadlineMilliseconds<=clock.MonotonicMilliseconds||o.DeadlineMilliseconds<=clock.MonotonicMilliseconds)return ProtectionAdoptionStatus.RejectedScope; observedProtection.TryGetValue(id,out state); if(state!=null){ var previous=state.Observation; if(previous.Generation==o.Generation&&(o.Source==previous.Source&&o.Revision<=previous.Revision||o.ObservedAt<previous.ObservedAt||o.Authority==OrderEvidenceAuthority.AuthoritativePrivateEvent&&previous.SourceTime.HasValue&&o.SourceTime<previous.SourceTime)) return ProtectionAdoptionStatus.IgnoredStale; if((previous.Removed&&!o.Removed&&id.Coverage==PositionProtectionCoverage.FixedQuantity)||o.Filled<previous.Filled&&id.Coverage==PositionProtectionCoverage.FixedQuantity){state.Verified=false;state.Conflict=true;return ProtectionAdoptionStatus.Conflict;} } else if(observedProtection.Count>=commandCapacity) return ProtectionAdoptionStatus.Conflict; conflict=false; foreach(ObservedProtectionState other in observedProtection.Values) if(!other.Observation.Identity.Equals(id)&&other.Observation.Identity.Target.Context.Equals(id.Target.Context)&&other.Observation.Identity.Target.Instrument.Equals(id.Target.Instrument)&&id.NativeOrderId!=null&&other.Observation.Identity.NativeOrderId==id.NativeOrderId&&!other.Observation.Removed){other.Verified=false;other.Conflict=true;conflict=true;} try{j.CommitObservedProtection(o);}catch{releasePersistenceFault=true;return ProtectionAdoptionStatus.JournalUnavailable;} candidate=state??new ObservedProtectionState(o);candidate.Observation=o;candidate.Verified=!conflict;candidate.Conflict=conflict;observedProtection[id]=candidate;return conflict?ProtectionAdoptionStatus.Conflict:state==null?ProtectionAdoptionStatus.Adopted:ProtectionAdoptionStatus.Updated; } }
        /// <summary>
        /// Unlike adoption, a null argument returns false instead of throwing. The evidence is
        /// accepted only while the stored position is flat, unexpired and at the same revision,
        /// both on the position and in the per-instrument revision map. Evidence with an equal or
        /// later ObservedAt replaces the stored one, and earlier evidence is refused.
        /// </summary>
        public bool ObserveZeroProtectionPosition(AuthoritativeZeroPositionEvidence z){ if(z==null)return false; lock(gate){ ThrowIfStopped(); ExecutionPositionObservation p; long revision; if(!z.Target.Context.Equals(transport.Context)||z.Generation!=generation||z.DeadlineMilliseconds<=clock.MonotonicMilliseconds||!positions.TryGetValue(z.Target,out p)||p.Generation!=generation||p.Revision!=z.PositionRevision||p.Quantity!=0||p.PositionMode!=z.PositionMode||p.DeadlineMilliseconds<=clock.MonotonicMilliseconds||!positionRevisions.TryGetValue(z.Target.Instrument,out revision)||revision!=z.PositionRevision)return false; AuthoritativeZeroPositionEvidence previous; if(zeroProtectionPositions.TryGetValue(z.Target,out previous)&&z.ObservedAt<previous.ObservedAt)return false; zeroProtectionPositions[z.Target]=z; return true; } }
        /// <summary>
        /// Re-runs the flat-position checks at the moment of use, because deadlines pass and
        /// revisions move after the evidence was stored. It also requires the native position
        /// binding and mode to match the identity. The out value is whatever was stored for the
        /// target, even when a later check fails.
        /// </summary>
        private bool ZeroProtectionReady(NativeProtectionIdentity n,out AuthoritativeZeroPositionEvidence z){ z=null; ExecutionPositionObservation p; long revision; return zeroProtectionPositions.TryGetValue(n.Target,out z)&&z.Generation==generation&&z.DeadlineMilliseconds>clock.MonotonicMilliseconds&&z.NativePositionBinding==n.NativePositionBinding&&z.PositionMode==n.PositionMode&&positions.TryGetValue(n.Target,out p)&&p.Generation==generation&&p.Revision==z.PositionRevision&&p.Quantity==0&&p.PositionMode==z.PositionMode&&p.DeadlineMilliseconds>clock.MonotonicMilliseconds&&positionRevisions.TryGetValue(n.Target.Instrument,out revision)&&revision==z.PositionRevision; }
        /// <summary>
        /// Copies every stored observation, including removed, unverified and conflicting ones,
        /// into a fresh list built under the lock.
        /// </summary>
        public IReadOnlyList<ProtectionObservation> SnapshotObservedProtection(){ lock(gate){ var v=new List<ProtectionObservation>(); foreach(ObservedProtectionState s in observedProtection.Values)v.Add(s.Observation); return v.AsReadOnly(); } }
        /// <summary>
        /// Ignores the Verified and Conflict flags. Any observation that is neither marked removed
        /// nor proven removed by an operation counts as a candidate.
        /// </summary>
        public bool HasObservedProtectionCandidate(PositionKey target,PositionProtectionRole role){ lock(gate){ foreach(var s in observedProtection.Values)if(s.Observation.Identity.Target.Equals(target)&&s.Observation.Identity.Role==role&&!s.Observation.Removed&&!ObservationRemovalProven(s.Observation.Identity))return true; return false; } }
        /// <summary>
        /// Removal counts as proven when a protection operation that captured this identity has
        /// evidence reporting removal. For coverage other than fixed quantity, a stored observation
        /// newer than that evidence overrides it. For example, removal evidence at 100 against a
        /// re-sighting at 120 is skipped, while fixed-quantity removal is final.
        /// </summary>
        private bool ObservationRemovalProven(NativeProtectionIdentity identity){ foreach(var op in protectionOrder){ var current=op.Record.Intent.ObservedProtection; if(current!=null&&current.Identity.Equals(identity)&&(op.Record.Evidence?.Removed??false)){ ObservedProtectionState baseline; if(identity.Coverage!=PositionProtectionCoverage.FixedQuantity&&observedProtection.TryGetValue(identity,out baseline)&&baseline.Observation.ObservedAt>op.Record.Evidence.ObservedAt)continue; return true; } } return false; }
        /// <summary>
        /// Refuses with Ambiguous while the managed operation for this slot is in flight, rejected,
        /// or submitted without evidence. Zero matching live observations gives NonceError and more
        /// than one gives Ambiguous. Without an exact identity, a live managed order must match
        /// coverage, and for fixed quantity also the native order id. The zero-position out value
        /// is taken regardless of ZeroProtectionReady's result.
        /// </summary>
        public bool TryCaptureObservedProtection(PositionKey target,PositionProtectionRole role,NativeProtectionIdentity exact,out ProtectionObservation observation,out AuthoritativeZeroPositionEvidence zero,out ExecutionError error){ lock(gate){ observation=null;zero=null;error=ExecutionError.None; ProtectionOperation managed; if(currentProtection.TryGetValue(Tuple.Create(target,role),out managed)&&(managed.InFlight||managed.Record.Receipt!=null&&managed.Record.Receipt.Status==ReceiptStatus.Rejected||managed.Record.Receipt!=null&&managed.Record.Receipt.Status==ReceiptStatus.Accepted&&managed.Record.Evidence==null)){error=ExecutionError.Conflict;return false;} int count=0; ObservedProtectionState chosen=null; foreach(ObservedProtectionState s in observedProtection.Values)if(s.Observation.Identity.Target.Equals(target)&&s.Observation.Identity.Role==role&&!s.Observation.Removed&&!ObservationRemovalProven(s.Observation.Identity)&&(exact==null||s.Observation.Identity.Equals(exact))){count++;chosen=s;} if(count!=1){error=count>1?ExecutionError.Conflict:ExecutionError.NotReady;return false;} if(!ObservedProtectionReady(chosen)){error=chosen.Conflict?ExecutionError.Conflict:ExecutionError.NotReady;return false;} if(exact==null&&currentProtection.TryGetValue(Tuple.Create(target,role),out managed)&&managed.Record.Evidence!=null&&!managed.Record.Evidence.Removed&&(chosen.Observation.Identity.Coverage!=managed.Record.Intent.Coverage||chosen.Observation.Identity.Coverage==PositionProtectionCoverage.FixedQuantity&&chosen.Observation.Identity.NativeOrderId!=managed.Record.Evidence.NativeId)){error=ExecutionError.Conflict;return false;} observation=chosen.Observation;ZeroProtectionReady(observation.Identity,out zero);return true; } }
        /// <summary>
        /// Takes no lock itself. Any drift between the captured and current observation gives
        /// Ambiguous, and so does a native id differing from PreviousNativeId unless the action is
        /// Fallback. A fallback replacement additionally needs ready flat-position evidence equal
        /// to the intent's ZeroProof in revision, time, kind and source. For entire-position
        /// coverage, the current coverage quantity must also be 0.
        /// </summary>
        private ExecutionError ValidateCapturedObservedProtection(PositionProtectionIntent intent){ ProtectionObservation captured=intent.ObservedProtection;ObservedProtectionState actual;if(captured==null||!observedProtection.TryGetValue(captured.Identity,out actual)||!ObservedProtectionReady(actual))return ExecutionError.NotReady;ProtectionObservation current=actual.Observation;AuthoritativeZeroPositionEvidence zero;if(current.Removed||current.Generation!=captured.Generation||current.Revision!=captured.Revision||current.Source!=captured.Source||current.Trigger!=captured.Trigger||current.Basis!=captured.Basis||current.Filled!=captured.Filled||current.CoverageQuantity!=captured.CoverageQuantity||current.Guarantee!=intent.Guarantee||current.Identity.Coverage!=intent.Coverage||current.Identity.NativeOrderId!=intent.PreviousNativeId&&intent.Action!=PositionProtectionAction.Set)return ExecutionError.Conflict;if(intent.Purpose==ProtectionCommandPurpose.RemoveFlatOrphan&&((captured.Identity.Coverage==PositionProtectionCoverage.NativeWholePosition&&current.CoverageQuantity!=0)||!ZeroProtectionReady(captured.Identity,out zero)||intent.ZeroProof==null||zero.PositionRevision!=intent.ZeroProof.PositionRevision||zero.ObservedAt!=intent.ZeroProof.ObservedAt||zero.ProofKind!=intent.ZeroProof.ProofKind||zero.Source!=intent.ZeroProof.Source))return ExecutionError.PositionChanged;return ExecutionError.None; }
        /// <summary>
        /// Clears only Verified, leaving observations and Conflict flags in place, and drops the
        /// matching flat-position evidence. Keys are gathered first because the dictionary cannot
        /// be modified while it is being enumerated. A foreign context, stale generation or
        /// unaccepted instrument returns false and changes nothing.
        /// </summary>
        public bool InvalidateObservedProtection(TradingContext context,long capturedGeneration,InstrumentKey? instrument=null){ lock(gate){ ThrowIfStopped();if(!context.Equals(transport.Context)||capturedGeneration!=generation||(instrument!=null&&!context.Accepts(instrument.Value)))return false;foreach(ObservedProtectionState s in observedProtection.Values)if(instrument==null||s.Observation.Identity.Target.Instrument.Equals(instrument.Value))s.Verified=false;List<PositionKey> remove=new List<PositionKey>();foreach(PositionKey key in zeroProtectionPositions.Keys)if(instrument==null||key.Instrument.Equals(instrument.Value))remove.Add(key);foreach(PositionKey key in remove)zeroProtectionPositions.Remove(key);return true; } }
        /// <summary>
        /// Emits one row per observation not proven removed, then managed views left unclaimed. An
        /// observation conflicts when it is flagged, when live managed evidence matches neither its
        /// coverage nor its order id, or when its slot has more than one active observation. It is
        /// executable only when the position is open and its quantity is covered, meaning entire
        /// coverage or an equal quantity. A managed view still unresolved while observations exist
        /// for its slot is left to those observation rows.
        /// </summary>
        public IReadOnlyList<CurrentPositionProtectionView> SnapshotCurrentProtection(){ lock(gate){ var current=new List<CurrentPositionProtectionView>();var currentManaged=new Dictionary<Tuple<PositionKey,PositionProtectionRole>,PositionProtectionView>();foreach(var v in SnapshotProtection())if(v.IsCurrent)currentManaged[Tuple.Create(v.Intent.Target,v.Intent.Role)]=v;var active=new Dictionary<Tuple<PositionKey,PositionProtectionRole>,int>();foreach(ObservedProtectionState s in observedProtection.Values)if(!s.Observation.Removed&&!ObservationRemovalProven(s.Observation.Identity)){var k=Tuple.Create(s.Observation.Identity.Target,s.Observation.Identity.Role);int c;active[k]=active.TryGetValue(k,out c)?c+1:1;}var yielded=new HashSet<Tuple<PositionKey,PositionProtectionRole>>();foreach(ObservedProtectionState s in observedProtection.Values){var o=s.Observation;var k=Tuple.Create(o.Identity.Target,o.Identity.Role);if(!ObservationRemovalProven(o.Identity)){PositionProtectionView managed;currentManaged.TryGetValue(k,out managed);var manageable=managed!=null&&((managed.Intent.ObservedProtection?.Identity.Equals(o.Identity)??false)||managed.Evidence!=null&&!managed.Evidence.Removed&&(o.Identity.Coverage==PositionProtectionCoverage.NativeWholePosition&&managed.Intent.Coverage==PositionProtectionCoverage.NativeWholePosition||o.Identity.NativeOrderId!=null&&o.Identity.NativeOrderId==managed.Evidence.NativeId));ProtectionOperation same;bool command=currentProtection.TryGetValue(k,out same)&&(same.InFlight||same.Record.Receipt!=null&&same.Record.Receipt.Status==ReceiptStatus.Rejected||same.Record.Receipt!=null&&same.Record.Receipt.Status==ReceiptStatus.Accepted&&same.Record.Evidence==null);bool conflict=s.Conflict||managed!=null&&!manageable&&managed.Evidence!=null&&!managed.Evidence.Removed||(active.TryGetValue(k,out var activeCount)&&activeCount>1);bool verified=!command&&ObservedProtectionReady(s);ExecutionPositionObservation position;bool executable=verified&&!conflict&&!o.Removed&&positions.TryGetValue(o.Identity.Target,out position)&&position.Quantity>0&&(o.Identity.Coverage==PositionProtectionCoverage.NativeWholePosition||position.Quantity==o.CoverageQuantity);if(manageable)yielded.Add(k);AuthoritativeZeroPositionEvidence zero;current.Add(new CurrentPositionProtectionView(o.Identity.Target,o.Identity.Role,manageable?managed:null,o,verified,conflict||command,executable,verified&&!conflict&&!o.Removed&&ZeroProtectionReady(o.Identity,out zero)));}}foreach(PositionProtectionView m in currentManaged.Values){var k=Tuple.Create(m.Intent.Target,m.Intent.Role);var unresolved=m.Status==PositionProtectionStatus.Unknown||(m.Status==PositionProtectionStatus.Pending||m.Status==PositionProtectionStatus.AwaitingCancellation)&&m.Evidence==null;if(!yielded.Contains(k)&&(!unresolved||!active.TryGetValue(k,out var count)||count<=0))current.Add(new CurrentPositionProtectionView(m.Intent.Target,m.Intent.Role,m,null,m.IdentityVerified,active.TryGetValue(k,out count)&&count>0&&m.ConfirmedProtected,m.ConfirmedProtected,false));}return current.AsReadOnly(); } }
        /// <summary>
        /// Returns the observation currently stored under the captured identity, which may be newer
        /// than the captured one. It returns null when nothing was captured or the stored entry is
        /// not ready.
        /// </summary>
        private ProtectionObservation PreviousObservedProtection(ProtectionOperation op){ ProtectionObservation captured=op.Record.Intent.ObservedProtection;ObservedProtectionState current;return captured!=null&&observedProtection.TryGetValue(captured.Identity,out current)&&ObservedProtectionReady(current)?current.Observation:null; }
        /// <summary>
        /// Only clears Verified on the captured identity's entry. Nothing happens when no
        /// observation was captured or none is stored.
        /// </summary>
        private void InvalidatePreviousObservedProtection(ProtectionOperation op){ ProtectionObservation captured=op.Record.Intent.ObservedProtection;ObservedProtectionState current;if(captured!=null&&observedProtection.TryGetValue(captured.Identity,out current))current.Verified=false; }
        /// <summary>
        /// True with no strategies. Otherwise every strategy must be idle and Cancelled or
        /// Completed. A pending command id must resolve to a settled ordinary operation or a
        /// settled protection operation, and an id found in neither map blocks settlement.
        /// </summary>
        private bool StrategyOwnerSettled(){ foreach(StrategyState state in strategies.Values){StrategyRecord s=state.Record;if(state.Busy||s.Phase!=StrategyPhase.Stopped&&s.Phase!=StrategyPhase.Completed)return false;Operation op;ProtectionOperation pop;if(s.PendingCommandId!=null&&(!operations.TryGetValue(s.PendingCommandId.Value,out op)||!OrdinaryOperationSettled(op))&&(!protectionOperations.TryGetValue(s.PendingCommandId.Value,out pop)||!ProtectionOperationSettled(pop)))return false;}return true; }
        /// <summary>
        /// Without a strategy journal nothing is restored. A null record, a foreign context or a
        /// duplicate id throws, and strategies added before that record stay in the map. Terminal
        /// records are kept as loaded. Others become CancelRequested if already cancelling or if
        /// their pending command was rejected, and Ambiguous otherwise. The rejection lookups read
        /// operations and protectionOperations, so a rejection only counts once those maps are
        /// populated.
        /// </summary>
        private void RestoreStrategies(){IExecutionStrategyJournal outcome=journal as IExecutionStrategyJournal;if(outcome==null)return;foreach(StrategyRecord s in outcome.LoadStrategies(transport.Context)){if(s==null||!s.Registration.Target.Context.Equals(transport.Context)||strategies.ContainsKey(s.Registration.StrategyId))throw new InvalidOperationException("Invalid strategy recovery.");StrategyState state=new StrategyState{Record=s,Tick=clock.MonotonicMilliseconds,Generation=s.ActivePosition?.Generation??s.Registration.Generation,EntryStopRequested=IsChaseEntryStop(s)};strategies.Add(s.Registration.StrategyId,state);if(s.Phase!=StrategyPhase.Stopped&&s.Phase!=StrategyPhase.Completed){Operation op;ProtectionOperation pop;bool settled=s.Phase==StrategyPhase.ReviewRequired||s.PendingCommandId!=null&&(operations.TryGetValue(s.PendingCommandId.Value,out op)&&op.Receipt!=null&&op.Receipt.Status==ReceiptStatus.Rejected||protectionOperations.TryGetValue(s.PendingCommandId.Value,out pop)&&pop.Record.Receipt!=null&&pop.Record.Receipt.Status==ReceiptStatus.Rejected);SaveStrategy(state,settled?StrategyPhase.ReviewRequired:StrategyPhase.Unknown,"Restart requires fresh evidence and explicit resume.",s.Action,s.PendingCommandId);}}}
        /// <summary>
        /// Revision+1 is checked, so overflow throws instead of wrapping. A null pending argument
        /// clears the pending command, but other null arguments keep the current values, so they
        /// cannot be cleared here. ActivationElapsed is set only on entering Active with a first
        /// position.
        /// </summary>
        private StrategyRecord CopyStrategy(StrategyRecord r,StrategyPhase phase,string reason,StrategyAction? action=null,OrderKey? pending=null,OrderKey? entry=null,long? elapsed=null,decimal? best=null,decimal? initialTake=null,decimal? stop=null,decimal? take=null,StrategyPositionEvidence position=null,NativeProtectionIdentity stopId=null,NativeProtectionIdentity takeId=null){ StrategyAction next=action.GetValueOrDefault();return new StrategyRecord(r.Registration,checked(r.Revision+1),phase,next,pending,entry??r.CurrentEntryTarget,elapsed??r.ElapsedMilliseconds,best??r.BestPrice,initialTake??r.InitialTakeProfit,stop??r.ExpectedStopLoss,take??r.ExpectedTakeProfit,r.ChaseBound,reason,position??r.ActivePosition,stopId??r.StopIdentity,takeId??r.TakeIdentity,phase==StrategyPhase.Active&&r.ActivePosition==null&&position!=null?(elapsed??r.ElapsedMilliseconds):r.ActivationElapsedMilliseconds); }
    }
}
