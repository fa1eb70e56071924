/*
 * Puts an execution kernel behind one lock and lets calls through only while the lifecycle is
 * Active and the caller's captured scope still has the current context and generation. Callers
 * capture a scope and supply preparation facts, positions and session permission. A Prepare method
 * then checks everything locally and returns a command or intent, and the matching Submit method
 * hands it to the kernel and tracks the resulting task. Subscribed event sources push events,
 * order inventories, account configuration, protection and strategy evidence into the kernel.
 * Recovery methods query the venue without holding the lock, then check the scope again under it
 * before reconciling. StopAndDrainAsync, or Dispose when nothing is in flight, detaches everything
 * and freezes a final view for Snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;

namespace Lynx.Trading.Application
{
    /// <summary>
    /// Every public member takes gate before it reads or changes local state or calls the kernel,
    /// so kernel calls never overlap across threads.
    /// </summary>
    public sealed class ExecutionApplication : IDisposable
    {
        /// <summary>
        /// Caps the commands projection. SubmitAsync refuses new command ids once this many are
        /// held, and entries are only ever added, so the cap counts every distinct command id seen
        /// during this instance's life.
        /// </summary>
        private const int MaxCommandProjection = 10000;
        private readonly IExecutionTransport transport;
        /// <summary>
        /// Captured once from the transport at construction. CanCleanReleaseManagedOwner compares
        /// against it, while the Context property reads the transport afresh on every call.
        /// </summary>
        private readonly TradingContext ownerContext;
        private readonly IExecutionEventSource source;
        private readonly IExecutionOrderInventorySource? inventorySource;
        private readonly IExecutionQuery query;
        private readonly IExecutionClock clock;
        /// <summary>
        /// Wraps the caller's optional observer so that each admission trace is forwarded once per
        /// command id and generation.
        /// </summary>
        private readonly InputObserver observer;
        private readonly ExecutionKernel kernel;
        private readonly object gate = new object();
        /// <summary>
        /// Highest inventory revision adopted per source name, compared ordinally. It is cleared on
        /// a generation change, so revisions from the new generation are not measured against old
        /// ones.
        /// </summary>
        private readonly Dictionary<string,long> inventoryRevisions=new Dictionary<string,long>(StringComparer.Ordinal);
        /// <summary>
        /// Local copy of the newest preparation facts per instrument, kept next to the kernel's
        /// copy. Entry preparation fails without an entry here, while amend preparation uses one
        /// only if present.
        /// </summary>
        private readonly Dictionary<InstrumentKey,PreparationFacts> facts=new Dictionary<InstrumentKey,PreparationFacts>();
        /// <summary>
        /// Projection of every known command for Snapshot, keyed by command id. It is seeded from
        /// the kernel at construction and topped up from it in BuildView.
        /// </summary>
        private readonly Dictionary<OrderKey,ExecutionCommand> commands=new Dictionary<OrderKey,ExecutionCommand>();
        /// <summary>
        /// Unfinished tasks registered by Track. StopAndDrainAsync waits on a copy of this set, and
        /// Dispose refuses to run while it is non-empty.
        /// </summary>
        private readonly HashSet<Task> pending=new HashSet<Task>();
        /// <summary>
        /// Linked into every recovery and discovery query so that draining can cancel them all at
        /// once. It is cancelled when a drain starts and disposed at release.
        /// </summary>
        private readonly CancellationTokenSource recoveryCancellation=new CancellationTokenSource();
        private long generation;
        /// <summary>
        /// With sessionPermission null and explicitPermissionRequired false, SessionAllowsWrite
        /// permits writes. Any update or invalidation sets the flag for good, after which a null
        /// permission blocks writes.
        /// </summary>
        private ExecutionSessionPermission? sessionPermission;
        private bool explicitPermissionRequired;
        private ExecutionApplicationLifecycle lifecycle;
        /// <summary>
        /// The one drain task. Repeat calls to StopAndDrainAsync return it instead of starting
        /// another.
        /// </summary>
        private Task? drain;
        /// <summary>
        /// Final view built at release. Snapshot returns it from then on instead of asking the
        /// disposed kernel.
        /// </summary>
        private ExecutionApplicationView? releasedView;
        /// <summary>
        /// Checks the required ports for null, then builds the kernel with the journal and clock.
        /// The query is handed to the kernel only if it also implements IPositionProtectionQuery;
        /// otherwise the kernel gets null.
        /// </summary>
        public ExecutionApplication(IExecutionTransport transport,IExecutionEventSource source,IExecutionQuery query, IExecutionJournal journal, IExecutionClock clock, long generation, IExecutionObserver? observer = null, IExecutionOrderInventorySource? inventorySource = null)
        { this.transport=transport??throw new ArgumentNullException(nameof(transport)); ownerContext=transport.Context; this.source=source??throw new ArgumentNullException(nameof(source)); this.query=query??throw new ArgumentNullException(nameof(query)); this.clock=clock??throw new ArgumentNullException(nameof(clock)); this.generation=generation; this.observer=new InputObserver(observer); this.inventorySource=inventorySource; kernel=new ExecutionKernel(transport, journal, clock, generation, this.observer, 10000, query as IPositionProtectionQuery);
            // If restoring or subscribing throws, the kernel is disposed and the exception is
            // rethrown, so no half-built instance holds it.
            try
            { foreach(ExecutionCommand command in kernel.SnapshotCommands()) commands.Add(command.Id,command);
                // Because && binds tighter than ||, a replace-entry amend record is handed back
                // when it stopped at BeforeDispatch, or when it reached TransportResult with a
                // receipt other than Accepted. Accepted results are skipped.
                if(transport is IExecutionEntryReplaceEvidence replaceEvidence)foreach(JournalRecord record in journal.Load(Context))
                    if(record.Command.Primitive==ExecutionPrimitive.AmendLimit&&record.Command.Amend!.Route==AmendRoute.NativeEntryReplace
                        &&(record.Checkpoint==JournalCheckpoint.Dispatching||record.Checkpoint==JournalCheckpoint.Completed&&record.Receipt!.Status!=ReceiptStatus.Accepted))
                        replaceEvidence.RestoreEntryReplaceRecord(record);
                // Only one paper guard runs. The ledger guard gets both the journal records and
                // the protection records, or an empty array when the journal keeps no protection.
                // Otherwise the execution guard checks the restored commands.
                if(transport is IPaperLedgerRecoveryGuard ledgerGuard)ledgerGuard.CheckRestoredJournal(journal.Load(Context),(journal as IPositionProtectionJournal)?.LoadProtection(Context)??Array.Empty<PositionProtectionRecord>());
                else if(transport is IPaperExecutionRecoveryGuard guard)guard.CheckRestoredCommands(kernel.SnapshotCommands());
                // Handlers are attached only after restoration has finished, so no live evidence
                // reaches the kernel before its restored state is complete. The same set is
                // detached on release.
                source.EventReceived+=OnEvent; if(inventorySource!=null)inventorySource.InventoryReceived+=OnInventory; SubscribeProtection(); SubscribeProtectionObservation(); SubscribeConfiguration(); SubscribeStrategies(); }
            catch{ kernel.Dispose(); throw; }
        }
        /// <summary>
        /// The scope is stamped with the current generation, so it goes stale at the next
        /// ChangeObservationGeneration. Instruments the context does not accept are rejected with
        /// ArgumentException.
        /// </summary>
        public CapturedExecutionScope Capture(InstrumentKey instrument) { lock(gate){ RequireActive(); if(!Context.Accepts(instrument))throw new ArgumentException("Foreign instrument."); return new CapturedExecutionScope(Context,instrument,generation); }}
        /// <summary>
        /// Example: a scope captured at generation 7 stops matching after a change to 8, and every
        /// scoped call then returns StaleGeneration, SessionChanged or false.
        /// </summary>
        private bool Current(CapturedExecutionScope scope) { return scope.IsValid&&scope.Context.Equals(Context)&&scope.Generation==generation; }
        /// <summary>
        /// The kernel always receives the value. The local copy is replaced only when the revision
        /// is not older: with revision 5 cached, 4 is ignored and 5 or 6 replaces it.
        /// </summary>
        public void UpdateFacts(PreparationFacts value){ lock(gate){RequireActive();kernel.UpdateFacts(value);if(!facts.TryGetValue(value.Instrument,out PreparationFacts? current)||value.Revision>=current.Revision)facts[value.Instrument]=value;}}
        /// <summary>
        /// The kernel changes first, so if it throws, local state is untouched. Afterwards the
        /// facts, the session permission and the inventory revisions are cleared, but
        /// explicitPermissionRequired stays set, so writes stay blocked until a new permission
        /// arrives.
        /// </summary>
        public void ChangeObservationGeneration(long next) { lock(gate){RequireActive();kernel.ChangeGeneration(next);generation=next;facts.Clear();sessionPermission=null;inventoryRevisions.Clear();}}
        /// <summary>
        /// The permission is stored locally only when the kernel accepts it. From then on a missing
        /// permission blocks writes.
        /// </summary>
        public bool UpdateSessionPermission(ExecutionSessionPermission value) { lock(gate){RequireActive(); if(!kernel.UpdateSessionPermission(value)) return false; sessionPermission=value; explicitPermissionRequired=true; return true;}}
        /// <summary>
        /// This is allowed while Draining, but returns false after release or when the context or
        /// generation no longer matches. Local state clears only after the kernel agrees.
        /// </summary>
        public bool InvalidateSessionPermission(TradingContext context,long capturedGeneration) { lock(gate){ if(lifecycle==ExecutionApplicationLifecycle.Released||!context.Equals(Context)||capturedGeneration!=generation) return false; if(!kernel.InvalidateSessionPermission(context,capturedGeneration)) return false; sessionPermission=null; explicitPermissionRequired=true; return true;} }
        /// <summary>
        /// Example: before any permission call this returns true. After InvalidateSessionPermission
        /// it returns false, and a stored permission answers for the current monotonic time.
        /// </summary>
        private bool SessionAllowsWrite() { return sessionPermission==null?!explicitPermissionRequired:sessionPermission.AllowsWrite(clock.MonotonicMilliseconds); }
        /// <summary>
        /// An instrument outside the context is refused. A null instrument clears every cached
        /// fact, otherwise only that instrument's fact is removed, and only after the kernel
        /// agrees.
        /// </summary>
        public bool InvalidateFacts(TradingContext context,long capturedGeneration,InstrumentKey? instrument = null) { lock(gate){ if(lifecycle==ExecutionApplicationLifecycle.Released||!context.Equals(Context)||capturedGeneration!=generation||instrument.HasValue&&!context.Accepts(instrument.Value)) return false; if(!kernel.InvalidateFacts(context,capturedGeneration,instrument)) return false; if(instrument==null) facts.Clear(); else facts.Remove(instrument.Value); return true;}}
        public bool TryGetFacts(CapturedExecutionScope scope,out PreparationFacts? value) { lock(gate){ value=null; return lifecycle==ExecutionApplicationLifecycle.Active&&Current(scope)&&facts.TryGetValue(scope.Instrument,out value);}}
        public bool UpdatePositions(ExecutionPositionSnapshot snapshot){ lock(gate){RequireActive();return kernel.UpdatePositions(snapshot);}}
        public bool InvalidatePositions(TradingContext context,long capturedGeneration,InstrumentKey? instrument = null){ lock(gate){if(lifecycle==ExecutionApplicationLifecycle.Released||!context.Equals(Context)||capturedGeneration!=generation)return false;return kernel.InvalidatePositions(context,capturedGeneration,instrument);}}
        /// <summary>
        /// The position key must belong to the scope's own context and instrument, so one captured
        /// scope cannot read another instrument's position.
        /// </summary>
        public bool TryGetPosition(CapturedExecutionScope scope,PositionKey target,out ExecutionPositionObservation? value){ lock(gate){value=null;return lifecycle==ExecutionApplicationLifecycle.Active&&Current(scope)&&target.IsValid&&target.Context.Equals(scope.Context)&&target.Instrument.Equals(scope.Instrument)&&kernel.TryGetPosition(target,out value);}}
        /// <summary>
        /// Runs its checks in a fixed order and returns the first failure. Unlike entries, a close
        /// needs an explicitly stored permission, and it is blocked by the kernel's close-specific
        /// account configuration test, not by any pending configuration.
        /// </summary>
        public LocalPreparationResult PrepareClose(CapturedExecutionScope scope,string intentId,PositionKey target,ExecutionPrimitive primitive,decimal fraction,decimal priceOrReference,long lifetimeMilliseconds)
        { lock(gate){ if(lifecycle!=ExecutionApplicationLifecycle.Active||!Current(scope))return Failure(ExecutionError.SessionChanged);
                if(kernel.AccountConfigurationBlocksClose(scope.Instrument)) return Failure(ExecutionError.Conflict);
                if(sessionPermission==null||!SessionAllowsWrite())return Failure(ExecutionError.NotReady);
                if(!target.IsValid||!target.Context.Equals(scope.Context)||!target.Instrument.Equals(scope.Instrument))return Failure(ExecutionError.InvalidPlan);
                // An intent id that OrderKey rejects becomes UnsupportedPreparation instead of an
                // exception. The admission trace is recorded only after a valid key exists.
                OrderKey id; try{id=new OrderKey(scope.Context,scope.Instrument,intentId);}catch(ArgumentException){return Failure(ExecutionError.InvalidPlan);}
                observer.Record(id,scope.Generation,ExecutionTraceStage.Input);
                if(lifetimeMilliseconds<=0)return Failure(ExecutionError.Expired);
                // Both a missing position and a zero quantity report InsufficientPosition.
                if(!kernel.TryGetPosition(target,out ExecutionPositionObservation? position)||position!.Quantity==0)return Failure(ExecutionError.PositionChanged);
                // The deadline uses checked arithmetic, so a monotonic time near long.MaxValue
                // overflows and is reported as UnsupportedPreparation. Capabilities may be null
                // and are passed through to ExecutionPreparation.
                try{ExecutionCapabilities? capabilities=transport.GetCapabilities(scope.Instrument);return new LocalPreparationResult(ExecutionPreparation.PrepareClose(id,scope.Generation,position,primitive,fraction,priceOrReference,clock.UtcNow.AddMilliseconds(lifetimeMilliseconds),clock.MonotonicMilliseconds,checked(clock.MonotonicMilliseconds+lifetimeMilliseconds),capabilities,observer),ExecutionError.None);}
                catch(NotSupportedException){return Failure(ExecutionError.Unsupported);}catch(ArgumentException){return Failure(ExecutionError.InvalidPlan);}catch(OverflowException){return Failure(ExecutionError.InvalidPlan);}catch(InvalidOperationException){return Failure(ExecutionError.NotReady);} }}
        public LocalPreparationResult PrepareLimit(CapturedExecutionScope scope,string intentId,PositionSide side,decimal quantity,decimal price,long lifetimeMilliseconds,TradingPositionMode expectedMode,ProtectionAttachment? protection=null,decimal marginHeadroom=1.05m,LimitExecutionPolicy limitExecutionPolicy=LimitExecutionPolicy.Gtc)
            => PrepareEntry(ExecutionPrimitive.Limit,scope,intentId,side,quantity,price,lifetimeMilliseconds,expectedMode,protection,marginHeadroom,limitExecutionPolicy);
        /// <summary>
        /// Market entries have no limit policy parameter, so PrepareEntry receives its Standard
        /// default.
        /// </summary>
        public LocalPreparationResult PrepareMarket(CapturedExecutionScope scope,string intentId,PositionSide side,decimal quantity,decimal referencePrice,long lifetimeMilliseconds,TradingPositionMode expectedMode,ProtectionAttachment? protection=null,decimal marginHeadroom=1.05m)
            => PrepareEntry(ExecutionPrimitive.Market,scope,intentId,side,quantity,referencePrice,lifetimeMilliseconds,expectedMode,protection,marginHeadroom);
        /// <summary>
        /// Shared entry path for limit and market orders. A null permission passes here as long as
        /// no permission call has happened, but entries are blocked while any account configuration
        /// is pending for the instrument.
        /// </summary>
        private LocalPreparationResult PrepareEntry(ExecutionPrimitive primitive,CapturedExecutionScope scope,string intentId,PositionSide side,decimal quantity,decimal price,long lifetimeMilliseconds,TradingPositionMode expectedMode,ProtectionAttachment? protection,decimal marginHeadroom,LimitExecutionPolicy limitExecutionPolicy=LimitExecutionPolicy.Gtc)
        { lock(gate){ if(lifecycle!=ExecutionApplicationLifecycle.Active||!Current(scope))return Failure(ExecutionError.SessionChanged);
                if(kernel.AccountConfigurationPending(scope.Instrument))return Failure(ExecutionError.Conflict);
                if(!SessionAllowsWrite())return Failure(ExecutionError.NotReady);
                OrderKey id; try{id=new OrderKey(scope.Context,scope.Instrument,intentId);}catch(ArgumentException){return Failure(ExecutionError.InvalidPlan);}
                observer.Record(id,scope.Generation,ExecutionTraceStage.Input);
                // Missing facts for the instrument report SessionPermissionUnavailable, the same
                // error as a missing permission.
                if(lifetimeMilliseconds<=0)return Failure(ExecutionError.Expired); if(!facts.TryGetValue(scope.Instrument,out PreparationFacts? prepared))return Failure(ExecutionError.NotReady);
                // The deadline is computed before the capability lookup, so overflow is reported
                // first. Capabilities must exist, must support the chosen primitive and the
                // requested protection, and PostOnly is accepted only for a Limit primitive on a
                // venue flagged PostOnlyLimit.
                try{long deadline=checked(clock.MonotonicMilliseconds+lifetimeMilliseconds);ExecutionCapabilities? capabilities=transport.GetCapabilities(scope.Instrument);if(capabilities==null)return Failure(ExecutionError.Unsupported);if((primitive==ExecutionPrimitive.Market?!capabilities.Market:!capabilities.Limit)||!capabilities.SupportsProtection(protection))return Failure(ExecutionError.Unsupported);if(limitExecutionPolicy==LimitExecutionPolicy.PostOnly&&(primitive!=ExecutionPrimitive.Limit||!capabilities.PostOnlyLimit))return Failure(ExecutionError.Unsupported);return new LocalPreparationResult(primitive==ExecutionPrimitive.Market?ExecutionPreparation.PrepareMarket(id,scope.Generation,side,quantity,price,clock.UtcNow.AddMilliseconds(lifetimeMilliseconds),prepared!,capabilities,clock.UtcNow,expectedMode,marginHeadroom,clock.MonotonicMilliseconds,deadline,protection,observer):ExecutionPreparation.PrepareLimit(id,scope.Generation,side,quantity,price,clock.UtcNow.AddMilliseconds(lifetimeMilliseconds),prepared!,capabilities,clock.UtcNow,expectedMode,marginHeadroom,clock.MonotonicMilliseconds,deadline,protection,observer,limitExecutionPolicy),ExecutionError.None);}
                catch(OverflowException){return Failure(ExecutionError.InvalidPlan);}catch(ArgumentException){return Failure(ExecutionError.InvalidPlan);}catch(InvalidOperationException){return Failure(ExecutionError.NotReady);} }}
        /// <summary>
        /// Cancels an order already known to the kernel. The captured view must come from the same
        /// context, instrument and generation as the scope, and the kernel's current view of that
        /// target is what gets cancelled.
        /// </summary>
        public LocalPreparationResult PrepareCancel(CapturedExecutionScope scope,string commandId,ExecutionOrderView capturedTarget,long lifetimeMilliseconds,ObservedOrderRole? expectedObservedRole = null)
        { lock(gate){ if(lifecycle!=ExecutionApplicationLifecycle.Active||!Current(scope))return Failure(ExecutionError.SessionChanged);
                if(!SessionAllowsWrite())return Failure(ExecutionError.NotReady);
                if(capturedTarget==null||!capturedTarget.Target.Context.Equals(scope.Context)||!capturedTarget.Target.Instrument.Equals(scope.Instrument)||capturedTarget.Generation!=scope.Generation)return Failure(ExecutionError.InvalidPlan);
                OrderKey id; try{id=new OrderKey(scope.Context,scope.Instrument,commandId);}catch(ArgumentException){return Failure(ExecutionError.InvalidPlan);}
                observer.Record(id,scope.Generation,ExecutionTraceStage.Input);
                if(lifetimeMilliseconds<=0)return Failure(ExecutionError.Expired);
                // Looks up the kernel's current view by target key. A target the kernel no longer
                // lists reports AmbiguousTarget, not TerminalTarget.
                ExecutionOrderView? live=null; foreach(ExecutionOrderView candidate in kernel.Snapshot())if(candidate.Target.Equals(capturedTarget.Target)){live=candidate;break;}
                if(live==null)return Failure(ExecutionError.Conflict);
                if(live.Terminal)return Failure(ExecutionError.TerminalTarget);
                // Any exception from the capability lookup, null capabilities, or Cancel not set
                // to true all report UnsupportedCapability.
                try{if(transport.GetCapabilities(scope.Instrument)?.Cancel!=true)return Failure(ExecutionError.Unsupported);}catch{return Failure(ExecutionError.Unsupported);}
                // Orders that were only observed need a verified identity, no pending recovery and
                // a stored permission. They also need either an Entry limit or market order with
                // no expected role, or an expected role equal to the live role. Example: an
                // observed stop cancelled with a null expected role is refused.
                if(live.Origin==ExecutionOrderOrigin.ExternalObserved&&!(live.IdentityVerified&&!live.RecoveryRequired&&sessionPermission!=null&&((live.Role==ObservedOrderRole.Entry&&(live.OrderKind==ObservedOrderKind.Limit||live.OrderKind==ObservedOrderKind.Market)&&expectedObservedRole==null)||expectedObservedRole==live.Role)))return Failure(ExecutionError.Conflict);
                // A cancel carries zero quantity and price, evidence revision 0 and no protection
                // or basis. It keeps the live side and the expected observed role, so the kernel
                // can match the response.
                try{ExecutionCommand command=new ExecutionCommand(id,live.Target,scope.Generation,ExecutionPrimitive.Cancel,live.Side,0m,0m,clock.UtcNow.AddMilliseconds(lifetimeMilliseconds),0,checked(clock.MonotonicMilliseconds+lifetimeMilliseconds),null,null,null,expectedObservedRole);
                observer.Record(id,scope.Generation,ExecutionTraceStage.Plan);
                return new LocalPreparationResult(command,ExecutionError.None);}catch(ArgumentException){return Failure(ExecutionError.InvalidPlan);}catch(OverflowException){return Failure(ExecutionError.InvalidPlan);} }}
        private static LocalPreparationResult Failure(ExecutionError error)=>new LocalPreparationResult(null,error);
        /// <summary>
        /// A move is an amend that keeps the captured known quantity. A null target passes quantity
        /// 0, and PrepareAmend then rejects the null target.
        /// </summary>
        public LocalPreparationResult PrepareMove(CapturedExecutionScope scope,string commandId,ExecutionOrderView target,decimal newPrice,long lifetimeMilliseconds,ObservedOrderRole? expectedRole = null,AmendRoute? route = null) => PrepareAmend(scope,commandId,target,target?.KnownQuantity??0m,newPrice,lifetimeMilliseconds,expectedRole,route);
        /// <summary>
        /// Unlike cancel, amend checks for a terminal target on the captured view before it looks
        /// up the live one, and it requires an explicitly stored permission.
        /// </summary>
        public LocalPreparationResult PrepareAmend(CapturedExecutionScope scope,string commandId,ExecutionOrderView target,decimal newTotalQuantity,decimal newPrice,long lifetimeMilliseconds,ObservedOrderRole? expectedRole = null,AmendRoute? route = null)
        { lock(gate){ if(lifecycle!=ExecutionApplicationLifecycle.Active||!Current(scope))return Failure(ExecutionError.SessionChanged);
                if(sessionPermission==null||!SessionAllowsWrite())return Failure(ExecutionError.NotReady);
                if(target==null||!target.Target.Context.Equals(scope.Context)||!target.Target.Instrument.Equals(scope.Instrument)||target.Generation!=scope.Generation)return Failure(ExecutionError.InvalidPlan);
                if(target.Terminal)return Failure(ExecutionError.TerminalTarget);if(lifetimeMilliseconds<=0)return Failure(ExecutionError.Expired);
                // Optimistic check: the live view must still have the captured native price,
                // quantity, native id, role and origin. Any drift reports AmbiguousTarget, so the
                // caller has to re-read before amending.
                try{OrderKey id=new OrderKey(scope.Context,scope.Instrument,commandId);observer.Record(id,scope.Generation,ExecutionTraceStage.Input);ExecutionOrderView? live=null;foreach(ExecutionOrderView view in kernel.Snapshot())if(view.Target.Equals(target.Target)){live=view;break;}if(live==null||live.NativePrice!=target.NativePrice||live.KnownQuantity!=target.KnownQuantity||live.NativeOrderId!=target.NativeOrderId||live.Role!=target.Role||live.Origin!=target.Origin)return Failure(ExecutionError.Conflict);
                    // Facts are optional here, and null is passed when none are cached. The route
                    // may be null on input; the route on the returned amendment decides the step
                    // below.
                    facts.TryGetValue(scope.Instrument,out PreparationFacts? prepared);ExecutionCommand command=LimitAmendPreparation.Prepare(id,scope.Generation,live,newTotalQuantity,newPrice,clock.UtcNow.AddMilliseconds(lifetimeMilliseconds),checked(clock.MonotonicMilliseconds+lifetimeMilliseconds),prepared,transport.GetCapabilities(scope.Instrument),clock.MonotonicMilliseconds,expectedRole,route,clock);
                    // A replace-entry amend also needs the kernel's eligibility. The amendment is
                    // rebuilt with the eligibility's original as its last field, and the deadline
                    // becomes the earlier of the two: for example, a command deadline of 5000 and
                    // an eligibility deadline of 3000 give 3000.
                    if(command.Amend!.Route==AmendRoute.NativeEntryReplace)
                    { if(!kernel.TryCaptureEntryReplaceEligibility(command,out EntryReplaceEligibility eligibility)) return Failure(ExecutionError.Unsupported);
                      LimitAmendment amend=command.Amend!;
                      LimitAmendment replace=new LimitAmendment(amend.Id,amend.OriginalTarget,amend.CancelCommandId,amend.ReplacementOrderId,amend.NativeOrderId,amend.Route,amend.Origin,amend.Kind,amend.Role,amend.OriginalQuantity,amend.OriginalPrice,amend.CapturedFilled,amend.DesiredTotalQuantity,amend.DesiredPrice,amend.SourceTimeFloor,eligibility.Original);
                      command=new ExecutionCommand(command.Id,command.Target,command.Generation,command.Primitive,command.Side,command.Quantity,command.Price,command.ExpiresAt,command.EvidenceRevision,Math.Min(command.DeadlineMilliseconds,eligibility.DeadlineMilliseconds),command.Protection,command.Basis,null,command.ExpectedObservedRole,replace,command.LimitExecutionPolicy);
                    }
                    observer.Record(id,scope.Generation,ExecutionTraceStage.Plan);return new LocalPreparationResult(command,ExecutionError.None);}
                catch(NotSupportedException){return Failure(ExecutionError.Unsupported);}catch(ArgumentException){return Failure(ExecutionError.InvalidPlan);}catch(OverflowException){return Failure(ExecutionError.InvalidPlan);}catch(InvalidOperationException){return Failure(ExecutionError.NotReady);} }}
        /// <summary>
        /// Reconciliation of amends and entry replaces is accepted only while Active, not during a
        /// drain.
        /// </summary>
        public bool ReconcileAmend(OrderKey commandId,ObservedOrderAdoption evidence) { lock(gate)return lifecycle==ExecutionApplicationLifecycle.Active&&kernel.ReconcileAmend(commandId,evidence); }
        public bool ReconcileEntryReplace(OrderKey commandId,AmendConfirmationRecord proof) { lock(gate)return lifecycle==ExecutionApplicationLifecycle.Active&&kernel.ReconcileEntryReplace(commandId,proof); }
        /// <summary>
        /// Answers without querying when it can. It returns Stopped when not Active and
        /// SessionChanged for a stale scope or a command from another instrument. It returns
        /// InvalidEvidence when the command is missing, is not a replace-entry amend, the transport
        /// keeps no replace evidence, or the kernel already holds the amend Accepted (an Accepted
        /// receipt still pending evidence is recovered).
        /// </summary>
        public Task<TargetedRecoveryResult> RecoverEntryReplaceAsync(CapturedExecutionScope scope,OrderKey commandId,CancellationToken cancellation=default)
        { ExecutionCommand? command=null; lock(gate){ if(lifecycle!=ExecutionApplicationLifecycle.Active)return Task.FromResult(new TargetedRecoveryResult(RecoveryOutcome.Stopped,0));if(!Current(scope)||!commandId.Context.Equals(scope.Context)||!commandId.Instrument.Equals(scope.Instrument))return Task.FromResult(new TargetedRecoveryResult(RecoveryOutcome.SessionChanged,0));foreach(ExecutionCommand candidate in kernel.SnapshotCommands())if(candidate.Id.Equals(commandId)){command=candidate;break;}
                if(command==null||command.Primitive!=ExecutionPrimitive.AmendLimit||command.Amend!.Route!=AmendRoute.NativeEntryReplace||!(transport is IExecutionEntryReplaceEvidence))return Task.FromResult(new TargetedRecoveryResult(RecoveryOutcome.InvalidEvidence,0));
                if(kernel.GetAmendStatus(command.Id)==AmendStatus.Accepted)return Task.FromResult(new TargetedRecoveryResult(RecoveryOutcome.InvalidEvidence,0));Task<TargetedRecoveryResult> task=RecoverEntryReplace(scope,command,cancellation);Track(task);return task;}}
        /// <summary>
        /// Any query failure, including cancellation by the caller or by a drain, becomes
        /// QueryFailed. After the await, lifecycle and scope are checked again under the lock,
        /// because either may have changed while the query ran. A null proof means NoEvidence.
        /// </summary>
        private async Task<TargetedRecoveryResult> RecoverEntryReplace(CapturedExecutionScope scope,ExecutionCommand command,CancellationToken cancellation)
        { using CancellationTokenSource linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation,recoveryCancellation.Token); AmendConfirmationRecord? proof; try{proof=await ((IExecutionEntryReplaceEvidence)transport).QueryEntryReplaceAsync(command,scope.Generation,linked.Token).ConfigureAwait(false);}catch{return new TargetedRecoveryResult(RecoveryOutcome.QueryFailed,0);} lock(gate){if(lifecycle!=ExecutionApplicationLifecycle.Active)return new TargetedRecoveryResult(RecoveryOutcome.Stopped,0);if(!Current(scope))return new TargetedRecoveryResult(RecoveryOutcome.SessionChanged,0);if(proof==null)return new TargetedRecoveryResult(RecoveryOutcome.NoEvidence,0);return new TargetedRecoveryResult(kernel.ReconcileEntryReplace(command.Id,proof)?RecoveryOutcome.Applied:RecoveryOutcome.InvalidEvidence,0);}}
        /// <summary>
        /// A null or foreign-context command throws before the lock is taken. When the kernel
        /// already holds a receipt for this id and the lifecycle is Active, the call goes straight
        /// to the kernel without generation checks and without tracking.
        /// </summary>
        public Task<DispatchReceipt> SubmitAsync(ExecutionCommand command,CancellationToken cancellation=default)
        { if(command==null||!command.Id.Context.Equals(Context))throw new ArgumentException("Foreign command."); lock(gate)
            { if(lifecycle==ExecutionApplicationLifecycle.Active&&kernel.TryGetReceipt(command.Id,out DispatchReceipt? cached))return kernel.SubmitAsync(command,cancellation);
                // Stale or closed submissions never reach the kernel. They get an already
                // completed receipt marked Accepted with the error StaleGeneration.
                if(lifecycle!=ExecutionApplicationLifecycle.Active||command.Generation!=generation)return Task.FromResult(new DispatchReceipt(command.Id,ReceiptStatus.NotSent,ExecutionError.SessionChanged));
                // Only a new command id counts against the projection cap. At 10000 entries a new
                // id gets a completed receipt with SessionPermissionUnavailable, while ids already
                // present are still submitted.
                if(!commands.ContainsKey(command.Id))
                { if(commands.Count>=MaxCommandProjection)return Task.FromResult(new DispatchReceipt(command.Id,ReceiptStatus.NotSent,ExecutionError.NotReady,"Application command projection capacity reached."));commands.Add(command.Id,command);}Task<DispatchReceipt> task=kernel.SubmitAsync(command,cancellation);Track(task);return task;}}
        /// <summary>
        /// Only unfinished tasks are tracked. HashSet.Add returning false stops a second
        /// continuation for the same task, and the continuation removes the task under the lock on
        /// the default scheduler once it finishes, whatever its outcome.
        /// </summary>
        private void Track(Task task){if(!task.IsCompleted&&pending.Add(task))task.ContinueWith(done=>{lock(gate)pending.Remove(done);},CancellationToken.None,TaskContinuationOptions.None,TaskScheduler.Default);}
        /// <summary>
        /// Events still reach the kernel while Draining, so results of in-flight dispatches are
        /// recorded. They are dropped only after release.
        /// </summary>
        private void OnEvent(ExecutionEvent value){lock(gate){if(lifecycle!=ExecutionApplicationLifecycle.Released)kernel.Apply(value);}}
        public AdoptionResult Adopt(ObservedOrderAdoption observation)
        { lock(gate)
            { return lifecycle==ExecutionApplicationLifecycle.Active?kernel.Adopt(observation):new AdoptionResult(AdoptionStatus.RejectedScope); }
        }
        /// <summary>
        /// Each inventory source must send strictly rising revisions. Example: after revision 3
        /// from a source, another 3 returns one AlreadyAdopted result and 4 is adopted. The
        /// revision is recorded before adoption, and the list holds one kernel result per order, so
        /// an empty inventory returns an empty list.
        /// </summary>
        public IReadOnlyList<AdoptionResult> AdoptInventory(ObservedOrderInventory? inventory)
        { lock(gate) { List<AdoptionResult> results=new List<AdoptionResult>(); if(inventory==null||lifecycle!=ExecutionApplicationLifecycle.Active||!inventory.Context.Equals(Context)||inventory.Generation!=generation){results.Add(new AdoptionResult(AdoptionStatus.RejectedScope));return results.AsReadOnly();} if(inventoryRevisions.TryGetValue(inventory.Source,out long latest)&&inventory.Revision<=latest){results.Add(new AdoptionResult(AdoptionStatus.IgnoredStale));return results.AsReadOnly();} inventoryRevisions[inventory.Source]=inventory.Revision; foreach(ObservedOrderAdoption observation in inventory.Orders) results.Add(kernel.Adopt(observation)); return results.AsReadOnly(); } }
        /// <summary>
        /// Context and generation go to the kernel unchecked here, and the kernel decides whether
        /// they match.
        /// </summary>
        public bool InvalidateAdoptions(TradingContext context,long capturedGeneration,InstrumentKey? instrument = null) { lock(gate)return lifecycle!=ExecutionApplicationLifecycle.Released&&kernel.InvalidateAdoptions(context,capturedGeneration,instrument); }
        /// <summary>
        /// Inventory pushed by the source takes the same path as a direct call, and its per-order
        /// results are discarded.
        /// </summary>
        private void OnInventory(ObservedOrderInventory inventory){AdoptInventory(inventory);}
        public void Tick(){lock(gate){if(lifecycle!=ExecutionApplicationLifecycle.Released)kernel.Tick();}}
        public ExecutionApplicationView Snapshot(){lock(gate)
                {return releasedView??BuildView();} }
        /// <summary>
        /// Commands the kernel holds but the projection lacks are added first, so the view lists
        /// every known command. Each entry carries its receipt, if any, and the kernel's amend
        /// status.
        /// </summary>
        private ExecutionApplicationView BuildView()
        { IReadOnlyList<ExecutionOrderView> live=kernel.Snapshot();List<ExecutionApplicationCommandView> views=new List<ExecutionApplicationCommandView>();foreach(ExecutionCommand recoveredCommand in kernel.SnapshotCommands())if(!commands.ContainsKey(recoveredCommand.Id))commands.Add(recoveredCommand.Id,recoveredCommand);foreach(ExecutionCommand command in commands.Values)
            { kernel.TryGetReceipt(command.Id,out DispatchReceipt? receipt);CancelProjectionStatus cancel=CancelProjectionStatus.None;
                // A cancel with no receipt is Unknown. Receipt status Unknown maps to
                // FlushUncertain, Rejected to RejectedAuthoritative, Accepted to
                // AcceptedPendingEvent, and any other status to Inactive.
                if(command.Primitive==ExecutionPrimitive.Cancel){cancel=receipt==null?CancelProjectionStatus.Requested:receipt.Status==ReceiptStatus.Unknown?CancelProjectionStatus.Unknown:receipt.Status==ReceiptStatus.Rejected?CancelProjectionStatus.Rejected:receipt.Status==ReceiptStatus.Accepted?CancelProjectionStatus.AcceptedPendingEvent:CancelProjectionStatus.NotSent;
                    // Only AcceptedPendingEvent and Unknown are raised to TerminalObserved when
                    // the live view of the same target is terminal. FlushUncertain and the other
                    // statuses stay as they are.
                    if(cancel==CancelProjectionStatus.AcceptedPendingEvent||cancel==CancelProjectionStatus.Requested)foreach(ExecutionOrderView view in live)if(view.Target.Equals(command.Target)&&view.Terminal){cancel=CancelProjectionStatus.TerminalObserved;break;}}
                // Every command view is stamped with the instance's current generation, not the
                // generation stored on the command.
                views.Add(new ExecutionApplicationCommandView(command,receipt,cancel,generation,kernel.GetAmendStatus(command.Id)));} return new ExecutionApplicationView(Context,generation,lifecycle,live,new ReadOnlyCollection<ExecutionApplicationCommandView>(views));}
        public bool TryGetReceipt(OrderKey commandId,out DispatchReceipt? receipt){lock(gate)
                {return kernel.TryGetReceipt(commandId,out receipt);} }
        /// <summary>
        /// Checks run in order: Stopped when not Active, SessionChanged when the scope is stale or
        /// the target is invalid or out of scope, and InvalidEvidence when an unknown command id is
        /// given but is invalid or from another instrument.
        /// </summary>
        public Task<TargetedRecoveryResult> RecoverOrderAsync(CapturedExecutionScope scope,OrderKey target,OrderKey? unknownCommandId=null,CancellationToken cancellation=default)
        { lock(gate)
            { if(lifecycle!=ExecutionApplicationLifecycle.Active)return Task.FromResult(new TargetedRecoveryResult(RecoveryOutcome.Stopped,0));if(!Current(scope)||!target.IsValid||!target.Context.Equals(scope.Context)||!target.Instrument.Equals(scope.Instrument))return Task.FromResult(new TargetedRecoveryResult(RecoveryOutcome.SessionChanged,0));if(unknownCommandId!=null&&(!unknownCommandId.Value.IsValid||!unknownCommandId.Value.Context.Equals(scope.Context)||!unknownCommandId.Value.Instrument.Equals(scope.Instrument)))return Task.FromResult(new TargetedRecoveryResult(RecoveryOutcome.InvalidEvidence,0));Task<TargetedRecoveryResult> task=Recover(scope,target,unknownCommandId,cancellation);Track(task);return task;} }
        /// <summary>
        /// Queries the venue for the target's events and applies them under the lock. Query
        /// exceptions, cancellation included, give QueryFailed with no events applied.
        /// </summary>
        private async Task<TargetedRecoveryResult> Recover(CapturedExecutionScope scope,OrderKey target,OrderKey? unknownCommandId,CancellationToken cancellation)
        { using CancellationTokenSource linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation,recoveryCancellation.Token); IReadOnlyList<ExecutionEvent> observations; try{ observations=await query.QueryOrderAsync(target,scope.Generation,linked.Token).ConfigureAwait(false);}catch{return new TargetedRecoveryResult(RecoveryOutcome.QueryFailed,0);}
            lock(gate)
            { if(lifecycle!=ExecutionApplicationLifecycle.Active)return new TargetedRecoveryResult(RecoveryOutcome.Stopped,0); if(!Current(scope))return new TargetedRecoveryResult(RecoveryOutcome.SessionChanged,0); if(observations==null||observations.Count==0)return new TargetedRecoveryResult(RecoveryOutcome.NoEvidence,0);foreach(ExecutionEvent value in observations)if(value==null||!value.Target.Equals(target)||value.Generation!=scope.Generation)return new TargetedRecoveryResult(RecoveryOutcome.InvalidEvidence,0);int applied=0; foreach(ExecutionEvent value in observations)
                { bool unknownResolved=false;if(unknownCommandId!=null&&kernel.TryGetReceipt(unknownCommandId.Value,out DispatchReceipt? receipt)&&receipt!.Status==ReceiptStatus.Unknown)
                    {bool exact=unknownCommandId.Value.Equals(target);ReceiptStatus? status=exact&&value.Kind==ExecutionEventKind.Rejected&&value.CumulativeFilled==0m?ReceiptStatus.Rejected:exact&&value.Kind!=ExecutionEventKind.Rejected?ReceiptStatus.Accepted:!exact&&value.Kind==ExecutionEventKind.Fill?ReceiptStatus.Accepted:null;
                    // A resolution counts as one applied event. InvalidOperationException from the
                    // kernel gives InvalidEvidence and any other exception gives QueryFailed, both
                    // with the count so far, and events applied earlier stay applied.
                    if(status.HasValue){try{kernel.ResolveUnknown(unknownCommandId.Value,new DispatchReceipt(unknownCommandId.Value,status.Value,ExecutionError.None,null,value.NativeOrderId),value);unknownResolved=true;applied++;}catch(InvalidOperationException){return new TargetedRecoveryResult(RecoveryOutcome.InvalidEvidence,applied);}catch{return new TargetedRecoveryResult(RecoveryOutcome.QueryFailed,applied);}}}
                    // An event that did not resolve the unknown command is reconciled normally and
                    // counted only if the kernel accepts it.
                    if(!unknownResolved&&kernel.Reconcile(value))applied++;
                }
                // Example: three valid events of which the kernel accepts one give Reconciled with
                // 1, and none accepted gives NoEvidence with 0.
                return new TargetedRecoveryResult(applied==0?RecoveryOutcome.NoEvidence:RecoveryOutcome.Applied,applied); }
        }
        /// <summary>
        /// Safe to call more than once: later calls return the same task, or a completed task once
        /// released.
        /// </summary>
        public Task StopAndDrainAsync()
        { Task[] snapshot;lock(gate)
            { if(drain!=null)return drain;if(lifecycle==ExecutionApplicationLifecycle.Released)return Task.CompletedTask;
                // Admission closes at once, so every Prepare and Submit fails from here on, and
                // the pending set is copied at this moment. The background task cancels the
                // recovery queries, waits for the copied tasks ignoring their faults, then
                // detaches handlers, disposes the kernel, marks the instance Released, freezes the
                // view and disposes the cancellation source, all under the lock.
                lifecycle=ExecutionApplicationLifecycle.Draining;kernel.StopAdmission();snapshot=new Task[pending.Count];pending.CopyTo(snapshot);drain=Task.Run(async()=>{recoveryCancellation.Cancel();try{await Task.WhenAll(snapshot).ConfigureAwait(false);}catch{}lock(gate){source.EventReceived-=OnEvent;if(inventorySource!=null)inventorySource.InventoryReceived-=OnInventory;UnsubscribeProtection();UnsubscribeProtectionObservation();UnsubscribeConfiguration();UnsubscribeStrategies();kernel.Dispose();lifecycle=ExecutionApplicationLifecycle.Released;releasedView=BuildView();recoveryCancellation.Dispose();}});return drain;} }
        /// <summary>
        /// Reports OwnerScopeChanged when the context differs from the one captured at construction
        /// or the generation has moved, and OwnerNotQuiesced until release. Only after those checks
        /// does the kernel decide.
        /// </summary>
        public bool CanCleanReleaseManagedOwner(TradingContext expectedContext,long expectedGeneration,out string? reason)
        { lock(gate)
            { if(!expectedContext.Equals(ownerContext)||expectedGeneration!=generation){reason="OwnerScopeChanged";return false;}if(lifecycle!=ExecutionApplicationLifecycle.Released){reason="OwnerNotQuiesced";return false;}return kernel.CanCleanReleaseManagedOwner(expectedContext,expectedGeneration,out reason);} }
        private void RequireActive(){if(lifecycle!=ExecutionApplicationLifecycle.Active)throw new InvalidOperationException("Application admission is closed.");}
        public TradingContext Context
        {
            get
            {
                return transport.Context;
            }
        }
        /// <summary>
        /// Does nothing after release. Completed tasks are pruned first. It then throws if a drain
        /// is running, any tracked task is unfinished, or the kernel has dispatches in flight;
        /// otherwise it performs the same teardown as the drain, synchronously.
        /// </summary>
        public void Dispose(){lock(gate)
            { if(lifecycle==ExecutionApplicationLifecycle.Released)return; pending.RemoveWhere(task=>task.IsCompleted); if(lifecycle==ExecutionApplicationLifecycle.Draining||pending.Count!=0||kernel.InFlightCount!=0)throw new InvalidOperationException("Await StopAndDrainAsync before release.");
                lifecycle=ExecutionApplicationLifecycle.Draining;kernel.StopAdmission();source.EventReceived-=OnEvent;if(inventorySource!=null)inventorySource.InventoryReceived-=OnInventory;UnsubscribeProtection();UnsubscribeProtectionObservation();UnsubscribeConfiguration();UnsubscribeStrategies();kernel.Dispose();lifecycle=ExecutionApplicationLifecycle.Released;releasedView=BuildView();recoveryCancellation.Dispose();
            } }
        /// <summary>
        /// Keeps its own lock apart from gate. Admission traces are forwarded once per command id
        /// and generation, remembering the newest 8192 keys in arrival order, so a key older than
        /// 8192 later admissions is forwarded again. Other stages always pass through, exceptions
        /// from the wrapped observer are swallowed, and without a wrapped observer nothing is
        /// recorded.
        /// </summary>
        private sealed class InputObserver:IExecutionObserver
        { private const int MaxTraceEntries=8192;private readonly IExecutionObserver? target;private readonly object gate=new object();private readonly HashSet<Tuple<OrderKey,long>> input=new HashSet<Tuple<OrderKey,long>>();private readonly Queue<Tuple<OrderKey,long>> retention=new Queue<Tuple<OrderKey,long>>();internal InputObserver(IExecutionObserver? target){this.target=target;}public void Record(OrderKey id,long generation,ExecutionTraceStage stage){if(target==null)return;lock(gate){if(stage==ExecutionTraceStage.Input){var key=Tuple.Create(id,generation);if(!input.Add(key))return;retention.Enqueue(key);if(retention.Count>MaxTraceEntries)input.Remove(retention.Dequeue());}try{target.Record(id,generation,stage);}catch{}}}}
        /// <summary>
        /// Configuration evidence is received only when the event source also implements the
        /// account configuration interface.
        /// </summary>
        private void SubscribeConfiguration()
        { if(source is IAccountConfigurationEventSource e)e.AccountConfigurationReceived+=OnConfiguration; }
        private void UnsubscribeConfiguration()
        { if(source is IAccountConfigurationEventSource e)e.AccountConfigurationReceived-=OnConfiguration; }
        /// <summary>
        /// Pushed configuration evidence takes the same path as a direct call, and the kernel's
        /// answer is discarded.
        /// </summary>
        private void OnConfiguration(AccountConfigurationEvidence e)
        { ReconcileAccountConfiguration(e); }
        /// <summary>
        /// Checks are ordered, and each failure returns a null intent with its error. A successful
        /// result holds an intent that SubmitAccountConfigurationAsync can send.
        /// </summary>
        public AccountConfigurationPreparationResult PrepareAccountConfiguration(CapturedExecutionScope scope,string commandId,PositionKey target,AccountConfigurationOperation operation,decimal? requestedLeverage,TradingMarginMode? requestedMarginMode,TradingPositionMode? requestedPositionMode,long lifetimeMilliseconds)
        { lock(gate)
            { if(lifecycle!=ExecutionApplicationLifecycle.Active||!Current(scope))return new AccountConfigurationPreparationResult(null,ExecutionError.SessionChanged);
                // Also rejects lifetimes of zero or less and operation values outside the enum,
                // before any transport check.
                if(!target.IsValid||!target.Context.Equals(scope.Context)||!target.Instrument.Equals(scope.Instrument)||lifetimeMilliseconds<=0||!Enum.IsDefined(typeof(AccountConfigurationOperation),operation))return new AccountConfigurationPreparationResult(null,ExecutionError.InvalidPlan);
                if(!(transport is IAccountConfigurationTransport port))return new AccountConfigurationPreparationResult(null,ExecutionError.Unsupported);
                // Needs write permission and a kernel position from the current generation whose
                // deadline has not passed. Any of these missing reports
                // SessionPermissionUnavailable.
                if(!SessionAllowsWrite()||!kernel.TryGetPosition(target,out ExecutionPositionObservation? position)||position!.Generation!=generation||position.DeadlineMilliseconds<=clock.MonotonicMilliseconds)return new AccountConfigurationPreparationResult(null,ExecutionError.NotReady);
                AccountConfigurationCapabilities? capabilities;
                // Leverage uses the base capability call. Other operations need the extra
                // operation-capabilities interface, and without it capabilities are null, which
                // reports UnsupportedCapability like any exception thrown here.
                try{capabilities=operation==AccountConfigurationOperation.SetLeverage?port.GetAccountConfigurationCapabilities(target,position.PositionMode):(port as IAccountConfigurationOperationCapabilities)?.GetAccountConfigurationCapabilities(target,position.PositionMode,operation);} catch{return new AccountConfigurationPreparationResult(null,ExecutionError.Unsupported);}
                if(capabilities==null||!capabilities.Supports(operation))return new AccountConfigurationPreparationResult(null,ExecutionError.Unsupported);
                // The returned capabilities must echo the same target, generation and position
                // mode and must not have expired. This stops a stale or mismatched answer from
                // backing the intent.
                if(!capabilities.Target.Equals(target)||capabilities.Generation!=generation||capabilities.PositionMode!=position.PositionMode||capabilities.DeadlineMilliseconds<=clock.MonotonicMilliseconds)return new AccountConfigurationPreparationResult(null,ExecutionError.NotReady);
                // A leverage change needs a requested value that the capabilities allow. The
                // margin and position mode fields are not checked here.
                if(operation==AccountConfigurationOperation.SetLeverage&&(requestedLeverage==null||!capabilities.AllowsLeverage(requestedLeverage.Value))) return new AccountConfigurationPreparationResult(null,ExecutionError.InvalidPlan);
                if(kernel.AccountConfigurationPending(scope.Instrument))return new AccountConfigurationPreparationResult(null,ExecutionError.Conflict);
                try{AccountConfigurationIntent intent=new AccountConfigurationIntent(new OrderKey(scope.Context,scope.Instrument,commandId),capabilities,position.Revision,checked(clock.MonotonicMilliseconds+lifetimeMilliseconds),clock.UtcNow,operation,requestedLeverage,requestedMarginMode,requestedPositionMode);
                    // Only non-leverage operations also go through the kernel's mutation
                    // admission, which can veto them with its own error.
                    if(operation!=AccountConfigurationOperation.SetLeverage){ExecutionError mutation=kernel.ConfigurationMutationAdmission(intent);if(mutation!=ExecutionError.None)return new AccountConfigurationPreparationResult(null,mutation);}
                    return new AccountConfigurationPreparationResult(intent,ExecutionError.None);}catch(ArgumentException){return new AccountConfigurationPreparationResult(null,ExecutionError.InvalidPlan);}catch(OverflowException){return new AccountConfigurationPreparationResult(null,ExecutionError.InvalidPlan);} } }
        /// <summary>
        /// A null intent throws. No scope or generation check is made here, only the lifecycle.
        /// </summary>
        public Task<DispatchReceipt> SubmitAccountConfigurationAsync(AccountConfigurationIntent intent,CancellationToken cancellation=default)
        { if(intent==null)throw new ArgumentNullException(nameof(intent));
            lock(gate)
            { if(lifecycle!=ExecutionApplicationLifecycle.Active)return Task.FromResult(new DispatchReceipt(intent.Id,ReceiptStatus.NotSent,ExecutionError.NotReady));
                // For an intent in this context, cached facts are dropped before dispatch: all
                // instruments for an account-scoped change, otherwise only the target instrument.
                // PrepareEntry therefore reports SessionPermissionUnavailable until new facts
                // arrive.
                if(intent.Id.Context.Equals(Context))
                    if(intent.Capabilities.Scope==AccountConfigurationScope.AccountGlobal)facts.Clear();else facts.Remove(intent.Target.Instrument);
                Task<DispatchReceipt> task=kernel.SubmitAccountConfigurationAsync(intent,cancellation);Track(task);return task; } }
        public bool ReconcileAccountConfiguration(AccountConfigurationEvidence evidence)
        { lock(gate)return lifecycle!=ExecutionApplicationLifecycle.Released&&kernel.ReconcileAccountConfiguration(evidence); }
        public IReadOnlyList<AccountConfigurationView> SnapshotAccountConfiguration()
        { lock(gate)return kernel.SnapshotAccountConfiguration(); }
        public bool InvalidateAccountConfiguration(TradingContext context,long capturedGeneration,InstrumentKey? instrument = null)
        { lock(gate)return lifecycle!=ExecutionApplicationLifecycle.Released&&kernel.InvalidateAccountConfiguration(context,capturedGeneration,instrument); }
        /// <summary>
        /// Returns false at once when not Active, when the scope is stale or foreign, when the
        /// query cannot read account configuration, or when the kernel has no intent to recover for
        /// this id.
        /// </summary>
        public Task<bool> RecoverAccountConfigurationAsync(CapturedExecutionScope scope,OrderKey commandId,CancellationToken cancellation=default)
        { lock(gate)
            { if(lifecycle!=ExecutionApplicationLifecycle.Active||!Current(scope)||!commandId.Context.Equals(scope.Context)||!commandId.Instrument.Equals(scope.Instrument)||!(query is IAccountConfigurationQuery))return Task.FromResult(false);
                AccountConfigurationIntent? intent=kernel.ConfigurationRecoveryIntent(commandId);if(intent==null)return Task.FromResult(false);Task<bool> task=RecoverConfiguration(scope,intent,cancellation);Track(task);return task; } }
        private async Task<bool> RecoverConfiguration(CapturedExecutionScope scope,AccountConfigurationIntent intent,CancellationToken cancellation)
        { using CancellationTokenSource linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation,recoveryCancellation.Token);
            // Taken before the query so that evidence observed earlier can be rejected. Example:
            // evidence observed 100 ms before this moment fails the ObservedAt check.
            DateTimeOffset started=clock.UtcNow;
            AccountConfigurationEvidence? evidence;
            try{evidence=await ((IAccountConfigurationQuery)query).QueryAccountConfigurationAsync(intent,scope.Generation,linked.Token).ConfigureAwait(false);}
            catch{lock(gate)if(lifecycle==ExecutionApplicationLifecycle.Active&&Current(scope))kernel.InvalidateAccountConfiguration(scope.Context,scope.Generation,scope.Instrument);return false;}
            // Cancellation noticed after the query returns false without invalidating anything.
            // Evidence that is null, from another generation, not from the execution transport,
            // observed before the query started, or refused by the kernel invalidates the
            // instrument's configuration.
            lock(gate){if(lifecycle!=ExecutionApplicationLifecycle.Active||!Current(scope)||linked.IsCancellationRequested)return false;if(evidence==null||evidence.Generation!=scope.Generation||evidence.Authority!=OrderEvidenceAuthority.AuthoritativeQuery||evidence.ObservedAt<started||!kernel.ReconcileAccountConfiguration(evidence)){kernel.InvalidateAccountConfiguration(scope.Context,scope.Generation,scope.Instrument);return false;}return true;} }
        private void SubscribeProtection()
        { if(source is IPositionProtectionEventSource e)e.ProtectionReceived+=OnProtection; }
        private void UnsubscribeProtection()
        { if(source is IPositionProtectionEventSource e)e.ProtectionReceived-=OnProtection; }
        /// <summary>
        /// Pushed protection evidence is kept only when non-null and from the current generation,
        /// and it is accepted while Draining.
        /// </summary>
        private void OnProtection(PositionProtectionEvidence evidence)
        { lock(gate)if(lifecycle!=ExecutionApplicationLifecycle.Released&&evidence!=null&&evidence.Generation==generation)kernel.ReconcileProtection(evidence); }
        /// <summary>
        /// Convenience overload that passes no exact native identity.
        /// </summary>
        public PositionProtectionPreparationResult PrepareProtection(CapturedExecutionScope scope,string commandId,PositionKey target,PositionProtectionRole role,PositionProtectionAction action,decimal? trigger,ProtectionTriggerBasis basis,long lifetimeMilliseconds) => PrepareProtection(scope,commandId,target,role,action,trigger,basis,lifetimeMilliseconds,null);
        /// <summary>
        /// Builds a stop or target protection intent for an open position. It combines the kernel's
        /// current protection view, any observed protection the kernel can capture, and the
        /// transport's protection capabilities, and refuses whenever these disagree.
        /// </summary>
        public PositionProtectionPreparationResult PrepareProtection(CapturedExecutionScope scope,string commandId,PositionKey target,PositionProtectionRole role,PositionProtectionAction action,decimal? trigger,ProtectionTriggerBasis basis,long lifetimeMilliseconds,NativeProtectionIdentity? exactIdentity)
        { lock(gate)
            { if(lifecycle!=ExecutionApplicationLifecycle.Active||!Current(scope))return new PositionProtectionPreparationResult(null,ExecutionError.SessionChanged);
                // Protection changes are blocked while any account configuration is pending for
                // the instrument.
                if(kernel.AccountConfigurationPending(scope.Instrument))return new PositionProtectionPreparationResult(null,ExecutionError.Conflict);
                // Cancel must carry no trigger, and every other action needs a trigger above zero:
                // for example Set with trigger 0 fails. Undefined role, action or basis values
                // also fail.
                if(!target.IsValid||!target.Context.Equals(scope.Context)||!target.Instrument.Equals(scope.Instrument)||lifetimeMilliseconds<=0||!Enum.IsDefined(typeof(PositionProtectionRole),role)||!Enum.IsDefined(typeof(PositionProtectionAction),action)||!Enum.IsDefined(typeof(ProtectionTriggerBasis),basis)||(action==PositionProtectionAction.Remove?trigger!=null:(trigger==null||trigger.Value<=0m)))return new PositionProtectionPreparationResult(null,ExecutionError.InvalidPlan);
                // Needs a stored permission that allows writing now. Without any permission calls,
                // SessionAllowsWrite would pass, but this check does not.
                if(sessionPermission==null||!sessionPermission.AllowsWrite(clock.MonotonicMilliseconds))return new PositionProtectionPreparationResult(null,ExecutionError.NotReady);
                if(!(transport is IPositionProtectionTransport port))return new PositionProtectionPreparationResult(null,ExecutionError.Unsupported);
                // The position must have quantity above zero, the current generation and an
                // unexpired deadline.
                if(!kernel.TryGetPosition(target,out ExecutionPositionObservation? position)||position!.Quantity<=0m||position.Generation!=generation||position.DeadlineMilliseconds<=clock.MonotonicMilliseconds)return new PositionProtectionPreparationResult(null,ExecutionError.NotReady);
                PositionProtectionCapabilities? capabilities;try{capabilities=port.GetProtectionCapabilities(scope.Instrument,role,position.PositionMode);}catch{return new PositionProtectionPreparationResult(null,ExecutionError.Unsupported);}
                if(capabilities==null||!capabilities.Supports(action,position.PositionMode,basis))return new PositionProtectionPreparationResult(null,ExecutionError.Unsupported);
                // Quantity and trigger must be whole multiples of the venue steps. Example:
                // quantity 0.3 with step 0.1 passes, but trigger 100.05 with tick 0.1 leaves 0.05
                // and fails.
                if(position.Quantity%capabilities.QuantityStep!=0m||(trigger!=null&&trigger.Value%capabilities.TriggerTick!=0m))return new PositionProtectionPreparationResult(null,ExecutionError.InvalidPlan);
                // When several current views match the target and role, the last one listed wins.
                PositionProtectionView? observedProtection=null;foreach(PositionProtectionView view in kernel.SnapshotProtection())if(view.IsCurrent&&view.Intent.Target.Equals(target)&&view.Intent.Role==role)observedProtection=view;
                ProtectionObservation? adoption=null;
                if(exactIdentity!=null&&(!exactIdentity.Target.Equals(target)||exactIdentity.Role!=role))return new PositionProtectionPreparationResult(null,ExecutionError.InvalidPlan);
                // Observed protection is captured when an exact identity is named, when no current
                // view exists, or when the kernel reports an observed candidate.
                if(exactIdentity!=null||observedProtection==null||kernel.HasObservedProtectionCandidate(target,role))
                { bool captured=kernel.TryCaptureObservedProtection(target,role,exactIdentity,out adoption,out _,out ExecutionError discoveryError);
                  if(!captured)
                    { if(action!=PositionProtectionAction.Set||discoveryError==ExecutionError.Conflict||exactIdentity!=null||kernel.HasObservedProtectionCandidate(target,role))return new PositionProtectionPreparationResult(null,discoveryError); }
                  // A captured order blocks Place as AmbiguousTarget, because something already
                  // exists. Other actions need its guarantee and coverage to match the
                  // capabilities, or they fail with UnsupportedCapability.
                  if(captured)
                  { if(action==PositionProtectionAction.Set||adoption!.Guarantee!=capabilities.Guarantee||adoption.Identity.Coverage!=capabilities.Coverage)return new PositionProtectionPreparationResult(null,action==PositionProtectionAction.Set?ExecutionError.Conflict:ExecutionError.Unsupported); }
                }
                // An uncertain view, and an observed but unverified view with nothing captured,
                // report Conflict.
                if(observedProtection!=null)
                { if(observedProtection.Status==PositionProtectionStatus.Unknown||(adoption==null&&observedProtection.Status==PositionProtectionStatus.Stale&&!observedProtection.IdentityVerified))
                    return new PositionProtectionPreparationResult(null,ExecutionError.Conflict); }
                // With nothing captured, Place is allowed only when there is no view, the view is
                // Absent, or it can be set after a gap. Set and Cancel need a verified view whose
                // evidence is not marked removed.
                if(adoption==null){if(action==PositionProtectionAction.Set?(observedProtection!=null&&observedProtection.Status!=PositionProtectionStatus.Removed&&!observedProtection.CanSetAfterGap):(observedProtection==null||!observedProtection.IdentityVerified||observedProtection.Evidence.Removed))return new PositionProtectionPreparationResult(null,ExecutionError.Conflict);}
                // The native id comes from the captured order, else from the observed evidence,
                // and is null for Place. The cancel-replace route derives two child keys by
                // appending ".cancel" and ".replace" to the command id, and coverage and filled
                // default to 0.
                try{OrderKey id=new OrderKey(scope.Context,scope.Instrument,commandId);
                    PositionProtectionIntent intent=new PositionProtectionIntent(id,target,generation,position.Revision,position.Quantity,position.PositionMode,role,action,trigger,basis,action!=PositionProtectionAction.Set?(adoption==null?observedProtection?.Evidence?.NativeId:adoption.Identity.NativeOrderId):null,checked(clock.MonotonicMilliseconds+lifetimeMilliseconds),clock.UtcNow,adoption?.SourceTime??observedProtection?.Evidence?.SourceTime,capabilities.TriggerTick,capabilities.QuantityStep,capabilities.RouteFor(action),capabilities.Coverage,capabilities.Guarantee,null,
                        capabilities.RouteFor(action)==PositionProtectionRoute.CancelReplace?new OrderKey(scope.Context,scope.Instrument,commandId+".cancel"):(OrderKey?)null,
                        capabilities.RouteFor(action)==PositionProtectionRoute.CancelReplace?new OrderKey(scope.Context,scope.Instrument,commandId+".replace"):(OrderKey?)null,
                        adoption?.CoverageQuantity??observedProtection?.Evidence?.CoverageQuantity??0m,adoption?.Filled??observedProtection?.Evidence?.Filled??0m,adoption?.Basis??observedProtection?.Evidence?.Basis,ProtectionCommandPurpose.ManagePosition,adoption,null);
                    // Both trace stages are recorded together, because preparation and admission
                    // happen in this single call.
                    observer.Record(id,generation,ExecutionTraceStage.Input);observer.Record(id,generation,ExecutionTraceStage.Plan);return new PositionProtectionPreparationResult(intent,ExecutionError.None);}
                catch(ArgumentException){return new PositionProtectionPreparationResult(null,ExecutionError.InvalidPlan);}
                catch(OverflowException){return new PositionProtectionPreparationResult(null,ExecutionError.InvalidPlan);} } }
        /// <summary>
        /// A null intent throws. When not Active the intent gets a completed receipt marked
        /// Accepted with SessionPermissionUnavailable and never reaches the kernel.
        /// </summary>
        public Task<DispatchReceipt> SubmitProtectionAsync(PositionProtectionIntent intent,CancellationToken cancellation=default)
        { if(intent==null)throw new ArgumentNullException(nameof(intent));lock(gate){if(lifecycle!=ExecutionApplicationLifecycle.Active)return Task.FromResult(new DispatchReceipt(intent.Id,ReceiptStatus.NotSent,ExecutionError.NotReady));Task<DispatchReceipt> task=kernel.SubmitProtectionAsync(intent,cancellation);Track(task);return task;} }
        public IReadOnlyList<PositionProtectionView> SnapshotProtection(){lock(gate)return kernel.SnapshotProtection();}
        public bool ReconcileProtection(PositionProtectionEvidence evidence){lock(gate)return lifecycle!=ExecutionApplicationLifecycle.Released&&kernel.ReconcileProtection(evidence);}
        public bool InvalidateProtection(TradingContext context,long capturedGeneration,InstrumentKey? instrument = null){lock(gate)return lifecycle!=ExecutionApplicationLifecycle.Released&&kernel.InvalidateProtection(context,capturedGeneration,instrument);}
        /// <summary>
        /// Returns false at once when not Active, when the scope is stale or foreign, when the
        /// query cannot read protection, or when the kernel has no recovery intent for this id.
        /// </summary>
        public Task<bool> RecoverProtectionAsync(CapturedExecutionScope scope,OrderKey commandId,CancellationToken cancellation=default)
        { lock(gate)
            { if(lifecycle!=ExecutionApplicationLifecycle.Active||!Current(scope)||!commandId.Context.Equals(scope.Context)||!commandId.Instrument.Equals(scope.Instrument)||!(query is IPositionProtectionQuery))return Task.FromResult(false);PositionProtectionIntent? intent=kernel.ProtectionRecoveryIntent(commandId);if(intent==null)return Task.FromResult(false);Task<bool> task=RecoverProtection(scope,intent,cancellation);Track(task);return task; } }
        /// <summary>
        /// Unlike configuration recovery, a failed or rejected query here invalidates nothing; it
        /// just returns false.
        /// </summary>
        private async Task<bool> RecoverProtection(CapturedExecutionScope scope,PositionProtectionIntent intent,CancellationToken cancellation)
        { using CancellationTokenSource linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation,recoveryCancellation.Token);
            DateTimeOffset queryStartedAt=clock.UtcNow;
            PositionProtectionEvidence? evidence; try{evidence=await ((IPositionProtectionQuery)query).QueryProtectionAsync(intent,scope.Generation,linked.Token).ConfigureAwait(false);}
            catch{return false;}
            // Succeeds only while Active, with the scope current and not cancelled, and with
            // evidence from the execution transport observed no earlier than the query start that
            // the kernel then accepts.
            lock(gate)return lifecycle==ExecutionApplicationLifecycle.Active&&Current(scope)&&!linked.IsCancellationRequested&&evidence!=null&&evidence.ObservedAt>=queryStartedAt&&evidence.Authority==OrderEvidenceAuthority.AuthoritativeQuery&&kernel.ReconcileProtection(evidence); }
        private void SubscribeProtectionObservation()
        { if(source is IPositionProtectionObservationSource e)e.ProtectionInventoryReceived+=OnProtectionInventory; }
        private void UnsubscribeProtectionObservation()
        { if(source is IPositionProtectionObservationSource e)e.ProtectionInventoryReceived-=OnProtectionInventory; }
        private void OnProtectionInventory(ProtectionObservationInventory inventory)
        { AdoptProtectionInventory(inventory); }
        /// <summary>
        /// Single observations are adopted only while Active; otherwise StaleGeneration is returned
        /// without calling the kernel.
        /// </summary>
        public ProtectionAdoptionStatus AdoptProtection(ProtectionObservation observation)
        { lock(gate)return lifecycle==ExecutionApplicationLifecycle.Active?kernel.AdoptProtection(observation):ProtectionAdoptionStatus.RejectedScope; }
        /// <summary>
        /// The whole inventory is validated before anything is applied: any null entry, foreign
        /// context or other generation rejects all of it. Once applied it returns true even if the
        /// kernel refused some entries, because per-item results are ignored.
        /// </summary>
        public bool AdoptProtectionInventory(ProtectionObservationInventory inventory)
        { lock(gate)
            { if(lifecycle!=ExecutionApplicationLifecycle.Active||inventory==null||!inventory.Context.Equals(Context)||inventory.Generation!=generation||inventory.Observations.Any(o=>o==null||!o.Identity.Target.Context.Equals(Context)||o.Generation!=generation)||inventory.ZeroPositions.Any(z=>z==null||!z.Target.Context.Equals(Context)||z.Generation!=generation))return false;foreach(ProtectionObservation observation in inventory.Observations)kernel.AdoptProtection(observation);foreach(AuthoritativeZeroPositionEvidence zero in inventory.ZeroPositions)kernel.ObserveZeroProtectionPosition(zero);return true; } }
        public bool ObserveZeroProtectionPosition(AuthoritativeZeroPositionEvidence proof)
        { lock(gate)return lifecycle==ExecutionApplicationLifecycle.Active&&kernel.ObserveZeroProtectionPosition(proof); }
        public bool InvalidateObservedProtection(TradingContext context,long capturedGeneration,InstrumentKey? instrument = null)
        { lock(gate)return lifecycle!=ExecutionApplicationLifecycle.Released&&kernel.InvalidateObservedProtection(context,capturedGeneration,instrument); }
        public IReadOnlyList<CurrentPositionProtectionView> SnapshotCurrentProtection(){lock(gate)return kernel.SnapshotCurrentProtection();}
        public IReadOnlyList<ProtectionObservation> SnapshotObservedProtection()
        { lock(gate)return kernel.SnapshotObservedProtection(); }
        /// <summary>
        /// Needs a kernel position from the current generation with an unexpired deadline. The read
        /// scope carries that position's mode, revision and deadline, and an ArgumentException
        /// while building it returns false.
        /// </summary>
        public Task<bool> DiscoverProtectionAsync(CapturedExecutionScope scope,PositionKey target,PositionProtectionRole? role=null,NativeProtectionIdentity? exactIdentity=null,CancellationToken cancellation=default)
        { lock(gate)
            { if(lifecycle!=ExecutionApplicationLifecycle.Active||!Current(scope)||!target.Context.Equals(scope.Context)||!target.Instrument.Equals(scope.Instrument)||!(query is IPositionProtectionDiscoveryQuery)||!kernel.TryGetPosition(target,out ExecutionPositionObservation? position)||position!.Generation!=generation||position.DeadlineMilliseconds<=clock.MonotonicMilliseconds)return Task.FromResult(false);
                PositionProtectionDiscoveryScope readScope;try{readScope=new PositionProtectionDiscoveryScope(target,position.PositionMode,generation,role,exactIdentity,position.Revision,position.DeadlineMilliseconds);}catch(ArgumentException){return Task.FromResult(false);}
                Task<bool> task=DiscoverProtection(scope,readScope,cancellation);Track(task);return task; } }
        /// <summary>
        /// Every failure after the query invalidates the instrument's observed protection, except
        /// cancellation noticed after the query, which just returns false.
        /// </summary>
        private async Task<bool> DiscoverProtection(CapturedExecutionScope scope,PositionProtectionDiscoveryScope readScope,CancellationToken cancellation)
        { using CancellationTokenSource linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation,recoveryCancellation.Token);
            DateTimeOffset started=clock.UtcNow;
            ProtectionObservationInventory? inventory;
            try{inventory=await ((IPositionProtectionDiscoveryQuery)query).QueryProtectionInventoryAsync(readScope,linked.Token).ConfigureAwait(false);}
            catch{lock(gate)if(lifecycle==ExecutionApplicationLifecycle.Active&&Current(scope))kernel.InvalidateObservedProtection(scope.Context,scope.Generation,scope.Instrument);return false;}
            lock(gate)
            { if(lifecycle!=ExecutionApplicationLifecycle.Active||!Current(scope)||linked.IsCancellationRequested)return false; if(inventory==null){kernel.InvalidateObservedProtection(scope.Context,scope.Generation,scope.Instrument);return false;} foreach(ProtectionObservation observation in inventory.Observations)if(observation==null||!observation.Identity.Target.Equals(readScope.Target)||observation.Identity.PositionMode!=readScope.PositionMode||(readScope.Role!=null&&observation.Identity.Role!=readScope.Role)||(readScope.ExactIdentity!=null&&!observation.Identity.Equals(readScope.ExactIdentity))||observation.Authority!=OrderEvidenceAuthority.AuthoritativeQuery||observation.ObservedAt<started){kernel.InvalidateObservedProtection(scope.Context,scope.Generation,scope.Instrument);return false;} foreach(AuthoritativeZeroPositionEvidence zero in inventory.ZeroPositions)if(zero==null||!zero.Target.Equals(readScope.Target)||zero.PositionMode!=readScope.PositionMode||zero.ObservedAt<started||zero.Authority!=OrderEvidenceAuthority.AuthoritativeQuery){kernel.InvalidateObservedProtection(scope.Context,scope.Generation,scope.Instrument);return false;} if(!inventory.Context.Equals(scope.Context)||inventory.Generation!=scope.Generation){kernel.InvalidateObservedProtection(scope.Context,scope.Generation,scope.Instrument);return false;} return AdoptProtectionInventory(inventory); }
        }
        /// <summary>
        /// Removes an observed protection order only while the kernel holds zero-position evidence
        /// for its target. The intent uses quantity 0, the zero evidence's position revision, the
        /// transport's remove route and the OrphanRemoval purpose.
        /// </summary>
        public PositionProtectionPreparationResult PrepareFlatOrphanRemoval(CapturedExecutionScope scope,string commandId,NativeProtectionIdentity identity,long lifetimeMilliseconds)
        { lock(gate)
            { if(lifecycle!=ExecutionApplicationLifecycle.Active||!Current(scope))return new PositionProtectionPreparationResult(null,ExecutionError.SessionChanged);
                if(kernel.AccountConfigurationPending(scope.Instrument))return new PositionProtectionPreparationResult(null,ExecutionError.Conflict);
                if(identity==null||!identity.Target.Context.Equals(scope.Context)||!identity.Target.Instrument.Equals(scope.Instrument)||lifetimeMilliseconds<=0)return new PositionProtectionPreparationResult(null,ExecutionError.InvalidPlan);
                if(sessionPermission==null||!sessionPermission.AllowsWrite(clock.MonotonicMilliseconds))return new PositionProtectionPreparationResult(null,ExecutionError.NotReady);
                // Capture must find the named order, and its error is returned unchanged when it
                // does not.
                if(!kernel.TryCaptureObservedProtection(identity.Target,identity.Role,identity,out ProtectionObservation? observation,out AuthoritativeZeroPositionEvidence? zero,out ExecutionError captureError))return new PositionProtectionPreparationResult(null,captureError);
                // Without zero-position evidence the position is not known to be empty, which is
                // reported as SessionPermissionUnavailable.
                if(zero==null)return new PositionProtectionPreparationResult(null,ExecutionError.NotReady);
                // Complete coverage is allowed only when the observed coverage quantity is zero.
                // Any other amount reports InsufficientPosition.
                if(identity.Coverage==PositionProtectionCoverage.NativeWholePosition&&observation!.CoverageQuantity!=0m)return new PositionProtectionPreparationResult(null,ExecutionError.PositionChanged);
                if(!(transport is IPositionProtectionTransport port))return new PositionProtectionPreparationResult(null,ExecutionError.Unsupported);
                PositionProtectionCapabilities? capabilities;try{capabilities=port.GetProtectionCapabilities(scope.Instrument,identity.Role,identity.PositionMode);}catch{return new PositionProtectionPreparationResult(null,ExecutionError.Unsupported);}
                // The observed order must have a basis, the capabilities must support Cancel for
                // its position mode and basis, and coverage and guarantee must match the
                // capabilities.
                if(capabilities==null||observation!.Basis==null||!capabilities.Supports(PositionProtectionAction.Remove,identity.PositionMode,observation.Basis.Value)||capabilities.Coverage!=identity.Coverage||capabilities.Guarantee!=observation.Guarantee)return new PositionProtectionPreparationResult(null,ExecutionError.Unsupported);
                try{OrderKey id=new OrderKey(scope.Context,scope.Instrument,commandId);PositionProtectionIntent intent=new PositionProtectionIntent(id,identity.Target,generation,zero.PositionRevision,0m,identity.PositionMode,identity.Role,PositionProtectionAction.Remove,null,observation.Basis.Value,identity.NativeOrderId,checked(clock.MonotonicMilliseconds+lifetimeMilliseconds),clock.UtcNow,observation.SourceTime,capabilities.TriggerTick,capabilities.QuantityStep,capabilities.RemoveRoute,capabilities.Coverage,capabilities.Guarantee,null,null,null,observation.CoverageQuantity,observation.Filled,observation.Basis,ProtectionCommandPurpose.RemoveFlatOrphan,observation,zero);
                    observer.Record(id,generation,ExecutionTraceStage.Input);observer.Record(id,generation,ExecutionTraceStage.Plan);return new PositionProtectionPreparationResult(intent,ExecutionError.None);}
                catch(ArgumentException){return new PositionProtectionPreparationResult(null,ExecutionError.InvalidPlan);}
                catch(OverflowException){return new PositionProtectionPreparationResult(null,ExecutionError.InvalidPlan);} } }
        /// <summary>
        /// Strategy evidence is received only when the event source also implements the strategy
        /// evidence interface.
        /// </summary>
        private void SubscribeStrategies()
        { if(source is IExecutionStrategyEvidenceSource e){e.StrategyPositionReceived+=OnStrategyPosition;e.StrategyEntryFillReceived+=OnStrategyFill;} }
        private void UnsubscribeStrategies()
        { if(source is IExecutionStrategyEvidenceSource e){e.StrategyPositionReceived-=OnStrategyPosition;e.StrategyEntryFillReceived-=OnStrategyFill;} }
        private void OnStrategyPosition(StrategyPositionEvidence e){ObserveStrategyPosition(e);}
        private void OnStrategyFill(StrategyEntryFillEvidence e){ObserveStrategyEntryFill(e);}
        /// <summary>
        /// Market evidence is accepted only while Active, while position and fill evidence below
        /// are still accepted during a drain.
        /// </summary>
        public bool ObserveStrategyMarket(StrategyMarketEvidence evidence){lock(gate)return lifecycle==ExecutionApplicationLifecycle.Active&&kernel.ObserveStrategyMarket(evidence);}
        public bool ObserveStrategyPosition(StrategyPositionEvidence evidence){lock(gate)return lifecycle!=ExecutionApplicationLifecycle.Released&&kernel.ObserveStrategyPosition(evidence);}
        public bool ObserveStrategyEntryFill(StrategyEntryFillEvidence evidence){lock(gate)return lifecycle!=ExecutionApplicationLifecycle.Released&&kernel.ObserveStrategyEntryFill(evidence);}
        public IReadOnlyList<StrategyView> SnapshotStrategies(){lock(gate)return kernel.SnapshotStrategies();}
        public bool InvalidateStrategies(TradingContext context,long capturedGeneration,InstrumentKey? instrument = null){lock(gate)return lifecycle!=ExecutionApplicationLifecycle.Released&&kernel.InvalidateStrategies(context,capturedGeneration,instrument);}
        /// <summary>
        /// Registers a non-Position strategy around an entry command and submits that entry. The
        /// command must be an entry with a basis, from the scope's context, instrument and
        /// generation.
        /// </summary>
        public Task<StrategyStepResult> StartEntryStrategyAsync(CapturedExecutionScope scope,string strategyId,ExecutionCommand entryCommand,StrategySettings settings,StrategyMarketEvidence? marketEvidence,CancellationToken cancellation=default)
        {
            lock(gate) { if(lifecycle!=ExecutionApplicationLifecycle.Active||!Current(scope))return Task.FromResult(new StrategyStepResult(null,ExecutionError.SessionChanged,null,null));if(entryCommand==null||settings==null||settings.Kind==StrategyKind.DynamicExit||!entryCommand.IsEntry||!entryCommand.Id.Context.Equals(scope.Context)||!entryCommand.Id.Instrument.Equals(scope.Instrument)||entryCommand.Generation!=scope.Generation||entryCommand.Basis==null)return Task.FromResult(new StrategyStepResult(null,ExecutionError.InvalidPlan,null,null));
                // Market evidence reaches the kernel before registration and stays there even if
                // registration fails. The strategy's position key uses the entry command's side
                // and the position mode from its basis.
                if(marketEvidence!=null)kernel.ObserveStrategyMarket(marketEvidence);StrategyRegistration registration;try{registration=new StrategyRegistration(strategyId,new PositionKey(scope.Context,scope.Instrument,entryCommand.Side),scope.Generation,entryCommand.Basis.PositionMode,settings,clock.UtcNow,entryCommand.Id);}catch(ArgumentException){return Task.FromResult(new StrategyStepResult(null,ExecutionError.InvalidPlan,null,null));}
                // A failed registration returns the kernel's own result. When the entry cannot
                // begin, the result is DuplicateCommand carrying the registered view.
                StrategyStepResult registered=kernel.RegisterStrategy(registration,entryCommand);if(registered.Error!=ExecutionError.None)return Task.FromResult(registered);if(!kernel.BeginStrategyEntry(registered.View!,entryCommand,marketEvidence))return Task.FromResult(new StrategyStepResult(registered.View,ExecutionError.JournalUnavailable,null,null));Task<StrategyStepResult> task=SubmitStrategyEntry(strategyId,entryCommand,cancellation);Track(task);return task; }}
        /// <summary>
        /// Goes through SubmitAsync, so the projection, stale-generation and cap checks apply. The
        /// strategy action is completed with whatever receipt comes back, without a lifecycle
        /// check.
        /// </summary>
        private async Task<StrategyStepResult> SubmitStrategyEntry(string id,ExecutionCommand entry,CancellationToken cancellation){DispatchReceipt receipt=await SubmitAsync(entry,cancellation).ConfigureAwait(false);lock(gate){kernel.CompleteStrategyAction(id,receipt);return new StrategyStepResult(FindStrategy(id),receipt.Error,entry.Id,receipt);}}
        /// <summary>
        /// Registers a Position strategy from position evidence without submitting anything. The
        /// evidence reaches the kernel first, and optional stop and target identities are recorded
        /// with the registration.
        /// </summary>
        public StrategyStepResult StartPositionStrategy(CapturedExecutionScope scope,string strategyId,StrategyPositionEvidence positionEvidence,StrategySettings settings,NativeProtectionIdentity? stopIdentity=null,NativeProtectionIdentity? takeIdentity=null) {lock(gate) { if(lifecycle!=ExecutionApplicationLifecycle.Active||!Current(scope))return new StrategyStepResult(null,ExecutionError.SessionChanged,null,null);if(positionEvidence==null||settings==null||settings.Kind!=StrategyKind.DynamicExit||!positionEvidence.Target.Context.Equals(scope.Context)||!positionEvidence.Target.Instrument.Equals(scope.Instrument))return new StrategyStepResult(null,ExecutionError.InvalidPlan,null,null);
                kernel.ObserveStrategyPosition(positionEvidence);try{return kernel.RegisterStrategy(new StrategyRegistration(strategyId,positionEvidence.Target,scope.Generation,positionEvidence.PositionMode,settings,clock.UtcNow,null,stopIdentity,takeIdentity,positionEvidence),null);}catch(ArgumentException){return new StrategyStepResult(null,ExecutionError.InvalidPlan,null,null);}} }
        /// <summary>
        /// Linear search by ordinal string equality. Returns null when no strategy has this id.
        /// </summary>
        private StrategyView? FindStrategy(string id){foreach(StrategyView view in kernel.SnapshotStrategies())if(view.StrategyId==id)return view;return null;}
        public StrategyStepResult EnablePositionExitPreset(CapturedExecutionScope scope,string strategyId,long expectedRevision,StrategyPositionEvidence positionEvidence,StrategyExitPreset preset,NativeProtectionIdentity? selectedIdentity)
        { lock(gate)
            { if(lifecycle!=ExecutionApplicationLifecycle.Active||!Current(scope))return new StrategyStepResult(null,ExecutionError.SessionChanged,null,null);
                return kernel.EnablePositionExitPreset(scope.Context,scope.Generation,scope.Instrument,strategyId,expectedRevision,positionEvidence,preset,selectedIdentity); } }
        /// <summary>
        /// The strategy is looked up before the lifecycle check, so the stale result can still
        /// carry its view.
        /// </summary>
        public StrategyStepResult RequestChaseStop(CapturedExecutionScope scope,string strategyId) { lock(gate){StrategyView? captured=FindStrategy(strategyId);if(lifecycle!=ExecutionApplicationLifecycle.Active||!Current(scope)||captured==null||!captured.Target.Context.Equals(scope.Context)||!captured.Target.Instrument.Equals(scope.Instrument))return new StrategyStepResult(captured,ExecutionError.SessionChanged,null,null);return kernel.RequestChaseStop(scope.Context,scope.Generation,strategyId);} }
        public Task<StrategyStepResult> StepStrategyAsync(CapturedExecutionScope scope,string strategyId,CancellationToken cancellation=default) => StepStrategy(scope,strategyId,false,cancellation);
        public Task<StrategyStepResult> StopStrategyAsync(CapturedExecutionScope scope,string strategyId,CancellationToken cancellation=default) => StepStrategy(scope,strategyId,true,cancellation);
        /// <summary>
        /// Asks the kernel for the next action, prepares it through the matching public Prepare
        /// method under the same lock, then submits it through a tracked task. C# locks are
        /// re-entrant, so the nested Prepare calls do not block.
        /// </summary>
        private Task<StrategyStepResult> StepStrategy(CapturedExecutionScope scope,string id,bool stop,CancellationToken cancellation)
        { lock(gate)
            { StrategyView? captured=FindStrategy(id);if(lifecycle!=ExecutionApplicationLifecycle.Active||!Current(scope)||captured==null||!captured.Target.Context.Equals(scope.Context)||!captured.Target.Instrument.Equals(scope.Instrument))return Task.FromResult(new StrategyStepResult(captured,ExecutionError.SessionChanged,null,null));
                StrategyDecision decision=kernel.PlanStrategyStep(id,stop);if(decision.Error!=ExecutionError.None||decision.Action==StrategyAction.None)return Task.FromResult(new StrategyStepResult(decision.View,decision.Error,null,null));
                // Each step gets a fresh id of "strategy." followed by 32 hex digits. The command
                // lifetime comes from the registered settings.
                string commandId="strategy."+Guid.NewGuid().ToString("N");long lifetime=captured.Record.Registration.Settings.CommandLifetimeMilliseconds;ExecutionCommand? command=null;PositionProtectionIntent? protection=null;ExecutionError prepared;
                // Arming a stop or target prepares a protection Set carrying the decision's price,
                // basis and identity. MoveEntry and CancelEntry act on the decision's entry view,
                // and every other action closes the whole position at market with fraction 1.
                if(decision.Action==StrategyAction.TrailStop||decision.Action==StrategyAction.DecayTake){PositionProtectionPreparationResult protect=PrepareProtection(scope,commandId,captured.Target,decision.Action==StrategyAction.TrailStop?PositionProtectionRole.StopLoss:PositionProtectionRole.TakeProfit,PositionProtectionAction.Change,decision.Price,decision.Basis,lifetime,decision.Identity);protection=protect.Intent;prepared=protect.Error;}
                else if(decision.Action==StrategyAction.Reprice){LocalPreparationResult p=PrepareMove(scope,commandId,decision.Entry!,decision.Price,lifetime);command=p.Command;prepared=p.Error;}
                else if(decision.Action==StrategyAction.StopEntry){LocalPreparationResult p=PrepareCancel(scope,commandId,decision.Entry!,lifetime);command=p.Command;prepared=p.Error;}
                else{LocalPreparationResult p=PrepareClose(scope,commandId,captured.Target,ExecutionPrimitive.CloseMarket,1m,decision.Price,lifetime);command=p.Command;prepared=p.Error;}
                if(prepared!=ExecutionError.None)return Task.FromResult(new StrategyStepResult(FindStrategy(id),prepared,null,null));
                // The kernel tracks the action under the protection id when there is one,
                // otherwise under the command id. If it refuses, the result is DuplicateCommand.
                OrderKey commandKey=(protection?.Id??command!.Id);if(!kernel.BeginStrategyAction(decision,commandKey,command,protection))return Task.FromResult(new StrategyStepResult(FindStrategy(id),ExecutionError.JournalUnavailable,null,null));
                Task<StrategyStepResult> task=SubmitStrategyPrimitive(id,command,protection,cancellation);Track(task);return task; } }
        /// <summary>
        /// Protection goes through SubmitProtectionAsync and commands through SubmitAsync. The
        /// strategy action is completed with the receipt, and the result echoes its command id.
        /// </summary>
        private async Task<StrategyStepResult> SubmitStrategyPrimitive(string id,ExecutionCommand? command,PositionProtectionIntent? protection,CancellationToken cancellation){DispatchReceipt receipt=protection!=null?await SubmitProtectionAsync(protection,cancellation).ConfigureAwait(false):await SubmitAsync(command!,cancellation).ConfigureAwait(false);lock(gate){kernel.CompleteStrategyAction(id,receipt);return new StrategyStepResult(FindStrategy(id),receipt.Error,receipt.CommandId,receipt);}}
        /// <summary>
        /// Only the instrument is compared with the scope here, not the context.
        /// </summary>
        public StrategyStepResult ResumeStrategy(CapturedExecutionScope scope,string strategyId) { lock(gate){StrategyView? captured=FindStrategy(strategyId);if(lifecycle!=ExecutionApplicationLifecycle.Active||!Current(scope)||captured==null||!captured.Target.Instrument.Equals(scope.Instrument))return new StrategyStepResult(captured,ExecutionError.SessionChanged,null,null);return kernel.ResumeStrategy(strategyId);} }
        /// <summary>
        /// Returns false at once when not Active, when the scope is stale, when the strategy is
        /// missing or on another instrument, or when the query cannot read strategy evidence.
        /// </summary>
        public Task<bool> RecoverStrategyAsync(CapturedExecutionScope scope,string strategyId,CancellationToken cancellation=default){lock(gate){StrategyView? view=FindStrategy(strategyId);if(lifecycle!=ExecutionApplicationLifecycle.Active||!Current(scope)||view==null||!view.Target.Instrument.Equals(scope.Instrument)||!(query is IExecutionStrategyQuery))return Task.FromResult(false);Task<bool> task=RecoverStrategy(scope,view,cancellation);Track(task);return task;}}
        private async Task<bool> RecoverStrategy(CapturedExecutionScope scope,StrategyView view,CancellationToken cancellation)
        { using CancellationTokenSource linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation,recoveryCancellation.Token);
            try{IExecutionStrategyQuery port=(IExecutionStrategyQuery)query;
            StrategyPositionEvidence? position=await port.QueryStrategyPositionAsync(view.Target,scope.Generation,linked.Token).ConfigureAwait(false);
                // The entry fill is queried only when the strategy has a current entry target, and
                // only after the position query.
                StrategyEntryFillEvidence? fill=view.Record.CurrentEntryTarget==null?null:await port.QueryStrategyEntryFillAsync(view.Record.CurrentEntryTarget.Value,view.Target,scope.Generation,linked.Token).ConfigureAwait(false);
                // The non-short-circuit | makes sure the fill is applied even when the position
                // was adopted. Example: position adopted and fill refused gives true.
                lock(gate){if(lifecycle!=ExecutionApplicationLifecycle.Active||!Current(scope))return false;bool adopted=position!=null&&kernel.ObserveStrategyPosition(position);return(fill!=null&&kernel.ObserveStrategyEntryFill(fill))|adopted;}}
            catch{return false;}
        }
    }
}
