/*
 * Sends the commands of the chart tabs to the live BingX account and decides when that is allowed.
 * TrySetBingXTrading arms the session only after an ordered list of checks passes.
 * CanSubmitTabEntry and SubmitTabEntryAsync use up a prepared entry once. The leverage, close,
 * protection, exit, move and cancel methods check the same guards again, build a TradingCommand
 * and pass it to ExecuteTabCommandAsync. These paths share the bingx session and bingxLease, and
 * each one clears preparedEntry so that a preview from before the command can't be submitted
 * afterwards.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Lynx.Trading;
using TickTerminalBench.BingX;

namespace TickTerminalBench
{
    public sealed partial class TerminalExchangeSessions : MonoBehaviour
    {
        /// <summary>
        /// Takes the session and lease as they are now and returns a check to run later. The check
        /// is true only while the contract is not shut down, the very same session object is still
        /// in bingx, the lease is still current and the account context still equals context. A
        /// swapped account or a renewed lease therefore makes it false.
        /// </summary>
        internal Func<bool> CaptureBingXEnableScope(TradingContext context)
        {
            var session = bingx;
            var lease = bingxLease;
            return () =>
            {
                return !contractShutdown
                    && session != null
                    && ReferenceEquals(session, bingx)
                    && Registry.IsCurrent(lease)
                    && BingXContext.HasValue
                    && BingXContext.Value.Equals(context);
            };
        }

        /// <summary>
        /// Disabling needs only a matching account. It bumps bingxPermissionRevision, disarms the
        /// session and drops any prepared entry.
        /// </summary>
        public bool TrySetBingXTrading(TradingContext context, bool enabled, out string reason)
        {
            reason = null;
            if (bingx == null || !BingXContext.Value.Equals(context))
            {
                reason = "Original account is unavailable."; return false;
            }
            if (!enabled)
            {
                bingxPermissionRevision++;
                bingx.Armed = false;
                preparedEntry = null;
                return true;
            }
            // The checks run in order and only the first failure becomes the reason. For example,
            // an account that is not connected and also has a pending operation reports the sync
            // message. A null Permission delegate counts as a refusal, because null != true.
            if (!ExchangeDevelopment.CanUse("BINGX")) reason = ExchangeDevelopment.Refusal("BINGX");
            else if (TrainingSession.Enabled) reason = "Real trading is unavailable in Training mode.";
            else if (TerminalUpdateManager.InstallationRequested) reason = "Wait for the update to finish.";
            else if (BingXRefreshing || BingXCommandInFlight || bingx.Busy) reason = "Wait for account synchronization or the current command to finish.";
            else if (!BingXConnected) reason = "Sync / Test the original BingX account first.";
            else if (bingx.Pending != null) reason = "Reconcile the operation with an unknown result before enabling trading.";
            else if (!bingx.RecoveryReady) reason = "Review startup recovery before enabling trading.";
            else if (bingx.Permission?.Invoke() != true) reason = "Your current license does not allow real trading.";
            if (reason != null) return false;

            // The session is armed only after every check has passed, and the change is then
            // recorded against the current lease.
            bingx.Armed = true;
            Registry.TryObserve(bingxLease, new ConnectionObservation(true, false, true));
            return true;
        }

        /// <summary>
        /// Gives true only for the exact preview and tab objects that were prepared, with the tab's
        /// trading revision unchanged and the tab still bound to the preview's account context.
        /// </summary>
        public bool CanSubmitTabEntry(ChartTabContext tab, BingXEntryPreview preview)
        {
            if (GetComponent<TradeStateSimulator>()?.EmulationEnabled == true) return false;
            var prepared = preparedEntry;
            return prepared != null &&
                ReferenceEquals(prepared.Preview, preview) &&
                ReferenceEquals(prepared.Tab, tab) &&
                tab.TradingRevision == prepared.BindingRevision &&
                tab.Trading.HasValue &&
                tab.Trading.Value.Equals(preview.Command.Intent.Context) &&
                CommandClock() - prepared.Created >= 0d &&
                CommandClock() - prepared.Created <= 30d &&
                Registry.IsCurrent(prepared.Lease) &&
                (prepared.SmartStop == null || prepared.SmartStop.IsCurrent) &&
                !TrainingSession.Enabled && !TerminalUpdateManager.InstallationRequested && BingXTradingEnabled &&
                !BingXCommandInFlight && !BingXRefreshing && !bingx.Busy &&
                (preview.Command.Kind == TradingCommandKind.MarketEntry
                    ? bingx.Connected
                    : BingXConnected);
        }

        public Task<TradingCommandResult> SubmitTabEntryAsync(ChartTabContext tab, BingXEntryPreview preview,
            Action<LimitOrderPresentation> onAccepted = null)
        {
            using (OrderCommandTrace.MeasureStage("S04"))
            {
                // The method is not async, so this refusal is thrown straight to the caller and is
                // not returned as a faulted task.
                if (!CanSubmitTabEntry(tab, preview)) throw new InvalidOperationException("Enable the original account and check this entry again.");
                // Clears the prepared entry before it is sent, so a second call with the same
                // preview fails CanSubmitTabEntry and can't submit twice.
                PreparedTabEntry prepared = preparedEntry; preparedEntry = null;
                return SubmitPresentedEntryAsync(prepared, onAccepted);
            }
        }

        async Task<TradingCommandResult> SubmitPresentedEntryAsync(PreparedTabEntry prepared,
            Action<LimitOrderPresentation> onAccepted)
        {
            var preview = prepared.Preview;
            // A placing marker is shown only for a plain limit entry. Chase entries and market
            // entries get null here.
            LimitOrderPresentation placement = prepared.ChaseSettings == null && preview.Command.Kind == TradingCommandKind.LimitEntry
                ? BeginLimitPlacement(preview.Command.Intent, preview.Command.Price, LimitDisplayState.Sending,
                    BingXExecutionAdapter.ClientId(preview.Command.Intent))
                : null;
            // Keeps the session so that the handler below is removed from the same object it was
            // added to, even if bingx is replaced during the await.
            var session = bingx;
            LimitOrderPresentation accepted = null;
            void AcceptedByExchange(LimitOrderPresentation order)
            {
                accepted = order;
                onAccepted?.Invoke(order);
            }
            session.LimitAccepted += AcceptedByExchange;
            try
            {
                return await (prepared.ChaseSettings != null ? SubmitChaseEntryAsync(prepared) : SubmitPresetEntryAsync(prepared));
            }
            finally
            {
                session.LimitAccepted -= AcceptedByExchange;
                // Clears acceptedLimit only when it is the order this entry saw accepted. An order
                // accepted by another path stays in place.
                if (ReferenceEquals(acceptedLimit, accepted)) acceptedLimit = null;
                EndLimitPlacement(placement);
            }
        }

        public Task<TradingCommandResult> SetTabLeverageAsync(ChartTabContext tab, int leverage,
            PositionSide side = PositionSide.Long)
        {
            // When contract execution is enabled, leverage goes through the account configuration
            // controls and not through this method.
            if (ContractExecutionEnabled) throw new InvalidOperationException("Use the account configuration controls for this instrument.");
            // Needs a readable, fresh tab snapshot on the enabled account, with no command or
            // refresh under way. The leverage value itself is passed through without a range
            // check.
            if (TrainingSession.Enabled || TerminalUpdateManager.InstallationRequested || !BingXTradingEnabled ||
                BingXCommandInFlight || BingXRefreshing || bingx.Busy || !TryReadTabAccount(tab, out var account, out var fresh) ||
                !fresh || !account.Snapshot.Context.Equals(BingXContext.Value)) throw new InvalidOperationException("Select a fresh tab on the enabled original account.");

            // Each command gets a new 32-character hex GUID as its intent id. The snapshot
            // revision it was built from is passed as the basis, and the position mode follows the
            // session's Hedge flag.
            var command = new TradingCommand(
                tab.CaptureIntent(Guid.NewGuid().ToString("N")),
                TradingCommandKind.SetLeverage, side, 0m, 0m, 0m, 0m, null,
                leverage, account.Snapshot.Revision, null,
                expectedPositionMode: bingx.Hedge ? TradingPositionMode.Hedge : TradingPositionMode.OneWay);
            preparedEntry = null;
            return ExecuteTabCommandAsync(Commands.Capture(command));
        }

        public Task<TradingCommandResult> CloseTabPositionAsync(ChartTabContext tab, AccountPosition position)
        {
            if (TrainingSession.Enabled || TerminalUpdateManager.InstallationRequested || !BingXTradingEnabled ||
                BingXCommandInFlight || BingXRefreshing || bingx.Busy || !TryReadTabAccount(tab, out var account, out var fresh) ||
                !fresh || position == null || !account.Snapshot.Context.Equals(BingXContext.Value) ||
                !account.Positions.Any(p => ReferenceEquals(p, position)))
                throw new InvalidOperationException("Select a fresh position on the enabled original account.");

            var command = new TradingCommand(tab.CaptureIntent(Guid.NewGuid().ToString("N")),
                TradingCommandKind.CloseMarket, position.Key.Side, 0m, 0m, 0m, 0m, position.ExchangeId,
                expectedAccountRevision: account.Snapshot.Revision,
                expectedPositionMode: bingx.Hedge ? TradingPositionMode.Hedge : TradingPositionMode.OneWay);
            preparedEntry = null;
            return ExecuteTabCommandAsync(Commands.Capture(command));
        }

        public Task<TradingCommandResult> SetTabProtectionAsync(ChartTabContext tab, AccountPosition position, bool stop, decimal price)
        {
            if (TrainingSession.Enabled || TerminalUpdateManager.InstallationRequested || !BingXTradingEnabled ||
                BingXCommandInFlight || BingXRefreshing || bingx.Busy || !TryReadTabAccount(tab, out var account, out var fresh) ||
                !fresh || position == null || !account.Snapshot.Context.Equals(BingXContext.Value) ||
                !account.Positions.Any(p => ReferenceEquals(p, position)))
                throw new InvalidOperationException("Select a fresh position on the enabled original account.");
            // Nonpositive prices are refused, because zero is what marks the unused protection
            // slot below.
            if (price <= 0m) throw new ArgumentException("Protection price must be positive.");

            // The price goes into the stop slot or the take-profit slot and zero goes into the
            // other. With stop true and price 95 that gives stop 95 and take-profit 0.
            var command = new TradingCommand(tab.CaptureIntent(Guid.NewGuid().ToString("N")),
                stop ? TradingCommandKind.SetStopLoss : TradingCommandKind.SetTakeProfit,
                position.Key.Side, 0m, 0m, stop ? price : 0m, stop ? 0m : price, position.ExchangeId,
                expectedAccountRevision: account.Snapshot.Revision,
                expectedPositionMode: bingx.Hedge ? TradingPositionMode.Hedge : TradingPositionMode.OneWay);
            preparedEntry = null;
            return ExecuteTabCommandAsync(Commands.Capture(command));
        }

        public Task<TradingCommandResult> ExitTabPositionAsync(ChartTabContext tab,
            AccountPosition position, bool limit, decimal quantity, decimal price, bool half = false)
        {
            if (TrainingSession.Enabled || TerminalUpdateManager.InstallationRequested || !BingXTradingEnabled ||
                BingXCommandInFlight || BingXRefreshing || bingx.Busy || !TryReadTabAccount(tab, out var account, out var fresh) ||
                !fresh || position == null || !account.Snapshot.Context.Equals(BingXContext.Value) ||
                !account.Positions.Any(p => ReferenceEquals(p, position)))
                throw new InvalidOperationException("Select a fresh position on the enabled original account.");
            // A quantity of zero is allowed here, and a positive price is required only for limit
            // exits.
            if (quantity < 0m || (limit && price <= 0m)) throw new ArgumentException("Invalid exit quantity or price.");

            TradingCommandKind kind = limit
                ? half ? TradingCommandKind.CloseHalfLimit : TradingCommandKind.CloseLimit
                : TradingCommandKind.CloseMarket;

            // A half market exit sends half of the position quantity, so 3 becomes 1.5, while a
            // half limit exit sends zero and uses HalfCloseLimit. The quantity argument is ignored
            // in both cases.
            if (half)
            {
                quantity = limit ? 0 : position.Quantity / 2m;
            }
            
            var command = new TradingCommand(tab.CaptureIntent(Guid.NewGuid().ToString("N")),
                kind, position.Key.Side,
                quantity, limit ? price : 0m, 0m, 0m, position.ExchangeId,
                expectedAccountRevision: account.Snapshot.Revision,
                expectedPositionMode: bingx.Hedge ? TradingPositionMode.Hedge : TradingPositionMode.OneWay);
            preparedEntry = null;
            return ExecuteTabCommandAsync(Commands.Capture(command));
        }

        public Task<TradingCommandResult> MoveTabLimitAsync(ChartTabContext tab, AccountOrder order, decimal price)
        {
            // Only orders whose OrderType is exactly "LIMIT" and that are present by reference in
            // the current snapshot can be moved.
            if (TrainingSession.Enabled || TerminalUpdateManager.InstallationRequested || !BingXTradingEnabled ||
                BingXCommandInFlight || BingXRefreshing || bingx.Busy || !TryReadTabAccount(tab, out var account, out var fresh) ||
                !fresh || order == null || order.OrderType != "LIMIT" || !account.Snapshot.Context.Equals(BingXContext.Value) ||
                !account.Orders.Any(o => ReferenceEquals(o, order)))
                throw new InvalidOperationException("Select a fresh limit order on the enabled original account.");
            if (price <= 0m) throw new ArgumentException("Limit price must be positive.");

            var command = new TradingCommand(tab.CaptureIntent(Guid.NewGuid().ToString("N")),
                TradingCommandKind.MoveLimit,
                order.Position.Scope == PositionScope.Short ? PositionSide.Short : PositionSide.Long,
                0m, price, 0m, 0m, order.ExchangeId,
                expectedAccountRevision: account.Snapshot.Revision,
                expectedPositionMode: bingx.Hedge ? TradingPositionMode.Hedge : TradingPositionMode.OneWay);
            preparedEntry = null;
            return ExecuteTabCommandAsync(Commands.Capture(command));
        }

        public Task<TradingCommandResult> CancelTabOrderAsync(ChartTabContext tab, AccountOrder order)
        {
            if (TrainingSession.Enabled || TerminalUpdateManager.InstallationRequested || !BingXTradingEnabled ||
                BingXCommandInFlight || BingXRefreshing || bingx.Busy || !TryReadTabAccount(tab, out var account, out var fresh) ||
                !fresh || order == null || !account.Snapshot.Context.Equals(BingXContext.Value) ||
                !account.Orders.Any(o => ReferenceEquals(o, order)))
                throw new InvalidOperationException("Select a fresh order on the enabled original account.");

            // The order is identified only by its exchange id. Long and Unknown are passed for the
            // side and the position mode whatever the order is.
            var command = new TradingCommand(tab.CaptureIntent(Guid.NewGuid().ToString("N")), TradingCommandKind.CancelOrder,
                PositionSide.Long, 0m, 0m, 0m, 0m, order.ExchangeId,
                expectedAccountRevision: account.Snapshot.Revision,
                expectedPositionMode: TradingPositionMode.Unknown);
            preparedEntry = null;
            return ExecuteTabCommandAsync(Commands.Capture(command));
        }

        async Task<TradingCommandResult> ExecuteTabCommandAsync(CapturedTradingCommand captured)
        {
            // This check repeats the emulation refusal for every tab command, so none of them
            // reaches the exchange while global emulation is on.
            if (GetComponent<TradeStateSimulator>()?.EmulationEnabled == true)
                throw new InvalidOperationException("Real exchange commands are disabled in global Emulation Mode.");
            // The session and lease are taken before the await so that the cleanup below can tell
            // whether the account was swapped while the command ran.
            var session = bingx; var lease = bingxLease;
            OrderCommandTrace.BindProfile(captured.Command.Intent.Context, lease.Generation);
            singleCommandInFlight = true;
            try
            {
                // The command runs without cancellation, because CancellationToken.None is passed.
                var result = await Commands.ExecuteAsync(captured, CancellationToken.None);
                using (OrderCommandTrace.MeasureStage("S09"))
                {
                    LastBingXCommandResult = result; return result;
                }
            }
            finally
            {
                // The account view is published or invalidated, and the connection state recorded,
                // only while the same session and lease are still current. A stale command
                // therefore never writes over the state of a newer account.
                bool ownsLease = ReferenceEquals(session, bingx) && Registry.IsCurrent(lease);
                if (ownsLease)
                {
                    // A connected session with a snapshot publishes it. Otherwise the cached
                    // account for the command's context is invalidated.
                    if (session.Connected && session.AccountSnapshot != null) Accounts.Publish(lease, session.AccountSnapshot);
                    else Accounts.Invalidate(lease, captured.Command.Intent.Context);
                    Registry.TryObserve(lease, new ConnectionObservation(session.Connected, false, session.Armed));
                }
                // This runs in finally, so the in-flight flag is cleared even when ExecuteAsync
                // throws.
                singleCommandInFlight = false;
                // While trading stays enabled, the refresh deadline is reset to zero so that the
                // account can be refreshed right after the command.
                if (BingXTradingEnabled) nextBingxRefresh = 0d;
            }
        }
    }
}
