/*
 * Cancels one trading context's open entry orders and stops its market-chase strategies, reporting
 * every failure through the notice callback instead of throwing. The constructor filters the
 * snapshots once, so later changes to the snapshots do not alter the batch. ExecuteAsync first
 * requests a stop for each chase. It then starts the full stop only for accepted chases whose
 * entry order has no cancel in flight, and awaits those stops. Last, it cancels the remaining
 * entry orders that no chase owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lynx.Trading;
using Lynx.Trading.Application;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;

namespace TickTerminalBench
{
    internal sealed class ContractCancelBatch
    {
        internal TradingContext Context { get; }

        private readonly ExecutionOrderView[] orders;
        private readonly StrategyView[] chases;

        internal ContractCancelBatch(
            TradingContext context,
            long generation,
            IEnumerable<ExecutionOrderView> snapshotOrders,
            IEnumerable<StrategyView> snapshotStrategies)
        {
            Context = context;
            // Keeps only non-terminal entry orders of this context and generation that have a
            // standard or market-chase role, so orders from any other generation are left alone.
            orders = snapshotOrders.Where(o => !o.Terminal &&
                                              o.Target.Context.Equals(context) &&
                                              o.Generation == generation &&
                                              o.OrderKind == ObservedOrderKind.Limit &&
                                              o.Role == ObservedOrderRole.Entry)
                                .ToArray();
            // Only current market-chase strategies are stopped, and only those that hold no active
            // position and are not in an unknown-outcome or faulted phase.
            chases = snapshotStrategies.Where(s =>
                                s.IsCurrent &&
                                s.Target.Context.Equals(context) &&
                                s.Record.Registration.Settings.Kind == StrategyKind.Chase &&
                                s.Record.ActivePosition is null &&
                                s.Phase != StrategyPhase.Unknown &&
                                s.Phase != StrategyPhase.ReviewRequired)
                            .ToArray();
        }

        /// <summary>
        /// A cancel counts as pending when it was issued, confirmed or has an unknown outcome, so
        /// no second cancel is sent for the same order; other statuses do not block.
        /// </summary>
        internal static bool PendingCancel(
            ExecutionApplicationView view,
            OrderKey target) => view.Commands.Any(c =>
                    c.Command.Target.Equals(target) &&
                    (c.CancelStatus == CancelProjectionStatus.Requested ||
                     c.CancelStatus == CancelProjectionStatus.TerminalObserved ||
                     c.CancelStatus == CancelProjectionStatus.Unknown));

        internal async Task ExecuteAsync(
            Func<StrategyView, StrategyStepResult> requestStop,
            Func<StrategyView, Task<StrategyStepResult>> stop,
            Func<OrderKey, bool> pending,
            Func<ExecutionOrderView, Task<DispatchReceipt>> cancel,
            Action<string> notice)
        {
            // Holds the entry key of every chase, whether or not its stop request succeeds, so the
            // final loop never cancels an order that a chase owns.
            var handled = new HashSet<OrderKey>();
            var notifications = new List<StrategyView>();
            var tasks = new List<Task<StrategyStepResult>>();
            foreach (var strategy in chases)
            {
                // Prefers the chase's current entry order and falls back to its registration entry
                // command id; a chase with neither adds nothing to handled.
                var key = strategy.Record.CurrentEntryTarget ??
                          strategy.Record.Registration.EntryCommandId;
                if (key.HasValue)
                    handled.Add(key.Value);
                try
                {
                    // Stop requests run synchronously for all chases before any awaited work
                    // begins; only chases whose request returns no error go on to the full stop.
                    var accepted = requestStop(strategy);
                    if (accepted.Error == ExecutionError.None)
                        notifications.Add(strategy);
                    else
                        notice("CHASE stop request not confirmed: " +
                               accepted.Error);
                }
                catch (Exception exception)
                {
                    notice("CHASE stop request not confirmed: " +
                           exception.Message);
                }
            }
            foreach (var strategy in notifications)
            {
                var key = strategy.Record.CurrentEntryTarget ??
                          strategy.Record.Registration.EntryCommandId;
                // If the chase's entry order already has a cancel in flight, the full stop is
                // skipped so it does not race that cancel; the stop request itself stands.
                if (key.HasValue && pending(key.Value))
                {
                    notice("CHASE stop requested; original cancellation still pending.");
                    continue;
                }
                try
                {
                    // Stops are started here and awaited in the next loop, so they can run
                    // concurrently; a synchronous throw skips only that one chase.
                    tasks.Add(stop(strategy));
                }
                catch (Exception exception)
                {
                    notice("CHASE stop: " + exception.Message);
                }
            }
            foreach (var task in tasks)
            {
                try
                {
                    // ConfigureAwait(true) resumes on the captured synchronization context, so
                    // notices and the later cancels run there.
                    var result = await task.ConfigureAwait(true);
                    // A stop fails on an error or on a receipt with any status but Accepted; a
                    // missing receipt counts as success.
                    if (result.Error != ExecutionError.None ||
                        result.Receipt?.Status is not (null or ReceiptStatus.Accepted))
                    {
                        notice("CHASE stop: " +
                               result.Error + " / " +
                               result.Receipt?.Status +
                               "; original outcome requires review.");
                    }
                }
                catch (Exception exception)
                {
                    notice("CHASE stop: " + exception.Message);
                }
            }
            foreach (var order in orders)
            {
                // Skips orders owned by a chase or already being cancelled; each remaining cancel
                // is awaited before the next one is sent.
                if (handled.Contains(order.Target) || pending(order.Target))
                    continue;
                try
                {
                    var receipt = await cancel(order).ConfigureAwait(true);
                    if (receipt.Status != ReceiptStatus.Accepted)
                        notice("CANCEL: " + receipt.Status + " / " + receipt.Error);
                }
                catch (Exception exception)
                {
                    notice("CANCEL: " + exception.Message);
                }
            }
        }
    }
}
