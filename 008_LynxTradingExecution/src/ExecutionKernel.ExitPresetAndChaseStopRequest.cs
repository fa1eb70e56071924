/*
 * Validates and applies a single stop or take-profit preset to a strategy that already holds a
 * position, and drives the stop path for chase strategies that have not yet filled. Every public
 * entry point holds the gate lock and rejects calls whose context or generation no longer matches
 * the kernel. Each proposed record is committed to the journal first, and the in-memory strategy
 * state changes only after that commit succeeds. The stop request records intent and persists a
 * stopping phase. PlanChaseStopCleanup later reads the order and operation tables and either
 * finishes the strategy, waits, or returns a StopEntry decision.
 */
using System;
using Lynx.Trading.Contracts;

namespace Lynx.Trading.Execution;

public sealed partial class ExecutionKernel : IDisposable {
    /// <summary>
    /// Runs a fixed ladder of checks before touching any state: session, strategy, persistence,
    /// revision, arguments, clock, position, market, then the protective orders. The error returned
    /// names the first check that failed.
    /// </summary>
    public StrategyStepResult EnablePositionExitPreset(TradingContext context, long capturedGeneration,
        InstrumentKey instrument, string strategyId, long expectedRevision, StrategyPositionEvidence positionEvidence,
        StrategyExitPreset preset, NativeProtectionIdentity selectedIdentity) {
        lock (gate) {
            // These session-level failures return no view, because the strategy has not been
            // looked up yet.
            if (stopped || admissionClosed || !context.Equals(transport.Context) || capturedGeneration != generation ||
                !context.Accepts(instrument)) {
                return new StrategyStepResult(null, ExecutionError.SessionChanged, null, null);
            }

            StrategyState s;

            // Local function that captures s. It is only called after the TryGetValue below has
            // assigned s, and its view reports whether the strategy's generation still matches the
            // kernel's.
            StrategyStepResult Denied(ExecutionError error) {
                return new StrategyStepResult(new StrategyView(s.Record, s.Generation == generation), error, null,
                    null);
            }

            if (string.IsNullOrWhiteSpace(strategyId) || !strategies.TryGetValue(strategyId, out s)) {
                return new StrategyStepResult(null, ExecutionError.InvalidPlan, null, null);
            }

            var record = s.Record;
            var registration = record.Registration;
            var settings = registration.Settings;
            if (releasePersistenceFault) {
                return Denied(ExecutionError.JournalUnavailable);
            }

            if (!registration.Target.Context.Equals(context) || !registration.Target.Instrument.Equals(instrument) ||
                s.Generation != generation) {
                return Denied(ExecutionError.SessionChanged);
            }

            // Any in-flight work makes the caller's intent stale: a revision mismatch, a busy
            // flag, a pending command, a phase other than InPosition, or a requested entry stop.
            if (expectedRevision != record.Revision || s.Busy || record.PendingCommandId != null ||
                record.Phase != StrategyPhase.Active || s.EntryStopRequested || ChaseEntryStopRequested(s) ||
                ConfigurationFence(instrument)) {
                return Denied(ExecutionError.Conflict);
            }

            if (preset == null || positionEvidence == null || selectedIdentity == null) {
                return Denied(ExecutionError.InvalidPlan);
            }

            var dispatchNow = clock.MonotonicMilliseconds;
            // A dispatch time earlier than the strategy's last tick would make the elapsed-time
            // arithmetic below go negative, so it is refused.
            if (sessionPermission == null || !sessionPermission.AllowsWrite(dispatchNow) || dispatchNow < s.Tick) {
                return Denied(ExecutionError.NotReady);
            }

            // The caller's evidence must describe the same target, generation and position mode as
            // the kernel's own captured position, and that capture must be ready.
            if (record.ActivePosition == null || !positionEvidence.Target.Equals(registration.Target) ||
                positionEvidence.Generation != generation || positionEvidence.PositionMode != registration.PositionMode ||
                !strategyPositions.TryGetValue(registration.Target, out var capturedPosition) ||
                !SamePresetPositionCapture(positionEvidence, capturedPosition) ||
                !StrategyPositionReady(capturedPosition)) {
                return Denied(ExecutionError.NotReady);
            }

            // Even a ready capture is refused if its quantity, entry price or native binding
            // differs from the position recorded on the strategy.
            if (capturedPosition.Quantity <= 0 || capturedPosition.Quantity != record.ActivePosition.Quantity ||
                capturedPosition.ActualEntryPrice != record.ActivePosition.ActualEntryPrice ||
                capturedPosition.NativePositionBinding != record.ActivePosition.NativePositionBinding) {
                return Denied(ExecutionError.PositionChanged);
            }

            // Market data must belong to this generation and must not have passed its deadline at
            // dispatch time.
            if (!strategyMarkets.TryGetValue(instrument, out var market) || market.Generation != generation ||
                market.DeadlineMilliseconds <= dispatchNow) {
                return Denied(ExecutionError.NotReady);
            }

            var isStop = preset.Axis == StrategyExitPresetAxis.Trailing;
            var role = isStop ? PositionProtectionRole.StopLoss : PositionProtectionRole.TakeProfit;
            // Despite its name, this is the recorded identity for the same role as the preset.
            // When one is already recorded, the selected identity must be exactly that one.
            var otherIdentity = isStop ? record.StopIdentity : record.TakeIdentity;
            if (!selectedIdentity.Target.Equals(registration.Target) || selectedIdentity.Role != role ||
                selectedIdentity.PositionMode != registration.PositionMode ||
                (otherIdentity != null && !otherIdentity.Equals(selectedIdentity))) {
                return Denied(ExecutionError.Conflict);
            }

            // The selected protection must be capturable against the position's native binding,
            // and the market must be able to price its basis.
            if (!CapturePresetRole(registration.Target, role, selectedIdentity, capturedPosition.NativePositionBinding,
                    out var selected) || !market.Price(selected.Basis.Value).HasValue) {
                return Denied(ExecutionError.NotReady);
            }

            ProtectionObservation otherObserved = null;
            ProtectionObservation take = null;
            // While trailing is active, the live stop must still be capturable and priced. If an
            // expected stop is recorded (non-zero), the live trigger must equal it, so a stop that
            // moved outside this record is treated as stale.
            if (settings.Trailing) {
                if (!CapturePresetRole(registration.Target, PositionProtectionRole.StopLoss, record.StopIdentity,
                        capturedPosition.NativePositionBinding, out otherObserved) ||
                    !market.Price(otherObserved.Basis.Value).HasValue ||
                    record.ExpectedStopLoss > 0m && otherObserved.Trigger != record.ExpectedStopLoss) {
                    return Denied(ExecutionError.Conflict);
                }
            }

            // The same check applies to the take-profit, but only while automatic decay is active.
            // A manual take-profit or decay turned off skips it.
            if (settings.Decay && !settings.ManualTakeProfit) {
                if (!CapturePresetRole(registration.Target, PositionProtectionRole.TakeProfit, record.TakeIdentity,
                        capturedPosition.NativePositionBinding, out take) ||
                    !market.Price(take.Basis.Value).HasValue ||
                    record.ExpectedTakeProfit > 0m && take.Trigger != record.ExpectedTakeProfit) {
                    return Denied(ExecutionError.Conflict);
                }
            }

            // True only for a take-profit preset when decay is not already running automatically.
            // Example: Decay=true and ManualTakeProfit=true gives true, while Decay=true and
            // ManualTakeProfit=false gives false.
            var decayEnabled = !isStop && (!settings.Decay || settings.ManualTakeProfit);
            // When the requested axis is already on with identical parameters, the method reports
            // success with no commit and no revision change.
            var alreadyMatches = isStop
                ? settings.Trailing && settings.ActivationPercent == preset.ActivationPercent &&
                  settings.DistancePercent == preset.DistancePercent
                : settings.Decay && !settings.ManualTakeProfit &&
                  settings.DecayDelayMilliseconds == preset.DecayDelayMilliseconds &&
                  settings.DecayTargetPercent == preset.DecayTargetPercent &&
                  settings.DecayDurationMilliseconds == preset.DecayDurationMilliseconds;
            if (alreadyMatches) {
                return Denied(ExecutionError.None);
            }

            // A stop preset turns Trailing on and replaces activation and distance. A take preset
            // turns Decay on, replaces the three decay values and clears ManualTakeProfit. All
            // chase, cadence and lifetime settings are copied unchanged.
            var adoptedSettings = new StrategySettings(settings.Kind, isStop || settings.Trailing,
                isStop ? preset.ActivationPercent : settings.ActivationPercent,
                isStop ? preset.DistancePercent : settings.DistancePercent, !isStop || settings.Decay,
                isStop ? settings.DecayDelayMilliseconds : preset.DecayDelayMilliseconds,
                isStop ? settings.DecayTargetPercent : preset.DecayTargetPercent,
                isStop ? settings.DecayDurationMilliseconds : preset.DecayDurationMilliseconds,
                isStop && settings.ManualTakeProfit, settings.ChasePolicy, settings.ChaseOffsetPercent,
                settings.ChaseMaximumRisePercent, settings.ChaseTimeoutMilliseconds, settings.CadenceMilliseconds,
                settings.CommandLifetimeMilliseconds);
            var adopted = new StrategyRegistration(registration.StrategyId, registration.Target, registration.Generation,
                registration.PositionMode, adoptedSettings, registration.CreatedAt, registration.EntryCommandId,
                registration.StopIdentity, registration.TakeIdentity, registration.InitialPosition);
            // Advances elapsed time by the interval since the last tick. Example: elapsed 5000,
            // tick 1000 and now 1600 give 5600. Overflow throws instead of wrapping.
            var positionUpdated = checked(record.ElapsedMilliseconds + dispatchNow - s.Tick);
            // The decay clock restarts at the current elapsed time only when decay is newly
            // enabled. Otherwise the previous activation point is kept.
            var activatedAt = decayEnabled ? positionUpdated : record.ActivationElapsedMilliseconds;
            // The new revision clears the pending command and queues a cancel of the role being
            // replaced. When decay is newly enabled, both the initial and the expected take-profit
            // are set to the selected trigger.
            var next = new StrategyRecord(adopted, checked(record.Revision + 1), StrategyPhase.Active,
                isStop ? StrategyAction.EnableTrailingPreset : StrategyAction.EnableDecayPreset, null, record.CurrentEntryTarget,
                positionUpdated, record.BestPrice, decayEnabled ? selected.Trigger.Value : record.InitialTakeProfit,
                isStop ? selected.Trigger.Value : record.ExpectedStopLoss,
                decayEnabled ? selected.Trigger.Value : record.ExpectedTakeProfit, record.ChaseBound,
                isStop ? "Selected trailing preset enabled." : "Selected decay preset enabled.", record.ActivePosition,
                isStop ? selectedIdentity : record.StopIdentity, isStop ? record.TakeIdentity : selectedIdentity,
                activatedAt);
            // The journal commit comes first. If it throws, the in-memory record keeps its old
            // revision.
            try {
                ((IExecutionStrategyJournal)journal).CommitStrategy(next);
            } catch {
                // Latching the persistence fault and marking the strategy busy makes later calls
                // fail early at the persistence or stale-intent checks.
                releasePersistenceFault = true;
                s.Busy = true;
                return Denied(ExecutionError.JournalUnavailable);
            }

            // Record and tick are replaced together, so the next elapsed-time calculation starts
            // from this dispatch.
            s.Record = next;
            s.Tick = dispatchNow;
            return new StrategyStepResult(new StrategyView(next, true), ExecutionError.None, null, null);
        }
    }

