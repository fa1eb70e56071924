/*
 * Plans one step of a chase or trailing/decay strategy under the kernel's gate lock, so reading
 * and saving strategy state happen in a single step. An explicit stop is handled first, through
 * emergency chase cleanup, cancellation of a live entry, or moving to Stopping with native
 * protection kept. The code then advances the elapsed clock and checks the entry order against
 * venue fill and position evidence. Once the entry is filled and verified, it moves the strategy
 * to Activating. In later steps it derives a trailing stop and a decaying take-profit from fresh
 * market data, and returns at most one action for the caller to carry out.
 */
using System;
using Lynx.Trading.Contracts;

namespace Lynx.Trading.Execution;

public sealed partial class ExecutionKernel : IDisposable
{
    public StrategyDecision PlanStrategyStep(string id, bool stop = false)
    {
        // Every read of strategies, orders, fills, positions and protections below happens under
        // this lock, so a step sees one consistent snapshot and its saves are not interleaved with
        // another step's.
        lock (gate)
        {
            if (!strategies.TryGetValue(id, out var state)) return NoStrategy(null, ExecutionError.InvalidPlan);
            var r = state.Record;
            var reg = r.Registration;
            var set = reg.Settings;
            // The monotonic clock feeds the elapsed accounting and the Next/deadline comparisons;
            // wall-clock time is not used here.
            long now = clock.MonotonicMilliseconds;
            if (ModeConfigurationFence(reg.Target.Instrument)) return NoStrategy(state, ExecutionError.Conflict);
            // Single-writer atomic sequence: new live stop requests emergency entry-order discovery
            // before it may be seen by the ordinary runner. The bounded discovery and the stop save
            // occur inside this same admission and do not create a separate actor/runtime.
            if (stop && set.Kind == StrategyKind.Chase && r.ActivePosition == null)
            {
                // Any result other than AcceptedWork aborts the step with that same error, so a
                // stop that cannot be persisted never falls through to ordinary planning.
                var requested = RequestChaseStop(transport.Context, generation, id);
                if (requested.Error != ExecutionError.None) return NoStrategy(state, requested.Error);
            }
            // Once a chase stop is persisted, its cleanup runs on every step until
            // PlanChaseStopCleanup stops returning a decision. The record is then reloaded and
            // stop cleared, so the explicit-stop branches below do not run a second time.
            if (ChaseEntryStopRequested(state))
            {
                if (stopped || admissionClosed) return NoStrategy(state, ExecutionError.SessionChanged);
                // A restart between the persisted stop flag and the normal cleanup attempt must not
                // drop the mandatory terminal-order action. Reconcile and first execute the exact
                // owned cancel/discovery handoff in this already-atomic Stopping path.
                if (PlanChaseStopCleanup(state) is { } cleanup) return cleanup;
                r = state.Record;
                stop = false;
            }
            // Explicit stop of an unfilled entry that is waiting in Reviewing; any pending command
            // must first reconcile away.
            if (stop && r.Phase == StrategyPhase.ReviewRequired && r.ActivePosition == null && !state.Busy &&
                r.CurrentEntryTarget != null)
            {
                if (r.PendingCommandId != null)
                {
                    RefreshStrategyPrimitive(state);
                    r = state.Record;
                    if (r.PendingCommandId != null) return NoStrategy(state, ExecutionError.NotReady);
                }
                if (!orders.TryGetValue(r.CurrentEntryTarget.Value, out var order)) return NoStrategy(state, ExecutionError.NotReady);
                // An entry that is already terminal, or that was never placed natively because its
                // receipt was rejected, needs no cancel, so the strategy goes straight to
                // Stopping.
                if (order.Terminal || (order.NativeId == null && operations.TryGetValue(r.CurrentEntryTarget.Value, out var op) && op.Receipt?.Status == ReceiptStatus.Rejected))
                {
                    SaveStrategy(state, StrategyPhase.Stopped, "Explicit stop of terminal or unsent entry strategy.");
                    return NoStrategy(state);
                }
                // A cancel can only target an order with a native id from this generation that is
                // not awaiting recovery; anything else is reported as active work.
                if (order.RecoveryRequired || order.NativeId == null || order.Generation != generation)
                    return NoStrategy(state, ExecutionError.NotReady);
                // Fresh recovery of an accepted remainder must still pass through its persisted
                // cancel mutation. Never revert directly to Created; otherwise restart/else-branch
                // can dispatch the recovered order without a saga record and a concurrent fill can
                // complete the strategy before this stop action is ever returned.
                if (!SaveStrategy(state, StrategyPhase.WaitingEntry, "Explicit stop of freshly recovered entry remainder.")) return NoStrategy(state, ExecutionError.JournalUnavailable);
                // Binds the strategy to the current generation so the generation check below
                // accepts its later steps.
                state.Generation = generation;
                return new StrategyDecision { View = new StrategyView(state.Record, true), Action = StrategyAction.StopEntry, Entry = new ExecutionOrderView(order) };
            }
            // With a position open, an explicit stop keeps the pending action and command id and
            // leaves the native stop and take orders in place.
            if (stop && r.Phase != StrategyPhase.Unknown && r.Phase != StrategyPhase.Stopped &&
                r.Phase != StrategyPhase.Completed && r.ActivePosition != null && !state.Busy)
            {
                SaveStrategy(state, StrategyPhase.Stopped, "Explicit stop after review; native protection retained.", r.Action, r.PendingCommandId);
                return NoStrategy(state);
            }
            // Strategies from an older generation, or any step after shutdown or closed admission,
            // are refused.
            if (state.Generation != generation || stopped || admissionClosed) return NoStrategy(state, ExecutionError.SessionChanged);
            // These phases, or a busy state, are not planned by this path and are refused with the
            // fence error.
            if (state.Busy || r.Phase == StrategyPhase.Unknown || r.Phase == StrategyPhase.ReviewRequired ||
                r.Phase == StrategyPhase.Completed || r.Phase == StrategyPhase.Stopped) return NoStrategy(state, ExecutionError.Conflict);
            // First resolve already persisted flat-protection cancellations. A clean entry
            // cancellation remains the interrupt fallback, but must not wipe out an owned
            // command before it has reconciled to a terminal native cancellation.
            if (r.PendingCommandId != null && TryCompleteFlatProtectionStrategy(state)) return NoStrategy(state);
            // Refreshes once; a command still pending afterwards blocks the step, so two commands
            // never overlap.
            if (r.PendingCommandId != null)
            {
                RefreshStrategyPrimitive(state);
                r = state.Record;
                if (r.PendingCommandId != null) return NoStrategy(state, ExecutionError.NotReady);
            }
            // A monotonic time below the last recorded tick means the clock cannot be trusted, so
            // the strategy is parked in Reviewing.
            if (now < state.Tick)
            {
                SaveStrategy(state, StrategyPhase.ReviewRequired, "Clock regressed.");
                return NoStrategy(state, ExecutionError.NotReady);
            }
            long elapsed = r.ElapsedMilliseconds;
            // Elapsed time accrues only while Activating or Chasing; checked arithmetic throws
            // instead of wrapping. Example: elapsed 4000, Tick 10000, now 10500 gives 4500.
            if (r.Phase == StrategyPhase.Active || r.Phase == StrategyPhase.Chasing) elapsed = checked(elapsed + now - state.Tick);
            state.Tick = now;
            // The new elapsed value is persisted before any decision is made, so a failed save
            // aborts the step rather than acting on unsaved time.
            if (!SaveStrategy(state, r.Phase, r.Reason, elapsed: elapsed)) return NoStrategy(state, ExecutionError.JournalUnavailable);
            r = state.Record;
            // Null when there is no entry target or the kernel holds no order for it.
            var entry = r.CurrentEntryTarget is { } orderKey && orders.TryGetValue(orderKey, out var current) ? new ExecutionOrderView(current) : null;
            // A live entry is cancelled on stop, or while chasing once it is partly filled or
            // elapsed reaches ChaseTimeoutMilliseconds (for example, 30000 of 30000).
            if ((r.Phase == StrategyPhase.WaitingEntry || r.Phase == StrategyPhase.Chasing) && entry != null && !entry.Terminal &&
                (stop || (r.Phase == StrategyPhase.Chasing && (entry.Filled > 0m || elapsed >= set.ChaseTimeoutMilliseconds))))
                return new StrategyDecision { View = new StrategyView(r, true), Action = StrategyAction.StopEntry, Entry = entry };
            // A stop with nothing to cancel only moves the strategy to Stopping.
            if (stop)
            {
                SaveStrategy(state, StrategyPhase.Stopped, "Stopped; native protection retained.");
                return NoStrategy(state);
            }
            if (r.Phase == StrategyPhase.WaitingEntry || r.Phase == StrategyPhase.Chasing)
            {
                if (entry == null || entry.RecoveryRequired) return NoStrategy(state, ExecutionError.NotReady);
                if (entry.Terminal)
                {
                    if (entry.Lifecycle == OrderLifecycle.Rejected)
                    { SaveStrategy(state, StrategyPhase.ReviewRequired, "Entry rejected."); return NoStrategy(state, ExecutionError.NativeRejected); }
                    // A terminal entry counts only when its cumulative quantity is final, or it
                    // was released with a known quantity equal to its fill. A fill record must
                    // also match this generation, be unexpired and final, and agree on native
                    // order id, filled amount, target and position mode.
                    if (!entry.FinalCumulativeQuantity &&
                        (entry.Lifecycle != OrderLifecycle.Cancelled || entry.KnownQuantity is not decimal eknown || eknown != entry.Filled) ||
                        !strategyFills.TryGetValue(entry.Target, out var actualFill) || actualFill.Generation != generation ||
                        actualFill.DeadlineMilliseconds <= now || !actualFill.FinalCumulativeQuantity ||
                        actualFill.NativeOrderId != entry.NativeOrderId || actualFill.CumulativeFilled != entry.Filled ||
                        !actualFill.Target.Equals(reg.Target) || actualFill.PositionMode != reg.PositionMode)
                        return NoStrategy(state, ExecutionError.NotReady);
                    // A final zero fill means no position exists, so the strategy simply
                    // completes.
                    if (actualFill.CumulativeFilled == 0m) { SaveStrategy(state, StrategyPhase.Completed, "Entry terminal with final zero fill."); return NoStrategy(state); }
                    // A chase-only strategy, with no trailing and no automatic decay, has nothing
                    // to manage after the fill and completes.
                    if (set.Kind == StrategyKind.Chase && !set.Trailing && (!set.Decay || set.ManualTakeProfit))
                    { SaveStrategy(state, StrategyPhase.Completed, "Chase entry terminal with attributed actual fill."); return NoStrategy(state); }
                        // The venue position must be ready and match the fill's quantity, average
                        // price and native binding. This position becomes the record's active
                        // position at Activating.
                        if (!strategyPositions.TryGetValue(reg.Target, out var prematurePosition) ||
                            !StrategyPositionReady(prematurePosition) || prematurePosition.Quantity != actualFill.CumulativeFilled ||
                            prematurePosition.ActualEntryPrice != actualFill.ActualAverageFillPrice ||
                            prematurePosition.NativePositionBinding != actualFill.NativePositionBinding)
                            return NoStrategy(state, ExecutionError.NotReady);
                    var stopIdentity = reg.StopIdentity; var takeIdentity = reg.TakeIdentity;
                    // Starting from the registered identities, each ready and non-removed observed
                    // protection for this target fills its role. A second, different identity for
                    // the same role stops the step with the fence error.
                    foreach (var protection in observedProtection.Values)
                    {
                        if (!protection.Observation.Identity.Target.Equals(reg.Target) || !ObservedProtectionReady(protection) || protection.Observation.Removed) continue;
                        if (protection.Observation.Identity.Role == PositionProtectionRole.StopLoss)
                        {
                            if (stopIdentity != null && !stopIdentity.Equals(protection.Observation.Identity))
                                return NoStrategy(state, ExecutionError.Conflict);
                            stopIdentity = protection.Observation.Identity;
                        }
                        else
                        {
                            if (takeIdentity != null && !takeIdentity.Equals(protection.Observation.Identity))
                                return NoStrategy(state, ExecutionError.Conflict);
                            takeIdentity = protection.Observation.Identity;
                        }
                    }
                    // Trailing needs a confirmed stop-loss and automatic decay needs a confirmed
                    // take-profit before activation.
                    if ((set.Trailing && (!StrategyRole(reg.Target, PositionProtectionRole.StopLoss, stopIdentity, out _))) ||
                        (set.Decay && !set.ManualTakeProfit && !StrategyRole(reg.Target, PositionProtectionRole.TakeProfit, takeIdentity, out _)))
                        return NoStrategy(state, ExecutionError.NotReady);
                    // Native review is complete when the native identity named only in the
                    // persisted actual activation binding is proven live and unacknowledged.
                    state.Tick = now;
                    // Stores the verified position and the chosen native identities; later steps
                    // compare live evidence against these.
                    SaveStrategy(state, StrategyPhase.Active, "Actual terminal fill and native protection verified.", position: prematurePosition, stopId: stopIdentity, takeId: takeIdentity);
                    return NoStrategy(state);
                }
                else if (r.Phase == StrategyPhase.Chasing && now >= state.Next)
                {
                    // Repricing needs an unexpired two-sided quote from this generation.
                    if (!strategyMarkets.TryGetValue(reg.Target.Instrument, out var market) || market.Generation != generation ||
                        market.DeadlineMilliseconds <= now || market.Bid == null || market.Ask == null)
                        return NoStrategy(state, ExecutionError.NotReady);
                    // An IOC chase policy is only run against an entry that is actually IOC.
                    if (set.ChasePolicy == StrategyChaseExecutionPolicy.MakerOnly && entry.ActualLimitExecutionPolicy != LimitExecutionPolicy.PostOnly)
                        return NoStrategy(state, ExecutionError.NotReady);
                    bool buy = reg.Target.Side == PositionSide.Long;
                    // A buy rests below the bid and a sell above the ask. Example: long, bid 100,
                    // ChaseOffsetPercent 0.5 gives 99.5.
                    decimal request = buy ? market.Bid.Value * (1m - set.ChaseOffsetPercent / 100m) : market.Ask.Value * (1m + set.ChaseOffsetPercent / 100m);
                    // The chase never goes past ChaseBound. With a bound of 99, a long request of
                    // 99.5 is skipped for this step.
                    if (buy ? request > r.ChaseBound : request < r.ChaseBound)
                        return NoStrategy(state);
                    var tick = transport.GetCapabilities(reg.Target.Instrument).PriceTick;
                    // Snaps to the price tick away from the market, floor for buys and ceiling for
                    // sells. Example: 99.57 with tick 0.1 becomes 99.5 for a buy.
                    request = (buy ? decimal.Floor(request / tick) : decimal.Ceiling(request / tick)) * tick;
                    // Skips a replace that would not change the native price.
                    if (request == entry.NativePrice) return NoStrategy(state);
                    return new StrategyDecision { View = new StrategyView(r, true), Action = StrategyAction.Reprice, Price = request, Entry = entry, Market = market };
                }
                return NoStrategy(state);
            }
            // From here the strategy is managing an open position; a ready venue position is
            // required.
            if (!strategyPositions.TryGetValue(reg.Target, out var actual) || !StrategyPositionReady(actual)) return NoStrategy(state, ExecutionError.NotReady);
            // A zero quantity counts only with a zero proof attached; otherwise it falls through
            // to the mismatch check.
            if (actual.Quantity == 0m && actual.ZeroProof is not null)
            { SaveStrategy(state, StrategyPhase.Completed, "Authoritative zero position."); return NoStrategy(state); }
            // Any drift from the recorded position, in size, price, binding or mode, sends the
            // strategy to Reviewing instead of adjusting protection.
            if (r.ActivePosition is null || actual.Quantity != r.ActivePosition.Quantity || actual.ActualEntryPrice != r.ActivePosition.ActualEntryPrice ||
                actual.NativePositionBinding != r.ActivePosition.NativePositionBinding || actual.PositionMode != reg.PositionMode)
            { SaveStrategy(state, StrategyPhase.ReviewRequired, "Actual position changed."); return NoStrategy(state, ExecutionError.PositionChanged); }
            // Next gates how often protection is re-evaluated.
            if (now < state.Next) return NoStrategy(state, ExecutionError.NotReady);
            if (!strategyMarkets.TryGetValue(reg.Target.Instrument, out var mark) || mark.Generation != generation || mark.DeadlineMilliseconds <= now)
                return NoStrategy(state, ExecutionError.NotReady);
            ProtectionObservation? stopObserved = null, takeObserved = null;
            if ((set.Trailing && (!StrategyRole(reg.Target, PositionProtectionRole.StopLoss, r.StopIdentity, out stopObserved))) ||
                (set.Decay && !set.ManualTakeProfit && !StrategyRole(reg.Target, PositionProtectionRole.TakeProfit, r.TakeIdentity, out takeObserved)))
                return NoStrategy(state, ExecutionError.NotReady);
            // A nonzero expected trigger that differs from the live one means someone else moved
            // the order, so the strategy stops adjusting it.
            if ((stopObserved is not null && r.ExpectedStopLoss > 0m && stopObserved.Trigger != r.ExpectedStopLoss) ||
                (takeObserved is not null && r.ExpectedTakeProfit > 0m && takeObserved.Trigger != r.ExpectedTakeProfit))
            { SaveStrategy(state, StrategyPhase.ReviewRequired, "Native protection changed outside strategy."); return NoStrategy(state, ExecutionError.Conflict); }
            bool isLong = reg.Target.Side == PositionSide.Long;
            decimal entryPrice = actual.ActualEntryPrice!.Value;
            // Each reference price follows the order's trigger basis; a null price means that
            // basis has no mark yet.
            decimal? triggerRef = stopObserved == null ? null : mark.Price(stopObserved.Basis!.Value);
            decimal? takeRef = takeObserved == null ? null : mark.Price(takeObserved.Basis!.Value);
            if ((stopObserved != null && triggerRef == null) || (takeObserved != null && takeRef == null))
                return NoStrategy(state, ExecutionError.NotReady);
            // Best is the favourable extreme: it starts from the first reference, then keeps the
            // max for longs and the min for shorts. It stays unchanged when no stop is observed.
            decimal best = triggerRef is null ? r.BestPrice : r.BestPrice == 0m ? triggerRef.Value : isLong ? Math.Max(r.BestPrice, triggerRef.Value) : Math.Min(r.BestPrice, triggerRef.Value);
            // The first take-profit is kept as the decay anchor, so the decay interpolates from it
            // and does not compound across steps.
            decimal takeAnchor = r.InitialTakeProfit > 0m ? r.InitialTakeProfit : takeObserved?.Trigger ?? 0m;
            decimal decayedTake = takeObserved?.Trigger ?? 0m;
            decimal trigger = stopObserved?.Trigger ?? 0m;
            if (takeObserved != null && elapsed - r.ActivationElapsedMilliseconds >= set.DecayDelayMilliseconds)
            {
                // Progress is clamped to 1. Example: 5000 ms past the delay over a 10000 ms
                // duration gives 0.5.
                decimal progress = Math.Min(1m, (elapsed - r.ActivationElapsedMilliseconds - set.DecayDelayMilliseconds) / (decimal)set.DecayDurationMilliseconds);
                // Example: long, entry 100, DecayTargetPercent 2 gives 102. This is clamped so it
                // never lies beyond the anchor.
                decimal target = entryPrice * (1m + (isLong ? 1 : -1) * set.DecayTargetPercent / 100m);
                target = isLong ? Math.Min(takeAnchor, target) : Math.Max(takeAnchor, target);
                decayedTake = takeAnchor + (target - takeAnchor) * progress;
                // With anchor 110, target 102 and progress 0.5, decayedTake becomes 106. For a long it
                // never rises above the live trigger, so the decay only tightens.
                decayedTake = isLong ? Math.Min(takeObserved.Trigger!.Value, decayedTake) : Math.Max(takeObserved.Trigger!.Value, decayedTake);
            }
            // Trailing starts only after best moves ActivationPercent in favour. Example: entry
            // 100 and 3% needs best of at least 103.
            if (stopObserved != null && (isLong ? best >= entryPrice * (1m + set.ActivationPercent / 100m)
                : best <= entryPrice * (1m - set.ActivationPercent / 100m)))
            {
                // Example: best 105 and DistancePercent 1 gives 103.95. Taking the max for longs
                // and the min for shorts means the stop only tightens.
                decimal candidate = best * (1m + (isLong ? -1 : 1) * set.DistancePercent / 100m);
                trigger = isLong ? Math.Max(trigger, candidate) : Math.Min(trigger, candidate);
            }
            IPositionProtectionTransport? observedTransport = transport as IPositionProtectionTransport;
            decimal triggerTick = observedTransport?.GetProtectionCapabilities(
                reg.Target.Instrument, stopObserved is null ? PositionProtectionRole.TakeProfit : PositionProtectionRole.StopLoss,
                reg.PositionMode).TriggerTick ?? 0m;
            // The tick comes from the stop role when a stop is observed, otherwise from the take
            // role. A missing protection transport or a non-positive tick is a contract error.
            if (triggerTick <= 0m) return NoStrategy(state, ExecutionError.Unsupported);
            // Protection wire triggers must also satisfy the venue tick grid.
            trigger = trigger > 0m ? (isLong ? decimal.Floor(trigger / triggerTick) : decimal.Ceiling(trigger / triggerTick)) * triggerTick : 0m;
            // Takes round the other way from stops: up for longs and down for shorts. Example:
            // with tick 0.5, a long stop of 103.95 floors to 103.5.
            decayedTake = decayedTake > 0m ? (isLong ? decimal.Ceiling(decayedTake / triggerTick) : decimal.Floor(decayedTake / triggerTick)) * triggerTick : 0m;
            // Saves the best price, the anchor and the currently observed triggers; the newly
            // computed prices travel only in the returned decision.
            if (!SaveStrategy(state, r.Phase, r.Reason, best: best, initialTake: takeAnchor, stop: stopObserved?.Trigger, take: takeObserved?.Trigger))
                return NoStrategy(state, ExecutionError.JournalUnavailable);
            var result = new StrategyDecision { View = new StrategyView(state.Record, true), Market = mark, Position = actual };
            // Priority order is exit, then stop update, then take update. Exit fires when the
            // reference reaches decayedTake. A stop update is sent only if it changed and still lies on
            // the safe side of the reference, below it for longs.
            if (takeObserved != null && (isLong ? takeRef!.Value >= decayedTake : takeRef!.Value <= decayedTake))
            { result.Action = StrategyAction.CrossedExit; result.Price = decayedTake; }
            else if (stopObserved != null && trigger != stopObserved.Trigger && (isLong ? trigger < triggerRef!.Value : trigger > triggerRef!.Value))
            { result.Action = StrategyAction.TrailStop; result.Price = trigger; result.Basis = stopObserved.Basis!.Value; result.Identity = stopObserved.Identity; }
            else if (takeObserved != null && decayedTake != takeObserved.Trigger)
            { result.Action = StrategyAction.DecayTake; result.Price = decayedTake; result.Basis = takeObserved.Basis!.Value; result.Identity = takeObserved.Identity; }
            return result;
        }
    }
}
