/*
 * Tears down and restarts per-context execution owners, steps their unfinished automated
 * strategies against captured market evidence, and drives trailing-stop and decaying take-profit
 * automation plus preset-attached entries on the `bingx` session. Owner teardown runs every stop,
 * unhook and dispose step through error-collecting wrappers, so one failure never skips the rest;
 * the failures are thrown together at the end. Strategy ticks refresh evidence for every
 * unfinished instrument, then start at most one step, spaced by `contractClock`. Dynamic-exit
 * polling and stepping share `dynamicExitInFlight`, `nextDynamicExitStep`, `dynamicExitCursor` and
 * the binding dictionaries, so only one exit command is ever in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lynx.Trading;
using Lynx.Trading.Contracts;

namespace TickTerminalBench
{
    public sealed partial class TerminalExchangeSessions
    {
        /// <summary>
        /// Tears down one owner in a fixed order: pending tasks, deal source, adapter handlers,
        /// lane, warm readiness, socket, then disposals and the managed lease. Every step is
        /// wrapped, so later steps still run after an earlier one fails.
        /// </summary>
        async Task DrainContractOwnerAsync(ContractOwner owner)
        {
            // Yielding first means the caller gets back a pending task before any drain work runs
            // on its thread.
            await Task.Yield();
            var errors = new List<Exception>();
            // The owner's pending tasks are awaited one after another; a null slot counts as
            // already complete.
            foreach (var task in new[]
                     {
                         owner.ReadStarting,
                         owner.Starting,
                         owner.AccountRefresh,
                         owner.Refresh,
                         owner.InventoryRefresh,
                         owner.StrategyStep,
                         owner.DealRefresh
                     })
            {
                await ObserveContractDrainAsync(owner,
                    () => task ?? Task.CompletedTask,
                    errors);
            }
            // The deal source is stopped and drained before it is disposed just below.
            if (owner.DealSource != null)
            {
                await ObserveContractDrainAsync(owner,
                    () => owner.DealSource.StopAndDrainAsync(),
                    errors);
            }
            ObserveContractCleanup(
                () => owner.DealSource?.Dispose(),
                errors);
            // Handlers are detached only when both the adapter and the stored handler exist; the
            // adapter itself is not disposed here.
            if (owner.Adapter != null && owner.NativeRecoveryNeeded != null)
            {
                owner.Adapter.RecoveryNeeded -= owner.NativeRecoveryNeeded;
            }
            if (owner.Adapter != null && owner.DealProtectionReceived != null)
            {
                owner.Adapter.ProtectionInventoryReceived -= owner.DealProtectionReceived;
            }
            // The lane is drained only after the deal source has stopped and the adapter handlers
            // are removed.
            if (owner.Lane != null)
            {
                await ObserveContractDrainAsync(owner,
                    () => owner.Lane.StopAndDrainAsync(),
                    errors);
            }
            if (owner.Warm != null)
            {
                await ObserveContractDrainAsync(owner,
                    () => owner.Warm.StopAndDrainAsync(),
                    errors);
            }
            // A `DrainSocket` delegate takes precedence. Otherwise only the two native session
            // types are drained; any other socket type is only disposed further down.
            if (owner.DrainSocket != null)
            {
                await ObserveContractDrainAsync(owner, owner.DrainSocket, errors);
            }
            else if (owner.Socket is global::Lynx.TradingAdapters.Bybit
                         .BybitNativeSession bybitSocket)
            {
                await ObserveContractDrainAsync(owner,
                    () => bybitSocket.StopAndDrainAsync(),
                    errors);
            }
            else if (owner.Socket is global::Lynx.TradingAdapters.BingX
                         .BingXNativeSession bingxSocket)
            {
                await ObserveContractDrainAsync(owner,
                    () => bingxSocket.StopAndDrainAsync(),
                    errors);
            }
            // Readiness handlers are removed before `Warm` is disposed; a null `Warm` skips the
            // whole block.
            ObserveContractCleanup(() =>
            {
                if (owner.Warm == null) return;
                owner.Warm.ReadinessDiagnostic -= owner.ReadinessDiagnostic;
                owner.Warm.FactsDirtied -= owner.ReadinessDirtied;
                owner.Warm.Dispose();
            }, errors);
            ObserveContractCleanup(() => owner.Socket?.Dispose(), errors);
            ObserveContractCleanup(() => owner.Http?.Dispose(), errors);
            ObserveContractCleanup(() => owner.ReadOwner?.Lease.Dispose(), errors);
            // Each demand is disposed in its own wrapper, so one failing disposal does not keep
            // the others alive; the dictionary is emptied either way.
            foreach (var demand in owner.StrategyDemand.Values) ObserveContractCleanup(() => demand.Dispose(), errors);
            owner.StrategyDemand.Clear();
            ObserveContractCleanup(() => owner.StrategyMarket.Invalidate(), errors);
            // `Stop` is disposed only after every drain that reads its token has finished.
            ObserveContractCleanup(() => owner.Stop.Dispose(), errors);
            // A clean release is tried only when no earlier step failed and the lane confirms it
            // for this context and generation. Otherwise the lease is only disposed on the next
            // step.
            if (errors.Count == 0
                && owner.ManagedLease != null
                && owner.Lane != null
                && owner.Lane.CanCleanReleaseManagedOwner(
                    owner.Context,
                    owner.Generation,
                    out _))
            {
                ObserveContractCleanup(
                    () => owner.ManagedLease.TryReleaseClean(true, true),
                    errors);
            }
            // Disposal always runs, after the clean release when one happened.
            ObserveContractCleanup(() => owner.ManagedLease?.Dispose(), errors);
            // The collected errors include failures from the lease steps. All of them surface at
            // once, after every cleanup step has been attempted.
            if (errors.Count > 0)
            {
                owner.Reason =
                    "Original execution owner drain failed; managed ownership pin is retained.";
                throw new AggregateException(
                    "Native owner drain failed after observed cleanup.",
                    errors);
            }
        }

        /// <summary>
        /// Awaits one drain step and records its failure in `errors` instead of throwing. A
        /// cancellation is ignored only while `stop` is cancelled; a cancellation raised with
        /// `stop` still live is recorded like any other error.
        /// </summary>
        internal static async Task ObserveContractDrainAsync(
            System.Threading.CancellationToken stop,
            Func<Task> action,
            List<Exception> errors)
        {
            try
            {
                await action();
            }
            catch (OperationCanceledException)
            when (stop.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                errors.Add(exception);
            }
        }

        /// <summary>
        /// Uses the owner's own `Stop` token to tell an expected cancellation from a failure.
        /// </summary>
        static Task ObserveContractDrainAsync(
            ContractOwner owner,
            Func<Task> action,
            List<Exception> errors) =>
            ObserveContractDrainAsync(owner.Stop.Token, action, errors);

        /// <summary>
        /// Synchronous counterpart; it records every exception, including cancellations.
        /// </summary>
        internal static void ObserveContractCleanup(
            Action action,
            List<Exception> errors)
        {
            try { action(); }
            catch (Exception exception) { errors.Add(exception); }
        }

        /// <summary>
        /// Returns false without touching anything during shutdown, without opt-in, or when no
        /// owner exists for the context. A faulted drain propagates from the await, and in that
        /// case no replacement is captured.
        /// </summary>
        internal async Task<bool> RestartContractExecutionAsync(
            TradingContext context)
        {
            if (contractShutdown
                || !ContractExecutionOptIn
                || !contractOwners.TryGetValue(context, out var old))
            {
                return false;
            }
            BeginContractDrain(old, false, null);
            await old.Draining;
            var replacement = CaptureContractOwner(context);
            // A null capture leaves the context with its drained old owner and reports false.
            if (replacement == null) return false;
            CopyContractReplacement(old, replacement, false);
            return true;
        }

        /// <summary>
        /// Setting `contractShutdown` first makes `RestartContractExecutionAsync` refuse work while
        /// owners drain.
        /// </summary>
        internal async Task ShutdownContractExecutionAsync()
        {
            contractShutdown = true;
            foreach (var owner in contractOwners.Values)
            {
                BeginContractDrain(owner, false, null);
            }
            // A null `Draining` counts as finished. If any drain faults, the exception surfaces
            // here and paper execution is not shut down.
            await Task.WhenAll(contractOwners.Values.Select(owner =>
                owner.Draining ?? Task.CompletedTask));
            await ShutdownPaperExecutionAsync();
        }

        /// <summary>
        /// Any phase other than `RolledBack` or `Completed` counts as unfinished, so phases added
        /// later count as unfinished by default.
        /// </summary>
        internal static bool ContractStrategyUnfinished(StrategyView view) =>
            view.Phase != StrategyPhase.Stopped
            && view.Phase != StrategyPhase.Completed;

        /// <summary>
        /// Matches market-data subscriptions to the instruments of unfinished strategies. `desired`
        /// is extended in place and then copied into `owner.Instruments`. With no lane, nothing is
        /// demanded, so every existing subscription is released.
        /// </summary>
        void MaintainContractStrategyDemand(
            ContractOwner owner,
            MarketSimulator market,
            List<InstrumentKey> desired)
        {
            var demanded = owner.Lane == null
                ? Array.Empty<InstrumentKey>()
                : owner.Lane.SnapshotStrategies().Where(ContractStrategyUnfinished)
                    .Select(view => view.Target.Instrument).Distinct().ToArray();
            // Iterating over a copy of the keys lets entries be removed inside the loop.
            foreach (var key in owner.StrategyDemand.Keys.ToArray())
            {
                if (!demanded.Contains(key))
                {
                    owner.StrategyDemand[key].Dispose();
                    owner.StrategyDemand.Remove(key);
                }
            }
            // Example: demanded {A,B} with existing demands {A,C} disposes C, acquires B, and
            // appends A and B to `desired` if they are missing. A null `market` still extends
            // `desired` but acquires nothing until a later call.
            foreach (var key in demanded)
            {
                if (!desired.Contains(key)) desired.Add(key);
                if (market != null && !owner.StrategyDemand.ContainsKey(key))
                {
                    owner.StrategyDemand[key] = market.AcquireMarketData(
                        key,
                        MarketDataUse.Chart);
                }
            }
            owner.Instruments = desired.ToArray();
        }

        /// <summary>
        /// The paper path is tried first and requires Paper mode, a matching tab context, and a
        /// paper owner for the venue that uses this very lane. `evidence` stays null whenever false
        /// is returned.
        /// </summary>
        internal bool TryCaptureContractStrategyMarket(
            ChartTabContext tab,
            TerminalExecutionLane lane,
            out StrategyMarketEvidence evidence)
        {
            evidence = null;
            if (tab != null
                && lane.Context.Mode == TradingMode.Emulation
                && tab.Trading is { } paperContext && paperContext.Equals(lane.Context)
                && paperOwners.TryGetValue(tab.Instrument.Venue, out var paper)
                && paper.Owner.Lane == lane)
            {
                return paper.Owner.TryGetStrategyMarket(
                    tab.Instrument,
                    out evidence);
            }
            // This branch does not check the mode. It relies on `contractOwners` holding the
            // lane's context, and it refuses owners that are revoked or bound to a different lane.
            if (tab is { } account
                && account.Trading is { } exchangeContext
                && exchangeContext.Equals(lane.Context)
                && contractOwners.TryGetValue(lane.Context, out var owner)
                && owner.Lane == lane && !owner.Revoked)
            {
                return GetComponent<MarketSimulator>().TryCaptureStrategyMarket(
                    owner.StrategyMarket,
                    lane.Context,
                    tab.Instrument,
                    lane.Generation,
                    contractClock,
                    out evidence);
            }
            return false;
        }

        /// <summary>
        /// Each tick has two phases. First, evidence is refreshed for every unfinished instrument
        /// once the owner has started and recovered. Second, at most one strategy step is started,
        /// under stricter gates.
        /// </summary>
        void TickContractStrategies(
            ContractOwner owner,
            MarketSimulator market)
        {
            if (owner.Revoked || owner.Lane == null || market == null
                || !owner.Starting.IsCompleted || !owner.Recovered)
            {
                return;
            }
            foreach (var key in owner.Lane.SnapshotStrategies()
                         .Where(ContractStrategyUnfinished)
                         .Select(view => view.Target.Instrument)
                         .Distinct())
            {
                // A failed capture drops the lane's evidence for that instrument instead of
                // leaving it at its last value.
                if (market.TryCaptureStrategyMarket(
                        owner.StrategyMarket, owner.Context, key,
                        owner.Generation, contractClock, out var evidence))
                {
                    owner.Lane.ObserveStrategyMarket(evidence);
                }
                else owner.Lane.InvalidateStrategyMarket(key);
            }
            // Only one step task may be in flight, and steps are spaced at least 250 monotonic
            // milliseconds apart.
            if (!ContractEntitled()
                || !owner.Armed() || !owner.SocketReady()
                || (owner.StrategyStep != null && !owner.StrategyStep.IsCompleted)
                || contractClock.MonotonicMilliseconds < owner.NextStrategyStep)
            {
                return;
            }
            var views = owner.Lane.SnapshotStrategies()
                .Where(ContractStrategyUnfinished).ToArray();
            if (views.Length == 0) return;
            // Round robin over the current snapshot. Masking with `int.MaxValue` keeps the index
            // non-negative after the post-increment overflows: a cursor at `int.MinValue` masks to
            // 0. With 3 views, cursor 7 picks index 1.
            var view = views[(owner.StrategyCursor++ & int.MaxValue) % views.Length];
            owner.NextStrategyStep = contractClock.MonotonicMilliseconds + 250;
            // Recovery reads run at most every 3000 ms. Example: at t=10000 with
            // `NextStrategyRead` 9000, this step reads and the next read waits until 13000, while
            // steps at 10250…12750 skip it.
            var read = contractClock.MonotonicMilliseconds >= owner.NextStrategyRead;
            if (read)
                owner.NextStrategyRead = contractClock.MonotonicMilliseconds + 3000;
            // Storing the task makes the next tick see it unfinished and skip starting another.
            owner.StrategyStep = RunContractStrategyAsync(owner, view, read);
        }

        /// <summary>
        /// Hands the runner a recovery callback, a snapshot source, a currentness check and a step
        /// function. Every exception is swallowed here, so the stored `StrategyStep` never faults.
        /// Unless the owner is revoked, a failure invalidates the instrument's evidence, so the
        /// next tick recaptures it.
        /// </summary>
        async Task RunContractStrategyAsync(
            ContractOwner owner,
            StrategyView view,
            bool read)
        {
            try
            {
                await ContractStrategyStepRunner.RunAsync(
                    view,
                    async () =>
                    {
                        if (read)
                            await owner.Lane.RecoverStrategyAsync(
                                view, owner.Stop.Token);
                    },
                    owner.Lane.SnapshotStrategies,
                    () => !owner.Revoked && owner.Current(),
                    current => owner.Lane.StepStrategyAsync(
                        current, owner.Stop.Token));
            }
            catch
            {
                if (!owner.Revoked)
                    owner.Lane.InvalidateStrategyMarket(view.Target.Instrument);
            }
        }

        /// <summary>
        /// Empty when no session exists.
        /// </summary>
        public IReadOnlyList<DynamicExitStrategy> BingXDynamicExits =>
            bingx?.DynamicExits ?? Array.Empty<DynamicExitStrategy>();

        /// <summary>
        /// Starts or restarts automation for one position and records which tab and revision it was
        /// bound from. The trace scope is named by mode and is disposed on every path.
        /// </summary>
        public void EnableTabDynamicExit(
            ChartTabContext tab,
            AccountPosition position,
            DynamicExitSettings preset,
            bool trailing,
            bool restart = false)
        {
            var trace = new OrderCommandTrace(
                trailing ? "A09_trailing_preset" : "A10_decay_preset",
                tab?.Instrument.Symbol);
            try
            {
                if (tab?.Trading is { } profile)
                    OrderCommandTrace.BindProfile(profile, bingxLease.Generation);
            // Any busy flag, training or update mode, disabled trading, an unreadable or stale tab
            // account, or a position that is not among the account's current positions aborts the
            // call with an exception rather than returning.
            if (TrainingSession.Enabled || TerminalUpdateManager.InstallationRequested || dynamicExitInFlight || !BingXTradingEnabled
                || BingXCommandInFlight || BingXRefreshing
                || executionRefreshInFlight
                || bingx.Busy || !TryReadTabAccount(tab,
                    out var account, out var fresh)
                || !fresh || position == null
                || !account.Positions.Any(p => p == position)
                || !account.Snapshot.Context.Equals(BingXContext.Value))
            {
                throw new InvalidOperationException(
                    "Select a fresh original position and enable account trading.");
            }
            // An active binding made from another tab object or an older revision is paused
            // first. Without `restart` the call then throws; with `restart` it continues and
            // replaces the binding. Bindings in other phases are replaced without a pause.
            if (dynamicExitBindings.TryGetValue(position.Key, out var bound)
                && bound.State.Phase == DynamicExitPhase.Active
                && (!ReferenceEquals(bound.Tab, tab)
                    || bound.Revision != tab.TradingRevision))
                {
                    bingx.PauseDynamicExitBinding(position.Key);
                    if (!restart) throw new InvalidOperationException(
                        "Original chart binding changed; review and restart presets explicitly.");
                }
            // The current Unix time in milliseconds is passed as the start time.
            var state = bingx.EnableDynamicExit(
                position.Key,
                position.ExchangeId,
                preset,
                trailing,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                restart);
            // Storing the tab and its revision lets the poller detect a later chart change and
            // pause the binding.
            dynamicExitBindings[position.Key] = new DynamicExitBinding
            {
                Tab = tab, Revision = tab.TradingRevision, State = state
            };
            // Example: a trailing-only preset on symbol S in phase `Inactive` yields "S: TRAIL
            // Inactive".
            BingXDynamicExitNotice = position.Key.Instrument.Symbol + ": "
                + (state.Settings.Trailing ? "TRAIL " : "")
                + (state.Settings.Decay ? "DECAY " : "")
                + state.Phase;
            OrderCommandTrace.StagePoint(
                "S09",
                "local_strategy_notice_updated; not GPU presentation or native protection");
            }
            finally { trace?.Dispose(); }
        }

        /// <summary>
        /// Unlike enabling, this needs no fresh position. It does need an idle session, a tab whose
        /// context and instrument match the key, and a fresh account read.
        /// </summary>
        public void StopTabDynamicExit(ChartTabContext tab, PositionKey key)
        {
            if (bingx == null || dynamicExitInFlight
                || BingXCommandInFlight || BingXRefreshing || executionRefreshInFlight
                || tab?.Trading is not { } context
                || !context.Equals(key.Context)
                || !tab.Instrument.Equals(key.Instrument)
                || !TryReadTabAccount(tab, out _, out var fresh) || !fresh)
                throw new InvalidOperationException(
                    "Refresh the original account and wait for its commands.");
            bingx.StopDynamicExit(key);
            dynamicExitBindings.Remove(key);
            BingXDynamicExitNotice =
                "Automation stopped; exchange SL/TP retained.";
        }

        /// <summary>
        /// Skipped while any other command is running, or before both the step time and the poll
        /// time have passed. The next poll waits one `CommandClock` unit.
        /// </summary>
        internal async Task PollBingXDynamicExitsAsync()
        {
            if (bingx == null || dynamicExitInFlight || BingXEntryReserved
                || BingXCommandInFlight || BingXRefreshing || executionRefreshInFlight
                || bingx.Busy || TrainingSession.Enabled || TerminalUpdateManager.InstallationRequested
                || CommandClock.Invoke() < nextDynamicExitStep
                || CommandClock.Invoke() < nextDynamicExitPoll)
            {
                return;
            }
            nextDynamicExitPoll = CommandClock.Invoke() + 1;
            try
            {
                // Chase work, then entry presets, take precedence; when either reports work done,
                // no dynamic exit is stepped this poll.
                if (await PollBingXChaseAsync()) return;
                if (await PollEntryPresetsAsync()) return;
            }
            catch (Exception exception)
                when (exception is InvalidOperationException
                    || exception is System.IO.IOException)
            {
                BingXDynamicExitNotice = exception.Message;
                return;
            }
            catch (Exception)
            {
                BingXDynamicExitNotice =
                    "Entry preset observation requires review.";
                return;
            }
            // Capturing the session keeps the whole pass on one session even if `bingx` is
            // replaced during an await.
            var session = bingx;
            // Iterating over a snapshot allows removal inside the loop. At most one binding is
            // stepped per call, starting at `dynamicExitCursor`, and stale bindings passed on the
            // way are pruned.
            var workset = dynamicExitBindings.ToArray();
            if (workset.Length == 0) return;
            try
            {
                for (var offset = 0; offset < workset.Length; offset++)
                {
                    var row = workset[(dynamicExitCursor + offset)
                        % workset.Length];
                    var binding = row.Value;
                    // Only bindings whose state the session still tracks and that are still
                    // `Active` are kept.
                    if (!session.DynamicExits.Contains(binding.State)
                        || binding.State.Phase != DynamicExitPhase.Active)
                    {
                        dynamicExitBindings.Remove(row.Key);
                        continue;
                    }
                    // A changed revision or a tab now trading another context pauses the
                    // automation and drops the binding.
                    if (binding.Tab.TradingRevision != binding.Revision
                        || binding.Tab.Trading is not { } current
                        || !current.Equals(row.Key.Context))
                    {
                        session.PauseDynamicExitBinding(row.Key);
                        dynamicExitBindings.Remove(row.Key);
                        continue;
                    }
                    // Returns without moving the cursor, so the same binding is tried first once
                    // trading is enabled again.
                    if (!BingXTradingEnabled) return;
                    // The cursor moves past the chosen row before the await. Example: with 3
                    // bindings and cursor 2, offset 0 picks row 2 and the cursor becomes 0.
                    dynamicExitCursor = (dynamicExitCursor + offset + 1)
                        % workset.Length;
                    var result = await StepBingXDynamicExitAsync(
                        binding.Tab, row.Key);
                    // A null result appends the session's pause notice only when the session is
                    // not armed.
                    BingXDynamicExitNotice = row.Key.Instrument.Symbol + ": "
                        + binding.State.Phase + " · "
                        + binding.State.Reason
                        + (result.HasValue ? " · "
                            + result.Value.Outcome
                            : !session.Armed ? " · paused: "
                            + session.Notice : "");
                    return;
                }
            }
            catch (Exception exception)
                when (exception is InvalidOperationException
                    || exception is System.IO.IOException
                    || exception is ArgumentException)
            {
                BingXDynamicExitNotice = exception.Message;
            }
            catch (Exception)
            {
                BingXDynamicExitNotice =
                    "Strategy stopped; review original account.";
            }
        }

        /// <summary>
        /// Returns null without side effects when a guard fails. Otherwise it sets the in-flight
        /// flag and the next step time (5 `CommandClock` units ahead) before any await, and the
        /// finally block clears the flag on every path.
        /// </summary>
        internal async Task<TradingCommandResult?> StepBingXDynamicExitAsync(
            ChartTabContext tab,
            PositionKey key)
        {
            var session = bingx;
            if (dynamicExitInFlight ||
                CommandClock.Invoke() < nextDynamicExitStep
                || session == null || TrainingSession.Enabled || TerminalUpdateManager.InstallationRequested
                || !BingXTradingEnabled || BingXCommandInFlight
                || BingXRefreshing || executionRefreshInFlight
                || session.Busy || tab == null
                || tab.Trading is not { } context
                || !context.Equals(key.Context)
                || !tab.Instrument.Equals(key.Instrument)
                || !TryReadTabAccount(tab, out var account, out var fresh)
                || !fresh) return null;
            var lease = bingxLease;
            var binding = tab.TradingRevision;
            dynamicExitInFlight = true;
            nextDynamicExitStep = CommandClock.Invoke() + 5;
            DynamicExitPlan plan = null;
            var begun = false;
            try
            {
                // `SingleOrDefault` throws if two states share the key; that exception is rethrown
                // after the flag is cleared.
                var state = session.DynamicExits.SingleOrDefault(strategy =>
                    strategy.Position.Equals(key));
            if (state == null
                || state.Phase != DynamicExitPhase.Active) return null;
            var marketRead = await session.ReadDynamicExitMarket(
                key.Instrument.Symbol);
            // Every guard is checked again after the await, because the session, lease, tab
            // revision or busy flags may have changed while the market read ran.
            if (marketRead.Outcome != TradingCommandOutcome.Confirmed
                || !ReferenceEquals(session, bingx)
                || !Registry.IsCurrent(lease)
                || tab.TradingRevision != binding
                || TrainingSession.Enabled
                || TerminalUpdateManager.InstallationRequested
                || !BingXTradingEnabled || BingXCommandInFlight
                || BingXRefreshing || executionRefreshInFlight
                || session.Busy
                || !TryReadTabAccount(tab, out account, out fresh)
                || !fresh) return null;
            // A disabled leg is priced from the mark. The plan gets the older of the two price
            // times along with the local wall-clock time.
            var observedTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var stopObservedTime = session.DynamicPriceTime(
                state.Settings.Trailing
                    ? state.StopBasis
                    : DynamicExitPriceBasis.Mark);
            var takeObservedTime = session.DynamicPriceTime(
                state.Settings.Decay
                    ? state.TakeBasis
                    : DynamicExitPriceBasis.Mark);
            plan = session.PlanDynamicExit(
                key,
                session.DynamicPrice(state.Settings.Trailing
                    ? state.StopBasis : DynamicExitPriceBasis.Mark),
                Math.Min(stopObservedTime, takeObservedTime),
                observedTime,
                session.DynamicPrice(state.Settings.Decay
                    ? state.TakeBasis : DynamicExitPriceBasis.Mark));
            if (plan == null) return null;
            // A crossed take profit closes the full quantity at the display price while keeping
            // protection. Otherwise a positive stop moves the protection order, and with neither
            // it places a take-profit limit close.
            var crossed = plan.TakeProfitCrossed;
            var moveStop = !crossed && plan.StopLoss > 0m;
            var position = account.Positions.SingleOrDefault(p =>
                p.Key.Equals(key) && p.ExchangeId == plan.ExchangeId);
            // The protection order must exist and match the plan's revision; otherwise the plan is
            // sent to review and no command is issued.
            var protection = CaptureProtectionDrag(
                tab, position, moveStop);
            if (protection == null || protection.Revision != plan.Revision)
            {
                session.ReviewDynamicExit(plan, "Original protection order unavailable or ambiguous.");
                return null;
            }
            // Rounded to the contract precision: with precision 2, 101.236 becomes 101.24. An
            // unchanged price sends nothing unless the take profit has crossed.
            var displayPrice = decimal.Round(moveStop
                ? plan.StopLoss : plan.TakeProfit,
                session.Contract.PricePrecision);
            if (displayPrice == protection.Price && !crossed) return null;
            var intent = tab.CaptureIntent(Guid.NewGuid().ToString("N"));
            // Only the price and quantity fields of the chosen kind are non-zero; the others are
            // 0.
            var command = new TradingCommand(
                intent,
                crossed
                    ? TradingCommandKind.CloseMarket
                    : moveStop
                    ? TradingCommandKind.SetStopLoss
                    : TradingCommandKind.SetTakeProfit,
                key.Side,
                crossed ? state.Quantity : 0m,
                crossed ? displayPrice : 0m,
                moveStop ? displayPrice : 0m,
                moveStop || crossed
                    ? 0m : displayPrice,
                plan.ExchangeId,
                0,
                plan.Revision,
                protection.Order.ExchangeId,
                protection.Order.TriggerBy,
                plan.PositionMode);
            // The session records the plan as begun before execution. `begun` tells the catch
            // block that completion is still owed.
            var captured = Commands.Capture(command);
            if (crossed)
            {
                session.BeginDynamicCrossedExit(plan, command);
            }
            else
            {
                session.BeginDynamicExit(plan, moveStop, displayPrice);
            }
            begun = true;
            preparedEntry = null;
            var result = await ExecuteTabCommandAsync(captured);
            // Clearing `begun` before completing stops the catch block from completing the plan a
            // second time if `CompleteDynamicExit` throws.
            begun = false;
            session.CompleteDynamicExit(plan, result.Outcome);
            if (ReferenceEquals(session, bingx) && Registry.IsCurrent(lease))
            {
                Registry.TryObserve(lease, new ConnectionObservation(
                    session.Connected, false, session.Armed));
            }
            return result;
            }
            catch
            {
                if (begun)
                {
                    session.CompleteDynamicExit(
                        plan, TradingCommandOutcome.Unknown);
                }
                throw;
            }
            finally
            {
                dynamicExitInFlight = false;
                // These are reported only while the session and lease are still current. A
                // disconnected session also invalidates the cached account for the context.
                if (ReferenceEquals(session, bingx)
                    && Registry.IsCurrent(lease))
                {
                    if (!session.Connected)
                        Accounts.Invalidate(lease, key.Context);
                    Registry.TryObserve(lease, new ConnectionObservation(
                        session.Connected, false, session.Armed));
                }
            }
        }

        /// <summary>
        /// Registers the preset binding before the entry runs and sends the preset to review if the
        /// entry fails or throws. Only an accepted non-limit entry is observed right away; an
        /// accepted limit entry stays bound in `entryPresetBindings` for later polls.
        /// </summary>
        async Task<TradingCommandResult> SubmitPresetEntryAsync(
            PreparedTabEntry prepared)
        {
            var session = bingx;
            var preset = session.CaptureEntryPreset(
                prepared.Captured.Command,
                prepared.EntryPreset);
            EntryPresetBinding binding = null;
            if (preset != null)
            {
                binding = new EntryPresetBinding
                {
                    Session = session,
                    Row = preset,
                    Tab = prepared.Tab,
                    Revision = prepared.BindingRevision
                };
                entryPresetBindings.Add(binding);
            }
            try
            {
                var result = await ExecuteTabCommandAsync(
                    prepared.Captured);
                // Anything but `Accepted` (rejected or unconfirmed) leaves the preset for manual
                // review.
                if (preset != null
                    && result.Outcome != TradingCommandOutcome.Confirmed)
                {
                    session.ReviewEntryPreset(
                        preset,
                        "Entry rejected or unconfirmed; reconcile original intent and start presets manually.");
                }
                if (binding != null
                    && result.Outcome == TradingCommandOutcome.Confirmed)
                {
                    if (prepared.Preview.Command.Kind != TradingCommandKind.LimitEntry)
                    {
                        await ObserveBoundEntryPresetAsync(binding);
                    }
                }
                return result;
            }
            catch
            {
                // The binding stays registered after an exception; only the preset is flagged, and
                // the exception is rethrown.
                if (preset != null)
                {
                    session.ReviewEntryPreset(
                        preset,
                        "Entry interrupted; inspect original intent before starting presets.");
                }
                throw;
            }
        }
    }
}
