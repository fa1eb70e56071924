/*
 * Prepares, checks and sends a cancel of every open order for the account shown on a chart tab. It
 * also builds the per-tab account views (balance, positions, working orders, take and stop levels)
 * from native contract owners, passive position observations and the paper simulator. A cancel is
 * two steps: prepare records the plan with the tab, trading revision, session lease and clock
 * time, and submit proceeds only while all of those still match and the plan is under 30 seconds
 * old. The projection methods are static and cross-check context, generation, revision and
 * deadline on every input, dropping stale data instead of showing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lynx.ChartData.Canonical;
using Lynx.ChartData.Contracts;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;
using Lynx.TradingAdapters.Bybit;
using Lynx.TradingAdapters.BingX;
using Lynx.TradingAdapters.Native;
using TickTerminalBench.BingX;
using UnityEngine;

namespace TickTerminalBench
{
    [DisallowMultipleComponent]
    public sealed partial class TerminalExchangeSessions : MonoBehaviour
    {
        private TradingAccountStore accounts;
        private TabAccountView displayedAccount;

        private BingXSession bingx;
        private SessionLease bingxLease;
        private MarketSimulator paperMarket;
        private BingXSession personalBingXReadOnly;
        private bool bingxRefreshInFlight;
        private double nextBingxRefresh;
        private string bingxRestoreNotice;
        private bool bingxEnvironmentChangeInFlight;
        private double nextEntryWarm;
        private bool entryWarmInFlight;
        /// <summary>
        /// State captured by PrepareAccountCancel and compared by CanSubmitAccountCancel; there is
        /// only one prepared plan at a time, so a newer prepare replaces the older one.
        /// </summary>
        private AccountCancelPlan preparedAccountCancel;
        private ChartTabContext accountCancelTab;
        private SessionLease accountCancelLease;
        private long accountCancelBinding;
        private double accountCancelCreated;
        private bool accountCancelHotkeyInFlight;
        private ChartTabContext chaseTab;
        private long chaseBinding;
        private BingXSession chaseSession;
        private double nextChasePoll;
        private bool chaseQuitInFlight;
        private PreparedTabEntry preparedEntry;
        private bool singleCommandInFlight;
        private bool batchInFlight;
        private bool entryPreparationInFlight;
        private bool accountResolutionInFlight;
        private long bingxPermissionRevision;
        private long contractGeneration;
        private bool contractShutdown;
        private volatile bool contractEntitlementObserved;
        private bool dynamicExitInFlight;
        private double nextDynamicExitStep;
        private int dynamicExitCursor;
        private double nextDynamicExitPoll;
        private double nextEntryPresetPoll;
        private int entryPresetCursor;
        private bool executionRefreshInFlight;
        private double nextExecutionRefresh;
        private IReadOnlyList<ClosedAccountPosition> importedHistory;
        private LimitOrderPresentation limitPlacement;
        private LimitOrderPresentation acceptedLimit;
        private LimitOrderPresentation limitMove;
        private SessionLease limitMoveLease;
        private PaperAccountSettings paperSettings;
        private string paperSessionId;
        private bool paperRestored;
        private bool dragCommitInFlight;
        private PreparedTabSizing preparedSizing;
        internal ContractStartupDependencies StartupDependencies;
        private TradingCommandRouter commands;

        /// <summary>
        /// Picks one of three routes in order: the contract route when the tab's contracts are
        /// owned and current, the paper route for a restored Bybit paper session, and otherwise the
        /// personal BingX route. accountCancelHotkeyInFlight stops a second hotkey press from
        /// starting a parallel cancel; that press gets a Blocked result, and the flag is cleared in
        /// the finally block.
        /// </summary>
        internal async Task<TradingCommandResult> CancelAccountFromHotkeyAsync(ChartTabContext tab)
        {
            if (tab == null || accountCancelHotkeyInFlight) return Blocked("No chart tab is active.");
            accountCancelHotkeyInFlight = true;
            try
            {
                AccountCancelPlan plan;
                // The contract route reads its plan back from preparedAccountCancel after
                // preparing, so it must pass the same freshness check as a BingX plan before it is
                // executed.
                if (tab.Trading != null && TabContractsOwned(tab) && contractOwners[tab.Trading.Value].Current())
                {
                    PrepareContractAccountCancel(tab);
                    plan = preparedAccountCancel;
                    if (!CanSubmitAccountCancel(tab, plan))
                        return Blocked("Contract account-cancel authority is unavailable.");
                    return await ExecuteContractAccountCancelAsync(tab, plan);
                }
                // Paper accounts are checked for a fresh scope and then always answered with
                // ValidationRejected, so a paper cancel never sends anything.
                if (tab.Instrument.Venue.Exchange == "BYBIT" && paperRestored && HasPaperSession)
                {
                    var readPaperRuntime = default(PaperRuntime);
                    if (!paperOwners.TryGetValue(tab.Instrument.Venue, out readPaperRuntime))
                        return Blocked("The saved chart account is unavailable.");
                    PrepareAccountCancelForContext(tab, ReadPaperAccount(readPaperRuntime));
                    plan = preparedAccountCancel;
                    if (!CanSubmitAccountCancel(tab, plan)) return Blocked("Paper account-cancel scope is stale.");
                    return TradingCommandResult.ValidationRejected(plan.Intent, "Paper cancel is disabled; open and manage trades are synthetic.");
                }
                // PrepareAccountCancel throws InvalidOperationException when the account is not
                // fresh or BingX is busy; the catch below turns that into a Blocked result instead
                // of a fault.
                PrepareAccountCancel(tab);
                plan = preparedAccountCancel;
                if (!CanSubmitAccountCancel(tab, plan))
                    return Blocked("Open the personal BingX session for the displayed account before canceling.");
                return await SubmitAccountCancelAsync(tab, plan);
            }
            catch (InvalidOperationException error) { return Blocked(error.Message); }
            finally { accountCancelHotkeyInFlight = false; }
        }

        /// <summary>
        /// Throws unless BingX trading is enabled and idle, no training session or update install
        /// is active, and the tab's account is fresh and belongs to the current BingX context.
        /// Hedge or one-way mode comes from the live session, so the plan matches the session's
        /// current position mode.
        /// </summary>
        public AccountCancelPlan PrepareAccountCancel(ChartTabContext tab)
        {
            if (!BingXTradingEnabled || BingXCommandInFlight || BingXRefreshing || bingx.Busy
                || TrainingSession.Enabled || TerminalUpdateManager.InstallationRequested
                || !TryReadTabAccount(tab, out var money, out var fresh)
                || !fresh || !money.Snapshot.Context.Equals(BingXContext.Value))
                throw new InvalidOperationException("Enable a fresh original account before checking cancel scope.");
            var plan = new AccountCancelPlan(money.Snapshot, tab.Instrument, bingx.Hedge ? TradingPositionMode.Hedge : TradingPositionMode.OneWay);
            // These captured values are what CanSubmitAccountCancel compares against later; moving
            // the tab to another account or renewing the lease makes the plan unusable.
            preparedAccountCancel = plan;
            accountCancelTab = tab;
            accountCancelBinding = tab.TradingRevision;
            accountCancelLease = bingxLease;
            accountCancelCreated = CommandClock();
            return plan;
        }
        public bool CanSubmitAccountCancel(ChartTabContext tab, AccountCancelPlan plan)
        {
            // True only for the exact plan object last prepared, on the same tab at the same
            // trading revision, with a current lease and no busy or blocking state. Time window
            // example: a plan created at 100.0 passes at 129.9, fails at 130.1, and also fails if
            // the clock reads below 100.0.
            return plan != null && ReferenceEquals(plan, preparedAccountCancel) &&
                   ReferenceEquals(tab, accountCancelTab) && tab.TradingRevision == accountCancelBinding &&
                   tab.Trading.HasValue && tab.Trading.Value.Equals(plan.Context) &&
                   Registry.IsCurrent(accountCancelLease) &&
                   CommandClock() >= accountCancelCreated && CommandClock() - accountCancelCreated <= 30.0 &&
                   BingXTradingEnabled && !BingXCommandInFlight && !BingXRefreshing && !bingx.Busy && !TrainingSession.Enabled &&
                    !TerminalUpdateManager.InstallationRequested;
        }
        public Task<TradingCommandResult> SubmitAccountCancelAsync(ChartTabContext tab, AccountCancelPlan plan)
        {
            // The check is repeated here because time may have passed since the caller's own
            // check.
            if (!CanSubmitAccountCancel(tab, plan))
                throw new InvalidOperationException("Check the original account cancel scope again.");
            // Clearing the prepared plan before execution makes it single-use, because a second
            // submit fails the ReferenceEquals test. The prepared entry is dropped as well, so no
            // stale entry survives a cancel.
            preparedAccountCancel = null;
            preparedEntry = null;
            return ExecuteAccountCancelAsync(tab, plan);
        }
        /// <summary>
        /// Processes the plan's per-symbol batches in order and reapplies the session's account
        /// snapshot after each one. It stops at the first batch that does not succeed, so later
        /// symbols are not attempted. batchInFlight stays set for the whole run.
        /// </summary>
        private async Task<TradingCommandResult> ExecuteAccountCancelAsync(ChartTabContext tab, AccountCancelPlan plan)
        {
            var session = bingx; var lease = bingxLease; var binding = tab.TradingRevision; // AUTHORITY_CLOSURE: hotkey/API scope captured once; no ambient repeat.
            var mode = session.Hedge ? TradingPositionMode.Hedge : TradingPositionMode.OneWay;
            // One set per batch, handed to ExecuteAllOrdersAsync so each batch has its own
            // progress record.
            var progress = plan.Plans.ToDictionary(p => p, _ => new HashSet<string>());
            int completed = 0; batchInFlight = true;
            var intent = new OrderKey(plan.Context, plan.Plans[0].Scope.Instrument, plan.Id);
            // Each phase is appended to the session's batch journal; a final phase also becomes
            // the last BingX command result.
            void Progress(string phase, bool final) => BingX.BingXBatchJournal.Append(session.BatchJournalPath, new BingX.BingXBatchJournal.Record
            {
                Version = 2, Mode = mode, BatchId = plan.Id, Account = plan.Context.Connection.ProfileId,
                Instrument = plan.Label, Digest = string.Join(",", plan.Plans.Select(p => p.Digest)), State = phase,
                Revision = binding, Terminal = final, Closed = Array.Empty<string>(),
                Cancelled = progress.Values.SelectMany(ids => ids).ToArray()
            });
            TradingCommandResult Finish(TradingCommandOutcome outcome, string message)
            {
                var result = new TradingCommandResult(intent, outcome, message);
                LastBingXCommandResult = result;
                Progress(outcome + ": " + message, true);
                return result;
            }
            try
            {
                Progress("Planned account scope", false);
                ApplyBingXAccount(session.AccountSnapshot);
                foreach (var batch in plan.Plans)
                {
                    if (batch.Orders.Count > 0)
                    {
                        Progress("Dispatching symbol " + batch.Scope.Instrument.Symbol, false);
                        var submitted = await ExecuteTabBatchAsync(tab, batch, a => ApplyBingXAccount(a), progress[batch], false);
                        if (submitted.Outcome != TradingCommandOutcome.Confirmed) return Finish(submitted.Outcome, submitted.Message);
                    }
                    // Symbols with no orders still count as completed and still trigger a snapshot
                    // refresh.
                    ApplyBingXAccount(session.AccountSnapshot); completed++;
                    Progress("Symbol reconciled " + batch.Scope.Instrument.Symbol, false);
                }
                return Finish(TradingCommandOutcome.Confirmed, "Fixed scope reconciled; positions were not closed. Other symbols were not targeted.");
            }
            catch (Exception error)
            {
                // If the session still holds a pending request when the error occurs, the exchange
                // outcome cannot be known, so the result is reported as Unknown rather than
                // Rejected.
                var outcome = session.Pending != null ? TradingCommandOutcome.Unknown : TradingCommandOutcome.Rejected;
                // The inner try covers a failure of the progress journal itself; in that case a
                // fallback Unknown result is built and stored in LastBingXCommandResult directly.
                try { return Finish(outcome, error is InvalidOperationException ? error.Message : "Account cancel stopped; inspect durable progress. No automatic resume."); }
                catch (Exception) { var result = new TradingCommandResult(intent, TradingCommandOutcome.Unknown, "Account cancel journal unavailable; no automatic resume."); LastBingXCommandResult = result; return result; }
            }
            finally { session.BatchBeforeSend = null; batchInFlight = false; }
        }
        /// <summary>
        /// Publishes a BingX account snapshot for the current BingX lease; a replaced lease or no
        /// snapshot publishes nothing.
        /// </summary>
        private void ApplyBingXAccount(TradingAccountSnapshot snapshot)
        {
            if (snapshot != null && bingx != null && Registry.IsCurrent(bingxLease)) Accounts.Publish(bingxLease, snapshot);
        }

        /// <summary>A refusal before anything was planned or sent; it names no intent.</summary>
        private static TradingCommandResult Blocked(string message) =>
            new TradingCommandResult(default, TradingCommandOutcome.Rejected, message);

        /// <summary>True when a contract owner holds the tab's bound account.</summary>
        private bool TabContractsOwned(ChartTabContext tab) =>
            tab.Trading.HasValue && contractOwners.ContainsKey(tab.Trading.Value);

        /// <summary>
        /// Captures the account-cancel plan of a contract-owned tab from its own fresh account
        /// view, in the position mode the owner observes for the tab's instrument.
        /// </summary>
        private void PrepareContractAccountCancel(ChartTabContext tab)
        {
            var owner = contractOwners[tab.Trading.Value];
            PrepareAccountCancelForContext(tab, ReadNativeAccount(owner),
                owner.Warm?.ObservedPositionMode(tab.Instrument) ?? TradingPositionMode.OneWay);
        }

        /// <summary>
        /// Captures a plan as PrepareAccountCancel does, from the tab's fresh account view on the
        /// given account. A missing, stale or foreign account, or one the plan refuses (such as a
        /// synthetic one), throws InvalidOperationException.
        /// </summary>
        private void PrepareAccountCancelForContext(ChartTabContext tab, ContractAccountView account,
            TradingPositionMode mode = TradingPositionMode.OneWay)
        {
            if (account == null || !tab.Trading.HasValue || !account.Context.Equals(tab.Trading.Value) ||
                !TryReadTabAccount(tab, out var view, out var fresh) || !fresh || !view.Snapshot.Context.Equals(account.Context))
                throw new InvalidOperationException("Enable a fresh original account before checking cancel scope.");
            AccountCancelPlan plan;
            try { plan = new AccountCancelPlan(view.Snapshot, tab.Instrument, mode); }
            catch (ArgumentException error) { throw new InvalidOperationException(error.Message); }
            preparedAccountCancel = plan;
            accountCancelTab = tab;
            accountCancelBinding = tab.TradingRevision;
            accountCancelLease = bingxLease;
            accountCancelCreated = CommandClock();
        }

        /// <summary>
        /// Cancels the plan's orders through the owner's execution lane, one at a time, and stops
        /// at the first order the lane no longer holds or whose cancel is not accepted.
        /// </summary>
        private async Task<TradingCommandResult> ExecuteContractAccountCancelAsync(ChartTabContext tab, AccountCancelPlan plan)
        {
            preparedAccountCancel = null;
            var lane = contractOwners.TryGetValue(plan.Context, out var owner) ? owner.Lane : null;
            if (lane == null) return TradingCommandResult.ValidationRejected(plan.Intent, "The original execution lane is not running.");
            int sent = 0;
            foreach (var order in plan.Plans.SelectMany(batch => batch.Orders))
            {
                var target = lane.Snapshot().Orders.FirstOrDefault(view =>
                    view.Target.Instrument.Equals(order.Instrument) &&
                    ((order.ExchangeId != null && view.Observation?.NativeOrderId == order.ExchangeId) ||
                     (order.ClientId != null && view.NativeClientOrderId == order.ClientId)));
                if (target == null)
                    return new TradingCommandResult(plan.Intent, sent == 0 ? TradingCommandOutcome.Rejected : TradingCommandOutcome.Unknown,
                        "Order " + (order.ExchangeId ?? order.ClientId) + " is not held by the execution lane; review the account.");
                var cancel = lane.PrepareCancel(plan.Context, order.Instrument, Guid.NewGuid().ToString("N"), target,
                    3000L, target.Origin == ExecutionOrderOrigin.ExternalObserved ? target.Role : default(ObservedOrderRole?));
                if (!cancel.Prepared)
                    return new TradingCommandResult(plan.Intent, sent == 0 ? TradingCommandOutcome.Rejected : TradingCommandOutcome.Unknown, cancel.Reason);
                var receipt = await lane.SubmitAsync(cancel.Command, owner.Stop.Token);
                sent++;
                if (receipt.Status != ReceiptStatus.Accepted)
                    return new TradingCommandResult(plan.Intent, receipt.Status == ReceiptStatus.Rejected || receipt.Status == ReceiptStatus.NotSent
                        ? TradingCommandOutcome.Rejected : TradingCommandOutcome.Unknown, receipt.Reason ?? receipt.Status.ToString());
            }
            return new TradingCommandResult(plan.Intent, TradingCommandOutcome.Confirmed,
                sent + " cancellation(s) accepted for " + plan.Label + "; positions were not closed.");
        }

        /// <summary>
        /// Returns null unless a paper runtime exists for the tab's venue and its owner's context
        /// equals the tab's trading context, so a tab never shows another account's paper ledger.
        /// </summary>
        internal ContractAccountView GetPaperAccountView(ChartTabContext tab)
        {
            var runtime = default(PaperRuntime);
            if (tab == null || !tab.Trading.HasValue || !paperOwners.TryGetValue(tab.Instrument.Venue, out runtime) || !runtime.Owner.Context.Equals(tab.Trading.Value))
                return null;
            return ReadPaperAccount(runtime);
        }
        private ContractAccountView ReadPaperAccount(PaperRuntime runtime)
        {
            // Passing !contractShutdown marks the view as not truthful once contracts are shutting
            // down.
            return CapturePaperAccount(runtime.Owner, runtime.Clock.MonotonicMilliseconds, !contractShutdown);
        }
        /// <summary>
        /// Uses the first instrument that has a non-null account snapshot, and rejects it if its
        /// context or generation differs from the owner's. The observed time is set 5000 ms before
        /// the snapshot deadline; for a deadline of 20000 that gives 15000. Margin readiness also
        /// depends on the owner having a current valuation.
        /// </summary>
        internal static ContractAccountView CapturePaperAccount(
            TerminalPaperExecutionOwner owner, long now, bool current)
        {
            var snapshot = owner.Instruments.Select(owner.GetAccount)
                .FirstOrDefault(a => a != null);
            if (snapshot == null || !snapshot.Context.Equals(owner.Context) ||
                snapshot.Generation != owner.Generation) return null;
            return new ContractAccountView(snapshot.Context, snapshot.Generation,
                snapshot.Revision, snapshot.DeadlineMilliseconds - 5000, snapshot.DeadlineMilliseconds,
                now, "USDT", "paper-ledger", snapshot.Balance, snapshot.Equity, snapshot.AvailableMargin,
                snapshot.TruthAvailable && current, snapshot.MarginReady && owner.HasCurrentValuation, null);
        }
        /// <summary>
        /// Returns null unless the owner is live on every count: not revoked, contracts not shut
        /// down, Current reports true, the read lease is current, a warm source exists, and that
        /// source has an observation for this exact context and generation.
        /// </summary>
        private ContractAccountView ReadNativeAccount(ContractOwner owner)
        {
            var native = default(NativeAccountObservation);
            if (owner.Revoked || contractShutdown || owner.Current?.Invoke() != true
                || owner.ReadOwner?.Lease.IsCurrent != true || owner.Warm == null
                || !owner.Warm.TryGetAccountObservation(owner.Context, owner.Generation, out native))
                return null;
            return new ContractAccountView(native.Context, native.Generation, native.Revision,
                native.ObservedMilliseconds, native.DeadlineMilliseconds, contractClock.MonotonicMilliseconds,
                native.Asset, native.Source, native.Wallet, native.Equity, native.AvailableMargin, true,
                true, native.AvailableMarginAsset);
        }
        internal ContractAccountView ReadContractAccountMoney(Lynx.Trading.TradingContext context)
        {
            var owner = default(ContractOwner);
            return contractOwners.TryGetValue(context, out owner) ? ReadNativeAccount(owner)
                : null;
        }
        /// <summary>
        /// Reports the owner's Reason when it has one, a connected message when it has none, and a
        /// starting message when no owner exists for the context yet.
        /// </summary>
        internal string ContractAccountObservationStatus(Lynx.Trading.TradingContext context)
        {
            var owner = default(ContractOwner);
            return contractOwners.TryGetValue(context, out owner)
                ? owner.Reason ?? "Connected · account observation"
                : "Account observation starting";
        }
        /// <summary>
        /// The Bybit identity is included only when credentials are present and the client owns
        /// that live or testnet context at its current execution generation. The BingX context is
        /// added whenever it is set. Every contract owner's native view is passed in, including
        /// null ones from owners that fail ReadNativeAccount.
        /// </summary>
        internal string ContractPortfolioBalanceText(bool equity, bool compact)
        {
            var identities = new List<TradingContext>();
            var bybit = GetComponent<BybitPrivateClient>();
            if (bybit != null && bybit.HasCredentials)
            {
                var bybitContext = new TradingContext(new ConnectionId(new VenueKey("BYBIT",
                    bybit.UseTestnet ? ExchangeEnvironment.Testnet : ExchangeEnvironment.Mainnet),
                    bybit.AccountingAccountId), TradingMode.Real);
                if (bybit.OwnsExecutionContext(bybitContext, bybit.ExecutionGeneration))
                    identities.Add(bybitContext);
            }
            if (BingXContext.HasValue) identities.Add(BingXContext.Value);
            return ContractAccountView.Portfolio(identities,
                contractOwners.Values.Select(ReadNativeAccount), TradingMode.Real,
                ExchangeEnvironment.Mainnet, "USDT", equity, compact);
        }
        /// <summary>
        /// Paper tabs are delegated to the paper reader. Live tabs need a current, unrevoked owner
        /// with a warm source. Owners without an execution lane get the passive projection; owners
        /// with a lane also need a ready socket. fresh mirrors whether a view was built.
        /// </summary>
        private bool TryReadContractTabAccount(ChartTabContext tab,
            out TabAccountView view, out bool fresh)
        {
            view = null; fresh = false;
            if (tab == null || !tab.Trading.HasValue || contractShutdown) return false;
            if (tab.Trading.Value.Mode == TradingMode.Emulation)
                return TryReadPaperTabAccount(tab, out view, out fresh);
            var owner = default(ContractOwner);
            if (!contractOwners.TryGetValue(tab.Trading.Value, out owner) || owner.Revoked ||
                owner.Current?.Invoke() != true || owner.ReadOwner?.Lease.IsCurrent != true || owner.Warm == null)
                return false;
            var money = ReadNativeAccount(owner);
            if (owner.Lane == null)
            {
                var passiveSnapshot = default(NativePassivePositionSnapshot);
                owner.Warm.TryGetPassivePositions(owner.Context, tab.Instrument, owner.Generation,
                    out passiveSnapshot);
                view = ProjectPassiveAccount(tab, owner.Generation, money, passiveSnapshot,
                    contractClock.MonotonicMilliseconds);
                fresh = view != null;
                return fresh;
            }
            if (owner.SocketReady?.Invoke() != true) return false;
            var inventory = default(ObservedOrderInventory);
            // Orders count as observed only when the inventory is complete and belongs to this
            // owner's context and generation; otherwise the view is built without that guarantee.
            var ready = owner.Warm.TryGetInventory(out inventory) && inventory.Complete
                && inventory.Context.Equals(owner.Context) && inventory.Generation == owner.Generation;
            view = ProjectContractAccount(tab, owner.Lane, money,
                contractClock.MonotonicMilliseconds, ready);
            fresh = view != null;
            return fresh;
        }
        /// <summary>
        /// Works only for live tabs. Money and observation are each discarded on any context or
        /// generation mismatch; the observation is also discarded for another instrument or when
        /// now falls outside its observed-to-deadline window.
        /// </summary>
        internal static TabAccountView ProjectPassiveAccount(ChartTabContext tab,
            long generation, ContractAccountView money,
            NativePassivePositionSnapshot observation, long now)
        {
            if (tab == null || tab.Trading is not TradingContext context || context.Mode != TradingMode.Real)
                return null;
            if (money != null && (!money.Context.Equals(context) || money.Generation != generation))
                money = null;
            if (observation != null && (!observation.Context.Equals(context) ||
                observation.Generation != generation || !observation.Instrument.Equals(tab.Instrument)
                || now < observation.ObservedMilliseconds || now >= observation.DeadlineMilliseconds))
                observation = null;
            var positions = new List<AccountPosition>();
            // Only positive legs for this context and instrument become positions; a passive view
            // never lists working orders.
            if (observation != null) foreach (var leg in observation.Legs)
                if (leg.Quantity > 0m && leg.Target.Context.Equals(context) && leg.Target.Instrument.Equals(tab.Instrument))
                    positions.Add(new AccountPosition(leg.Target, leg.NativePositionBinding,
                        leg.Quantity, leg.ActualEntryPrice, leg.UnrealizedPnl));
            // The newer of the two sources wins: money revision 7 and observation revision 9 give
            // 9. If both are missing, revision is 0 and the method returns null.
            var revision = Math.Max(money?.Revision ?? 0L, observation?.Revision ?? 0L);
            if (revision <= 0) return null;
            var balance = money?.BalanceRow();
            // When money is absent the observation must be present, because revision was positive.
            // The time is then derived from its age: now 12000 and observed 10500 place it 1.5
            // seconds before the current monotonic seconds.
            var observedAt = money?.ObservedAt(now, TradingAccountSnapshot.MonotonicSeconds)
                ?? TradingAccountSnapshot.MonotonicSeconds - Math.Max(0d,
                    (now - observation.ObservedMilliseconds) / 1000d);
            var snapshot = new TradingAccountSnapshot(context, revision, observedAt,
                AccountSnapshotCoverage.Observed,
                balance == null ? Array.Empty<AccountBalance>() : new[] { balance }, positions,
                Array.Empty<AccountOrder>());
            // Positions are complete only for a complete scoped snapshot with a known mode. For a
            // Bybit hedge account, both legs bound as "1" and "2" must also be present, so a hedge
            // snapshot with one side missing is not trusted as complete.
            bool positionsComplete = observation?.CompleteScopedSnapshot == true
                && observation.PositionMode.HasValue
                && (observation.PositionMode != TradingPositionMode.Hedge
                    || context.Connection.Venue.Exchange != "BYBIT"
                    || (observation.Legs.Any(l => l.NativePositionBinding == "1")
                        && observation.Legs.Any(l => l.NativePositionBinding == "2")));
            return new TabAccountView(context, tab.Instrument, snapshot, positionsComplete, false,
                new AccountFundsView(money?.Asset ?? "USDT", money?.Wallet,
                    money?.Equity, money?.AvailableMargin, money?.AvailableMarginAsset));
        }
        /// <summary>
        /// Throws when the tab is not on the lane's context or the lane does not accept the
        /// instrument, since the caller is expected to pass the lane captured for that tab. Money
        /// from another context or generation is dropped rather than mixed in.
        /// </summary>
        internal static TabAccountView ProjectContractAccount(ChartTabContext tab,
            TerminalExecutionLane lane, ContractAccountView money, long now, bool ordersObserved)
        {
            if (tab == null || !tab.Trading.HasValue || !tab.Trading.Value.Equals(lane.Context) ||
                !lane.Context.Accepts(tab.Instrument)) throw new ArgumentException("Projection must use the captured chart account.");
            if (money != null && (!money.Context.Equals(lane.Context) || money.Generation != lane.Generation))
                money = null;
            var positions = new List<AccountPosition>(); var orders = new List<AccountOrder>();
            // Positions are trusted only if the lane's facts match context, instrument and
            // generation and are still fresh at now.
            bool positionsObserved = lane.TryGetPositions(tab.Instrument, out var positionFacts,
                out var positionQuantities) && positionFacts.Context.Equals(lane.Context)
                && positionFacts.Instrument.Equals(tab.Instrument)
                && positionFacts.Generation == lane.Generation && positionFacts.Positions.Fresh(now);
            var protection = lane.SnapshotCurrentProtection();
            if (positionsObserved) foreach (var item in positionQuantities
                .Where(p => p.Value > 0m && p.Key.Context.Equals(lane.Context) && p.Key.Instrument.Equals(tab.Instrument)))
            {
                var position = lane.GetStrategyPosition(item.Key);
                // Quantities are always listed, but binding, entry price and take/stop levels
                // appear only when strategy evidence agrees on target, generation, position
                // revision and quantity and has not expired. A quantity of 2 against evidence of
                // 1.5 is shown without those details.
                var authorized = position != null && position.Target.Equals(item.Key)
                    && position.Generation == lane.Generation && position.PositionRevision == positionFacts.Positions.Revision
                    && position.Quantity == item.Value && position.DeadlineMilliseconds > now;
                positions.Add(new AccountPosition(item.Key, authorized ? position.NativePositionBinding : null,
                    item.Value, authorized ? position.ActualEntryPrice : null, null,
                    authorized ? ProjectConfirmedProtection(protection, position,
                        PositionProtectionRole.TakeProfit, now) : null,
                    authorized ? ProjectConfirmedProtection(protection, position,
                        PositionProtectionRole.StopLoss, now) : null));
            }
            // Lists non-terminal orders of the lane's generation for this instrument that have a
            // known quantity and at least one native or client identifier. An order is marked
            // reducing if its role is ReduceOnly or it reports IsReducing.
            foreach (var order in lane.Snapshot().Orders) if (!order.Terminal && order.Generation == lane.Generation
                && order.Target.Context.Equals(lane.Context) && order.Target.Instrument.Equals(tab.Instrument)
                && order.KnownQuantity.HasValue && (!string.IsNullOrEmpty(order.NativeOrderId) || !string.IsNullOrEmpty(order.NativeClientOrderId)))
            {
                var price = ContractPlainLimitPrice(order);
                var type = order.OrderKind == Lynx.Trading.Contracts.ObservedOrderKind.Limit ? "LIMIT"
                    : order.OrderKind == Lynx.Trading.Contracts.ObservedOrderKind.Market ? "MARKET" : "OTHER";
                orders.Add(new AccountOrder(tab.Instrument, order.NativeOrderId, order.NativeClientOrderId,
                    order.Lifecycle.ToString(), order.Side == PositionSide.Long ? "Buy" : "Sell",
                    order.KnownQuantity.Value, order.Filled, price, type, order.Role == Lynx.Trading.Contracts.ObservedOrderRole.ReduceOnlyClose || order.IsReducing));
            }
            var balance = money?.BalanceRow();
            // As in the passive projection, the larger revision is used; when neither source has
            // one, no view is built. A missing money source leaves the observed time at 0.
            var revision = Math.Max(money?.Revision ?? 0L, positionFacts?.Revision ?? 0L);
            if (revision <= 0) return null;
            var snapshot = new TradingAccountSnapshot(lane.Context, revision,
                money?.ObservedAt(now, TradingAccountSnapshot.MonotonicSeconds) ?? 0d,
                AccountSnapshotCoverage.Observed, balance == null ? Array.Empty<AccountBalance>() : new[] { balance }, positions, orders);
            return new TabAccountView(lane.Context, tab.Instrument, snapshot, positionsObserved, ordersObserved,
                new AccountFundsView(money?.Asset ?? "USDT", money?.Wallet, money?.Equity, money?.AvailableMargin,
                    money?.AvailableMarginAsset));
        }
        /// <summary>
        /// Gives a trigger price only when exactly one non-removed resource matches the position
        /// target and role. Two matches count as ambiguous and yield null, as does a conflict, an
        /// unverified identity or unconfirmed protection.
        /// </summary>
        internal static decimal? ProjectConfirmedProtection(
            IReadOnlyList<CurrentPositionProtectionView> resources,
            StrategyPositionEvidence position, PositionProtectionRole role, long now)
        {
            if (position == null || position.Quantity <= 0m || position.DeadlineMilliseconds <= now) return null;
            CurrentPositionProtectionView found = null;
            foreach (var resource in resources) if (resource.Target.Equals(position.Target)
                && resource.Role == role && !resource.Removed)
            { if (found != null) return null; found = resource; }
            if (found == null || found.Conflict || !found.IdentityVerified || !found.ConfirmedProtected) return null;
            var native = found.Observation;
            // A native observation takes priority over managed evidence. It must match generation,
            // position revision, binding and mode, be unexpired, and carry a native guarantee.
            if (native != null)
            {
                if (!native.Identity.Target.Equals(position.Target) || native.Identity.Role != role
                    || native.Generation != position.Generation || native.PositionRevision != position.PositionRevision
                    || native.DeadlineMilliseconds <= now || native.Identity.NativePositionBinding != position.NativePositionBinding
                    || native.Identity.PositionMode != position.PositionMode || !native.HasNativeGuarantee
                    || (native.Identity.Coverage != PositionProtectionCoverage.NativeWholePosition
                        && native.CoverageQuantity != position.Quantity)) return null;
                return native.Trigger;
            }
            // Without a native observation, the managed protection must be current and its
            // evidence must pass the same identity, revision and coverage checks, and must not be
            // marked removed.
            var managed = found.Managed;
            var evidence = managed?.Evidence;
            if (managed == null || !managed.IsCurrent || evidence == null || !evidence.Target.Equals(position.Target)
                || evidence.Role != role || evidence.Generation != position.Generation
                || evidence.PositionRevision != position.PositionRevision || evidence.Removed
                || evidence.NativePositionBinding != position.NativePositionBinding || evidence.PositionMode != position.PositionMode
                || (evidence.Coverage != PositionProtectionCoverage.NativeWholePosition && evidence.CoverageQuantity != position.Quantity))
                return null;
            return evidence.Trigger;
        }
    }
}
