using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Lynx.ChartData.Canonical;
using Lynx.ChartData.Contracts;
using Lynx.Trading;
using Lynx.TradingAdapters.Bybit;
using Lynx.TradingAdapters.BingX;
using Lynx.TradingAdapters.Native;
using Lynx.Trading.Contracts;
using Lynx.Trading.Application;
using Lynx.Trading.Execution;
using Lynx.Trading.Persistence;

namespace TickTerminalBench
{
    /// <summary>
    /// Callers may use it from several threads: every state change and every preparation or
    /// submission enters the gate. Background methods await transport calls outside the gate and
    /// take it again before they touch shared state.
    /// </summary>
    public sealed class TerminalExecutionLane
    {
        /// <summary>
        /// Single monitor for all lane state and for calls into the application. It is re-entrant,
        /// so methods that already hold it can call PrepareClose, GetStrategyPosition or
        /// HasCurrentSessionPermission.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Readiness source for facts, positions and order inventory. Its context and generation
        /// must match the transport and the lane's generation, or the constructor throws.
        /// </summary>
        private readonly ITerminalExecutionReadiness warm;
        private readonly IExecutionTransport transport;
        /// <summary>
        /// Set only when the transport also publishes its own order inventory. OnNativeTerms is
        /// subscribed to it in the constructor and removed in StopAndDrainAsync.
        /// </summary>
        private readonly IExecutionOrderInventorySource nativeTermsSource;
        /// <summary>
        /// Normalized exchange terms bound to in-flight non-entry-replace amend commands, keyed by
        /// command id. OnNativeTerms fills it, and Tick either reconciles each entry against its
        /// command or drops it once the amend status is final.
        /// </summary>
        private readonly Dictionary<OrderKey, ObservedOrderAdoption> earlyAmendTerms =
            new Dictionary<OrderKey, ObservedOrderAdoption>();
        /// <summary>
        /// Insertion-ordered keys of earlyAmendTerms. When more than 128 have been added, the
        /// oldest key is evicted from the map, which keeps its size bounded.
        /// </summary>
        private readonly Queue<OrderKey> earlyTermsRetention = new Queue<OrderKey>();
        /// <summary>
        /// Processes completed transport events. It runs outside the gate, before application.Tick
        /// and before external recovery chooses its candidates.
        /// </summary>
        private readonly Action drainEvents;
        private readonly Lynx.Trading.Application.ExecutionApplication application;
        private readonly IExecutionClock clock;
        /// <summary>
        /// Per original limit entry on the two budgeted exchanges: the notional and quantity the
        /// entry may never exceed through later moves, quantity edits or amend submissions.
        /// </summary>
        private readonly Dictionary<OrderKey, EntryMoveBudget> entryMoveBudgets =
            new Dictionary<OrderKey, EntryMoveBudget>();
        /// <summary>
        /// Optional callback that hands observed-order terms to the host, unless the transport
        /// already knows a native client order id for that order.
        /// </summary>
        private readonly Action<OrderKey, ObservedOrderAdoption> restoreObserved;
        /// <summary>
        /// In-flight protection recoveries by command id. A second request for the same id gets the
        /// running task instead of starting another.
        /// </summary>
        private readonly Dictionary<OrderKey, Task<bool>> protectionRecoveries =
            new Dictionary<OrderKey, Task<bool>>();
        /// <summary>
        /// In-flight protection discoveries by position, using the same removal-by-identity pattern
        /// as the other recovery maps.
        /// </summary>
        private readonly Dictionary<PositionKey, Task<bool>> protectionDiscoveries =
            new Dictionary<PositionKey, Task<bool>>();
        /// <summary>
        /// In-flight account configuration recoveries by command id. An entry is removed only by
        /// its own task's continuation.
        /// </summary>
        private readonly Dictionary<OrderKey, Task<bool>> configurationRecoveries =
            new Dictionary<OrderKey, Task<bool>>();
        /// <summary>
        /// At most one pending full close per instrument. While an entry is present, every new
        /// entry, entry move or chase resume for that instrument throws.
        /// </summary>
        private readonly Dictionary<InstrumentKey, FullCloseEntryStop> fullCloseStops =
            new Dictionary<InstrumentKey, FullCloseEntryStop>();
        /// <summary>
        /// Last permission the application accepted. It is cleared by InvalidateSessionPermission,
        /// and HasCurrentSessionPermission checks that it still allows writes.
        /// </summary>
        private ExecutionSessionPermission permission;
        /// <summary>
        /// Set once by StopAndDrainAsync and never reset. It is volatile because
        /// HasCurrentInventory and RefeedStrategyEvidence read it without taking the gate.
        /// </summary>
        private volatile bool stopping;
        /// <summary>
        /// Trace buffer behind ExportTrace; null when an observer that is not a trace buffer was
        /// supplied.
        /// </summary>
        private readonly ExecutionTraceBuffer diagnosticTrace;
        /// <summary>
        /// Expiry time on the monotonic clock for each instrument whose account modes were asked
        /// for. It is capped at 64 live entries and read by RefreshConfigurationInBackgroundAsync.
        /// </summary>
        private readonly Dictionary<InstrumentKey, long> configurationObservationDemand =
            new Dictionary<InstrumentKey, long>();
        /// <summary>
        /// Round-robin cursor: the last order that external recovery tried. The next pass starts
        /// just after it.
        /// </summary>
        private OrderKey? lastExternalRecoveryTarget;
        /// <summary>
        /// Expiry time on the monotonic clock for each observed ordinary limit that asked to be
        /// re-queried. It is capped at 64 live entries.
        /// </summary>
        private readonly Dictionary<OrderKey, long> ordinaryLimitDemand =
            new Dictionary<OrderKey, long>();
        /// <summary>
        /// Round-robin cursor over ordinary limits that were asked for, used by
        /// AppendOrdinaryTargets.
        /// </summary>
        private OrderKey? lastOrdinaryLimitTarget;
        /// <summary>
        /// Round-robin cursor over observed orders with a pending external atomic amend.
        /// </summary>
        private OrderKey? lastPendingOrdinaryLimitTarget;
        /// <summary>
        /// Round-robin cursor over unresolved global account configuration intents.
        /// </summary>
        private OrderKey? lastGlobalConfigurationRecovery;
        /// <summary>
        /// Callers already hold the gate. The check only tests whether a full-close stop is
        /// registered for the instrument, whatever state that stop is in.
        /// </summary>
        private void CheckFullCloseEntrySuppression(InstrumentKey instrument)
        {
            if (fullCloseStops.ContainsKey(instrument)) throw new InvalidOperationException(
                "Original full-close action is pending; new entries are suppressed.");
        }
        /// <summary>
        /// Registers the full-close stop under the gate and starts cancelling captured entries and
        /// chase strategies in the background. It returns Settled, which only Tick completes, once
        /// the barrier reports that the entries have settled, or which faults on timeout, loss of
        /// authority or drain.
        /// </summary>
        internal Task<FullCloseEntryStop> StopEntriesForFullCloseAsync(
            InstrumentKey instrument,
            IEnumerable<NativeDealEvidence> baselineProofs = null)
        {
            // The caller's proof sequence is turned into an array once, before the lock, so the
            // checks below use a fixed copy.
            NativeDealEvidence[] baseline = baselineProofs == null ? null :
                baselineProofs.ToArray();
            FullCloseEntryStop stop;
            lock (gate)
            {
                CheckScope(Context, instrument);
                CheckFullCloseEntrySuppression(instrument);
                if (!HasCurrentSessionPermission) throw new InvalidOperationException(
                    "Original trading authorization is unavailable.");
                // Without a position observation the baseline counts as unproven, and both sides
                // are read as flat from an empty map.
                bool baselineReady = warm.TryGetPositionObservation(instrument,
                    out var initialFacts, out var initialPositions);
                if (!baselineReady) initialPositions = new Dictionary<PositionKey, decimal>();
                var initial = Snapshot();
                // The barrier captures the current order and strategy snapshots for this context,
                // instrument and generation. Entries listed in the barrier are the ones cancelled
                // and later checked for settlement.
                var capture = new ContractFullCloseBarrier(Context, instrument, Generation, initial, SnapshotStrategies());
                foreach (PositionSide side in new[] { PositionSide.Long, PositionSide.Short })
                {
                    var position = new PositionKey(Context, instrument, side);
                    // A side missing from the observation counts as zero. Example: only Long 3
                    // observed, so Short is 0.
                    decimal quantity = initialPositions.TryGetValue(position, out var amount) ? amount : 0m;
                    if (baselineReady)
                    {
                        // When the observed side is smaller than the summed fills of its captured
                        // entries, the fills alone do not account for the position, so extra proof
                        // is needed. Example: captured Long entries filled 2 and 3 (sum 5) with an
                        // observed Long of 4 falls into this branch.
                        if (quantity < capture.Entries.Where(order => order.Side == side).Sum(order => order.Filled))
                        {
                            var binding = (transport as IExecutionStrategyEvidenceSource)?
                                .GetCachedStrategyPosition(position, Generation);
                            // The cached strategy binding must name this position and generation,
                            // match the observed position revision, mode and quantity, and be
                            // unexpired. A null binding makes scoped false.
                            bool scoped = binding?.Target.Equals(position) == true
                                && binding.Generation == Generation
                                && binding.PositionRevision == initialFacts.Positions.Revision
                                && binding.PositionMode == initialFacts.PositionMode
                                && binding.Quantity == quantity
                                && binding.DeadlineMilliseconds > clock.MonotonicMilliseconds;
                            // The check on scoped comes first, so binding is never dereferenced
                            // while null. If either test fails, the whole baseline becomes
                            // unproven, but the stop is still registered.
                            if (!scoped || !capture.HasAdmittedBaselineProof(position, initialFacts.PositionMode,
                                binding.NativePositionBinding, quantity, initial, baseline,
                                clock.MonotonicMilliseconds)) baselineReady = false;
                        }
                    }
                }
                // InitialFacts is kept only when the baseline is proven; a null value later makes
                // AwaitFullClosePositionsAsync refuse. A fresh snapshot supplies the reducing
                // orders' starting fills, and the deadline is 10000 ms after now on the monotonic
                // clock.
                stop = new FullCloseEntryStop(capture, baselineReady ? initialFacts : null,
                    initialPositions, Snapshot().Orders,
                    clock.MonotonicMilliseconds + 10000L);
                // Cannot collide, because CheckFullCloseEntrySuppression above has already thrown
                // for an existing stop. From here on, new entries for this instrument are refused.
                fullCloseStops.Add(instrument, stop);
            }
            // Started without awaiting and outside the gate. A failure shows up only as an
            // exception on stop.Settled.
            _ = DispatchFullCloseEntryStopAsync(stop);
            return stop.Settled.Task;
        }
        /// <summary>
        /// Accepted only for the stop that is still registered and whose Settled finished without
        /// fault. The callback is stored for Tick, which calls it once to demand a newer position
        /// observation; the returned PositionsReady completes when positions reconcile.
        /// </summary>
        internal Task<FullCloseEntryStop> AwaitFullClosePositionsAsync(FullCloseEntryStop stop,
            Action requirePosition)
        {
            lock (gate)
            {
                if (!fullCloseStops.TryGetValue(stop.Capture.Instrument, out var current) ||
                    !ReferenceEquals(current, stop) || !stop.Settled.Task.IsCompleted ||
                    stop.Settled.Task.IsFaulted) throw new InvalidOperationException(
                        "Original entry settlement is unavailable.");
                // Entry cancellation succeeded, but with no proven baseline, expected quantities
                // cannot be computed, so the close is refused here.
                if (stop.InitialFacts == null) throw new InvalidOperationException(
                    "Captured entries are stopped, but the original position baseline is unproven; review before closing.");
                // The callback is stored under the gate; Tick picks it up on its next pass, after
                // settlement.
                stop.RequirePosition = requirePosition ?? throw new ArgumentNullException(nameof(requirePosition));
                return stop.PositionsReady.Task;
            }
        }
        /// <summary>
        /// Allowed only after PositionsReady completed without fault. The live observation must
        /// still be in the captured generation and mode, be no older than the confirmed revision,
        /// and show the same positive quantity for the target that was confirmed. Any drift throws
        /// before anything is prepared.
        /// </summary>
        internal LocalPreparationResult PrepareFullCloseRemainder(FullCloseEntryStop stop,
            PositionKey target, decimal price)
        {
            lock (gate)
            {
                CheckScope(stop.Capture.Context, stop.Capture.Instrument);
                if (!stop.PositionsReady.Task.IsCompleted || stop.PositionsReady.Task.IsFaulted ||
                    !HasCurrentSessionPermission || !warm.TryGetPositionObservation(
                        target.Instrument, out var facts, out var current) ||
                    facts.Generation != stop.Capture.Generation ||
                    facts.PositionMode != stop.InitialFacts.PositionMode ||
                    facts.Positions.Revision < stop.ConfirmedPositionRevision ||
                    !current.TryGetValue(target, out var quantity) ||
                    !stop.ConfirmedPositions.TryGetValue(target, out var confirmed) ||
                    quantity != confirmed || quantity <= 0m)
                    throw new InvalidOperationException(
                        "Original reconciled closing quantity changed; no order was sent.");
                // Prepares a market close of the full position (fraction 1) with a fresh intent
                // id. PrepareClose takes the re-entrant gate again and pushes current positions
                // into the application.
                return PrepareClose(Context, instrument: target.Instrument,
                    Guid.NewGuid().ToString("N"), target, ExecutionPrimitive.CloseMarket, 1m, price);
            }
        }
        /// <summary>
        /// Every closing order registered here must reach a terminal state, outside recovery,
        /// before Tick releases the stop.
        /// </summary>
        internal void RegisterFullCloseOrder(FullCloseEntryStop stop, OrderKey id)
        {
            lock (gate) stop.ClosingOrders.Add(id);
        }
        /// <summary>
        /// Until this flag is set, Tick keeps the stop even when all registered closing orders have
        /// ended.
        /// </summary>
        internal void CompleteFullCloseDispatch(FullCloseEntryStop stop)
        {
            lock (gate) stop.ClosingDispatched = true;
        }
        /// <summary>
        /// Returns the last traded price as the close reference. The evidence must belong to the
        /// captured context, instrument and generation, be unexpired on the monotonic clock, and
        /// carry a positive last price.
        /// </summary>
        internal decimal FullCloseReference(FullCloseEntryStop stop, StrategyMarketEvidence market)
        {
            lock (gate)
            {
                if (market == null || !market.Context.Equals(stop.Capture.Context) ||
                    !market.Instrument.Equals(stop.Capture.Instrument) ||
                    market.Generation != stop.Capture.Generation ||
                    market.DeadlineMilliseconds <= clock.MonotonicMilliseconds ||
                    market.Last == null || market.Last.Value <= 0m)
                    throw new InvalidOperationException(
                        "Fresh market evidence for the original closing instrument is unavailable.");
                return market.Last.Value;
            }
        }
        /// <summary>
        /// Hands five callbacks to the barrier's captured cancellation: request a chase stop (throw
        /// if it is not committed), stop a strategy, test whether a target already ended or has a
        /// cancel pending, cancel an order, and a no-op. Only a successful run marks
        /// DispatchCompleted; any exception faults Settled instead.
        /// </summary>
        private async Task DispatchFullCloseEntryStopAsync(FullCloseEntryStop stop)
        {
            try
            {
                await stop.Capture.CapturedCancellation().ExecuteAsync(
                    strategy => { var result = RequestChaseStop(strategy);
                        if (result.Error != ExecutionError.None) throw new InvalidOperationException(
                            "Original Chase stop could not be committed."); return result; },
                    strategy => StopStrategyAsync(strategy),
                    target => { var view = Snapshot(); return view.Orders.Any(order =>
                        order.Target.Equals(target) && order.Terminal) || ContractCancelBatch.PendingCancel(view, target); },
                    order =>
                    {
                        // Each captured order gets its own cancel with a fresh id and a 3000 ms
                        // lifetime. Observed orders pass their role as the expected role, and
                        // local orders pass null.
                        var cancel = PrepareCancel(Context, order.Target.Instrument,
                            Guid.NewGuid().ToString("N"), order, 3000L,
                            order.Origin == ExecutionOrderOrigin.ExternalObserved ? order.Role : (ObservedOrderRole?)null);
                        // A preparation that fails becomes a completed receipt with status None,
                        // carrying the error and reason, rather than an exception.
                        if (!cancel.Prepared) return Task.FromResult(new DispatchReceipt(order.Target,
                            ReceiptStatus.NotSent, cancel.Error, cancel.Reason, (string)null, (EntryReplaceResult)null));
                        return SubmitAsync(cancel.Command);
                    },
                    _ => { });
                lock (gate) stop.DispatchCompleted = true;
            }
            catch (Exception error) { lock (gate) stop.Settled.TrySetException(error); }
        }
        /// <summary>
        /// Runs under the gate from Tick. It loops over a copy because a finished stop is removed
        /// from fullCloseStops during the loop. Checks run in this order: already faulted, loss of
        /// authority or generation, deadline, then settlement and position confirmation.
        /// </summary>
        private void TickFullCloseEntryStops()
        {
            foreach (var stop in fullCloseStops.Values.ToArray())
            {
                // A stop that has faulted is released so the full close can be retried; otherwise
                // this loop only removes a stop after a confirmed flat close.
                if (stop.Settled.Task.IsFaulted || stop.PositionsReady.Task.IsFaulted)
                {
                    fullCloseStops.Remove(stop.Capture.Instrument);
                    continue;
                }
                // Stopping, a missing or expired write permission, or a new readiness generation
                // fails both tasks with the same message.
                if (stopping || !HasCurrentSessionPermission || Generation != stop.Capture.Generation)
                {
                    stop.Settled.TrySetException(new InvalidOperationException(
                        "Original full-close owner or authorization changed."));
                    stop.PositionsReady.TrySetException(new InvalidOperationException(
                        "Original full-close owner or authorization changed."));
                }
                else if (clock.MonotonicMilliseconds >= stop.Deadline)
                {
                    stop.Settled.TrySetException(new InvalidOperationException(
                        "Original entry outcome is unresolved; no closing order was sent."));
                    stop.PositionsReady.TrySetException(new InvalidOperationException(
                        "Original position or closing outcome remains unresolved; review before retrying."));
                }
                else if (stop.DispatchCompleted && stop.Capture.EntrySettled(Snapshot(), SnapshotStrategies()))
                {
                    stop.Settled.TrySetResult(stop);
                    // Position demand runs only once per stop. The recorded revision is the
                    // current observation's, or else the initial one, and
                    // TryConfirmFullClosePositions waits for a strictly newer revision.
                    if (stop.RequirePosition != null && !stop.PositionDemanded)
                    {
                        stop.RequiredPositionRevision = warm.TryGetPositionObservation(
                            stop.Capture.Instrument, out var facts, out _)
                            ? facts.Positions.Revision : stop.InitialFacts.Positions.Revision;
                        stop.PositionDemanded = true;
                        // If the host callback throws, PositionsReady fails; Settled keeps its
                        // successful result.
                        try { stop.RequirePosition(); }
                        catch (Exception error) { stop.PositionsReady.TrySetException(error); }
                    }
                    // Runs again on each Tick until positions reconcile, fail or time out.
                    if (stop.PositionDemanded && !stop.PositionsReady.Task.IsCompleted)
                        TryConfirmFullClosePositions(stop);
                    // Capture must remain until the mandatory closing orders
                    // settle and the reconciled position reaches zero; terminal
                    // cancellation evidence alone must not end capture while
                    // exposure remains.
                    if (stop.ClosingDispatched && stop.ClosingOrders.All(id => Snapshot().Orders.Any(order =>
                        order.Target.Equals(id) && order.Generation == Generation &&
                        order.Terminal && !order.RecoveryRequired)) &&
                        warm.TryGetPositionObservation(stop.Capture.Instrument, out var closeFacts, out var closing) &&
                        !closing.Any(pair => pair.Key.Context.Equals(Context) &&
                            pair.Key.Instrument.Equals(stop.Capture.Instrument) && pair.Value > 0m))
                        fullCloseStops.Remove(stop.Capture.Instrument);
                }
            }
        }
        /// <summary>
        /// Positions reconcile when, for each side, observed equals initial quantity plus entry
        /// fills since capture minus new fills of reducing orders on that side. Example: Long
        /// initial 5, entry delta +2, a reducing order that had 1 filled at capture and now has 4
        /// subtracts 3, so Long must read exactly 4. Any unclear input returns quietly, and the
        /// check runs again on the next Tick.
        /// </summary>
        private void TryConfirmFullClosePositions(FullCloseEntryStop stop)
        {
            if (!warm.TryGetPositionObservation(stop.Capture.Instrument, out var facts, out var current) ||
                facts.Generation != stop.Capture.Generation ||
                facts.PositionMode != stop.InitialFacts.PositionMode ||
                facts.Positions.Revision <= stop.RequiredPositionRevision) return;
            var snapshot = Snapshot();
            foreach (PositionSide side in new[] { PositionSide.Long, PositionSide.Short })
            {
                var target = new PositionKey(Context, stop.Capture.Instrument, side);
                decimal expected = stop.InitialPositions.TryGetValue(target, out var before) ? before : 0m;
                // If the barrier cannot yet derive the entry fill change for a side, confirmation
                // waits.
                if (!stop.Capture.TryEntryFillDelta(snapshot, side, out decimal entryDelta))
                    return;
                expected += entryDelta;
                foreach (var order in snapshot.Orders.Where(order => order.IsReducing &&
                    order.Reduction != null && order.Reduction.Target.Equals(target)))
                {
                    // A reducing order from another generation, or one that needs recovery, makes
                    // the arithmetic unreliable, so confirmation waits.
                    if (order.Generation != Generation || order.RecoveryRequired) return;
                    decimal initiallyFilled = stop.InitialReductions.TryGetValue(order.Target, out var initial)
                        ? initial : 0m;
                    // A reducing order whose fill is lower than at capture stops confirmation;
                    // only fills beyond the capture value are subtracted.
                    if (order.Filled < initiallyFilled) return;
                    expected -= order.Filled - initiallyFilled;
                }
                decimal actual = current.TryGetValue(target, out var quantity) ? quantity : 0m;
                // A negative expected quantity or any mismatch, even in one direction, postpones
                // confirmation.
                if (expected < 0m || actual != expected) return;
            }
            // The confirmed revision and a copy of the quantities are what
            // PrepareFullCloseRemainder later compares against.
            stop.ConfirmedPositionRevision = facts.Positions.Revision;
            stop.ConfirmedPositions = current.ToDictionary(pair => pair.Key, pair => pair.Value);
            stop.PositionsReady.TrySetResult(stop);
        }
        /// <summary>
        /// Callers hold the gate. Fails both tasks of every pending stop so awaiters see the drain;
        /// StopAndDrainAsync calls it before clearing the other state.
        /// </summary>
        private void DrainFullCloseEntryStops()
        {
            foreach (var stop in fullCloseStops.Values)
            {
                stop.Settled.TrySetException(new InvalidOperationException(
                    "Original full-close owner is draining."));
                stop.PositionsReady.TrySetException(new InvalidOperationException(
                    "Original full-close owner is draining."));
            }
        }
        /// <summary>
        /// Reads straight from the application without taking the gate.
        /// </summary>
        public IReadOnlyList<StrategyView> SnapshotStrategies() => application.SnapshotStrategies();
        /// <summary>
        /// Forwards fresh market evidence for a strategy after the scope check; the application's
        /// result tells whether it was taken.
        /// </summary>
        public bool ObserveStrategyMarket(StrategyMarketEvidence evidence)
        {
            lock (gate)
            {
                CheckScope(evidence.Context, evidence.Instrument);
                return application.ObserveStrategyMarket(evidence);
            }
        }
        /// <summary>
        /// Ignored while stopping instead of throwing, so shutdown paths can still call it.
        /// </summary>
        public void InvalidateStrategyMarket(InstrumentKey instrument)
        {
            lock (gate) { if (!stopping) application.InvalidateStrategies(Context, Generation, instrument); }
        }
        /// <summary>
        /// Pushes the latest position observation into the application before it reads the
        /// transport's cached strategy position, and feeds that evidence in too when present.
        /// Returns null when there is no observation or no evidence source.
        /// </summary>
        public StrategyPositionEvidence GetStrategyPosition(PositionKey target)
        {
            lock (gate)
            {
                CheckScope(target.Context, target.Instrument);
                if (!warm.TryGetPositionObservation(target.Instrument,
                    out var facts, out var quantities)) return null;
                application.UpdatePositions(PositionObservation(facts, quantities));
                var evidence = (transport as IExecutionStrategyEvidenceSource)
                    ?.GetCachedStrategyPosition(target, Generation);
                if (evidence != null) application.ObserveStrategyPosition(evidence);
                return evidence;
            }
        }
        /// <summary>
        /// Entry commands are refused during a full close on their instrument and raise
        /// OriginalEntrySubmitting under the gate before the strategy starts. The application gets
        /// a fresh strategy id and a capture of the current scope.
        /// </summary>
        public Task<StrategyStepResult> StartEntryStrategyAsync(ExecutionCommand command,
            StrategySettings settings, StrategyMarketEvidence market,
            CancellationToken cancellation = default)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            lock (gate)
            {
                CheckScope(command.Id.Context, command.Id.Instrument);
                if (command.IsEntry) CheckFullCloseEntrySuppression(command.Id.Instrument);
                if (command.IsEntry) OriginalEntrySubmitting?.Invoke(command);
                return application.StartEntryStrategyAsync(application.Capture(command.Id.Instrument),
                    Guid.NewGuid().ToString("N"), command, settings, market, cancellation);
            }
        }
        /// <summary>
        /// Reads the position through GetStrategyPosition, which re-enters the gate and refreshes
        /// positions, so the strategy starts from current evidence; that evidence may be null.
        /// </summary>
        public StrategyStepResult StartPositionStrategy(PositionKey target,
            StrategySettings settings, NativeProtectionIdentity stop, NativeProtectionIdentity take)
        {
            lock (gate)
            {
                CheckScope(target.Context, target.Instrument);
                var evidence = GetStrategyPosition(target);
                return application.StartPositionStrategy(application.Capture(target.Instrument),
                    Guid.NewGuid().ToString("N"), evidence, settings, stop, take);
            }
        }
        /// <summary>
        /// Both arguments must be non-null. Strategy evidence is refreshed first, then the captured
        /// owner's strategy id and record revision are passed on with the current position.
        /// </summary>
        public StrategyStepResult EnablePositionExitPreset(StrategyView capturedOwner,
            StrategyExitPreset preset, NativeProtectionIdentity selectedIdentity)
        {
            if (capturedOwner == null) throw new ArgumentNullException(nameof(capturedOwner));
            if (preset == null) throw new ArgumentNullException(nameof(preset));
            lock (gate)
            {
                CheckScope(capturedOwner.Target.Context, capturedOwner.Target.Instrument);
                RefeedStrategyEvidence();
                var position = GetStrategyPosition(capturedOwner.Target);
                return application.EnablePositionExitPreset(
                    application.Capture(capturedOwner.Target.Instrument),
                    capturedOwner.StrategyId, capturedOwner.Record.Revision,
                    position, preset, selectedIdentity);
            }
        }
        /// <summary>
        /// Refreshes cached strategy evidence before stepping, so the application's step sees
        /// current positions and entry fills.
        /// </summary>
        public Task<StrategyStepResult> StepStrategyAsync(StrategyView view,
            CancellationToken cancellation = default)
        {
            lock (gate)
            {
                CheckScope(view.Target.Context, view.Target.Instrument);
                RefeedStrategyEvidence();
                return application.StepStrategyAsync(application.Capture(view.Target.Instrument),
                    view.StrategyId, cancellation);
            }
        }
        /// <summary>
        /// Refreshes evidence first, as StepStrategyAsync does. The full-close dispatch also uses
        /// this method to stop captured strategies.
        /// </summary>
        public Task<StrategyStepResult> StopStrategyAsync(StrategyView view,
            CancellationToken cancellation = default)
        {
            lock (gate)
            {
                CheckScope(view.Target.Context, view.Target.Instrument);
                RefeedStrategyEvidence();
                return application.StopStrategyAsync(application.Capture(view.Target.Instrument),
                    view.StrategyId, cancellation);
            }
        }

