/*
 * Reconciles exchange deal history with the local order lane, tracks protection-close records for
 * each deal cycle, works out how pending limit orders and price-change requests are shown, and
 * decides whether a chart tab may use a live contract lane. RefreshContractDealAsync reads a
 * cycle's evidence in the background and then checks it under the owner's DealGate. It either
 * records a larger protection close and drops the capture, or caches the evidence and hands it to
 * TradeStateSimulator. RetainDealProtection seeds each cycle's ProtectionCloses with zero entries,
 * which the refresh later compares against expected quantities. Per-owner DealCycles,
 * DealProtectionHistory and DealProtectionCycles are only changed inside DealGate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lynx.Cache.Streaming;
using Lynx.ChartData.Contracts;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;
using Lynx.Trading.Application;
using Lynx.Trading.Persistence;
using Lynx.TradingAdapters.Bybit;
using Lynx.TradingAdapters.Native;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class TerminalExchangeSessions : MonoBehaviour
    {
        /// <summary>
        /// Reads one cycle's deal evidence without holding the gate, then checks and applies it
        /// inside DealGate. Any failed check returns with the cycle untouched, so a later refresh
        /// can try again. ConfigureAwait(true) resumes on the captured synchronization context
        /// before the component lookups below.
        /// </summary>
        private async Task RefreshContractDealAsync(
            ContractOwner owner,
            ContractDealCycle cycle,
            NativeDealCapture capture)
        {
            try
            {
                // Cancelling owner.Stop surfaces here as OperationCanceledException, which the
                // first catch absorbs.
                var value = await owner.DealSource
                    .ReadCycleInBackgroundAsync(capture, owner.Stop.Token)
                    .ConfigureAwait(true);
                lock (owner.DealGate)
                {
                    // Evidence is dropped when the capture is no longer current or the evidence
                    // belongs to a different capture. It is also dropped when its deadline is at
                    // or before the monotonic clock, when source time or source is missing, or
                    // when any execution id appears twice.
                    if (!CurrentDealCapture(owner, capture) || value == null || !capture.Equals(value.Capture) ||
                        value.DeadlineMilliseconds <= contractClock.MonotonicMilliseconds ||
                        value.SourceTime == null || string.IsNullOrWhiteSpace(value.Source) ||
                        value.Executions.GroupBy(execution => execution.ExecutionId)
                            .Any(group => group.Count() != 1)) return;
                    // One lane snapshot is taken, so every order below is compared against the
                    // same view.
                    var view = owner.Lane.Snapshot();
                    // Every entry and close order in the capture must be accounted for; one
                    // mismatch abandons the whole refresh.
                    foreach (var order in capture.EntryOrders.Concat(capture.CloseOrders))
                    {
                        // An order with no logical id passes only if the cycle already records
                        // exactly its expected close quantity. For example, ProtectionCloses holds
                        // 0 from RetainCycleProtection and 0 is expected, so it passes; if 2 is
                        // expected, the refresh stops.
                        if (order.LogicalId == null)
                        {
                            decimal observedClose;
                            if (cycle.ProtectionCloses.TryGetValue(order.NativeOrderId, out observedClose) &&
                                observedClose == order.ExpectedExecutedQuantity)
                                continue;
                            return;
                        }
                        // An order with a logical id needs a lane order with the same target, the
                        // capture's generation, the expected filled quantity and the same native
                        // id.
                        if (!view.Orders.Any(o => o.Target.Equals(order.LogicalId.Value) &&
                                o.Generation == capture.Generation &&
                                o.Filled == order.ExpectedExecutedQuantity &&
                                o.NativeOrderId == order.NativeOrderId))
                            return;
                    }
                    // Second pass: for close orders with no logical id, totals the exchange's
                    // full-close executions to detect a close larger than the capture expected.
                    foreach (var order in capture.CloseOrders)
                    {
                        if (order.LogicalId != null) continue;
                        // Kept executions are exits on the same native order inside the inclusive
                        // capture window, with no logical id and closed quantity equal to
                        // quantity. Their side must be opposite the position: a Long target is
                        // closed by Sell.
                        var bound = value.Executions.Where(execution =>
                            !execution.IsEntry && execution.NativeOrderId == order.NativeOrderId &&
                            execution.SourceTime >= capture.WindowStart &&
                            execution.SourceTime <= capture.WindowEnd &&
                            execution.Side == (capture.Target.Side == PositionSide.Long ? PositionSide.Short : PositionSide.Long) &&
                            execution.LogicalId == null && execution.ClosedQuantity == execution.Quantity).ToArray();
                        if (bound.GroupBy(execution => execution.ExecutionId)
                                .Any(group => group.Count() != 1)) return;
                        // The filter above requires ClosedQuantity to equal Quantity, so each kept
                        // execution carries a closed quantity to sum.
                        var quantity = bound.Sum(execution => execution.ClosedQuantity!.Value);
                        // Only a total above what the capture expected counts as new evidence;
                        // equal or smaller totals fall through.
                        if (quantity > order.ExpectedExecutedQuantity)
                        {
                            // Envelope check: with 5 closed expected, this order expecting 2 and 4
                            // observed, the result is 5 - 2 + 4 = 7. If only 6 were opened, 7
                            // exceeds it and nothing is recorded.
                            if (capture.ExpectedClosedQuantity - order.ExpectedExecutedQuantity + quantity >
                                capture.ExpectedOpenedQuantity)
                            {
                                // A full close observed beyond the selected-cycle
                                // envelope is a newer cycle, not proof against the
                                // selected cycle. Keep its diagnostic evidence but
                                // do not make the selected projection non-flat.
                                return;
                            }
                            // Records the larger close, drops the capture and zeroes
                            // NextDealRefresh. A later capture must expect this quantity to pass
                            // the check above.
                            cycle.ProtectionCloses[order.NativeOrderId] = quantity;
                            cycle.Capture = null;
                            owner.NextDealRefresh = 0;
                            return;
                        }
                    }
                    // TradeStateSimulator is looked up after validation, so evidence is still
                    // cached when no simulator is attached.
                    var tradeState = GetComponent<TradeStateSimulator>();
                    // The admission result is ignored here; a refused cache leaves the earlier
                    // AdmittedEvidence in place.
                    CacheAdmittedDealEvidence(cycle, capture, value, contractClock.MonotonicMilliseconds);
                    if (tradeState == null) return;
                    // The returned flag decides below whether the cycle is finished.
                    var recorded = tradeState.ApplyContractDeal(capture, value,
                        contractClock.MonotonicMilliseconds, OriginalDealLeverage(view, cycle), cycle.Reconstructed);
                    // A readable full close defines the cycle boundary. Do not
                    // append an unknown later drawing while reconciliation is
                    // still missing or incomplete.
                    if (ContractDealProjection.ActualFlat(capture, value, contractClock.MonotonicMilliseconds))
                    {
                        // Marks the cycle's exposure ended and keeps an existing QueryEnd; it
                        // falls back to the capture window end only when none is set.
                        cycle.ExposureEnded = true;
                        cycle.QueryEnd ??= capture.WindowEnd;
                        tradeState.StoreContractExposureEnd(cycle.Target, cycle.Key, cycle.QueryEnd.Value);
                    }
                    // Protection is applied after the flat check, against the lane's current
                    // protection snapshot.
                    tradeState.ApplyContractDealProtection(
                        capture,
                        owner.Lane.SnapshotCurrentProtection(),
                        contractClock.MonotonicMilliseconds);
                    if (recorded)
                    {
                        // A finished cycle's entry ids go into CompletedDealEntries, and the cycle
                        // is skipped by later protection retention and baseline proofs.
                        cycle.Finished = true;
                        foreach (var id in cycle.EntryIds) owner.CompletedDealEntries.Add(id);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A shutdown can race the UI refresh. No local exposure is
                // cleared, and the next selected frame may read the deal again.
            }
            catch (Exception error)
            {
                // Keep the deal historical-read state. No local exposure fact is
                // cleared.
                OrderCommandTrace.Persist(
                    owner.DiagnosticPath,
                    "kind=deal-read " + OrderCommandTrace.Scope(owner.Context, owner.Generation) +
                    " error=" + error.GetType().Name);
            }
        }

        /// <summary>
        /// Admits evidence only for an active cycle whose current capture is this exact instance,
        /// with matching target, key, mode and binding. Every entry order must carry a logical id
        /// listed in the cycle's EntryIds, and ContractDealProjection must accept the evidence at
        /// now. On false, the previously admitted evidence stays.
        /// </summary>
        private static bool CacheAdmittedDealEvidence(
            ContractDealCycle cycle,
            NativeDealCapture capture,
            NativeDealEvidence value,
            long now)
        {
            if (cycle.Finished || cycle.ExposureEnded || !ReferenceEquals(cycle.Capture, capture) ||
                !cycle.Target.Equals(capture.Target) || cycle.Key != capture.CycleKey ||
                cycle.Mode != capture.PositionMode || cycle.Binding != capture.NativePositionBinding ||
                capture.EntryOrders.Any(order => order.LogicalId == null || !cycle.EntryIds.Contains(order.LogicalId.Value)) ||
                !ContractDealProjection.Accept(capture, value, now)) return false;
            cycle.AdmittedEvidence = value;
            return true;
        }

        /// <summary>
        /// Returns the admitted evidence of active cycles for the lane's context and instrument, or
        /// an empty array rather than null. Owner, lane and generation are checked before taking
        /// the gate and again inside it, because the owner can be revoked in between.
        /// </summary>
        internal NativeDealEvidence[] CaptureFullCloseBaselineProofs(
            TerminalExecutionLane lane, InstrumentKey instrument)
        {
            ContractOwner owner;
            if (!contractOwners.TryGetValue(lane.Context, out owner) || owner.Revoked ||
                !owner.Current() || !ReferenceEquals(owner.Lane, lane) ||
                owner.Generation != lane.Generation) return Array.Empty<NativeDealEvidence>();
            lock (owner.DealGate)
            {
                if (owner.Revoked || !owner.Current() || !ReferenceEquals(owner.Lane, lane) ||
                    owner.Generation != lane.Generation) return Array.Empty<NativeDealEvidence>();
                // Repeats the admission rules and also requires the evidence to still point at the
                // cycle's current capture. Acceptance is re-run at the current clock, so evidence
                // admitted earlier drops out once projection no longer accepts it.
                return owner.DealCycles.Values.Where(cycle => !cycle.Finished &&
                    !cycle.ExposureEnded && cycle.Target.Context.Equals(lane.Context) &&
                    cycle.Target.Instrument.Equals(instrument) && cycle.AdmittedEvidence != null &&
                    cycle.Key == cycle.Capture?.CycleKey && cycle.Target.Equals(cycle.Capture.Target) &&
                    cycle.Mode == cycle.Capture.PositionMode &&
                    cycle.Binding == cycle.Capture.NativePositionBinding &&
                    cycle.Capture.EntryOrders.All(order =>
                        order.LogicalId != null && cycle.EntryIds.Contains(order.LogicalId.Value)) &&
                    ReferenceEquals(cycle.Capture, cycle.AdmittedEvidence.Capture) &&
                    ContractDealProjection.Accept(cycle.Capture, cycle.AdmittedEvidence,
                        contractClock.MonotonicMilliseconds)).Select(cycle =>
                            cycle.AdmittedEvidence!).ToArray();
            }
        }

        /// <summary>
        /// Stores protection observations for the owner's current generation and binds each
        /// protection key to at most one deal cycle, seeding that cycle's ProtectionCloses.
        /// </summary>
        private static void RetainDealProtection(
            ContractOwner owner, ProtectionObservationInventory inventory)
        {
            lock (owner.DealGate)
            {
                // An inventory from another context or generation is ignored as a whole.
                if (owner.Revoked || !owner.Current() || inventory == null ||
                    !inventory.Context.Equals(owner.Context) || inventory.Generation != owner.Generation) return;
                foreach (var observation in inventory.Observations)
                {
                    if (observation.Generation != owner.Generation || !observation.Identity.Target.Context.Equals(owner.Context) ||
                        string.IsNullOrEmpty(observation.Identity.NativeOrderId)) continue;
                    // The key joins scope, side, position mode, binding, role, owner generation
                    // and native order id with "|". The same exchange order seen under a different
                    // role or binding is a separate key.
                    var protectionKey = ContractDealIdentity.Scope(owner.Context, observation.Identity.Target.Instrument) + "|" +
                        observation.Identity.Target.Side + "|" + observation.Identity.PositionMode + "|" +
                        observation.Identity.NativePositionBinding + "|" +
                        observation.Identity.Role + "|" + owner.Generation + "|" + observation.Identity.NativeOrderId;
                    // Unknown native order ids must not displace an already
                    // remembered close. 200 distinct protections per session is
                    // far above the bounded local order envelope; excess unknown
                    // observations are ignored rather than silently replacing a
                    // known full-close record.
                    if (owner.DealProtectionHistory.Count < 200 ||
                        owner.DealProtectionHistory.ContainsKey(protectionKey))
                        owner.DealProtectionHistory[protectionKey] = observation;
                    // Candidate cycles share target, mode and binding with the observation. A null
                    // SourceTime passes the anchor test here, but RetainCycleProtection still
                    // refuses it.
                    foreach (var cycle in owner.DealCycles.Values.Where(cycle =>
                        !cycle.Finished && observation.Identity.Target.Equals(cycle.Target) &&
                        observation.Generation == owner.Generation &&
                        observation.Identity.PositionMode == cycle.Mode &&
                        observation.Identity.NativePositionBinding == cycle.Binding &&
                        !string.IsNullOrEmpty(observation.Identity.NativeOrderId) &&
                        (observation.SourceTime == null || observation.SourceTime >= cycle.QueryAnchor) &&
                        (cycle.QueryEnd == null || observation.SourceTime <= cycle.QueryEnd)))
                    {
                        // A cycle is skipped when another active cycle with the same identity has
                        // a source time at or after the observation's. A null on either side makes
                        // that comparison false.
                        if (owner.DealCycles.Values.Any(other => other != cycle && !other.Finished &&
                            other.Mode == observation.Identity.PositionMode &&
                            other.Binding == observation.Identity.NativePositionBinding &&
                            other.Target.Equals(observation.Identity.Target) &&
                            other.QueryAnchor >= observation.SourceTime)) continue;
                        string binding;
                        // Once a protection key is bound to one cycle, other cycles can no longer
                        // claim it.
                        if (owner.DealProtectionCycles.TryGetValue(protectionKey, out binding) &&
                            binding != DealCycleKey(cycle.Target, cycle.Key)) continue;
                        if (RetainCycleProtection(owner, cycle, observation))
                            owner.DealProtectionCycles[protectionKey] = DealCycleKey(
                                cycle.Target, cycle.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Repeats the candidate filter and also requires a source time inside [QueryAnchor,
        /// QueryEnd]. The zero entry is added only when the id is absent, so a close quantity
        /// recorded during refresh is never reset. It returns true even when the entry already
        /// existed, so the key binding is still written.
        /// </summary>
        private static bool RetainCycleProtection(ContractOwner owner, ContractDealCycle cycle, ProtectionObservation observation)
        {
            if (cycle.Finished || !observation.Identity.Target.Equals(cycle.Target) ||
                observation.Generation != owner.Generation ||
                observation.Identity.PositionMode != cycle.Mode ||
                observation.Identity.NativePositionBinding != cycle.Binding ||
                string.IsNullOrEmpty(observation.Identity.NativeOrderId) ||
                observation.SourceTime == null ||
                observation.SourceTime < cycle.QueryAnchor ||
                (cycle.QueryEnd != null && observation.SourceTime > cycle.QueryEnd)) return false;
            if (!cycle.ProtectionCloses.ContainsKey(observation.Identity.NativeOrderId)) cycle.ProtectionCloses.Add(observation.Identity.NativeOrderId, 0m);
            return true;
        }

        /// <summary>
        /// True while an entry-replace confirmation amend is still in an intermediate status. False
        /// when the replacement leg failed or was not attempted, or when the status is None,
        /// Succeeded, RecoveryRequired or ManualActionRequired.
        /// </summary>
        internal static bool ContractEntryReplacePreview(
            ExecutionApplicationCommandView command)
        {
            var request = command.Command.Amend;
            if (request == null || request.Route != AmendRoute.NativeEntryReplace) return false;
            var receipt = command.Receipt;
            if (receipt?.EntryReplace?.NewOrderStatus == EntryReplaceLegStatus.Rejected ||
                receipt?.EntryReplace?.NewOrderStatus == EntryReplaceLegStatus.NotAttempted) return false;
            return command.AmendStatus != AmendStatus.None &&
                command.AmendStatus != AmendStatus.Accepted &&
                command.AmendStatus != AmendStatus.Unknown &&
                command.AmendStatus != AmendStatus.Rejected;
        }

        /// <summary>
        /// Returns null for anything but an entry-replace confirmation. The checks run in order, so
        /// AbsentConfirmed outranks any leg result and leg failures outrank the overall amend
        /// status.
        /// </summary>
        internal static string ContractEntryReplaceNotice(
            ExecutionApplicationCommandView command)
        {
            var request = command.Command.Amend;
            if (request == null || request.Route != AmendRoute.NativeEntryReplace)
                return null;
            var result = command.Receipt?.EntryReplace;
            if (command.AmendStatus == AmendStatus.Replacing)
                return "Price change outcome is being reconciled; repeat submission is blocked.";
            if (result != null && result.CancelStatus == EntryReplaceLegStatus.Rejected &&
                result.NewOrderStatus == EntryReplaceLegStatus.NotAttempted)
                return "Price change refused; original order retained, replacement not attempted.";
            if (result != null && result.CancelStatus == EntryReplaceLegStatus.Succeeded &&
                (result.NewOrderStatus == EntryReplaceLegStatus.Rejected ||
                 result.NewOrderStatus == EntryReplaceLegStatus.NotAttempted))
                return "Exchange reported original cancellation; replacement was not placed. Final original evidence is checked separately.";
            if (command.AmendStatus == AmendStatus.Accepted)
                return "Replacement confirmed by order evidence: " +
                    (result?.ReplacementNativeOrderId ?? "see current order");
            if (command.AmendStatus == AmendStatus.Unknown ||
                command.AmendStatus == AmendStatus.Rejected)
                return "Price change: " + command.AmendStatus + " / " +
                    command.Receipt?.Error;
            return "Price change submitted; awaiting actual original/replacement evidence.";
        }

        /// <summary>
        /// Lazily yields one presentation per live limit order for the tab's account and
        /// instrument. The lane snapshot is taken when enumeration starts, not when this method is
        /// called.
        /// </summary>
        internal IEnumerable<LimitOrderPresentation> ReadTabLimitPresentations(ChartTabContext tab)
        {
            // Nothing is yielded without a view lane or a trading context on the tab.
            if (!TryGetContractViewLane(tab, out var lane) || !tab.Trading.HasValue) yield break;
            var snapshot = lane.Snapshot();
            foreach (var order in snapshot.Orders)
            {
                var nativePrice = ContractPlainLimitPrice(order);
                // Skips orders with no plain limit price, orders for another account or
                // instrument, orders from an older generation, and terminal orders.
                if (nativePrice == null || !order.Target.Context.Equals(tab.Trading.Value) || !order.Target.Instrument.Equals(tab.Instrument) ||
                    order.Generation != lane.Generation || order.Terminal) continue;
                // Recovery, missing session permission, or an observed order with unverified
                // identity all force Reconciling.
                var state = ContractLimitDisplayState(order.Lifecycle,
                    order.RecoveryRequired || !lane.HasCurrentSessionPermission ||
                    (order.Origin == ExecutionOrderOrigin.ExternalObserved && !order.IdentityVerified));
                var display = state.Value;
                // An in-flight cancel on the same target turns the display to Reconciling.
                foreach (var command in snapshot.Commands)
                {
                    if (command.Command.Primitive == ExecutionPrimitive.Cancel &&
                        command.Command.Target.Equals(order.Target) &&
                        command.CancelStatus == CancelProjectionStatus.Requested)
                        display = LimitDisplayState.Checking;
                }
                // A native replace response is only a request outcome, not the
                // target terms. Keep the current target stable while exact
                // lifecycle, price, and quantity evidence continue to route.
                foreach (var command in snapshot.Commands)
                {
                    // This loop runs after the cancel loop. An amend whose order price or quantity
                    // does not yet match the request therefore yields Pending even when a cancel
                    // has set Reconciling.
                    if (command.Command.Primitive == ExecutionPrimitive.AmendLimit &&
                        command.Command.Target.Equals(order.Target))
                        display = ContractAmendDisplayState(display, command.AmendStatus,
                            order.NativePrice == command.Command.Price &&
                                order.KnownQuantity == command.Command.Quantity);
                }
                // The fourth argument is true only with session permission and a local or verified
                // observed order. Observed orders report their exchange client id; local orders
                // report the id derived from their target.
                yield return new LimitOrderPresentation(
                    order.Target,
                    ContractPlainLimitPrice(order).Value,
                    display,
                    lane.HasCurrentSessionPermission &&
                        (order.Origin != ExecutionOrderOrigin.ExternalObserved || order.IdentityVerified),
                    order.Origin == ExecutionOrderOrigin.ExternalObserved
                        ? order.NativeClientOrderId
                        : lane.NativeClientOrderId(order.Target),
                    order.NativeOrderId);
            }
        }

        /// <summary>
        /// AbsentConfirmed always shows Reconciling. Settled or idle statuses keep the current
        /// state. Any other status keeps it only when the order already carries the requested
        /// terms, otherwise it shows Pending; for example, Open with mismatched terms becomes
        /// Pending.
        /// </summary>
        internal static LimitDisplayState ContractAmendDisplayState(
            LimitDisplayState current, AmendStatus amendment, bool authoritativeTermsMatch)
        {
            if (amendment == AmendStatus.Replacing) return LimitDisplayState.Checking;
            if (amendment == AmendStatus.Accepted || amendment == AmendStatus.None ||
                amendment == AmendStatus.Unknown ||
                amendment == AmendStatus.Rejected) return current;
            return authoritativeTermsMatch ? current : LimitDisplayState.Sending;
        }

        /// <summary>
        /// Observed orders have a price only when they are limit orders. Local orders have one only
        /// for Open or ProtectionClose, so other primitives are left out of the limit display.
        /// </summary>
        internal static decimal? ContractPlainLimitPrice(ExecutionOrderView order)
        {
            if (order.Origin == ExecutionOrderOrigin.ExternalObserved)
                return order.OrderKind == ObservedOrderKind.Limit ? order.NativePrice : null;
            return order.Primitive == ExecutionPrimitive.Limit ||
                   order.Primitive == ExecutionPrimitive.CloseLimit
                ? order.LimitPrice : null;
        }

        /// <summary>
        /// Returns null for Filled, Canceled and Rejected. Recovery outranks every other lifecycle,
        /// and any lifecycle not listed shows Open.
        /// </summary>
        internal static LimitDisplayState? ContractLimitDisplayState(OrderLifecycle state, bool recoveryRequired)
        {
            if (state == OrderLifecycle.Filled || state == OrderLifecycle.Cancelled || state == OrderLifecycle.Rejected) return null;
            if (recoveryRequired) return LimitDisplayState.Checking;
            return state == OrderLifecycle.Partial ? LimitDisplayState.PartiallyFilled :
                state == OrderLifecycle.Accepted ? LimitDisplayState.Accepted :
                state == OrderLifecycle.Pending ? LimitDisplayState.Sending :
                LimitDisplayState.Working;
        }

        /// <summary>
        /// Read-only static view of ContractExecutionEnabled, checked first in TryGetContractLane.
        /// </summary>
        internal static bool ContractExecutionOptIn { get { return ContractExecutionEnabled; } }

        /// <summary>
        /// True only when not shut down, not in a training session, no installer run requested, the
        /// simulator has real execution selected and the license allows real trading. A missing
        /// component counts as false.
        /// </summary>
        private bool ObserveContractEntitlement()
        {
            return !contractShutdown && !TrainingSession.Enabled &&
                !TerminalUpdateManager.InstallationRequested &&
                GetComponent<TradeStateSimulator>()?.RealExecutionSelected == true &&
                (GetComponent<LicenseClient>()?.CanUseRealTrading ?? false);
        }

        /// <summary>
        /// Uses the last observed entitlement but re-checks shutdown, so shutdown wins immediately.
        /// </summary>
        private bool ContractEntitled()
        {
            return contractEntitlementObserved && !contractShutdown;
        }

        /// <summary>
        /// The checks run in a fixed order: opt-in, paper routing, tab binding, owner capture,
        /// owner startup, entitlement and socket readiness. Each failure sets its own reason, and
        /// success clears it to null.
        /// </summary>
        internal bool TryGetContractLane(ChartTabContext tab, out TerminalExecutionLane lane, out string reason)
        {
            lane = null;
            reason = "Contract execution requires explicit opt-in.";
            if (!ContractExecutionOptIn || contractShutdown) return false;
            // Paper selection hands off entirely, so none of the real-account checks below apply.
            if (PaperExecutionSelected) return TryGetPaperLane(tab, out lane, out reason);
            paperBindings.RestoreReal(tab);
            if (!TryBindConfiguredContractTab(tab, out reason)) return false;
            var context = tab.Trading.Value;
            if (!contractOwners.TryGetValue(context, out var owner))
            {
                // The owner is created on first use and stays registered even if later checks
                // fail.
                owner = CaptureContractOwner(context);
                if (owner == null) { reason = "Original native account/environment is unavailable."; return false; }
                contractOwners.Add(context, owner);
            }
            // Startup must have finished and admitted the account. For BINGX a current managed
            // lease is also required. The owner's own reason is reported.
            if (owner.Revoked || !owner.Current() || owner.Lane == null ||
                owner.Starting == null || !owner.Starting.IsCompleted || !owner.StartupAdmissionReady ||
                owner.Context.Connection.Venue.Exchange == "BINGX" && owner.ManagedLease?.IsCurrent != true) { reason = owner.Reason; return false; }
            if (!ContractEntitled() || !owner.Armed()) { reason = "Real trading permission is unavailable for this account."; return false; }
            if (!owner.SocketReady()) { reason = "Trading is enabled; the exchange connection is still becoming ready."; return false; }
            lane = owner.Lane;
            reason = null;
            return true;
        }

        /// <summary>
        /// An unknown context returns an empty trace rather than null.
        /// </summary>
        internal IReadOnlyList<ExecutionTraceSample> SnapshotTrace(TradingContext context)
        {
            return contractOwners.TryGetValue(context, out var owner)
                ? owner.Trace.Snapshot()
                : Array.Empty<ExecutionTraceSample>();
        }

        /// <summary>
        /// A missing tab, context or owner gets the connection message. An owner with no reason
        /// gets the generic account-data message.
        /// </summary>
        internal string ContractEntryReadinessStatus(ChartTabContext tab)
        {
            return tab == null || !tab.Trading.HasValue ||
                !contractOwners.TryGetValue(tab.Trading.Value, out var owner)
                ? "Preparing the original exchange connection. Entry is not ready yet."
                : (owner.ReadinessReason ??
                    "Preparing account data for this instrument. Entry is not ready yet.");
        }
    }
}
