/*
 * Sizes a position for a chart tab bound to the BingX account, cancels every open limit order of
 * that account, and sends single commands from a tab batch scope. Each public path copies the
 * session and its lease first, awaits the exchange, then checks again that session, lease, tab
 * binding and revision are unchanged before it trusts or keeps the result. Flags such as
 * dispatching and accountCancelHotkeyInFlight mark work in progress, and the cancel flag is
 * cleared in a finally block. Sizing keeps its result in preparedSizing, which is cleared up front
 * so a failed or stale calculation leaves nothing prepared.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Lynx.Cache.Streaming;
using Lynx.Trading;
using Lynx.Trading.Application;
using Lynx.Trading.Execution;
using Lynx.Trading.Contracts;
using TickTerminalBench.BingX;
using Lynx.TradingAdapters.Native;
using Lynx.TradingAdapters.Bybit;
using Lynx.TradingV2;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class TerminalExchangeSessions : MonoBehaviour
    {
        private sealed partial class TabBatchScope
        {
            /// <summary>
            /// Builds one command for the tab's bound account with all four amount fields at zero,
            /// keyed by a new command id, and carries the account snapshot revision the command was
            /// built against.
            /// </summary>
            public async Task<TradingCommandResult> CreateOrderAsync(string id, TradingCommandKind kind, PositionSide side)
            {
                var view = RequireTabAccount();
                // The "N" format gives 32 hex digits with no hyphens, used both as the order key
                // id and in the dispatch note.
                var commandId = Guid.NewGuid().ToString("N");
                Note("Dispatching", false, commandId, id);
                var command = new TradingCommand(
                    new OrderKey(plan.Scope.Context, plan.Scope.Instrument, commandId),
                    kind,
                    side,
                    0m,
                    0m,
                    0m,
                    0m,
                    exchangeObjectId: id,
                    expectedAccountRevision: view.Snapshot.Revision,
                    expectedPositionMode: plan.Scope.Mode);
                dispatching = true;
                try
                {
                    // The command goes through Commands.Capture before ExecuteTabCommandAsync runs it.
                    return await bingx.ExecuteTabCommandAsync(bingx.Commands.Capture(command));
                }
                finally
                {
                    dispatching = false;
                }
            }
        }

        public async Task<BingXSizingPreview> CalculateSizingAsync(ChartTabContext tab, RiskSizingSettings settings, double stop)
        {
            // Session and lease are copied so that the checks after the await can compare them
            // with the fields as they are then.
            var session = bingx;
            var sessionLease = bingxLease;
            if (TrainingSession.Enabled || TerminalUpdateManager.InstallationRequested ||
                BingXCommandInFlight || BingXRefreshing || session is null || session.Busy ||
                tab is null || !tab.Trading.HasValue || !tab.Trading.Value.Equals(BingXContext))
                throw new InvalidOperationException("Bind the original BingX account and wait for synchronization.");
            var context = tab.Trading.Value;
            // The tab's binding revision is kept to detect a rebind while the exchange call is
            // pending.
            var binding = tab.TradingRevision;
            // Inputs are captured now and compared again after the await, so a settings change
            // during the call rejects the preview.
            var inputs = SizingInputs(settings, stop);
            // Cleared before the await, so an exception or a rejected result leaves no stale
            // prepared sizing behind.
            preparedSizing = null;
            // A hedge-mode session needs the tab's LONG or SHORT choice; a one-way session passes
            // a null side.
            var side = session.Hedge ? (tab.SelectedPositionSide ?? throw new InvalidOperationException("Select LONG or SHORT for sizing.")) : (PositionSide?)null;
            BingXSizingPreview preview;
            try
            {
                preview = await session.CalculateSizing(tab.Instrument, settings, stop, default, side);
            }
            finally
            {
                // The account cache and connection state are only updated while this session and
                // lease are still current, so a replaced session cannot overwrite newer data.
                if (ReferenceEquals(session, bingx) && Registry.IsCurrent(sessionLease))
                {
                    if (session.Connected && session.AccountSnapshot != null)
                        Accounts.Publish(sessionLease, session.AccountSnapshot);
                    else
                        Accounts.Invalidate(sessionLease, context);
                    Registry.TryObserve(sessionLease, new ConnectionObservation(session.Connected, false, session.Armed));
                }
            }
            // Any change to session, lease, tab context, binding revision or inputs during the
            // await discards the preview instead of storing it.
            if (!ReferenceEquals(session, bingx) || !Registry.IsCurrent(sessionLease) || !tab.Trading.HasValue ||
                !tab.Trading.Value.Equals(context) || tab.TradingRevision != binding ||
                inputs != SizingInputs(settings, stop))
                throw new InvalidOperationException("Sizing context or settings changed. Calculate again.");
            preparedSizing = new PreparedTabSizing
            {
                Tab = tab,
                Preview = preview,
                Revision = binding,
                Lease = sessionLease,
                Inputs = inputs,
                Created = CommandClock()
            };
            return preview;
        }

        public async Task<TradingCommandResult> CancelAllLimitOrdersForTerminalAccountAsync(ChartTabContext tab)
        {
            // The trace covers the whole call and is disposed in the outer finally, even when a
            // guard throws.
            var trace = new OrderCommandTrace("CancelAllLimits_input", tab?.Instrument.Symbol ?? "");
            try
            {
            OrderCommandTrace.Note("route", "venue=BINGX");
            // Rejects a second cancel while one is running; the flag is set only after the checks
            // below pass.
            if (accountCancelHotkeyInFlight) throw new InvalidOperationException("Cancellation is already in progress.");
            var session = bingx;
            var lease = bingxLease;
            var context = BingXContext;
            if (session is null || tab is null || !context.HasValue || !context.Value.Accepts(tab.Instrument))
                throw new InvalidOperationException("Connect the original account before cancellation.");
            var original = tab.Trading;
            var binding = tab.TradingRevision;
            accountCancelHotkeyInFlight = true;
            try
            {
                EnsureCancelScope();
                // Resolving the tab account can rebind the tab, so the scope is checked before,
                // and original and binding are read again after.
                await ResolveTabAccountAsync(tab);
                original = tab.Trading;
                binding = tab.TradingRevision;
                EnsureCancelScope();
                var wait = Stopwatch.StartNew();
                // Polls every 50 ms while any sync or command work is running, giving up after
                // 30000 ms, roughly 600 polls.
                while (session.Busy || BingXRefreshing || executionRefreshInFlight || dynamicExitInFlight || BingXCommandInFlight || entryWarmInFlight)
                {
                    EnsureCancelScope();
                    if (wait.ElapsedMilliseconds >= 30000L)
                        throw new InvalidOperationException("Account synchronization did not finish within 30 seconds. Inspect the connection.");
                    await Task.Delay(50);
                }
                EnsureCancelScope();
                // A fresh session snapshot is published first so that TryReadTabAccount below can
                // find it.
                if (session.AccountFresh)
                    Accounts.Publish(lease, session.AccountSnapshot);
                // A missing or stale tab account forces one snapshot refresh; if that fails,
                // cancellation stops.
                if (!TryReadTabAccount(tab, out _, out var fresh) || !fresh)
                {
                    if (!await session.RefreshAccountSnapshot(tab.Instrument.Symbol, Accounts, lease))
                        throw new InvalidOperationException("Refresh the original account before cancellation.");
                    EnsureCancelScope();
                }
                var plan = PrepareAccountCancel(tab);
                OrderCommandTrace.Note("cancel_scope_ready", $"symbols={plan.Plans.Count} orders={plan.OrderCount}");
                var result = await SubmitAccountCancelAsync(tab, plan);
                OrderCommandTrace.Note("cancel_result", result.Outcome.ToString());
                return result;
            }
            finally
            {
                accountCancelHotkeyInFlight = false;
            }

            // Captures session, lease, context, original and binding, and is called after every
            // await so that nothing is cancelled for a connection or tab that changed meanwhile.
            void EnsureCancelScope()
            {
                if (!ReferenceEquals(session, bingx) || tab is null || !Registry.IsCurrent(lease) ||
                    !tab.Trading.HasValue || !tab.Trading.Value.Equals(context) || tab.TradingRevision != binding ||
                    !tab.Trading.Value.Equals(original))
                    throw new InvalidOperationException("The connection or selected tab changed before cancellation.");
            }
            }
            finally
            {
                trace?.Dispose();
            }
        }
    }
}
