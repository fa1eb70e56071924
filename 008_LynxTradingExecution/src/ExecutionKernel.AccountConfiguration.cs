/*
 * Admits, journals, sends and reconciles account-configuration changes such as instrument leverage
 * and margin or position mode, and rebuilds protection operations from the journal after a
 * restart. SubmitAccountConfigurationAsync checks an intent with ValidateConfiguration, which
 * calls ValidateModeMutation for every operation other than leverage. It then reserves the intent,
 * commits a Declared record and starts DispatchConfiguration, which checks the intent again inside
 * the transport's authorization callback and commits a Finished record.
 * ReconcileAccountConfiguration takes exchange evidence: it holds the evidence as EarlyEvidence
 * while the send is in flight, and otherwise commits it through ApplyConfigurationEvidence. The
 * per-instrument currentConfiguration map names the latest owning operation, which decides who may
 * invalidate dependent admission and which snapshot rows are current. The public entry points take
 * gate before they touch the shared dictionaries and counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading.Contracts;

namespace Lynx.Trading.Execution
{
    public sealed partial class ExecutionKernel : IDisposable
    {
        /// <summary>
        /// Refuses a mode change while anything on an affected instrument could depend on the old
        /// mode. That covers open quantity, live or recovery-flagged orders, unsettled commands,
        /// protection not proven removed, and strategies that are neither Stopped nor Quarantined.
        /// The first blocking item returns, and None is returned only when every collection is
        /// clear.
        /// </summary>
        private ExecutionError ValidateModeMutation(
            AccountConfigurationIntent i)
        {
            // Readiness must exist, match this intent's capability set and be ready at the current
            // monotonic time; without all three the exchange behaviour for a mode switch is
            // treated as unproven.
            var mutationReadiness = i.Capabilities.MutationReadiness;
            if (mutationReadiness == null ||
                !mutationReadiness.Matches(i.Capabilities) ||
                !mutationReadiness.Ready(clock.MonotonicMilliseconds))
                return ExecutionError.Unsupported;
            // Any nonzero quantity blocks, long or short; a position entry with zero quantity
            // passes.
            foreach (var p in positions)
                if (ConfigurationAffects(i, p.Key.Instrument) &&
                    p.Value.Quantity != 0m)
                    return ExecutionError.Conflict;
            foreach (var o in orders.Values)
                if (ConfigurationAffects(i, o.Target.Instrument) &&
                    (!new ExecutionOrderView(o).Terminal || o.RecoveryRequired))
                    return ExecutionError.Conflict;
            // A command passes only when NotSent or Rejected, or when Accepted and its order is
            // known and terminal; no receipt, Unknown, or Accepted with a missing order all block.
            foreach (var op in operations.Values)
                if (ConfigurationAffects(i, op.Command.Id.Instrument) &&
                    (op.Receipt == null ||
                    op.Receipt.Status == ReceiptStatus.Unknown ||
                    (op.Receipt.Status == ReceiptStatus.Accepted &&
                    (!orders.TryGetValue(op.Command.Target, out var order) ||
                    !new ExecutionOrderView(order).Terminal))))
                    return ExecutionError.Conflict;
            // An Unknown protection receipt means the send may have happened, so it passes only
            // once its removal is proven.
            foreach (var p in protectionOperations.Values)
                if (ConfigurationAffects(i, p.Record.Intent.Target.Instrument) &&
                    (p.InFlight || p.Record.Receipt == null ||
                    (p.Record.Receipt.Status == ReceiptStatus.Unknown &&
                    !ConfigurationProtectionRemovalProven(p))))
                    return ExecutionError.Conflict;
            // Only Accepted current protection is checked here; it blocks until its removal is
            // proven.
            foreach (var p in currentProtection.Values)
                if (ConfigurationAffects(i, p.Record.Intent.Target.Instrument) &&
                    p.Record.Receipt?.Status == ReceiptStatus.Accepted &&
                    !ConfigurationProtectionRemovalProven(p))
                    return ExecutionError.Conflict;
            // Protection seen on the exchange blocks unless the observation says removed or
            // removal is separately proven.
            foreach (var p in observedProtection.Values)
                if (ConfigurationAffects(i, p.Observation.Identity.Target.Instrument) &&
                    !p.Observation.Removed &&
                    !ObservationRemovalProven(p.Observation.Identity))
                    return ExecutionError.Conflict;
            foreach (var s in strategies.Values)
                if (ConfigurationAffects(i, s.Record.Registration.Target.Instrument) &&
                    s.Record.Phase != StrategyPhase.Stopped &&
                    s.Record.Phase != StrategyPhase.ReviewRequired)
                    return ExecutionError.Conflict;
            return ExecutionError.None;
        }

        /// <summary>Truth API: UI must not infer admissibility or dirty
        /// facts from private capability state.</summary>
        public ExecutionError ConfigurationMutationAdmission(
            AccountConfigurationIntent i)
        {
            // Null is reported as InvalidOrder here, whereas SubmitAccountConfigurationAsync
            // throws for null.
            lock (gate)
                return i == null ? ExecutionError.InvalidPlan :
                    ValidateConfiguration(i);
        }

        /// <summary>
        /// Ordered checks in which the first failure wins: lifecycle, context and generation,
        /// deadline, session write permission, transport and journal support, capability snapshot,
        /// leverage bounds, position fence, in-flight work, overlapping unresolved configuration,
        /// and finally the mode-specific checks.
        /// </summary>
        private ExecutionError ValidateConfiguration(
            AccountConfigurationIntent i)
        {
            if (stopped || admissionClosed) return ExecutionError.SessionChanged;
            if (!i.Id.Context.Equals(transport.Context) ||
                i.Generation != generation)
                return ExecutionError.NotReady;
            // A deadline equal to now is already expired; for example, a deadline of 5000 with the
            // clock at 5000 gives Timeout.
            if (i.DeadlineMilliseconds <= clock.MonotonicMilliseconds)
                return ExecutionError.Expired;
            if (sessionPermission == null ||
                !sessionPermission.AllowsWrite(clock.MonotonicMilliseconds))
                return ExecutionError.SessionChanged;
            // Both the transport and the journal must implement the configuration interfaces; the
            // later direct casts in submit, dispatch and evidence handling rely on this check
            // having passed.
            var config = transport as IAccountConfigurationTransport;
            if (config == null ||
                !(journal is IAccountConfigurationJournal))
                return ExecutionError.Unsupported;
            // A null capability snapshot, an unsupported operation or limits that differ from
            // those the intent was built with all count as unproven.
            var c = ConfigurationCapabilities(config, i);
            if (c == null ||
                !c.Supports(i.Operation) ||
                !SameConfigurationLimits(i.Capabilities, c))
                return ExecutionError.Unsupported;
            if (c.DeadlineMilliseconds <= clock.MonotonicMilliseconds ||
                c.Generation != generation)
                return ExecutionError.SessionChanged;
            // A missing requested leverage reaches AllowsLeverage as 0.
            if (i.Operation ==
                AccountConfigurationOperation.SetLeverage &&
                !c.AllowsLeverage(i.RequestedLeverage.GetValueOrDefault()))
                return ExecutionError.InvalidPlan;
            // The target position must be known, belong to the current generation and not be
            // expired.
            if (!positions.TryGetValue(i.Target,
                out var position) ||
                position.Generation != generation ||
                position.DeadlineMilliseconds <= clock.MonotonicMilliseconds)
                return ExecutionError.SessionChanged;
            // A mode or revision mismatch means the position changed after the intent was built.
            if (position.PositionMode != i.PositionMode ||
                position.Revision != i.PositionRevision)
                return ExecutionError.PositionChanged;
            // Any in-flight order command or protection send blocks every configuration change,
            // whatever its instrument.
            if (inFlight.Count != 0 || protectionInFlight != 0)
                return ExecutionError.Conflict;
            // The intent's own id is skipped, so checking the same intent again inside the
            // authorization callback does not fence itself. Overlap is tested in both directions
            // because the two intents may cover different extents.
            foreach (var op in currentConfiguration.Values)
                if (!op.Record.Intent.Id.Equals(i.Id) &&
                    ConfigurationUnresolved(op) &&
                    (ConfigurationAffects(op.Record.Intent,
                    i.Target.Instrument) ||
                    ConfigurationAffects(i,
                    op.Record.Intent.Target.Instrument)))
                    return ExecutionError.Conflict;
            // Leverage changes skip the mode checks entirely.
            if (i.Operation != AccountConfigurationOperation.SetLeverage)
            {
                var modeResult = ValidateModeMutation(i);
                if (modeResult != ExecutionError.None) return modeResult;
            }
            return ExecutionError.None;
        }
        /// <summary>Account-configuration transaction. It is refused while
        /// in-flight work or an unresolved configuration fences the
        /// target.</summary>
        public Task<DispatchReceipt> SubmitAccountConfigurationAsync(
            AccountConfigurationIntent intent,
            CancellationToken cancellation = default(CancellationToken))
        {
            if (intent == null) throw new ArgumentNullException(nameof(intent));
            ConfigurationOperation op;
            lock (gate)
            {
                ThrowIfStopped();
                // A repeated id returns the existing task and never sends twice, including when
                // the first attempt failed in the journal.
                if (configurations.TryGetValue(intent.Id, out var existing))
                    return existing.Completion.Task;
                ExecutionError validation;
                // An exception from validation becomes CapabilityUnproven instead of escaping the
                // lock.
                try { validation = ValidateConfiguration(intent); }
                catch { validation = ExecutionError.Unsupported; }
                // An id already used by an order, command or protection forces RecoveryRequired,
                // even if validation passed.
                if (operations.ContainsKey(intent.Id) ||
                    orders.ContainsKey(intent.Id) ||
                    protectionOperations.ContainsKey(intent.Id))
                    validation = ExecutionError.Conflict;
                // The limit counts all three command kinds together. With capacity 100, 60
                // configurations, 30 commands and 10 protections give 100 and the intent is
                // refused.
                if (configurations.Count + operations.Count +
                    protectionOperations.Count >= commandCapacity)
                    validation = ExecutionError.SessionChanged;
                // These rejections are never added to configurations, so the same id is evaluated
                // afresh later. Cancellation is reported as OwnershipLost and replaces the
                // validation reason.
                if (validation != ExecutionError.None || cancellation.IsCancellationRequested)
                    return Task.FromResult(new DispatchReceipt(
                        intent.Id, ReceiptStatus.NotSent,
                        cancellation.IsCancellationRequested ? ExecutionError.SessionChanged : validation,
                        null, null, null));
                op = new ConfigurationOperation(
                    new AccountConfigurationRecord(
                    intent, JournalCheckpoint.Reserved, null, null),
                    clock.UtcNow);
                try
                {
                    var configurationJournal = (IAccountConfigurationJournal)journal;
                    // If the journal declines the reservation, the intent is refused with nothing
                    // registered in memory.
                    if (!configurationJournal.TryReserveAccountConfiguration(intent))
                        return Task.FromResult(new DispatchReceipt(
                            intent.Id, ReceiptStatus.NotSent, ExecutionError.Conflict,
                            null, null, null));
                    // Registered before the Declared commit, so a commit failure below leaves a
                    // Finished, rejected operation under this id.
                    configurations.Add(intent.Id, op);
                    // Keys are collected first because the dictionary cannot be modified while it
                    // is enumerated. Overlapping older configurations lose their latest-owner slot
                    // but stay in configurations.
                    var obsolete = new List<InstrumentKey>();
                    foreach (var p in currentConfiguration)
                        if (ConfigurationAffects(intent, p.Key) ||
                            ConfigurationAffects(p.Value.Record.Intent,
                            intent.Target.Instrument)) obsolete.Add(p.Key);
                    foreach (var key in obsolete)
                        currentConfiguration.Remove(key);
                    currentConfiguration[intent.Target.Instrument] = op;
                    op.Record = new AccountConfigurationRecord(intent,
                        JournalCheckpoint.Dispatching, null, null);
                    configurationJournal.CommitAccountConfiguration(op.Record);
                    // InFlight and the counter are set only after Declared is committed; the catch
                    // path never increments, so the decrement in DispatchConfiguration stays
                    // balanced.
                    op.InFlight = true;
                    configurationInFlight++;
                }
                catch
                {
                    // The failure is resolved at once as PersistenceUnavailable and nothing is
                    // sent.
                    releasePersistenceFault = true;
                    var f = new DispatchReceipt(intent.Id, ReceiptStatus.NotSent,
                        ExecutionError.JournalUnavailable, null, null, null);
                    op.Record = new AccountConfigurationRecord(intent, JournalCheckpoint.Completed, f, null);
                    op.Completion.TrySetResult(f);
                    return op.Completion.Task;
                }
            }
            // Started outside the lock and not awaited here; it takes gate itself, and callers
            // observe the outcome through Completion.
            DispatchConfiguration(op, cancellation);
            return op.Completion.Task;
        }
        private async Task DispatchConfiguration(ConfigurationOperation op, CancellationToken cancellation)
        {
            DispatchReceipt result;
            try
            {
                // The transport calls this callback before sending. It validates again at send
                // time, because state may have moved since submission, and on success marks
                // Authorized and invalidates dependent admission before the send.
                result = await ((IAccountConfigurationTransport)transport)
                    .DispatchAccountConfigurationAsync(op.Record.Intent,
                    () =>
                    {
                        lock (gate)
                        {
                            // A second invocation is refused, so a transport can obtain
                            // authorization at most once per operation.
                            if (op.Authorized) return ExecutionError.Conflict;
                            if (cancellation.IsCancellationRequested) return ExecutionError.SessionChanged;
                            var v = ValidateConfiguration(op.Record.Intent);
                            if (v == ExecutionError.None)
                            {
                                op.Authorized = true;
                                InvalidateConfigurationDependencies(
                                    ConfigurationExtent(op.Record.Intent));
                            }
                            return v;
                        }
                    }, cancellation).ConfigureAwait(false);
                // The receipt is replaced if it is null, carries another id, has an undefined
                // status, or claims anything but Rejected without authorization. An authorized
                // operation becomes Authorized with OutcomeUnknown because the send may have
                // happened; an unauthorized one becomes Rejected with InvalidOrder.
                if (result == null || !result.CommandId.Equals(op.Record.Intent.Id) ||
                    !Enum.IsDefined(typeof(ReceiptStatus), result.Status) ||
                    (!op.Authorized && result.Status != ReceiptStatus.NotSent))
                    result = new DispatchReceipt(op.Record.Intent.Id,
                        op.Authorized ? ReceiptStatus.Unknown : ReceiptStatus.NotSent,
                        op.Authorized ? ExecutionError.TransportAmbiguous :
                        ExecutionError.InvalidPlan, null, null, null);
            }
            catch
            {
                // A throwing transport is handled the same way, except that an unauthorized
                // operation is reported as OwnershipLost.
                result = new DispatchReceipt(op.Record.Intent.Id,
                    op.Authorized ? ReceiptStatus.Unknown : ReceiptStatus.NotSent,
                    op.Authorized ? ExecutionError.TransportAmbiguous :
                    ExecutionError.SessionChanged, null, null, null);
            }
            lock (gate)
            {
                try
                {
                    // Finished is committed before early evidence is applied, because
                    // ApplyConfigurationEvidence needs an Accepted or Authorized receipt already
                    // recorded.
                    var finished = new AccountConfigurationRecord(op.Record.Intent,
                        JournalCheckpoint.Completed, result, null);
                    ((IAccountConfigurationJournal)journal)
                        .CommitAccountConfiguration(finished);
                    op.Record = finished;
                    // Early evidence is checked again now and is dropped if it has expired or lost
                    // its generation meanwhile.
                    if (op.EarlyEvidence != null)
                        ApplyConfigurationEvidence(op, op.EarlyEvidence);
                }
                catch
                {
                    // After a journal failure the operation is Finished in memory only; its status
                    // stays Authorized when a send may have happened, so it is not reported as
                    // Rejected.
                    releasePersistenceFault = true;
                    op.Verified = false;
                    op.Record = new AccountConfigurationRecord(op.Record.Intent,
                        JournalCheckpoint.Completed,
                        new DispatchReceipt(op.Record.Intent.Id,
                        op.Authorized ? ReceiptStatus.Unknown : ReceiptStatus.NotSent,
                        ExecutionError.JournalUnavailable, null, null, null), null);
                }
                // Both paths clear InFlight and decrement the counter before completing, so
                // continuations see a settled operation.
                op.InFlight = false;
                configurationInFlight--;
                op.Completion.TrySetResult(op.Record.Receipt);
            }
        }
        /// <summary>
        /// Evidence must prove the intent, belong to the current generation, be unexpired and be no
        /// older than EvidenceAfter. Observed time is used when there is no authority; otherwise a
        /// source time is required. Against the prior evidence it must come from a new generation,
        /// from the same source with a higher revision, or from another source observed strictly
        /// later. For example, with source A at revision 4 observed at t=10: A revision 4 fails, A
        /// revision 5 at t=10 passes, source B at t=10 fails and source B at t=11 passes.
        /// </summary>
        private bool ConfigurationEvidenceValid(ConfigurationOperation op,
            AccountConfigurationEvidence e)
        {
            var previous = op.Record.Evidence;
            return e != null &&
                e.Proves(op.Record.Intent) &&
                e.Generation == generation &&
                e.DeadlineMilliseconds > clock.MonotonicMilliseconds &&
                (e.Authority == OrderEvidenceAuthority.AuthoritativeQuery
                    ? e.ObservedAt >= op.EvidenceAfter
                    : (e.SourceTime.HasValue &&
                    e.SourceTime.Value >= op.EvidenceAfter)) &&
                (previous == null ||
                e.Generation != previous.Generation ||
                (e.Source == previous.Source &&
                e.Revision > previous.Revision &&
                e.ObservedAt >= previous.ObservedAt) ||
                (e.Source != previous.Source &&
                e.ObservedAt > previous.ObservedAt));
        }
        private bool ApplyConfigurationEvidence(ConfigurationOperation op,
            AccountConfigurationEvidence e)
        {
            // Rejected and Unknown receipts are never verified; an Authorized receipt (outcome
            // unknown) can be settled by proof.
            if (!ConfigurationEvidenceValid(op, e) ||
                op.Record.Receipt == null ||
                (op.Record.Receipt.Status != ReceiptStatus.Accepted &&
                op.Record.Receipt.Status != ReceiptStatus.Unknown))
                return false;
            var previous = op.Record.Evidence;
            // A switch between two known margin modes invalidates dependents; Unknown on either
            // side does not.
            if (previous != null &&
                previous.ActualMarginMode != TradingMarginMode.Unknown &&
                e.ActualMarginMode != TradingMarginMode.Unknown &&
                previous.ActualMarginMode != e.ActualMarginMode)
                InvalidateConfigurationDependencies(
                    ConfigurationExtent(op.Record.Intent));
            try
            {
                // The journal is written before memory changes; on failure the earlier record
                // stays and Verified is cleared.
                var verified = new AccountConfigurationRecord(
                    op.Record.Intent, JournalCheckpoint.Completed,
                    op.Record.Receipt, e);
                ((IAccountConfigurationJournal)journal)
                    .CommitAccountConfiguration(verified);
                op.Record = verified;
                op.Verified = true;
                return true;
            }
            catch
            {
                releasePersistenceFault = true;
                op.Verified = false;
                return false;
            }
        }
        /// <summary>
        /// Field-by-field equality, timestamps included, used to recognise a repeated identical
        /// confirmation.
        /// </summary>
        private static bool SameConfigurationEvidence(
            AccountConfigurationEvidence a,
            AccountConfigurationEvidence b) =>
            a.CommandId.Equals(b.CommandId) &&
            a.Target.Equals(b.Target) &&
            a.Generation == b.Generation && a.Revision == b.Revision &&
            a.DeadlineMilliseconds == b.DeadlineMilliseconds &&
            a.PositionMode == b.PositionMode && a.Scope == b.Scope &&
            a.NativeBinding == b.NativeBinding &&
            a.ActualLegLeverage == b.ActualLegLeverage &&
            a.ActualLongLeverage == b.ActualLongLeverage &&
            a.ActualShortLeverage == b.ActualShortLeverage &&
            a.ActualSharedLeverage == b.ActualSharedLeverage &&
            a.ActualMarginMode == b.ActualMarginMode &&
            a.Source == b.Source && a.Authority == b.Authority &&
            a.SourceTime == b.SourceTime &&
            a.ObservedAt == b.ObservedAt;

        /// <summary>Truth API: same-value exchange confirmation does not
        /// advance source freshness or invalidate dependent admission.</summary>
        public bool ReconcileAccountConfiguration(
            AccountConfigurationEvidence evidence)
        {
            lock (gate)
            {
                // Evidence for an unknown command id is discarded.
                if (stopped || evidence == null ||
                    !configurations.TryGetValue(evidence.CommandId,
                    out var op))
                    return false;
                var current = op.Record.Evidence;
                // An exact repeat of the verified evidence on the latest owner returns true with
                // no commit or invalidation. ConfigurationEvidenceValid would reject it, because
                // the revision has not increased.
                if (op.Verified && current != null &&
                    currentConfiguration.TryGetValue(
                    op.Record.Intent.Target.Instrument, out var latest) &&
                    ReferenceEquals(latest, op) &&
                    evidence.Generation == generation &&
                    evidence.DeadlineMilliseconds >
                    clock.MonotonicMilliseconds &&
                    evidence.Proves(op.Record.Intent) &&
                    SameConfigurationEvidence(current, evidence))
                    return true;
                if (!ConfigurationEvidenceValid(op, evidence))
                {
                    var previous = op.Record.Evidence;
                    var i = op.Record.Intent;
                    // The same freshness test as ConfigurationEvidenceValid, but without the proof
                    // and command-id checks, so it detects fresh evidence that contradicts the
                    // intent.
                    var fresh = evidence.Target.Equals(i.Target) &&
                        evidence.Generation == generation &&
                        evidence.DeadlineMilliseconds >
                        clock.MonotonicMilliseconds &&
                        evidence.Scope == i.Capabilities.Scope &&
                        evidence.NativeBinding == i.Capabilities.NativeBinding &&
                        (evidence.Authority == OrderEvidenceAuthority.AuthoritativeQuery
                            ? evidence.ObservedAt >= op.EvidenceAfter
                            : (evidence.SourceTime.HasValue &&
                              evidence.SourceTime.Value >= op.EvidenceAfter)) &&
                        (previous == null ||
                            evidence.Generation != previous.Generation ||
                            (evidence.Source == previous.Source &&
                             evidence.Revision > previous.Revision &&
                             evidence.ObservedAt >= previous.ObservedAt) ||
                            (evidence.Source != previous.Source &&
                             evidence.ObservedAt > previous.ObservedAt));
                    // Only the latest owner may invalidate; a superseded operation just reports
                    // false.
                    if (fresh &&
                        currentConfiguration.TryGetValue(
                        i.Target.Instrument, out var latestOwner) &&
                        ReferenceEquals(latestOwner, op))
                    {
                        op.Verified = false;
                        // A fresh observation that does not prove the
                        // intent invalidates dependent admission.
                        InvalidateConfigurationDependencies(
                            ConfigurationExtent(i));
                    }
                    return false;
                }
                // While the send is in flight the latest valid evidence is held and true is
                // returned; it is committed after Finished, where it is validated again.
                if (op.InFlight)
                {
                    op.EarlyEvidence = evidence;
                    return true;
                }
                return ApplyConfigurationEvidence(op, evidence);
            }
        }

        /// <summary>
        /// Returns the journaled intent for recovery, or null for an unknown id.
        /// </summary>
        public AccountConfigurationIntent ConfigurationRecoveryIntent(
            OrderKey id)
        {
            lock (gate)
                return configurations.TryGetValue(id, out var op)
                    ? op.Record.Intent : null;
        }

        public IReadOnlyList<AccountConfigurationView>
            SnapshotAccountConfiguration()
        {
            lock (gate)
            {
                var r = new List<AccountConfigurationView>();
                foreach (var op in configurations.Values)
                {
                    var record = op.Record;
                    bool current = currentConfiguration.TryGetValue(
                        record.Intent.Target.Instrument, out var latest) &&
                        ReferenceEquals(latest, op);
                    // Precedence: in flight, then Rejected, then Unknown, then Verified with
                    // unexpired current-generation evidence. After that, Authorized without such
                    // proof needs recovery, other evidence is stale, and the rest is unverified.
                    // For example, Accepted with expired evidence gives Stale, while Authorized
                    // with the same evidence gives RecoveryRequired.
                    var status = op.InFlight ? AccountConfigurationStatus.Pending :
                        record.Receipt?.Status == ReceiptStatus.NotSent ?
                        AccountConfigurationStatus.NotSent :
                        record.Receipt?.Status == ReceiptStatus.Rejected ?
                        AccountConfigurationStatus.Rejected :
                        op.Verified && record.Evidence != null &&
                        record.Evidence.Generation == generation &&
                        record.Evidence.DeadlineMilliseconds >
                        clock.MonotonicMilliseconds ?
                        AccountConfigurationStatus.Confirmed :
                        record.Receipt?.Status == ReceiptStatus.Unknown ?
                        AccountConfigurationStatus.Unknown :
                        record.Evidence != null ?
                        AccountConfigurationStatus.Stale :
                        AccountConfigurationStatus.AcceptedPendingEvidence;
                    r.Add(new AccountConfigurationView(record, status, current));
                }
                return r.AsReadOnly();
            }
        }

        /// <summary>
        /// Identifies the current protection slot: one per position and role.
        /// </summary>
        private static Tuple<PositionKey, PositionProtectionRole> ProtectionKey(
            PositionProtectionIntent i) {
            return Tuple.Create(i.Target, i.Role);
        }

        private void RestoreProtection()
        {
            // Without a protection journal, nothing is restored.
            if (!(journal is IPositionProtectionJournal protectionJournal))
                return;
            foreach (var record in protectionJournal.LoadProtection(transport.Context))
            {
                // Exceeding capacity throws instead of dropping journaled intents.
                if (operations.Count + protectionOperations.Count >= commandCapacity)
                    throw new InvalidOperationException(
                        "Protection journal requires archival preserving intent "
                        + "tombstones.");
                // A foreign context or an id already in use stops the restore.
                if (!record.Intent.Id.Context.Equals(transport.Context) ||
                    operations.ContainsKey(record.Intent.Id) ||
                    protectionOperations.ContainsKey(record.Intent.Id))
                    throw new InvalidOperationException(
                        "Conflicting protection identity.");
                var op = new ProtectionOperation(record) { Restored = true,
                    CancellationProtocolFault = record.ProtocolFault
                };
                // A missing receipt is synthesized. A record still at Received was never sent, so
                // it becomes Rejected with Timeout; a later checkpoint may have been sent, so it
                // becomes Authorized with OutcomeUnknown. Nothing is resent.
                var receipt = record.Receipt ?? new DispatchReceipt(
                    record.Intent.Id,
                    record.Checkpoint == JournalCheckpoint.Reserved
                        ? ReceiptStatus.NotSent : ReceiptStatus.Unknown,
                    record.Checkpoint == JournalCheckpoint.Reserved
                        ? ExecutionError.Expired
                        : ExecutionError.TransportAmbiguous,
                    "Recovered protection never auto-resends.", null, null);
                op.Record = new PositionProtectionRecord(record.Intent, record.Checkpoint,
                    receipt, record.Evidence, record.Workflow, record.LegacyProof,
                    record.ProtocolFault);
                // Unfinished records are committed as Finished, with evidence dropped and
                // LegacyProof false, so the next restart loads them closed.
                if (record.Checkpoint != JournalCheckpoint.Completed)
                {
                    op.Record = new PositionProtectionRecord(record.Intent,
                        JournalCheckpoint.Completed, receipt, null, record.Workflow,
                        false, record.ProtocolFault);
                    protectionJournal.CommitProtection(op.Record);
                }
                var key = ProtectionKey(record.Intent);
                // Previous is read before this operation can replace the slot. A child takes its
                // parent's Previous, and the parent must appear earlier in the load order or the
                // restore throws.
                currentProtection.TryGetValue(key, out op.Previous);
                if (record.Intent.ParentId.HasValue)
                {
                    if (!protectionOperations.TryGetValue(record.Intent.ParentId.Value,
                        out op.Parent))
                        throw new InvalidOperationException(
                            "Missing protection workflow parent.");
                    op.Previous = op.Parent.Previous;
                }
                // Stamped with the restore time; LastSourceTime resumes from the journaled
                // evidence's source time, or null when there is none.
                op.EvidenceAfter = clock.UtcNow;
                op.LastSourceTime = record.Evidence?.SourceTime;
                op.Completion.SetResult(receipt);
                protectionOperations.Add(record.Intent.Id, op);
                protectionOrder.Add(op);
                // Only root operations take the current slot; children are reached through Parent.
                if (op.Parent == null) currentProtection[key] = op;
                RestorePreviousProtection(op);
            }
        }
    }
}