        /// <summary>
        /// Sends the chase stop request without refreshing evidence first. The full-close dispatch
        /// requires its error to be None.
        /// </summary>
        public StrategyStepResult RequestChaseStop(StrategyView view)
        {
            if (view == null) throw new ArgumentNullException(nameof(view));
            lock (gate)
            {
                CheckScope(view.Target.Context, view.Target.Instrument);
                return application.RequestChaseStop(application.Capture(view.Target.Instrument), view.StrategyId);
            }
        }
        /// <summary>
        /// A chase strategy with no active position falls under the full-close entry suppression,
        /// while resuming any other strategy does not.
        /// </summary>
        public StrategyStepResult ResumeStrategy(StrategyView view)
        {
            lock (gate)
            {
                CheckScope(view.Target.Context, view.Target.Instrument);
                if (view.Record.Registration.Settings.Kind == StrategyKind.Chase &&
                    view.Record.ActivePosition == null) CheckFullCloseEntrySuppression(view.Target.Instrument);
                RefeedStrategyEvidence();
                return application.ResumeStrategy(application.Capture(view.Target.Instrument),
                    view.StrategyId);
            }
        }
        /// <summary>
        /// Refreshes evidence and passes a scope capture to the application's strategy recovery.
        /// </summary>
        public Task<bool> RecoverStrategyAsync(StrategyView view,
            CancellationToken cancellation = default)
        {
            lock (gate)
            {
                CheckScope(view.Target.Context, view.Target.Instrument);
                RefeedStrategyEvidence();
                return application.RecoverStrategyAsync(application.Capture(
                    view.Target.Instrument), view.StrategyId, cancellation);
            }
        }
        /// <summary>
        /// Callers hold the gate. For every strategy it pushes the position observation, the cached
        /// strategy position and, when the strategy has a current entry target, that entry's cached
        /// fill. It does nothing while stopping or when the transport provides no strategy
        /// evidence.
        /// </summary>
        internal void RefeedStrategyEvidence()
        {
            if (stopping || !(transport is IExecutionStrategyEvidenceSource source)) return;
            foreach (var owner in application.SnapshotStrategies())
            {
                if (warm.TryGetPositionObservation(owner.Target.Instrument,
                    out var facts, out var quantities))
                    application.UpdatePositions(PositionObservation(facts, quantities));
                var position = source.GetCachedStrategyPosition(owner.Target, Generation);
                if (position != null) application.ObserveStrategyPosition(position);
                if (owner.Record.CurrentEntryTarget != null)
                {
                    var entry = source.GetCachedStrategyEntryFill(
                        owner.Record.CurrentEntryTarget.Value, owner.Target, Generation);
                    if (entry != null) application.ObserveStrategyEntryFill(entry);
                }
            }
        }
        /// <summary>
        /// Recomputed from zero on each accepted inventory in OnInventory. It counts adoptions
        /// reported as ambiguous, external conflict, malformed terminal state or identity
        /// collision.
        /// </summary>
        public int InventoryIssueCount { get; private set; }
        /// <summary>
        /// Read without the gate; it reports only whether the readiness service currently holds an
        /// inventory.
        /// </summary>
        public bool HasCurrentInventory => !stopping &&
            warm.TryGetInventory(out _);
        public TradingContext Context => application.Context;
        /// <summary>
        /// Comes from the readiness service; the constructor requires it to equal the generation
        /// passed in.
        /// </summary>
        public long Generation => warm.Generation;
        /// <summary>
        /// Wraps the native service in NativeTerminalReadiness and delegates everything else to the
        /// main constructor.
        /// </summary>
        public TerminalExecutionLane(IExecutionTransport transport, IExecutionEventSource source,
            IExecutionQuery query, NativeWarmService warm, IExecutionJournal journal,
            IExecutionClock clock, long generation, Action drainEvents,
            IExecutionObserver observer = null,
            Action<OrderKey, ObservedOrderAdoption> restoreObserved = null,
            Action<ProtectionObservation> restoreObservedProtection = null,
            Action<AccountConfigurationRecord> restoreConfiguration = null)
            : this(transport, source, query,
                new NativeTerminalReadiness(warm), journal, clock, generation, drainEvents,
                observer, restoreObserved, restoreObservedProtection, restoreConfiguration) { }

