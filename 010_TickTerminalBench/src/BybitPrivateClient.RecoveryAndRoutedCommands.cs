/*
 * Keeps the account's local order and position state in line with the exchange, and gates and
 * routes order changes. ReconcileChartOrders queues recovery entries that MaintainOrderRecovery
 * drains one at a time through the realtime and history order queries. ReconcilePositionAsync
 * applies a REST position snapshot only if no stream update arrived during the request.
 * PrepareInstrumentAsync loads instrument rules and sets leverage, and the entry checks refuse
 * orders until the journal, rules, event stream, clock and a recent leverage confirmation are
 * ready. Cancel and move commands reserve their intent ID in a per-account journal before sending,
 * and every async path drops results once connectionGeneration has changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class BybitPrivateClient : MonoBehaviour
    {
        /// <summary>
        /// Forces a fresh exchange query for every working order of the symbol, including orders
        /// that already look Accepted, since forced entries survive the pruning in
        /// MaintainOrderRecovery.
        /// </summary>
        public void ReconcileChartOrders(string symbol)
        {
            // Does nothing in training mode, without credentials or while trading is off, so no
            // signed request is queued that could not be sent.
            if (orderState == null || TrainingSession.Enabled || !TradingEnabled || !HasCredentials) return;
            foreach (RealOrderStateManager.RealOrderState order in orderState.Orders)
            {
                if (order.Symbol != symbol || !TradeStateSimulator.IsWorkingOrder(order)) continue;
                // The exchange order ID is preferred; the client link ID is used only for orders
                // the exchange has not yet numbered, and orders with neither are skipped.
                bool exchangeId = !string.IsNullOrEmpty(order.ExchangeOrderId);
                string id = exchangeId ? order.ExchangeOrderId : order.OrderLinkId;
                if (string.IsNullOrEmpty(id)) continue;
                bool existing = false;
                // Entries are matched by the order they resolve to, not by ID text, so an entry
                // made under the link ID still matches after the exchange ID arrives. Entries from
                // an older connection never match and are left for MaintainOrderRecovery to drop.
                foreach (OrderRecovery item in orderRecoveries)
                    if (item.Generation == connectionGeneration && RecoveryOrder(item.Id, item.ExchangeId) == order)
                    { item.Force = true; existing = true; break; }
                // Next is set to the current monotonic time, so the new entry is due on the very
                // next maintenance pass.
                if (!existing)
                    orderRecoveries.Add(new OrderRecovery { Id = id, ExchangeId = exchangeId, Force = true, Generation = connectionGeneration, Next = ExchangeClock.MonotonicMs });
                ChartTelemetry.Log("chart_order_reconcile", symbol,
                    "id=" + id + " status=" + order.Status + " type=" + order.OrderType +
                    " stop=" + order.StopOrderType);
            }
        }

        /// <summary>
        /// Linear scan of the tracked orders, comparing against either the exchange ID or the link
        /// ID as the flag selects; returns the first match or null when no order state is bound.
        /// </summary>
        RealOrderStateManager.RealOrderState RecoveryOrder(string id, bool exchangeId = false)
        {
            if (orderState != null)
                foreach (RealOrderStateManager.RealOrderState order in orderState.Orders)
                    if ((exchangeId ? order.ExchangeOrderId : order.OrderLinkId) == id) return order;
            return null;
        }

        /// <summary>
        /// True for any Error order, and for PendingSubmit or CancelRequested orders that are
        /// flagged unconfirmed or have not changed for 10 seconds. Example: CancelRequested,
        /// updated 12 s ago, gives true; updated 3 s ago and not flagged gives false; a null order
        /// gives false.
        /// </summary>
        public static bool OrderStatusUnknown(RealOrderStateManager.RealOrderState order)
        {
            return order != null && (order.Status == RealOrderStateManager.RealOrderStatus.Error ||
                       ((order.Status == RealOrderStateManager.RealOrderStatus.SubmitPending ||
                         order.Status == RealOrderStateManager.RealOrderStatus.CancelRequested) &&
                        (order.ConfirmationUnknown ||
                         (DateTime.Now - order.UpdatedAt).TotalSeconds >= 10d)));
        }

        /// <summary>
        /// Drains at most one due entry per call and skips the call entirely while a recovery
        /// request is in flight.
        /// </summary>
        void MaintainOrderRecovery()
        {
            if (orderRecoveryBusy) return;
            // Walks backwards so RemoveAt does not shift entries that are still to be visited.
            for (int i = orderRecoveries.Count - 1; i >= 0; i--)
            {
                OrderRecovery item = orderRecoveries[i];
                RealOrderStateManager.RealOrderState order = RecoveryOrder(item.Id, item.ExchangeId);
                // Drops entries from an older connection, for orders no longer tracked, or in a
                // terminal state. Unforced entries are also dropped once the order is confirmed
                // Accepted or PartiallyFilled, but forced ones keep being queried.
                if (item.Generation != connectionGeneration || order == null ||
                    order.Status == RealOrderStateManager.RealOrderStatus.Cancelled ||
                    order.Status == RealOrderStateManager.RealOrderStatus.Filled ||
                    order.Status == RealOrderStateManager.RealOrderStatus.Rejected ||
                    !item.Force && (order.Status == RealOrderStateManager.RealOrderStatus.Accepted ||
                                    order.Status == RealOrderStateManager.RealOrderStatus.PartiallyFilled))
                { orderRecoveries.RemoveAt(i); continue; }
                // RecoverOrderAsync is started without awaiting it. It sets orderRecoveryBusy
                // before its first await, so the flag is already up when this method returns.
                if (ExchangeClock.MonotonicMs >= item.Next) { RecoverOrderAsync(item, order); return; }
            }
        }

        /// <summary>
        /// Looks the order up by its recorded identity and hands the reply to
        /// ApplyCancellationReplyByIdentity. Whatever the outcome, the finally block puts the next
        /// attempt 5 seconds out and clears the busy flag.
        /// </summary>
        async Task RecoverOrderAsync(OrderRecovery item, RealOrderStateManager.RealOrderState order)
        {
            orderRecoveryBusy = true;
            // Marks the order as unconfirmed while it is queried; RequireCachedMarketPrepared
            // refuses new entries while any order carries this flag.
            order.ConfirmationUnknown = true;
            // StateRevision is captured so that a stream update landing during the HTTP await wins
            // over the older REST reply.
            long revision = order.StateRevision;
            try
            {
                string filter = item.ExchangeId ? "orderId=" : "orderLinkId=";
                string query = "category=linear&symbol=" + Uri.EscapeDataString(order.Symbol) +
                    "&" + filter + Uri.EscapeDataString(item.Id);
                // The realtime endpoint is tried first and the history endpoint only when the
                // first reply did not settle the order, so orders that have already left the
                // working set are still found.
                foreach (string path in new[] { "/v5/order/realtime", "/v5/order/history" })
                {
                    string body = await SendSignedAsync(HttpMethod.Get, path, query);
                    // Stops without applying if the component was destroyed, the connection
                    // changed, or the order's state moved on while the request was out.
                    if (this == null || item.Generation != connectionGeneration ||
                        order.StateRevision != revision) return;
                    if (ApplyCancellationReplyByIdentity(body, order.Symbol, item.Id,
                            item.ExchangeId)) return;
                    // The order changed while its reply was being applied, so the entry stops
                    // being forced and will be dropped once the order shows Accepted or
                    // PartiallyFilled.
                    if (order.StateRevision != revision) { item.Force = false; return; }
                }
            }
            catch (Exception exception)
            { ChartTelemetry.Log("order_recovery", order.Symbol, "stage=failed error=" + exception.GetType().Name); }
            finally { item.Next = ExchangeClock.MonotonicMs + 5000; orderRecoveryBusy = false; }
        }

        /// <summary>
        /// Queues an unforced recovery query, due at once, for the order with this link id after
        /// a send whose outcome was not read; an entry already tracking that order on this
        /// connection is kept instead.
        /// </summary>
        void TrackOrderRecovery(string orderLinkId)
        {
            RealOrderStateManager.RealOrderState order = string.IsNullOrEmpty(orderLinkId) ? null : RecoveryOrder(orderLinkId);
            if (order == null) return;
            foreach (OrderRecovery item in orderRecoveries)
                if (item.Generation == connectionGeneration && RecoveryOrder(item.Id, item.ExchangeId) == order) return;
            orderRecoveries.Add(new OrderRecovery { Id = orderLinkId, Generation = connectionGeneration, Next = ExchangeClock.MonotonicMs });
        }

        /// <summary>
        /// True while closed-trade accounting of any position is pending or being recovered.
        /// </summary>
        bool HasPendingAccounting => orderState != null &&
            orderState.Positions.Any(position => position.AccountingPending || position.AccountingRecovering);

        /// <summary>
        /// Starts at most one execution recovery every 2 seconds: a confirmed-flat position whose
        /// accounting is pending, whose retry is due and whose closed price cannot yet be computed
        /// has its cycle's sums rebuilt from the account's execution list. The cursor rotates so
        /// every such position is reached in turn.
        /// </summary>
        void MaintainExecutionRecovery()
        {
            if (executionRecoveryBusy || orderState == null || ExchangeClock.MonotonicMs < nextExecutionRecovery) return;
            var pending = orderState.Positions.Where(position => position.AccountingPending && position.ConfirmedFlat &&
                position.CycleStartMs > 0L && ExchangeClock.MonotonicMs >= position.AccountingNextAttemptMono &&
                !position.TryGetClosedExecutionPrice(out _)).ToList();
            if (pending.Count == 0) return;
            executionRecoveryCursor = (executionRecoveryCursor + 1) % pending.Count;
            _ = RecoverExecutionsAsync(pending[executionRecoveryCursor], connectionGeneration);
        }

        async Task RecoverExecutionsAsync(RealOrderStateManager.RealPositionState position, int generation)
        {
            executionRecoveryBusy = true;
            position.AccountingRecovering = true;
            position.AccountingAttempts++;
            position.AccountingAttemptMono = ExchangeClock.MonotonicMs;
            long from = position.CycleStartMs, through = position.PositionTimeMs;
            bool rebuilt = false;
            try
            {
                using var timeout = new CancellationTokenSource(ExecutionRecoveryTimeout);
                string body = await SendSignedAsync(HttpMethod.Get, "/v5/execution/list", "category=linear&symbol=" +
                    Uri.EscapeDataString(position.Symbol) + "&startTime=" + from + "&endTime=" + through + "&limit=100", "", timeout.Token);
                if (this == null || generation != connectionGeneration) return;
                PrivateEventReply reply = PrivateEventReply.Parse(body);
                rebuilt = IsBybitOk(body) && reply?.result?.list != null &&
                    orderState.ApplyRecoveredExecutions(position, reply.result.list, from, through);
                if (rebuilt) orderState.TouchAccountState();
                ChartTelemetry.Log("execution_recovery", position.Symbol, "rebuilt=" + rebuilt);
            }
            catch (Exception exception)
            { ChartTelemetry.Log("execution_recovery", position.Symbol, "stage=failed error=" + exception.GetType().Name); }
            finally
            {
                // A failed rebuild waits 5 s per attempt so far, at most a minute, before the next.
                position.AccountingError = rebuilt ? null : "Closed trade executions could not be rebuilt yet.";
                position.AccountingNextAttemptMono = rebuilt ? 0L : ExchangeClock.MonotonicMs + Math.Min(60000L, 5000L * position.AccountingAttempts);
                position.AccountingRecovering = false;
                executionRecoveryBusy = false;
                nextExecutionRecovery = ExchangeClock.MonotonicMs + 2000;
            }
        }

        /// <summary>
        /// Puts a closed trade's saved accounting snapshot back into the order state and makes its
        /// execution recovery due at once, clearing the last failure.
        /// </summary>
        public void RetryAccounting(RealOrderStateManager.RealPositionState snapshot)
        {
            if (snapshot == null || orderState == null) return;
            orderState.RestoreAccountingSnapshot(snapshot);
            snapshot.AccountingError = null;
            snapshot.AccountingNextAttemptMono = 0L;
            nextExecutionRecovery = 0L;
        }

        /// <summary>
        /// Reads a mutation reply: retCode 0 confirms unless it names another order link id than
        /// the expected one; 10000 and 10016 (server error, system busy) and an unreadable reply
        /// leave the outcome unknown; any other code is a definite refusal.
        /// </summary>
        static Lynx.Trading.TradingCommandOutcome ParseEntryAcknowledgement(string reply, string expectedLinkId)
        {
            AcknowledgementReply parsed;
            try { parsed = string.IsNullOrEmpty(reply) || !reply.Contains("\"retCode\"") ? null : JsonUtility.FromJson<AcknowledgementReply>(reply); }
            catch (Exception) { parsed = null; }
            if (parsed == null || parsed.retCode == 10000 || parsed.retCode == 10016) return Lynx.Trading.TradingCommandOutcome.Unknown;
            if (parsed.retCode != 0) return Lynx.Trading.TradingCommandOutcome.Rejected;
            string linkId = parsed.result?.orderLinkId;
            return string.IsNullOrEmpty(expectedLinkId) || string.IsNullOrEmpty(linkId) || linkId == expectedLinkId
                ? Lynx.Trading.TradingCommandOutcome.Confirmed : Lynx.Trading.TradingCommandOutcome.Unknown;
        }
        [Serializable] sealed class AcknowledgementReply { public int retCode; public AcknowledgementResult result; }
        [Serializable] sealed class AcknowledgementResult { public string orderId, orderLinkId; }

        /// <summary>
        /// Only one position query runs at a time; a second call while one is in flight returns at
        /// once and does not queue.
        /// </summary>
        internal async Task ReconcilePositionAsync(string symbol)
        {
            if (positionRecoveryBusy || TrainingSession.Enabled || !TradingEnabled ||
                !HasCredentials || orderState == null) return;
            positionRecoveryBusy = true;
            int generation = connectionGeneration;
            // When several tracked positions share the symbol, the last one wins, both here and in
            // the check after the request.
            RealOrderStateManager.RealPositionState previous = null;
            foreach (RealOrderStateManager.RealPositionState position in orderState.Positions)
                if (position.Symbol == symbol) previous = position;
            // Both the object and its EventRevision are snapshotted so that a stream event
            // arriving during the request makes this REST reply stale.
            long revision = previous == null ? 0 : previous.EventRevision;
            // Request start time, used below as the lower bound for the applied update time.
            long requestedAt = ExchangeClock.UtcNowMs;
            try
            {
                string body = await SendSignedAsync(HttpMethod.Get, "/v5/position/list",
                    "category=linear&symbol=" + Uri.EscapeDataString(symbol));
                if (this == null || generation != connectionGeneration) return;
                RealOrderStateManager.RealPositionState current = null;
                foreach (RealOrderStateManager.RealPositionState position in orderState.Positions)
                    if (position.Symbol == symbol) current = position;
                // Applies nothing if the position was replaced, created or updated meanwhile,
                // because the stream already holds newer data than this reply.
                if (!ReferenceEquals(current, previous) || (current == null ? 0 : current.EventRevision) != revision) return;
                PrivateEventReply reply = PrivateEventReply.Parse(body);
                if (!IsBybitOk(body) || reply?.result?.list == null) return;
                foreach (PrivateTradeEvent item in reply.result.list)
                {
                    if (item.symbol != symbol || !item.Linear) continue;
                    // Negative or unparsable sizes are skipped. A size of zero is accepted with
                    // any side and applies a flat position.
                    if (!PrivateTradeEvent.TryNumber(item.size, out float size) || size < 0) continue;
                    if (size > 0 && item.side != "Buy" && item.side != "Sell") continue;
                    // The unrealised and realised PnL figures are passed together with a parse
                    // flag, so an absent field can be told apart from a true zero. Leverage is cut
                    // to an int, so 12.5 becomes 12.
                    orderState.ApplyPositionUpdate(symbol, item.side, size,
                        PrivateTradeEvent.Number(item.avgPrice),
                        PrivateTradeEvent.Number(item.markPrice),
                        PrivateTradeEvent.Number(item.positionValue),
                        PrivateTradeEvent.Number(item.takeProfit),
                        PrivateTradeEvent.Number(item.stopLoss),
                        (int)PrivateTradeEvent.Number(item.leverage),
                        PrivateTradeEvent.Number(item.unrealisedPnl),
                        PrivateTradeEvent.TryNumber(item.unrealisedPnl, out _),
                        PrivateTradeEvent.Number(item.curRealisedPnl),
                        PrivateTradeEvent.TryNumber(item.curRealisedPnl, out _),
                        PrivateTradeEvent.Number(item.cumRealisedPnl),
                        PrivateTradeEvent.TryNumber(item.cumRealisedPnl, out _),
                        Math.Max(requestedAt, PrivateTradeEvent.Time(item.updatedTime)),
                        Math.Max(current?.PositionSeq ?? 0, current?.LastExecutionSeq ?? 0));
                    ChartTelemetry.Log("position_recovery", symbol, "size=" + item.size + " source=rest");
                    // Only the first matching linear entry is applied.
                    break;
                }
            }
            catch (Exception exception)
            { ChartTelemetry.Log("position_recovery", symbol, "failed=" + exception.GetType().Name); }
            finally { positionRecoveryBusy = false; }
        }

        /// <summary>
        /// Stores a fresh token source under the request ID, overwriting any earlier entry with the
        /// same ID, and returns its token for the entry request to observe.
        /// </summary>
        CancellationToken RegisterEntryPermit(string symbol, string id)
        {
            CancellationTokenSource source = new CancellationTokenSource();
            entryPermits[id] = (symbol, source);
            return source.Token;
        }

        /// <summary>
        /// Cancels every stored permit for the symbol; it does not remove them from entryPermits.
        /// </summary>
        void CancelPendingEntryRequests(string symbol)
        {
            foreach ((string Symbol, CancellationTokenSource Token) permit in entryPermits.Values)
                if (permit.Symbol == symbol) permit.Token.Cancel();
        }

        /// <summary>
        /// Loads instrument rules and sets leverage ahead of an entry, so that IsEntryPrepared can
        /// later pass. It does nothing when another execution path owns the account or in training
        /// mode.
        /// </summary>
        public async Task PrepareInstrumentAsync(string symbol, int leverage)
        {
            if (TerminalExchangeSessions.ContractExecutionEnabled ||
                nativeExecutionOwnerActive || TrainingSession.Enabled ||
                !CanTrade(symbol, out string normalized) || instrumentRules == null) return;
            int generation = connectionGeneration;
            // The key includes the connection generation, so a reconnect is not held back by the
            // cooldown left over from the previous connection.
            string key = generation + ":" + normalized;
            double now = Time.realtimeSinceStartupAsDouble;
            // Any preparation in progress blocks all symbols, so only one runs at a time, and each
            // key waits out the 2-second cooldown set in the finally block.
            if (preparingInstruments.Count > 0 ||
                (nextPreparation.TryGetValue(key, out double next) && now < next)) return;
            if (!preparingInstruments.Add(key)) return;
            try
            {
                if (!await instrumentRules.EnsureRuleAsync(normalized, UseTestnet) ||
                    generation != connectionGeneration) return;
                // Clamped first to the instrument's own limit and then to 1..20. Example: a
                // request of 50 with a rule limit of 25 becomes 25, then 20.
                int desired = Mathf.Clamp(instrumentRules.ClampLeverage(normalized, leverage), 1, 20);
                // A confirmation younger than 60 seconds for the same value and connection makes
                // this a no-op. IsEntryPrepared accepts confirmations up to 120 seconds, so the
                // refresh happens well before entries start being blocked.
                if (confirmedLeverage.TryGetValue(normalized, out (int Leverage, int Generation, double Time) confirmed) &&
                    confirmed.Generation == generation && confirmed.Leverage == desired &&
                    now - confirmed.Time < 60d) return;
                if (orderState != null)
                {
                    // Leverage is left unchanged while the symbol has an open position or a
                    // working order.
                    foreach (RealOrderStateManager.RealPositionState position in orderState.Positions)
                        if (position.Symbol == normalized && position.Size > 0) return;
                    foreach (RealOrderStateManager.RealOrderState order in orderState.Orders)
                        if (order.Symbol == normalized && TradeStateSimulator.IsWorkingOrder(order)) return;
                }
                await TrySetLeverageAsync(normalized, desired);
            }
            catch (Exception exception)
            { ChartTelemetry.Log("order_preparation", normalized, "failed=" + exception.GetType().Name); }
            finally
            {
                preparingInstruments.Remove(key);
                // The cooldown is set after success, failure or an early return alike, so a symbol
                // is prepared at most once every 2 seconds.
                nextPreparation[key] = Time.realtimeSinceStartupAsDouble + 2d;
            }
        }

        /// <summary>
        /// Checks run in a fixed order and only the first failing check is reported. A null private
        /// socket passes the stream check, and the clock must be ready with an uncertainty of 500
        /// ms or less.
        /// </summary>
        public bool IsEntryPrepared(string symbol, int leverage, out string reason)
        {
            string normalized = NormalizeSymbol(symbol);
            reason = null;
            if (!TradingJournal.Healthy)
                reason = "trading journal unavailable: " + TradingJournal.Status;
            else if (instrumentRules == null || !instrumentRules.IsFresh(normalized, UseTestnet))
                reason = "instrument rules loading";
            else if (privateWebSocket != null && !privateWebSocket.IsExecutionReady)
                reason = "private event stream not ready";
            else if (!ExchangeClock.IsReady || ExchangeClock.UncertaintyMs > 500d)
                reason = "exchange clock not ready";
            else
            {
                // Uses the same clamp as PrepareInstrumentAsync so both compare the same desired
                // value. A request of 30 under a limit of 20 expects a confirmed 20.
                int desired = Mathf.Clamp(instrumentRules.ClampLeverage(normalized, leverage), 1, 20);
                if (!confirmedLeverage.TryGetValue(normalized, out (int Leverage, int Generation, double Time) confirmed) ||
                    confirmed.Generation != connectionGeneration || confirmed.Leverage != desired ||
                    Time.realtimeSinceStartupAsDouble - confirmed.Time >= 120d)
                    reason = "leverage preparation pending";
            }
            return reason == null;
        }

        /// <summary>
        /// Adds account-wide blocks before the readiness checks: an unresolved routed entry, or an
        /// unsynced accounting result for this symbol. Each refusal writes its message to Status
        /// and LastResponse.
        /// </summary>
        bool RequireEntryPrepared(string symbol, int leverage)
        {
            if (HasPendingRoutedEntry)
            { Status = LastResponse = "ENTRY NOT SENT | recorded command requires reconciliation"; return false; }
            if (orderState != null)
                foreach (RealOrderStateManager.RealPositionState position in orderState.Positions)
                    if (position.Symbol == symbol && position.AccountingPending)
                    { Status = LastResponse = "ENTRY NOT SENT | prior result is still syncing for " + symbol; return false; }
            if (IsEntryPrepared(symbol, leverage, out string reason)) return true;
            Status = "ENTRY NOT SENT | " + reason + "; retry when ready";
            LastResponse = Status;
            ChartTelemetry.Log("order_preparation", symbol, "entry_blocked reason=" + reason);
            return false;
        }

        /// <summary>
        /// A lighter gate that accepts any cached rule, not only a fresh one. It blocks on any
        /// unconfirmed, pending or errored order on any symbol, not just this one.
        /// </summary>
        bool RequireCachedMarketPrepared(string symbol)
        {
            if (!TradingJournal.Healthy)
            { Status = LastResponse = "Trading journal unavailable: " + TradingJournal.Status; return false; }
            if (HasPendingRoutedEntry)
            { Status = LastResponse = "Resolve the previous order outcome first."; return false; }
            if (instrumentRules == null || !instrumentRules.TryGetRule(symbol, out _))
            { Status = LastResponse = "ENTRY NOT SENT | Instrument data is loading; see the chart status."; return false; }
            if (orderState != null)
                foreach (RealOrderStateManager.RealOrderState order in orderState.Orders)
                    if (order.ConfirmationUnknown ||
                        order.Status == RealOrderStateManager.RealOrderStatus.SubmitPending ||
                        order.Status == RealOrderStateManager.RealOrderStatus.Error)
                    { Status = LastResponse = "Resolve the previous order outcome first."; return false; }
            return true;
        }

        /// <summary>
        /// Disposes the open cancellation journal and clears its path, so the next
        /// CancellationJournal call reopens it.
        /// </summary>
        void CloseRoutedCancellationJournal()
        {
            routedCancellations?.Dispose(); routedCancellations = null; routedCancellationPath = null;
        }

        /// <summary>
        /// Opens the journal lazily and reopens it when the bound account directory changes,
        /// closing the previous account's file first. It throws IOException when no account is
        /// bound, which the command handlers catch.
        /// </summary>
        Lynx.Trading.TradingIntentJournal CancellationJournal()
        {
            string directory = orderState?.AccountJournalDirectory;
            if (directory == null) throw new IOException("Account journal is not bound.");
            string path = Path.Combine(directory, "routed-cancellations.tsv");
            if (path != routedCancellationPath)
            { CloseRoutedCancellationJournal();
              routedCancellations = new Lynx.Trading.TradingIntentJournal(path);
              routedCancellationPath = path; }
            return routedCancellations;
        }

        /// <summary>
        /// Tests for the file before calling CancellationJournal, so the journal is only opened for
        /// an account that already has a cancellation file.
        /// </summary>
        bool HasPendingRoutedCancellation
        {
            get
            {
                return orderState?.AccountJournalDirectory != null
                    && File.Exists(Path.Combine(orderState.AccountJournalDirectory, "routed-cancellations.tsv"))
                    && CancellationJournal().HasUnresolved;
            }
        }

        /// <summary>
        /// An explicit cancellation arrives as a CancelReplace with every parameter zero. Even an
        /// acknowledged request returns Unknown, because the final result comes from the target
        /// order's later state.
        /// </summary>
        internal async Task<Lynx.Trading.TradingCommandResult> ExecuteCancelCommandAsync(
            Lynx.Trading.TradingCommand command, int generation, Lynx.Trading.AccountOrder target,
            System.Threading.CancellationToken cancellation)
        {
            Lynx.Trading.TradingCommandResult Reject(Lynx.Trading.TradingCommandOutcome outcome, string message) => new Lynx.Trading.TradingCommandResult(command.Intent, outcome, message);
            cancellation.ThrowIfCancellationRequested();
            // Refuses while another routed command, mutation or account reconciliation is running,
            // or when the command belongs to a different account context or connection generation.
            if (routedEntryBusy || pendingMutationRequests > 0 || accountReconciliationBusy
                || !OwnsExecutionContext(command.Intent.Context, generation))
                return Reject(Lynx.Trading.TradingCommandOutcome.Rejected, "Bybit account changed or is busy.");
            string symbol;
            if (!CanTrade(command.Intent.Instrument.Symbol, out symbol) || symbol != command.Intent.Instrument.Symbol)
                return Reject(Lynx.Trading.TradingCommandOutcome.Rejected, Status);
            // The target must match the instrument and exchange ID named by the command and carry
            // a non-empty exchange ID; any nonzero quantity, price, protection or leverage makes
            // the command invalid.
            if (command.Kind != Lynx.Trading.TradingCommandKind.MoveLimit || target == null
                || !target.Instrument.Equals(command.Intent.Instrument)
                || target.ExchangeId != command.ExchangeObjectId
                || string.IsNullOrEmpty(target.ExchangeId) || command.Quantity != 0 || command.Price != 0
                || command.StopLoss != 0 || command.TakeProfit != 0
                || command.ExpectedLeverage != 0)
                return Reject(Lynx.Trading.TradingCommandOutcome.Rejected, "Invalid explicit cancellation target or parameters.");
            string id = BybitExecutionAdapter.ClientId(command.Intent);
            bool reserved = false;
            Lynx.Trading.TradingIntentJournal journal = null;
            routedEntryBusy = true;
            try
            {
                // An intent ID already recorded in any other journal is refused, so one ID can
                // never route two different commands.
                if (HasPendingRoutedEntry || RecordedProtection(id) || RecordedMove(id)
                    || RoutedJournal().Contains(id))
                    return Reject(Lynx.Trading.TradingCommandOutcome.Unknown,
                        "Resolve the previous account command or use a new intent ID.");
                journal = CancellationJournal();
                cancellation.ThrowIfCancellationRequested();
                // The ID is reserved before anything is sent, so if the process stops after
                // sending, the unresolved record is still there for reconciliation.
                if (!journal.TryReserve(id, symbol, target.ExchangeId))
                    return Reject(Lynx.Trading.TradingCommandOutcome.Unknown,
                        "Cancellation already recorded; no request sent.");
                reserved = true;
                string body = "{\"category\":\"linear\",\"symbol\":\"" + JsonEscape(symbol)
                    + "\",\"orderId\":\"" + JsonEscape(target.ExchangeId) + "\"}";
                // The command's cancellation token is passed into the send, so a cancellation
                // during the request surfaces as one of the exceptions handled below.
                string reply = await SendSignedAsync(HttpMethod.Post, "/v5/order/cancel", body, "", cancellation);
                if (!OwnsExecutionContext(command.Intent.Context, generation))
                    return Reject(Lynx.Trading.TradingCommandOutcome.Unknown,
                        "Reconcile cancellation on the original account.");
                // Only a definite refusal closes the journal record as NotSent; any other reply
                // leaves it open.
                if (ParseEntryAcknowledgement(reply, target.ClientId) == Lynx.Trading.TradingCommandOutcome.Rejected)
                {
                    journal.Complete(id, symbol, Lynx.Trading.TradingCommandOutcome.Rejected);
                    return Reject(Lynx.Trading.TradingCommandOutcome.Rejected,
                        "Bybit refused the cancellation request.");
                }
                return Reject(Lynx.Trading.TradingCommandOutcome.Unknown,
                    "Cancellation sent; waiting for the target order's final state.");
            }
            catch (TradingNotSentException) { if (reserved) journal.Complete(id, symbol, Lynx.Trading.TradingCommandOutcome.Rejected); return Reject(Lynx.Trading.TradingCommandOutcome.Rejected, "Cancellation was not sent."); }
            catch (Exception) { return Reject(reserved ? Lynx.Trading.TradingCommandOutcome.Unknown : Lynx.Trading.TradingCommandOutcome.Rejected, reserved ? "Cancellation requires reconciliation; no automatic retry." : "Cancellation was not sent."); }
            finally { routedEntryBusy = false; nextAccountReconciliation = 0; }
        }

        void CloseRoutedMoveJournal()
        {
            routedMoves?.Dispose(); routedMoves = null; routedMovePath = null;
        }

        /// <summary>
        /// Same lazy open and reopen-on-account-change rule as CancellationJournal, for the move
        /// journal file.
        /// </summary>
        Lynx.Trading.TradingIntentJournal MoveJournal()
        {
            string directory = orderState?.AccountJournalDirectory;
            if (directory == null) throw new IOException("Account journal is not bound.");
            string path = Path.Combine(directory, "routed-moves.tsv");
            if (path != routedMovePath)
            { CloseRoutedMoveJournal(); routedMoves = new Lynx.Trading.TradingIntentJournal(path); routedMovePath = path; }
            return routedMoves;
        }

        /// <summary>
        /// Checks only that the file exists, so HasPendingRoutedMove and RecordedMove open the move
        /// journal only when it already exists.
        /// </summary>
        bool HasMoveJournal
        {
            get
            {
                return orderState?.AccountJournalDirectory != null
                    && File.Exists(Path.Combine(orderState.AccountJournalDirectory, "routed-moves.tsv"));
            }
        }

        bool HasPendingRoutedMove
        {
            get { return HasMoveJournal && MoveJournal().HasUnresolved; }
        }

        bool RecordedMove(string id)
        {
            return HasMoveJournal && MoveJournal().Contains(id);
        }

        /// <summary>
        /// Amends the price and quantity of an unfilled limit order. Like a cancellation, an
        /// accepted request returns Unknown until the order's new state is observed.
        /// </summary>
        internal async Task<Lynx.Trading.TradingCommandResult> ExecuteMoveCommandAsync(
            Lynx.Trading.TradingCommand command, int generation, Lynx.Trading.AccountOrder target,
            System.Threading.CancellationToken cancellation)
        {
            Lynx.Trading.TradingCommandResult Reject(Lynx.Trading.TradingCommandOutcome outcome, string message) => new Lynx.Trading.TradingCommandResult(command.Intent, outcome, message);
            cancellation.ThrowIfCancellationRequested();
            if (routedEntryBusy || pendingMutationRequests > 0 || accountReconciliationBusy
                || !OwnsExecutionContext(command.Intent.Context, generation))
                return Reject(Lynx.Trading.TradingCommandOutcome.Rejected, "Bybit account changed or is busy.");
            string symbol;
            if (!CanTrade(command.Intent.Instrument.Symbol, out symbol) || symbol != command.Intent.Instrument.Symbol)
                return Reject(Lynx.Trading.TradingCommandOutcome.Rejected, Status);
            // The target must be a known New limit order with nothing filled, a price above zero,
            // known reduce-only and protection fields, and a side matching the command; a Long
            // command needs Buy.
            if (command.Kind != Lynx.Trading.TradingCommandKind.MoveLimit || target == null
                || target.ExchangeId != command.ExchangeObjectId
                || !target.Instrument.Equals(command.Intent.Instrument) || target.OrderType != "Limit"
                || target.NativeStatus != "New" || target.FilledQuantity != 0
                || !target.ReduceOnly.HasValue || !target.StopLoss.HasValue || !target.TakeProfit.HasValue
                || target.Price <= 0 || !target.Price.HasValue
                || target.Side != (command.Side == Lynx.Trading.PositionSide.Long ? "Buy" : "Sell"))
                return Reject(Lynx.Trading.TradingCommandOutcome.Rejected, "A known unfilled limit order is required.");
            if (command.StopLoss != 0 || command.TakeProfit != 0 || command.ExpectedLeverage != 0)
                return Reject(Lynx.Trading.TradingCommandOutcome.Rejected, "MoveLimit does not change protection or leverage.");
            // A quantity of 0 keeps the order's current size. The new quantity may shrink the
            // order but never exceed its current size.
            decimal quantity = command.Quantity == 0 ? target.Quantity : command.Quantity, price = command.Price;
            if (quantity <= 0 || quantity > target.Quantity || price <= 0 || !Representable(quantity) || !Representable(price))
                return Reject(Lynx.Trading.TradingCommandOutcome.Rejected, "Invalid exact amendment quantity or price.");
            // Requires fresh rules and exact multiples of the step sizes. Example: with a tick of
            // 0.1, a price of 100.05 leaves a remainder of 0.05 and is refused; a quantity of
            // 0.015 with a step of 0.001 passes.
            if (instrumentRules == null || !instrumentRules.IsFresh(symbol, UseTestnet)
                || !instrumentRules.TryGetRule(symbol, out var rule)
                || quantity % (decimal)rule.QtyStep != 0 || price % (decimal)rule.TickSize != 0
                || rule.MaxOrderQty <= 0 || quantity > (decimal)rule.MaxOrderQty)
                return Reject(Lynx.Trading.TradingCommandOutcome.Rejected, "Fresh rules and exact instrument increments required.");
            // Reduce-only orders skip the notional, licence and protection-crossing checks below.
            if (!target.ReduceOnly.Value)
            {
                decimal notional;
                try
                {
                    // Decimal multiplication throws OverflowException rather than wrapping.
                    // Example: an original 2 at 100 is 200, so a move to 1.5 at 120 (180) passes
                    // and 2 at 110 (220) is refused.
                    notional = quantity * price;
                    if (notional > target.Quantity * target.Price.Value)
                        return Reject(Lynx.Trading.TradingCommandOutcome.Rejected,
                            "Move would increase entry notional; supply a smaller exact quantity.");
                }
                catch (OverflowException)
                { return Reject(Lynx.Trading.TradingCommandOutcome.Rejected, "Order notional overflow."); }
                if (!instrumentRules.ValidateOrder(symbol, (float)quantity, (float)price, false, out string why)
                    || !IsOrderNotionalLicensed((float)notional, out why))
                    return Reject(Lynx.Trading.TradingCommandOutcome.Rejected, why);
                bool buy = target.Side == "Buy";
                // For a buy, the stop must stay below the new price and the take-profit above it;
                // a sell needs the reverse. Example: a buy with its stop at 95 moved to 94 is
                // refused. A zero value means no protection level is set.
                if (target.StopLoss.HasValue && target.StopLoss > 0 &&
                    (buy ? target.StopLoss >= price : target.StopLoss <= price)
                    || target.TakeProfit.HasValue && target.TakeProfit > 0 &&
                       (buy ? target.TakeProfit <= price : target.TakeProfit >= price))
                    return Reject(Lynx.Trading.TradingCommandOutcome.Rejected, "New price crosses existing protection.");
            }
            // Checked after validation, so a no-op move is refused without anything being recorded
            // or sent.
            if (price == target.Price && quantity == target.Quantity)
                return Reject(Lynx.Trading.TradingCommandOutcome.Rejected, "Order already has these parameters.");
            string id = BybitExecutionAdapter.ClientId(command.Intent);
            bool reserved = false; Lynx.Trading.TradingIntentJournal journal = null;
            routedEntryBusy = true;
            try
            {
                // The intent ID must be new across the entry, protection and cancellation
                // journals, keeping one ID to one command.
                if (HasPendingRoutedEntry || RecordedProtection(id) || RoutedJournal().Contains(id)
                    || CancellationJournal().Contains(id))
                    return Reject(Lynx.Trading.TradingCommandOutcome.Unknown,
                        "Previous account command or intent ID requires reconciliation.");
                journal = MoveJournal();
                cancellation.ThrowIfCancellationRequested();
                // The reservation stores the requested price and quantity with the ID, so
                // reconciliation can match them against the order's later state.
                if (!journal.TryReserve(id, symbol, target.ExchangeId, (price, quantity)))
                    return Reject(Lynx.Trading.TradingCommandOutcome.Unknown,
                        "Move already recorded; no request sent.");
                reserved = true;
                // Price and quantity go out as JSON strings formatted from the decimal values, not
                // from the float rule values.
                string body = "{\"category\":\"linear\",\"symbol\":\"" + JsonEscape(symbol)
                    + "\",\"orderId\":\"" + JsonEscape(target.ExchangeId) + "\",\"price\":\""
                    + DecimalNumber(price) + "\",\"qty\":\"" + DecimalNumber(quantity) + "\"}";
                string reply = await SendSignedAsync(HttpMethod.Post, "/v5/order/amend", body, "", cancellation);
                if (!OwnsExecutionContext(command.Intent.Context, generation))
                    return Reject(Lynx.Trading.TradingCommandOutcome.Unknown, "Reconcile the original account.");
                // As with cancellation, only a definite refusal closes the record as NotSent;
                // every other reply leaves it unresolved.
                if (ParseEntryAcknowledgement(reply, target.ClientId) == Lynx.Trading.TradingCommandOutcome.Rejected)
                { journal.Complete(id, symbol, Lynx.Trading.TradingCommandOutcome.Rejected);
                  return Reject(Lynx.Trading.TradingCommandOutcome.Rejected, "Bybit refused amendment."); }
                return Reject(Lynx.Trading.TradingCommandOutcome.Unknown, "Move sent; waiting for exact order state.");
            }
            catch (TradingNotSentException) { if (reserved) journal.Complete(id, symbol, Lynx.Trading.TradingCommandOutcome.Rejected); return Reject(Lynx.Trading.TradingCommandOutcome.Rejected, "Amendment was not sent."); }
            catch (Exception) { return Reject(reserved ? Lynx.Trading.TradingCommandOutcome.Unknown : Lynx.Trading.TradingCommandOutcome.Rejected, reserved ? "Amendment requires reconciliation; no retry." : "Amendment was not sent."); }
            finally { routedEntryBusy = false; nextAccountReconciliation = 0; }
        }
    }
}
