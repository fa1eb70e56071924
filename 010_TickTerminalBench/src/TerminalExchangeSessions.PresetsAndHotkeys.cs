/*
 * Watches waiting entry presets for fills and starts their dynamic exits, refreshes fill and
 * closed-position history, routes chart hotkeys to entries and limit, half or market exits, guards
 * shared execution-journal ownership, tracks limit-order display state, and starts or restores
 * simulated sessions. Nearly every path captures the current session, lease and tab revision,
 * waits until the in-flight flags clear, then rechecks those captures before acting. The flags
 * dynamicExitInFlight, executionRefreshInFlight and accountResolutionInFlight are shared between
 * these methods, so one operation holds off the others. If anything changes during a wait, the
 * operation is dropped or thrown instead of acting on the new account.
 */
using Lynx.Trading;
using System;
using System.Linq;
using System.Threading.Tasks;
using TickTerminalBench;
using TickTerminalBench.BingX;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench
{
    public sealed partial class TerminalExchangeSessions : MonoBehaviour
    {
        /// <summary>
        /// Polls one waiting entry preset per call and returns true only when one was observed, so
        /// callers can tell whether a poll ran.
        /// </summary>
        internal async Task<bool> PollEntryPresetsAsync()
        {
            // Drops bindings whose session is no longer the live BingX session, or whose row has
            // left the "Waiting" phase, so only live presets stay in rotation.
            entryPresetBindings.RemoveAll(b => b.Session != bingx || b.Row.Phase != "Waiting");
            if (entryPresetBindings.Count == 0 ||
                !BingXTradingEnabled ||
                CommandClock() < nextEntryPresetPoll)
                return false;
            // The next poll time is set before the await, so overlapping callers are spaced by
            // five CommandClock units even while the observation is still running.
            nextEntryPresetPoll = CommandClock() + 5;
            // Round-robin selection: with 3 bindings and entryPresetCursor at 4, index 4 % 3 = 1
            // is observed and the cursor moves to 5.
            var binding = entryPresetBindings[entryPresetCursor++ % entryPresetBindings.Count];
            await ObserveBoundEntryPresetAsync(binding);
            return true;
        }

        /// <summary>
        /// A binding stays valid only while the same session and lease are live and the tab's
        /// trading revision and context are unchanged. The symbol must still match and training or
        /// update installation must not be active.
        /// </summary>
        private bool EntryBindingCurrent(EntryPresetBinding b) =>
            b.Session == bingx && Registry.IsCurrent(bingxLease) &&
            b.Tab.TradingRevision == b.Revision &&
            b.Tab.Trading.HasValue && b.Tab.Trading.Value.Equals(BingXContext.Value) &&
            b.Tab.Instrument.Symbol == b.Row.Symbol && !TrainingSession.Enabled &&
            !TerminalUpdateManager.InstallationRequested;

        private async Task ObserveBoundEntryPresetAsync(EntryPresetBinding b)
        {
            // A stale binding is never started automatically; the row is sent to review with a
            // message, and the user must start it by hand.
            if (!EntryBindingCurrent(b))
            {
                b.Session.ReviewEntryPreset(b.Row,
                    "Original chart binding changed; start presets manually after review.");
                return;
            }
            // Skips quietly while any other command, refresh or dynamic exit is running, so the
            // binding stays queued for a later poll.
            if (!BingXTradingEnabled || BingXCommandInFlight || BingXRefreshing ||
                executionRefreshInFlight || b.Session.Busy || dynamicExitInFlight) return;
            // Marks the dynamic exit as in flight before the await, which holds off execution
            // refreshes and makes the exit and entry paths wait.
            dynamicExitInFlight = true;
            try
            {
                var entry = await b.Session.ObserveEntryPreset(b.Row);
                // The fill read is asynchronous, so the binding is checked again afterwards; a
                // chart change during the read sends the row to review.
                if (!EntryBindingCurrent(b))
                {
                    b.Session.ReviewEntryPreset(b.Row,
                        "Original chart changed while reading fill; no automatic start.");
                    return;
                }
                // Activation also requires that no command or refresh began during the read, so
                // the exit is never started alongside another order.
                if (entry.Outcome == TradingCommandOutcome.Confirmed && BingXTradingEnabled &&
                    !BingXCommandInFlight && !BingXRefreshing && !executionRefreshInFlight)
                {
                    var state = b.Session.ActivateEntryPreset(b.Row);
                    // A null state means no position is ready, so no exit binding is recorded. A
                    // non-null state is keyed by position and replaces any earlier binding for it.
                    if (state != null)
                        dynamicExitBindings[state.Position] = new DynamicExitBinding
                        { Tab = b.Tab, Revision = b.Revision, State = state };
                }
                BingXDynamicExitNotice = b.Row.Symbol + ": entry preset " + b.Row.Phase + " · " + b.Row.Reason;
            }
            catch (Exception e)
            {
                b.Session.ReviewEntryPreset(b.Row,
                    "Preset activation requires review; existing SL/TP retained.");
                // Only invalid-operation and IO messages are shown to the user; other exception
                // messages are replaced by a generic notice.
                BingXDynamicExitNotice = e is InvalidOperationException or System.IO.IOException
                    ? e.Message : "Entry preset requires review.";
            }
            finally
            {
                dynamicExitInFlight = false;
                // Runs even after a failure, but only while the session is still current, so a
                // replaced session never publishes into the new lease.
                if (b.Session == bingx && Registry.IsCurrent(bingxLease))
                {
                    // The wallet may have changed after the entry fill. Publish the current
                    // account state once, rather than waiting for the next periodic snapshot.
                    if (b.Session.Connected && b.Session.AccountSnapshot != null)
                        Accounts.Publish(bingxLease, b.Session.AccountSnapshot);
                    else Accounts.Invalidate(bingxLease, BingXContext.Value);
                    Registry.TryObserve(
                        bingxLease,
                        new ConnectionObservation(b.Session.Connected, false, b.Session.Armed));
                }
            }
        }

        /// <summary>
        /// Pushes BingX closed positions and fills into the trade simulator. The import is skipped
        /// when the same ClosedPositions instance has already been imported.
        /// </summary>
        private void PublishBingXHistory()
        {
            if (bingx == null || importedHistory == bingx.ClosedPositions) return;
            var simulator = GetComponent<TradeStateSimulator>();
            if (simulator == null) return;
            simulator.ImportBingXHistory(new TradingContext(bingx.Connection, TradingMode.Real),
                bingx.ClosedPositions, bingx.Executions);
            // Records the imported list instance, so the reference check above skips re-imports
            // until the session returns a new list.
            importedHistory = bingx.ClosedPositions;
        }
        public bool BingXExecutionsRefreshing => executionRefreshInFlight;
        /// <summary>
        /// Joins the session's execution and accounting notices with a space; without a session it
        /// asks for a connection.
        /// </summary>
        public string BingXExecutionNotice =>
            bingx == null ? "Connect an account to read fills."
                : bingx.ExecutionNotice + " " + bingx.AccountingNotice;
        /// <summary>
        /// Returns an empty array rather than null when no session exists, so callers can enumerate
        /// without a null check.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<ClosedAccountPosition> BingXClosedPositions =>
            bingx?.ClosedPositions ?? Array.Empty<ClosedAccountPosition>();
        public System.Collections.Generic.IReadOnlyList<AccountExecution> BingXExecutions =>
            bingx?.Executions ?? Array.Empty<AccountExecution>();
        public decimal? BingXInitialEntryRisk(AccountPosition position) =>
            bingx?.InitialEntryRisk(position);
        /// <summary>
        /// Fetches fills and then closed-position accounting for a time window, and returns true
        /// only if the fills changed and the same session and lease are still current.
        /// </summary>
        public async Task<bool> RefreshBingXExecutionsAsync()
        {
            // Captures the session and lease so that, after each await, a replaced or revoked
            // account can be told apart from the current one.
            var session = bingx; var lease = bingxLease;
            if (session == null || !Registry.IsCurrent(lease) ||
                executionRefreshInFlight || dynamicExitInFlight || BingXEntryReserved || BingXRefreshing ||
                BingXCommandInFlight || session.Busy || TrainingSession.Enabled) return false;
            executionRefreshInFlight = true;
            try
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Unix milliseconds. After a prior refresh the window restarts one minute (60,000
                // ms) before the last fill, so ExecutionsThrough 1,000,000 gives from 940,000. The
                // first read looks back 24 hours.
                var from = session.ExecutionsThrough > 0
                    ? Math.Max(1L, session.ExecutionsThrough - 60000L) : now - 86400000L;
                // Caps the window at seven days after from, so a long gap is caught up over
                // several refreshes instead of one large request.
                var through = Math.Min(now, from + 604800000L);
                bool updated = await session.RefreshExecutions(from, through);
                // Accounting is refreshed only after the fills update, and only while the session
                // and lease are unchanged.
                bool accounted = updated && session == bingx &&
                    Registry.IsCurrent(lease) &&
                    await session.RefreshClosedAccounting(from, through);
                return updated && session == bingx && Registry.IsCurrent(lease);
            }
            finally
            {
                // Only attempts that got past the guard reach this finally. A rejected call leaves
                // the schedule alone, while any attempt, even a failed one, delays the next poll
                // by 60 seconds.
                executionRefreshInFlight = false;
                nextExecutionRefresh = Time.realtimeSinceStartupAsDouble + 60;
            }
        }

        private void PollBingXExecutions()
        {
            if (bingx == null || !BingXConnected || BingXRefreshing || BingXCommandInFlight ||
                bingx.Busy || executionRefreshInFlight ||
                Time.realtimeSinceStartupAsDouble < nextExecutionRefresh)
                return;
            // Fire-and-forget; the guard above and the in-flight flag inside the refresh prevent
            // overlapping runs.
            _ = RefreshBingXExecutionsAsync();
        }

        /// <summary>
        /// Sends a limit, half-limit or market close for the chart's selected position, built from
        /// the cached account snapshot without fetching a new one.
        /// </summary>
        private async Task<TradingCommandResult> ExecuteCachedLimitExitAsync(
            ChartTabContext tab, bool marketClose = false, bool half = false)
        {
            BindCachedMarketTab(tab);
            var session = bingx; var lease = bingxLease; var revision = tab.TradingRevision;
            // The input timestamp is captured before waiting, so the exit keeps the moment the
            // user pressed the key, not the moment it was sent.
            long capturedInputAt = session.LimitExitInputTimestamp;
            // Held for the whole wait-and-submit sequence and cleared in the finally block, even
            // when the wait throws.
            accountResolutionInFlight = true;
            try
            {
                var wait = System.Diagnostics.Stopwatch.StartNew();
                // Polls every 10 ms while any other account work is running. Each pass fails if
                // the session, lease or tab revision changed, and the whole wait is capped at 30
                // seconds.
                while (session.Busy || BingXRefreshing || singleCommandInFlight ||
                       executionRefreshInFlight || dynamicExitInFlight ||
                       batchInFlight || entryPreparationInFlight)
                {
                    if (session != bingx || !Registry.IsCurrent(lease) ||
                        revision != tab.TradingRevision)
                        throw new InvalidOperationException("Original account changed while waiting.");
                    if (wait.ElapsedMilliseconds > 30000)
                        throw new InvalidOperationException("Original account operation remains unresolved.");
                    await Task.Delay(10);
                }
                // The wait may end just as state changes, so the captures and the trading-enabled
                // state are checked once more before signing.
                if (session != bingx || !Registry.IsCurrent(lease) ||
                    tab.TradingRevision != revision || !BingXTradingEnabled)
                    throw new InvalidOperationException("Enable the original account before exit.");
                // Pumps pending private updates into the session before reading the snapshot, so
                // the position and revision come from one consistent state.
                session.PumpPrivateState();
                var snapshot = session.AccountSnapshot;
                // Select from the same complete snapshot revision as the signed command.
                var position = PositionTargetSelection.Select(
                    snapshot.Positions.Where(p => p.Key.Instrument.Equals(tab.Instrument)).ToArray(),
                    tab.SelectedPositionSide, session.Hedge);
                var market = GetComponent<MarketSimulator>();
                // Uses the simulator's last price only when it shows this chart's instrument;
                // otherwise the price stays 0.
                decimal marketPrice = market != null && market.CurrentInstrument.Equals(tab.Instrument) &&
                    market.LastPrice > 0 ? Convert.ToDecimal(market.LastPrice) : 0;
                // The cached limit-exit price is derived only from a real market price; a 0 is
                // passed through unchanged.
                if (marketPrice > 0) marketPrice = session.CachedLimitExitPrice(tab.Instrument.Symbol, marketPrice);
                // The signed command is the target selected above from this chart's locked
                // account; a fresh exchange snapshot must not replace the user's selection.
                var command = new TradingCommand(
                    tab.CaptureIntent(Guid.NewGuid().ToString("N")), marketClose ? TradingCommandKind.CloseMarket : half ? TradingCommandKind.CloseHalfLimit : TradingCommandKind.CloseLimit, position.Key.Side, 0, marketClose ? 0 : marketPrice, 0,
                    0, position.ExchangeId, 0, snapshot.Revision, null, null,
                    session.Hedge ? TradingPositionMode.Hedge : TradingPositionMode.OneWay);
                // Clears any staged entry so it cannot be submitted after this exit.
                preparedEntry = null;
                // Stores the captured input time against the matching input kind on the session
                // before submitting.
                if (marketClose) session.SetMarketCloseInput(capturedInputAt);
                else session.SetLimitExitInput(capturedInputAt);
                return await ExecuteTabCommandAsync(Commands.Capture(command));
            }
            finally { accountResolutionInFlight = false; }
        }

        private static string ManagedJournalDirectory =>
            System.IO.Path.Combine(Application.persistentDataPath, "contract-execution");

        /// <summary>
        /// Admission pre-check: non-BingX venues always pass. A BingX context passes only if every
        /// other owner on the same venue is revoked and its drain task completed without fault or
        /// cancellation.
        /// </summary>
        private bool CanCaptureManagedBingX(TradingContext context)
        {
            if (context.Connection.Venue.Exchange != "BINGX") return true;
            // Prior environments revoked during this execution must have completed their
            // protection drain before this owner acquires the shared journal.
            foreach (var old in contractOwners.Values)
                if (old.Context.Connection.Venue.Equals(context.Connection.Venue))
                {
                    if (!old.Revoked || old.Draining == null || !old.Draining.IsCompleted ||
                        old.Draining.IsFaulted || old.Draining.IsCanceled) return false;
                }
            return true;
        }

        /// <summary>
        /// Validation callback for the managed lease. It throws if the journal's data path for the
        /// context differs from the given path, compared without case. It then takes the writer
        /// lock while loading the journal, account configuration and protection state, releasing it
        /// when the method returns.
        /// </summary>
        private static void ValidateManagedStore(TradingContext context, string path)
        {
            var store = new Lynx.Trading.Persistence.FileExecutionJournal(
                System.IO.Path.GetDirectoryName(path));
            if (!string.Equals(store.DataPath(context), System.IO.Path.GetFullPath(path),
                    StringComparison.OrdinalIgnoreCase))
                throw new System.IO.InvalidDataException("Original managed execution journal identity changed.");
            using var acquired = store.AcquireWriter(context);
            store.Load(context);
            store.LoadAccountConfiguration(context);
            store.LoadProtection(context);
        }

        /// <summary>
        /// Attaches the shared journal lease to a BingX owner; other venues return without a lease.
        /// </summary>
        private void AcquireManagedBingXOwner(ContractOwner owner)
        {
            if (owner.Context.Connection.Venue.Exchange != "BINGX") return;
            if (owner.ManagedLease != null) throw new InvalidOperationException("Managed lease already attached.");
            // Same drain rule as CanCaptureManagedBingX, but it excludes the owner itself and
            // throws instead of returning false.
            foreach (var old in contractOwners.Values)
                if (old != owner && old.Context.Connection.Venue.Equals(owner.Context.Connection.Venue) &&
                    (!old.Revoked || old.Draining == null || !old.Draining.IsCompleted ||
                     old.Draining.IsFaulted || old.Draining.IsCanceled))
                    throw new ManagedOwnerAdmissionException(
                        "Wait for the original BingX execution owner to drain before " +
                        "enabling another profile.", null);
            try
            {
                owner.ManagedLease = new ManagedNativeOwnerLease(
                    owner.Context, ContractJournalDirectory,
                    ContractOwnershipDirectory(owner.Context), ValidateManagedStore);
                // Recheck both the ownership lease and the owner's lifetime at the last
                // signing boundary so native SL/TP normalization cannot outlive either.
                bingx.BindManagedExecutionLease(() => owner.ManagedLease != null &&
                    owner.ManagedLease.IsCurrent && !owner.Revoked && owner.Current());
            }
            catch (Exception e)
            {
                // If the lease constructor itself threw, ManagedLease is still null and nothing is
                // disposed. A lease created before a later failure is released.
                owner.ManagedLease?.Dispose();
                throw new ManagedOwnerAdmissionException(
                    "Managed BingX execution is disabled. Restore the original BingX profile " +
                    "and execution journal, and ensure ownership storage is available. " +
                    "Another Lynx process may still own this environment.", e);
            }
        }

        /// <summary>
        /// Routes a chart hotkey. Entry actions prepare a preview and submit it; "limit", "half"
        /// and "close" go through the cached exit path; "cancel" needs a bound, enabled account.
        /// </summary>
        public async Task<TradingCommandResult> ExecuteTabHotkeyAsync(
            ChartTabContext tab, string action,
            decimal margin = 0, int leverage = 0,
            decimal stopPercent = 0, decimal takePercent = 0,
            SmartStopLossPlan smartStop = null,
            DynamicExitSettings entryPreset = default)
        {
            if (TrainingSession.Enabled || TerminalUpdateManager.InstallationRequested || bingx == null)
                throw new InvalidOperationException("Real trading requires a connected account outside training/update mode.");
            if (action == "entry" || action == "smart-entry")
            {
                if (action == "smart-entry" && smartStop == null)
                    throw new InvalidOperationException(
                        "Capture Smart SL from the original chart first.");
                // In hedge mode the user must have picked a side; in one-way mode entries are
                // always long.
                var direction = bingx.Hedge
                    ? tab.SelectedPositionSide ?? throw new InvalidOperationException(
                        "Select LONG or SHORT before using an entry hotkey.")
                    : PositionSide.Long;
                // The Smart SL plan is passed only for "smart-entry", so a plain entry never
                // carries a stale plan.
                var preview = await PrepareTabExecutionEntryAsync(
                    tab, direction == PositionSide.Long, margin, leverage, stopPercent, takePercent,
                    null, action == "smart-entry" ? smartStop : null, entryPreset);
                // Trading is enabled only after the preview succeeds, so a rejected preview never
                // leaves trading switched on.
                if (!BingXTradingEnabled &&
                    !TrySetBingXTrading(tab.Trading.Value, true, out var reason))
                    throw new InvalidOperationException(reason);
                return await SubmitTabEntryAsync(tab, preview);
            }
            if (action == "limit") return await ExecuteCachedLimitExitAsync(tab);
            if (action == "half") return await ExecuteCachedLimitExitAsync(tab, half: true);
            if (action == "close") return await ExecuteCachedLimitExitAsync(tab, true);
            // Any remaining action needs enabled trading, no command or refresh in progress, and a
            // tab bound to an account whose snapshot context matches the live BingX context.
            if (!BingXTradingEnabled || BingXCommandInFlight || BingXRefreshing || bingx.Busy ||
                !TryReadTabAccount(tab, out var account, out var fresh) || !fresh ||
                !account.Snapshot.Context.Equals(BingXContext.Value))
                throw new InvalidOperationException("Bind and enable the original account; a fresh snapshot is required.");
            if (action == "cancel") return await SubmitAccountCancelAsync(tab, preparedAccountCancel);
            if (action != "close" && action != "limit" && action != "half")
                throw new NotSupportedException("This BingX hotkey is not implemented.");
            var target = PositionTargetSelection.Select(account.Positions, tab.SelectedPositionSide, bingx.Hedge);
            if (action == "close") return await CloseTabPositionAsync(tab, target);
            var command = new TradingCommand(tab.CaptureIntent(Guid.NewGuid().ToString("N")), action == "half" ?
                TradingCommandKind.CloseHalfLimit : TradingCommandKind.CloseLimit, target.Key.Side, 0, 0, 0, 0,
                target.ExchangeId, 0, account.Snapshot.Revision, null, null,
                bingx.Hedge ? TradingPositionMode.Hedge : TradingPositionMode.OneWay);
            preparedEntry = null;
            return await ExecuteTabCommandAsync(Commands.Capture(command));
        }

        // Used only to authorize access to a legacy review database. It must
        // not grant a current profile or environment permission to inspect or trade.
        internal bool LegacyReviewContextCurrent(TradingContext context)
        {
            // Only real-mode contexts qualify, and none after contract shutdown. Bybit requires
            // credentials and ownership of the context at the client's current execution
            // generation.
            if (context.Mode != TradingMode.Real || contractShutdown) return false;
            if (context.Connection.Venue.Exchange == "BYBIT")
            {
                var client = GetComponent<BybitPrivateClient>();
                return client != null && client.HasCredentials &&
                    client.OwnsExecutionContext(context, client.ExecutionGeneration);
            }
            // BingX qualifies only when the exact context equals the live BingX context.
            return context.Connection.Venue.Exchange == "BINGX" && bingx != null &&
                BingXContext.HasValue && BingXContext.Value.Equals(context);
        }

        internal System.Collections.Generic.IReadOnlyList<LegacyStrategyReviewSource>
            CaptureLegacyReviewSources(TradingContext captured)
        {
            if (!LegacyReviewContextCurrent(captured))
                throw new InvalidOperationException("Bind the original real account before reviewing its saved strategies.");
            if (captured.Connection.Venue.Exchange == "BYBIT")
                return new[] { GetComponent<BybitPrivateClient>().CaptureLegacyStrategyReview(captured) };
            return bingx.CaptureLegacyStrategyReview(captured);
        }

        internal LimitOrderPresentation BeginLimitMove(ProtectionDrag drag, decimal price)
        {
            // The drag's lease is stored alongside the visual so the move stays tied to the drag
            // that began it.
            limitMoveLease = drag.Lease;
            // Orders without a client id are keyed as "exchange:" plus the exchange id, so
            // exchange id 42 gives "exchange:42".
            return limitMove = new LimitOrderPresentation(new OrderKey(drag.Tab.Trading.Value,
                drag.Tab.Instrument, string.IsNullOrEmpty(drag.Order.ClientId)
                    ? "exchange:" + drag.Order.ExchangeId : drag.Order.ClientId),
                price, LimitDisplayState.Sending, true, drag.Order.ClientId, drag.Order.ExchangeId);
        }
        internal void EndLimitMove(LimitOrderPresentation visual)
        {
            // Clears only when the given visual is still the current one, so ending an older move
            // cannot erase a newer one.
            if (limitMove == visual) limitMove = null;
        }
        public string BingXMarketReadinessWarning { get; private set; }
        public InstrumentKey BingXMarketWarningInstrument { get; private set; }

        /// <summary>
        /// Starts a placement under a fresh GUID client key in "N" form (32 hex digits, no
        /// hyphens).
        /// </summary>
        internal LimitOrderPresentation BeginLimitPlacement(TradingContext context,
            InstrumentKey instrument, decimal price, LimitDisplayState state) =>
            BeginLimitPlacement(new OrderKey(context, instrument, Guid.NewGuid().ToString("N")),
                price, state);

        /// <summary>
        /// Only one placement is tracked; starting another replaces the previous visual.
        /// </summary>
        internal LimitOrderPresentation BeginLimitPlacement(OrderKey key, decimal price,
            LimitDisplayState state, string exchangeClientId = null) =>
            limitPlacement = new LimitOrderPresentation(key, price, state, true, exchangeClientId);

        internal void EndLimitPlacement(LimitOrderPresentation placement)
        {
            // Same identity guard as EndLimitMove.
            if (limitPlacement == placement) limitPlacement = null;
        }

        /// <summary>
        /// Maps BingX order status to a display state. "NEW" and "PENDING" show as working and
        /// "PARTIALLY_FILLED" as partial. Terminal statuses return null, meaning nothing is drawn,
        /// and any other status shows as ambiguous.
        /// </summary>
        internal static LimitDisplayState? BingXLimitDisplayState(string nativeStatus)
        {
            if (nativeStatus == "NEW" || nativeStatus == "PENDING") return LimitDisplayState.Working;
            if (nativeStatus == "PARTIALLY_FILLED") return LimitDisplayState.PartiallyFilled;
            if (BingXProtocol.IsTerminalOrderStatus(nativeStatus)) return null;
            return LimitDisplayState.Unknown;
        }

        internal BingXSession MarketSession => bingx;

        internal void CaptureMarketInput() => bingx?.CaptureMarketInput();

        internal void BindCachedMarketTab(ChartTabContext tab)
        {
            // Requires the live BingX session and lease, a context that accepts the chart's
            // instrument, and a loaded account snapshot.
            if (tab == null || bingx == null || !Registry.IsCurrent(bingxLease) ||
                !BingXContext.HasValue || !BingXContext.Value.Accepts(tab.Instrument) ||
                bingx.AccountSnapshot == null)
                throw new InvalidOperationException("Connect the original BingX account first.");
            if (tab.Trading.HasValue && !tab.Trading.Value.Equals(BingXContext.Value))
                throw new InvalidOperationException("Chart is bound to another account.");
            // An unbound chart is bound to the current context; a chart bound elsewhere has
            // already been rejected above.
            if (!tab.Trading.HasValue) tab.BindTrading(BingXContext.Value);
        }

        /// <summary>
        /// Builds an entry preview from cached state and stages it as preparedEntry for a later
        /// submit.
        /// </summary>
        internal async Task<BingXEntryPreview> PrepareTabMarketAsync(
            ChartTabContext tab, bool isLong, decimal margin, int leverage,
            decimal stopPercent, decimal takePercent, SmartStopLossPlan smartStop,
            DynamicExitSettings entryPreset)
        {
            BindCachedMarketTab(tab);
            var session = bingx;
            var lease = bingxLease;
            // The revision and intent are captured before waiting, so the preview belongs to the
            // chart state at the moment the key was pressed.
            long binding = tab.TradingRevision;
            var intent = tab.CaptureIntent(Guid.NewGuid().ToString("N"));
            // Ties this intent's trace to the profile context and the lease generation.
            OrderCommandTrace.BindProfile(intent.Context, lease.Generation);
            var wait = System.Diagnostics.Stopwatch.StartNew();
            // Same 10 ms poll and 30-second cap as the exit path. Batch and entry-preparation
            // flags are not waited on here.
            while (session.Busy || BingXRefreshing || singleCommandInFlight ||
                   dynamicExitInFlight || executionRefreshInFlight)
            {
                if (session != bingx || !Registry.IsCurrent(lease) ||
                    tab.TradingRevision != binding)
                    throw new InvalidOperationException("Original account changed.");
                if (wait.ElapsedMilliseconds > 30000)
                    throw new InvalidOperationException("Original account operation remains unresolved.");
                await System.Threading.Tasks.Task.Delay(10);
            }
            var market = GetComponent<MarketSimulator>();
            // Null rather than 0 when the simulator is not showing this instrument, so the session
            // gets no mid price.
            var mid = market != null && market.CurrentInstrument.Equals(tab.Instrument) &&
                market.LastPrice > 0 ? Convert.ToDecimal(market.LastPrice) : (decimal?)null;
            var preview = session.PrepareCachedMarket(intent, isLong, margin, leverage,
                stopPercent, takePercent, smartStop, mid);
            // Runs before staging, so if validation throws, preparedEntry keeps its earlier value.
            BingXSession.ValidateEntryPreset(preview.Command, entryPreset);
            // Records the command, lease, binding revision and CommandClock time, so the later
            // submit can check that the staged entry is still current.
            preparedEntry = new PreparedTabEntry { Preview = preview, Tab = tab,
                BindingRevision = binding, Captured = Commands.Capture(preview.Command),
                Lease = lease, Created = CommandClock(), SmartStop = smartStop,
                EntryPreset = entryPreset };
            return preview;
        }

        private string PaperDirectory => System.IO.Path.Combine(
            Application.persistentDataPath, "contract-execution", "paper", paperSessionId);
        /// <summary>
        /// Only a restored session can be pending. It stays pending until recovery is requested and
        /// owners exist for every seed, or while any owner has recovery disarmed.
        /// </summary>
        internal bool PaperRecoveryPending => paperRestored
            ? !(paperRecoveryRequested && paperOwners.Count >= paperSeeds.Count) ||
              paperOwners.Values.Any(r => r.Owner.RecoveryDisarmed)
            : false;
        /// <summary>
        /// Paper execution needs contract execution enabled, no shutdown, no training, and
        /// emulation switched on in the trade simulator.
        /// </summary>
        internal bool PaperExecutionSelected => ContractExecutionEnabled &&
            !contractShutdown && !TrainingSession.Enabled &&
            (GetComponent<TradeStateSimulator>()?.EmulationEnabled ?? false);
        internal bool HasPaperSession => paperSettings != null;
        internal string PaperSessionId => paperSessionId;
        internal decimal? PaperSessionLeverage => paperSettings?.Leverage;
        internal decimal? PaperSessionRiskCeiling => paperSettings?.MaximumOrderNotional;

        /// <summary>
        /// Starts a new simulated session. It refuses when paper execution is off, no notional
        /// ceiling is given, or owners already exist.
        /// </summary>
        internal bool BeginPaperSession(Lynx.Trading.Contracts.PaperAccountSettings settings, out string reason)
        {
            reason = "Stop and review the current simulation before starting another session.";
            if (!PaperExecutionSelected || settings?.MaximumOrderNotional == null ||
                paperOwners.Count != 0) return false;
            var id = Guid.NewGuid().ToString("N");
            try
            {
                // The descriptor, an empty account list and the saved session id are written in
                // that order. Any failure returns false before the in-memory fields change.
                PaperSessionDescriptor.SaveNew(System.IO.Path.Combine(Application.persistentDataPath,
                    "contract-execution", "paper"), id, settings);
                PaperSessionAccounts.Save(System.IO.Path.Combine(Application.persistentDataPath,
                    "contract-execution", "paper", id), id,
                    System.Array.Empty<Lynx.Trading.InstrumentKey>());
                UserDataStore.Instance.WriteSettingAtomic("contract_paper_session_id", id);
            }
            catch (Exception e) { reason = "Simulation session was not activated: " + e.Message; return false; }
            // A fresh session is not marked restored, and recovery is requested at once.
            paperSettings = settings; paperSessionId = id; paperRestored = false;
            paperRecoveryRequested = true;
            paperSeeds.Clear();
            reason = null;
            return true;
        }

        private bool TryReadPaperRules(InstrumentKey instrument,
            out PublicDecimalInstrumentRules rules)
        {
            rules = null;
            if (instrument.Venue.Exchange == "BYBIT")
            {
                var bybit = GetComponent<BybitInstrumentRules>();
                return bybit != null && bybit.TryGetPublicDecimalRule(instrument, out rules);
            }
            if (instrument.Venue.Exchange == "BINGX")
            {
                var bingxFeed = GetComponent<TickTerminalBench.BingX.BingXPublicFeed>();
                return bingxFeed != null && bingxFeed.TryGetPublicDecimalRule(instrument, out rules);
            }
            return false;
        }

        /// <summary>
        /// Selects the saved session without enabling it. The id must parse as an "N"-format GUID,
        /// the descriptor must load, and at least one account must be declared.
        /// </summary>
        internal bool RestorePaperSession(out string reason)
        {
            reason = "Stop the current session before restoration.";
            if (!PaperExecutionSelected || HasPaperSession || paperOwners.Count != 0) return false;
            try
            {
                var store = UserDataStore.Instance;
                var id = store.GetSetting("contract_paper_session_id", "");
                if (!store.IsAvailable || !Guid.TryParseExact(id, "N", out _))
                    throw new System.IO.InvalidDataException("No valid saved simulation session is available.");
                var directory = System.IO.Path.Combine(Application.persistentDataPath,
                    "contract-execution", "paper", id);
                var descriptor = PaperSessionDescriptor.Load(
                    System.IO.Path.Combine(directory, "session-v1.json"), id);
                var declared = PaperSessionAccounts.Load(directory, id);
                if (declared.Count == 0)
                    throw new System.IO.InvalidDataException(
                        "The saved session has no declared accounts. Start a new simulation explicitly.");
                // Seeds are keyed by venue and drive the owner count check in
                // PaperRecoveryPending.
                foreach (var account in declared) paperSeeds.Add(account.Venue, account);
                paperSessionId = id;
                paperSettings = descriptor.Settings(); paperRestored = true;
                // Recovery stays off until EnableRecoveredPaperSession is called.
                paperRecoveryRequested = false;
                reason = "Saved simulation selected. Execution remains disabled until you enable it with fresh market data.";
                return true;
            }
            catch (Exception e) { paperSeeds.Clear(); reason = e.Message; return false; }
        }

        internal void EnableRecoveredPaperSession()
        {
            // Has an effect only for a restored session while paper execution is selected; after
            // that, PaperRecoveryPending depends on the owner count.
            if (PaperExecutionSelected && paperRestored && HasPaperSession)
                paperRecoveryRequested = true;
        }

    }
}