        /// <summary>
        /// Validates the owner, builds the application, restores journaled state into the transport
        /// or host callbacks, and subscribes to readiness events last, so a failed construction
        /// leaves no handlers attached.
        /// </summary>
        public TerminalExecutionLane(IExecutionTransport transport, IExecutionEventSource source,
            IExecutionQuery query, ITerminalExecutionReadiness warm, IExecutionJournal journal,
            IExecutionClock clock, long generation, Action drainEvents,
            IExecutionObserver observer = null,
            Action<OrderKey, ObservedOrderAdoption> restoreObserved = null,
            Action<ProtectionObservation> restoreObservedProtection = null,
            Action<AccountConfigurationRecord> restoreConfiguration = null)
        {
            this.restoreObserved = restoreObserved;
            this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
            this.warm = warm ?? throw new ArgumentNullException(nameof(warm));
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            // Uses the supplied observer when it is a trace buffer. With no observer, it creates
            // one with capacity 4096 that also serves as the application's observer; any other
            // observer leaves no trace buffer.
            diagnosticTrace = observer as ExecutionTraceBuffer ??
                (observer == null ? new ExecutionTraceBuffer(clock, 4096) : null);
            this.drainEvents = drainEvents ?? throw new ArgumentNullException(nameof(drainEvents));
            // The readiness owner must share the transport's context and the given generation.
            if (!warm.Context.Equals(transport.Context) || warm.Generation != generation)
                throw new ArgumentException("Foreign background owner.");
            application = new Lynx.Trading.Application.ExecutionApplication(
                transport, source, query, journal, clock, generation, observer ??
                    (IExecutionObserver)diagnosticTrace);
            // If any restore step throws, the application is disposed and the exception rethrown,
            // so no half-restored lane survives.
            try
            {
                // Observed orders already in the application are handed to the host unless the
                // transport already knows a native client id for them.
                foreach (var order in application.Snapshot().Orders)
                    if (order.Origin == ExecutionOrderOrigin.ExternalObserved)
                        RestoreNativeObservation(order.Target, order.Observation);
                // Protection records are restored only when both the transport and the journal
                // support them.
                if (transport is NativeAdapterBase persistentNative &&
                    journal is IPositionProtectionJournal protectionJournal)
                    foreach (var record in protectionJournal.LoadProtection(Context))
                        persistentNative.RestoreProtectionRecord(record);
                foreach (var observed in application.SnapshotObservedProtection())
                    restoreObservedProtection?.Invoke(observed);
                // Configuration records go to a native adapter when there is one; otherwise they
                // go to the optional host callback.
                if (journal is IAccountConfigurationJournal configurationJournal)
                    foreach (var record in configurationJournal.LoadAccountConfiguration(Context))
                    {
                        if (transport is NativeAdapterBase nativeConfiguration)
                            nativeConfiguration.RestoreAccountConfigurationRecord(record);
                        else restoreConfiguration?.Invoke(record);
                    }
                // Only entry records with a basis are restored into the native adapter: those
                // still at Submitting, or Terminal with an Accepted or Ambiguous receipt. Example:
                // a Terminal record with a Rejected receipt is skipped.
                if (transport is NativeAdapterBase nativeStrategies)
                    foreach (var record in journal.Load(Context))
                    {
                        if (!record.Command.IsEntry || record.Command.Basis == null) continue;
                        if (record.Checkpoint != JournalCheckpoint.Dispatching &&
                            (record.Checkpoint != JournalCheckpoint.Completed ||
                             (record.Receipt?.Status != ReceiptStatus.Accepted &&
                              record.Receipt?.Status != ReceiptStatus.Unknown)))
                            continue;
                        nativeStrategies.RestoreStrategyEntryRecord(record);
                    }
            }
            catch { application.Dispose(); throw; }
            // Subscriptions start only after every restore step has succeeded; StopAndDrainAsync
            // removes each one.
            nativeTermsSource = transport as IExecutionOrderInventorySource;
            if (nativeTermsSource != null) nativeTermsSource.InventoryReceived += OnNativeTerms;
            warm.InventoryReceived += OnInventory;
            warm.FactsReady += OnFacts;
            warm.FactsInvalidated += OnInvalidated;
            if (warm is ISelectiveTerminalReadiness selective)
                selective.FactsDirtied += OnReadinessDirtied;
        }
        /// <summary>
        /// When the transport already has a non-blank native client order id for the target, the
        /// host callback is skipped; otherwise the observation is forwarded.
        /// </summary>
        private void RestoreNativeObservation(OrderKey target, ObservedOrderAdoption observation)
        {
            if (transport is IExecutionNativeClientIdentity nativeIdentity &&
                nativeIdentity.TryGetNativeClientOrderId(target, out string token) &&
                !string.IsNullOrWhiteSpace(token)) return;
            restoreObserved?.Invoke(target, observation);
        }
        /// <summary>
        /// Facts and positions are passed on only when the event's facts object is still the one
        /// the readiness service holds now. A stale event that arrives late changes nothing.
        /// </summary>
        private void OnFacts(PreparationFacts facts, ExecutionCapabilities capabilities,
            IReadOnlyDictionary<PositionKey, decimal> positions)
        {
            lock (gate)
            {
                if (stopping) return;
                if (warm.TryGetFacts(facts.Instrument, out var current) && ReferenceEquals(facts, current))
                    application.UpdateFacts(facts);
                if (warm.TryGetPositionObservation(facts.Instrument, out var metadata, out var quantities) &&
                    ReferenceEquals(facts, metadata))
                    application.UpdatePositions(PositionObservation(metadata, quantities));
            }
        }

        /// <summary>
        /// Both sides start at zero, so a side missing from the quantities reads as flat rather
        /// than unknown. The snapshot carries the facts' revision, deadline and mode, and covers
        /// only this instrument.
        /// </summary>
        private static ExecutionPositionSnapshot PositionObservation(PreparationFacts metadata,
            IReadOnlyDictionary<PositionKey, decimal> quantities)
        {
            var map = new Dictionary<PositionKey, decimal>
            {
                [new PositionKey(metadata.Context, metadata.Instrument, PositionSide.Long)] = 0m,
                [new PositionKey(metadata.Context, metadata.Instrument, PositionSide.Short)] = 0m
            };
            foreach (var pair in quantities) map[pair.Key] = pair.Value;
            return new ExecutionPositionSnapshot(metadata.Context, metadata.Generation,
                metadata.Positions.Revision, metadata.Positions.DeadlineMilliseconds,
                metadata.PositionMode, map, false, null, new[] { metadata.Instrument });
        }

