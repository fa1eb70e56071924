/*
 * Keeps one contract owner per real exchange account and runs it through capture, promotion,
 * per-frame upkeep, revocation and replacement. Each owner holds delegates that report whether its
 * captured connection is still current and whether trading is armed. TickContractExecution gathers
 * chart instruments per owner, starts native execution once reads are warm, then renews permission
 * and schedules readiness and inventory refreshes on monotonic timers. Connection changes, lease
 * changes, stream gaps and recovery signals all go through BeginContractDrain, which revokes under
 * a lock and starts a drain. After a successful drain and the retry backoff,
 * TryAutoReplaceContractOwner captures a fresh owner for the same context and carries over
 * instruments, lane, trace and retry state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Cache.Streaming;
using Lynx.ChartData.Canonical;
using Lynx.ChartData.Contracts;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;
using Lynx.TradingAdapters.BingX;
using Lynx.TradingAdapters.Bybit;
using TickTerminalBench.BingX;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench
{
    public sealed partial class TerminalExchangeSessions : MonoBehaviour
    {
        /// <summary>
        /// Returns true only while the tab's owner passes every entry gate. An originalGeneration
        /// of 0 or less skips the generation match. For example, a caller holding generation 4 is
        /// refused once the owner has been replaced at generation 5.
        /// </summary>
        internal bool CanWaitForContractEntry(ChartTabContext tab, long originalGeneration,
            out long generation, out string reason)
        {
            generation = 0L;
            // Default reason for an unbound tab or a context with no owner; generation stays 0 in
            // that case.
            reason = "The original real exchange account is unavailable.";
            ContractOwner owner;
            if (tab == null || !tab.Trading.HasValue ||
                !contractOwners.TryGetValue(tab.Trading.Value, out owner))
                return false;
            // Generation is published before the gates run, so a refused caller still learns the
            // owner's current generation.
            generation = owner.Generation;
            // Null Current or Armed delegates fail because ?.Invoke() != true. A null Starting
            // passes, since it is neither faulted nor canceled.
            if (owner.Revoked || owner.Current?.Invoke() != true ||
                (originalGeneration > 0L && originalGeneration != generation) ||
                !ContractEntitled() || owner.Armed?.Invoke() != true || owner.PinnedRecoveryFailure != null ||
                owner.Starting?.IsFaulted == true || owner.Starting?.IsCanceled == true ||
                owner.Adapter?.RecoveryRequired == true)
            {
                // The owner's own reason takes priority over the generic review message.
                reason = owner.Reason ??
                    "Review the original exchange outcome before placing a new entry.";
                return false;
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// Separates a revoked or replaced owner, which reports the owner's reason, from one that
        /// is still starting, which keeps the default preparing reason.
        /// </summary>
        internal bool ContractNativeConnectionReady(TradingContext context, out string reason)
        {
            reason = "Trading is enabled; preparing the exchange connection.";
            ContractOwner owner;
            if (!contractOwners.TryGetValue(context, out owner))
                return false;
            if (owner.Revoked || owner.Current?.Invoke() != true)
            {
                reason = owner.Reason;
                return false;
            }
            // A null Starting fails here because IsCompleted != true, so admission, lane and
            // socket are all required on top of completed startup.
            if (owner.Starting?.IsCompleted != true || !owner.StartupAdmissionReady ||
                owner.Lane == null || owner.SocketReady?.Invoke() != true)
                return false;
            reason = null;
            return true;
        }

        /// <summary>
        /// Paper mode is tried first against the venue's single paper owner, and only when that
        /// owner's context equals the tab's binding. Real owners fall back to RetainedLane, so a
        /// replacement that has not built its own lane yet still exposes the previous one.
        /// </summary>
        internal bool TryGetContractViewLane(ChartTabContext tab, out TerminalExecutionLane lane)
        {
            lane = null;
            PaperRuntime paper;
            ContractOwner owner;
            if (tab != null && tab.Trading.HasValue && tab.Trading.Value.Accepts(tab.Instrument))
            {
                if (tab.Trading.Value.Mode == TradingMode.Emulation &&
                    paperOwners.TryGetValue(tab.Instrument.Venue, out paper) &&
                    paper.Owner.Context.Equals(tab.Trading.Value))
                {
                    lane = paper.Owner.Lane;
                    return true;
                }
                if (contractOwners.TryGetValue(tab.Trading.Value, out owner))
                {
                    lane = owner.Lane ?? owner.RetainedLane;
                    if (lane != null)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An already bound tab keeps its binding and only reports whether that binding accepts the
        /// instrument; the configured list is not consulted.
        /// </summary>
        internal static bool TryBindUniqueContractTab(ChartTabContext tab,
            IEnumerable<TradingContext> configured, out string reason)
        {
            reason = "Bind the chart to its original account/environment.";
            if (tab == null)
                return false;
            if (tab.Trading.HasValue)
                return tab.Trading.Value.Accepts(tab.Instrument);
            // Only RealAccount contexts that accept the instrument count, and Distinct merges
            // duplicates. Zero matches or two different matches both refuse, so a chart is never
            // bound to a guessed account.
            TradingContext[] matches = configured.Where(context => context.Mode == TradingMode.Real &&
                context.Accepts(tab.Instrument)).Distinct().ToArray();
            if (matches.Length != 1)
            {
                reason = "A unique configured account matching this chart environment is required.";
                return false;
            }
            tab.BindTrading(matches[0]);
            reason = null;
            return true;
        }

        /// <summary>
        /// Builds the configured list from the Bybit client and the BingX context. Null or already
        /// bound tabs go straight to the static check with an empty list.
        /// </summary>
        private bool TryBindConfiguredContractTab(ChartTabContext tab, out string reason)
        {
            if (tab == null || tab.Trading.HasValue)
                return TryBindUniqueContractTab(tab, Array.Empty<TradingContext>(), out reason);
            List<TradingContext> configured = new List<TradingContext>();
            BybitPrivateClient bybit = GetComponent<BybitPrivateClient>();
            if (bybit != null && bybit.HasCredentials)
            {
                // The environment follows UseTestnet, so a testnet client never matches a mainnet
                // chart.
                VenueKey venue = new VenueKey("BYBIT", bybit.UseTestnet ?
                    ExchangeEnvironment.Testnet : ExchangeEnvironment.Mainnet);
                TradingContext context = new TradingContext(new ConnectionId(venue,
                    bybit.AccountingAccountId),
                    TradingMode.Real);
                // The Bybit context is offered only while the client owns it for its current
                // execution generation.
                if (bybit.OwnsExecutionContext(context, bybit.ExecutionGeneration))
                    configured.Add(context);
            }
            if (BingXContext.HasValue)
                configured.Add(BingXContext.Value);
            return TryBindUniqueContractTab(tab, configured, out reason);
        }
        /// <summary>
        /// Returns null for non-real modes, for contexts CanCaptureManagedBingX rejects, and for
        /// venues that match neither live client. A new generation is drawn only after a venue
        /// match.
        /// </summary>
        private ContractOwner CaptureContractOwner(TradingContext context)
        {
            if (context.Mode != TradingMode.Real) return null;
            if (!CanCaptureManagedBingX(context)) return null;
            ContractOwner owner = new ContractOwner { Context = context, Generation = 0L,
                DiagnosticPath = OrderCommandTrace.PersistentPath(global::System.IO.Path.Combine(
                Application.persistentDataPath, "TickTerminalBench", "real_trading")) };
            owner.Trace.SetPersistentPath(owner.DiagnosticPath);
            BybitPrivateClient bybit = GetComponent<BybitPrivateClient>();
            if (context.Connection.Venue.Exchange == "BYBIT" && bybit != null && bybit.HasCredentials &&
                bybit.OwnsExecutionContext(context, bybit.ExecutionGeneration))
            {
                // The generation is frozen here, so Current turns false as soon as the Bybit
                // client's execution generation moves on.
                int captured = bybit.ExecutionGeneration;
                // ReferenceEquals bypasses UnityEngine.Object's overloaded equality and checks
                // only the C# reference.
                owner.Current = () => !ReferenceEquals(bybit, null) && bybit.OwnsExecutionContext(context, captured);
                owner.Armed = () => !ReferenceEquals(bybit, null) && bybit.TradingEnabled;
            }
            else if (context.Connection.Venue.Exchange == "BINGX" && bingx != null &&
                context.Connection.Equals(bingx.Connection))
            {
                // BingX currency is tied to object identity: once the bingx field points to
                // another session, Current returns false.
                BingXSession captured = bingx;
                owner.Current = () => ReferenceEquals(captured, bingx);
                owner.Armed = () => captured.Armed;
            }
            else
                return null;
            // Pre-increment makes each captured owner's generation strictly greater than any
            // earlier one.
            owner.Generation = ++contractGeneration;
            if (context.Connection.Venue.Exchange == "BINGX")
            {
                try
                {
                    // BingX only. A failed check leaves PinnedReadonlyRecovery false and sets
                    // PinnedRecoveryFailure, which then blocks CanWaitForContractEntry and
                    // overrides the promotion refusal reason.
                    owner.PinnedReadonlyRecovery = ManagedNativeOwnerLease.HasOriginalPinnedRecovery(
                        context, ContractJournalDirectory, ContractOwnershipDirectory(context));
                }
                catch (Exception exception)
                {
                    owner.PinnedRecoveryFailure = "Original BingX recovery is disabled: restore ownership metadata and execution journal. " +
                        exception.GetType().Name;
                    owner.Reason = owner.PinnedRecoveryFailure;
                }
            }
            return owner;
        }

        /// <summary>
        /// Per-frame driver; returns at once after shutdown. Entitlement is refreshed first because
        /// every later gate reads it.
        /// </summary>
        internal void TickContractExecution()
        {
            if (contractShutdown) return;
            // A startup dependency's entitlement delegate takes precedence over direct
            // observation.
            contractEntitlementObserved = StartupDependencies?.Entitled?.Invoke() ??
                ObserveContractEntitlement();
            if (ContractExecutionOptIn)
                TickPaperExecution();
            if (ContractExecutionOptIn)
            {
                MarketSimulator visibleCharts = GetComponent<MarketSimulator>();
                if (visibleCharts != null && visibleCharts.HasActiveSymbol)
                {
                    // The lane and reason outputs are ignored; only the call for the selected tab
                    // matters here.
                    TryGetContractLane(visibleCharts.GetTabContext(visibleCharts.SelectedSymbolIndex),
                        out TerminalExecutionLane visibleLane, out string ignored);
                }
            }
            if (!ContractExecutionOptIn)
            {
                // Opting out drains every owner without retry, so TryAutoReplaceContractOwner will
                // not recreate them.
                foreach (ContractOwner owner in contractOwners.Values.ToArray())
                    BeginContractDrain(owner);
                return;
            }
            EnsureAccountReadOwners();
            MarketSimulator charts = GetComponent<MarketSimulator>();
            // The selected tab is ordered first, so its instrument leads Instruments and is warmed
            // first by RefreshContractOwnerAsync. Repeated instruments are added once.
            foreach (ContractOwner candidate in contractOwners.Values)
            {
                List<InstrumentKey> selected = new List<InstrumentKey>();
                if (charts != null)
                    foreach (int index in Enumerable.Range(0, charts.SymbolCount)
                        .OrderBy(index => index == charts.SelectedSymbolIndex ? 0 : 1))
                    {
                        ChartTabContext tab = charts.GetTabContext(index);
                        if (tab != null && tab.Trading.HasValue &&
                            tab.Trading.Value.Equals(candidate.Context) &&
                            candidate.Context.Accepts(tab.Instrument) &&
                            !selected.Contains(tab.Instrument))
                            selected.Add(tab.Instrument);
                    }
                candidate.Instruments = selected.ToArray();
                MaintainContractStrategyDemand(candidate, charts, selected);
            }
            // Iterates a copy because replacement writes into contractOwners during this loop.
            foreach (ContractOwner owner in contractOwners.Values.ToArray())
            {
                // Both checks may fire in one pass; the second drain call returns early because
                // the owner is already revoked.
                if (!owner.Current())
                    BeginContractDrain(owner, retry: true, reason:
                        "Captured connection changed; waiting for original account drain.");
                var account = owner.ReadOwner;
                if (account != null && !account.Lease.IsCurrent)
                    BeginContractDrain(owner, retry: true, reason:
                        "Captured account read lease changed; waiting for drain.");
                // A revoked owner only tries replacement this tick and skips all upkeep.
                if (owner.Revoked)
                {
                    TryAutoReplaceContractOwner(owner);
                    continue;
                }
                TickAccountReadOwner(owner, charts);
                // Promotion waits for completed read startup plus warm and account refresh
                // services. A refusal records a reason and retries on the next tick.
                if (owner.Starting == null)
                {
                    if (owner.ReadStarting == null || !owner.ReadStarting.IsCompleted ||
                        owner.Warm == null || owner.AccountRefresh == null) continue;
                    if (!CanPromoteContractOwner(owner))
                    {
                        owner.Reason = owner.PinnedRecoveryFailure ??
                            "Select licensed real execution and enable trading before native activation.";
                        continue;
                    }
                    owner.Starting = PromoteContractOwnerAsync(owner);
                }
                // Upkeep starts only once startup has produced a lane.
                if (owner.Lane == null) continue;
                UpdateContractPermission(owner);
                owner.Lane.Tick();
                TickContractStrategies(owner, charts);
                TickContractDeals(owner);
                // Health is reported to the retry policy only when startup, recovery, socket,
                // entitlement and arming all hold.
                owner.Retry.ObserveHealthy(owner.Starting.IsCompleted && owner.Recovered &&
                    owner.SocketReady() && ContractEntitled() && owner.Armed());
                // Due time is max(floor, min(NextRefresh, earliest instrument due)). Example:
                // NextRefresh 10000, instrument dues 8000 and 12000, floor 9000 gives min 8000 and
                // then 9000. With no instruments, DefaultIfEmpty yields long.MaxValue, so
                // NextRefresh alone decides.
                long readinessRefresh = Math.Max(owner.ReadinessRetryFloor, Math.Min(owner.NextRefresh,
                    owner.Instruments.Select(owner.Warm.ReadinessRefreshDueMilliseconds)
                    .DefaultIfEmpty(long.MaxValue).Min()));
                // Only one readiness refresh runs at a time; the next is scheduled 3000 ms later
                // unless an instrument falls due sooner.
                if (owner.Starting.IsCompleted && (owner.Refresh == null || owner.Refresh.IsCompleted) &&
                    contractClock.MonotonicMilliseconds >= readinessRefresh)
                {
                    owner.NextRefresh = contractClock.MonotonicMilliseconds + 3000L;
                    owner.Refresh = RefreshContractOwnerAsync(owner);
                }
                // Inventory refresh also runs one at a time, every 10000 ms.
                if (owner.Starting.IsCompleted && (owner.InventoryRefresh == null ||
                    owner.InventoryRefresh.IsCompleted) && contractClock.MonotonicMilliseconds >= owner.NextInventory)
                {
                    owner.NextInventory = contractClock.MonotonicMilliseconds + 10000L;
                    owner.InventoryRefresh = RefreshContractInventoryAsync(owner);
                }
            }
        }

        /// <summary>
        /// Publishes a permission with a one-second expiry; the tick calls this every frame, which
        /// keeps the expiry moving forward. Interlocked gives each published permission a unique,
        /// increasing revision.
        /// </summary>
        private void UpdateContractPermission(ContractOwner owner)
        {
            TerminalExecutionLane lane = owner.Lane;
            TradingContext context = owner.Context;
            long generation = owner.Generation;
            long permissionRevision = Interlocked.Increment(ref owner.PermissionRevision);
            long expiresAt = contractClock.MonotonicMilliseconds + 1000L;
            // Ready needs admission, currency, socket, verified clock and no pending stream
            // recovery; BingX also needs a current managed lease. A null Adapter fails, since null
            // == false is false.
            bool ready = owner.StartupAdmissionReady && !owner.Revoked && owner.Current() &&
                (owner.SocketReady?.Invoke() ?? false) && owner.Warm.VerifiedClock.Ready &&
                owner.Adapter?.RecoveryRequired == false && (context.Connection.Venue.Exchange != "BINGX" ||
                    owner.ManagedLease?.IsCurrent == true);
            lane.UpdateSessionPermission(new ExecutionSessionPermission(context, generation,
                permissionRevision, expiresAt, ready, owner.SocketReady?.Invoke() ?? false,
                !owner.Revoked && ContractEntitled() && owner.Armed()));
        }
        /// <summary>
        /// Pure predicate: startup passes only when all three hold and no stream recovery is
        /// required.
        /// </summary>
        internal static bool ContractStartupCheckpoint(bool current, bool verifiedClock,
            bool socketReady, bool streamRecoveryRequired)
        {
            return current && verifiedClock && socketReady && !streamRecoveryRequired;
        }

        // Bulk private reads must not make one unavailable collection hide a
        // later exact query. Cancellation still wins so revoked startup never
        // skips to the next source.
        internal static async Task RunIndependentContractReads(
            Func<Task> bulk, Func<Task> exact, CancellationToken cancellation)
        {
            // Checked before the bulk read, so an already revoked startup does no reads at all.
            cancellation.ThrowIfCancellationRequested();
            // Bulk failures are swallowed unless they are cancellation on this token, so the exact
            // read still runs. Exceptions from the exact read propagate.
            try { await bulk(); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            { throw; }
            catch { }
            cancellation.ThrowIfCancellationRequested();
            await exact();
        }
        /// <summary>
        /// Pure predicate: needs both entitlement and arming.
        /// </summary>
        internal static bool CanStartContractOwner(bool entitled, bool armed)
        {
            return entitled && armed;
        }

        /// <summary>
        /// Besides the normal entitled-and-armed case, an entitled BingX owner with pinned readonly
        /// recovery may be promoted while unarmed.
        /// </summary>
        private bool CanPromoteContractOwner(ContractOwner owner)
        {
            return CanStartContractOwner(ContractEntitled(), owner.Armed()) ||
                (ContractEntitled() && owner.Context.Connection.Venue.Exchange == "BINGX" &&
                    owner.PinnedReadonlyRecovery);
        }

        /// <summary>
        /// Global recovery reads need admission, currency, entitlement and, for BingX, a current
        /// lease. Unlike entry permission, they do not need the socket or a verified clock.
        /// </summary>
        private bool CanReadGlobalRecovery(ContractOwner owner)
        {
            return owner.StartupAdmissionReady && !owner.Revoked && owner.Current() && ContractEntitled() &&
                (owner.Context.Connection.Venue.Exchange != "BINGX" ||
                    owner.ManagedLease?.IsCurrent == true);
        }

        /// <summary>
        /// Binding twice throws, so the adapter never holds two drain handlers for one owner. The
        /// handler drains with retry.
        /// </summary>
        private void BindContractRecoverySignal(ContractOwner owner)
        {
            if (owner.NativeRecoveryNeeded != null)
                throw new InvalidOperationException("Recovery signal already bound.");
            owner.NativeRecoveryNeeded = () => BeginContractDrain(owner, retry: true,
                reason: "Native stream integrity lost; original owner revoked.");
            owner.Adapter.RecoveryNeeded += owner.NativeRecoveryNeeded;
        }

        // Bulk refresh remains asynchronous for every instrument, but only the
        // first complete startup refresh is critical. A routine refresh leaves
        // the currently proven instruments executable instead of revoking the
        // whole session because one aggregate query timed out and gets retried.
        private async Task RefreshContractOwnerAsync(ContractOwner owner, bool failBootstrap = false)
        {
            // Start time for the elapsed figure written in the finally block.
            long diagnosticStart = contractClock.MonotonicMilliseconds;
            bool readinessFailed = false;
            OrderCommandTrace.Persist(owner.DiagnosticPath, "kind=warm_start " +
                OrderCommandTrace.Scope(owner.Context, owner.Generation) + " instruments=" +
                owner.Instruments.Length + " monotonicMs=" + diagnosticStart);
            try
            {
                // These are account-wide reads. Retry can converge even when
                // a later chart-local instrument remains unavailable.
                if (owner.Lane != null && CanReadGlobalRecovery(owner))
                    try { await owner.Lane.RefreshGlobalConfigurationInBackgroundAsync(owner.Stop.Token); }
                    catch (OperationCanceledException) when (owner.Stop.IsCancellationRequested) { throw; }
                    catch (Exception exception)
                    { if (!owner.Revoked) owner.Reason = "Global configuration recovery unavailable: " +
                        exception.GetType().Name; }
                // Instruments are visited in owner order, so the selected chart's instrument is
                // warmed first.
                foreach (InstrumentKey instrument in owner.Instruments.ToArray())
                {
                    long instrumentStart = contractClock.MonotonicMilliseconds;
                    OrderCommandTrace.Persist(owner.DiagnosticPath, "kind=warm_instrument_start " +
                        OrderCommandTrace.Scope(owner.Context, owner.Generation) + " symbol=" +
                        instrument.Symbol + " monotonicMs=" + instrumentStart);
                    try
                    {
                        await owner.Warm.RefreshAsync(instrument, owner.Stop.Token, true);
                        // ReadinessReason clears only once every instrument has facts, not just
                        // the current one.
                        if (owner.Instruments.All(i => owner.Warm.TryGetFacts(i, out _)))
                            owner.ReadinessReason = null;
                    }
                    catch (OperationCanceledException) when (owner.Stop.IsCancellationRequested) { throw; }
                    catch (Exception exception)
                    {
                        readinessFailed = true;
                        // A failure pushes the readiness floor 3000 ms out, and the tick's max()
                        // honors it even when an instrument is due earlier.
                        owner.ReadinessRetryFloor = contractClock.MonotonicMilliseconds + 3000L;
                        OrderCommandTrace.Persist(owner.DiagnosticPath, "kind=warm_instrument_fail symbol=" +
                            instrument.Symbol + " type=" + exception.GetType().Name);
                        // During bootstrap any instrument failure fails the whole refresh. A
                        // routine refresh records a reason and moves on to the next instrument.
                        if (failBootstrap) throw;
                        if (!owner.Revoked) owner.Reason = "Instrument readiness unavailable: " +
                            exception.GetType().Name;
                    }
                    OrderCommandTrace.Persist(owner.DiagnosticPath, "kind=warm_instrument_finish " +
                        OrderCommandTrace.Scope(owner.Context, owner.Generation) + " symbol=" +
                        instrument.Symbol + " elapsedMs=" + (contractClock.MonotonicMilliseconds -
                        instrumentStart));
                    // Configuration and protection refresh run even when warming this instrument
                    // failed.
                    if (owner.Lane != null)
                        try
                        {
                            await owner.Lane.RefreshConfigurationInBackgroundAsync(
                                instrument, owner.Stop.Token);
                            await owner.Lane.RefreshProtectionInBackgroundAsync(
                                instrument, owner.Stop.Token);
                        }
                        catch (OperationCanceledException) when (owner.Stop.IsCancellationRequested) { throw; }
                        catch (Exception exception)
                        {
                            OrderCommandTrace.Persist(owner.DiagnosticPath,
                                "kind=warm_instrument_fail symbol=" + instrument.Symbol + " type=" +
                                exception.GetType().Name);
                            if (failBootstrap) throw;
                            if (!owner.Revoked) owner.Reason = "Scoped recovery unavailable: " +
                                exception.GetType().Name;
                        }
                }
                // The floor clears only when every instrument warmed without error.
                if (!readinessFailed)
                {
                    owner.ReadinessRetryFloor = 0L;
                }
                if (owner.Lane != null)
                    try { await owner.Lane.RefreshOrdinaryLimitsInBackgroundAsync(owner.Stop.Token); }
                    catch (OperationCanceledException) when (owner.Stop.IsCancellationRequested) { throw; }
                    catch (Exception exception)
                    { if (!owner.Revoked) owner.Reason = "Ordinary order recovery unavailable: " +
                        exception.GetType().Name; }
            }
            finally
            {
                // Runs on success, cancellation and bootstrap failure alike, so every warm_start
                // has a warm_finish.
                OrderCommandTrace.Persist(owner.DiagnosticPath, "kind=warm_finish " +
                    OrderCommandTrace.Scope(owner.Context, owner.Generation) + " elapsedMs=" +
                    (contractClock.MonotonicMilliseconds - diagnosticStart));
            }
        }

        /// <summary>
        /// Inventory is the bulk read and external orders the exact read. Recovered is updated only
        /// when the exact read completes, so an exact-read error leaves the previous value.
        /// </summary>
        private async Task RefreshContractInventoryAsync(ContractOwner owner)
        {
            try { await RunIndependentContractReads(
                () => owner.Lane.RefreshInventoryInBackgroundAsync(owner.Stop.Token),
                () => owner.Lane.RefreshExternalOrdersInBackgroundAsync(owner.Stop.Token),
                owner.Stop.Token);
                owner.Recovered = !owner.Lane.HasUnresolvedOrderRecovery; }
            catch (OperationCanceledException) when (owner.Stop.IsCancellationRequested) { throw; }
            catch (Exception exception)
            { if (!owner.Revoked) owner.Reason = "Account order recovery unavailable: " +
                exception.GetType().Name; }
        }

        /// <summary>
        /// Drops messages for revoked or replaced owners. The warm service sees each message before
        /// the adapter, and any exception, including a failed cast, is treated as a stream gap.
        /// </summary>
        private void ReceiveContractJson(ContractOwner owner, string json)
        {
            if (owner.Revoked || !owner.Current()) return;
            try
            {
                if (owner.Warm is BybitWarmService bybitWarm) bybitWarm.ObservePrivateJson(json, owner.Generation);
                else ((BingXWarmService)owner.Warm).ObservePrivateJson(json, owner.Generation);
                if (owner.Adapter is BybitContractAdapter bybit) bybit.ReceivePrivateJson(json, owner.Generation);
                else ((BingXContractAdapter)owner.Adapter).ReceivePrivateJson(json, owner.Generation);
            }
            catch { GapContractOwner(owner); }
        }

        /// <summary>
        /// Idempotent through the Revoked check. Recovered is cleared first so the tick stops
        /// reporting health.
        /// </summary>
        private void GapContractOwner(ContractOwner owner)
        {
            if (owner.Revoked) return;
            owner.Recovered = false;
            // A stream gap or malformed message can never confirm execution.
            // Revoke entry capability immediately; retain the owner and
            // targeted recovery needed for reconciliation.
            owner.Adapter?.ConfirmGapDegradedAsync();
            owner.Warm?.Invalidate(true);
            BeginContractDrain(owner, retry: true, reason:
                "Private stream gap; entry revoked pending drain and targeted recovery.");
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, recoveryOnly holds when there is no lane and
        /// no adapter, when unarmed, or when unentitled. Recovery-only replacement needs the read
        /// socket; full replacement needs entitlement. Both require a drain that completed without
        /// fault and an elapsed backoff deadline.
        /// </summary>
        private void TryAutoReplaceContractOwner(ContractOwner old)
        {
            bool recoveryOnly = old.Lane == null && old.Adapter == null
                || !old.Armed() || !ContractEntitled();
            bool readSocketReady = old.Context.Connection.Venue.Exchange ==
                "BYBIT" ? GetComponent<BybitPrivateClient>()?.IsConnected == true :
                bingx?.Connected == true;
            if (!old.RetryAllowed || contractShutdown || !ContractExecutionOptIn ||
                (recoveryOnly ? !readSocketReady : !ContractEntitled()) || old.Draining == null ||
                !old.Draining.IsCompleted || old.Draining.IsFaulted || old.Draining.IsCanceled ||
                contractClock.MonotonicMilliseconds < old.Retry.DeadlineMilliseconds) return;
            // Capture may return null, for example after the live client changed, and then nothing
            // is replaced this tick.
            ContractOwner replacement = CaptureContractOwner(old.Context);
            // TryBeginReplacement is evaluated last, so it runs only after the replacement exists
            // and, for full replacement, is armed.
            if (replacement == null || (!recoveryOnly && !replacement.Armed()) ||
                !old.Retry.TryBeginReplacement(old.Draining, true,
                    replacement.Context.Equals(old.Context))) return;
            CopyContractReplacement(old, replacement, retainRetry: true);
        }

        /// <summary>
        /// RetainedLane chains through repeated replacements, keeping the latest known lane. The
        /// shared Trace keeps diagnostics continuous, and the dictionary is written last, after the
        /// replacement is filled in.
        /// </summary>
        private void CopyContractReplacement(ContractOwner old, ContractOwner replacement, bool retainRetry)
        {
            replacement.Instruments = old.Instruments.ToArray();
            replacement.RetainExclusiveRead = old.RetainExclusiveRead;
            replacement.RetainedLane = old.Lane ?? old.RetainedLane;
            replacement.Trace = old.Trace;
            if (retainRetry) replacement.Retry = old.Retry;
            contractOwners[old.Context] = replacement;
        }

        /// <summary>
        /// The per-owner lock ensures revocation, cancellation and drain start happen once, even
        /// when several faults race.
        /// </summary>
        private void BeginContractDrain(ContractOwner owner, bool retry = false, string reason = null)
        {
            lock (owner)
            {
            if (owner.Revoked) return;
            owner.Revoked = true;
            owner.StartupAdmissionReady = false;
            // Keeps an earlier reason; an explicit reason overwrites it below.
            owner.Reason = owner.Reason ?? "Native owner revoked; drain/recovery required.";
            owner.ManagedLease?.Revoke();
            if (owner.Lane != null)
                // Token cancellation does not wait for already-awaited network
                // sends. Replace the permission before cancellation so old
                // Lane workflows can idempotently complete their receipts, but
                // the session no longer satisfies entry/exit capability.
                UpdateContractPermission(owner);
            owner.Stop.Cancel();
            owner.Warm?.Invalidate(true);
            // ScheduleFailure runs only when retry is requested. A drain without retry leaves
            // RetryAllowed false, which blocks automatic replacement.
            owner.RetryAllowed = retry && owner.Retry.ScheduleFailure();
            if (reason != null) owner.Reason = reason;
            // The suffix tells the user whether replacement will follow or manual restart is
            // needed.
            if (retry) owner.Reason += owner.RetryAllowed
                ? " Retry after monotonic backoff and completed drain."
                : " Automatic retry budget exhausted; explicit review/restart required.";
            // Set inside the lock; TryAutoReplaceContractOwner waits for this task to complete
            // successfully.
            owner.Draining = DrainContractOwnerAsync(owner);
            }
        }
    }
}
