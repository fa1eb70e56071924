/*
 * Guards chart drags of stop-loss, take-profit and limit levels, then replays every capture check
 * against a freshly published account snapshot before turning the move into a replace command. A
 * drag is captured as a ProtectionDrag token tied to the tab's trading revision, the session
 * lease, the permission revision and the position mode. CommitProtectionDragAsync consumes that
 * token once, waits for the BingX session to go idle, and aborts with the same message on any
 * mismatch. Protection sync, unknown-outcome reconciliation, risk sizing and entry preparation
 * follow the same pattern: copy bingx and bingxLease, poll in-flight flags every 50 ms for up to
 * 30000 ms, and re-check the binding after each await. Each of these claims a flag such as
 * dragCommitInFlight, bingxRefreshInFlight or entryPreparationInFlight, clears it in a finally
 * block, and most discard preparedEntry because the account they act on is about to change.
 */
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Lynx.Trading;
using Lynx.TradingAdapters.Bybit;
using Lynx.TradingAdapters.Native;
using TickTerminalBench.BingX;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class TerminalExchangeSessions : MonoBehaviour
    {
        /// <summary>
        /// Returns a drag token only when an authorized, BingX-bound tab shows this exact position
        /// object and exactly one draggable protection order matches. Every refusal is a null
        /// rather than an exception, so callers simply do not start the drag. With ownReservation
        /// true, the busy test looks at the four named in-flight flags instead of
        /// BingXCommandInFlight; the commit path calls it this way while its own dragCommitInFlight
        /// is set.
        /// </summary>
        ProtectionDrag CaptureProtectionDrag(
            ChartTabContext tab, AccountPosition position, bool stop, bool ownReservation)
        {
            // The position must be the same object, by ReferenceEquals, in the current snapshot
            // for the active BingX context, so a position rebuilt by a later snapshot no longer
            // matches. A null position also ends in the null return, which lets the lambdas below
            // dereference position.
            if (TrainingSession.Enabled || TerminalUpdateManager.InstallationRequested
                || !BingXTradingEnabled
                || (ownReservation
                    ? singleCommandInFlight || batchInFlight
                      || entryPreparationInFlight || accountResolutionInFlight
                    : BingXCommandInFlight)
                || bingxEnvironmentChangeInFlight
                || !TryReadTabAccount(tab, out TabAccountView view, out bool fresh)
                || !fresh
                || (position != null && view.Snapshot.Context.Equals(BingXContext.Value)
                    && view.Positions.Any(p => ReferenceEquals(p, position))) == false)
            {
                return null;
            }
            string type = stop ? "STOP_MARKET" : "TAKE_PROFIT_MARKET";
            // Both the market trigger type and its plain form count, e.g. STOP_MARKET and STOP for
            // a stop drag. In hedge mode, orders scoped to the opposite side are ignored, so a
            // long position's stop search skips Short-scoped orders.
            AccountOrder[] matches = view.Orders.Where(o =>
                (o.OrderType == type
                    || o.OrderType == type.Replace("_MARKET", ""))
                    && (!bingx.Hedge || o.Position.Scope != (position.Key.Side == PositionSide.Long
                        ? PositionScope.Short
                        : PositionScope.Long))).ToArray();
            // Zero or several candidates make the target ambiguous, so no drag is offered. A plain
            // STOP order still counts toward this total even though the exact type check below
            // then refuses it.
            if (matches.Length != 1)
            {
                return null;
            }
            AccountOrder order = matches[0];
            BingXOpenOrder open = bingx.Orders.FirstOrDefault(o =>
                o.Id == order.ExchangeId && o.Symbol == tab.Instrument.Symbol);
            BingXPosition live = bingx.Positions.FirstOrDefault(p =>
                p.Id == position.ExchangeId && p.Symbol == tab.Instrument.Symbol);
            // The order and position must also exist in the live session lists for this symbol,
            // and the session must allow the drag. The order's trigger must equal the level the
            // position reports, e.g. a stop drag needs position.StopLoss equal to
            // order.TriggerPrice.
            if (open == null || live == null
                || !bingx.CanDragProtection(open, live)
                || order.OrderType != type
                || order.TriggerPrice == null
                || (stop ? position.StopLoss != order.TriggerPrice
                    : position.TakeProfit != order.TriggerPrice))
            {
                return null;
            }
            // The token records everything ValidateProtectionDragBinding later compares: the tab
            // reference, trading revision, lease, permission revision, position mode and start
            // time.
            return new ProtectionDrag
            {
                Tab = tab, Binding = tab.TradingRevision, Revision = view.Snapshot.Revision,
                Started = CommandClock(), PermissionRevision = bingxPermissionRevision,
                Lease = bingxLease,
                Mode = bingx.Hedge ? TradingPositionMode.Hedge : TradingPositionMode.OneWay,
                Position = position, Order = order, Stop = stop
            };
        }

        /// <summary>
        /// Field-by-field identity check used at commit time: any fill, status, price, trigger or
        /// scope change between capture and commit makes the drag stale. Either side being null
        /// yields false, which covers an order that has disappeared.
        /// </summary>
        internal static bool SameDraggedOrder(AccountOrder a, AccountOrder b)
            => a != null && b != null && a.Instrument.Equals(b.Instrument)
                && a.ExchangeId == b.ExchangeId && a.ClientId == b.ClientId
                && a.NativeStatus == b.NativeStatus && a.Side == b.Side
                && a.Quantity == b.Quantity && a.FilledQuantity == b.FilledQuantity
                && a.Price == b.Price && a.OrderType == b.OrderType
                && a.ReduceOnly == b.ReduceOnly && a.TriggerPrice == b.TriggerPrice
                && a.TriggerBy == b.TriggerBy && a.StopLoss == b.StopLoss
                && a.TakeProfit == b.TakeProfit && a.Position.Equals(b.Position);

        /// <summary>
        /// Entry point after the user releases the drag. The method is not async, so these guards
        /// throw directly to the caller rather than inside a faulted task.
        /// </summary>
        public Task<TradingCommandResult> CommitProtectionDragAsync(
            ProtectionDrag drag, ChartTabContext selectedTab, decimal price)
        {
            if (drag == null || drag.Consumed)
            {
                throw new InvalidOperationException("Protection drag is unavailable or already consumed.");
            }
            // Consumed is set before any further check, so a token is spent even when the commit
            // is refused below and cannot be retried; the user must drag again.
            drag.Consumed = true;
            if (dragCommitInFlight || BingXCommandInFlight || price <= 0m)
            {
                throw new InvalidOperationException("Chart or account changed during drag. Drag the fresh level again.");
            }
            ValidateProtectionDragBinding(drag, selectedTab);
            // For protection drags, the session's input timestamp is captured now and handed to
            // SetProtectionInput just before the command runs.
            if (!drag.Limit)
            {
                drag.InputAt = bingx.LimitExitInputTimestamp;
            }
            // Raised only after the synchronous checks pass; CommitObservedDragAsync clears it in
            // its finally. If the validation above throws, the flag is never set.
            dragCommitInFlight = true;
            return CommitObservedDragAsync(drag, selectedTab, price);
        }

        /// <summary>
        /// Throws unless the drag still belongs to the selected tab, trading revision, current
        /// lease, permission revision and position mode, with its age between 0 and 30 CommandClock
        /// units inclusive. A negative age also rejects. This is called repeatedly because every
        /// await can let any of these change.
        /// </summary>
        void ValidateProtectionDragBinding(ProtectionDrag drag, ChartTabContext selectedTab)
        {
            if (!ReferenceEquals(drag.Tab, selectedTab)
                || selectedTab.TradingRevision != drag.Binding
                || !Registry.IsCurrent(drag.Lease)
                || drag.PermissionRevision != bingxPermissionRevision
                || bingx == null
                || (bingx.Hedge
                        ? TradingPositionMode.Hedge
                        : TradingPositionMode.OneWay) != drag.Mode
                || CommandClock() - drag.Started < 0
                || CommandClock() - drag.Started > 30
                || TrainingSession.Enabled || TerminalUpdateManager.InstallationRequested
                || !BingXTradingEnabled || bingxEnvironmentChangeInFlight)
            {
                throw new InvalidOperationException("Chart or account changed during drag. Drag the fresh level again.");
            }
        }

        async Task<TradingCommandResult> CommitObservedDragAsync(
            ProtectionDrag drag, ChartTabContext selectedTab, decimal price)
        {
            // Stage timing covers the whole commit, including the idle wait, and is disposed in
            // the outer finally.
            System.IDisposable stageTiming = OrderCommandTrace.MeasureStage("S02");
            try
            {
                // Only limit drags get a visual move. EndLimitMove in the finally therefore
                // receives null for protection drags.
                LimitOrderPresentation visual = drag.Limit
                    ? BeginLimitMove(drag, price)
                    : null;
                try
                {
                    ValidateProtectionDragBinding(drag, selectedTab);
                    Stopwatch wait = Stopwatch.StartNew();
                    // Polls every 50 ms until the session and all refresh work are idle,
                    // revalidating the binding after each delay. After 30000 ms of waiting the
                    // commit is abandoned.
                    while (bingx.Busy || BingXRefreshing || executionRefreshInFlight
                        || dynamicExitInFlight || entryWarmInFlight)
                    {
                        if (wait.ElapsedMilliseconds >= 30000)
                        {
                            throw new InvalidOperationException("Chart or account changed during drag. Drag the fresh level again.");
                        }
                        await Task.Delay(50);
                        ValidateProtectionDragBinding(drag, selectedTab);
                    }
                    ValidateProtectionDragBinding(drag, selectedTab);
                    // Publishing a fresh snapshot first makes TryReadTabAccount below compare
                    // against the newest account state rather than the state the drag saw.
                    if (bingx.AccountFresh)
                    {
                        Accounts.Publish(bingxLease, bingx.AccountSnapshot);
                    }
                    if (!TryReadTabAccount(selectedTab, out TabAccountView currentView, out bool freshNow)
                        || !freshNow)
                    {
                        throw new InvalidOperationException("Chart or account changed during drag. Drag the fresh level again.");
                    }
                    // SingleOrDefault throws if two orders share the exchange id. A missing order
                    // gives null, which fails SameDraggedOrder.
                    AccountOrder currentOrder = currentView.Orders.SingleOrDefault(o =>
                        o.ExchangeId == drag.Order.ExchangeId);
                    if (!SameDraggedOrder(drag.Order, currentOrder))
                    {
                        throw new InvalidOperationException("Chart or account changed during drag. Drag the fresh level again.");
                    }
                    AccountPosition currentPosition = drag.Limit ? null : currentView.Positions.SingleOrDefault(p =>
                        p.Key.Equals(drag.Position.Key)
                        && p.ExchangeId == drag.Position.ExchangeId);
                    // For protection drags the position must keep its quantity and both levels, so
                    // a partial close or another SL/TP change between capture and commit aborts.
                    if (!drag.Limit && (currentPosition == null
                        || currentPosition.Quantity != drag.Position.Quantity
                        || currentPosition.StopLoss != drag.Position.StopLoss
                        || currentPosition.TakeProfit != drag.Position.TakeProfit))
                    {
                        throw new InvalidOperationException("Chart or account changed during drag. Drag the fresh level again.");
                    }
                    // Re-runs the full capture rules on the current objects, with ownReservation
                    // set so this commit's own flag does not count as busy.
                    if ((drag.Limit
                        ? CaptureLimitDragForCommit(selectedTab, currentOrder)
                        : CaptureProtectionDragForCommit(selectedTab, currentPosition, drag.Stop)) == null)
                    {
                        throw new InvalidOperationException("Chart or account changed during drag. Drag the fresh level again.");
                    }
                    // Exactly one of the three price slots carries the new price. Example: a stop
                    // drag to 95 yields ReplaceStopLoss with 0 limit, 95 stop and 0 take-profit,
                    // targeting the position id, with the protection order id and its TriggerBy
                    // passed separately. A limit drag targets the order id and leaves those two
                    // fields null. It takes its side from the order scope: Short stays Short,
                    // anything else becomes Long. The revision is that of the snapshot just
                    // checked.
                    var command = new TradingCommand(
                        selectedTab.CaptureIntent(Guid.NewGuid().ToString("N")),
                        drag.Limit ? TradingCommandKind.MoveLimit
                            : drag.Stop ? TradingCommandKind.SetStopLoss
                            : TradingCommandKind.SetTakeProfit, drag.Limit
                            ? currentOrder.Position.Scope == PositionScope.Short
                                ? PositionSide.Short : PositionSide.Long
                            : currentPosition.Key.Side, 0m,
                            drag.Limit ? price : 0m,
                        !drag.Limit && drag.Stop ? price : 0m,
                        !drag.Limit && !drag.Stop ? price : 0m,
                        drag.Limit ? currentOrder.ExchangeId
                            : currentPosition.ExchangeId, 0,
                        currentView.Snapshot.Revision, drag.Limit
                            ? null : currentOrder.ExchangeId,
                        drag.Limit ? null : currentOrder.TriggerBy, drag.Mode);
                    // A prepared entry was built against the pre-move account, so it is discarded.
                    preparedEntry = null;
                    ProtectionDragNotice = "Submitting "
                        + (drag.Limit ? "LIMIT" : "protection")
                        + " move on " + selectedTab.Instrument.Symbol
                        + "; wait for account confirmation.";
                    if (!drag.Limit)
                    {
                        bingx.SetProtectionInput(drag.InputAt);
                    }
                    return await ExecuteTabCommandAsync(Commands.Capture(command));
                }
                finally
                {
                    // Runs on success and on every abort, so neither the visual move nor the
                    // in-flight flag outlives the commit.
                    EndLimitMove(visual);
                    dragCommitInFlight = false;
                }
            }
            finally { stageTiming?.Dispose(); }
        }

        /// <summary>
        /// Commit-time variants that re-run capture with ownReservation set.
        /// </summary>
        ProtectionDrag CaptureLimitDragForCommit(ChartTabContext tab, AccountOrder order)
            => CaptureLimitDrag(tab, order, ownReservation: true);
        ProtectionDrag CaptureProtectionDragForCommit(
            ChartTabContext tab, AccountPosition position, bool stop)
            => CaptureProtectionDrag(tab, position, stop, ownReservation: true);

        /// <summary>
        /// Sends at most two protection commands per call, stopping at the first result that is not
        /// Accepted. A cleanup is always taken before a resize, and a resize only when no cleanup
        /// is pending. Session and lease are copied so that a replaced session or lease between
        /// iterations ends the loop.
        /// </summary>
        internal async Task SynchronizeBingXProtectionAsync()
        {
            BingXSession session = bingx;
            SessionLease lease = bingxLease;
            if (session == null || !BingXTradingEnabled || TrainingSession.Enabled
                || TerminalUpdateManager.InstallationRequested || BingXCommandInFlight
                || session.Busy || !BingXConnected)
            {
                return;
            }
            try
            {
                for (int guard = 0; guard < 2; guard++)
                {
                    if (session != bingx || !Registry.IsCurrent(lease)
                        || !BingXTradingEnabled || TrainingSession.Enabled
                        || TerminalUpdateManager.InstallationRequested
                        || BingXCommandInFlight || session.Busy)
                    {
                        break;
                    }
                    TradingCommand? command = session.NextProtectionCleanup()
                        ?? session.NextProtectionResize();
                    // The status line is rebuilt from the session notices before the null check,
                    // so it updates even when nothing needs sending.
                    BingXProtectionSizingStatus = session.ProtectionSizingNotice
                        + (string.IsNullOrEmpty(session.ProtectionCleanupNotice)
                            ? "" : " " + session.ProtectionCleanupNotice);
                    if (!command.HasValue) break;
                    preparedEntry = null;
                    TradingCommandResult result = await ExecuteTabCommandAsync(
                        Commands.Capture(command.Value));
                    BingXProtectionSizingStatus = result.Outcome
                        + " · " + result.Message;
                    // A rejected or unknown result stops the loop, leaving its outcome and message
                    // in the status.
                    if (result.Outcome != TradingCommandOutcome.Confirmed) break;
                }
            }
            catch (Exception e) when (e is InvalidOperationException
                || e is IOException || e is ArgumentException)
            {
                // Expected failure types show their own message; any other exception gets the
                // generic notice, so this method never throws to its caller.
                BingXProtectionSizingStatus = e.Message;
            }
            catch { BingXProtectionSizingStatus = "SL/TP volume synchronization stopped. Review original account."; }
        }


        public BingXRecoveryReport BingXRecovery => bingx?.Recovery;
        /// <summary>
        /// Shows the session's UnknownNotice when nothing is pending and its general Notice while
        /// an operation is pending.
        /// </summary>
        public string BingXUnknownNotice =>
            bingx == null ? "No BingX account." : bingx.Pending == null
                ? bingx.UnknownNotice : bingx.Notice;
        public string BingXPendingSummary => bingx?.Pending == null
            ? "No pending operation."
            : bingx.Pending.Action + " | " + bingx.Pending.Symbol
                + " | client " + bingx.Pending.ClientId
                + " | order " + bingx.Pending.OrderId
                + " | position " + bingx.Pending.PositionId;
        public IReadOnlyList<BingXResolution> BingXResolutions =>
            bingx?.Resolutions ?? Array.Empty<BingXResolution>();
        /// <summary>
        /// True when a pending protection operation has no order id yet; that id can then be
        /// supplied to ReconcileBingXUnknownAsync as protectionId.
        /// </summary>
        public bool BingXNeedsProtectionId =>
            bingx?.Pending?.Action == "protection"
            && string.IsNullOrEmpty(bingx.Pending.OrderId);

        /// <summary>
        /// Resolves an operation whose outcome is unknown, either by full reconciliation or by
        /// checking a supplied protection order id. Returns true only when nothing is pending,
        /// recovery is not blocked and the outcome is no longer Unknown. False also covers refusing
        /// to start and the session or lease being replaced during the await.
        /// </summary>
        public async Task<bool> ReconcileBingXUnknownAsync(
            TradingContext context, string protectionId = null)
        {
            BingXSession session = bingx;
            SessionLease lease = bingxLease;
            if (session == null || !Registry.IsCurrent(lease)
                || !context.Equals(BingXContext.Value)
                || BingXRefreshing || BingXCommandInFlight
                || executionRefreshInFlight || session.Busy)
            {
                return false;
            }
            // Claims bingxRefreshInFlight for the whole reconciliation; the finally clears it even
            // when the session call throws.
            bingxRefreshInFlight = true;
            preparedEntry = null;
            try
            {
                BingXOperationResult resolution = protectionId == null
                    ? await session.ReconcileUnknown()
                    : await session.VerifyUnknownProtectionId(protectionId);
                if (session != bingx || !Registry.IsCurrent(lease)) return false;
                // A fresh account snapshot is published; otherwise cached data for this context is
                // invalidated rather than left stale.
                if (session.AccountFresh) Accounts.Publish(lease, session.AccountSnapshot);
                else Accounts.Invalidate(lease, context);
                Registry.TryObserve(lease, new ConnectionObservation(
                    session.Connected, false, false));
                return session.Pending == null && !session.Recovery.Blocked
                    && resolution.Outcome != TradingCommandOutcome.Unknown;
            }
            finally { bingxRefreshInFlight = false; }
        }

        public bool TryReviewBingXRecovery(TradingContext context, long revision)
        {
            // Refuses while any refresh or command is running; otherwise the result comes from the
            // session's ReviewRecovery.
            if (bingx == null || !Registry.IsCurrent(bingxLease) || BingXRefreshing
                || BingXCommandInFlight
                || executionRefreshInFlight)
                return false;
            return bingx.ReviewRecovery(context, revision);
        }

        /// <summary>
        /// Builds a fingerprint of the sizing inputs: the settings as JSON plus the stop in
        /// round-trip invariant form. For example, stop 0.015 gives the settings JSON followed by
        /// :0.015. Any change to a serialized settings field or to the stop alters the string.
        /// </summary>
        static string SizingInputs(RiskSizingSettings settings, double stop)
            => JsonUtility.ToJson(settings) + ":" + stop.ToString("R",
                CultureInfo.InvariantCulture);

        /// <summary>
        /// Apply is allowed only for the same tab and preview objects, an unchanged binding
        /// revision and lease, an identical input fingerprint, an age of 0 to under 30 CommandClock
        /// units, and an idle, connected session. The check bingx?.Busy == false also fails when
        /// there is no session.
        /// </summary>
        public bool CanApplyTabSizing(ChartTabContext tab,
            BingXSizingPreview preview, RiskSizingSettings settings, double stop)
            => preparedSizing != null && ReferenceEquals(preparedSizing.Tab, tab)
                && ReferenceEquals(preparedSizing.Preview, preview)
                && preview.Result.Valid
                && tab.Trading.HasValue && tab.Trading.Value.Equals(preview.Context)
                && tab.TradingRevision == preparedSizing.Revision
                && Registry.IsCurrent(preparedSizing.Lease)
                && preparedSizing.Inputs == SizingInputs(settings, stop)
                && CommandClock() - preparedSizing.Created >= 0
                && CommandClock() - preparedSizing.Created < 30
                && !TrainingSession.Enabled && !TerminalUpdateManager.InstallationRequested
                && !BingXCommandInFlight && !BingXRefreshing && bingx?.Busy == false
                && BingXConnected;

        /// <summary>
        /// Runs risk sizing for a bound tab in two waits. First it waits for any single command
        /// without holding a flag; then, after claiming entryPreparationInFlight, it waits for
        /// session and refresh work. Each wait polls every 50 ms, gives up after 30000 ms, and
        /// rejects if the session, lease, context or binding revision moved.
        /// </summary>
        public async Task<BingXSizingPreview> CalculateTabSizingAsync(
            ChartTabContext tab, RiskSizingSettings settings, double stop)
        {
            BingXSession session = bingx;
            SessionLease lease = bingxLease;
            if (session == null || tab == null || !tab.Trading.HasValue
                || !tab.Trading.Value.Equals(BingXContext.Value)) throw new InvalidOperationException("Bind this chart to the original BingX account first.");
            OrderKey intent = tab.CaptureIntent(Guid.NewGuid().ToString("N"));
            OrderCommandTrace.BindProfile(intent.Context, lease.Generation);
            long bindingRevision = tab.TradingRevision;
            string inputs = SizingInputs(settings, stop);
            Stopwatch commandWait = Stopwatch.StartNew();
            while (singleCommandInFlight)
            {
                if (session != bingx || !Registry.IsCurrent(lease) || !tab.Trading.HasValue
                    || !tab.Trading.Value.Equals(intent.Context) || tab.TradingRevision != bindingRevision)
                {
                    throw new InvalidOperationException("Account binding changed while waiting.");
                }
                if (commandWait.ElapsedMilliseconds >= 30000)
                {
                    throw new InvalidOperationException("Previous command is still unresolved.");
                }
                await Task.Delay(50);
            }
            // Checked after the first wait, so a command or preparation that started meanwhile
            // blocks this one instead of overlapping.
            if (BingXCommandInFlight)
            {
                throw new InvalidOperationException(
                    "Wait for the current sizing calculation or trading command.");
            }
            entryPreparationInFlight = true;
            try
            {
                var wait = Stopwatch.StartNew();
                while (session.Busy || BingXRefreshing || executionRefreshInFlight
                    || dynamicExitInFlight)
                {
                    if (session != bingx || !Registry.IsCurrent(lease)
                        || !tab.Trading.HasValue
                        || !tab.Trading.Value.Equals(intent.Context)
                        || tab.TradingRevision != bindingRevision)
                    {
                        throw new InvalidOperationException("Account binding changed while waiting.");
                    }
                    if (wait.ElapsedMilliseconds >= 30000)
                    {
                        throw new InvalidOperationException(
                            "Account synchronization did not finish within 30 seconds.");
                    }
                    await Task.Delay(50);
                }
                if (session != bingx || !Registry.IsCurrent(lease) || !tab.Trading.HasValue
                    || !tab.Trading.Value.Equals(intent.Context) || tab.TradingRevision != bindingRevision)
                {
                    throw new InvalidOperationException("Account binding changed before sizing.");
                }
                BingXSizingPreview preview = await session.PrepareRiskSizing(intent, settings, stop,
                    default, default, default);
                preparedSizing = new PreparedTabSizing { Tab = tab, Preview = preview,
                    Revision = bindingRevision, Lease = lease, Inputs = inputs, Created = CommandClock() };
                return preview;
            }
            finally
            {
                // Publishes or invalidates the account and reports connection state even when
                // sizing throws, but only if this session and lease are still current.
                entryPreparationInFlight = false;
                if (session == bingx && Registry.IsCurrent(lease))
                {
                    if (session.AccountFresh) Accounts.Publish(lease, session.AccountSnapshot);
                    else Accounts.Invalidate(lease, intent.Context);
                    Registry.TryObserve(lease, new ConnectionObservation(
                        session.Connected, false, session.Armed));
                }
            }
        }

        /// <summary>
        /// Applies a reviewed preview only after recalculating it. The fresh result must still be
        /// valid and match the reviewed side, position mode, margin and leverage. The caller's
        /// inputsCurrent must hold both before and after the await.
        /// </summary>
        public async Task<BingXSizingPreview> ApplyTabSizingAsync(
            ChartTabContext tab, BingXSizingPreview preview,
            RiskSizingSettings settings, double stop,
            System.Action<float, int> applyDefaults, Func<bool> inputsCurrent)
        {
            if (applyDefaults == null || inputsCurrent == null || !inputsCurrent()
                || !CanApplyTabSizing(tab, preview, settings, stop))
            {
                throw new InvalidOperationException("Calculate and review the original sizing before applying.");
            }
            RiskSizingResult previous = preview.Result;
            BingXSizingPreview fresh = await CalculateTabSizingAsync(tab, settings, stop);
            RiskSizingResult current = fresh.Result;
            if (!inputsCurrent() || !CanApplyTabSizing(tab, fresh, settings, stop)
                || !current.Valid || fresh.Side != preview.Side
                || fresh.PositionMode != preview.PositionMode
                || current.Margin != previous.Margin
                || current.Leverage != previous.Leverage)
            {
                throw new InvalidOperationException("Sizing inputs changed. Review a fresh calculation before applying.");
            }
            // new decimal(102, 0, 0, false, 2) is 1.02, so the notional plus 2 percent must fit
            // the permitted maximum: a notional of 1000 needs a maximum of at least 1020. A
            // missing maximum counts as 0 and rejects any positive notional, and a missing
            // permission also rejects.
            if (bingx.Permission?.Invoke() != true
                || (decimal)current.Notional * new decimal(102, 0, 0, false, 2)
                    > (bingx.MaximumNotional?.Invoke() ?? 0m))
            {
                throw new InvalidOperationException("Account trading permission or permitted notional changed.");
            }
            // Both prepared states are cleared before the callback, so nothing built on the old
            // sizing survives. Margin is passed to the callback as a float.
            preparedSizing = null;
            preparedEntry = null;
            applyDefaults((float)current.Margin, current.Leverage);
            return fresh;
        }

        /// <summary>
        /// Injected startup dependencies take precedence; otherwise the managed journal directory
        /// is used.
        /// </summary>
        string ContractJournalDirectory => StartupDependencies?.JournalDirectory
            ?? ManagedJournalDirectory;
        /// <summary>
        /// Falls back to the canonical owner-lease directory for the context's venue environment.
        /// </summary>
        string ContractOwnershipDirectory(TradingContext context)
            => StartupDependencies?.OwnershipDirectory
                ?? ManagedNativeOwnerLease.CanonicalDirectory(
                    context.Connection.Venue.Environment);

        /// <summary>
        /// Returns false when no private session factory is injected. With one, the socket must
        /// supply Ready, Connect and Drain or startup throws. Incoming JSON and gap signals are
        /// routed to this owner.
        /// </summary>
        bool AttachScriptedPrivateStartup(ContractOwner owner)
        {
            if (StartupDependencies?.PrivateSession == null) return false;
            var socket = StartupDependencies.PrivateSession(
                owner.Context,
                json => ReceiveContractJson(owner, json),
                () => GapContractOwner(owner));
            if (socket == null || socket.Ready == null || socket.Connect == null
                || socket.Drain == null)
            {
                throw new InvalidOperationException("Complete private startup composition port required.");
            }
            owner.Socket = socket;
            owner.SocketReady = socket.Ready;
            owner.ConnectSocket = socket.Connect;
            owner.DrainSocket = socket.Drain;
            return true;
        }

        /// <summary>
        /// Created on first access over the shared Registry and reused afterwards.
        /// </summary>
        public TradingCommandRouter Commands => commands ?? (commands = new TradingCommandRouter(Registry));
        public TradingAccountStore Accounts => accounts ?? (accounts = new TradingAccountStore(Registry));

        /// <summary>
        /// Prepares but does not send an entry, using the same two-stage wait as sizing. On success
        /// it stores a PreparedTabEntry holding the captured command, tab, binding revision, lease
        /// and creation time. preparedEntry is cleared before waiting, so a failure leaves no
        /// earlier preparation usable.
        /// </summary>
        public async Task<BingXEntryPreview> PrepareTabEntryAsync(
            ChartTabContext tab, bool isLong, decimal margin,
            int leverage, decimal stopPercent, decimal takePercent,
            decimal? limitPrice = null, SmartStopLossPlan smartStop = null,
            DynamicExitSettings entryPreset = default,
            decimal? sizingPrice = null,
            bool normalizeChartPrice = false)
        {
            BingXSession session = bingx;
            SessionLease lease = bingxLease;
            if (session == null || tab == null || !tab.Trading.HasValue
                || !tab.Trading.Value.Equals(BingXContext.Value))
                throw new InvalidOperationException("Bind this chart to the original BingX account first.");
            OrderKey intent = tab.CaptureIntent(Guid.NewGuid().ToString("N"));
            OrderCommandTrace.BindProfile(intent.Context, lease.Generation);
            long bindingRevision = tab.TradingRevision;
            Stopwatch commandWait = Stopwatch.StartNew();
            while (singleCommandInFlight)
            {
                if (session != bingx || !Registry.IsCurrent(lease) || !tab.Trading.HasValue
                    || !tab.Trading.Value.Equals(intent.Context) || tab.TradingRevision != bindingRevision)
                    throw new InvalidOperationException("Account binding changed while waiting. No new order sent.");
                if (commandWait.ElapsedMilliseconds >= 30000)
                    throw new InvalidOperationException("Previous command is still unresolved. No new order sent.");
                await Task.Delay(50);
            }
            if (BingXCommandInFlight)
                throw new InvalidOperationException("Wait for the current entry check or trading command to finish. No new order sent.");
            entryPreparationInFlight = true;
            preparedEntry = null;
            BingXEntryPreview preview;
            try
            {
                Stopwatch wait = Stopwatch.StartNew();
                while (session.Busy || BingXRefreshing || executionRefreshInFlight || dynamicExitInFlight)
                {
                    if (session != bingx || !Registry.IsCurrent(lease) || !tab.Trading.HasValue
                        || !tab.Trading.Value.Equals(intent.Context) || tab.TradingRevision != bindingRevision)
                        throw new InvalidOperationException("Account binding changed while waiting for synchronization. No order sent.");
                    if (wait.ElapsedMilliseconds >= 30000)
                        throw new InvalidOperationException("Account synchronization did not finish within 30 seconds. No order sent; inspect the connection.");
                    await Task.Delay(50);
                }
                if (session != bingx || !Registry.IsCurrent(lease) || !tab.Trading.HasValue)
                    throw new InvalidOperationException("Account binding changed before entry preparation. No order sent.");
                if (!tab.Trading.Value.Equals(intent.Context)
                    || tab.TradingRevision != bindingRevision)
                    throw new InvalidOperationException("Account binding changed before entry preparation. No order sent.");
                preview = await session.PrepareEntry(
                    intent, isLong, margin, leverage, stopPercent, takePercent,
                    sizingPrice: sizingPrice,
                    normalizeChartPrice: normalizeChartPrice,
                    limitPrice: limitPrice, smartStop: smartStop);
            }
            finally { entryPreparationInFlight = false; if (session == bingx && Registry.IsCurrent(lease))
                {
                    // Here publishing depends on the session being connected with any snapshot,
                    // rather than on AccountFresh as in the other paths.
                    if (session.Connected && session.AccountSnapshot != null)
                        Accounts.Publish(lease, session.AccountSnapshot);
                    else Accounts.Invalidate(lease, intent.Context);
                    Registry.TryObserve(lease, new ConnectionObservation(session.Connected, false, session.Armed));
                } }
            // The binding is checked again after the await because the tab may have been rebound
            // while the session prepared the entry.
            if (session != bingx || !Registry.IsCurrent(lease) || !tab.Trading.HasValue)
                throw new InvalidOperationException("Account binding changed during preparation.");
            if (!tab.Trading.Value.Equals(intent.Context) || tab.TradingRevision != bindingRevision)
                throw new InvalidOperationException("Account binding changed during preparation.");
            // If preset validation throws, no prepared entry is stored.
            BingXSession.ValidateEntryPreset(preview.Command, entryPreset);
            preparedEntry = new PreparedTabEntry { Preview = preview, Tab = tab,
                BindingRevision = bindingRevision, Captured = Commands.Capture(preview.Command),
                Lease = lease, Created = CommandClock(),
                SmartStop = smartStop, EntryPreset = entryPreset };
            return preview;
        }

        /// <summary>
        /// Routes an execution entry: without a limit price it goes to PrepareTabMarketAsync, with
        /// one to PrepareTabEntryAsync. The binding captured here is checked by EnsureBinding
        /// before and after every await.
        /// </summary>
        internal async Task<BingXEntryPreview> PrepareTabExecutionEntryAsync(
            ChartTabContext tab, bool isLong, decimal margin, int leverage,
            decimal stopPercent, decimal takePercent, decimal? limitPrice = null,
            SmartStopLossPlan smartStop = null,
            DynamicExitSettings entryPreset = default,
            bool normalizeChartPrice = false)
        {
            BingXSession session = bingx;
            TradingContext? bound = tab?.Trading;
            long revision = tab?.TradingRevision ?? 0;
            void EnsureBinding()
            {
                // Comparing tab.Trading with the captured nullable context also catches a tab that
                // has since become unbound.
                if (session != bingx || tab == null || !tab.Trading.Equals(bound)
                    || tab.TradingRevision != revision || !Registry.IsCurrent(bingxLease))
                    throw new InvalidOperationException("Account binding changed before entry. No order sent.");
            }
            EnsureBinding();
            if (!limitPrice.HasValue)
                return await PrepareTabMarketAsync(tab, isLong, margin,
                    leverage, stopPercent, takePercent,
                    smartStop, entryPreset);
            try
            {
                return await PrepareTabEntryAsync(tab, isLong, margin,
                    leverage, stopPercent, takePercent, limitPrice,
                    smartStop, entryPreset,
                    normalizeChartPrice: normalizeChartPrice);
            }
            catch (BingXSession.EntryLeverageMismatchException)
            {
                // On a leverage mismatch, trading is enabled if needed and leverage is set for the
                // entry side. Preparation is retried once, and only after the leverage result is
                // Accepted; a second mismatch propagates to the caller.
                EnsureBinding();
                string reason;
                if (!BingXTradingEnabled
                    && !TrySetBingXTrading(bound.Value, true, out reason))
                    throw new InvalidOperationException(reason);
                TradingCommandResult result = await SetTabLeverageAsync(tab, leverage,
                    isLong ? PositionSide.Long : PositionSide.Short);
                EnsureBinding();
                if (result.Outcome != TradingCommandOutcome.Confirmed)
                    throw new InvalidOperationException("Leverage was not confirmed; no entry sent. " + result.Message);
                return await PrepareTabEntryAsync(tab, isLong, margin,
                    leverage, stopPercent, takePercent, limitPrice,
                    smartStop, entryPreset,
                    normalizeChartPrice: normalizeChartPrice);
            }
        }
    }
}