        /// <summary>
        /// Invalidates all facts, positions, adoptions, observed protection, account configuration
        /// and strategies for the context and generation.
        /// </summary>
        private void OnInvalidated(TradingContext context, long generation)
        {
            lock (gate)
            {
                if (stopping) return;
                application.InvalidateFacts(context, generation);
                application.InvalidatePositions(context, generation);
                application.InvalidateAdoptions(context, generation);
                application.InvalidateObservedProtection(context, generation);
                application.InvalidateAccountConfiguration(context, generation);
                application.InvalidateStrategies(context, generation);
            }
        }
        /// <summary>
        /// Ignores other contexts, generations and instruments, and empty flags. Facts are always
        /// invalidated for the scope, while positions and configuration are invalidated only when
        /// their flag bits are set; a null instrument passes the whole context.
        /// </summary>
        private void OnReadinessDirtied(TradingContext context, long generation,
            InstrumentKey? instrument, NativeReadinessDirty dirty)
        {
            lock (gate)
            {
                if (stopping || !context.Equals(Context) || generation != Generation ||
                    (instrument != null && !Context.Accepts(instrument.Value)) ||
                    dirty == NativeReadinessDirty.None) return;
                application.InvalidateFacts(context, generation, instrument);
                if ((dirty & NativeReadinessDirty.Positions) != 0)
                    application.InvalidatePositions(context, generation, instrument);
                if ((dirty & NativeReadinessDirty.Configuration) != 0)
                    application.InvalidateAccountConfiguration(context, generation, instrument);
            }
        }
        /// <summary>
        /// For exchange or external evidence only, it tries to bind each adoption to an in-flight,
        /// non-entry-replace amend through the native adapter. Matches are cached for Tick, and
        /// timed-out or ambiguous amends are reconciled at once.
        /// </summary>
        private void OnNativeTerms(ObservedOrderInventory inventory)
        {
            // The same variable is passed by reference into every binding attempt; whatever the
            // adapter writes on a successful bind is what gets stored.
            ObservedOrderAdoption normalized = null;
            lock (gate)
            {
                if (stopping || !inventory.Context.Equals(Context) ||
                    inventory.Generation != Generation || !(transport is NativeAdapterBase native)) return;
                foreach (var adoption in inventory.Orders)
                {
                    if (adoption.Authority != OrderEvidenceAuthority.AuthoritativeQuery &&
                        adoption.Authority != OrderEvidenceAuthority.AuthoritativePrivateEvent) continue;
                    // Amends whose status is already Rejected, NotSupported or Accepted are
                    // skipped, so settled outcomes are never overwritten.
                    foreach (var captured in application.Snapshot().Commands.ToArray())
                        if (captured.Command.Primitive == ExecutionPrimitive.AmendLimit &&
                            captured.Command.Amend?.Route != AmendRoute.NativeEntryReplace &&
                            captured.AmendStatus != AmendStatus.Rejected &&
                            captured.AmendStatus != AmendStatus.NotSent &&
                            captured.AmendStatus != AmendStatus.Accepted &&
                            native.TryBindAmendEvidence(captured.Command, adoption, ref normalized))
                        {
                            // Only new command ids join the retention queue. Beyond 128 keys the
                            // oldest is evicted, while repeat writes replace the stored terms in
                            // place.
                            if (!earlyAmendTerms.ContainsKey(captured.Command.Id))
                            {
                                earlyTermsRetention.Enqueue(captured.Command.Id);
                                if (earlyTermsRetention.Count > 128)
                                    earlyAmendTerms.Remove(earlyTermsRetention.Dequeue());
                            }
                            earlyAmendTerms[captured.Command.Id] = normalized;
                            if (captured.AmendStatus == AmendStatus.Unknown ||
                                captured.AmendStatus == AmendStatus.AcceptedPendingEvidence)
                                application.ReconcileAmend(captured.Command.Id, normalized);
                        }
                }
            }
        }
        /// <summary>
        /// Accepts only the inventory instance the readiness service currently holds. Adoptions
        /// matched to non-entry-replace amends are replaced with the bound terms before the rebuilt
        /// inventory is adopted, and verified observed orders of this generation are then handed to
        /// the host.
        /// </summary>
        private void OnInventory(ObservedOrderInventory inventory)
        {
            ObservedOrderAdoption bound = null;
            lock (gate)
            {
                if (stopping || !inventory.Context.Equals(Context) ||
                    inventory.Generation != Generation ||
                    !warm.TryGetInventory(out var current) || !ReferenceEquals(inventory, current))
                    return;
                var adoptions = new List<ObservedOrderAdoption>();
                var commands = application.Snapshot().Commands;
                foreach (var adoption in inventory.Orders)
                {
                    var final = adoption;
                    // When several amend commands bind the same adoption, the value from the last
                    // match is the one adopted.
                    foreach (var command in commands)
                        if (command.Command.Primitive == ExecutionPrimitive.AmendLimit &&
                            command.Command.Amend?.Route != AmendRoute.NativeEntryReplace &&
                            transport is NativeAdapterBase natural &&
                            natural.TryBindAmendEvidence(command.Command, adoption,
                                ref bound))
                        {
                            final = bound;
                            if (command.AmendStatus == AmendStatus.Unknown ||
                                command.AmendStatus == AmendStatus.AcceptedPendingEvidence)
                                application.ReconcileAmend(command.Command.Id, bound);
                        }
                    adoptions.Add(final);
                }
                // Rebuilt with the original context, generation, revision, source and
                // completeness, so only the adoption list differs.
                var restored = new ObservedOrderInventory(inventory.Context, inventory.Generation,
                    inventory.Revision, inventory.Source, adoptions, inventory.Complete);
                InventoryIssueCount = 0;
                foreach (var result in application.AdoptInventory(restored))
                    if (result.Status == AdoptionStatus.Unsupported || result.Status == AdoptionStatus.Conflict)
                        InventoryIssueCount++;
                // If handing an observation to the host throws, adoptions for that instrument are
                // invalidated before the exception is rethrown, so no adopted terms are left
                // without the host having them.
                foreach (var view in application.Snapshot().Orders)
                    if (view.Origin == ExecutionOrderOrigin.ExternalObserved && view.IdentityVerified &&
                        view.Observation.Generation == Generation)
                        try { RestoreNativeObservation(view.Target, view.Observation); }
                        catch { application.InvalidateAdoptions(Context, Generation,
                            view.Target.Instrument); throw; }
            }
        }
        /// <summary>
        /// Passes straight to the readiness service, without the gate or scope checks.
        /// </summary>
        public Task<ObservedOrderInventory> RefreshInventoryInBackgroundAsync(CancellationToken token)
        {
            return warm.RefreshInventoryAsync(token);
        }
        /// <summary>
        /// Events are drained and a snapshot is taken. Entry-replace commands that need recovery
        /// become targets, along with linear orders that have unclear outcomes. At most four
        /// targets are tried per call, round-robin, each with its own 5000 ms limit linked to the
        /// caller's token.
        /// </summary>
        public async Task RefreshExternalOrdersInBackgroundAsync(CancellationToken cancellation)
        {
            // Drain completed native transport events before selecting continuity candidates. Concurrent
            // event tasks are independent; their state mutations are serialized by the terminal lane gate.
            drainEvents();

            ExecutionApplicationView snapshot;
            lock (gate) snapshot = application.Snapshot();
            var recoveryCandidates = new List<ExecutionApplicationCommandView>();
            foreach (var command in snapshot.Commands)
                if (EntryReplaceNeedsRecovery(command, snapshot.Orders)) recoveryCandidates.Add(command);
            var recoveryTargets = new List<(OrderKey Order, OrderKey? Command)>();
            // Entry-replace candidates come first and carry their command id, so they are
            // recovered through RecoverEntryReplaceAsync.
            recoveryTargets.AddRange(recoveryCandidates.Select(command =>
                (command.Command.Id, (OrderKey?)command.Command.Id)));
            foreach (var order in snapshot.Orders)
            {
                var target = order.Target;
                var instrument = target.Instrument;
                // Only instruments whose market type is "LINEAR" are considered for order-level
                // recovery.
                if (instrument.MarketType != "LINEAR") continue;
                // An order that is the original or the replacement of a candidate entry-replace
                // command is skipped, because recovering that command covers it.
                bool ownCandidate = false;
                foreach (var candidate in recoveryCandidates)
                {
                    target = candidate.Command.Target;
                    if (target.Equals(order.Target)) { ownCandidate = true; break; }
                    target = candidate.Command.Amend.ReplacementOrderId;
                    if (target.Equals(order.Target)) { ownCandidate = true; break; }
                }
                if (ownCandidate) continue;
                // An order needs recovery when it is marked for recovery, is observed and not
                // terminal, or is local, not terminal and has no recovery-ready facts.
                bool terminalHintCandidate = order.RecoveryRequired ||
                    (order.Origin == ExecutionOrderOrigin.ExternalObserved && !order.Terminal);
                if (!order.Terminal && order.Origin == ExecutionOrderOrigin.TerminalCommand &&
                    (!warm.TryGetFacts(order.Target.Instrument, out var facts) || !facts.RecoveryReady))
                    terminalHintCandidate = true;
                // An ambiguous receipt also qualifies. For a cancel, matching the command target
                // is enough; for any other primitive it must be an order command whose own id is
                // this order.
                foreach (var command in snapshot.Commands)
                {
                    target = command.Command.Target;
                    if (!target.Equals(order.Target)) continue;
                    var receipt = command.Receipt;
                    if (receipt?.Status != ReceiptStatus.Unknown) continue;
                    if (command.Command.Primitive != ExecutionPrimitive.Cancel)
                    {
                        if (!command.Command.IsOrder) continue;
                        target = command.Command.Id;
                        if (!target.Equals(order.Target)) continue;
                    }
                    terminalHintCandidate = true;
                }
                if (terminalHintCandidate)
                    recoveryTargets.Add((order.Target, null));
            }
            // With nothing to recover, the cursor resets, so the next pass starts at the front.
            if (recoveryTargets.Count == 0)
            {
                lastExternalRecoveryTarget = null;
                return;
            }
            // Starts just after the last target tried. Example: targets A, B, C, D, E with cursor
            // C gives first = 3, and this pass tries D, E, A, B.
            int first = 0;
            if (lastExternalRecoveryTarget.HasValue)
                for (int index = 0; index < recoveryTargets.Count; index++)
                    if (recoveryTargets[index].Order.Equals(lastExternalRecoveryTarget.Value))
                    { first = (index + 1) % recoveryTargets.Count; break; }
            int limit = Math.Min(4, recoveryTargets.Count);
            for (int offset = 0; offset < limit; offset++)
            {
                cancellation.ThrowIfCancellationRequested();
                var selected = recoveryTargets[(first + offset) % recoveryTargets.Count];
                // The cursor moves before the await, so a target that fails or times out is not
                // tried first again on the next pass.
                lastExternalRecoveryTarget = selected.Order;
                try
                {
                    using (var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                    {
                        bounded.CancelAfter(5000);
                        if (selected.Command != null)
                        {
                            Lynx.Trading.Application.CapturedExecutionScope scope;
                            lock (gate)
                            {
                                // Stops the whole pass when the lane starts stopping between
                                // targets.
                                if (stopping) break;
                                scope = application.Capture(selected.Order.Instrument);
                            }
                            await application.RecoverEntryReplaceAsync(scope,
                                selected.Command.Value, bounded.Token).ConfigureAwait(false);
                        }
                        else
                        {
                            // Looks for the ambiguous command using the same matching rule as the
                            // selection above. Null when none matches, for example when only
                            // recovery flags chose the order.
                            OrderKey? unknown = null;
                            foreach (var command in snapshot.Commands)
                            {
                                var target = command.Command.Target;
                                if (!target.Equals(selected.Order)) continue;
                                var receipt = command.Receipt;
                                if (receipt?.Status != ReceiptStatus.Unknown) continue;
                                if (command.Command.Primitive != ExecutionPrimitive.Cancel)
                                {
                                    if (!command.Command.IsOrder) continue;
                                    target = command.Command.Id;
                                    if (!target.Equals(selected.Order)) continue;
                                }
                                unknown = command.Command.Id;
                                break;
                            }
                            await RecoverOrderAsync(selected.Order.Instrument, selected.Order,
                                unknown, bounded.Token).ConfigureAwait(false);
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
                catch { }
            }
        }
        /// <summary>
        /// Only entry-replace amends count. Recovery is needed when the amend timed out or is
        /// ambiguous, when it was accepted without a confirmed cancel of the old leg, or when the
        /// original order is missing, needs recovery, is not known terminal, or has no confirmed
        /// final cumulative quantity.
        /// </summary>
        internal static bool EntryReplaceNeedsRecovery(
            ExecutionApplicationCommandView command,
            IReadOnlyList<ExecutionOrderView> orders)
        {
            if (command.Command.Amend?.Route != AmendRoute.NativeEntryReplace) return false;
            if (command.AmendStatus == AmendStatus.Unknown || command.AmendStatus == AmendStatus.AcceptedPendingEvidence)
                return true;
            if (command.AmendStatus == AmendStatus.Accepted && (command.Receipt?.EntryReplace?.CancelStatus !=
                EntryReplaceLegStatus.Succeeded)) return true;
            foreach (var order in orders)
                if (order.Target.Equals(command.Command.Target))
                    return order.RecoveryRequired || order.Terminal != true ||
                        order.FinalCumulativeQuantity != true;
            // If the original order does not appear among the orders, recovery is always
            // requested.
            return true;
        }

        /// <summary>
        /// Only non-terminal observed ordinary limits in this context and generation qualify.
        /// Expired demands are purged first, at most 64 distinct orders are kept, and each request
        /// resets its expiry to 4000 ms after now on the monotonic clock.
        /// </summary>
        public bool RequestOrdinaryLimitObservation(ExecutionOrderView target)
        {
            lock (gate)
            {
                if (stopping || target == null || target.Terminal ||
                    target.Origin != ExecutionOrderOrigin.ExternalObserved ||
                    !target.Target.Context.Equals(Context) ||
                    target.Generation != Generation ||
                    target.OrderKind != Lynx.Trading.Contracts.ObservedOrderKind.Limit)
                    return false;
                var now = clock.MonotonicMilliseconds;
                var expired = new List<OrderKey>();
                foreach (var item in ordinaryLimitDemand) if (item.Value <= now) expired.Add(item.Key);
                foreach (var key in expired) ordinaryLimitDemand.Remove(key);
                // A target already present may refresh its expiry even when the cap is reached; a
                // new one is refused.
                if (!ordinaryLimitDemand.ContainsKey(target.Target) && ordinaryLimitDemand.Count >= 64)
                    return false;
                ordinaryLimitDemand[target.Target] = now + 4000L;
                return true;
            }
        }

        /// <summary>
        /// A query result must come from the same order lifetime. When the view knows a creation
        /// token, the tokens must match exactly. Otherwise the observation must have a token and
        /// its client order id must equal the transport's non-blank client id. In any other case
        /// the result is rejected.
        /// </summary>
        private bool SameOrdinaryQueryLifetime(ExecutionOrderView target,
            ObservedOrderAdoption observed)
        {
            string expected = target.Observation?.NativeCreationToken;
            if (expected != null) return expected == observed.NativeCreationToken;
            if (observed.NativeCreationToken != null &&
                transport is IExecutionNativeClientIdentity identity &&
                identity.TryGetNativeClientOrderId(target.Target, out string token))
                return !string.IsNullOrWhiteSpace(token) && observed.NativeClientOrderId == token;
            return false;
        }

        /// <summary>
        /// Chooses the route the way an edit would: entry replace when the exchange supports it and
        /// protection is attached, otherwise atomic amend when supported, otherwise cancel-replace.
        /// The preparation helper then judges the target for that route.
        /// </summary>
        public bool SupportsLimitAmend(ExecutionOrderView target)
        {
            lock (gate)
            {
                if (stopping || target == null || !target.Target.Context.Equals(Context) ||
                    target.Generation != Generation) return false;
                var capabilities = transport.GetCapabilities(target.Target.Instrument);
                var route = capabilities?.NativeEntryReplace == true &&
                        target.AttachedProtection != null ? AmendRoute.NativeEntryReplace :
                    capabilities?.NativeAtomicAmend == true ? AmendRoute.NativeAtomic :
                        AmendRoute.CancelReplace;
                return LimitAmendPreparation.SupportsTarget(capabilities, route, target,
                    clock.UtcNow, clock.MonotonicMilliseconds);
            }
        }

        /// <summary>
        /// Returns null when a manual edit may go ahead, or a user-facing reason otherwise. Checks
        /// run in order: scope, chase ownership, completeness of order evidence, pending amends,
        /// support for protected quantity edits, price conditions for entry replace, and finally
        /// general amend support.
        /// </summary>
        public string ManualLimitEditBlockReason(ExecutionOrderView target, bool quantity)
        {
            lock (gate)
            {
                if (stopping || target == null || !target.Target.Context.Equals(Context) ||
                    target.Generation != Generation)
                    return "Current order evidence is unavailable; awaiting synchronization.";
                // A chase strategy in this context that is still in its entry phase (no active
                // position, not stopped or completed) owns its current or registered entry order.
                foreach (var strategy in application.SnapshotStrategies())
                {
                    var record = strategy.Record;
                    if (!strategy.Target.Context.Equals(Context) ||
                        record.Registration.Settings.Kind != StrategyKind.Chase ||
                        record.ActivePosition != null || record.Phase == StrategyPhase.Stopped ||
                        record.Phase == StrategyPhase.Completed) continue;
                    var entry = record.CurrentEntryTarget ?? record.Registration.EntryCommandId;
                    if (entry != null && entry.Value.Equals(target.Target))
                        return "Chase controls this order; manual editing is unavailable.";
                    // Also owned: any replacement made by amending that entry.
                    foreach (var captured in application.Snapshot().Commands)
                    {
                        var amend = captured.Command.Amend;
                        if (amend != null && entry != null && amend.OriginalTarget.Equals(entry.Value) &&
                            amend.ReplacementOrderId.Equals(target.Target))
                            return "Chase controls this order; manual editing is unavailable.";
                    }
                    // Also owned: the original or replacement named by the strategy's pending
                    // amend command.
                    if (record.PendingCommandId != null)
                        foreach (var captured in application.Snapshot().Commands)
                            if (captured.Command.Id.Equals(record.PendingCommandId.Value) &&
                                captured.Command.Amend != null &&
                                (captured.Command.Amend.OriginalTarget.Equals(target.Target) ||
                                 captured.Command.Amend.ReplacementOrderId.Equals(target.Target)))
                                return "Chase controls this order; manual editing is unavailable.";
                }
                // Editing needs a live, verified order with confirmed terms, a native id, a known
                // quantity and a native price.
                if (target.Terminal || target.RecoveryRequired || target.IdentityVerified != true ||
                    target.TermsConfirmed != true || target.NativeOrderId == null ||
                    target.KnownQuantity == null || target.NativePrice == null)
                    return "Current order evidence is unavailable; awaiting synchronization.";
                // Any amend on this target whose status is not Accepted, Rejected, NotSupported or
                // None counts as in flight and blocks another edit.
                foreach (var captured in application.Snapshot().Commands)
                    if (captured.Command.Primitive == ExecutionPrimitive.AmendLimit &&
                        captured.Command.Target.Equals(target.Target) &&
                        captured.AmendStatus != AmendStatus.Accepted &&
                        captured.AmendStatus != AmendStatus.Rejected &&
                        captured.AmendStatus != AmendStatus.NotSent &&
                        captured.AmendStatus != AmendStatus.None)
                        return "Amendment outcome is pending; another edit is blocked.";
                var capabilities = transport.GetCapabilities(target.Target.Instrument);
                // Quantity edits on a protected order need atomic amend and amending of attached
                // protection; a missing capability record blocks them as well.
                if (quantity && target.AttachedProtection != null &&
                    (capabilities == null || !capabilities.NativeAtomicAmend || !capabilities.AmendAttachedProtection))
                    return "Protected quantity changes are not supported on this exchange yet.";
                // Price edits through entry replace are limited to unfilled orders in lifecycle
                // New, and the transport must supply cached eligibility evidence.
                if (!quantity && capabilities?.NativeEntryReplace == true &&
                    target.AttachedProtection != null)
                {
                    if (target.Filled != 0m) return "Price changes are available only before the first fill.";
                    if (target.Lifecycle != OrderLifecycle.Accepted ||
                        !(transport is IExecutionEntryReplaceEvidence evidence))
                        return "The exchange has not confirmed a state permitting this price change.";
                    if (!warm.TryGetFacts(target.Target.Instrument, out var currentFacts))
                        return "Current price-change evidence is unavailable.";
                    try
                    {
                        // A probe command (id prefixed "ui-price-", current quantity and price,
                        // 3000 ms lifetimes) is built only to look up the cached eligibility. It
                        // is never submitted.
                        var command = LimitAmendPreparation.Prepare(
                            new OrderKey(Context, target.Target.Instrument,
                                "ui-price-" + target.Target.ClientOrderId), Generation, target,
                            target.KnownQuantity.Value, target.NativePrice.Value,
                            clock.UtcNow.AddMilliseconds(3000), clock.MonotonicMilliseconds + 3000,
                            currentFacts, capabilities, clock.MonotonicMilliseconds, target.Role,
                            AmendRoute.NativeEntryReplace, clock);
                        var eligibility = evidence.GetCachedEntryReplaceEligibility(command);
                        var original = eligibility?.Original;
                        if (original != null && original.Filled > 0m)
                            return "Price changes are available only before the first fill.";
                        // The exchange evidence must read "NEW", be unexpired, be in one-way mode,
                        // carry the same protection, and describe the same original order with
                        // zero fill and the same quantity and price.
                        if (eligibility == null || eligibility.NativeStatus != "NEW" ||
                            eligibility.DeadlineMilliseconds <= clock.MonotonicMilliseconds ||
                            eligibility.PositionMode != TradingPositionMode.OneWay ||
                            !EntryReplaceRequest.SameProtection(target.AttachedProtection,
                                eligibility.Protection) ||
                            original == null || original.Generation != Generation ||
                            !original.Context.Equals(Context) ||
                            !original.Instrument.Equals(target.Target.Instrument) ||
                            original.NativeOrderId != target.NativeOrderId || original.Filled != 0m ||
                            original.Quantity != target.KnownQuantity.Value ||
                            original.Price != target.NativePrice.Value)
                            return "The exchange has not confirmed a state permitting this price change.";
                    }
                    catch { return "Current price-change evidence is unavailable."; }
                }
                return SupportsLimitAmend(target) ? null : "This order amendment is unsupported.";
            }
        }
        /// <summary>
        /// True when an atomic amend of an observed order aimed at this target timed out or is
        /// ambiguous; such orders are re-queried even without a demand.
        /// </summary>
        private static bool PendingExternalAtomicAmend(ExecutionApplicationView snapshot,
            OrderKey target)
        {
            foreach (var captured in snapshot.Commands)
                if (captured.Command.Primitive == ExecutionPrimitive.AmendLimit &&
                    captured.Command.Target.Equals(target) &&
                    captured.Command.Amend?.Origin == ExecutionOrderOrigin.ExternalObserved &&
                    captured.Command.Amend.Route == AmendRoute.NativeAtomic &&
                    (captured.AmendStatus == AmendStatus.Unknown ||
                     captured.AmendStatus == AmendStatus.AcceptedPendingEvidence))
                    return true;
            return false;
        }
        /// <summary>
        /// Takes up to budget candidates in round-robin order, starting after the cursor, and skips
        /// any already selected. The cursor moves to each added target. Example: candidates A, B,
        /// C, cursor B and budget 2 add C then A, leaving the cursor at A.
        /// </summary>
        private static void AppendOrdinaryTargets(List<ExecutionOrderView> candidates,
            int budget, ref OrderKey? cursor, List<ExecutionOrderView> selected)
        {
            int first = 0;
            if (cursor != null)
                for (int index = 0; index < candidates.Count; index++)
                    if (candidates[index].Target.Equals(cursor.Value)) { first = (index + 1) % candidates.Count; break; }
            for (int offsetIndex = 0; offsetIndex < Math.Min(budget, candidates.Count); offsetIndex++)
            {
                var candidate = candidates[(first + offsetIndex) % candidates.Count];
                bool duplicate = false;
                foreach (var existing in selected)
                    if (existing.Target.Equals(candidate.Target)) { duplicate = true; break; }
                if (!duplicate) { selected.Add(candidate); cursor = candidate.Target; }
            }
        }

        /// <summary>
        /// Re-queries at most four observed ordinary limits per call. Orders with a pending
        /// external atomic amend share the budget with orders whose demand has not expired. Each
        /// answer is adopted only if it still matches the order's identity and lifetime.
        /// </summary>
        public async Task RefreshOrdinaryLimitsInBackgroundAsync(CancellationToken cancellation)
        {
            var query = transport as IExecutionOrdinaryLimitQuery;
            if (query == null) return;
            var pendingAmend = new List<ExecutionOrderView>();
            var revisionCandidates = new List<ExecutionOrderView>();
            lock (gate)
            {
                if (stopping) return;
                var snapshot = application.Snapshot();
                foreach (var order in snapshot.Orders)
                {
                    if (order.Origin != ExecutionOrderOrigin.ExternalObserved) continue;
                    if (PendingExternalAtomicAmend(snapshot, order.Target)) pendingAmend.Add(order);
                    else if (!order.Terminal && ordinaryLimitDemand.TryGetValue(
                        order.Target, out long expires) && expires > clock.MonotonicMilliseconds)
                        revisionCandidates.Add(order);
                }
            }
            var selected = new List<ExecutionOrderView>();
            // Pending amends get all four slots when no demand exists; otherwise at most two.
            // Examples: 5 pending and 3 demanded give 2 + 2; 3 pending and 1 demanded give 2 + 1,
            // and the third pass adds the last pending order.
            int pendingBudget = revisionCandidates.Count == 0 ? 4 : Math.Min(2, pendingAmend.Count);
            AppendOrdinaryTargets(pendingAmend, pendingBudget,
                ref lastPendingOrdinaryLimitTarget, selected);
            AppendOrdinaryTargets(revisionCandidates, 4 - selected.Count,
                ref lastOrdinaryLimitTarget, selected);
            // Revision candidates may leave slots unused; pending amends beyond their first share
            // then fill them.
            if (selected.Count < 4 && pendingAmend.Count > pendingBudget)
                AppendOrdinaryTargets(pendingAmend, 4 - selected.Count,
                    ref lastPendingOrdinaryLimitTarget, selected);
            foreach (var target in selected)
            {
                cancellation.ThrowIfCancellationRequested();
                try
                {
                    var observed = await query.QueryOrdinaryLimitOrderAsync(target.Target,
                        target.Generation, cancellation).ConfigureAwait(false);
                    lock (gate)
                    {
                        // Results are dropped unless they come from the exchange, belong to this
                        // context, instrument and generation, carry the same native order id and
                        // lifetime, and an inventory is currently held.
                        if (stopping || observed == null || observed.Authority != OrderEvidenceAuthority.AuthoritativeQuery ||
                            !observed.Context.Equals(Context) || !observed.Instrument.Equals(target.Target.Instrument) ||
                            observed.Generation != Generation || observed.NativeOrderId != target.NativeOrderId ||
                            !SameOrdinaryQueryLifetime(target, observed) ||
                            !warm.TryGetInventory(out var current)) continue;
                        // When the demand expired during the query, the answer is adopted only if
                        // the order still has a pending external atomic amend.
                        if (!ordinaryLimitDemand.TryGetValue(target.Target, out var expires) ||
                            expires <= clock.MonotonicMilliseconds)
                            if (!PendingExternalAtomicAmend(application.Snapshot(), target.Target))
                                continue;
                        var result = application.Adopt(observed);
                        if (result.Target != null && result.Target.Value.Equals(target.Target) &&
                            (result.Status == AdoptionStatus.Adopted ||
                             result.Status == AdoptionStatus.AlreadyTracked ||
                             result.Status == AdoptionStatus.Conflict))
                        {
                            // If restoring the observation throws, adoptions for the instrument
                            // are invalidated and the exception rethrown. The per-target catch
                            // below then absorbs it.
                            try { RestoreNativeObservation(target.Target, observed); continue; }
                            catch { application.InvalidateAdoptions(Context, Generation,
                                target.Target.Instrument); throw; }
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
                catch { }
            }
        }
        /// <summary>
        /// True when any order needs recovery or any command has an ambiguous receipt. It reads a
        /// snapshot without the gate.
        /// </summary>
        public bool HasUnresolvedOrderRecovery { get { var snapshot = Snapshot();
            foreach (var view in snapshot.Orders) if (view.RecoveryRequired) return true;
            foreach (var captured in snapshot.Commands) if (captured.Receipt?.Status == ReceiptStatus.Unknown) return true;
            return false; } }
        /// <summary>
        /// Under the gate: adoptions are invalidated when no inventory is held, and cached amend
        /// terms are applied or dropped. Events are then drained and the application ticked outside
        /// the gate, and finally strategy evidence is refreshed and full-close stops advanced under
        /// the gate.
        /// </summary>
        public void Tick()
        {
            lock (gate)
            {
                if (stopping) return;
                if (!warm.TryGetInventory(out _)) application.InvalidateAdoptions(Context, Generation);
                foreach (var command in application.Snapshot().Commands)
                    if (earlyAmendTerms.TryGetValue(command.Command.Id, out var normalized))
                    {
                        // Timed-out or ambiguous amends are reconciled with the cached terms on
                        // every tick; entries are dropped once the amend is Rejected, NotSupported
                        // or Accepted.
                        if (command.AmendStatus == AmendStatus.Unknown ||
                            command.AmendStatus == AmendStatus.AcceptedPendingEvidence)
                            application.ReconcileAmend(command.Command.Id, normalized);
                        else if (command.AmendStatus == AmendStatus.Rejected ||
                            command.AmendStatus == AmendStatus.NotSent ||
                            command.AmendStatus == AmendStatus.Accepted)
                            earlyAmendTerms.Remove(command.Command.Id);
                    }
            }
            drainEvents();
            application.Tick();
            lock (gate) { RefeedStrategyEvidence(); TickFullCloseEntryStops(); }
        }
        /// <summary>
        /// Passes straight to the readiness service; force is forwarded unchanged.
        /// </summary>
        public Task<PreparationFacts> RefreshInBackgroundAsync(InstrumentKey instrument, CancellationToken token,
            bool force = false)
        {
            return warm.RefreshAsync(instrument, token, force);
        }
        /// <summary>
        /// Limit entry; the execution policy defaults to good-till-cancel.
        /// </summary>
        public LocalPreparationResult PrepareLimit(TradingContext capturedContext, InstrumentKey instrument, string intentId, PositionSide side, decimal requestedQuantity,
            decimal requestedPrice, TradingPositionMode expectedMode, ProtectionAttachment protection = null, long lifetimeMilliseconds = 3000L,
            LimitExecutionPolicy limitExecutionPolicy = LimitExecutionPolicy.Gtc)
        { return PrepareEntry(false, capturedContext, instrument, intentId, side,
            requestedQuantity, requestedPrice, expectedMode, protection, lifetimeMilliseconds,
            limitExecutionPolicy); }

        /// <summary>
        /// Market entry; requestedPrice carries the reference price instead of a limit.
        /// </summary>
        public LocalPreparationResult PrepareMarket(TradingContext capturedContext, InstrumentKey instrument, string intentId, PositionSide side, decimal requestedQuantity,
            decimal referencePrice, TradingPositionMode expectedMode, ProtectionAttachment protection = null, long lifetimeMilliseconds = 3000L)
        { return PrepareEntry(true, capturedContext, instrument, intentId, side,
            requestedQuantity, referencePrice, expectedMode, protection, lifetimeMilliseconds); }

        /// <summary>
        /// Refuses entries during a full close and requires current facts, which are pushed into
        /// the application before preparation. A prepared limit entry on either budgeted exchange
        /// records its budget.
        /// </summary>
        private LocalPreparationResult PrepareEntry(bool market, TradingContext capturedContext, InstrumentKey instrument, string intentId, PositionSide side,
            decimal requestedQuantity, decimal requestedPrice, TradingPositionMode expectedMode, ProtectionAttachment protection, long lifetimeMilliseconds,
            LimitExecutionPolicy limitExecutionPolicy = LimitExecutionPolicy.Gtc)
        {
            lock (gate)
            {
                CheckScope(capturedContext, instrument);
                CheckFullCloseEntrySuppression(instrument);
                if (!warm.TryGetFacts(instrument, out var facts))
                    throw new InvalidOperationException("Account readiness expired; background synchronization is required.");
                application.UpdateFacts(facts);
                var capture = application.Capture(instrument);
                var result = market
                    ? application.PrepareMarket(capture, intentId, side, requestedQuantity, requestedPrice,
                        lifetimeMilliseconds, expectedMode, protection, 1.05m)
                    : application.PrepareLimit(capture, intentId, side, requestedQuantity, requestedPrice,
                        lifetimeMilliseconds, expectedMode, protection, 1.05m, limitExecutionPolicy);
                // Budgets are recorded only for prepared limit entries whose venue exchange is
                // "BYBIT" or "BINGX"; market entries get none.
                if (!market && result.Prepared && (Context.Connection.Venue.Exchange == "BYBIT" ||
                    Context.Connection.Venue.Exchange == "BINGX"))
                {
                    // Money is the requested quantity times the prepared command price, and the
                    // ceiling is the prepared quantity. Example: request 2 with a command price of
                    // 100 gives money 200, ceiling 2. An existing budget for the same id is kept.
                    decimal money = requestedQuantity * result.Command.Price;
                    if (!entryMoveBudgets.ContainsKey(result.Command.Id))
                        entryMoveBudgets.Add(result.Command.Id, new EntryMoveBudget
                        {
                            Original = result.Command,
                            Money = money,
                            Ceiling = result.Command.Quantity
                        });
                }
                return result;
            }
        }

        /// <summary>
        /// Cancels are never blocked by a full close. Observed targets lose their adoptions when no
        /// inventory is held, and facts are refreshed when available but not required.
        /// </summary>
        public LocalPreparationResult PrepareCancel(TradingContext capturedContext, InstrumentKey instrument, string commandId,
            ExecutionOrderView capturedTarget, long lifetimeMilliseconds = 3000L,
            ObservedOrderRole? expectedObservedRole = null)
        { lock (gate) { CheckScope(capturedContext, instrument);
            if (capturedTarget.Origin == ExecutionOrderOrigin.ExternalObserved &&
                !warm.TryGetInventory(out _)) application.InvalidateAdoptions(Context, Generation);
            if (warm.TryGetFacts(instrument, out var facts))
                application.UpdateFacts(facts);
            return application.PrepareCancel(application.Capture(instrument), commandId,
                capturedTarget, lifetimeMilliseconds, expectedObservedRole); } }

        /// <summary>
        /// Entry-role moves are refused during a full close, current facts are required and manual
        /// edit blocks apply. Budgeted entries are then rounded and held to their original money
        /// and quantity ceiling.
        /// </summary>
        public LocalPreparationResult PrepareMove(TradingContext capturedContext, InstrumentKey instrument, string commandId, ExecutionOrderView capturedTarget, decimal newPrice,
            long lifetimeMilliseconds = 3000L)
        {
            lock (gate)
            {
                CheckScope(capturedContext, instrument);
                if (capturedTarget.Role == ObservedOrderRole.Entry)
                    CheckFullCloseEntrySuppression(instrument);
                if (capturedTarget.Origin == ExecutionOrderOrigin.ExternalObserved &&
                    !warm.TryGetInventory(out _)) application.InvalidateAdoptions(Context, Generation);
                if (!warm.TryGetFacts(instrument, out var facts))
                    throw new InvalidOperationException("Order rules expired; background synchronization is required.");
                application.UpdateFacts(facts);
                string blocked = ManualLimitEditBlockReason(capturedTarget, false);
                if (blocked != null) throw new NotSupportedException(blocked);
                if (BudgetedEntryMove(capturedTarget))
                {
                    var budget = OriginalEntryMoveBudget(capturedTarget);
                    var capabilities = transport.GetCapabilities(instrument);
                    if (newPrice <= 0m || capabilities == null ||
                        capabilities.PriceTick <= 0m || capabilities.QuantityStep <= 0m)
                        throw new ArgumentException("Move price or original instrument precision is unavailable.");
                    // Rounds to the price tick, away from the market on each side: Long floors,
                    // Short ceils. Example: tick 0.5 and 100.7 give 100.5 for Long and 101.0 for
                    // Short.
                    var price = (capturedTarget.Side == PositionSide.Long
                        ? decimal.Floor(newPrice / capabilities.PriceTick)
                        : decimal.Ceiling(newPrice / capabilities.PriceTick)) * capabilities.PriceTick;
                    if (price <= 0m) throw new ArgumentException("Move price is below instrument precision.");
                    // On this exchange a move may change only the price, so it is refused when the
                    // current quantity exceeds the ceiling or the notional at the new price
                    // exceeds the money. Example: money 200, quantity 2, price 101 gives 202 and
                    // is refused.
                    if (Context.Connection.Venue.Exchange == "BINGX")
                    {
                        if (capturedTarget.KnownQuantity!.Value > budget.Ceiling ||
                            capturedTarget.KnownQuantity.Value * price > budget.Money)
                            throw new NotSupportedException(
                                "This move requires quantity reduction to preserve the original entry budget; this exchange price route does not support that combination.");
                        return application.PrepareMove(application.Capture(instrument),
                            commandId, capturedTarget, price, lifetimeMilliseconds, capturedTarget.Role);
                    }
                    // Otherwise the quantity shrinks to fit the money. Example: money 200, price
                    // 110, ceiling 2, known 2, step 0.1 gives 200/110 = 1.818…, floored to 1.8.
                    decimal allowance = Math.Min(budget.Ceiling, capturedTarget.KnownQuantity!.Value);
                    decimal quantity = decimal.Floor(Math.Min(budget.Money / price, allowance) /
                        capabilities.QuantityStep) * capabilities.QuantityStep;
                    // The reduced quantity must still meet the instrument's minimum quantity and
                    // minimum notional at the new price.
                    if (quantity <= 0m || quantity < capabilities.MinimumQuantity ||
                        quantity * price < capabilities.MinimumNotional)
                        throw new ArgumentException("Original entry budget is below the instrument minimum lot or notional at this price.");
                    // A quantity at or below what is already filled would leave nothing to rest,
                    // so the move is refused.
                    if (quantity <= capturedTarget.Filled)
                        throw new InvalidOperationException("Original entry budget is exhausted by actual fills; cancel the remaining entry.");
                    // Price and quantity change together, so the atomic amend route is forced.
                    var result = application.PrepareAmend(application.Capture(instrument),
                        commandId, capturedTarget, quantity, price, lifetimeMilliseconds,
                        capturedTarget.Role, AmendRoute.NativeAtomic);
                    // The ceiling only moves down; a prepared decrease limits every later edit
                    // even if this one is never submitted.
                    if (result.Prepared) budget.Ceiling = Math.Min(budget.Ceiling, result.Command.Quantity);
                    return result;
                }
                // Entries without a budget move at the requested price with no rounding here.
                return application.PrepareMove(application.Capture(instrument), commandId,
                    capturedTarget, newPrice, lifetimeMilliseconds, capturedTarget.Role);
            }
        }

        /// <summary>
        /// Entry-role edits are refused during a full close. The total must be positive and an
        /// exact multiple of the quantity step; example: step 0.01 rejects 1.005. Budgeted entries
        /// may not go above their ceiling, and a prepared edit lowers that ceiling.
        /// </summary>
        public LocalPreparationResult PrepareQuantityEdit(TradingContext capturedContext,
            InstrumentKey instrument, string commandId, ExecutionOrderView capturedTarget,
            decimal desiredTotalQuantity, long lifetimeMilliseconds = 3000L)
        {
            lock (gate)
            {
                CheckScope(capturedContext, instrument);
                if (capturedTarget.Role == ObservedOrderRole.Entry)
                    CheckFullCloseEntrySuppression(instrument);
                string blocked = ManualLimitEditBlockReason(capturedTarget, true);
                if (blocked != null) throw new NotSupportedException(blocked);
                if (capturedTarget.Origin == ExecutionOrderOrigin.ExternalObserved &&
                    !warm.TryGetInventory(out _)) application.InvalidateAdoptions(Context, Generation);
                var capabilities = transport.GetCapabilities(instrument);
                if (capabilities == null || capabilities.QuantityStep <= 0m ||
                    desiredTotalQuantity <= 0m ||
                    desiredTotalQuantity % capabilities.QuantityStep != 0m)
                    throw new ArgumentException("Enter an exact positive total quantity matching the instrument step.");
                if (!warm.TryGetFacts(instrument, out var facts))
                    throw new InvalidOperationException("Order rules expired; background synchronization is required.");
                application.UpdateFacts(facts);
                var budget = BudgetedEntryMove(capturedTarget) ? OriginalEntryMoveBudget(capturedTarget) : null;
                if (budget != null && desiredTotalQuantity > budget.Ceiling)
                    throw new InvalidOperationException("An earlier prepared decrease limits this original entry quantity.");
                // The native price is reused, so only the quantity changes; the edit-block check
                // above already required that price to be known.
                var result = application.PrepareAmend(application.Capture(instrument), commandId,
                    capturedTarget, desiredTotalQuantity, capturedTarget.NativePrice.GetValueOrDefault(),
                    lifetimeMilliseconds, capturedTarget.Role);
                if (result.Prepared && budget != null)
                    budget.Ceiling = Math.Min(budget.Ceiling, result.Command.Quantity);
                return result;
            }
        }

        /// <summary>
        /// Only local ordinary-limit entries on the two venues named in PrepareEntry are budgeted.
        /// </summary>
        private bool BudgetedEntryMove(ExecutionOrderView target)
        {
            return (Context.Connection.Venue.Exchange == "BYBIT" ||
                    Context.Connection.Venue.Exchange == "BINGX") &&
                target.Origin == ExecutionOrderOrigin.TerminalCommand &&
                target.Role == ObservedOrderRole.Entry &&
                target.OrderKind == ObservedOrderKind.Limit;
        }

        /// <summary>
        /// Finds the single original non-amend limit entry for the target and returns its budget,
        /// creating it from that original if none exists. Identity, native id and position mode
        /// must still match, and the ceiling is lowered to the known quantity and to every amend's
        /// desired total. Example: original 3 at 50 gives money 150; known 2.5 and an amend for 2
        /// leave ceiling 2.
        /// </summary>
        private EntryMoveBudget OriginalEntryMoveBudget(ExecutionOrderView target)
        {
            if (!target.Target.Context.Equals(Context) || target.Generation != Generation ||
                target.RecoveryRequired || target.IdentityVerified != true ||
                target.TermsConfirmed != true || target.NativeOrderId == null || target.KnownQuantity == null)
                throw new InvalidOperationException("Original registered entry identity is unavailable.");
            // A replacement order keeps the money authority of the entry it replaced.
            var key = target.Target;
            var commands = application.Snapshot().Commands;
            for (ExecutionCommand replaced; (replaced = commands.Select(item => item.Command).FirstOrDefault(command =>
                     command.Primitive == ExecutionPrimitive.AmendLimit && command.Amend.ReplacementOrderId.Equals(key))) != null;)
                key = replaced.Amend.OriginalTarget;
            var originals = commands
                .Where(item => item.Command.Id.Equals(key) &&
                    item.Command.IsEntry && item.Command.Primitive == ExecutionPrimitive.Limit &&
                    item.Command.Amend == null)
                .Select(item => item.Command).ToArray();
            // Zero or several originals, a missing basis, a newer generation, non-positive terms
            // or a side mismatch all mean no budget can be trusted.
            if (originals.Length != 1 || originals[0].Basis == null || originals[0].Generation > Generation ||
                originals[0].Quantity <= 0m || originals[0].Price <= 0m || originals[0].Side != target.Side)
                throw new InvalidOperationException(
                    "Original entry money authority is unavailable; current settings cannot replace it.");
            var original = originals[0];
            if (!entryMoveBudgets.TryGetValue(target.Target, out var budget))
            {
                budget = new EntryMoveBudget
                {
                    Original = original,
                    Money = original.Quantity * original.Price,
                    Ceiling = original.Quantity
                };
                entryMoveBudgets.Add(target.Target, budget);
            }
            // The first time this check passes, the native id is bound; after that a different
            // native id, or a changed position mode, throws.
            if (!budget.Original.Id.Equals(original.Id) ||
                budget.Original.Generation != original.Generation ||
                budget.Original.Quantity != original.Quantity ||
                budget.Original.Price != original.Price ||
                (budget.NativeId != null && budget.NativeId != target.NativeOrderId) ||
                !warm.TryGetFacts(target.Target.Instrument, out var currentFacts) ||
                currentFacts.PositionMode != original.Basis.PositionMode)
                throw new InvalidOperationException("Original entry scope, identity or mode changed.");
            budget.NativeId = target.NativeOrderId;
            budget.Ceiling = Math.Min(budget.Ceiling, target.KnownQuantity.Value);
            // Every amend that targets this entry, prepared or submitted, caps the ceiling at its
            // desired total quantity.
            foreach (var subsequent in application.Snapshot().Commands.Where(item =>
                item.Command.Amend != null && item.Command.Amend.OriginalTarget.Equals(target.Target)))
                budget.Ceiling = Math.Min(budget.Ceiling, subsequent.Command.Amend.DesiredTotalQuantity);
            return budget;
        }

        /// <summary>
        /// Passes straight to the readiness service, without the gate or scope check.
        /// </summary>
        public bool TryGetPositions(InstrumentKey instrument, out PreparationFacts metadata,
            out IReadOnlyDictionary<PositionKey, decimal> quantities)
        {
            return warm.TryGetPositionObservation(instrument, out metadata, out quantities);
        }

        /// <summary>
        /// Closes are allowed during a full close. The target must belong to the captured scope,
        /// and a current position observation is pushed into the application before preparation.
        /// </summary>
        public LocalPreparationResult PrepareClose(TradingContext capturedContext, InstrumentKey instrument, string intentId, PositionKey target,
            ExecutionPrimitive primitive, decimal fraction, decimal priceOrReference, long lifetimeMilliseconds = 3000L)
        {
            lock (gate)
            {
                CheckScope(capturedContext, instrument);
                if (!target.Context.Equals(capturedContext) || !target.Instrument.Equals(instrument))
                    throw new ArgumentException("Foreign closing position.");
                if (!warm.TryGetPositionObservation(instrument, out var facts,
                    out var observed))
                    throw new InvalidOperationException("Position evidence expired; background synchronization is required.");
                application.UpdatePositions(PositionObservation(facts, observed));
                return application.PrepareClose(application.Capture(instrument), intentId, target,
                    primitive, fraction, priceOrReference, lifetimeMilliseconds);
            }
        }

        /// <summary>
        /// Raised under the gate just before an entry is submitted or an entry strategy starts,
        /// after the full-close check has passed.
        /// </summary>
        internal event Action<ExecutionCommand> OriginalEntrySubmitting;
        /// <summary>
        /// After the license check, amends of entry-role orders are refused during a full close and
        /// budgeted amends are checked against their budget. Entries are refused during a full
        /// close and raise OriginalEntrySubmitting. The application then submits the command.
        /// </summary>
        public Task<DispatchReceipt> SubmitAsync(ExecutionCommand command,
            CancellationToken cancellation = default)
        {
            // When a current license client exists and disallows personal commands, nothing is
            // submitted; this check runs before the gate.
            if (LicenseClient.Current != null && !LicenseClient.Current.PersonalCommandsAllowed)
                throw new InvalidOperationException("Profit Days context forbids exchange execution.");
            lock (gate)
            {
                CheckScope(command.Id.Context, command.Id.Instrument);
                if (command.Amend != null && application.Snapshot().Orders.Any(order =>
                    order.Target.Equals(command.Amend.OriginalTarget) && order.Role == ObservedOrderRole.Entry))
                    CheckFullCloseEntrySuppression(command.Id.Instrument);
                if (command.Amend != null)
                {
                    var entry = application.Snapshot().Orders.FirstOrDefault(order =>
                        order.Target.Equals(command.Amend.OriginalTarget));
                    if (entry != null && BudgetedEntryMove(entry))
                    {
                        var budget = OriginalEntryMoveBudget(entry);
                        // A budgeted amend must keep quantity at or below the ceiling and quantity
                        // times price at or below the money. Example: money 200, ceiling 2; 1.9 at
                        // 105 (199.5) passes, 2 at 101 (202) is refused.
                        if (command.Quantity > budget.Ceiling ||
                            command.Quantity * command.Price > budget.Money)
                            throw new InvalidOperationException(
                                "Amendment exceeds the original entry budget or an already prepared decrease.");
                    }
                }
                if (command.IsEntry) CheckFullCloseEntrySuppression(command.Id.Instrument);
                if (command.IsEntry) OriginalEntrySubmitting?.Invoke(command);
                return application.SubmitAsync(command, cancellation);
            }
        }
        /// <summary>
        /// Reads from the application without taking the gate.
        /// </summary>
        public ExecutionApplicationView Snapshot() => application.Snapshot();
        /// <summary>
        /// Checks scope without the gate, then writes the bounded trace for one instrument; it
        /// throws when the lane has no trace buffer.
        /// </summary>
        public string ExportTrace(string directory, InstrumentKey instrument)
        {
            CheckScope(Context, instrument);
            if (diagnosticTrace == null) throw new InvalidOperationException(
                "The execution observer does not provide a bounded trace buffer.");
            return ExecutionTraceExport.Write(directory, Context, instrument,
                diagnosticTrace);
        }
        /// <summary>
        /// The protected position must belong to the captured scope. Current positions are pushed
        /// before preparation, and an exact native identity can be named.
        /// </summary>
        public PositionProtectionPreparationResult PrepareProtection(TradingContext capturedContext,
            InstrumentKey instrument, string commandId, PositionKey target,
            PositionProtectionRole role, PositionProtectionAction action, decimal? trigger,
            ProtectionTriggerBasis basis, long lifetimeMilliseconds = 3000L,
            NativeProtectionIdentity exactIdentity = null)
        {
            lock (gate)
            {
                CheckScope(capturedContext, instrument);
                if (!target.Context.Equals(capturedContext) ||
                    !target.Instrument.Equals(instrument))
                    throw new ArgumentException("Foreign protection position.");
                if (!warm.TryGetPositionObservation(instrument, out var facts,
                    out var quantities)) throw new InvalidOperationException(
                        "Position evidence expired; background synchronization is required.");
                application.UpdatePositions(PositionObservation(facts, quantities));
                return application.PrepareProtection(application.Capture(instrument), commandId,
                    target, role, action, trigger, basis, lifetimeMilliseconds,
                    exactIdentity);
            }
        }
        /// <summary>
        /// Scope-checked under the gate; the application owns the submission.
        /// </summary>
        public Task<DispatchReceipt> SubmitProtectionAsync(PositionProtectionIntent intent,
            CancellationToken cancellation = default)
        {
            lock (gate)
            {
                CheckScope(intent.Id.Context, intent.Id.Instrument);
                return application.SubmitProtectionAsync(intent, cancellation);
            }
        }
        /// <summary>
        /// Reads from the application without taking the gate.
        /// </summary>
        public IReadOnlyList<PositionProtectionView> SnapshotProtection()
        { return application.SnapshotProtection(); }

        /// <summary>
        /// The native client order id the transport derived for a terminal-created order, or null
        /// when the transport names none.
        /// </summary>
        internal string NativeClientOrderId(OrderKey target) =>
            transport is IExecutionNativeClientIdentity identity &&
            identity.TryGetNativeClientOrderId(target, out string token) ? token : null;

        /// <summary>
        /// Hands a native protection inventory, received at the given local instant, to the
        /// application; a stopping lane adopts nothing, and the application refuses a foreign one.
        /// </summary>
        public bool ObserveProtectionInventory(ProtectionObservationInventory inventory, long receivedLocalInstantMs)
        {
            lock (gate) return !stopping && application.AdoptProtectionInventory(inventory);
        }
        /// <summary>
        /// Reads from the application without taking the gate.
        /// </summary>
        public IReadOnlyList<CurrentPositionProtectionView> SnapshotCurrentProtection()
        { return application.SnapshotCurrentProtection(); }

        /// <summary>
        /// Reads from the application without taking the gate.
        /// </summary>
        public IReadOnlyList<AccountConfigurationView> SnapshotAccountConfiguration()
        { return application.SnapshotAccountConfiguration(); }
        /// <summary>
        /// Returns null when the transport lacks account configuration support or its capability
        /// lookup throws.
        /// </summary>
        public AccountConfigurationCapabilities GetAccountConfigurationCapabilities(
            PositionKey target, TradingPositionMode mode)
        {
            try { return (transport as IAccountConfigurationTransport)?
                .GetAccountConfigurationCapabilities(target, mode); }
            catch { return null; }
        }
        /// <summary>
        /// Leverage goes to the basic overload; other operations need the per-operation interface
        /// and also return null when it is missing or throws.
        /// </summary>
        public AccountConfigurationCapabilities GetAccountConfigurationCapabilities(
            PositionKey target, TradingPositionMode mode,
            AccountConfigurationOperation operation)
        {
            if (operation == AccountConfigurationOperation.SetLeverage)
                return GetAccountConfigurationCapabilities(target, mode);
            try { return (transport as IAccountConfigurationOperationCapabilities)?
                .GetAccountConfigurationCapabilities(target, mode, operation); }
            catch { return null; }
        }
        /// <summary>
        /// Capabilities must belong to this context and generation, be unexpired and support the
        /// operation. Operations other than leverage also need mutation readiness that is current
        /// on the monotonic clock.
        /// </summary>
        public bool HasCurrentConfigurationReadiness(
            AccountConfigurationCapabilities caps, AccountConfigurationOperation operation)
        {
            lock (gate) return !stopping && caps != null &&
                caps.Target.Context.Equals(Context) && caps.Generation == Generation &&
                caps.DeadlineMilliseconds > clock.MonotonicMilliseconds &&
                caps.Supports(operation) && (operation == AccountConfigurationOperation.SetLeverage ||
                    caps.MutationReadiness?.Ready(clock.MonotonicMilliseconds) == true);
        }
        /// <summary>
        /// Same demand pattern as RequestOrdinaryLimitObservation: expired entries are purged, at
        /// most 64 instruments are kept, and each request resets a 4000 ms expiry.
        /// RefreshConfigurationInBackgroundAsync reads the demand.
        /// </summary>
        public bool RequestAccountModeObservation(InstrumentKey instrument)
        {
            lock (gate)
            {
                CheckScope(Context, instrument);
                var now = clock.MonotonicMilliseconds;
                var expired = new List<InstrumentKey>();
                foreach (var pair in configurationObservationDemand)
                    if (pair.Value <= now) expired.Add(pair.Key);
                foreach (var key in expired) configurationObservationDemand.Remove(key);
                if (!configurationObservationDemand.ContainsKey(instrument) &&
                    configurationObservationDemand.Count >= 64) return false;
                configurationObservationDemand[instrument] = now + 4000L;
                return true;
            }
        }
        /// <summary>
        /// Leverage goes through the shared configuration path with no margin or position mode.
        /// </summary>
        public AccountConfigurationPreparationResult PrepareLeverage(TradingContext capturedContext,
            InstrumentKey instrument, string commandId, PositionKey target,
            decimal leverage, long lifetimeMilliseconds = 3000)
        {
            return PrepareConfiguration(capturedContext, instrument, commandId, target,
                AccountConfigurationOperation.SetLeverage, leverage, null, null, lifetimeMilliseconds);
        }
        /// <summary>
        /// Accepts only margin or position operations, each with exactly its own mode. Example:
        /// Margin needs marginMode set and positionMode null.
        /// </summary>
        public AccountConfigurationPreparationResult PrepareAccountMode(TradingContext capturedContext,
            InstrumentKey instrument, string commandId, PositionKey target,
            AccountConfigurationOperation operation, TradingMarginMode? marginMode,
            TradingPositionMode? positionMode, long lifetimeMilliseconds = 3000)
        {
            if (operation != AccountConfigurationOperation.SetMarginMode &&
                operation != AccountConfigurationOperation.SetPositionMode)
                throw new ArgumentException("Select a margin or position mode operation.", nameof(operation));
            if ((operation == AccountConfigurationOperation.SetMarginMode &&
                 (marginMode == null || positionMode != null)) ||
                (operation == AccountConfigurationOperation.SetPositionMode &&
                 (positionMode == null || marginMode != null)))
                throw new ArgumentException("Configuration operation and requested mode must agree.");
            return PrepareConfiguration(capturedContext, instrument, commandId, target,
                operation, null, marginMode, positionMode, lifetimeMilliseconds);
        }
        /// <summary>
        /// The target must belong to the captured scope. Current positions are pushed first,
        /// because account settings are prepared against them.
        /// </summary>
        private AccountConfigurationPreparationResult PrepareConfiguration(TradingContext capturedContext,
            InstrumentKey instrument, string commandId, PositionKey target,
            AccountConfigurationOperation operation, decimal? leverage,
            TradingMarginMode? marginMode, TradingPositionMode? positionMode,
            long lifetimeMilliseconds)
        {
            lock (gate)
            {
                CheckScope(capturedContext, instrument);
                if (!target.Context.Equals(capturedContext) || !target.Instrument.Equals(instrument))
                    throw new ArgumentException("Foreign configuration target.");
                if (!warm.TryGetPositionObservation(instrument, out var facts,
                    out var quantities)) throw new InvalidOperationException(
                        "Account settings expired; background synchronization required.");
                application.UpdatePositions(PositionObservation(facts, quantities));
                return application.PrepareAccountConfiguration(application.Capture(instrument),
                    commandId, target, operation, leverage, marginMode, positionMode, lifetimeMilliseconds);
            }
        }
        /// <summary>
        /// The application's task is started under the gate and awaited outside it. Accepted,
        /// ambiguous or rejected outcomes then invalidate readiness unless the lane is stopping, so
        /// the next facts show the exchange's settings.
        /// </summary>
        public async Task<DispatchReceipt> SubmitAccountConfigurationAsync(
            AccountConfigurationIntent intent, CancellationToken cancellation = default)
        {
            Task<DispatchReceipt> task;
            lock (gate) { CheckScope(intent.Id.Context, intent.Id.Instrument);
                task = application.SubmitAccountConfigurationAsync(intent, cancellation); }
            var receipt = await task.ConfigureAwait(false);
            if (receipt.Status == ReceiptStatus.Accepted ||
                receipt.Status == ReceiptStatus.Unknown ||
                receipt.Status == ReceiptStatus.Rejected)
                lock (gate) if (!stopping) warm.Invalidate(false);
            return receipt;
        }
        /// <summary>
        /// A recovery already running for the same command is shared. Tasks that finish at once are
        /// never stored, and the continuation removes only its own entry, so a newer recovery for
        /// the same id stays registered.
        /// </summary>
        public Task<bool> RecoverAccountConfigurationAsync(
            OrderKey commandId, CancellationToken cancellation = default)
        {
            lock (gate)
            {
                CheckScope(commandId.Context, commandId.Instrument);
                if (configurationRecoveries.TryGetValue(commandId, out var running) && !running.IsCompleted)
                    return running;
                var task = application.RecoverAccountConfigurationAsync(
                    application.Capture(commandId.Instrument), commandId, cancellation);
                if (!task.IsCompleted)
                {
                    configurationRecoveries[commandId] = task;
                    task.ContinueWith(_ => { lock (gate)
                        if (configurationRecoveries.TryGetValue(commandId, out var current) &&
                            ReferenceEquals(current, task)) configurationRecoveries.Remove(commandId); },
                        CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                }
                return task;
            }
        }
        /// <summary>
        /// Recovers at most one unresolved global configuration per call, round-robin after the
        /// last id tried, with a 5000 ms limit linked to the caller's token. Only caller
        /// cancellation propagates.
        /// </summary>
        public async Task RefreshGlobalConfigurationInBackgroundAsync(CancellationToken cancellation)
        {
            var recoverable = new List<AccountConfigurationView>();
            foreach (var view in SnapshotAccountConfiguration())
                if (view.IsCurrent && view.Intent.Capabilities.Scope ==
                        AccountConfigurationScope.AccountGlobal &&
                    view.Status != AccountConfigurationStatus.NotSent &&
                    view.Status != AccountConfigurationStatus.Rejected &&
                    view.Status != AccountConfigurationStatus.Confirmed)
                    recoverable.Add(view);
            // An empty list resets the cursor, so the next unresolved intent is tried from the
            // front.
            if (recoverable.Count == 0) { lastGlobalConfigurationRecovery = null; return; }
            int first = 0;
            if (lastGlobalConfigurationRecovery != null)
                for (int index = 0; index < recoverable.Count; index++)
                    if (recoverable[index].Intent.Id.Equals(lastGlobalConfigurationRecovery.Value))
                    { first = (index + 1) % recoverable.Count; break; }
            var intent = recoverable[first].Intent;
            lastGlobalConfigurationRecovery = intent.Id;
            cancellation.ThrowIfCancellationRequested();
            try
            {
                using (var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    bounded.CancelAfter(5000);
                    await RecoverAccountConfigurationAsync(intent.Id, bounded.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
            catch { }
        }
        /// <summary>
        /// Recovers each unresolved instrument-scoped configuration in turn and forces a readiness
        /// refresh after any that returns true. It then serves an unexpired mode-observation demand
        /// by refreshing position and margin capabilities.
        /// </summary>
        public async Task RefreshConfigurationInBackgroundAsync(InstrumentKey instrument,
            CancellationToken cancellation)
        {
            foreach (var view in SnapshotAccountConfiguration())
                if (view.IsCurrent &&
                    view.Intent.Capabilities.Scope != AccountConfigurationScope.AccountGlobal &&
                    view.Intent.Target.Instrument.Equals(instrument) &&
                    view.Status != AccountConfigurationStatus.NotSent &&
                    view.Status != AccountConfigurationStatus.Rejected &&
                    view.Status != AccountConfigurationStatus.Confirmed)
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (await RecoverAccountConfigurationAsync(
                        view.Intent.Id, cancellation).ConfigureAwait(false))
                        await warm.RefreshAsync(instrument, cancellation, true).ConfigureAwait(false);
                }
            bool observeModes;
            lock (gate)
            {
                // Expired demands, and all demands while stopping, are removed here; an unexpired
                // one stays, so later calls keep refreshing until it expires.
                observeModes = !stopping &&
                    configurationObservationDemand.TryGetValue(instrument, out var expires) &&
                    expires > clock.MonotonicMilliseconds;
                if (!observeModes) configurationObservationDemand.Remove(instrument);
            }
            if (observeModes && transport is IAccountConfigurationCapabilitiesRefresh refresh &&
                warm.TryGetPositionObservation(instrument, out var metadata, out _))
            {
                // Capabilities are refreshed against the Long key of the instrument, using the
                // observed position mode.
                var target = new PositionKey(Context, instrument, PositionSide.Long);
                foreach (var operation in new[] {
                    AccountConfigurationOperation.SetPositionMode,
                    AccountConfigurationOperation.SetMarginMode })
                {
                    cancellation.ThrowIfCancellationRequested();
                    // An operation the transport does not support or cannot refresh yet is skipped
                    // without ending the loop.
                    try { await refresh.RefreshAccountConfigurationCapabilitiesAsync(
                        target, metadata.PositionMode, operation, cancellation).ConfigureAwait(false); }
                    catch (NotSupportedException) { } catch (InvalidOperationException) { }
                }
            }
        }

        /// <summary>
        /// The orphan identity must belong to the captured scope. Current positions are pushed so
        /// the application can check that the position is flat before removal.
        /// </summary>
        public PositionProtectionPreparationResult PrepareFlatOrphanRemoval(TradingContext capturedContext,
            InstrumentKey instrument, string commandId, NativeProtectionIdentity identity,
            long lifetimeMilliseconds = 3000L)
        {
            lock (gate)
            {
                CheckScope(capturedContext, instrument);
                if (identity == null || !identity.Target.Context.Equals(capturedContext) ||
                    !identity.Target.Instrument.Equals(instrument))
                    throw new ArgumentException("Foreign orphan protection.");
                if (!warm.TryGetPositionObservation(instrument, out var facts,
                    out var quantities)) throw new InvalidOperationException(
                        "Position evidence expired.");
                application.UpdatePositions(PositionObservation(facts, quantities));
                return application.PrepareFlatOrphanRemoval(application.Capture(instrument),
                    commandId, identity, lifetimeMilliseconds);
            }
        }
        /// <summary>
        /// Shares a running discovery for the same position. Completed tasks are never stored, and
        /// the continuation removes only its own entry.
        /// </summary>
        public Task<bool> DiscoverProtectionAsync(PositionKey target,
            CancellationToken cancellation = default)
        {
            lock (gate)
            {
                CheckScope(target.Context, target.Instrument);
                if (protectionDiscoveries.TryGetValue(target, out var running) &&
                    !running.IsCompleted) return running;
                var task = application.DiscoverProtectionAsync(
                    application.Capture(target.Instrument), target, cancellation: cancellation);
                if (!task.IsCompleted)
                {
                    protectionDiscoveries[target] = task;
                    task.ContinueWith(_ => { lock (gate)
                        if (protectionDiscoveries.TryGetValue(target, out var current) &&
                            ReferenceEquals(current, task)) protectionDiscoveries.Remove(target); },
                        CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                }
                return task;
            }
        }
        /// <summary>
        /// Returns null when the transport lacks protection support or the lookup throws.
        /// </summary>
        public PositionProtectionCapabilities GetProtectionCapabilities(InstrumentKey instrument,
            PositionProtectionRole role, TradingPositionMode mode)
        { try { return (transport as IPositionProtectionTransport)
                ?.GetProtectionCapabilities(instrument, role, mode); }
            catch { return null; } }
        /// <summary>
        /// Needs a position observation. It discovers protection for both sides in turn, then
        /// recovers current, unresolved protections for the instrument whose position is open, plus
        /// orphan removals whatever the quantity.
        /// </summary>
        public async Task RefreshProtectionInBackgroundAsync(InstrumentKey instrument,
            CancellationToken cancellation)
        {
            if (!warm.TryGetPositionObservation(instrument, out var facts, out var positions)) return;
            foreach (PositionSide side in new[] { PositionSide.Long, PositionSide.Short })
            {
                cancellation.ThrowIfCancellationRequested();
                await DiscoverProtectionAsync(new PositionKey(Context, instrument, side),
                    cancellation).ConfigureAwait(false);
            }
            // The quantities come from the observation read at the start, not from any refresh
            // made while discovery ran.
            foreach (var protection in SnapshotProtection())
                if (protection.IsCurrent && protection.Intent.Target.Instrument.Equals(instrument) &&
                    ((positions.TryGetValue(protection.Intent.Target, out var quantity) && quantity > 0m) ||
                     protection.Intent.Purpose == ProtectionCommandPurpose.RemoveFlatOrphan) &&
                    protection.Status != PositionProtectionStatus.Confirmed &&
                    protection.Status != PositionProtectionStatus.Removed &&
                    protection.Status != PositionProtectionStatus.Unknown &&
                    protection.Status != PositionProtectionStatus.Rejected)
                {
                    cancellation.ThrowIfCancellationRequested();
                    await RecoverProtectionAsync(protection.Intent.Id,
                        cancellation).ConfigureAwait(false);
                }
        }
        /// <summary>
        /// Shares a running recovery for the same command, using the same removal-by-identity
        /// pattern as DiscoverProtectionAsync.
        /// </summary>
        public Task<bool> RecoverProtectionAsync(OrderKey commandId,
            CancellationToken cancellation = default)
        {
            lock (gate)
            {
                CheckScope(commandId.Context, commandId.Instrument);
                if (protectionRecoveries.TryGetValue(commandId, out var running) &&
                    !running.IsCompleted) return running;
                var task = application.RecoverProtectionAsync(
                    application.Capture(commandId.Instrument), commandId, cancellation);
                if (!task.IsCompleted)
                {
                    protectionRecoveries[commandId] = task;
                    task.ContinueWith(_ => { lock (gate)
                        if (protectionRecoveries.TryGetValue(commandId, out var current) &&
                            ReferenceEquals(current, task)) protectionRecoveries.Remove(commandId); },
                        CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                }
                return task;
            }
        }
        /// <summary>
        /// Passes straight to the readiness service, without the gate or scope check.
        /// </summary>
        public bool TryGetFacts(InstrumentKey instrument, out PreparationFacts facts)
        { return warm.TryGetFacts(instrument, out facts); }

        /// <summary>
        /// Passes straight to the transport, without the gate or scope check.
        /// </summary>
        public ExecutionCapabilities GetCapabilities(InstrumentKey instrument)
        { return transport.GetCapabilities(instrument); }

        /// <summary>
        /// The permission is stored locally only after the application accepts it, so the two never
        /// disagree about a rejected update.
        /// </summary>
        public bool UpdateSessionPermission(ExecutionSessionPermission permission)
        {
            lock (gate)
            {
                if (stopping || !application.UpdateSessionPermission(permission)) return false;
                this.permission = permission;
                return true;
            }
        }
        /// <summary>
        /// The local permission is always cleared, even while stopping; the application is told
        /// only when the lane is not stopping.
        /// </summary>
        public bool InvalidateSessionPermission()
        {
            lock (gate) { permission = null; return !stopping && application.InvalidateSessionPermission(Context, Generation); }
        }
        /// <summary>
        /// Re-enters the gate and checks that the stored permission allows writes at the current
        /// monotonic time.
        /// </summary>
        public bool HasCurrentSessionPermission { get { lock (gate) return !stopping && permission != null &&
            permission.AllowsWrite(clock.MonotonicMilliseconds); } }
        /// <summary>
        /// Called without the gate or scope check; the application works from a fresh scope
        /// capture.
        /// </summary>
        public Task<TargetedRecoveryResult> RecoverOrderAsync(InstrumentKey instrument, OrderKey target,
            OrderKey? unknownCommandId = null, CancellationToken cancellation = default)
        { return application.RecoverOrderAsync(application.Capture(instrument), target, unknownCommandId, cancellation); }
        /// <summary>
        /// Draining is reported before any scope mismatch. The context must equal the lane's, and
        /// the lane's context must accept the instrument.
        /// </summary>
        private void CheckScope(TradingContext context, InstrumentKey instrument)
        {
            if (stopping) throw new InvalidOperationException("Execution lane is draining.");
            if (!Context.Equals(context) || !context.Accepts(instrument))
                throw new ArgumentException("Original account/instrument changed.");
        }

        /// <summary>
        /// Under the gate: marks the lane as stopping, fails pending full closes, clears budgets,
        /// recovery maps, demands and cached amend terms, and removes every event subscription. The
        /// application drain is then awaited outside the gate.
        /// </summary>
        public async Task StopAndDrainAsync()
        {
            lock (gate)
            {
                stopping = true;
                DrainFullCloseEntryStops();
                entryMoveBudgets.Clear(); protectionRecoveries.Clear();
                protectionDiscoveries.Clear(); configurationRecoveries.Clear();
                configurationObservationDemand.Clear(); ordinaryLimitDemand.Clear();
                earlyAmendTerms.Clear();
                earlyTermsRetention.Clear();
                if (nativeTermsSource != null) nativeTermsSource.InventoryReceived -= OnNativeTerms;
                warm.InventoryReceived -= OnInventory;
                warm.FactsReady -= OnFacts;
                warm.FactsInvalidated -= OnInvalidated;
                if (warm is ISelectiveTerminalReadiness selective)
                    selective.FactsDirtied -= OnReadinessDirtied;
            }
            await application.StopAndDrainAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// Passes the question and its reason straight to the application.
        /// </summary>
        internal bool CanCleanReleaseManagedOwner(TradingContext originalContext,
            long originalGeneration, out string reason)
        {
            return application.CanCleanReleaseManagedOwner(originalContext,
                originalGeneration, out reason);
        }

        /// <summary>
        /// Limits that later edits of one original limit entry must respect.
        /// </summary>
        private sealed class EntryMoveBudget
        {
            /// <summary>
            /// The original entry command; its id, generation, quantity and price are checked on
            /// every use.
            /// </summary>
            internal ExecutionCommand Original;
            /// <summary>
            /// Most notional any amend may reach: quantity times price.
            /// </summary>
            internal decimal Money;
            /// <summary>
            /// Most quantity any amend may reach. It only ever decreases.
            /// </summary>
            internal decimal Ceiling;
            /// <summary>
            /// Native order id bound the first time the budget is checked; a different id
            /// afterwards throws.
            /// </summary>
            internal string NativeId;
        }

        /// <summary>
        /// State for one pending full close of an instrument, created and changed only under the
        /// lane's gate.
        /// </summary>
        internal sealed class FullCloseEntryStop
        {
            internal readonly ContractFullCloseBarrier Capture;
            /// <summary>
            /// Both completion sources run continuations asynchronously, so completing them under
            /// the gate in Tick does not run awaiting code inside the lock.
            /// </summary>
            internal readonly TaskCompletionSource<FullCloseEntryStop> Settled =
                new TaskCompletionSource<FullCloseEntryStop>(TaskCreationOptions.RunContinuationsAsynchronously);
            internal readonly TaskCompletionSource<FullCloseEntryStop> PositionsReady =
                new TaskCompletionSource<FullCloseEntryStop>(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// Null when the position baseline was not proven; AwaitFullClosePositionsAsync then
            /// refuses to continue.
            /// </summary>
            internal readonly PreparationFacts InitialFacts;
            /// <summary>
            /// A copy of position quantities at capture. A side missing from the map counts as
            /// zero.
            /// </summary>
            internal readonly IReadOnlyDictionary<PositionKey, decimal> InitialPositions;
            /// <summary>
            /// Monotonic time after which Tick fails both tasks.
            /// </summary>
            internal readonly long Deadline;
            /// <summary>
            /// Filled quantity at capture of each reducing order for the captured context,
            /// instrument and generation; only fills beyond these count against expected positions.
            /// </summary>
            internal readonly Dictionary<OrderKey, decimal> InitialReductions;
            /// <summary>
            /// Closing orders registered by the caller; all must end terminal, without recovery,
            /// before the stop is removed.
            /// </summary>
            internal readonly List<OrderKey> ClosingOrders = new List<OrderKey>();
            /// <summary>
            /// Host callback that asks for a newer position observation; Tick calls it once.
            /// </summary>
            internal Action RequirePosition;
            /// <summary>
            /// Revision when the position was demanded; confirmation needs a strictly newer one.
            /// </summary>
            internal long RequiredPositionRevision;
            /// <summary>
            /// Revision at which positions reconciled; PrepareFullCloseRemainder refuses anything
            /// older.
            /// </summary>
            internal long ConfirmedPositionRevision;
            /// <summary>
            /// Ensures RequirePosition is called only once.
            /// </summary>
            internal bool PositionDemanded;
            /// <summary>
            /// Set by CompleteFullCloseDispatch; removal waits for it.
            /// </summary>
            internal bool ClosingDispatched;
            /// <summary>
            /// Quantities at confirmation; closing quantities must match them exactly.
            /// </summary>
            internal IReadOnlyDictionary<PositionKey, decimal> ConfirmedPositions;
            /// <summary>
            /// Set when the cancellation dispatch ran without throwing; settlement waits for it.
            /// </summary>
            internal bool DispatchCompleted;

            internal FullCloseEntryStop(ContractFullCloseBarrier capture,
                PreparationFacts facts, IReadOnlyDictionary<PositionKey, decimal> positions,
                IEnumerable<ExecutionOrderView> orders, long deadline)
            {
                Capture = capture;
                InitialFacts = facts; InitialPositions = positions.ToDictionary(
                    pair => pair.Key, pair => pair.Value);
                // Uses the same filters as the confirmation arithmetic: reducing orders of the
                // captured generation, context and instrument, keyed by order.
                InitialReductions = orders.Where(order => order.IsReducing &&
                    order.Reduction != null && order.Generation == capture.Generation &&
                    order.Reduction.Target.Context.Equals(capture.Context) &&
                    order.Reduction.Target.Instrument.Equals(capture.Instrument))
                    .ToDictionary(order => order.Target, order => order.Filled);
                Deadline = deadline;
            }
        }
    }
}
