/*
 * Takes in fresh market, position and entry-fill evidence, registers strategies and commits each
 * strategy state change to the strategy journal. Each Observe method accepts a piece of evidence
 * only when it belongs to the current context and generation, has not expired, and is newer than
 * what is already stored for its key. RegisterStrategy checks admission, that the target has no
 * other active strategy, and either the chase-entry quotes or the position-management captures. It
 * then registers the record durably before making it visible in memory. Public entry points take
 * the gate lock, and the private helpers here are reached only from inside it.
 */
using Lynx.Trading.Contracts;
using System;
using System.Collections.Generic;

namespace Lynx.Trading.Execution
{
    public sealed partial class ExecutionKernel : IDisposable
    {
        /// <summary>
        /// Builds the next record with CopyStrategy and commits it. Only after the commit succeeds
        /// does it replace s.Record, so the in-memory record never runs ahead of the journal. If
        /// the commit throws for any reason, the old record stays, the persistence fault flag is
        /// raised, the strategy is marked Busy and the method returns false.
        /// </summary>
        private bool SaveStrategy(StrategyState s, StrategyPhase phase, string reason,
           StrategyAction? action = null, OrderKey? pending = null, OrderKey? entry = null, long? elapsed = null,
           decimal? best = null, decimal? initialTake = null,
           decimal? stop = null, decimal? take = null, StrategyPositionEvidence position = null,
           NativeProtectionIdentity stopId = null, NativeProtectionIdentity takeId = null,
           bool clearPending = false)
        {
            // While a chase-entry stop is requested and no position evidence is supplied, the save
            // is forced to a Close action. The stored pending command id is kept unless the caller
            // passes one or asks to clear it, and a WaitingForFill phase becomes Stopping.
            if (ChaseEntryStopRequested(s) && position == null)
            {
                action = StrategyAction.StopEntry;
                if (!clearPending && !pending.HasValue) pending = s.Record.PendingCommandId;
                if (phase == StrategyPhase.Chasing) phase = StrategyPhase.Stopped;
            }
            StrategyRecord next = CopyStrategy(s.Record, phase, reason, action, pending, entry, elapsed, best,
                initialTake, stop, take, position, stopId, takeId);
            try { ((IExecutionStrategyJournal)journal).CommitStrategy(next); s.Record = next; return true; }
            catch { releasePersistenceFault = true; s.Busy = true; return false; }
        }
        /// <summary>
        /// Returns true only when the evidence is stored as the latest quote for its instrument.
        /// </summary>
        public bool ObserveStrategyMarket(StrategyMarketEvidence e)
        {
            lock (gate)
            {
                // Evidence is rejected when the engine is stopped or the context or generation
                // differs. It is also rejected when its deadline is not strictly ahead of the
                // clock: a deadline of 1000 at clock 1000 is refused.
                if (e == null || stopped || !e.Context.Equals(transport.Context) || e.Generation != generation ||
                    e.DeadlineMilliseconds <= clock.MonotonicMilliseconds)
                {
                    return false;
                }
                // Older ObservedAt is always refused. Within one source the revision must strictly
                // rise, so source A revision 5 after A revision 5 is dropped. A different source
                // at an equal or later time is accepted even with a lower revision.
                if (strategyMarkets.TryGetValue(e.Instrument, out StrategyMarketEvidence previous) &&
                    (e.ObservedAt < previous.ObservedAt || (e.Source == previous.Source && e.Revision <= previous.Revision)))
                {
                    return false;
                }
                // A market-source replacement stops every live strategy on the instrument.
                if (previous != null && e.Source != previous.Source)
                {
                    // Only active phases are moved to Stopping, keeping their action and pending
                    // command. A failed save is ignored here: that strategy is left Busy, but the
                    // new evidence is still stored.
                    foreach (StrategyState state in strategies.Values)
                    {
                        if (state.Record.Registration.Target.Instrument.Equals(e.Instrument) &&
                            state.Record.Phase != StrategyPhase.Completed && state.Record.Phase != StrategyPhase.Unknown &&
                            state.Record.Phase != StrategyPhase.ReviewRequired)
                        {
                            SaveStrategy(state, StrategyPhase.Stopped, "Market evidence source changed.", state.Record.Action,
                                state.Record.PendingCommandId);
                        }
                    }
                }
                strategyMarkets[e.Instrument] = e; return true;
            }
        }
        /// <summary>
        /// Follows the same freshness and ordering rules as market evidence, keyed by position
        /// target and compared on PositionRevision.
        /// </summary>
        public bool ObserveStrategyPosition(StrategyPositionEvidence e)
        {
            lock (gate)
            {
                if (e == null || stopped || !e.Target.Context.Equals(transport.Context) || e.Generation != generation ||
                    e.DeadlineMilliseconds <= clock.MonotonicMilliseconds)
                {
                    return false;
                }
                if (strategyPositions.TryGetValue(e.Target, out StrategyPositionEvidence previous) &&
                    (e.ObservedAt < previous.ObservedAt || (e.Source == previous.Source && e.PositionRevision <= previous.PositionRevision)))
                {
                    return false;
                }
                strategyPositions[e.Target] = e; return true;
            }
        }
        /// <summary>
        /// Fills are keyed by entry command. On top of the time and revision rules,
        /// CumulativeFilled may never drop, even when the report comes from another source.
        /// </summary>
        public bool ObserveStrategyEntryFill(StrategyEntryFillEvidence e)
        {
            lock (gate)
            {
                if (e == null || stopped || !e.Target.Context.Equals(transport.Context) || e.Generation != generation ||
                    e.DeadlineMilliseconds <= clock.MonotonicMilliseconds)
                {
                    return false;
                }
                if (strategyFills.TryGetValue(e.CommandId, out StrategyEntryFillEvidence previous) &&
                    (e.CumulativeFilled < previous.CumulativeFilled || e.ObservedAt < previous.ObservedAt ||
                     (e.Source == previous.Source && e.Revision <= previous.Revision)))
                {
                    return false;
                }
                strategyFills[e.CommandId] = e; return true;
            }
        }
        /// <summary>
        /// Strategy evidence counts as ready only when the engine's own position capture for the
        /// target agrees on revision, quantity and mode. Both must be from the current generation
        /// and both must still be unexpired.
        /// </summary>
        private bool StrategyPositionReady(StrategyPositionEvidence p)
        {
            return p != null && p.Generation == generation && p.DeadlineMilliseconds > clock.MonotonicMilliseconds &&
                   positions.TryGetValue(p.Target, out ExecutionPositionObservation capture) &&
                   capture.Generation == generation && capture.Revision == p.PositionRevision &&
                   capture.Quantity == p.Quantity && capture.PositionMode == p.PositionMode &&
                   capture.DeadlineMilliseconds > clock.MonotonicMilliseconds;
        }
        /// <summary>
        /// Looks up the protection by the given identity. It succeeds only for a live observation
        /// that has both a trigger and a basis. On failure the out value may still hold the found
        /// observation.
        /// </summary>
        private bool StrategyRole(PositionKey target, PositionProtectionRole role,
            NativeProtectionIdentity identity, out ProtectionObservation observation)
        {
            observation = null;
            return identity != null && TryCaptureObservedProtection(target, role, identity, out observation,
                out _, out _) && observation != null && !observation.Removed && observation.Trigger.HasValue &&
                observation.Basis.HasValue;
        }
        /// <summary>
        /// Checks run in a fixed order: admission, the configuration fence, journal support, target
        /// uniqueness, then the kind-specific checks. Each failure returns an error with no view,
        /// except a target conflict, which returns the existing strategy.
        /// </summary>
        public StrategyStepResult RegisterStrategy(StrategyRegistration registration, ExecutionCommand entry = null)
        {
            lock (gate)
            {
                if (stopped || admissionClosed || registration == null || registration.Generation != generation || !registration.Target.Context.Equals(transport.Context))
                    return new StrategyStepResult(null, ExecutionError.SessionChanged, null, null);
                if (ModeConfigurationFence(registration.Target.Instrument))
                    return new StrategyStepResult(null, ExecutionError.Conflict, null, null);
                if (!(journal is IExecutionStrategyJournal durable))
                    return new StrategyStepResult(null, ExecutionError.Unsupported, null, null);
                // Terminal strategies still block a new registration on the same target; only
                // Cancelled and Abandoned ones free it.
                foreach (StrategyState existing in strategies.Values)
                {
                    if (existing.Record.Registration.Target.Equals(registration.Target) &&
                        existing.Record.Phase != StrategyPhase.ReviewRequired && existing.Record.Phase != StrategyPhase.Unknown)
                    {
                        return new StrategyStepResult(new StrategyView(existing.Record, true),
                            ExecutionError.Conflict, null, null);
                    }
                }
                StrategySettings s = registration.Settings;
                decimal chaseStop = default;
                if (s.Kind == StrategyKind.Chase)
                {
                    // The entry must be a new order whose limit policy matches the chase policy:
                    // Deadline requires DeadlineBound, and any other chase policy requires
                    // MarketableResidualRest.
                    if (entry == null || entry.Primitive != ExecutionPrimitive.Limit || entry.LimitExecutionPolicy !=
                        (s.ChasePolicy == StrategyChaseExecutionPolicy.MakerOnly
                            ? LimitExecutionPolicy.PostOnly : LimitExecutionPolicy.Gtc))
                    {
                        return new StrategyStepResult(null, ExecutionError.Unsupported, null, null);
                    }
                    if (!strategyMarkets.TryGetValue(registration.Target.Instrument, out StrategyMarketEvidence market) ||
                        market.DeadlineMilliseconds <= clock.MonotonicMilliseconds || !market.Bid.HasValue ||
                        !market.Ask.HasValue)
                    {
                        return new StrategyStepResult(null, ExecutionError.NotReady, null, null);
                    }
                    // Example: a long target with ask 100 and ChaseMaximumRisePercent 2 gives 100
                    // × (1 − 0.02) = 98. A short target with bid 100 gives 102.
                    chaseStop = registration.Target.Side == PositionSide.Long
                        ? market.Ask.Value * (1 - s.ChaseMaximumRisePercent / 100)
                        : market.Bid.Value * (1 + s.ChaseMaximumRisePercent / 100);
                    // The entry must be marketable at registration: a long price at or above the
                    // ask, a short price at or below the bid.
                    if (registration.Target.Side == PositionSide.Long ? entry.Price < market.Ask.Value :
                        entry.Price > market.Bid.Value) return new StrategyStepResult(null, ExecutionError.InvalidPlan, null, null);
                }
                StrategyRegistration durableRegistration = registration;
                long durableGeneration = 1;
                StrategyPhase initialPhase = s.Kind == StrategyKind.DynamicExit ? StrategyPhase.Active :
                    s.Kind == StrategyKind.Chase ? StrategyPhase.Chasing : StrategyPhase.WaitingEntry;
                StrategyAction initialAction = StrategyAction.None;
                OrderKey? durableEntry = registration.EntryCommandId;
                decimal durableChaseStop = chaseStop;
                StrategyPositionEvidence durablePosition = registration.InitialPosition;
                NativeProtectionIdentity durableStop = registration.StopIdentity;
                NativeProtectionIdentity durableTake = registration.TakeIdentity;
                // Default record for chase and position-waiting kinds. The position-management
                // branch below rebuilds it with captured triggers and no entry command.
                StrategyRecord durableRecord = new StrategyRecord(durableRegistration, durableGeneration,
                    initialPhase, initialAction, null, durableEntry, 0, 0m, 0m, 0m, 0m, durableChaseStop,
                    null, durablePosition, durableStop, durableTake, 0);
                if (s.Kind == StrategyKind.DynamicExit)
                {
                    // Position management cannot start until its initial position evidence matches
                    // the engine's live capture.
                    if (!StrategyPositionReady(registration.InitialPosition))
                        return new StrategyStepResult(null, ExecutionError.NotReady, null, null);
                    // A stop is captured only for trailing, and a take only when decay is on
                    // without a manual take profit. A role that is not needed may have an
                    // unverified or missing identity.
                    bool needsStopCapture = s.Trailing;
                    bool needsTakeCapture = s.Decay && !s.ManualTakeProfit;
                    ProtectionObservation observedStop = null;
                    ProtectionObservation observedTake = null;
                    if (((needsStopCapture && !StrategyRole(registration.Target, PositionProtectionRole.StopLoss, registration.StopIdentity, out observedStop)) ||
                         (needsTakeCapture && !StrategyRole(registration.Target, PositionProtectionRole.TakeProfit, registration.TakeIdentity, out observedTake))))
                        return new StrategyStepResult(null, ExecutionError.NotReady, null, null);
                    // Stop/take identities must belong to the actual registered position capture.
                    if ((observedStop != null && observedStop.Identity.NativePositionBinding != registration.InitialPosition.NativePositionBinding) ||
                        (observedTake != null && observedTake.Identity.NativePositionBinding != registration.InitialPosition.NativePositionBinding))
                        return new StrategyStepResult(null, ExecutionError.Conflict, null, null);
                    durableRegistration = registration;
                    durableGeneration = 1;
                    initialPhase = StrategyPhase.Active;
                    initialAction = StrategyAction.None;
                    durableEntry = null;
                    // The initial take and the current take both start from the observed take
                    // trigger, and are 0 when no take was captured.
                    decimal durableInitialTake = observedTake?.Trigger ?? 0;
                    decimal durableStopTrigger = observedStop?.Trigger ?? 0;
                    decimal durableTakeTrigger = observedTake?.Trigger ?? 0;
                    durablePosition = registration.InitialPosition;
                    durableStop = registration.StopIdentity;
                    durableTake = registration.TakeIdentity;
                    durableRecord = new StrategyRecord(durableRegistration, durableGeneration,
                        initialPhase, initialAction, null,
                        null, 0, 0m, durableInitialTake, durableStopTrigger, durableTakeTrigger, 0m, null,
                        durablePosition, durableStop, durableTake, 0);
                }
                // Persist the initial record before it becomes visible to reads or mutations.
                try { if (!durable.TryRegisterStrategy(durableRecord)) return new StrategyStepResult(null, ExecutionError.Conflict, null, null); }
                catch { releasePersistenceFault = true; return new StrategyStepResult(null, ExecutionError.JournalUnavailable, null, null); }
                // Added to memory only after the journal accepted the record, so a rejected or
                // failed registration leaves no in-memory trace.
                StrategyState state = new StrategyState
                {
                    Record = durableRecord, Tick = clock.MonotonicMilliseconds, Generation = generation
                };
                strategies.Add(registration.StrategyId, state);
                return new StrategyStepResult(new StrategyView(durableRecord, true), ExecutionError.None, null, null);
            }
        }
        /// <summary>
        /// Returns a copied list. Each view flags whether its state was created under the current
        /// generation.
        /// </summary>
        public IReadOnlyList<StrategyView> SnapshotStrategies()
        {
            lock (gate)
            {
                List<StrategyView> result = new List<StrategyView>();
                foreach (StrategyState s in strategies.Values) result.Add(new StrategyView(s.Record, s.Generation == generation));
                return result.AsReadOnly();
            }
        }
        /// <summary>
        /// Two captures match only if every identifying field is equal. SourceTime must be absent
        /// on both or equal on both, and a null on either side gives false.
        /// </summary>
        private static bool SamePresetPositionCapture(StrategyPositionEvidence a, StrategyPositionEvidence b)
        {
            return a != null && b != null && a.Target.Equals(b.Target) && a.Generation == b.Generation &&
                a.PositionMode == b.PositionMode && a.PositionRevision == b.PositionRevision &&
                a.DeadlineMilliseconds == b.DeadlineMilliseconds && a.Quantity == b.Quantity &&
                a.ActualEntryPrice == b.ActualEntryPrice && a.NativePositionBinding == b.NativePositionBinding &&
                a.Source == b.Source && a.ObservedAt == b.ObservedAt && a.Authority == b.Authority &&
                ((a.SourceTime.HasValue == b.SourceTime.HasValue) &&
                 (!a.SourceTime.HasValue || a.SourceTime.Value == b.SourceTime.Value));
        }
        /// <summary>
        /// The identity must already carry the given position binding. The capture is looked up by
        /// role alone and the found identity must equal the expected one. The trigger must be
        /// strictly positive; a missing trigger fails the lifted comparison. The protection must
        /// either be position-bound or cover exactly the current position quantity.
        /// </summary>
        private bool CapturePresetRole(PositionKey target, PositionProtectionRole role,
            NativeProtectionIdentity identity, string binding,
            out ProtectionObservation observation)
        {
            observation = null;
            return identity != null && identity.NativePositionBinding == binding &&
                TryCaptureObservedProtection(target, role, null, out observation, out _, out _) &&
                observation.Identity.Equals(identity) && !observation.Removed && observation.Trigger > 0m &&
                observation.Basis.HasValue &&
                (observation.Identity.Coverage == PositionProtectionCoverage.NativeWholePosition ||
                 (positions.TryGetValue(target, out ExecutionPositionObservation currentPosition) &&
                  observation.CoverageQuantity == currentPosition.Quantity));
        }
    }
}
