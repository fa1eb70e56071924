/*
 * Owns the exchange account sessions for this component. On start it restores a saved profile into
 * the legacy `bingx` session and starts a refresh. Each frame, Update either hands control to the
 * contract execution path, or pumps private state, warms entry settings, polls executions and
 * schedules refreshes. Chart tabs are bound to the single Live context from BingXContext only
 * after a fresh snapshot can be read, and async paths re-check the captured session and registry
 * lease after every await. Shutdown removes the lease from Registry before disposing the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using TickTerminalBench.BingX;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.Trading.Persistence;
using Lynx.TradingAdapters.Bybit;
using Lynx.TradingAdapters.Native;
using Lynx.TradingAdapters.BingX;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class TerminalExchangeSessions : MonoBehaviour
    {
        /// <summary>
        /// One clock is shared by every instance. Its monotonic reading starts when the type is
        /// first used, so the limiter, owner traces and retries all measure time from the same
        /// Stopwatch.
        /// </summary>
        private static readonly ContractClock contractClock = new ContractClock();
        /// <summary>
        /// The limiter is static and built on the shared clock, so every instance of this component
        /// draws from one scheduler.
        /// </summary>
        private static readonly NativeQuotaScheduler contractLimiter =
            new NativeQuotaScheduler(contractClock);
        /// <summary>
        /// The build mode is read at most once per process. The first access of Value reads the
        /// file and caches the result, and a missing file yields false, which selects legacy. Bad
        /// content throws from ParseExecutionBuildMode, and with Lazy's default thread-safe mode
        /// that exception is cached and rethrown on every later access.
        /// </summary>
        private static readonly Lazy<bool> contractBuildMode = new Lazy<bool>(() =>
        {
            // Application.dataPath is the player's data folder, so the mode file is read from
            // inside the build.
            string modePath = Path.Combine(Application.dataPath, "execution-runtime-mode.txt");
            return File.Exists(modePath) &&
                ParseExecutionBuildMode(File.ReadAllText(modePath));
        });
        /// <summary>
        /// Holds one native owner per trading context. RequireFullClosePositionObservation looks a
        /// lane's context up here and rejects a close when the stored owner no longer matches that
        /// lane.
        /// </summary>
        private readonly Dictionary<TradingContext, ContractOwner> contractOwners =
            new Dictionary<TradingContext, ContractOwner>();
        /// <summary>
        /// Dynamic exit bindings keyed by position; each stores the tab and a revision next to the
        /// strategy state.
        /// </summary>
        private readonly
            Dictionary<PositionKey, DynamicExitBinding> dynamicExitBindings =
                new Dictionary<
                    PositionKey,
                    DynamicExitBinding>();
            public string BingXDynamicExitNotice { get; private set; } =
            "F8 trailing / F10 TP decay use Trade Settings. Restored strategies require explicit restart.";
        private readonly List<EntryPresetBinding> entryPresetBindings =
            new List<EntryPresetBinding>();
        /// <summary>
        /// Paper runtimes, one per venue key.
        /// </summary>
        private readonly Dictionary<VenueKey, PaperRuntime> paperOwners =
            new Dictionary<VenueKey, PaperRuntime>();
        private readonly TerminalExecutionModeBindings paperBindings =
            new TerminalExecutionModeBindings();
        /// <summary>
        /// Starts as true, so a paper recovery is already pending when the component is
        /// constructed.
        /// </summary>
        private bool paperRecoveryRequested = true;
        private readonly Dictionary<VenueKey,InstrumentKey> paperSeeds =
            new Dictionary<VenueKey,InstrumentKey>();
        public string ProtectionDragNotice { get; internal set; } =
            "Drag an observed SL/TP or LIMIT handle in the depth area while account trading is enabled.";
        public string BingXProtectionSizingStatus { get; private set; } =
            "SL/TP sizing and tracked orphan cleanup run while account trading is enabled.";
        public ExchangeSessionRegistry Registry { get; } =
            new ExchangeSessionRegistry();

        /// <summary>
        /// Time source for commands; code in the same assembly can replace it, and by default it
        /// returns the snapshot's monotonic seconds.
        /// </summary>
        internal Func<double> CommandClock =
            () => TradingAccountSnapshot.MonotonicSeconds;

        /// <summary>
        /// VerifyBingXProfile overwrites this after every restore and every legacy refresh.
        /// </summary>
        public string BingXProfileStatus { get; private set; } =
            "Saved profile not verified.";

        /// <summary>
        /// Re-read authority, bind this tab once, then permit only one selected
        /// account. No chart action silently chooses a replacement account.
        /// </summary>
        public async Task ResolveTabAccountAsync(ChartTabContext tab)
        {
            // Session, lease and context are captured once, so later checks compare against the
            // state at entry rather than whatever the fields hold after an await.
            var session = bingx;
            var lease = bingxLease;
            var candidate = BingXContext;
            if (tab == null || session == null || !candidate.HasValue ||
                !candidate.Value.Accepts(tab.Instrument))
                throw new InvalidOperationException(
                    "Connect an account matching this instrument and environment.");
            var original = tab.Trading;
            var revision = tab.TradingRevision;
            // Local guard run before and after every wait. It fails if the session object was
            // replaced, the lease is no longer current, the tab was bound to a different account
            // in the meantime, or a tab already bound on entry changed its binding revision. A tab
            // that was unbound on entry may be bound during the call without tripping the revision
            // check.
            void CheckCapture()
            {
                if (session != bingx || !Registry.IsCurrent(lease) ||
                    (tab.Trading.HasValue &&
                     !tab.Trading.Value.Equals(candidate.Value)) ||
                    (original.HasValue &&
                     tab.TradingRevision != revision))
                    throw new InvalidOperationException(
                        "Account binding changed during synchronization. No order sent.");
            }
            CheckCapture();
            // Fast path: an existing matching binding, or a successful bind from a fresh snapshot,
            // returns without waiting.
            if (TryResolveTabAccount(tab, out _)) return;
            // Only one resolution may wait at a time; a second caller fails at once instead of
            // queuing.
            if (accountResolutionInFlight)
                throw new InvalidOperationException(
                    "Account routing is already being checked. No order sent.");
            accountResolutionInFlight = true;
            try
            {
                // Polls every 50 ms until no session, refresh, execution, exit, command, batch or
                // entry work is running, and gives up after 30000 ms. The capture is re-checked on
                // each loop, so a swapped session ends the wait early.
                var wait = System.Diagnostics.Stopwatch.StartNew();
                while (session.Busy || BingXRefreshing || executionRefreshInFlight ||
                       dynamicExitInFlight || singleCommandInFlight ||
                       batchInFlight || entryPreparationInFlight)
                {
                    CheckCapture();
                    if (wait.ElapsedMilliseconds >= 30000)
                        throw new InvalidOperationException(
                            "Account synchronization did not finish within 30 seconds. No order sent; inspect the connection.");
                    await Task.Delay(50);
                }
                CheckCapture();
                string reason;
                // If binding still fails once all work is idle, one account refresh is forced for
                // the fixed BTC-USDT symbol. Its outcome is recorded against the captured lease,
                // so the second binding attempt can find a fresh snapshot.
                if (!TryResolveTabAccount(tab, out _))
                {
                    bool fresh = await session.RefreshAccountSnapshot(
                        "BTC-USDT",Accounts,lease);
                    Registry.TryObserve(lease,new ConnectionObservation(
                        fresh,false,session.Armed));
                }
                CheckCapture();
                if (TryResolveTabAccount(tab, out reason)) return;
                // The reason from the last attempt is raised with a note that nothing was sent.
                throw new InvalidOperationException(reason+" No order sent.");
            }
            finally
            {
                // Cleared in finally, so a timeout or capture failure cannot leave every later
                // resolution refused.
                accountResolutionInFlight=false;
            }
        }

        /// <summary>
        /// Synchronous check also used by the async path. An existing binding is accepted only when
        /// it equals the current Live context, and a tab bound elsewhere is refused. An unbound tab
        /// goes to TryBindTabAccount, so this method never rebinds a tab that is already bound.
        /// </summary>
        public bool TryResolveTabAccount(ChartTabContext tab,out string reason)
        {
            reason=null;
            var candidate=BingXContext;
            if(tab==null || !candidate.HasValue ||
                !candidate.Value.Accepts(tab.Instrument))
            {
                reason=
                    "Connect an account matching this instrument and environment.";
                return false;
            }
            if(tab.Trading.HasValue)
            {
                if(tab.Trading.Value.Equals(candidate.Value)) return true;
                reason="Chart is bound to another account. Review the binding.";
                return false;
            }
            return TryBindTabAccount(tab,candidate.Value,out reason);
        }

        /// <summary>
        /// Binding needs three things: the context accepts the tab's instrument, its connection is
        /// registered, and Accounts.TryRead with the same 20.0 argument used elsewhere returns a
        /// snapshot marked fresh. Only then does the tab take the context.
        /// </summary>
        public bool TryBindTabAccount(ChartTabContext tab,TradingContext context,
            out string reason)
        {
            reason=null;
            if(tab==null || !context.Accepts(tab.Instrument))
            {
                reason="Chart and account must use the same exchange and environment.";
                return false;
            }
            ExchangeSession session;TradingAccountSnapshot snapshot;
            if(!Registry.TryGet(context.Connection,out session) ||
                !Accounts.TryRead(context,20.0,
                    out snapshot,out var fresh) || !fresh)
            {
                reason="Refresh the selected account before binding this chart.";
                return false;
            }
            tab.BindTrading(context);
            return true;
        }

        /// <summary>
        /// Routing order: contract execution wins outside training, then paper-bound tabs, then the
        /// legacy snapshot path. A tab with no binding returns false with view null and fresh
        /// false.
        /// </summary>
        public bool TryReadTabAccount(ChartTabContext tab,out TabAccountView view,
            out bool fresh)
        {
            view=null;fresh=false;
            if(ContractExecutionEnabled && !TrainingSession.Enabled)
                return TryReadContractTabAccount(tab,out view,out fresh);
            if(tab?.Trading is { Mode:TradingMode.Emulation })
                return TryReadPaperTabAccount(tab,out view,out fresh);
            if(tab?.Trading is not { } bound ||
               !Accounts.TryRead(bound,20.0,
                   out var snapshot,out fresh))
                return false;
            // The view is cached and rebuilt only when the snapshot object or the instrument
            // changes. Repeated reads of the same snapshot therefore return the same instance.
            if(displayedAccount==null ||
                !ReferenceEquals(displayedAccount.Snapshot,snapshot) ||
                !displayedAccount.Instrument.Equals(tab.Instrument))
                displayedAccount=new TabAccountView(bound,tab.Instrument,
                    snapshot,true,true);
            view=displayedAccount;return true;
        }

        public bool BingXAttached => bingx != null;
        /// <summary>
        /// True while either a refresh or an environment change is running.
        /// </summary>
        public bool BingXRefreshing =>
            bingxRefreshInFlight || bingxEnvironmentChangeInFlight;

        /// <summary>
        /// Training sessions never restore a profile, and an already attached session is kept. A
        /// successful restore starts the first refresh without awaiting it.
        /// </summary>
        private void Start()
        {
            if (TrainingSession.Enabled || bingx != null)
                return;
            string directory = Path.Combine(
                Application.persistentDataPath,
                "TickTerminalBench",
                "bingx",
                "accounts");
            var vault = new BingXCredentialVault();
            if (TryRestoreBingXProfile(vault, directory))
                RefreshBingXAsync();
        }

        /// <summary>
        /// Restores in a fixed order: development gate, vault load, session construction,
        /// attachment, then profile verification. A session that fails to attach is disposed here.
        /// Any exception becomes a notice that names only the exception type, and the method
        /// returns false.
        /// </summary>
        internal bool TryRestoreBingXProfile(
            BingXCredentialVault vault,
            string journalDirectory,
            HttpClient transport = null)
        {
            if (!ExchangeDevelopment.CanUse("BINGX")) {
                bingxRestoreNotice = ExchangeDevelopment.Refusal("BINGX");
                return false;
            }
            // A null vault or an already attached session returns false and leaves the notice
            // unchanged.
            if (vault == null || bingx != null)
                return false;
            try
            {
                BingXCredentialProfile profile;
                if (!vault.TryLoad(out profile))
                    return false;
                var restored = new BingXSession(
                    profile.ApiKey,
                    profile.ApiSecret,
                    profile.Vst,
                    journalDirectory,
                    transport);
                string reason;
                if (!TryAttachBingX(restored, out reason))
                {
                    restored.Dispose();
                    bingxRestoreNotice = reason;
                    return false;
                }
                VerifyBingXProfile(vault);
                Debug.Log(
                    "BingX profile restored from " + vault.StoragePath);
                return true;
            }
            catch (Exception error)
            {
                bingxRestoreNotice =
                    "Saved BingX profile could not be restored: " +
                    error.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Succeeds only when a session is attached and the vault's stored profile matches it. A
        /// failed load or an exception counts as unverified, and the status text is updated in
        /// every case.
        /// </summary>
        internal bool VerifyBingXProfile(BingXCredentialVault vault)
        {
            bool verified = false;
            try
            {
                BingXCredentialProfile profile;
                verified = bingx != null && vault.TryLoad(out profile) &&
                           bingx.MatchesProfile(profile);
            }
            catch (Exception) {}
            BingXProfileStatus = verified
                ? "Saved profile verified. Trading enablement is not saved."
                : "Current connection is NOT saved for restart. Reconnect and save the profile.";
            return verified;
        }

        /// <summary>
        /// Reads the Live snapshot for the attached session's connection. With no session it
        /// returns false, with snapshot null and fresh false.
        /// </summary>
        public bool TryReadBingXAccount(
            out TradingAccountSnapshot snapshot,
            out bool fresh)
        {
            snapshot = null;
            fresh = false;
            return bingx != null &&
                   Accounts.TryRead(
                       new TradingContext(bingx.Connection, TradingMode.Real),
                       20.0,
                       out snapshot,
                       out fresh);
        }

        /// <summary>
        /// Connected requires all of these: a session, its own Connected flag, a current lease, a
        /// readable snapshot, and that snapshot being fresh.
        /// </summary>
        public bool BingXConnected
        {
            get
            {
                bool accountFresh;
                TradingAccountSnapshot snapshot;
                return (bingx != null && bingx.Connected &&
                        Registry.IsCurrent(bingxLease) &&
                        TryReadBingXAccount(out snapshot, out accountFresh)) &&
                       accountFresh;
            }
        }

        /// <summary>
        /// Status precedence: synchronizing comes first. When not connected, an attached session
        /// without a readable snapshot shows "Connection failed", no session shows "Not connected",
        /// and a snapshot that can still be read shows "Account data stale". Only a connected
        /// session reports trading enabled or read only.
        /// </summary>
        public string BingXStatus
        {
            get
            {
                if (BingXRefreshing)
                    return "Synchronizing";
                if (!BingXConnected)
                {
                    TradingAccountSnapshot cached;
                    bool accountFresh;
                    return !TryReadBingXAccount(out cached, out accountFresh)
                        ? BingXAttached ? "Connection failed" : "Not connected"
                        : "Account data stale";
                }
                return BingXTradingEnabled
                    ? "Connected / trading enabled"
                    : "Connected / read only";
            }
        }

        /// <summary>
        /// The session's own notice wins; the restore notice appears only when no session supplies
        /// one.
        /// </summary>
        public string BingXNotice =>
            bingx?.Notice ?? bingxRestoreNotice ?? "BingX is not connected.";

        /// <summary>
        /// Always a Live context; null when no session is attached.
        /// </summary>
        public TradingContext? BingXContext =>
            bingx == null ? default(TradingContext?) :
            new TradingContext(bingx.Connection, TradingMode.Real);

        /// <summary>
        /// Attaches a BingX session: refused while another is attached, while the venue is not
        /// available, or when the registry already holds its account. The session gets a lease,
        /// its execution adapter is registered on that lease, and the caller keeps ownership of a
        /// refused session.
        /// </summary>
        public bool TryAttachBingX(BingXSession session, out string reason)
        {
            reason = null;
            if (session == null) { reason = "No BingX session to attach."; return false; }
            if (bingx != null) { reason = "Disconnect the current BingX account first."; return false; }
            if (!ExchangeDevelopment.CanUse("BINGX")) { reason = ExchangeDevelopment.Refusal("BINGX"); return false; }
            if (!Registry.TryRegister(session.Connection, out var lease))
            { reason = "This BingX account is already connected."; return false; }
            bingx = session;
            bingxLease = lease;
            bingxRestoreNotice = null;
            // The session trades only while the licence allows real trading, up to its order cap.
            var license = GetComponent<LicenseClient>();
            session.Permission = () => license != null && license.CanUseRealTrading;
            session.MaximumNotional = () => license == null || !license.CanUseRealTrading ? 0m
                : license.UnlimitedTrading ? decimal.MaxValue : (decimal)license.MaxOrderNotionalUsd;
            Commands.Register(lease, new BingXExecutionAdapter(session));
            return true;
        }

        /// <summary>
        /// Moves the saved BingX profile between VST and Mainnet: the current session is detached
        /// (refused while it has exposure or work in flight), a session for the other environment
        /// is built from the saved keys, attached, saved and refreshed. Trading stays disabled;
        /// the returned line replaces the connection card's status.
        /// </summary>
        internal async Task<string> ChangeBingXEnvironmentAsync(bool vst, BingXCredentialVault vault,
            string journalDirectory, HttpClient transport)
        {
            string target = vst ? "VST" : "Mainnet";
            if (bingxEnvironmentChangeInFlight) return "An environment change is already running.";
            if (vault == null || !vault.TryLoad(out BingXCredentialProfile profile))
                return "Connect BingX first; no saved profile to switch.";
            if (bingx != null && profile.Vst == vst) return "BingX already uses " + target + ".";
            bingxEnvironmentChangeInFlight = true;
            try
            {
                string reason;
                if (!TryDetachBingX(out reason)) return reason;
                var session = new BingXSession(profile.ApiKey, profile.ApiSecret, vst, journalDirectory, transport);
                if (!TryAttachBingX(session, out reason)) { session.Dispose(); return reason; }
                vault.Save(profile.ApiKey, profile.ApiSecret, vst);
                if (!VerifyBingXProfile(vault)) return "Switched to " + target + "; profile NOT saved.";
            }
            finally { bingxEnvironmentChangeInFlight = false; }
            return await RefreshBingXAsync()
                ? "Switched to " + target + "; trading remains disabled."
                : "Switched to " + target + "; the account read is pending.";
        }

        /// <summary>
        /// Detaching with no session counts as success. Otherwise detaching is refused while a
        /// refresh runs, the session is busy or it still has exposure. The lease leaves the
        /// Registry and the account entry is removed before the session is disposed, and the fields
        /// are reset last.
        /// </summary>
        public bool TryDetachBingX(out string reason)
        {
            reason = null;
            if (bingx == null)
                return true;
            if (bingxRefreshInFlight || bingx.Busy || bingx.HasExposure)
            {
                reason =
                    "Resolve BingX orders, positions or pending operations before disconnecting.";
                return false;
            }
            Registry.TryRemove(bingxLease);
            Accounts.Remove(new TradingContext(bingx.Connection,TradingMode.Real));
            bingx.Dispose();
            bingx = null;
            bingxLease = default(SessionLease);
            return true;
        }

        /// <summary>
        /// Under contract execution, a session whose account reads or execution are natively owned
        /// is refreshed through the contract path instead. Otherwise the refresh is skipped and
        /// returns false if any command, entry, execution, exit, refresh or environment change is
        /// in flight.
        /// </summary>
        public async Task<bool> RefreshBingXAsync()
        {
            if (ContractExecutionEnabled && bingx != null &&
                (bingx.NativeAccountReadsOwned || bingx.NativeExecutionOwnerActive))
                return await RefreshContractAccountObservationAsync(
                    new TradingContext(bingx.Connection, TradingMode.Real));
            if (bingx == null || BingXCommandInFlight ||
                BingXEntryReserved || executionRefreshInFlight ||
                dynamicExitInFlight ||
                bingxRefreshInFlight || bingxEnvironmentChangeInFlight ||
                bingx.Busy)
                return false;
            // Captured before the await, so a result for a replaced session or a stale lease is
            // dropped rather than published.
            BingXSession session = bingx;
            SessionLease lease = bingxLease;
            bingxRefreshInFlight = true;
            try
            {
                bool ok = await session.RefreshAccountSnapshot(
                    "BTC-USDT",Accounts,lease);
                if (!ReferenceEquals(session, bingx) ||
                    !Registry.IsCurrent(lease))
                    return false;
                Registry.TryObserve(lease,new ConnectionObservation(
                    ok,false,session.Armed));
                // A failed refresh invalidates the Live snapshot for this lease; protection sync
                // runs only after a successful one.
                if (!ok)
                    Accounts.Invalidate(lease,new TradingContext(
                        session.Connection,TradingMode.Real));
                if (ok)
                    await SynchronizeBingXProtectionAsync();
                // Each reverification uses a new vault instance.
                VerifyBingXProfile(
                    new BingXCredentialVault());
                // True only when the refresh succeeded and the session still reports Connected.
                return ok && session.Connected;
            }
            catch (Exception)
            {
                // Errors record a default observation and invalidate the snapshot, but only while
                // the lease is still current, so a replaced session's failure cannot touch its
                // successor's state.
                if (Registry.IsCurrent(lease))
                {
                    Registry.TryObserve(lease,new ConnectionObservation());
                    Accounts.Invalidate(lease,new TradingContext(
                        session.Connection,TradingMode.Real));
                }
                return false;
            }
            finally
            {
                bingxRefreshInFlight = false;
                // Every attempt, success or failure, schedules the next refresh 15 seconds later.
                nextBingxRefresh = Time.realtimeSinceStartupAsDouble + 15.0;
            }
        }

        /// <summary>
        /// Started from Update without awaiting. It prepares entry configuration for the selected
        /// chart's symbol only when a connected, fresh, idle session accepts the tab's instrument
        /// and the tab is unbound or bound to that same context.
        /// </summary>
        private async Task WarmSelectedEntryAsync()
        {
            var market = GetComponent<MarketSimulator>();
            if (market?.HasActiveSymbol!=true || bingx==null || !bingx.Connected ||
                !bingx.AccountFresh || bingx.Pending!=null || bingx.Busy ||
                BingXCommandInFlight || BingXEntryReserved || BingXRefreshing ||
                executionRefreshInFlight || dynamicExitInFlight ||
                entryWarmInFlight) return;
            var contextTab=market.GetTabContext(market.SelectedSymbolIndex);
            if(contextTab==null || !BingXContext.HasValue ||
               !BingXContext.Value.Accepts(contextTab.Instrument) ||
               (contextTab.Trading.HasValue &&
                !contextTab.Trading.Value.Equals(BingXContext.Value))) return;
            // Throttled to one attempt per 5 seconds, counted from the end of the previous
            // attempt.
            if(Time.realtimeSinceStartupAsDouble<nextEntryWarm) return;
            var session=bingx;entryWarmInFlight=true;
            var sim=GetComponent<TradeStateSimulator>();
            // The readiness warning is computed both before and after warming, from the
            // simulator's default margin and leverage. It falls back to 0 and 1 when no simulator
            // component is present.
            BingXMarketWarningInstrument=contextTab.Instrument;
            BingXMarketReadinessWarning=session.MarketReadinessWarning(
                contextTab.Instrument.Symbol,
                (decimal)(sim?.defaultOrderMarginUsd ?? 0f),
                sim?.defaultLeverage ?? 1);
            try
            {
                await session.WarmEntryConfiguration(
                    contextTab.Instrument.Symbol);
                // The post-warm warning is written only if the session and its lease are still
                // current.
                if(ReferenceEquals(session,bingx) &&
                   Registry.IsCurrent(bingxLease))
                {
                    var warmedSim=GetComponent<TradeStateSimulator>();
                    BingXMarketWarningInstrument=contextTab.Instrument;
                    BingXMarketReadinessWarning=session.MarketReadinessWarning(
                        contextTab.Instrument.Symbol,
                        (decimal)(warmedSim?.defaultOrderMarginUsd ?? 0f),
                        warmedSim?.defaultLeverage ?? 1);
                }
            }
            catch(Exception) {}
            finally
            {
                // Exceptions are swallowed; the flag is cleared and the next attempt is delayed in
                // every case.
                entryWarmInFlight=false;
                nextEntryWarm=Time.realtimeSinceStartupAsDouble+5.0;
            }
        }

        private void Update()
        {
            // Contract execution replaces the whole legacy tick.
            if (ContractExecutionEnabled)
            {
                TickContractExecution();
                return;
            }
            // Private state is pumped only while no command or refresh is using the session, and
            // any new snapshot is published under the current lease.
            if (bingx != null && !bingx.Busy && !BingXCommandInFlight &&
                !bingxRefreshInFlight &&
                Registry.IsCurrent(bingxLease) && bingx.PumpPrivateState())
                Accounts.Publish(bingxLease,bingx.AccountSnapshot);
            // WarmSelectedEntryAsync and RefreshBingXAsync each check their own in-flight flags,
            // so starting them every frame does not overlap runs.
            _ = WarmSelectedEntryAsync();
            PollBingXExecutions();
            PublishBingXHistory();
            // Refreshes run when due, or up to 10 seconds early when reconciliation is requested.
            // For example, a refresh that ends at t=100 schedules t=115, but a reconciliation
            // request allows the next one from t=105.
            if (bingx != null && !bingxRefreshInFlight && !bingxEnvironmentChangeInFlight &&
                (Time.realtimeSinceStartupAsDouble >= nextBingxRefresh ||
                 ((bingx.PrivateReconciliationNeeded ||
                   bingx.MarketReconciliationRequested) &&
                  Time.realtimeSinceStartupAsDouble >=
                      nextBingxRefresh - 10.0)))
                _ = RefreshBingXAsync();
            _ = PollBingXDynamicExitsAsync();
        }

        private void OnDestroy()
        {
            // The read-only handle is released in both execution modes.
            personalBingXReadOnly?.Dispose();
            personalBingXReadOnly = null;
            if (ContractExecutionEnabled)
            {
                // Contract shutdown is started without awaiting, and the legacy session is
                // released only after it finishes.
                _ = ShutdownContractRuntimeAndLegacySessionAsync();
                return;
            }
            if (bingx == null)
                return;
            // In legacy mode the lease is removed before disposal, and the fields are then reset.
            Registry.TryRemove(bingxLease);
            bingx.Dispose();
            bingx = null;
            bingxLease = default(SessionLease);
        }

        private async Task ShutdownContractRuntimeAndLegacySessionAsync()
        {
            // Contract shutdown is awaited first, so the legacy session outlives it; the null
            // check covers a session that is already released.
            await ShutdownContractExecutionAsync();
            if (bingx == null)
                return;
            Registry.TryRemove(bingxLease);
            bingx.Dispose();
            bingx = null;
            bingxLease = default(SessionLease);
        }

        /// <summary>
        /// Holds one prepared entry: the preview with its tab, binding revision, captured command,
        /// lease and creation time, plus optional stop, preset and chase settings.
        /// </summary>
        private sealed class PreparedTabEntry
        {
            public BingXEntryPreview Preview;
            public ChartTabContext Tab;
            public long BindingRevision;
            public CapturedTradingCommand Captured;
            public SessionLease Lease;
            public double Created;
            public SmartStopLossPlan SmartStop;
            public DynamicExitSettings EntryPreset;
            public ChaseSettings ChaseSettings;
            public decimal ChaseCeiling;
        }

        /// <summary>
        /// Decision table: no override follows the build, and "1" always selects contract. "0"
        /// selects legacy only in a legacy build, and anything else throws. For example, "0" in a
        /// contract build throws the rollback message, so the environment can never switch a
        /// contract build back to legacy.
        /// </summary>
        internal static bool ResolveContractExecutionMode(
            string environmentOverride,
            bool buildContract)
        {
            if (string.IsNullOrWhiteSpace(environmentOverride))
                return buildContract;
            if (environmentOverride == "1")
                return true;
            if (environmentOverride == "0" && !buildContract)
                return false;
            throw new InvalidOperationException(
                buildContract
                    ? "Contract build cannot fall back to legacy execution. Use a reviewed rollback build."
                    : "Invalid LYNX_CONTRACT_EXECUTION override; expected 0 or 1.");
        }

        /// <summary>
        /// Only "contract" or "legacy" after trimming is accepted. Null or any other text throws
        /// InvalidDataException, which then surfaces through contractBuildMode.
        /// </summary>
        internal static bool ParseExecutionBuildMode(string mode)
        {
            string trimmed = mode?.Trim();
            if (trimmed == "contract") return true;
            if (trimmed == "legacy") return false;
            throw new InvalidDataException(
                "Invalid execution runtime mode in build artifact.");
        }

        /// <summary>
        /// Re-evaluated on every access: the environment variable is read each time, while the
        /// build mode comes from the cached Lazy. An invalid override therefore throws in every
        /// caller, Update included.
        /// </summary>
        internal static bool ContractExecutionEnabled =>
            ResolveContractExecutionMode(
                Environment.GetEnvironmentVariable("LYNX_CONTRACT_EXECUTION"),
                contractBuildMode.Value);

        /// <summary>
        /// Stores a dynamic exit's state together with the tab and the revision it was recorded
        /// with.
        /// </summary>
        private sealed class DynamicExitBinding
        {
            internal ChartTabContext Tab;
            internal long Revision;
            internal DynamicExitStrategy State;
        }

        /// <summary>
        /// Ties an entry preset row to its session, tab and revision.
        /// </summary>
        private sealed class EntryPresetBinding
        {
            internal BingXSession Session;
            internal BingXSession.EntryPreset Row;
            internal ChartTabContext Tab;
            internal long Revision;
        }

        /// <summary>
        /// Per-venue paper state. Frames gets a new GUID in "N" format, 32 hex digits with no
        /// hyphens, so every runtime's frame source has a distinct id.
        /// </summary>
        private sealed class PaperRuntime
        {
            public TerminalPaperExecutionOwner Owner;
            public Lynx.Trading.Contracts.IExecutionClock Clock;
            public FilePaperLedgerStore Ledger;
            public long AccountRevision;
            public double AccountObservedAt;
            public readonly ContractStrategyMarketSource Quotes =
                new ContractStrategyMarketSource();
            public readonly PaperMarketFrameSource Frames =
                new PaperMarketFrameSource(Guid.NewGuid().ToString("N"));
            public readonly HashSet<InstrumentKey> Rebound =
                new HashSet<InstrumentKey>();
            public readonly Dictionary<InstrumentKey,IDisposable> Demand =
                new Dictionary<InstrumentKey,IDisposable>();
        }

        /// <summary>
        /// Guards a full close. The lane must still accept the instrument and hold session
        /// permission, and paper lanes stop there. Live lanes also need a registered, unrevoked,
        /// current owner bound to this exact lane and generation. A Bybit warm service is asked for
        /// a fresh position observation, and NextRefresh is then set to 0.
        /// </summary>
        internal void RequireFullClosePositionObservation(
            TerminalExecutionLane lane,
            InstrumentKey instrument)
        {
            if (!lane.Context.Accepts(instrument) ||
                !lane.HasCurrentSessionPermission)
                throw new InvalidOperationException(
                    "Original closing authorization changed.");
            if (lane.Context.Mode == TradingMode.Emulation) return;
            if (!contractOwners.TryGetValue(lane.Context, out var owner) ||
                owner.Revoked || !owner.Current() || owner.Lane != lane ||
                owner.Generation != lane.Generation)
                throw new InvalidOperationException(
                    "Original native closing owner changed.");
            var bybit = owner.Warm as BybitWarmService;
            if (bybit != null)
                bybit.RequireFreshPositionObservation(
                    lane.Context,
                    lane.Generation,
                    instrument);
            owner.NextRefresh = 0;
        }

        /// <summary>
        /// Per-context native execution state: identity and permission counters, long-valued
        /// timers, in-flight tasks, socket hooks and deal-evidence bookkeeping. Revoked and
        /// ReadinessReason are volatile, so reads on any thread see the latest write.
        /// </summary>
        private sealed class ContractOwner
        {
            public TradingContext Context;
            public long Generation;
            public long PermissionRevision;
            public long NextRefresh;
            public long NextInventory;
            public long ReadinessRetryFloor;
            public Func<bool> Current;
            public Func<bool> Armed;
            public Func<bool> SocketReady;
            public HttpClient Http;
            public NativeWarmService Warm;
            public NativeAdapterBase Adapter;
            public TerminalExecutionLane RetainedLane;
            public bool RetryAllowed;
            public TerminalExecutionLane Lane;
            public IDisposable Socket;
            public Func<
                System.Threading.CancellationToken,Task> ConnectSocket;
            public Func<Task> DrainSocket;
            public Task Starting;
            public Task Refresh;
            public Task InventoryRefresh;
            public Task Draining;
            public NativeAccountReadOwner ReadOwner;
            public ManagedNativeOwnerLease ManagedLease;
            public bool PinnedReadonlyRecovery;
            public string PinnedRecoveryFailure;
            public bool RetainExclusiveRead;
            public Task ReadStarting;
            public Task AccountRefresh;
            public long NextAccountRefresh;
            public Task StrategyStep;
            public INativeDealEvidenceSource DealSource;
            public Task DealRefresh;
            public long NextDealRefresh;
            public int DealCursor;
            public Action<ProtectionObservationInventory> DealProtectionReceived;
            public readonly Dictionary<string, ContractDealCycle> DealCycles =
                new Dictionary<string, ContractDealCycle>();
            public readonly Dictionary<string, string> DealProtectionCycles =
                new Dictionary<string, string>();
            public readonly HashSet<OrderKey> CompletedDealEntries =
                new HashSet<OrderKey>();
            public readonly Dictionary<OrderKey,DateTimeOffset> DealAnchors =
                new Dictionary<OrderKey,DateTimeOffset>();
            public readonly object DealGate = new object();
            public readonly Dictionary<string, ProtectionObservation>
                DealProtectionHistory =
                    new Dictionary<string, ProtectionObservation>();
            public readonly ContractStrategyMarketSource StrategyMarket =
                new ContractStrategyMarketSource();
            public readonly
                Dictionary<InstrumentKey, IDisposable> StrategyDemand =
                    new Dictionary<InstrumentKey, IDisposable>();
            public long NextStrategyStep;
            public long NextStrategyRead;
            public int StrategyCursor;
            public volatile bool Revoked;
            public bool Recovered;
            public bool StartupAdmissionReady;
            public CancellationTokenSource Stop =
                new CancellationTokenSource();
            /// <summary>
            /// The trace buffer and the retry policy both run on the shared static clock.
            /// </summary>
            public ExecutionTraceBuffer Trace =
                new ExecutionTraceBuffer(contractClock, 4096);
            public string Reason = "Native execution owner starting.";
            public InstrumentKey[] Instruments =
                Array.Empty<InstrumentKey>();
            public NativeLifecycleRetry Retry =
                new NativeLifecycleRetry(
                    contractClock, 8, 1000, 30000, 60000);
            public string DiagnosticPath;
            public volatile string ReadinessReason;
            public Action<string> ReadinessDiagnostic;
            public Action<
                TradingContext,
                long,
                InstrumentKey?,
                NativeReadinessDirty> ReadinessDirtied;
            public Action NativeRecoveryNeeded;
        }

        /// <summary>
        /// A subclass lets admission failures be caught apart from other InvalidOperationException
        /// errors while still matching that base type.
        /// </summary>
        private sealed class ManagedOwnerAdmissionException
            : InvalidOperationException
        {
            public ManagedOwnerAdmissionException(
                string reason,Exception inner=null)
                : base(reason,inner) {}
        }

        /// <summary>
        /// Tracks one deal cycle for a position. ProtectionCloses uses ordinal comparison, so keys
        /// that differ only in case stay separate.
        /// </summary>
        private sealed class ContractDealCycle
        {
            internal PositionKey Target;
            internal string Key;
            internal DateTimeOffset QueryAnchor;
            internal long Revision;
            internal NativeDealCapture Capture;
            internal bool Finished;
            internal bool Reconstructed;
            internal bool ExposureEnded;
            internal DateTimeOffset? QueryEnd;
            internal string Binding;
            internal TradingPositionMode Mode;
            internal NativeDealEvidence AdmittedEvidence;
            internal readonly HashSet<OrderKey> EntryIds =
                new HashSet<OrderKey>();
            internal readonly Dictionary<string, decimal> ProtectionCloses =
                new Dictionary<string, decimal>(StringComparer.Ordinal);
        }

        /// <summary>
        /// UtcNow is wall-clock time and can jump. MonotonicMilliseconds comes from a Stopwatch
        /// started at construction and only increases, so it suits interval measurement.
        /// </summary>
        private sealed class ContractClock : IExecutionClock
        {
            private readonly System.Diagnostics.Stopwatch elapsed =
                System.Diagnostics.Stopwatch.StartNew();
            public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
            public long MonotonicMilliseconds => elapsed.ElapsedMilliseconds;
        }
    }
}
