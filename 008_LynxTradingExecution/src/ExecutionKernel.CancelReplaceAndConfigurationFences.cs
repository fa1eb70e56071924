/*
 * Carries out order amendments and account-configuration bookkeeping for one trading context under
 * a single lock, `gate`. A cancel-replace amendment submits a cancel for the original order and
 * waits until its final cancellation is observed, optionally asking the transport for it. It then
 * re-checks admission under the gate and submits a replacement limit order sized to the unfilled
 * remainder. `ReconcileAmend` confirms a native amendment from evidence that matches it field by
 * field, journals the confirmation and only then updates the tracked order. The configuration
 * members restore journaled operations, report fences while a change is unresolved and withdraw
 * verification so that later orders wait for fresh evidence.
 */
using Lynx.Trading.Contracts;

namespace Lynx.Trading.Execution;

public sealed partial class ExecutionKernel : IDisposable
{
    /// <summary>
    /// Every path assigns `receipt` before the finally block runs. That block completes the parent,
    /// drops the target's amend fence and in-flight entry, then calls `Pump` for the same target,
    /// so the amend's target is always released whatever happens.
    /// </summary>
    private async Task RunCancelReplace(Operation parent)
    {
        // The null-forgiving start value is never used: each return path and the catch assign a
        // real receipt first.
        DispatchReceipt receipt = null!;
        try
        {
            var command = parent.Command;
            var amend = command.Amend!;
            // The cancel child keeps the parent's generation, expiry, evidence revision and
            // deadline, but it targets the original order under the amend's own cancel id, with
            // zero quantity and price.
            var cancel = new ExecutionCommand(
                amend.CancelCommandId,
                amend.OriginalTarget,
                command.Generation,
                ExecutionPrimitive.Cancel,
                command.Side,
                0m,
                0m,
                command.ExpiresAt,
                command.EvidenceRevision,
                command.DeadlineMilliseconds,
                expectedObservedRole: amend.Role);
            var cancelReceipt = await SubmitAsync(cancel, parent.Cancellation).ConfigureAwait(false);
            // Any non-accepted cancel status ends the amendment with that status and error copied
            // to the parent, and no replacement is prepared.
            if (cancelReceipt.Status != ReceiptStatus.Accepted)
            {
                receipt = new DispatchReceipt(
                    command.Id,
                    cancelReceipt.Status,
                    cancelReceipt.Error,
                    "CancelReplace stopped at cancellation: " + cancelReceipt.Status);
                return;
            }

            // The stage change and a fresh completion source are published together under the gate
            // before waiters are signalled. `RunContinuationsAsynchronously` stops the code after
            // the await below from running inline inside whatever call completes `CancelObserved`.
            lock (gate)
            {
                parent.AmendStage = AmendStatus.AwaitingCancellation;
                parent.CancelObserved =
                    new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                SignalAmendWaiters();
            }
            // The transport is queried only if it supports final-cancellation queries and the
            // observation has not already arrived; either way the decision waits on
            // `CancelObserved` below.
            if (!parent.CancelObserved.Task.IsCompleted &&
                transport is IExecutionFinalCancellationQuery query)
                await QueryFinalCancellation(parent, query).ConfigureAwait(false);
            // A false result means the cancel was accepted but the original's final state was not
            // proven. The replacement is withheld and the outcome is MutationUnknown, carrying the
            // stop error recorded on the parent.
            if (!await parent.CancelObserved.Task.ConfigureAwait(false))
            {
                receipt = new DispatchReceipt(
                    command.Id,
                    ReceiptStatus.Unknown,
                    parent.AmendStopError,
                    "Cancellation accepted; final cancellation not proven before replacement.");
                return;
            }

            ExecutionCommand? replacement = null;
            var exactFilled = false;
            // Admission is re-checked after the awaits, because any of these conditions may have
            // changed meanwhile: admission still open, generation unchanged, session write
            // permission valid now, deadline not passed, and no cancellation requested. If any
            // check fails, `replacement` stays null and the result is Rejected with
            // PreparationRejected.
            lock (gate)
            {
                if (!admissionClosed && command.Generation == generation &&
                    (sessionPermission?.AllowsWrite(clock.MonotonicMilliseconds) ?? false) &&
                    command.DeadlineMilliseconds > clock.MonotonicMilliseconds &&
                    !parent.Cancellation.IsCancellationRequested)
                {
                    var current = orders[amend.OriginalTarget];
                    // Remaining is measured against the original's cumulative fill. For example, a
                    // desired total of 10 with 4 filled gives a replacement of 6. With 10 or more
                    // filled, `exactFilled` is set and nothing is replaced.
                    var remaining = amend.DesiredTotalQuantity - current.Filled;
                    exactFilled = remaining <= 0m;
                    // A replacement also needs chase exposure not to be stopped, cached facts for
                    // the instrument, support for this route, origin, kind, role and protection,
                    // and cached leverage and position mode equal to the command's basis.
                    if (remaining > 0m && !StopsChaseExposure(command) &&
                        facts.TryGetValue(command.Id.Instrument, out var prepared) &&
                        transport.GetCapabilities(command.Id.Instrument) is var capabilities &&
                        LimitAmendPreparation.Supports(
                            capabilities,
                            AmendRoute.CancelReplace,
                            amend.Origin,
                            amend.Kind,
                            amend.Role,
                            command.Protection) &&
                        prepared.Leverage == command.Basis.Leverage &&
                        prepared.PositionMode == command.Basis.PositionMode)
                    {
                        // The candidate is built from cached facts and current capabilities under
                        // the replacement order id and the current generation, which the check
                        // above has shown equals the command's.
                        var candidate = ExecutionPreparation.PrepareLimit(
                            amend.ReplacementOrderId,
                            generation,
                            command.Side,
                            remaining,
                            command.Price,
                            command.ExpiresAt,
                            prepared,
                            capabilities,
                            clock.UtcNow,
                            command.Basis.PositionMode,
                            command.Basis.MarginHeadroom,
                            clock.MonotonicMilliseconds,
                            command.DeadlineMilliseconds,
                            command.Protection,
                            limitExecutionPolicy: command.LimitExecutionPolicy);
                        // If preparation returns any quantity other than `remaining`, the
                        // candidate is discarded, so a replacement is only ever sent for exactly
                        // the unfilled amount. The new command keeps the amend and the parent's
                        // limit execution policy.
                        if (candidate.Quantity == remaining)
                            replacement = new ExecutionCommand(
                                candidate.Id,
                                candidate.Target,
                                candidate.Generation,
                                candidate.Primitive,
                                candidate.Side,
                                candidate.Quantity,
                                candidate.Price,
                                candidate.ExpiresAt,
                                candidate.EvidenceRevision,
                                candidate.DeadlineMilliseconds,
                                candidate.Protection,
                                candidate.Basis,
                                amend: amend,
                                limitExecutionPolicy: command.LimitExecutionPolicy);
                    }
                }
                // The stage moves to ReplacementInProgress whether or not a replacement was
                // prepared.
                parent.AmendStage = AmendStatus.Replacing;
            }
            // When the fill already reaches the desired total, the amendment counts as Accepted
            // and reports the amend's native order id.
            if (exactFilled)
            {
                receipt = new DispatchReceipt(
                    command.Id,
                    ReceiptStatus.Accepted,
                    ExecutionError.None,
                    "Original cancelled; final fill leaves no replacement quantity.",
                    amend.NativeOrderId);
                return;
            }
            if (replacement is null)
            {
                receipt = new DispatchReceipt(
                    command.Id,
                    ReceiptStatus.Rejected,
                    ExecutionError.InvalidPlan,
                    "Original cancelled; replacement not prepared from current cached facts.");
                return;
            }
            // A None status from the replacement child is reported as Rejected; other statuses
            // pass through, and the message carries the replacement's client order id.
            var replacementReceipt = await SubmitAsync(replacement, parent.Cancellation)
                .ConfigureAwait(false);
            receipt = new DispatchReceipt(
                command.Id,
                replacementReceipt.Status == ReceiptStatus.NotSent
                    ? ReceiptStatus.Rejected
                    : replacementReceipt.Status,
                replacementReceipt.Error,
                "CancelReplace: original cancelled; replacement " +
                    replacementReceipt.Status + "; " +
                    amend.ReplacementOrderId.ClientOrderId);
        }
        catch
        {
            // Any exception on the way becomes MutationUnknown with SequenceFailure, and neither
            // leg is sent again.
            receipt = new DispatchReceipt(
                parent.Command.Id,
                ReceiptStatus.Unknown,
                ExecutionError.Conflict,
                "CancelReplace stopped without resend.");
        }
        finally
        {
            // Completion, fence removal and in-flight removal happen in one locked step, so other
            // code under the gate never sees only some of them done. `Pump` runs after the lock is
            // released.
            lock (gate)
            {
                Complete(parent, receipt);
                amendFences.Remove(parent.Command.Target);
                inFlight.Remove(parent);
            }
            Pump(parent.Command.Target);
        }
    }

