/*
 * Reconciles orders reported by the exchange with the kernel's order table, always under the
 * shared gate lock. Adopt matches a report to a known order by native order id or native client
 * id. It then rejects, defers, quarantines or marks the report stale, binds it to an owned
 * command, or persists it through the adoption journal as a new or exactly matching foreign order.
 * Revisions per target and source, plus source times, turn away out-of-order reports, yet a stale
 * report may still raise the filled quantity. RestoreAdoptions reloads saved adoptions,
 * InvalidateAdoptions pushes foreign orders back into recovery, and
 * TryCaptureEntryReplaceEligibility vets a resting entry limit for a combined cancel-and-replace.
 */
using System;
using System.IO;
using System.Linq;
using Lynx.Trading.Contracts;

namespace Lynx.Trading.Execution
{
    public sealed partial class ExecutionKernel : IDisposable
    {
        private int configurationInFlight;
        private int protectionInFlight;
        private readonly IPositionProtectionQuery finalProtectionQuery;
        private readonly IExecutionTransport transport;
        private readonly IExecutionJournal journal;
        private readonly IExecutionClock clock;
        private readonly IExecutionObserver observer;
        private readonly IDisposable writer;
        private readonly TradingContext ownerContext;
        /// <summary>
        /// Reports, invalidations and entry-replace originals are acted on only when their
        /// generation equals this value; restored and new adopted orders are stamped with it.
        /// </summary>
        private long generation;
        private bool stopped;
        private bool admissionClosed;
        /// <summary>
        /// Set to true whenever writing or updating an adopted order through the adoption journal
        /// throws.
        /// </summary>
        private bool releasePersistenceFault;
        private bool writerReleased;
        private bool cleanReleaseManagedOwner;
        /// <summary>
        /// ExternalCancelAllowed needs this to be non-null and to allow writes at the current
        /// monotonic time.
        /// </summary>
        private ExecutionSessionPermission sessionPermission;
        private long sessionPermissionRevision;
        private bool explicitPermissionRequired;
        /// <summary>
        /// Upper bound on entries in orders: recovery throws past it, and Adopt defers a brand-new
        /// foreign order once the table holds this many.
        /// </summary>
        private readonly int commandCapacity;
        /// <summary>
        /// Reloads saved foreign-order adoptions for the transport's context into orders at the
        /// current generation, and does nothing when the journal has no adoption extension. The
        /// capacity check runs before any record is added: with capacity 10, 4 live orders and 7
        /// recovered records, it throws at once. A null record, a target from another context or a
        /// target already present also throws.
        /// </summary>
        private void RestoreAdoptions()
        {
            var extension = journal as IExecutionAdoptionJournal;
            if (extension == null) return;
            var recovered = extension.LoadAdoptions(transport.Context);
            // A null recovery set is an error, unlike an empty list, which loads nothing.
            if (recovered == null) throw new InvalidOperationException("Missing adoption recovery data.");
            if (recovered.Count + orders.Count > commandCapacity) throw new InvalidOperationException("Order recovery capacity exceeded.");
            foreach (var record in recovered)
            {
                if (record == null || !record.Target.Context.Equals(transport.Context) || orders.ContainsKey(record.Target))
                    throw new InvalidOperationException("Invalid adoption mapping.");
                orders.Add(record.Target, new OrderState(record, generation, false));
            }
        }
        /// <summary>
        /// Classifies one exchange report against the order table under the gate and returns a
        /// status with the matched target, or null when no single order is tied to it. The first
        /// known order on the same instrument that matches by native or client id decides the owned
        /// and conflict outcomes. Only a report matching no owned or conflicting order reaches the
        /// journal, as a new or exact foreign adoption. Every accepted path records the report's
        /// revision and wakes amend waiters.
        /// </summary>
        public AdoptionResult Adopt(ObservedOrderAdoption observation)
        {
            lock (gate)
            {
                ThrowIfStopped();
                // ThrowIfStopped throws first. After that, a closed admission, a null report,
                // another context or another generation is rejected without touching any state.
                if (admissionClosed || observation == null || !observation.Context.Equals(transport.Context) ||
                    observation.Generation != generation)
                    return new AdoptionResult(AdoptionStatus.RejectedScope, null);
                var extension = journal as IExecutionAdoptionJournal;
                // With no adoption journal nothing can be persisted, so the report is deferred
                // with no target.
                if (extension == null) return new AdoptionResult(AdoptionStatus.Unsupported, null);
                var transportNative = transport as IExecutionNativeClientIdentity;
                // A client id that belongs to the replacement leg of a pending entry-replace amend
                // must not be adopted as foreign. The link counts while its operation exists,
                // names the same replacement id and has no amend confirmation yet. Such a report
                // is deferred and returned with the replacement order's id.
                if (transportNative != null && observation.NativeClientOrderId != null)
                {
                    foreach (var link in entryReplaceIds)
                    {
                        Operation replacementOperation;
                        if (!operations.TryGetValue(link.Value, out replacementOperation) ||
                            !link.Key.Equals(replacementOperation.Command.Amend.ReplacementOrderId) ||
                            amendConfirmations.ContainsKey(replacementOperation.Command.Id)) continue;
                        string linkedClient;
                        if (transportNative.TryGetNativeClientOrderId(link.Key, out linkedClient) &&
                            linkedClient == observation.NativeClientOrderId)
                            return new AdoptionResult(AdoptionStatus.Unsupported, link.Key);
                    }
                }
                // Holds the one foreign order, with no command, whose native id matches and whose
                // recorded adoption report is compatible with this one.
                OrderState exact = null;
                foreach (var state in orders.Values)
                {
                    var existing = state.Target;
                    if (!existing.Instrument.Equals(observation.Instrument)) continue;
                    bool nativeMatch = state.NativeId == observation.NativeOrderId;
                    // For comparison, foreign orders use the client id from their adoption report.
                    // Owned orders use the id the transport registered for their command, falling
                    // back to the last terminal report's client id.
                    string existingClient = state.Command == null
                        ? state.Adoption.Observation.NativeClientOrderId
                        : RegisteredNativeClient(state.Command) ?? state.TerminalObservation?.NativeClientOrderId;
                    bool clientMatch = observation.NativeClientOrderId != null &&
                                       existingClient == observation.NativeClientOrderId;
                    if (!nativeMatch && !clientMatch) continue;
                    var prior = state.Observation;
                    // An ordinary-origin order was previously proven by a report with the same
                    // creation token and client id, and that proof holds or is already
                    // invalidated. The new report carries no proof and leaves role, kind or side
                    // unknown without contradicting them. Such a report cannot re-prove the order,
                    // so it becomes the terminal report, invalidates the proof and defers with
                    // recovery required.
                    if (state.Origin == ExecutionOrderOrigin.ExternalObserved && nativeMatch &&
                        prior?.NativeCreationToken != null &&
                        prior.NativeCreationToken == observation.NativeCreationToken &&
                        prior.NativeClientOrderId == observation.NativeClientOrderId &&
                        (prior.OrdinaryLimitProof?.Ordinary == true || state.OrdinaryProofInvalidated) &&
                        observation.OrdinaryLimitProof == null &&
                        (observation.Role == ObservedOrderRole.Unknown ||
                         observation.Kind == ObservedOrderKind.Other || observation.Side == PositionSide.Unknown) &&
                        (observation.Role == ObservedOrderRole.Unknown || observation.Role == state.Role) &&
                        (observation.Kind == ObservedOrderKind.Other || observation.Kind == state.Kind) &&
                        (observation.Side == PositionSide.Unknown || observation.Side == state.Side))
                    {
                        var evidenceKey = Tuple.Create(state.Target, observation.Source);
                        long priorRevision;
                        // Revisions are tracked per target and report source, and an equal
                        // revision counts as stale. With a prior revision of 7, an incoming 7
                        // returns Stale.
                        if (adoptionRevisions.TryGetValue(evidenceKey, out priorRevision) &&
                            observation.Revision <= priorRevision)
                            return new AdoptionResult(AdoptionStatus.IgnoredStale, state.Target);
                        // Even a report judged stale by its source time may carry newer fills, so
                        // those are merged before returning Stale.
                        if (StalePrivateTerms(state, observation))
                        {
                            ApplyStaleObservedFills(state, observation);
                            return new AdoptionResult(AdoptionStatus.IgnoredStale, state.Target);
                        }
                        state.TerminalObservation = observation;
                        state.OrdinaryProofInvalidated = true;
                        state.IdentityVerified = false;
                        state.RecoveryRequired = true;
                        adoptionRevisions[evidenceKey] = observation.Revision;
                        return new AdoptionResult(AdoptionStatus.Unsupported, state.Target);
                    }
                    if (state.Command != null)
                    {
                        // Any concrete side, role or kind that differs from the owned command's
                        // quarantines the order; unknown values are tolerated.
                        if ((observation.Side != PositionSide.Unknown && observation.Side != state.Side) ||
                            (observation.Role != ObservedOrderRole.Unknown &&
                             observation.Role != state.Role) ||
                            (observation.Kind != ObservedOrderKind.Other &&
                             observation.Kind != state.Kind))
                        {
                            state.RecoveryRequired = true;
                            return new AdoptionResult(AdoptionStatus.Conflict, state.Target);
                        }
                        // The first native id is bound only when the client id matches the one the
                        // transport registered for this command.
                        if (state.NativeId == null && clientMatch &&
                            RegisteredNativeClient(state.Command) == observation.NativeClientOrderId)
                        {
                            state.BindNative(observation.NativeOrderId);
                            nativeMatch = true;
                        }
                        if (nativeMatch)
                        {
                            // A report incompatible with the terminal report already held is an
                            // identity clash, not an update.
                            if (state.TerminalObservation != null &&
                                !ObservedOrderIdentity.Compatible(state.TerminalObservation, observation))
                            {
                                state.RecoveryRequired = true;
                                return new AdoptionResult(AdoptionStatus.Conflict, state.Target);
                            }
                            var evidenceKey = Tuple.Create(state.Target, observation.Source);
                            long priorRevision;
                            if (adoptionRevisions.TryGetValue(evidenceKey, out priorRevision) &&
                                observation.Revision <= priorRevision)
                                return new AdoptionResult(AdoptionStatus.IgnoredStale, state.Target);
                            if (StalePrivateTerms(state, observation))
                            {
                                ApplyStaleObservedFills(state, observation);
                                return new AdoptionResult(AdoptionStatus.IgnoredStale, state.Target);
                            }
                            string expectedClient = null;
                            bool hasClient = false;
                            // If the transport's client-id lookup throws, the report is deferred
                            // rather than quarantined, because the identity could not be checked.
                            try
                            {
                                var transportClient = transport as IExecutionNativeClientIdentity;
                                hasClient = transportClient != null &&
                                            transportClient.TryGetNativeClientOrderId(state.Command.Id,
                                                out expectedClient) &&
                                            !string.IsNullOrWhiteSpace(expectedClient);
                            }
                            catch { return new AdoptionResult(AdoptionStatus.Unsupported, state.Target); }
                            if (hasClient && observation.NativeClientOrderId != null &&
                                expectedClient != observation.NativeClientOrderId)
                            {
                                state.RecoveryRequired = true;
                                return new AdoptionResult(AdoptionStatus.Conflict, state.Target);
                            }
                            bool verifiedClient = hasClient && observation.NativeClientOrderId == expectedClient;
                            // With no earlier terminal report, a bare native-id match is trusted
                            // only if the client id is verified or the native id is unique for the
                            // venue's lifetime. Otherwise the report waits.
                            if (state.TerminalObservation == null && !verifiedClient && !observation.NativeIdIsLifetimeUnique)
                                return new AdoptionResult(AdoptionStatus.Unsupported, state.Target);
                            state.TerminalObservation = observation;
                            ApplyOwnedObservation(state, observation);
                            // A fresh ordinary proof that agrees with kind, role, side, known
                            // quantity, native price and an execution policy restores the
                            // invalidated proof. Recovery then stays only for a protocol fault or
                            // an uncertain amend.
                            if (state.OrdinaryProofInvalidated &&
                                observation.OrdinaryLimitProof?.Ordinary == true &&
                                observation.OrdinaryLimitProof.Fresh(clock.UtcNow, clock.MonotonicMilliseconds) &&
                                observation.Kind == state.Kind && observation.Role == state.Role &&
                                observation.Side == state.Side &&
                                observation.Quantity == state.KnownQuantity &&
                                observation.Price == state.NativePrice &&
                                observation.LimitExecutionPolicy != null)
                            {
                                state.OrdinaryProofInvalidated = false;
                                state.RecoveryRequired = state.ProtocolFault || state.AmendUncertain;
                            }
                            adoptionRevisions[evidenceKey] = observation.Revision;
                            ConfirmObservedAmend(state, observation);
                            SignalAmendWaiters();
                            return new AdoptionResult(AdoptionStatus.AlreadyTracked, state.Target);
                        }
                        // The owned order matched by client id only, and the native id still
                        // differs after any binding, so the two cannot both be right.
                        state.RecoveryRequired = true;
                        return new AdoptionResult(AdoptionStatus.Conflict, state.Target);
                    }
                    else if (nativeMatch && ObservedOrderIdentity.Compatible(state.Adoption.Observation, observation) &&
                             (exact == null || ReferenceEquals(exact, state)))
                    {
                        exact = state;
                    }
                    else
                    {
                        // Marks the order unverified and in conflict; only a later successful
                        // exact adoption clears IdentityVerified again.
                        state.IdentityConflict = true;
                        state.IdentityVerified = false;
                        state.RecoveryRequired = true;
                        return new AdoptionResult(AdoptionStatus.Conflict, state.Target);
                    }
                }

                if (exact != null && exact.IdentityConflict)
                    return new AdoptionResult(AdoptionStatus.Conflict, exact.Target);
                if (exact != null && StalePrivateTerms(exact, observation))
                {
                    ApplyStaleObservedFills(exact, observation);
                    return new AdoptionResult(AdoptionStatus.IgnoredStale, exact.Target);
                }
                // Adopting a report, new or exact, needs a creation token or a native id that is
                // unique for its lifetime; without either, the order could be mistaken for
                // another.
                if (observation.NativeCreationToken == null && !observation.NativeIdIsLifetimeUnique)
                    return new AdoptionResult(AdoptionStatus.Unsupported, null);
                long priorForeign;
                if (exact != null && adoptionRevisions.TryGetValue(Tuple.Create(exact.Target, observation.Source), out priorForeign) &&
                    observation.Revision <= priorForeign)
                    return new AdoptionResult(AdoptionStatus.IgnoredStale, exact.Target);
                // Capacity only blocks new entries; updating an exact match is still allowed at
                // the limit.
                if (exact == null && orders.Count >= commandCapacity)
                    return new AdoptionResult(AdoptionStatus.Unsupported, null);
                AdoptedOrderRecord record;
                // InvalidDataException from the journal is treated as an identity conflict and
                // returns Quarantined. Any other failure returns PersistenceQuarantined. Both set
                // the persistence fault and force recovery on the matched order.
                try { record = extension.Adopt(observation); }
                catch (InvalidDataException)
                {
                    releasePersistenceFault = true;
                    if (exact != null) { exact.IdentityConflict = true; exact.IdentityVerified = false; exact.RecoveryRequired = true; }
                    return new AdoptionResult(AdoptionStatus.Conflict, exact?.Target);
                }
                catch { releasePersistenceFault = true; if (exact != null) { exact.IdentityVerified = false; exact.RecoveryRequired = true; } return new AdoptionResult(AdoptionStatus.JournalUnavailable, exact?.Target); }
                if (exact == null)
                {
                    orders.Add(record.Target, new OrderState(record, generation, true));
                }
                else
                {
                    // Once a cancellation has fixed the final filled quantity, a persisted record
                    // showing more fills is a protocol fault. With a final fill of 3 and a record
                    // showing 4, the fault is set.
                    if (exact.FinalCumulativeQuantity && record.Filled > exact.FinalCancellationFilled)
                        exact.ProtocolFault = true;
                    // The exact order is rebuilt from the persisted record. The terminal report
                    // and proof invalidation are cleared, and recovery remains only for an
                    // uncertain amend or a protocol fault.
                    exact.Adoption = record;
                    exact.TerminalObservation = null;
                    exact.OrdinaryProofInvalidated = false;
                    exact.CurrentQuantity = record.CurrentQuantity;
                    exact.CurrentPrice = record.CurrentPrice;
                    exact.Lifecycle = record.Lifecycle;
                    exact.Filled = record.Filled;
                    exact.FinalCumulativeQuantity = !exact.ProtocolFault && record.FinalCumulativeQuantity;
                    exact.FinalCancellationFilled = record.Filled;
                    exact.IdentityVerified = true;
                    exact.RecoveryRequired = exact.AmendUncertain || exact.ProtocolFault;
                }
                // record.Target is the key used both for the new entry and for the revision, so
                // later reports from this source compare against this revision.
                adoptionRevisions[Tuple.Create(record.Target, observation.Source)] = observation.Revision;
                // The latest source time only ever moves forward, which StalePrivateTerms relies
                // on.
                if (observation.SourceTime.HasValue)
                {
                    if (!orders[record.Target].LatestSourceTime.HasValue ||
                        observation.SourceTime.Value > orders[record.Target].LatestSourceTime.Value)
                        orders[record.Target].LatestSourceTime = observation.SourceTime;
                }
                ConfirmObservedAmend(orders[record.Target], observation);
                SignalAmendWaiters();
                return new AdoptionResult(
                    exact == null ? AdoptionStatus.Adopted : AdoptionStatus.Updated, record.Target);
            }
        }