    /// <summary>
    /// Builds a decision that carries no action, only the current view (null when there is no
    /// state) and an optional error.
    /// </summary>
    private StrategyDecision NoStrategy(StrategyState s, ExecutionError error = ExecutionError.None) {
        return new StrategyDecision {
            View = s == null ? null : new StrategyView(s.Record, true), Error = error
        };
    }

    /// <summary>
    /// True once a StopEntry action has been persisted on a chase strategy that still has no
    /// position.
    /// </summary>
    private static bool IsChaseEntryStop(StrategyRecord r) {
        return r.Registration.Settings.Kind == StrategyKind.Chase && r.ActivePosition == null &&
               r.Action == StrategyAction.StopEntry;
    }

    /// <summary>
    /// Also counts a stop requested in memory that has not been persisted yet, so a failed save
    /// still blocks preset changes.
    /// </summary>
    private bool ChaseEntryStopRequested(StrategyState s) {
        return s.Record.Registration.Settings.Kind == StrategyKind.Chase && s.Record.ActivePosition == null &&
               (s.EntryStopRequested || IsChaseEntryStop(s.Record));
    }

    /// <summary>
    /// Marks a chase entry for stopping. It is only allowed while the strategy has no position, and
    /// it is idempotent once StopEntry has been persisted.
    /// </summary>
    public StrategyStepResult RequestChaseStop(TradingContext expectedContext, long expectedGeneration, string strategyId) {
        lock (gate) {
            if (stopped || admissionClosed || !expectedContext.Equals(transport.Context) ||
                expectedGeneration != generation) {
                return new StrategyStepResult(null, ExecutionError.SessionChanged, null, null);
            }

            if (strategyId == null || !strategies.TryGetValue(strategyId, out var s)) {
                return new StrategyStepResult(null, ExecutionError.InvalidPlan, null, null);
            }

            var r = s.Record;
            if (!r.Registration.Target.Context.Equals(expectedContext)) {
                return new StrategyStepResult(new StrategyView(r, true), ExecutionError.SessionChanged, null,
                    null);
            }

            if (r.Registration.Settings.Kind != StrategyKind.Chase || r.ActivePosition != null) {
                return new StrategyStepResult(new StrategyView(r, true), ExecutionError.Unsupported, null, null);
            }

            // The flag is set before the save and stays set even if the save fails, so the stop
            // intent is never lost in memory.
            s.EntryStopRequested = true;
            var command = r.PendingCommandId;
            // With no pending command, an existing cancel for the current entry order is adopted
            // if it has no receipt or is accepted or submitted, so no second cancel is started.
            if (command == null && r.CurrentEntryTarget != null) {
                foreach (var o in operations.Values) {
                    if (o.Command.Primitive == ExecutionPrimitive.Cancel &&
                        o.Command.Target.Equals(r.CurrentEntryTarget.Value) &&
                        (o.Receipt == null || o.Receipt.Status == ReceiptStatus.Accepted ||
                         o.Receipt.Status == ReceiptStatus.Unknown)) {
                        command = o.Command.Id;
                        break;
                    }
                }
            }

            // A stop that is already persisted is not saved again; the call only rebinds the
            // generation below.
            if (!IsChaseEntryStop(r)) {
                // Terminal, Stopping and Filled phases are kept as they are. Any other phase
                // becomes EntryCancelling, or Stopping when the adopted cancel is already
                // submitted.
                var phase = r.Phase == StrategyPhase.Completed || r.Phase == StrategyPhase.AwaitingPrimitiveEvidence ||
                            r.Phase == StrategyPhase.ReviewRequired
                    ? r.Phase
                    : StrategyPhase.Stopped;
                if (command != null && operations.TryGetValue(command.Value, out Operation cancellationOperation) &&
                    cancellationOperation.Receipt?.Status == ReceiptStatus.Unknown) {
                    phase = StrategyPhase.AwaitingPrimitiveEvidence;
                }

                if (!SaveStrategy(s, phase, "Chase entry stop requested; financial outcome retained.",
                        StrategyAction.StopEntry, command, null, null, null, null, null, null, null, null, null,
                        false)) {
                    return new StrategyStepResult(new StrategyView(s.Record, true), ExecutionError.JournalUnavailable, null,
                        null);
                }
            }

            // Binds the strategy to the current generation only on success.
            s.Generation = generation;
            return new StrategyStepResult(new StrategyView(s.Record, true), ExecutionError.None, null, null);
        }
    }

