/*
 * Runs one chart tab's batch of cancels and optional position closes on the exchange session,
 * re-reading the tab's live account view before each step and stopping at the first mismatch or
 * unsuccessful command. Both overloads set the shared batchInFlight flag, install a
 * BatchBeforeSend hook on the session for the run, and clear the hook in finally. Each step
 * appends a record to the session's batch journal. Every exit goes through
 * Review, which sets LastBingXCommandResult and writes a final record; completed
 * steps are never undone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TickTerminalBench
{
    using Lynx.Trading;

    public sealed partial class TerminalExchangeSessions : UnityEngine.MonoBehaviour
    {
        /// <summary>Steps reconciled by the account-scope runs, kept across their per-symbol batches.</summary>
        int reconciled;

        /// <summary>The tab's live account view; a view that is no longer fresh stops the run.</summary>
        TabAccountView AccountView(ChartTabContext tab) => TryReadTabAccount(tab, out var view, out var fresh) && fresh
            ? view : throw new InvalidOperationException("The tab account is no longer fresh; review it.");

        /// <summary>Each step carries its own intent id under the run's, bound to the account revision it read.</summary>
        static TradingCommand BatchStepIntent(OrderKey intent, TradingCommandKind kind, string exchangeId,
            PositionSide side, long binding) =>
            new TradingCommand(new OrderKey(intent.Context, intent.Instrument, intent.ClientOrderId + ":" + kind + ":" + exchangeId),
                kind, side, exchangeObjectId: exchangeId, expectedAccountRevision: binding);

        /// <summary>
        /// Runs a plan in three passes. With ClosePositions it cancels non-reduce orders, closes
        /// each planned position, then cancels the orders still left (the reduce orders). Without
        /// it, the first pass cancels every planned order and the last pass finds nothing. When
        /// ownsLock is false, batchInFlight stays set for the caller.
        /// </summary>
        private async Task<TradingCommandResult> ExecuteTabBatchAsync(ChartTabContext tab,
            BatchPlan plan, Action<TradingAccountSnapshot> accountGuard,
            HashSet<string> agreedCancelled, bool ownsLock)
        {
            var session = bingx;
            var lease = bingxLease;
            long binding = tab.TradingRevision;
            TradingPositionMode mode = session.Hedge
                ? TradingPositionMode.Hedge : TradingPositionMode.OneWay;
            // A set passed in by the caller is updated in place, so ids cancelled here stay
            // visible to the caller after an early stop, and ids already in it are skipped by the
            // filtered passes.
            var cancelled = agreedCancelled ?? new HashSet<string>();
            var closed = new HashSet<string>();
            var intent = new OrderKey(plan.Scope.Context, plan.Scope.Instrument, plan.Id);
            // Set only after accountGuard returns without throwing, so the catch can tell a
            // command that may have been sent from one that was blocked.
            bool dispatching = false;
            batchInFlight = true;
            Journal("Planned", false);
            session.BatchBeforeSend = snapshot =>
            {
                accountGuard?.Invoke(snapshot);
                dispatching = true;
            };
            try
            {
                // Example: entry A, reduce order B, position P, ClosePositions true. This pass
                // cancels A, the close pass closes P, and the last pass cancels B. ToArray fixes
                // the list before any cancel changes the set.
                foreach (var order in plan.ClosePositions
                    ? plan.Orders.Where(o => !BatchPlan.IsReduceOrder(o) &&
                        !cancelled.Contains(o.ExchangeId)).ToArray() : plan.Orders.ToArray())
                {
                    TradingCommandResult? stop = await CancelOneAsync(order);
                    // The stop was already journaled inside CancelOneAsync; Review here journals
                    // the same outcome again and returns it.
                    if (stop != null)
                        return Review(stop.Value.Outcome, stop.Value.Message);
                }
                if (plan.ClosePositions)
                foreach (var position in plan.Positions)
                {
                    TradingCommandResult result = await ExecuteAsync(
                        TradingCommandKind.CloseMarket, position.ExchangeId, position.Key.Side);
                    if (result.Outcome != TradingCommandOutcome.Confirmed)
                        return Review(result.Outcome, result.Message);
                    // Checks the session's own snapshot. Any remaining position with the same
                    // exchange id and the same side stops the run as Reconciliation before more
                    // orders are cancelled.
                    if (session.AccountSnapshot.Positions.Any(q =>
                        q.ExchangeId == position.ExchangeId && q.Key.Side == position.Key.Side))
                        return Review(TradingCommandOutcome.Unknown,
                            "Position still observed; cleanup not sent.");
                    closed.Add(position.ExchangeId);
                    Journal("Close reconciled", false, null, position.ExchangeId);
                    Account();
                }
                // Without ClosePositions, every planned order is already in cancelled by this
                // point, so this pass sends nothing.
                foreach (var order in plan.Orders.Where(o => !cancelled.Contains(o.ExchangeId)))
                {
                    TradingCommandResult? stop = await CancelOneAsync(order);
                    if (stop != null)
                        return Review(stop.Value.Outcome, stop.Value.Message);
                }
                TabAccountView residual = Account();
                // In-scope orders always count as leftover exposure; positions count only when
                // this run was meant to close them.
                if (residual.Orders.Any(plan.InScope) || (plan.ClosePositions &&
                    residual.Positions.Any(plan.InScope)))
                    return Review(TradingCommandOutcome.Rejected,
                        "Remaining exposure requires review.");
                return Review(TradingCommandOutcome.Confirmed,
                    "Original symbol scope reconciled. Other symbols were not targeted.");
            }
            catch (Exception exception)
            {
                // A failure after a send passed the guard, or while the session reports a pending
                // command, may already have reached the exchange, so it is classed as
                // Reconciliation, not Rejected.
                TradingCommandOutcome outcome = dispatching ||
                    session.Pending != null ? TradingCommandOutcome.Unknown
                    : TradingCommandOutcome.Rejected;
                try
                {
                    // InvalidOperationException messages, such as those thrown by the guard, are
                    // shown as they are; other exceptions get a fixed text.
                    return Review(outcome, exception is InvalidOperationException
                        ? exception.Message
                        : "Batch stopped; durable progress requires original account review. No automatic resume.");
                }
                catch (Exception)
                {
                    // If Review itself throws while journaling or saving, the result is built
                    // without a journal entry so the caller still gets an outcome.
                    var failed = new TradingCommandResult(intent, TradingCommandOutcome.Unknown,
                        "Batch journal failed; review original account. No automatic resume.");
                    LastBingXCommandResult = failed;
                    return failed;
                }
            }
            finally
            {
                // Removing the hook keeps later commands on this session from running this batch's
                // guard.
                session.BatchBeforeSend = null;
                if (ownsLock) batchInFlight = false;
            }
            TabAccountView Account() => AccountView(tab);
            TradingCommand Intent(TradingCommandKind kind, string exchangeId,
                PositionSide side = PositionSide.Long, long binding = 0) =>
                BatchStepIntent(intent, kind, exchangeId, side, binding);
            // Each close is bound to the revision of the account view read at call time.
            Task<TradingCommandResult> ExecuteAsync(TradingCommandKind kind, string exchangeId,
                PositionSide side) => ExecuteTabCommandAsync(Commands.Capture(
                    Intent(kind, exchangeId, side, Account().Snapshot.Revision)));
            // Returns null once the order is cancelled and recorded, or the Review result that
            // ends the run. Nothing is sent unless the order still exists by exchange id, still
            // passes IsBatchEntryOrder, and has its planned OrderDigest.
            async Task<TradingCommandResult?> CancelOneAsync(AccountOrder original)
            {
                TabAccountView current = Account();
                AccountOrder target = current.Orders.FirstOrDefault(
                    o => o.ExchangeId == original.ExchangeId);
                if (target == null || !IsBatchEntryOrder(target) ||
                    BatchPlan.OrderDigest(target) != BatchPlan.OrderDigest(original))
                    return Review(TradingCommandOutcome.Unknown,
                        "Order changed; remaining operations were not sent. Review account.");
                TradingCommandResult result = await ExecuteTabCommandAsync(
                    Commands.Capture(Intent(TradingCommandKind.CancelOrder, target.ExchangeId,
                        binding: current.Snapshot.Revision)));
                if (result.Outcome != TradingCommandOutcome.Confirmed)
                    return Review(result.Outcome, "Stopped: " + result.Message);
                cancelled.Add(target.ExchangeId);
                // reconciled is not declared in this method, so this count is state kept outside
                // the run and is written into every journal entry.
                reconciled++;
                Journal("Entry reconciled " + target.ExchangeId, false);
                return null;
            }
            TradingCommandResult Review(TradingCommandOutcome outcome, string message)
            {
                var result = new TradingCommandResult(intent, outcome, message);
                LastBingXCommandResult = result;
                Journal(result.Outcome + ": " + result.Message, true);
                return result;
            }
            // Digests are read from the live view at journaling time, so an id no longer in the
            // account is journaled with a null digest.
            void Journal(string phase, bool final, string orderId = null, string positionId = null)
            {
                var order = orderId == null ? null : Account().Orders.FirstOrDefault(o =>
                    o.ExchangeId == orderId);
                var position = positionId == null ? null : Account().Positions.FirstOrDefault(
                    p => p.ExchangeId == positionId);
                BingX.BingXBatchJournal.Append(session.BatchJournalPath, new BingX.BingXBatchJournal.Record
                {
                    Version = 2, Mode = mode, BatchId = intent.ClientOrderId,
                    Account = plan.Scope.Context.Connection.ProfileId, Instrument = plan.Scope.Instrument.Symbol,
                    Digest = plan.Digest, State = phase, Target = orderId ?? positionId, Revision = binding,
                    ClosePositions = plan.ClosePositions, Terminal = final,
                    OrderIds = orderId == null ? null : new[] { orderId },
                    OrderDigests = order == null ? null : new[] { BatchPlan.OrderDigest(order) },
                    PositionIds = positionId == null ? null : new[] { positionId },
                    PositionDigests = position == null ? null : new[] { BatchPlan.PositionDigest(position) },
                    Cancelled = cancelled.ToArray(), Closed = closed.ToArray()
                });
            }
        }

        /// <summary>
        /// Cancels exactly the given orders, then closes exactly the given positions, revalidating
        /// each against the live view. Revalidation failures and exceptions end as Rejected;
        /// command failures keep their own outcome. This overload always clears batchInFlight.
        /// </summary>
        private async Task<TradingCommandResult> ExecuteTabBatchAsync(ChartTabContext tab,
            BatchPlan plan, bool closePositions, AccountOrder[] orders, AccountPosition[] positions)
        {
            // Format "N" gives 32 hex digits without hyphens, a fresh id for each run.
            var intent = tab.CaptureIntent(Guid.NewGuid().ToString("N"));
            var session = bingx;
            var lease = bingxLease;
            long binding = tab.TradingRevision;
            var cancelledIds = new HashSet<string>();
            var closedIds = new HashSet<string>();
            int reconciled = 0, closed = 0;
            batchInFlight = true;
            Journal("Planned entry scope", false);
            // Any send is refused once the tab's TradingRevision differs from the value captured
            // at start; the exception ends in the catch as Rejected.
            session.BatchBeforeSend = snapshot =>
            {
                if (!tab.TradingRevision.Equals(binding))
                    throw new InvalidOperationException("Tab trading binding changed; batch stopped.");
            };
            try
            {
                foreach (var original in orders)
                {
                    TabAccountView current = Account();
                    AccountOrder target = current.Orders.FirstOrDefault(o =>
                        o.ExchangeId == original.ExchangeId);
                    // Only revalidated batch-owned entries are eligible. Do not
                    // arbitrarily cancel matching protection/reduce/foreign orders.
                    if (target == null || !IsBatchEntryOrder(target) ||
                        BatchPlan.OrderDigest(target) != BatchPlan.OrderDigest(original))
                        return Review(TradingCommandOutcome.Rejected,
                            "Order changed; remaining operations were not sent. Review account.");
                    TradingCommandResult result = await ExecuteTabCommandAsync(
                        Commands.Capture(Intent(TradingCommandKind.CancelOrder, target.ExchangeId,
                            binding: current.Snapshot.Revision)));
                    if (result.Outcome != TradingCommandOutcome.Confirmed)
                        return Review(result.Outcome, "Stopped: " + result.Message);
                    cancelledIds.Add(target.ExchangeId);
                    reconciled++;
                    Journal("Entry reconciled " + target.ExchangeId, false);
                }
                // Before any close, the fresh view is checked for in-scope positions not in the
                // planned list and for in-scope batch entry orders, such as one placed during the
                // cancel loop; either case stops the run with no close sent.
                if (closePositions)
                {
                    TabAccountView latest = Account();
                    if (latest.Positions.Where(plan.InScope).Any(p => !positions.Any(x => x.ExchangeId == p.ExchangeId)) ||
                        latest.Orders.Where(plan.InScope).Any(o => IsBatchEntryOrder(o)))
                        return Review(TradingCommandOutcome.Rejected,
                            "Exposure changed during cancellation; close was not sent. Review fills/new orders.");
                }
                foreach (var original in positions)
                {
                    TabAccountView current = Account();
                    // The position must match both exchange id and key and keep its planned
                    // quantity, so a partial fill stops the run.
                    AccountPosition target = current.Positions.FirstOrDefault(p =>
                        p.ExchangeId == original.ExchangeId && p.Key.Equals(original.Key));
                    if (target == null || target.Quantity != original.Quantity)
                        return Review(TradingCommandOutcome.Rejected,
                            "Position changed; close was not sent.");
                    TradingCommandResult result = await ExecuteTabCommandAsync(
                        Commands.Capture(Intent(TradingCommandKind.CloseMarket, target.ExchangeId,
                            target.Key.Side, current.Snapshot.Revision)));
                    if (result.Outcome != TradingCommandOutcome.Confirmed)
                        return Review(result.Outcome, "Stopped: " + result.Message);
                    closedIds.Add(target.ExchangeId);
                    closed++;
                    Journal("Close reconciled " + target.ExchangeId, false);
                }
                return Review(TradingCommandOutcome.Confirmed,
                    "Fixed list completed. Protection, reduce-only and unclassified orders were preserved; review remaining orders and fills.");
            }
            catch (Exception)
            {
                return Review(TradingCommandOutcome.Rejected,
                    "Batch stopped; completed steps were not rolled back. Review original account before continuing.");
            }
            finally
            {
                session.BatchBeforeSend = null;
                batchInFlight = false;
            }
            TabAccountView Account() => AccountView(tab);
            TradingCommand Intent(TradingCommandKind kind, string exchangeId,
                PositionSide side = PositionSide.Long, long binding = 0) =>
                BatchStepIntent(intent, kind, exchangeId, side, binding);
            TradingCommandResult Review(TradingCommandOutcome outcome, string message)
            {
                var result = new TradingCommandResult(intent, outcome, message);
                LastBingXCommandResult = result;
                Journal(result.Outcome + ": " + result.Message, true);
                return result;
            }
            // Entries carry no ids or digests; the cancelled id appears only in the phase text.
            void Journal(string phase, bool final) =>
                BingX.BingXBatchJournal.Append(session.BatchJournalPath, new BingX.BingXBatchJournal.Record
                {
                    Version = 2, Mode = session.Hedge ? TradingPositionMode.Hedge : TradingPositionMode.OneWay,
                    BatchId = intent.ClientOrderId, Account = plan.Scope.Context.Connection.ProfileId,
                    Instrument = plan.Scope.Instrument.Symbol, Digest = plan.Digest, State = phase,
                    Revision = binding, ClosePositions = closePositions, Terminal = final,
                    Cancelled = cancelledIds.ToArray(), Closed = closedIds.ToArray()
                });
        }
    }
}