        /// <summary>
        /// Marks every foreign order, or those of one instrument, unverified and in need of
        /// recovery; owned orders are untouched. Returns false and changes nothing when the context
        /// or generation differs or the context does not accept the instrument.
        /// </summary>
        public bool InvalidateAdoptions(TradingContext context, long capturedGeneration,
                                        InstrumentKey? instrument = null)
        {
            lock (gate)
            {
                ThrowIfStopped();
                if (!context.Equals(transport.Context) || capturedGeneration != generation ||
                    (instrument.HasValue && !context.Accepts(instrument.Value))) return false;
                foreach (var state in orders.Values)
                {
                    if (state.Command != null) continue;
                    if (instrument.HasValue && !state.Target.Instrument.Equals(instrument.Value)) continue;
                    state.IdentityVerified = false;
                    state.RecoveryRequired = true;
                }
                return true;
            }
        }

        /// <summary>
        /// Returns the client id the transport registered for the command. It gives null when the
        /// transport lacks client identities, has none for the command, holds a blank one or
        /// throws.
        /// </summary>
        private string RegisteredNativeClient(ExecutionCommand command)
        {
            try
            {
                var native = transport as IExecutionNativeClientIdentity;
                string value;
                return native != null && native.TryGetNativeClientOrderId(command.Id, out value) &&
                       !string.IsNullOrWhiteSpace(value) ? value : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Merges a report into an owned order; the filled quantity never decreases. With 3 filled
        /// and a report of 2, filled stays 3. If a cancellation had fixed the final fill at 3 and a
        /// report shows 4, a protocol fault is raised.
        /// </summary>
        private void ApplyOwnedObservation(OrderState state, ObservedOrderAdoption evidence)
        {
            if (evidence.SourceTime.HasValue)
            {
                if (!state.LatestSourceTime.HasValue || evidence.SourceTime.Value > state.LatestSourceTime.Value)
                    state.LatestSourceTime = evidence.SourceTime;
            }
            decimal filled = Math.Max(state.Filled, evidence.Filled);
            if (state.FinalCumulativeQuantity && filled > state.FinalCancellationFilled)
            {
                state.FinalCumulativeQuantity = false;
                state.ProtocolFault = true;
                state.RecoveryRequired = true;
            }
            state.Filled = filled;
            // A reported quantity below the filled amount cannot be true, so recovery is required
            // and price and lifecycle are left unchanged.
            if (evidence.Quantity.HasValue && evidence.Quantity.Value >= filled)
                state.CurrentQuantity = evidence.Quantity;
            else if (evidence.Quantity.HasValue) { state.RecoveryRequired = true; return; }
            if (evidence.Price.HasValue) state.CurrentPrice = evidence.Price;
            // Lifecycle is frozen once terminal. An Unknown lifecycle moves only on terminal
            // evidence, and non-terminal evidence with fills becomes PartiallyFilled.
            if (!state.Terminal && (state.Lifecycle != OrderLifecycle.Pending ||
                                    ObservedOrderIdentity.Terminal(evidence.Lifecycle)))
                state.Lifecycle = filled > decimal.Zero &&
                                  !ObservedOrderIdentity.Terminal(evidence.Lifecycle)
                    ? OrderLifecycle.Partial : evidence.Lifecycle;
            // A final cumulative fill is accepted only for a cancellation whose reported fill
            // equals the merged fill. A report of fewer fills than already known cannot be final.
            if (!state.ProtocolFault && evidence.FinalCumulativeQuantity && state.Lifecycle == OrderLifecycle.Cancelled &&
                filled == evidence.Filled)
            {
                state.FinalCumulativeQuantity = true;
                state.FinalCancellationFilled = filled;
            }
        }

        /// <summary>
        /// Only reports whose authority is the transport protocol are judged here, and those
        /// without a source time always count as stale. If no time is known yet, the report is
        /// fresh. An older time is stale, and at the same time a differing quantity or price is
        /// stale, since the terms already held came first.
        /// </summary>
        private static bool StalePrivateTerms(OrderState state, ObservedOrderAdoption evidence)
        {
            if (evidence.Authority != OrderEvidenceAuthority.AuthoritativePrivateEvent) return false;
            if (!evidence.SourceTime.HasValue) return true;
            if (!state.LatestSourceTime.HasValue) return false;
            if (evidence.SourceTime.Value < state.LatestSourceTime.Value)
                return true;
            return evidence.SourceTime.Value == state.LatestSourceTime.Value &&
                   ((evidence.Quantity.HasValue && evidence.Quantity != state.KnownQuantity) ||
                    (evidence.Price.HasValue && evidence.Price != state.NativePrice));
        }

        /// <summary>
        /// Even a stale report may raise the filled quantity, never lower it. With a known quantity
        /// of 5, 2 filled and a report of 5, the order becomes Filled; a report of 6 also forces
        /// recovery. A smaller rise gives PartiallyFilled unless the order is already terminal. The
        /// result is persisted for foreign orders, and amend waiters are woken.
        /// </summary>
        private void ApplyStaleObservedFills(OrderState state, ObservedOrderAdoption evidence)
        {
            if (evidence.Filled <= state.Filled) return;
            state.Filled = evidence.Filled;
            if (state.FinalCumulativeQuantity && state.Filled > state.FinalCancellationFilled)
            {
                state.ProtocolFault = true;
                state.FinalCumulativeQuantity = false;
                state.RecoveryRequired = true;
            }
            if (state.KnownQuantity.HasValue && state.Filled > state.KnownQuantity.Value)
                state.RecoveryRequired = true;
            if (state.KnownQuantity.HasValue && state.Filled >= state.KnownQuantity.Value)
                state.Lifecycle = OrderLifecycle.Filled;
            else if (!state.Terminal) state.Lifecycle = OrderLifecycle.Partial;
            PersistAdoption(state);
            SignalAmendWaiters();
        }

        /// <summary>
        /// An external cancel needs a write-permitting session, a verified identity and no
        /// conflict. When the command names no expected role, the order must be a passive entry
        /// limit or at-touch limit; otherwise the named role must equal the order's role.
        /// </summary>
        private bool ExternalCancelAllowed(OrderState state, ExecutionCommand command)
        {
            return sessionPermission != null && sessionPermission.AllowsWrite(clock.MonotonicMilliseconds) &&
                   state.IdentityVerified && !state.IdentityConflict &&
                   ((state.Role == ObservedOrderRole.Entry &&
                     (state.Kind == ObservedOrderKind.Limit || state.Kind == ObservedOrderKind.ConditionalLimit) &&
                     !command.ExpectedObservedRole.HasValue) ||
                    command.ExpectedObservedRole == state.Role);
        }

        /// <summary>
        /// Observer failures are swallowed so that tracing can never interrupt order handling.
        /// </summary>
        private void TraceOrder(OrderState state, ExecutionTraceStage stage)
        {
            try
            {
                var trace = observer;
                if (trace != null) trace.Record(state.Target, state.Generation, stage);
            }
            catch { }
        }

        /// <summary>
        /// Only foreign orders, those with no command, are saved. The original adoption report is
        /// kept, and state.Adoption is replaced only after the commit succeeds. A failure sets the
        /// persistence fault and sends the order to recovery.
        /// </summary>
        private void PersistAdoption(OrderState state)
        {
            if (state.Command != null) return;
            try
            {
                var updated = new AdoptedOrderRecord(state.Target, state.Adoption.Observation, state.Lifecycle,
                                                     state.Filled, state.CurrentQuantity, state.CurrentPrice,
                                                     state.FinalCumulativeQuantity);
                ((IExecutionAdoptionJournal)journal).CommitAdoptedState(updated);
                state.Adoption = updated;
            }
            catch
            {
                releasePersistenceFault = true;
                state.IdentityVerified = false;
                state.RecoveryRequired = true;
            }
        }
        /// <summary>
        /// Returns a journaled entry-replace amend to the transport's evidence store only when its
        /// outcome is known and accepted without a quarantine error. If leg results exist, both
        /// legs must be accepted for the same original native id.
        /// </summary>
        private void PublishCommittedEntryReplace(JournalRecord record)
        {
            var result = record.Receipt?.EntryReplace;
            if (record.Command.Primitive == ExecutionPrimitive.AmendLimit &&
                record.Command.Amend?.Route == AmendRoute.NativeEntryReplace &&
                record.Checkpoint == JournalCheckpoint.Completed &&
                record.Receipt?.Status == ReceiptStatus.Accepted &&
                record.Receipt.Error != ExecutionError.Conflict &&
                (result == null ||
                 (result.CancelStatus == EntryReplaceLegStatus.Succeeded &&
                  result.NewOrderStatus == EntryReplaceLegStatus.Succeeded &&
                  result.OriginalNativeOrderId == record.Command.Amend.NativeOrderId)))
                ((IExecutionEntryReplaceEvidence)transport).RestoreEntryReplaceRecord(record);
        }

        /// <summary>
        /// Checks whether an owned, unfilled, resting long entry limit may be cancelled and
        /// replaced together, using the transport's cached eligibility. Returns false for a command
        /// EntryReplaceRequest refuses, a missing capability or an unknown target. The out value
        /// may be non-null even when the result is false.
        /// </summary>
        public bool TryCaptureEntryReplaceEligibility(ExecutionCommand command,
            out EntryReplaceEligibility eligibility)
        {
            lock (gate)
            {
                eligibility = null;
                try { new EntryReplaceRequest(command); }
                catch (ArgumentException) { return false; }
                var evidence = transport as IExecutionEntryReplaceEvidence;
                OrderState state;
                if (evidence == null || !(journal is IExecutionAmendJournal) ||
                    !orders.TryGetValue(command.Target, out state)) return false;
                try { eligibility = evidence.GetCachedEntryReplaceEligibility(command); }
                catch { return false; }
                var original = eligibility?.Original;
                var proof = command.Amend?.OriginalObservation;
                // The order must be owned, non-terminal, not recovering, have no uncertain amend
                // and no fill. The cached status must be NEW, the deadline still ahead, the mode
                // one-way with the same protection, and the quantity unchanged. The original
                // report must agree with generation, context, instrument, native and client ids,
                // kind, role, side, quantity, price and policy. It must also be observed within
                // the last 5 seconds, so T minus 6 fails, and be no older in revision or source
                // time than the evidence already held.
                if (command.Amend?.Route != AmendRoute.NativeEntryReplace || state.Command == null ||
                    state.Terminal || state.RecoveryRequired || state.AmendUncertain || state.Filled != decimal.Zero ||
                    original == null || eligibility.NativeStatus != "NEW" ||
                    eligibility.DeadlineMilliseconds <= clock.MonotonicMilliseconds ||
                    eligibility.PositionMode != TradingPositionMode.OneWay ||
                    !EntryReplaceRequest.SameProtection(command.Protection, eligibility.Protection) ||
                    command.Side != PositionSide.Long ||
                    command.Quantity != command.Amend.OriginalQuantity ||
                    command.Basis?.PositionMode != TradingPositionMode.OneWay ||
                    original.Generation != generation || !original.Context.Equals(command.Id.Context) ||
                    !original.Instrument.Equals(command.Id.Instrument) ||
                    original.NativeOrderId != state.NativeId ||
                    original.NativeOrderId != command.Amend.NativeOrderId ||
                    original.NativeClientOrderId == null ||
                    original.NativeClientOrderId != RegisteredNativeClient(state.Command) ||
                    original.Kind != ObservedOrderKind.Limit ||
                    original.Role != ObservedOrderRole.Entry ||
                    original.Side != command.Side ||
                    original.Quantity != state.KnownQuantity || original.Price != state.NativePrice ||
                    original.LimitExecutionPolicy != command.LimitExecutionPolicy ||
                    original.Filled != decimal.Zero || original.Lifecycle != OrderLifecycle.Accepted ||
                    original.ObservedTime > clock.UtcNow ||
                    original.ObservedTime < clock.UtcNow.AddSeconds(-5d) ||
                    (original.NativeCreationToken == null && !original.NativeIdIsLifetimeUnique) ||
                    (proof != null &&
                     (proof.Generation != command.Generation || original.Revision < proof.Revision ||
                      !ObservedOrderIdentity.Compatible(proof, original))) ||
                    (state.Observation != null &&
                     (!ObservedOrderIdentity.Compatible(state.Observation, original) ||
                      original.Revision < state.Observation.Revision)) ||
                    (state.LatestSourceTime != null && original.SourceTime != null &&
                     original.SourceTime.Value < state.LatestSourceTime.Value)) return false;
                return true;
            }
        }
    }
}
