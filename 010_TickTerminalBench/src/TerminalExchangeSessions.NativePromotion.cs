/*
 * Moves a captured contract owner from passive account reads to native order execution on either
 * Bybit or BingX. It checks permission and legacy work, stops passive reads, and activates the
 * exchange client's execution owner. It then wires a private socket whose events reach the owner's
 * adapter only while the owner stays visible, and builds a TerminalExecutionLane over that
 * adapter, the warm state and a file journal. Recovery runs in a fixed order: owner and inventory
 * refresh, verified clock, socket authentication, external orders, a startup checkpoint, then
 * global configuration. Every failure becomes owner.Reason plus a drain.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Lynx.ChartData.Canonical;
using Lynx.ChartData.Contracts;
using Lynx.Cache.Streaming;
using Lynx.Trading;
using Lynx.Trading.Application;
using Lynx.TradingAdapters.BingX;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;
using Lynx.Trading.Persistence;
using UnityEngine;
using ExecutionOrderOrigin = Lynx.Trading.Contracts.ExecutionOrderOrigin;

namespace TickTerminalBench
{
    public sealed partial class TerminalExchangeSessions : MonoBehaviour
    {
        /// <summary>
        /// The drain of outside reads handed to an exchange client at activation: the owner's
        /// passive reads stop, a running account refresh is awaited, and the owner must still be
        /// current and permitted afterwards.
        /// </summary>
        async Task AdmitNativeExecutionReadAsync(ContractOwner owner, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            await owner.ReadOwner.StopPassiveReadsForPromotionAsync();
            if (owner.AccountRefresh != null) await owner.AccountRefresh;
            token.ThrowIfCancellationRequested();
            if (!CanPromoteContractOwner(owner) || owner.Revoked || !owner.Current())
                throw new InvalidOperationException("Execution promotion permission changed.");
        }

        /// <summary>
        /// Never throws to its caller: the catch takes every exception and turns it into a reason
        /// and a drain call.
        /// </summary>
        async Task PromoteContractOwnerAsync(ContractOwner owner)
        {
            try
            {
                // Permission is checked before anything is stopped, so a refused promotion leaves
                // passive reads running.
                if (!CanPromoteContractOwner(owner))
                    throw new InvalidOperationException("Native activation permission changed.");
                // Any legacy in-flight flag blocks promotion; the exception still reaches the
                // catch, so the owner is drained.
                if (singleCommandInFlight || batchInFlight || entryPreparationInFlight ||
                    executionRefreshInFlight || dynamicExitInFlight || bingxRefreshInFlight)
                    throw new InvalidOperationException("Legacy operation must finish before native activation.");
                if (owner.ReadOwner == null || owner.Warm == null)
                    throw new InvalidOperationException("Captured account read owner is required.");
                // Passive reads are stopped first, then any outstanding AccountRefresh task is
                // awaited, so a read begun earlier completes before the rechecks below.
                await owner.ReadOwner.StopPassiveReadsForPromotionAsync();
                if (owner.AccountRefresh != null) await owner.AccountRefresh;
                // Rechecked after the awaits, since permission, revocation or currency can change
                // while suspended.
                if (!CanPromoteContractOwner(owner) || owner.Revoked || !owner.Current())
                    throw new InvalidOperationException("Execution promotion permission changed.");
                AcquireManagedBingXOwner(owner);
                // For exchange "BINGX" this yields "terminal-all-profiles-bingx"; only the BingX
                // session receives it.
                string sentinel = "terminal-all-profiles-" + owner.Context.Connection.Venue.Exchange.ToLowerInvariant();
                // Re-evaluated at each call, so socket and lane callbacks silently drop work once
                // promotion permission is lost.
                Func<bool> visible = () => CanPromoteContractOwner(owner);
                // Exact, case-sensitive match; every other exchange takes the BingX path.
                if (owner.Context.Connection.Venue.Exchange == "BYBIT")
                {
                    var bybitClient = GetComponent<BybitPrivateClient>();
                    owner.RetainExclusiveRead = true;
                    await bybitClient.ActivateNativeExecutionOwnerAsync(owner.Stop.Token, token => AdmitNativeExecutionReadAsync(owner, token));
                    owner.Adapter = owner.ReadOwner.AttachExecutionAdapter(owner.Trace);
                    // When scripted startup attaches, no socket is built here, yet later steps
                    // still call owner.ConnectSocket and owner.SocketReady.
                    if (!AttachScriptedPrivateStartup(owner))
                    {
                    // Auth expiries are signed against the warm service's verified exchange clock.
                    var socket = bybitClient.CreateNativePrivateSession(
                        () => owner.Warm.VerifiedClock.Timestamp, contractClock);
                    owner.Socket = socket;
                    owner.SocketReady = () => socket.IsReady;
                    bool testnet = bybitClient.UseTestnet;
                    owner.ConnectSocket = token => socket.ConnectAsync(testnet, token);
                    owner.DrainSocket = socket.StopAndDrainAsync;
                    socket.JsonReceived += json => { if (visible()) owner.Adapter.RoutePrivateEvent(json); };
                    // Gap confirmation is fire-and-forget; its task is discarded.
                    socket.GapDetected += () => { if (visible()) _ = owner.Adapter.ConfirmGapDegradedAsync(); };
                    }
                }
                else
                {
                    var bingxClient = bingx;
                    owner.RetainExclusiveRead = true;
                    await bingxClient.ActivateNativeExecutionOwnerAsync(
                        owner.Stop.Token,
                        token => AdmitNativeExecutionReadAsync(owner, token));
                    owner.Adapter = owner.ReadOwner.AttachExecutionAdapter(owner.Trace);
                    if (!AttachScriptedPrivateStartup(owner))
                    {
                    var socket = bingxClient.CreateNativePrivateSession(
                        owner.Http, contractLimiter, contractClock, sentinel);
                    owner.Socket = socket;
                    owner.SocketReady = () => socket.IsReady;
                    owner.ConnectSocket = socket.ConnectAsync;
                    owner.DrainSocket = socket.StopAndDrainAsync;
                    socket.JsonReceived += payload =>
                    { if (visible()) owner.Adapter.RoutePrivateEvent(payload); };
                    socket.GapDetected += () =>
                    { if (visible()) _ = owner.Adapter.ConfirmGapDegradedAsync(); };
                    }
                }
                BindContractRecoverySignal(owner);
                owner.Stop.Token.ThrowIfCancellationRequested();
                // If the owner's stop token is not cancelled, this OperationCanceledException is
                // classed as transient by the catch.
                if (!visible()) throw new OperationCanceledException();
                // The same adapter fills the lane's first three parameters. An admitted observed
                // order triggers an inventory refresh, and protection aggregates are traced and
                // then re-evaluate permission.
                owner.Lane = new TerminalExecutionLane(owner.Adapter, owner.Adapter, owner.Adapter,
                    owner.Warm, new FileExecutionJournal(ContractJournalDirectory), contractClock,
                    owner.Generation, () => UpdateContractPermission(owner), owner.Trace, (adopted, result) =>
                    {
                        owner.Trace.RecordObservedOrder(adopted, result);
                        if (visible() && result.Lifecycle is OrderLifecycle.Accepted or OrderLifecycle.Working or OrderLifecycle.Partial)
                            _ = RefreshContractInventoryAsync(owner);
                    }, aggregate =>
                    {
                        owner.Trace.RecordProtection(aggregate);
                        if (visible()) UpdateContractPermission(owner);
                    }, null);
                UpdateContractPermission(owner);
                // Only terminal-created orders in the lane's current snapshot are passed to the
                // adapter's Track; other origins are left alone.
                foreach (ExecutionOrderView order in owner.Lane.Snapshot().Orders)
                    if (order.Origin == ExecutionOrderOrigin.TerminalCommand)
                        owner.Adapter.Track(order.Target);
                // Protection inventory is ignored after permission loss or revocation; otherwise
                // it is stamped with the local UTC time in milliseconds.
                owner.DealProtectionReceived = aggregate =>
                {
                    if (!CanPromoteContractOwner(owner) || owner.Revoked) return;
                    owner.Lane.ObserveProtectionInventory(aggregate,
                        receivedLocalInstantMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                };
                owner.Adapter.ProtectionInventoryReceived += owner.DealProtectionReceived;
                // Records the accepted submission phase under the original entry's id.
                owner.Lane.OriginalEntrySubmitting += original =>
                {
                    OrderCommandTrace.Persist(owner.DiagnosticPath, "kind=original_entry phase=accepted intent="
                        + original.Id.ClientOrderId + " " + OrderCommandTrace.Scope(original.Id.Context, original.Generation));
                };
                // Owner state and inventory are refreshed before private authentication, which
                // also requires a ready verified clock.
                await RefreshContractOwnerAsync(owner, false);
                await RefreshContractInventoryAsync(owner);
                if (!visible() || !owner.Warm.VerifiedClock.Ready)
                    throw new InvalidOperationException("Original lease and verified clock are required before private authentication.");
                await owner.ConnectSocket(owner.Stop.Token);
                if (!visible() || !ContractEntitled())
                    throw new InvalidOperationException("Original recovery entitlement changed during private authentication.");
                await owner.Lane.RefreshExternalOrdersInBackgroundAsync(owner.Stop.Token);
                // Recovered is true only when no order recovery remains unresolved.
                owner.Recovered = !owner.Lane.HasUnresolvedOrderRecovery;
                await RefreshContractOwnerAsync(owner, false);
                // BingX alone also needs a current managed lease; this exception's message becomes
                // the Reason verbatim.
                if (owner.Context.Connection.Venue.Exchange == "BINGX" &&
                    owner.ManagedLease?.IsCurrent != true)
                    throw new ManagedOwnerAdmissionException(
                        "Original managed BingX ownership is unavailable; restore its profile and execution store.", null);
                // The checkpoint combines visibility with entitlement, clock readiness, socket
                // readiness and the adapter's RecoveryRequired flag.
                if (!ContractStartupCheckpoint(visible() && ContractEntitled(),
                        owner.Warm.VerifiedClock.Ready, owner.SocketReady(),
                        owner.Adapter.RecoveryRequired))
                    throw new InvalidOperationException("Independent native startup admission unavailable.");
                // Set before the permission update so that CanReadGlobalRecovery sees startup
                // admission.
                owner.StartupAdmissionReady = true;
                UpdateContractPermission(owner);
                if (!CanReadGlobalRecovery(owner))
                    throw new InvalidOperationException("Original global recovery admission changed.");
                await owner.Lane.RefreshGlobalConfigurationInBackgroundAsync(owner.Stop.Token);
                // Not armed gives the read-only message; armed and recovered gives null; armed
                // with unresolved orders gives the fenced message.
                owner.Reason = !owner.Armed() ? "Original pinned account recovery is read only. Trading remains disabled." :
                    owner.Recovered ? null : "Unresolved orders remain fenced; verified independent cancellation is available.";
            }
            catch (Exception error)
            {
                // Other errors expose only their type name, e.g. "Native bootstrap failed:
                // TimeoutException".
                owner.Reason = error is ManagedOwnerAdmissionException ?
                    error.Message : "Native bootstrap failed: " + error.GetType().Name;
                // The drain is flagged transient for HTTP errors, timeouts, and cancellations not
                // caused by the owner's own stop token.
                BeginContractDrain(owner,
                    error is HttpRequestException ||
                    error is TimeoutException ||
                    (error is OperationCanceledException && !owner.Stop.IsCancellationRequested),
                    owner.Reason);
            }
        }
    }
}
