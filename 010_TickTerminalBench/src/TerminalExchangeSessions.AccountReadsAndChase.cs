/*
 * Watches exchange accounts read-only and drives batch and chase commands on the BingX session.
 * For account reads, EnsureAccountReadOwners keeps at most one ContractOwner per connected Bybit
 * or BingX context. TickAccountReadOwner starts each owner's bootstrap once and then schedules
 * passive refreshes at most every 3000 ms. RefreshContractAccountObservationAsync forces a refresh
 * on demand. Tab batch commands check for a fresh tab snapshot before building a BatchPlan, while
 * the chase runs PrepareTabChaseAsync, SubmitChaseEntryAsync and then repeated StepBingXChaseAsync
 * steps, all guarded by ChaseBindingCurrent and the shared in-flight flags;
 * StopManagedChaseBeforeQuit vetoes quitting while a chase is unresolved.
 */
#nullable enable
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading;
using Lynx.TradingAdapters.Native;
using TickTerminalBench.BingX;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class TerminalExchangeSessions : MonoBehaviour
    {
        /// <summary>
        /// Returns true only when the owner ends with a fresh native account read. It bails out
        /// without opt-in, after shutdown, for an unknown or revoked owner, when the read lease is
        /// no longer current, or before StartAccountReadOwnerAsync has set Warm.
        /// </summary>
        internal async Task<bool> RefreshContractAccountObservationAsync(TradingContext context)
        {
            if (!ContractExecutionOptIn || contractShutdown || !contractOwners.TryGetValue(context, out var owner) ||
                owner.Revoked || owner.ReadOwner?.Lease.IsCurrent != true || owner.Warm is null) return false;
            // Waits for an in-progress start so the refresh does not overlap it; Revoked is
            // checked again because it can change during the await.
            if (owner.Starting is { IsCompleted: false }) await owner.Starting;
            if (owner.Revoked) return false;
            // Owners with a Lane take the full owner refresh. Otherwise any passive refresh
            // started by TickAccountReadOwner is awaited first, so the balance refresh below never
            // runs alongside it.
            if (owner.Lane is not null) await RefreshContractOwnerAsync(owner, false);
            else
            {
                if (owner.AccountRefresh is { IsCompleted: false }) await owner.AccountRefresh;
                if (owner.Revoked || owner.Starting is not null) return false;
                await owner.Warm.RefreshAccountBalanceInBackgroundAsync(owner.Stop.Token);
            }
            // A null read from ReadNativeAccount counts as not fresh.
            return ReadNativeAccount(owner)?.Fresh == true;
        }

        /// <summary>
        /// Skipped in training sessions, after shutdown, or without execution opt-in; Ensure never
        /// replaces an existing owner for a context.
        /// </summary>
        void EnsureAccountReadOwners()
        {
            void Ensure(TradingContext context)
            {
                if (contractOwners.ContainsKey(context)) return;
                var related = contractOwners.Values.Where(o => o.Context.Connection.Venue.Exchange == context.Connection.Venue.Exchange).ToArray();
                // A new owner is added only if every existing owner on the same exchange is
                // revoked and finished draining without fault or cancellation, so one exchange
                // never has two live read owners; with no related owners, Any is false and
                // creation proceeds.
                if (related.Any(o => !o.Revoked || o.Draining is not { IsCompleted: true } ||
                    o.Draining.IsFaulted || o.Draining.IsCanceled)) return;
                var owner = CaptureContractOwner(context);
                if (owner is null) return;
                // Carries RetainExclusiveRead over from any earlier owner on the exchange, so the
                // flag survives a replacement.
                owner.RetainExclusiveRead = related.Any(o => o.RetainExclusiveRead);
                contractOwners.Add(context, owner);
            }
            if (TrainingSession.Enabled || contractShutdown || !ContractExecutionOptIn) return;
            var readBybit = GetComponent<BybitPrivateClient>();
            if (readBybit != null && readBybit.HasCredentials && readBybit.IsConnected)
            {
                // The Bybit context uses the client's testnet flag and accounting account id in
                // Net mode, and is ensured only if the client owns it for its current execution
                // generation.
                var readContext = new TradingContext(new ConnectionId(new VenueKey("BYBIT",
                    readBybit.UseTestnet ? ExchangeEnvironment.Testnet : ExchangeEnvironment.Mainnet), readBybit.AccountingAccountId),
                    TradingMode.Real);
                if (readBybit.OwnsExecutionContext(readContext, readBybit.ExecutionGeneration)) Ensure(readContext);
            }
            if (bingx?.Connected == true) Ensure(new TradingContext(bingx.Connection, TradingMode.Real));
        }

        /// <summary>
        /// Bootstraps one owner: it creates the HTTP client (injected factory first, otherwise a
        /// 10-second timeout), acquires the exchange-specific read owner, and wires diagnostics and
        /// dirty notifications into Warm. Any failure, including the owner no longer being current,
        /// sets Reason and starts draining the owner.
        /// </summary>
        async Task StartAccountReadOwnerAsync(ContractOwner owner)
        {
            try
            {
                owner.Http = StartupDependencies?.CreateHttp?.Invoke() ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                // For BYBIT this gives "terminal-all-profiles-bybit".
                var label = "terminal-all-profiles-" + owner.Context.Connection.Venue.Exchange.ToLowerInvariant();
                Func<bool> current = () => !owner.Revoked && !contractShutdown && owner.Current();
                if (owner.Context.Connection.Venue.Exchange == "BYBIT")
                {
                    var client = GetComponent<BybitPrivateClient>();
                    // Both branches pass the same clock, limiter, entitlement check (entitled and
                    // armed) and readiness check (recovered and socket ready); only the Bybit call
                    // also takes the context.
                    owner.ReadOwner = await client.AcquireNativeAccountReadOwnerAsync(owner.Context, owner.Generation,
                        owner.Http, contractClock, contractLimiter, label, current,
                        () => ContractEntitled() && owner.Armed(),
                        () => owner.Recovered && owner.SocketReady?.Invoke() == true, owner.Stop.Token,
                        owner.RetainExclusiveRead);
                }
                else
                {
                    owner.ReadOwner = await bingx!.AcquireNativeAccountReadOwnerAsync(owner.Generation, owner.Http,
                        contractClock, contractLimiter, label, current,
                        () => ContractEntitled() && owner.Armed(),
                        () => owner.Recovered && owner.SocketReady?.Invoke() == true, owner.Stop.Token,
                        owner.RetainExclusiveRead);
                }
                // Other methods treat a null Warm as not yet started, so it is set only after
                // acquisition succeeds.
                owner.Warm = owner.ReadOwner.Warm;
                owner.ReadinessDiagnostic = detail => OrderCommandTrace.Persist(owner.DiagnosticPath,
                    "kind=readiness " + OrderCommandTrace.Scope(owner.Context, owner.Generation) + " " + detail);
                // Events for another context or generation are ignored; a matching event marks
                // entry as not ready and sets NextRefresh to 0.
                owner.ReadinessDirtied = (context, generation, instrument, dirty) =>
                {
                    if (owner.Revoked || !context.Equals(owner.Context) || generation != owner.Generation) return;
                    owner.ReadinessReason = "Account data is updating after an exchange event. Entry is not ready yet.";
                    owner.NextRefresh = 0;
                };
                owner.Warm.ReadinessDiagnostic += owner.ReadinessDiagnostic;
                owner.Warm.FactsDirtied += owner.ReadinessDirtied;
                // Revocation or shutdown during acquisition is turned into a throw, so the catch
                // drains the owner instead of reporting it connected.
                if (!current()) throw new OperationCanceledException();
                owner.Reason = "Connected for account observation. Trading is disabled.";
            }
            catch (Exception error)
            {
                owner.Reason = "Account read bootstrap failed: " + error.GetType().Name;
                BeginContractDrain(owner, true, owner.Reason);
            }
        }
        /// <summary>
        /// Called per owner on each tick. The first call checks the connection and starts the
        /// bootstrap once; later calls wait for a finished bootstrap with Warm set, no Starting and
        /// no revocation, then schedule passive refreshes.
        /// </summary>
        void TickAccountReadOwner(ContractOwner owner, MarketSimulator? charts)
        {
            if (owner.ReadStarting is null)
            {
                var connected = owner.Context.Connection.Venue.Exchange == "BYBIT"
                    ? GetComponent<BybitPrivateClient>()?.IsConnected == true : bingx?.Connected == true;
                if (!connected)
                {
                    // ReadStarting stays null here, so a later tick retries the bootstrap once the
                    // account connects.
                    owner.Reason = "Verify the original " + owner.Context.Connection.Venue.Exchange +
                        " account with Test connection in Connections. Trading remains disabled.";
                    return;
                }
                owner.ReadStarting = StartAccountReadOwnerAsync(owner);
                return;
            }
            // ReadStarting is never cleared by this method, so a failed bootstrap is not re-run
            // here, and a null Warm stops all scheduling.
            if (!owner.ReadStarting.IsCompleted || owner.Warm is null || owner.Starting is not null || owner.Revoked) return;
            if ((owner.AccountRefresh is null || owner.AccountRefresh.IsCompleted) &&
                contractClock.MonotonicMilliseconds >= owner.NextAccountRefresh)
            {
                // The next due time is set before the refresh starts, and a running refresh blocks
                // a new one; started at clock 10000, the next becomes eligible at 13000 once the
                // previous has finished.
                owner.NextAccountRefresh = contractClock.MonotonicMilliseconds + 3000;
                // Collects distinct valid LINEAR instruments from every chart tab that this
                // owner's context accepts; tabs without a context yield default before the IsValid
                // filter.
                var requested = charts == null ? Array.Empty<InstrumentKey>() :
                    Enumerable.Range(0, charts.SymbolCount).Select(index => charts.GetTabContext(index)?.Instrument ?? default)
                        .Where(i => i.IsValid && i.MarketType == "LINEAR" && owner.Context.Accepts(i)).Distinct().ToArray();
                owner.AccountRefresh = RefreshPassiveAccountAsync(owner, requested);
            }
        }
        /// <summary>
        /// Refreshes the balance first and then each instrument in turn, stopping early if the
        /// owner is revoked or a start begins. Every exception is caught, so the stored task never
        /// faults; Reason changes only while the owner is still active and not starting.
        /// </summary>
        async Task RefreshPassiveAccountAsync(ContractOwner owner, InstrumentKey[] requested)
        {
            try
            {
                await owner.Warm!.RefreshAccountBalanceInBackgroundAsync(owner.Stop.Token);
                foreach (var instrument in requested)
                {
                    if (owner.Starting is not null || owner.Revoked) return;
                    await owner.Warm.RefreshAccountInBackgroundAsync(instrument, owner.Stop.Token);
                }
            }
            catch (Exception error)
            {
                if (!owner.Revoked && owner.Starting is null)
                    owner.Reason = "Account observation unavailable: " + error.GetType().Name;
            }
        }
        /// <summary>
        /// Throws unless trading is enabled, nothing is in flight or refreshing, the session is not
        /// busy, and the tab's account view is fresh and on the BingX context.
        /// </summary>
        public Task<TradingCommandResult> CancelTabAllOrdersAsync(ChartTabContext tab, bool closePositions, PositionSide? side = null)
        {
            if (TrainingSession.Enabled || TerminalUpdateManager.InstallationRequested || !BingXTradingEnabled ||
                BingXCommandInFlight || BingXRefreshing || bingx!.Busy ||
                !TryReadTabAccount(tab, out var view, out var fresh) || !fresh || !view.Snapshot.Context.Equals(BingXContext!.Value))
                throw new InvalidOperationException("Select a fresh tab on the enabled original account.");
            var plan = new BatchPlan(view, closePositions, bingx.Hedge ? TradingPositionMode.Hedge : TradingPositionMode.OneWay, side, false);
            // An empty scope is rejected: no orders, and either positions are not being closed or
            // there are none.
            if (plan.Orders.Count == 0 && (!closePositions || plan.Positions.Count == 0))
                throw new InvalidOperationException("No orders or positions in this scope.");
            // Discards any prepared entry before the batch, so PreparedEntryCurrent no longer
            // holds BingXEntryReserved.
            preparedEntry = null;
            return ExecuteTabBatchAsync(tab, plan, null, null, ownsLock: true);
        }
        public static bool IsBatchEntryOrder(AccountOrder order) => BatchPlan.Classify(order) == BatchOrderClass.Entry;
        /// <summary>
        /// Same guards as CancelTabAllOrdersAsync, but keeps only orders classified as entries. It
        /// passes the explicit order and position arrays to ExecuteTabBatchAsync.
        /// </summary>
        public Task<TradingCommandResult> CancelTabEntriesAsync(ChartTabContext tab, bool closePositions, PositionSide? side = null)
        {
            if (TrainingSession.Enabled || TerminalUpdateManager.InstallationRequested || !BingXTradingEnabled ||
                BingXCommandInFlight || BingXRefreshing || bingx!.Busy ||
                !TryReadTabAccount(tab, out var view, out var fresh) || !fresh || !view.Snapshot.Context.Equals(BingXContext!.Value))
                throw new InvalidOperationException("Select a fresh tab on the enabled original account.");
            var plan = new BatchPlan(view, closePositions, bingx.Hedge ? TradingPositionMode.Hedge : TradingPositionMode.OneWay, side, true);
            var orders = plan.Orders.Where(IsBatchEntryOrder).ToArray();
            // Positions stay empty when not closing, so the scope check below depends only on
            // entry orders in that case.
            var positions = closePositions ? plan.Positions.ToArray() : Array.Empty<AccountPosition>();
            if (orders.Length == 0 && positions.Length == 0)
                throw new InvalidOperationException("No eligible entries or positions on this tab.");
            preparedEntry = null;
            return ExecuteTabBatchAsync(tab, plan, closePositions, orders, positions);
        }
        /// <summary>
        /// The quit veto is attached only while the component is enabled.
        /// </summary>
        void OnEnable() => Application.wantsToQuit += StopManagedChaseBeforeQuit;
        void OnDisable() => Application.wantsToQuit -= StopManagedChaseBeforeQuit;
        /// <summary>
        /// Unity cancels the quit when this returns false. Quitting is allowed when not playing, in
        /// training, or with no unresolved chase; otherwise every call vetoes it. A single
        /// background stop is started only when a chase tab is bound, trading is enabled and
        /// nothing else is in flight.
        /// </summary>
        bool StopManagedChaseBeforeQuit()
        {
            if (!Application.isPlaying || TrainingSession.Enabled || !BingXChaseUnresolved) return true;
            if (!chaseQuitInFlight && BingXTradingEnabled && chaseTab is not null &&
                !BingXCommandInFlight && !BingXRefreshing && !dynamicExitInFlight && !bingx!.Busy)
            {
                // Blocks a second stop attempt from repeated quit requests until the finally block
                // in StopManagedChaseAndQuitAsync clears it.
                chaseQuitInFlight = true;
                _ = StopManagedChaseAndQuitAsync();
            }
            BingXDynamicExitNotice = "Exit waiting: stop original Chase and confirm remainder/protection. Unknown requires account reconciliation.";
            return false;
        }
        /// <summary>
        /// Quits only if the stop leaves no unresolved chase. An exception is swallowed into a
        /// notice and leaves the application running, with no retry.
        /// </summary>
        async Task StopManagedChaseAndQuitAsync()
        {
            try
            {
                await StopTabChaseAsync(chaseTab!);
                if (!BingXChaseUnresolved) Application.Quit();
            }
            catch
            {
                BingXDynamicExitNotice = "Exit paused: inspect original Chase and use ACCOUNT Stop; no retry sent.";
            }
            finally { chaseQuitInFlight = false; }
        }
        public string BingXChaseNotice => bingx?.ChaseNotice ?? "BingX Chase unavailable.";
        public bool BingXChaseUnresolved => bingx?.ChaseUnresolved == true;
        /// <summary>
        /// The binding holds only while the session is still the current bingx object, its lease is
        /// current, and the tab keeps the captured trading revision and the BingX context, outside
        /// training and update installation. Callers capture these values and re-check them after
        /// each await.
        /// </summary>
        bool ChaseBindingCurrent(BingXSession session, ChartTabContext? tab, long revision, SessionLease lease) =>
            ReferenceEquals(session, bingx) && Registry.IsCurrent(lease) && tab is not null && tab.TradingRevision == revision &&
            tab.Trading.HasValue && tab.Trading.Value.Equals(BingXContext!.Value) && !TrainingSession.Enabled &&
            !TerminalUpdateManager.InstallationRequested;

        /// <summary>
        /// Reads the chase book, derives the ceiling and initial price, runs normal entry
        /// preparation, and attaches the chase settings to preparedEntry, re-checking the binding
        /// after each await.
        /// </summary>
        public async Task<BingXEntryPreview> PrepareTabChaseAsync(ChartTabContext tab, decimal margin, int leverage, decimal stopPercent,
            decimal takePercent, ChaseSettings settings, SmartStopLossPlan? smartStop = null, DynamicExitSettings? entryPreset = null)
        {
            if (settings is not { Valid: true } || tab is not { Trading: not null } ||
                !BingXTradingEnabled || BingXCommandInFlight || BingXRefreshing || bingx!.Busy ||
                dynamicExitInFlight || executionRefreshInFlight || bingx.ChaseUnresolved)
                throw new InvalidOperationException("Enable original account and resolve previous Chase.");
            preparedEntry = null;
            // Side defaults to Long without a selection, which Hedge mode rejects just below.
            var side = tab.SelectedPositionSide ?? PositionSide.Long;
            if (BingXHedgeMode && tab.SelectedPositionSide is null) throw new InvalidOperationException("Select LONG or SHORT for Hedge Chase.");
            var copied = settings.Copy();
            var session = bingx;
            var lease = bingxLease!;
            var revision = tab.TradingRevision;
            // Lets the session rebuild its chase book from the feed for a symbol on demand.
            session.RefreshChaseBookFromFeed = symbol => TryBuildChaseBook(session, symbol);
            var read = await session.ReadChaseBook(tab.Instrument.Symbol);
            if (read.Outcome != TradingCommandOutcome.Confirmed || !ChaseBindingCurrent(session, tab, revision, lease))
                throw new InvalidOperationException(read.Message);
            // Moves the side's reference price by MaxRisePercent against the trader. For Long,
            // reference 100 with 2 percent gives 100 × 1.02 = 102, bounded by decimal.MaxValue;
            // for Short it gives 100 × 0.98 = 98, bounded by 0.000000000001.
            // ManagedChasePolicy.Price then applies a zero offset and the contract precision.
            var ceiling = ManagedChasePolicy.Price(session.ChaseReference(side) * (1 + (side == PositionSide.Long ? 1 : -1) *
                (decimal)copied.MaxRisePercent / 100), 0, side == PositionSide.Long ? decimal.MaxValue : 0.000000000001m,
                session.Contract.PricePrecision, side);
            // Applies OffsetPercent to the reference, using the ceiling as the bound.
            var initialPrice = ManagedChasePolicy.Price(session.ChaseReference(side), (decimal)copied.OffsetPercent,
                ceiling, session.Contract.PricePrecision, side);
            // Passes the larger of the initial price and the ceiling to preparation.
            var preview = await PrepareTabEntryAsync(tab, side == PositionSide.Long, margin, leverage, stopPercent,
                takePercent, initialPrice, smartStop, entryPreset ?? default, Math.Max(initialPrice, ceiling), false);
            if (!ChaseBindingCurrent(session, tab, revision, lease)) throw new InvalidOperationException("Original Chase tab changed during preparation.");
            // Relies on PrepareTabEntryAsync having set preparedEntry; the chase fields are added
            // only after the final binding check.
            preparedEntry!.ChaseSettings = copied;
            preparedEntry.ChaseCeiling = ceiling;
            return preview;
        }
        /// <summary>
        /// Gives the session the typed public feed's best bid and ask for the symbol on its own
        /// venue, with the book's age; false when the market holds no quotable book.
        /// </summary>
        bool TryBuildChaseBook(BingXSession session, string symbol)
        {
            ExecutionBook book = GetComponent<MarketSimulator>()?.GetExecutionBook(
                new InstrumentKey(session.Connection.Venue, "LINEAR", symbol));
            return book != null && book.Quote(false, 0d, false, false, out float bid, out _, out _) &&
                book.Quote(true, 0d, false, false, out float ask, out _, out _) &&
                session.UseChaseBook(symbol, (decimal)bid, (decimal)ask, book.Age);
        }

        /// <summary>
        /// Captures the chase row with a binding check over the values recorded at preparation, and
        /// stores the tab, revision and session that polling later compares against. The submit is
        /// bracketed by Begin/CompleteChaseCommand; on an exception the outcome is Rejected if no
        /// command is pending and Unknown otherwise, and the exception propagates.
        /// </summary>
        async Task<TradingCommandResult> SubmitChaseEntryAsync(PreparedTabEntry prepared)
        {
            var session = bingx!;
            var lease = bingxLease!;
            var tab = prepared.Tab;
            var revision = prepared.BindingRevision;
            var row = session.CaptureChase(prepared.Captured.Command, prepared.ChaseSettings!, prepared.ChaseCeiling,
                () => ChaseBindingCurrent(session, tab, revision, lease), prepared.Preview.RequestedNotional);
            chaseTab = tab; chaseBinding = revision; chaseSession = session;
            session.BeginChaseCommand(row, "submit", prepared.Captured.Command);
            TradingCommandResult result;
            try { result = await SubmitPresetEntryAsync(prepared); }
            catch { session.CompleteChaseCommand(row, session.Pending is null ? TradingCommandOutcome.Rejected : TradingCommandOutcome.Unknown); throw; }
            session.CompleteChaseCommand(row, result.Outcome);
            // Resets nextChasePoll to 0, its earliest value, so the first poll is not held back by
            // the previous schedule.
            nextChasePoll = 0;
            return result;
        }
        /// <summary>
        /// Requires an unresolved chase with no pending command, trading enabled, no other work in
        /// flight, a matching symbol and a current binding. It rebinds the row's check to the tab's
        /// current revision, sets StopRequested and runs one explicit step.
        /// </summary>
        public async Task StopTabChaseAsync(ChartTabContext tab)
        {
            var session = bingx; var lease = bingxLease!; var row = session?.Chase;
            if (row is null || !session!.ChaseUnresolved || !BingXTradingEnabled || BingXCommandInFlight || BingXRefreshing ||
                executionRefreshInFlight || dynamicExitInFlight || session.Busy || tab is null ||
                tab.Instrument.Symbol != row.Symbol || !ChaseBindingCurrent(session, tab, tab.TradingRevision, lease) || session.Pending is not null)
                throw new InvalidOperationException("Bind fresh original Chase tab, reconcile Unknown and enable trading before stopping.");
            var revision = tab.TradingRevision;
            row.BindingCurrent = () => ChaseBindingCurrent(session, tab, revision, lease);
            row.StopRequested = true;
            chaseSession = session; chaseTab = tab; chaseBinding = revision;
            await StepBingXChaseAsync(explicitStop: true);
        }
        /// <summary>
        /// Returns false when there is nothing to do: no Active row, poll not yet due, or trading
        /// disabled. A changed binding sends the row to review instead of stepping; both handled
        /// paths return true.
        /// </summary>
        internal async Task<bool> PollBingXChaseAsync()
        {
            var session = bingx; var row = session?.Chase;
            if (row is null || row.Phase != "Active" || CommandClock!() < nextChasePoll || !BingXTradingEnabled) return false;
            if (!ReferenceEquals(session, chaseSession) || !ChaseBindingCurrent(session!, chaseTab, chaseBinding, bingxLease!))
            {
                session!.ReviewChase(row, "Original chart binding changed; inspect and explicitly stop the live child.");
                return true;
            }
            await StepBingXChaseAsync();
            return true;
        }
        /// <summary>
        /// Performs one step of the chase. It observes the child order, asks
        /// ManagedChasePolicy.Decide for an action, and then completes, does nothing, or sends a
        /// cancel (Stop) or replace command. Failure paths send the row to review rather than
        /// retrying.
        /// </summary>
        internal async Task StepBingXChaseAsync(bool explicitStop = false)
        {
            var session = bingx; var lease = bingxLease!; var row = session?.Chase;
            if (row is null || dynamicExitInFlight || BingXCommandInFlight || BingXRefreshing || executionRefreshInFlight ||
                session!.Busy || !BingXTradingEnabled || !ChaseBindingCurrent(session, chaseTab, chaseBinding, lease) ||
                (row.Phase != "Active" && !explicitStop)) return;
            // dynamicExitInFlight is checked by the other chase entry points, so only one step
            // runs at a time; the next poll is due one clock unit later.
            dynamicExitInFlight = true; nextChasePoll = CommandClock!() + 1;
            var begun = false;
            try
            {
                var observed = await session.ObserveChase(row, !explicitStop && !session.ChaseExpired(row));
                if (observed.Outcome != TradingCommandOutcome.Confirmed)
                { session.ReviewChase(row, "Child observation failed; inspect and explicitly stop, no retry."); return; }
                // The await may outlive the binding or arming, so both are checked again before
                // acting.
                if (!ChaseBindingCurrent(session, chaseTab, chaseBinding, lease) || !BingXTradingEnabled)
                { session.ReviewChase(row, "Original binding/trading changed during observation."); return; }
                // Ceiling and Price are stored on the row as invariant-culture strings and parsed
                // back here.
                var action = ManagedChasePolicy.Decide(row.Terminal, row.Filled, session.ChaseReference(row.Side),
                    decimal.Parse(row.Ceiling, CultureInfo.InvariantCulture), decimal.Parse(row.Price, CultureInfo.InvariantCulture),
                    (decimal)row.Offset, session.Contract?.PricePrecision ?? 0, session.ChaseExpired(row), row.StopRequested || explicitStop, row.Side);
                if (action == ManagedChaseAction.Complete) { session.CompleteObservedChase(row); return; }
                if (action == ManagedChaseAction.Hold) return;
                // The live order must match exchange id, client id and symbol; more than one match
                // makes SingleOrDefault throw, which reaches the catch.
                var order = session.AccountSnapshot!.Orders.SingleOrDefault(o => o.ExchangeId == row.OrderId && o.ClientId == row.ClientId && o.Instrument.Symbol == row.Symbol);
                if (order is null) { session.ReviewChase(row, "Live original child unavailable; no replacement/cancel inferred."); return; }
                // A replace uses the same reference, offset and ceiling formula as the initial
                // price; a cancel sends price 0.
                var price = action == ManagedChaseAction.Move
                    ? ManagedChasePolicy.Price(session.ChaseReference(row.Side), (decimal)row.Offset,
                        decimal.Parse(row.Ceiling, CultureInfo.InvariantCulture), session.Contract!.PricePrecision, row.Side) : 0;
                var command = new TradingCommand(chaseTab!.CaptureIntent(Guid.NewGuid().ToString("N")),
                    action == ManagedChaseAction.Stop ? TradingCommandKind.CancelOrder : TradingCommandKind.MoveLimit,
                    row.Side, 0, price, 0, 0, order.ExchangeId, 0, session.AccountSnapshot.Revision, null, null, row.Mode);
                var captured = Commands.Capture(command);
                // begun marks an open chase command, so the catch closes it as Rejected or Unknown
                // rather than sending the row to review.
                session.BeginChaseCommand(row, action == ManagedChaseAction.Stop ? "cancel" : "move", command); begun = true;
                var result = await ExecuteTabCommandAsync(captured);
                session.CompleteChaseCommand(row, result.Outcome); begun = false;
                // An accepted cancel is confirmed by a fresh observation and a current binding
                // before the chase completes; anything else goes to review.
                if (result.Outcome == TradingCommandOutcome.Confirmed && action == ManagedChaseAction.Stop)
                {
                    var closed = await session.ObserveChase(row, false);
                    if (closed.Outcome == TradingCommandOutcome.Confirmed && ChaseBindingCurrent(session, chaseTab, chaseBinding, lease)) session.CompleteObservedChase(row);
                    else session.ReviewChase(row, "Stop requires terminal child and filled position/protection verification.");
                }
            }
            catch { if (begun) session.CompleteChaseCommand(row, session.Pending is null ? TradingCommandOutcome.Rejected : TradingCommandOutcome.Unknown); else session.ReviewChase(row, "Chase interrupted; inspect original child, no automatic resume."); throw; }
            finally
            {
                // Always clears the step flag. While the session and lease are still current, it
                // republishes the account snapshot, or invalidates it when disconnected, and
                // reports the connection state.
                dynamicExitInFlight = false;
                if (ReferenceEquals(session, bingx) && Registry.IsCurrent(lease))
                {
                    if (session.Connected && session.AccountSnapshot is not null) Accounts.Publish(lease, session.AccountSnapshot);
                    else Accounts.Invalidate(lease, BingXContext!.Value);
                    Registry.TryObserve(lease, new ConnectionObservation(session.Connected, false, session.Armed));
                }
            }
        }

        /// <summary>
        /// True while any entry step is running or a prepared entry is still current.
        /// </summary>
        internal bool BingXEntryReserved => accountResolutionInFlight || entryPreparationInFlight || PreparedEntryCurrent ||
            accountCancelHotkeyInFlight || dragCommitInFlight;
        /// <summary>
        /// A prepared entry stays current from 0 to 30 clock units after Created, while its lease,
        /// tab revision and trading context are unchanged. With Created at 100, clock 130 passes
        /// and 131 fails; a clock earlier than Created also fails.
        /// </summary>
        bool PreparedEntryCurrent => preparedEntry is not null && CommandClock!() - preparedEntry.Created >= 0 &&
            CommandClock() - preparedEntry.Created <= 30 && Registry.IsCurrent(preparedEntry.Lease) &&
            preparedEntry.Tab.TradingRevision == preparedEntry.BindingRevision &&
            preparedEntry.Tab.Trading.HasValue &&
            preparedEntry.Tab.Trading.Value.Equals(preparedEntry.Preview.Command.Intent.Context);
        /// <summary>
        /// Any of these flags blocks the batch, chase and stop commands above.
        /// </summary>
        public bool BingXCommandInFlight => dragCommitInFlight || singleCommandInFlight || batchInFlight ||
            entryPreparationInFlight || accountResolutionInFlight;
        public bool BingXHedgeMode => bingx?.Hedge == true;
        /// <summary>
        /// Requires both an armed session and a current lease.
        /// </summary>
        public bool BingXTradingEnabled => bingx?.Armed == true && Registry.IsCurrent(bingxLease);
        public TradingCommandResult? LastBingXCommandResult { get; private set; }
    }
}