    /// <summary>
    /// Bounds the transport query by the parent's remaining deadline. For example, a deadline of
    /// 5000 ms with the clock at 4200 cancels the query after 800 ms; the value is clamped because
    /// `CancelAfter` takes an int. If the budget is spent or cancellation was already observed, the
    /// token is cancelled before the query starts.
    /// </summary>
    private async Task QueryFinalCancellation(
        Operation parent,
        IExecutionFinalCancellationQuery query
    )
    {
        // The linked source is also cancelled with the parent. It is stored on the parent while
        // the query runs and cleared in finally before `using` disposes it.
        using var cancellation = CancellationTokenSource
            .CreateLinkedTokenSource(parent.Cancellation);
        lock (gate)
        {
            parent.FinalQueryCancellation = cancellation;
            var budget = parent.Command.DeadlineMilliseconds -
                clock.MonotonicMilliseconds;
            if (budget <= 0 || parent.CancelObserved!.Task.IsCompleted)
                cancellation.Cancel();
            else
                cancellation.CancelAfter((int)Math.Min(int.MaxValue, budget));
        }
        try
        {
            var observed = await query.QueryFinalCancellationAsync(
                    parent.Command.Target,
                    parent.Command.Generation,
                    cancellation.Token)
                .ConfigureAwait(false);
            // Only a Closed event with a final cumulative quantity, for the same target,
            // generation and amend native order id, is reconciled. Any other answer, or none, is
            // ignored.
            if (observed?.Target.Equals(parent.Command.Target) == true &&
                observed.Generation == parent.Command.Generation &&
                observed.NativeOrderId == parent.Command.Amend!.NativeOrderId &&
                observed.Kind == ExecutionEventKind.Cancelled &&
                observed.FinalCumulativeQuantity)
                Reconcile(observed);
        }
        catch
        {
        }
        finally
        {
            // Waiters are signalled after the reference is cleared, so they see that the query has
            // ended.
            lock (gate)
            {
                parent.FinalQueryCancellation = null;
                SignalAmendWaiters();
            }
        }
    }
    /// <summary>
    /// Confirms a native amend whose receipt is MutationUnknown or Accepted and returns false,
    /// changing nothing, on any mismatch. The evidence must be from the current generation and
    /// match context, instrument, native id, quantity, price, kind, role and side. A post-only
    /// command needs post-only evidence, the fill may not go backwards, and the evidence may not
    /// predate the operation's start.
    /// </summary>
    public bool ReconcileAmend(
        OrderKey commandId,
        ObservedOrderAdoption evidence
    )
    {
        lock (gate)
        {
            ThrowIfStopped();
            if (evidence is null || evidence.Generation != generation ||
                !operations.TryGetValue(commandId, out var operation) ||
                (operation.Receipt?.Status != ReceiptStatus.Unknown &&
                    operation.Receipt?.Status != ReceiptStatus.Accepted) ||
                operation.Command.Primitive != ExecutionPrimitive.AmendLimit ||
                operation.Command.Amend!.Route != AmendRoute.NativeAtomic ||
                !orders.TryGetValue(operation.Command.Target, out var current) ||
                !evidence.Context.Equals(commandId.Context) ||
                !evidence.Instrument.Equals(commandId.Instrument) ||
                evidence.NativeOrderId != operation.Command.Amend.NativeOrderId ||
                evidence.Quantity != operation.Command.Quantity ||
                evidence.Price != operation.Command.Price ||
                (operation.Command.LimitExecutionPolicy ==
                    LimitExecutionPolicy.PostOnly &&
                    evidence.LimitExecutionPolicy !=
                        LimitExecutionPolicy.PostOnly) ||
                evidence.Kind != operation.Command.Amend.Kind ||
                evidence.Role != operation.Command.Amend.Role ||
                evidence.Side != operation.Command.Side ||
                evidence.Filled < current.Filled ||
                evidence.ObservedTime < operation.StartedAt)
                return false;
            // External ordinary orders also need evidence in the same external category as the
            // original observation and an ordinary-limit proof that is fresh at the current clock.
            if (operation.Command.Amend.Origin == ExecutionOrderOrigin.ExternalObserved &&
                (!LimitAmendPreparation.SameExternalCategory(
                    operation.Command.Amend.OriginalObservation,
                    evidence) ||
                    !evidence.OrdinaryLimitProof.Fresh(clock.UtcNow,
                        clock.MonotonicMilliseconds)))
                return false;
            // The evidence must be identity-compatible with any terminal observation or adoption
            // already held, and the journal must be able to record amend confirmations.
            if ((current.TerminalObservation is not null &&
                    !ObservedOrderIdentity.Compatible(
                        current.TerminalObservation,
                        evidence)) ||
                (current.Adoption is not null &&
                    !ObservedOrderIdentity.Compatible(
                        current.Adoption.Observation,
                        evidence)) ||
                journal is not IExecutionAmendJournal amendJournal)
                return false;
            // For an order placed by a command, a registered native client id must equal the
            // evidence's.
            if (current.Command is not null)
            {
                var expectedClient = RegisteredNativeClient(current.Command);
                if (expectedClient is not null &&
                    expectedClient != evidence.NativeClientOrderId)
                    return false;
            }
            // WebSocket-trading evidence with a source time is rejected only when it is no newer
            // than the amend's floor (or there is no floor) and no newer than the order's latest
            // source time. With floor 100 and latest 120, evidence at 110 passes and evidence at
            // 90 is rejected.
            if (evidence.Authority == OrderEvidenceAuthority.AuthoritativePrivateEvent &&
                evidence.SourceTime is not null &&
                (operation.Command.Amend.SourceTimeFloor is null ||
                    evidence.SourceTime <=
                        operation.Command.Amend.SourceTimeFloor) &&
                (current.LatestSourceTime is null ||
                    evidence.SourceTime <= current.LatestSourceTime))
                return false;
            var confirmation = new AmendConfirmationRecord(
                commandId,
                operation.Command.Target,
                evidence);
            // The confirmation is made durable before any in-memory change. A MutationUnknown
            // receipt is raised to Accepted and journaled as Settled; the receipt is non-null here
            // because the status checks above ruled out null.
            try
            {
                amendJournal.CommitAmendConfirmation(confirmation);
                if (operation.Receipt.Status == ReceiptStatus.Unknown)
                {
                    var receipt = new DispatchReceipt(
                        commandId,
                        ReceiptStatus.Accepted,
                        ExecutionError.None,
                        "Authoritative evidence proves desired native amendment state.",
                        evidence.NativeOrderId);
                    journal.Commit(new JournalRecord(
                        operation.Command,
                        JournalCheckpoint.Completed,
                        receipt));
                    operation.Receipt = receipt;
                }
            }
            catch
            {
                // On a journal failure the persistence fault is raised and the order is marked
                // amend-uncertain and in need of recovery; the evidence is not applied.
                releasePersistenceFault = true;
                current.AmendUncertain = true;
                current.RecoveryRequired = true;
                return false;
            }
            // Once committed, the order takes the evidence's fill, lifecycle, quantity and price,
            // while the latest source time only moves forward.
            amendConfirmations[commandId] = confirmation;
            current.TerminalObservation = evidence;
            if (evidence.SourceTime is not null && (current.LatestSourceTime is null ||
                    evidence.SourceTime > current.LatestSourceTime))
                current.LatestSourceTime = evidence.SourceTime;
            current.Filled = evidence.Filled;
            current.Lifecycle = evidence.Lifecycle;
            current.CurrentQuantity = evidence.Quantity;
            current.CurrentPrice = evidence.Price;
            current.AmendUncertain = false;
            // Recovery stays required only for a protocol fault, or for an order with no command
            // whose identity is unverified or conflicting.
            current.RecoveryRequired = current.ProtocolFault ||
                (current.Command is null && (!current.IdentityVerified ||
                    current.IdentityConflict));
            PersistAdoption(current);
            RefreshReconciledChaseStops();
            SignalAmendWaiters();
            return true;
        }
    }
    /// <summary>
    /// Returns true only when every configuration operation is idle and Settled with a receipt.
    /// Each one must either have evidence proving its intent with an Accepted or MutationUnknown
    /// receipt, or be None or Rejected without a TargetUnknown error. An empty set counts as
    /// settled.
    /// </summary>
    private bool ConfigurationOwnerSettled()
    {
        foreach (var op in configurations.Values)
        {
            var r = op.Record;
            if (op.InFlight || r.Checkpoint != JournalCheckpoint.Completed ||
                r.Receipt is not { } receipt)
                return false;
            if ((r.Evidence?.Proves(r.Intent) != true ||
                    (receipt.Status != ReceiptStatus.Accepted &&
                        receipt.Status != ReceiptStatus.Unknown)) &&
                (receipt.Error == ExecutionError.TerminalTarget ||
                    receipt.Status is not (ReceiptStatus.NotSent or ReceiptStatus.Rejected)))
                return false;
        }
        return true;
    }
    /// <summary>
    /// Rebuilds configuration operations from the journal for this transport's context. It throws
    /// on a null record, a foreign context, a duplicate id or a count past `commandCapacity`, and
    /// records added before the throw remain. Unsettled records become settled MutationUnknown with
    /// SequenceFailure and are rewritten to the journal. Each completion is set at once, and a
    /// later record for the same instrument replaces the earlier one in `currentConfiguration`.
    /// </summary>
    private void RestoreConfiguration()
    {
        if (journal is not IAccountConfigurationJournal configurationJournal)
            return;
        foreach (var record in configurationJournal.LoadAccountConfiguration(transport.Context))
        {
            if (record is null || !record.Intent.Id.Context.Equals(transport.Context) ||
                configurations.ContainsKey(record.Intent.Id) ||
                configurations.Count >= commandCapacity)
                throw new InvalidOperationException("Invalid configuration recovery.");
            var receipt = record.Checkpoint == JournalCheckpoint.Completed
                ? record.Receipt
                : new DispatchReceipt(
                    record.Intent.Id,
                    ReceiptStatus.Unknown,
                    ExecutionError.Conflict);
            if (receipt is null)
                throw new InvalidOperationException("Missing configuration receipt.");
            var execution = new ConfigurationOperation(
                new AccountConfigurationRecord(
                    record.Intent,
                    JournalCheckpoint.Completed,
                    receipt,
                    record.Evidence),
                clock.UtcNow);
            if (record.Checkpoint != JournalCheckpoint.Completed)
                configurationJournal.CommitAccountConfiguration(execution.Record);
            execution.Completion.SetResult(receipt);
            configurations.Add(record.Intent.Id, execution);
            currentConfiguration[record.Intent.Target.Instrument] = execution;
        }
    }
    /// <summary>
    /// Account-scope intents affect every instrument; other intents affect only their target
    /// instrument.
    /// </summary>
    private static bool ConfigurationAffects(
        AccountConfigurationIntent intent,
        InstrumentKey instrument
    ) =>
        intent.Capabilities.Scope == AccountConfigurationScope.AccountGlobal ||
        intent.Target.Instrument.Equals(instrument);
    /// <summary>
    /// An operation is unresolved while in flight, or while unverified with a missing, Accepted or
    /// MutationUnknown receipt, since the change may have taken effect. Unverified Rejected or None
    /// operations do not count.
    /// </summary>
    private static bool ConfigurationUnresolved(
        ConfigurationOperation operation
    ) =>
        operation.InFlight ||
        (!operation.Verified &&
            (operation.Record.Receipt is null ||
                operation.Record.Receipt.Status == ReceiptStatus.Accepted ||
                operation.Record.Receipt.Status == ReceiptStatus.Unknown));
    /// <summary>
    /// Only the current operation per instrument is consulted, not every journaled one.
    /// </summary>
    private bool ConfigurationFence(InstrumentKey instrument)
    {
        foreach (var operation in currentConfiguration.Values)
            if (ConfigurationAffects(operation.Record.Intent, instrument) &&
                ConfigurationUnresolved(operation))
                return true;
        return false;
    }
    /// <summary>
    /// Leverage changes are left out of this fence, so only other operation kinds block here.
    /// </summary>
    private bool ModeConfigurationFence(InstrumentKey instrument)
    {
        foreach (var operation in currentConfiguration.Values)
            if (operation.Record.Intent.Operation != AccountConfigurationOperation.SetLeverage &&
                ConfigurationAffects(operation.Record.Intent, instrument) &&
                ConfigurationUnresolved(operation))
                return true;
        return false;
    }
    public bool AccountConfigurationPending(InstrumentKey instrument)
    {
        lock (gate) return ConfigurationFence(instrument);
    }
    /// <summary>
    /// Any in-flight operation blocks a close, but an unresolved leverage change that is no longer
    /// in flight does not.
    /// </summary>
    public bool AccountConfigurationBlocksClose(
        InstrumentKey instrument
    )
    {
        lock (gate)
        {
            foreach (var operation in currentConfiguration.Values)
                if (ConfigurationAffects(operation.Record.Intent, instrument) &&
                    (operation.InFlight ||
                        (operation.Record.Intent.Operation !=
                            AccountConfigurationOperation.SetLeverage &&
                            ConfigurationUnresolved(operation))))
                    return true;
            return false;
        }
    }
    /// <summary>
    /// Fails when stopped, for another context, for a stale generation, or for an instrument the
    /// context does not accept. Otherwise it withdraws verification from every matching operation,
    /// including superseded ones, and stamps the current time. Operations with a missing, Accepted
    /// or MutationUnknown receipt then fence again.
    /// </summary>
    public bool InvalidateAccountConfiguration(
        TradingContext context,
        long capturedGeneration,
        InstrumentKey? instrument = null
    )
    {
        lock (gate)
        {
            if (stopped || !context.Equals(transport.Context) ||
                capturedGeneration != generation ||
                (instrument is { } item && !context.Accepts(item)))
                return false;
            foreach (var operation in configurations.Values)
                if (instrument is null ||
                    ConfigurationAffects(operation.Record.Intent, instrument.Value))
                {
                    operation.Verified = false;
                    operation.EvidenceAfter = clock.UtcNow;
                }
            return true;
        }
    }
    /// <summary>
    /// Drops facts, positions and protection state for the instrument, or for all instruments when
    /// it is null, along with the matching strategy markets and positions.
    /// </summary>
    private void InvalidateConfigurationDependencies(
        InstrumentKey? instrument
    )
    {
        InvalidateFacts(transport.Context, generation, instrument);
        InvalidatePositions(transport.Context, generation, instrument);
        InvalidateProtection(transport.Context, generation, instrument);
        InvalidateObservedProtection(transport.Context, generation, instrument);
        if (instrument is { } item)
        {
            strategyMarkets.Remove(item);
            // Matching keys are collected first so the collection is not changed while its keys
            // are enumerated.
            var positions = new List<PositionKey>();
            foreach (var key in strategyPositions.Keys)
                if (key.Instrument.Equals(item)) positions.Add(key);
            foreach (var key in positions) strategyPositions.Remove(key);
        }
        else
        {
            strategyMarkets.Clear();
            strategyPositions.Clear();
        }
    }
    /// <summary>
    /// A null result means account-wide, the same form the null-instrument invalidation paths take.
    /// </summary>
    private static InstrumentKey? ConfigurationExtent(
        AccountConfigurationIntent intent
    ) => intent.Capabilities.Scope != AccountConfigurationScope.AccountGlobal
            ? intent.Target.Instrument
            : null;
    /// <summary>
    /// Two nulls, or the same instance, are equal; otherwise every readiness field must match.
    /// </summary>
    private static bool SameMutationReadiness(
        AccountConfigurationMutationReadiness? left,
        AccountConfigurationMutationReadiness? right
    ) =>
        ReferenceEquals(left, right) || left is not null && right is not null &&
        left.Context.Equals(right.Context) && left.Scope == right.Scope &&
        Nullable.Equals(left.Instrument, right.Instrument) &&
        left.Generation == right.Generation &&
        left.PositionRevision == right.PositionRevision &&
        left.PositionDeadlineMilliseconds ==
            right.PositionDeadlineMilliseconds &&
        left.PositionObservedMilliseconds ==
            right.PositionObservedMilliseconds &&
        left.PositionSource == right.PositionSource &&
        left.PositionsComplete == right.PositionsComplete &&
        left.FlatPositions == right.FlatPositions &&
        left.OrderRevision == right.OrderRevision &&
        left.OrderDeadlineMilliseconds == right.OrderDeadlineMilliseconds &&
        left.OrderObservedMilliseconds == right.OrderObservedMilliseconds &&
        left.OrderSource == right.OrderSource &&
        left.OrdersComplete == right.OrdersComplete &&
        left.NoOpenOrders == right.NoOpenOrders &&
        left.MaximumObservationIntervalMilliseconds ==
            right.MaximumObservationIntervalMilliseconds &&
        left.AccountType == right.AccountType &&
        left.ProductScope == right.ProductScope &&
        left.AdmissionBasis == right.AdmissionBasis;
    /// <summary>
    /// Unlike readiness, a null on either side is never equal.
    /// </summary>
    private static bool SameConfigurationLimits(
        AccountConfigurationCapabilities? left,
        AccountConfigurationCapabilities? right
    ) =>
        left is not null && right is not null &&
        left.Target.Equals(right.Target) && left.PositionMode == right.PositionMode &&
        left.Scope == right.Scope && left.NativeBinding == right.NativeBinding &&
        left.Generation == right.Generation && left.Revision == right.Revision &&
        left.DeadlineMilliseconds == right.DeadlineMilliseconds &&
        left.Source == right.Source && left.Leverage == right.Leverage &&
        left.MinimumLeverage == right.MinimumLeverage &&
        left.MaximumLeverage == right.MaximumLeverage &&
        left.LeverageStep == right.LeverageStep && left.MarginMode == right.MarginMode &&
        left.PositionModeMutation == right.PositionModeMutation &&
        left.CurrentMarginMode == right.CurrentMarginMode &&
        SameMutationReadiness(left.MutationReadiness, right.MutationReadiness);
    /// <summary>
    /// Leverage uses the base transport query; other operations need the operation-aware interface
    /// and yield null without it.
    /// </summary>
    private AccountConfigurationCapabilities? ConfigurationCapabilities(
        IAccountConfigurationTransport port,
        AccountConfigurationIntent intent
    ) =>
        intent.Operation == AccountConfigurationOperation.SetLeverage
            ? port.GetAccountConfigurationCapabilities(
                intent.Target,
                intent.PositionMode)
            : (port as IAccountConfigurationOperationCapabilities)
                ?.GetAccountConfigurationCapabilities(
                    intent.Target,
                    intent.PositionMode,
                    intent.Operation);
    /// <summary>
    /// Removal is proven by the record's own evidence when the operation was not restored, the
    /// evidence is from the current generation and it reports removal. Otherwise an observed
    /// protection must match the intent's identity, or coverage, mode and binding, plus the native
    /// id unless coverage is position-wide. It must also share target and role, be removed and
    /// ready, and have a flat position whose revision equals the observation's.
    /// </summary>
    private bool ConfigurationProtectionRemovalProven(
        ProtectionOperation operation
    )
    {
        var intent = operation.Record.Intent;
        var evidence = operation.Record.Evidence;
        if (!operation.Restored && evidence is not null &&
            evidence.Generation == generation && evidence.Removed)
            return true;
        foreach (var state in observedProtection.Values)
        {
            var observation = state.Observation;
            var identity = observation.Identity;
            if (intent.ObservedProtection?.Identity.Equals(identity) != true &&
                (evidence is null || identity.Coverage != intent.Coverage ||
                    identity.PositionMode != intent.PositionMode ||
                    identity.NativePositionBinding !=
                        evidence.NativePositionBinding ||
                    (identity.Coverage !=
                        PositionProtectionCoverage.NativeWholePosition &&
                        identity.NativeOrderId != evidence.NativeId)))
                continue;
            if (!identity.Target.Equals(intent.Target) ||
                identity.Role != intent.Role || !observation.Removed ||
                !ObservedProtectionReady(state) ||
                !positions.TryGetValue(
                    intent.Target,
                    out var position) ||
                position.Quantity != 0m ||
                position.Revision != observation.PositionRevision)
                continue;
            return true;
        }
        return false;
    }
}