    /// <summary>
    /// Decides the next step for a stopped chase entry. It returns a no-action decision while work
    /// is outstanding, marks the strategy Terminal when the outcome is known to carry zero
    /// exposure, and otherwise returns a StopEntry decision.
    /// </summary>
    private StrategyDecision PlanChaseStopCleanup(StrategyState s) {
        if (s.Busy) {
            return NoStrategy(s, ExecutionError.NotReady);
        }

        // The pending command may be resolved by this refresh, so the record is read again
        // afterwards.
        if (s.Record.PendingCommandId != null) {
            RefreshChaseStopPrimitive(s);
        }

        var r = s.Record;
        // A pending command or a submitted cancel means the result is still outstanding.
        if (r.PendingCommandId != null || r.Phase == StrategyPhase.AwaitingPrimitiveEvidence) {
            return NoStrategy(s, ExecutionError.NotReady);
        }

        if (r.Phase == StrategyPhase.Completed || r.Phase == StrategyPhase.ReviewRequired) {
            return NoStrategy(s);
        }

        // Without a tracked entry order there is nothing to cancel yet.
        if (r.CurrentEntryTarget == null ||
            !orders.TryGetValue(r.CurrentEntryTarget.Value, out OrderState entry)) {
            return NoStrategy(s, ExecutionError.NotReady);
        }

        // A zero-fill entry ends the strategy as Terminal when its open operation was never
        // authorized to write, or when its outcome is unknown but the order is untracked, needs no
        // recovery and has no protocol fault.
        if (operations.TryGetValue(entry.Target, out Operation openOperation) &&
            openOperation.Receipt != null && openOperation.Receipt.Error != ExecutionError.JournalUnavailable &&
            entry.Filled == decimal.Zero &&
            (openOperation.Receipt.Status == ReceiptStatus.NotSent && !openOperation.WriteAuthorized ||
             openOperation.Receipt.Status == ReceiptStatus.Rejected && entry.Lifecycle == OrderLifecycle.Rejected &&
             !entry.RecoveryRequired && !entry.ProtocolFault)) {
            if (!SaveStrategy(s, StrategyPhase.Completed,
                    "Stopped entry has a known unsent or rejected zero-exposure outcome.", null, null, null, null, null,
                    null, null, null, null, null, null, true)) {
                return NoStrategy(s, ExecutionError.JournalUnavailable);
            }

            return NoStrategy(s);
        }

        // Orders from another generation, orders needing recovery or reconciliation, and orders
        // without a native id cannot be cancelled safely yet.
        if (entry.Generation != generation || entry.RecoveryRequired || entry.ProtocolFault || entry.AmendUncertain ||
            entry.NativeId == null) {
            return NoStrategy(s, ExecutionError.NotReady);
        }

        // A live cancel on this entry takes precedence. If the entry has no final quantity yet,
        // the phase is saved to follow that cancel and the method waits.
        foreach (var o in operations.Values) {
            if (o.Command.Primitive == ExecutionPrimitive.Cancel && o.Command.Target.Equals(entry.Target) &&
                (o.Receipt == null || o.Receipt.Status == ReceiptStatus.Unknown ||
                 o.Receipt.Status == ReceiptStatus.Accepted)) {
                if (!entry.Terminal || !entry.FinalCumulativeQuantity) {
                    if (!SaveStrategy(s,
                            o.Receipt?.Status == ReceiptStatus.Unknown
                                ? StrategyPhase.AwaitingPrimitiveEvidence
                                : StrategyPhase.Stopped,
                            "Existing cancellation retained by entry stop request.", null, o.Command.Id, null, null,
                            null, null, null, null, null, null, null, false)) {
                        return NoStrategy(s, ExecutionError.JournalUnavailable);
                    }

                    return NoStrategy(s, ExecutionError.NotReady);
                }

                // A terminal entry whose cancel is still submitted waits for that receipt. One
                // that is only accepted falls through to the final save.
                if (o.Receipt?.Status == ReceiptStatus.Unknown) {
                    return NoStrategy(s, ExecutionError.NotReady);
                }
            }
        }

        // Records the Unknown phase until the remaining quantity is cancelled or the final fill is
        // attributed.
        if (!SaveStrategy(s, StrategyPhase.Unknown,
                "Entry stop awaiting exact remaining cancellation or terminal fill attribution.", null, null, null, null,
                null, null, null, null, null, null, null, true)) {
            return NoStrategy(s, ExecutionError.JournalUnavailable);
        }

        s.Generation = generation;
        // A terminal entry needs no further order action, so null is returned. A live entry is
        // handed back for a StopEntry cancel.
        return entry.Terminal
            ? null
            : new StrategyDecision {
                View = new StrategyView(s.Record, true),
                Action = StrategyAction.StopEntry,
                Entry = new ExecutionOrderView(entry)
            };
    }
}
