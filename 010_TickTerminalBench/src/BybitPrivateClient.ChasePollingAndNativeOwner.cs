/*
 * Drives chase entries by polling: the strategy is found by id or by symbol and start time, the
 * newest row is applied, and a terminal status leads to confirming every child order and then the
 * position, which gets take-profit and stop-loss before the chase counts as completed. Entry-limit
 * cancellation first cancels limits already in order state, then pages the exchange's open orders
 * into order state and cancels again, at most four requests at a time. Session observation
 * publishes connection state, registers a websocket-backed execution adapter for the current
 * lease, and publishes or invalidates the account projection. Native execution ownership is
 * activated only after legacy writes finish and pending requests drain, and the adapters it builds
 * stay usable only while connectionGeneration matches the value captured when they were created.
 * Every awaited step rechecks connectionGeneration and drops its result if the connection changed
 * meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Lynx.TradingAdapters.Bybit;
using Lynx.Trading;
using Lynx.Trading.Contracts;

namespace TickTerminalBench
{
    public sealed partial class BybitPrivateClient : MonoBehaviour
    {
        /// <summary>
        /// Runs one poll cycle for a chase and never lets an exception escape: any failure moves
        /// the entry to Unknown, raises StopRequested and schedules the next poll 2000 ms out
        /// instead of the usual 1000 ms.
        /// </summary>
        private async Task PollChaseAsync(ChaseEntry e)
        {
            // Polling stays true until the finally block, marking this cycle as in flight across
            // every await.
            e.Polling = true;
            // Captured once; each later comparison with connectionGeneration drops results that
            // arrive after the connection was replaced, leaving the entry untouched.
            int generation = connectionGeneration;
            try
            {
                // Without a stored id the query filters by symbol and a start time in whole
                // seconds, two seconds before StartedMs; for example StartedMs 10500 gives 10500 /
                // 1000 - 2 = 8. Once the id is known the query names it directly.
                string query = string.IsNullOrEmpty(e.StrategyId)
                    ? "category=UTA_USDT&strategyType=chaseOrder&symbol=" + Uri.EscapeDataString(e.Symbol) + "&beginTimeE0=" + (e.StartedMs / 1000 - 2) + "&pageSize=50"
                    : "strategyId=" + Uri.EscapeDataString(e.StrategyId);
                string json = await SendSignedAsync(HttpMethod.Get, "/v5/strategy/list", query, e.LocalId);
                if (generation != connectionGeneration) return;
                StrategyReply body = JsonUtility.FromJson<StrategyReply>(StrategyScalars(json));
                // A missing body, nonzero retCode or absent list throws, which the catch turns
                // into the Unknown phase.
                if (body == null || body.retCode != 0 || body.result?.list == null) throw new InvalidDataException("Strategy query failed");
                StrategyRow active = null;
                foreach (StrategyRow row in body.result.list)
                {
                    // Without a stored id, ChaseIdentity decides whether a listed row belongs to
                    // this entry; with one, only an exact id match counts.
                    bool match = string.IsNullOrEmpty(e.StrategyId) ? ChaseIdentity(e, row) : row.strategyId == e.StrategyId;
                    if (!match) continue;
                    // Two matching rows mean the entry cannot be tied to one strategy, so the poll
                    // fails instead of picking either.
                    if (active != null) throw new InvalidDataException("Ambiguous strategy identity; check Bybit");
                    active = row;
                }
                // A further page cursor means unseen rows could also match, so identity counts as
                // confirmed only when the whole result fit on one page.
                if (active == null || !string.IsNullOrEmpty(body.result.nextCursor)) throw new InvalidDataException("Strategy identity not confirmed; check Bybit");
                // Rows whose update time, read through ChaseLong, is older than e.Revision are
                // ignored; the cycle returns before applying the row or saving the journal.
                if (ChaseLong(active.updatedTimeE3) < e.Revision) return;
                e.StrategyId = active.strategyId;
                ApplyStrategyRow(e, active);
                // Only a terminal strategy status starts confirmation; a running chase just
                // records the row and saves.
                if (ChaseTerminal(active.status))
                {
                    bool childrenConfirmed = await ConfirmChaseChildrenAsync(e, generation);
                    if (generation != connectionGeneration) return;
                    if (childrenConfirmed)
                    {
                        bool positionConfirmed = await ConfirmChasePositionAsync(e, generation);
                        if (generation != connectionGeneration) return;
                        // Completion needs both confirmations and either no position seen for this
                        // chase or one already protected; otherwise the phase is left as it is and
                        // the next poll tries again.
                        if (positionConfirmed && (!e.SawPosition || e.Protected))
                        {
                            e.ChildrenConfirmed = true;
                            e.Phase = ChasePhase.Completed;
                            e.Message = e.ExecutedQuantity > 0f ? "CHASE FILLED" : "CHASE CLOSED";
                        }
                    }
                }
                // The journal is saved after every accepted row, so partial progress such as a
                // learned StrategyId persists.
                SaveChaseJournal();
            }
            catch (Exception ex) { e.Phase = ChasePhase.Unknown; e.Message = "CHASE UNCONFIRMED | " + ex.Message; e.StopRequested = true; }
            finally { e.Polling = false; e.NextPoll = ExchangeClock.UtcNowMs + (e.Phase == ChasePhase.Unknown ? 2000 : 1000); }
        }

        /// <summary>
        /// Pages through the strategy's child orders, at most 20 pages of 50, and returns true only
        /// if every child reached a final state and the listing ended within those pages; a bad
        /// reply or row returns false so the caller retries on a later poll.
        /// </summary>
        private async Task<bool> ConfirmChaseChildrenAsync(ChaseEntry e, int generation)
        {
            string cursor = string.Empty;
            bool terminal = true;
            List<string> ids = new List<string>();
            for (int page = 0; page < 20; ++page)
            {
                // The cursor is appended only from the second page on.
                string query = "strategyId=" + Uri.EscapeDataString(e.StrategyId) + "&pageSize=50" + (cursor.Length == 0 ? "" : "&cursor=" + Uri.EscapeDataString(cursor));
                string json = await SendSignedAsync(HttpMethod.Get, "/v5/strategy/order-list", query, e.LocalId);
                if (generation != connectionGeneration) return false;
                StrategyOrdersReply body = JsonUtility.FromJson<StrategyOrdersReply>(StrategyScalars(json));
                if (body == null || body.retCode != 0 || body.result?.list == null) return false;
                foreach (StrategyOrderRow row in body.result.list)
                {
                    // A child without an order id, or on another symbol, makes the whole
                    // confirmation fail.
                    if (string.IsNullOrEmpty(row.orderId) || row.symbol != e.Symbol) return false;
                    ids.Add(row.orderId);
                    // The numeric status codes are mapped to the order-state names Filled,
                    // Cancelled and Rejected; any other code leaves the state empty, which marks
                    // the set as not yet terminal while paging still collects ids.
                    string state = row.status == "5" ? "Filled" : row.status == "7" ? "Cancelled" : row.status == "3" || row.status == "6" ? "Rejected" : "";
                    if (state.Length == 0) terminal = false;
                    else
                    {
                        // A final child is written into order state only when RecoveryOrder
                        // returns null or IsWorkingOrder still reports the known record as
                        // working; the update always records side Buy and type Limit.
                        RealOrderStateManager.RealOrderState known = RecoveryOrder(row.orderId, true);
                        if (known == null || TradeStateSimulator.IsWorkingOrder(known))
                            orderState?.ApplyOrderUpdate("", row.orderId, e.Symbol, "Buy", "Limit", ChaseFloat(row.size), ChaseFloat(row.price), state, "Chase child final");
                    }
                }
                cursor = body.result.nextCursor ?? string.Empty;
                if (cursor.Length == 0)
                {
                    // ChildIds is replaced only after a complete listing, even when some children
                    // are still open.
                    e.ChildIds = ids.ToArray();
                    return terminal;
                }
            }
            // Twenty full pages without an empty cursor count as unconfirmed.
            return false;
        }

        /// <summary>
        /// Fetches the linear position for the symbol and reports whether it was read consistently;
        /// a positive size sets SawPosition, pushes the position into order state and starts
        /// protection if none is done or running.
        /// </summary>
        private async Task<bool> ConfirmChasePositionAsync(ChaseEntry e, int generation)
        {
            // The local UpdatedAt is sampled before the request and compared after it; if another
            // update arrived meanwhile the REST snapshot may be older, so it is discarded and
            // false is returned.
            DateTime? observed = ChasePosition(e.Symbol)?.UpdatedAt;
            string raw = await SendSignedAsync(HttpMethod.Get, "/v5/position/list", "category=linear&symbol=" + Uri.EscapeDataString(e.Symbol), e.LocalId);
            if (generation != connectionGeneration || observed != ChasePosition(e.Symbol)?.UpdatedAt) return false;
            ChasePositionsReply body = JsonUtility.FromJson<ChasePositionsReply>(raw);
            // An empty list is treated as unconfirmed rather than as a flat position.
            if (body == null || body.retCode != 0 || body.result?.list == null || body.result.list.Length == 0) return false;
            foreach (ChasePositionRow row in body.result.list)
            {
                // Only the first row for this symbol is used, and its outcome is returned at once.
                if (row.symbol != e.Symbol) continue;
                // A size that fails to parse or is not finite rejects the whole snapshot.
                if (!float.TryParse(row.size, NumberStyles.Float, CultureInfo.InvariantCulture, out float size) || !float.IsFinite(size)) return false;
                if (size > 0f)
                {
                    e.SawPosition = true;
                    // After applying the REST values, the position is read back from order state
                    // so protection works from the merged record.
                    orderState?.ApplyPositionUpdate(e.Symbol, row.side, size, ChaseFloat(row.avgPrice), 0f, 0f, ChaseFloat(row.takeProfit), ChaseFloat(row.stopLoss),
                        0, 0f, false, 0f, false, 0f, false);
                    RealOrderStateManager.RealPositionState position = ChasePosition(e.Symbol);
                    // Protecting prevents a second protection attempt from starting while one is
                    // still awaiting the exchange.
                    if (!e.Protected && !e.Protecting && position != null) await ProtectChaseAsync(e, position);
                }
                else e.Protected = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets any missing take-profit and stop-loss on an open chase position and, if the
        /// exchange refuses them, sends a reduce-only Sell close. An exception leaves Protected
        /// false, and NextProtect is pushed 1000 ms ahead in every case.
        /// </summary>
        private async Task ProtectChaseAsync(ChaseEntry e, RealOrderStateManager.RealPositionState position)
        {
            // StopRequested is raised as soon as protection starts, whatever the outcome.
            e.Protecting = true; e.StopRequested = true; int generation = connectionGeneration;
            try
            {
                // An empty position or unknown entry price returns without protecting; the finally
                // block still saves the journal and sets the retry time.
                if (position.Size <= 0f || position.EntryPrice <= 0f) return;
                // When both prices already exist on the position, nothing is sent.
                if (position.StopLossPrice > 0f && position.TakeProfitPrice > 0f) { e.Protected = true; return; }
                // A side that already has a price is sent as zero; otherwise it is derived from
                // the entry price, e.g. entry 100 with TpPercent 2 gives 102, and SlPercent 1
                // gives a stop-loss of 99.
                float takeProfit = position.TakeProfitPrice > 0f ? 0f : position.EntryPrice * (1f + e.TpPercent * .01f);
                // A manual take-profit replaces the percentage price only when
                // ValidManualTakeProfit returns a positive value for it at this entry price.
                if (takeProfit > 0f && TradeStateSimulator.ValidManualTakeProfit(e.ManualTakeProfit, position.EntryPrice, true) > 0f) takeProfit = e.ManualTakeProfit;
                float stopLoss = position.StopLossPrice > 0f ? 0f : position.EntryPrice * (1f - e.SlPercent * .01f);
                bool accepted = await SetTradingStopAsync(e.Symbol, takeProfit, stopLoss);
                if (generation != connectionGeneration) return;
                // A refused request closes the position with a reduce-only Sell, matching the
                // take-profit above entry and stop-loss below it computed here.
                if (accepted) { e.Protected = true; e.Message = "CHASE POSITION PROTECTED"; }
                else { e.Message = "PROTECTION FAILED | closing position"; if (position.Size > 0f) await SendReduceOnlyCloseAsync(e.Symbol, "Sell"); }
            }
            catch (Exception ex) { e.Message = "PROTECTION UNCONFIRMED | " + ex.GetType().Name; }
            finally { e.Protecting = false; e.NextProtect = ExchangeClock.UtcNowMs + 1000; SaveChaseJournal(); }
        }

        /// <summary>
        /// The native session uses the same API key and secret as this client.
        /// </summary>
        internal BybitNativeSession CreateNativePrivateSession(Func<long> serverTimestamp, IExecutionClock clock)
            => new BybitNativeSession(ApiKey, ApiSecret, serverTimestamp, clock);

        internal bool NativeExecutionOwnerActive => nativeExecutionOwnerActive;

        /// <summary>
        /// Hands private execution to native adapters: it refuses while legacy mutations or entry
        /// permits are outstanding, marks ownership active but not ready, waits up to 10 seconds
        /// for pending requests and external readers to drain, then disconnects the private
        /// websocket and sets ready.
        /// </summary>
        internal async Task ActivateNativeExecutionOwnerAsync(
            CancellationToken token,
            Func<CancellationToken, Task> drainExternalReads)
        {
            // A null drain callback is rejected because external readers must be drained before
            // activation.
            if (drainExternalReads == null)
                throw new ArgumentException("Catalog/public REST owners must stop and drain before activation");
            if (pendingMutationRequests > 0 || entryPermits.Count > 0)
                throw new InvalidOperationException("Legacy write must finish/reconcile before native activation");
            // The previous ownership flag is kept so a failed or cancelled activation restores it
            // rather than leaving ownership half set.
            bool retainedExclusive = nativeExecutionOwnerActive;
            nativeExecutionOwnerActive = true;
            nativeExecutionOwnerReady = false;
            InvalidateTransportAccount();
            // The linked source cancels on the caller's token or after 10000 ms, whichever comes
            // first; the cancellation surfaces from Task.Delay or the drain callback and reaches
            // the catch, which rethrows.
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                deadline.CancelAfter(10000);
                try
                {
                    while (PendingRequests > 0) await Task.Delay(20, deadline.Token);
                    await drainExternalReads(deadline.Token);
                    privateWebSocket?.Disconnect();
                    // Ready is set only after the websocket is dropped; native adapters check both
                    // flags, so they cannot act before this point.
                    nativeExecutionOwnerReady = true;
                }
                catch
                {
                    nativeExecutionOwnerActive = retainedExclusive;
                    nativeExecutionOwnerReady = false;
                    throw;
                }
            }
        }

        /// <summary>
        /// Readiness is cleared before ownership, so a check of both flags fails from the first
        /// assignment on.
        /// </summary>
        internal void DeactivateNativeExecutionOwner()
        {
            nativeExecutionOwnerReady = false;
            nativeExecutionOwnerActive = false;
            InvalidateTransportAccount();
        }

        /// <summary>
        /// Builds the warm service and contract adapter pair for a native owner; both stop
        /// reporting current once ownership or readiness is cleared, the connection generation
        /// changes or the caller's lease check fails, and the adapter also waits for the warm
        /// service's verified clock and takes its timestamps from it.
        /// </summary>
        internal (BybitContractAdapter Adapter, BybitWarmService Warm) CreateNativeExecutionOwner(
            TradingContext context,
            long leaseGeneration,
            HttpClient nativeHttp,
            IExecutionClock clock,
            Lynx.TradingAdapters.Native.NativeQuotaScheduler limiter,
            string nativeUid,
            Func<bool> currentLease,
            Func<bool> entitled,
            Func<bool> recoveryReady,
            IExecutionObserver observer)
        {
            int generation = connectionGeneration;
            // The context must be the live Bybit account bound for the current generation.
            if (!OwnsExecutionContext(context, generation)) throw new InvalidOperationException("Foreign native owner");
            BybitNativeHttp transport = new BybitNativeHttp(nativeHttp, new Uri(UseTestnet ? TestnetRestBaseUrl : MainnetRestBaseUrl), ApiKey, ApiSecret);
            Func<bool> current = () => nativeExecutionOwnerActive && nativeExecutionOwnerReady &&
                connectionGeneration == generation && currentLease();
            BybitWarmService warm = new BybitWarmService(
                context, leaseGeneration, transport, clock, limiter, nativeUid,
                current, entitled, recoveryReady, null);
            BybitContractAdapter adapter = new BybitContractAdapter(
                context, leaseGeneration, transport, clock, limiter,
                () => current() && warm.VerifiedClock.Ready,
                () => warm.VerifiedClock.Timestamp,
                warm.ObservedPositionMode, observer, nativeUid);
            // The warm service receives the adapter after construction because the adapter already
            // depends on the warm service's clock and position mode.
            warm.BindAdapter(adapter);
            return (adapter, warm);
        }

        /// <summary>
        /// Builds a contract adapter without a warm service; its readiness check needs the captured
        /// generation, the caller's lease, trading enabled, a connection and a ready exchange clock
        /// with at most 500 ms uncertainty, and its timestamps run 250 ms behind the exchange
        /// clock.
        /// </summary>
        internal BybitContractAdapter CreateContractAdapter(
            TradingContext context,
            long leaseGeneration,
            HttpClient nativeHttp,
            IExecutionClock clock,
            Lynx.TradingAdapters.Native.NativeQuotaScheduler limiter,
            Func<bool> currentLease,
            Func<InstrumentKey, TradingPositionMode> positionMode,
            IExecutionObserver observer,
            string nativeQuotaIdentity)
        {
            int capturedGeneration = connectionGeneration;
            // A blank or whitespace quota identity is rejected before any ownership check.
            if (string.IsNullOrWhiteSpace(nativeQuotaIdentity))
                throw new ArgumentException("Resolved venue UID quota identity required");
            if (!OwnsExecutionContext(context, capturedGeneration))
                throw new InvalidOperationException("Foreign Bybit adapter context");
            BybitNativeHttp transport = new BybitNativeHttp(nativeHttp,
                new Uri(UseTestnet ? TestnetRestBaseUrl : MainnetRestBaseUrl), ApiKey, ApiSecret);
            return new BybitContractAdapter(context, leaseGeneration, transport, clock, limiter,
                () => connectionGeneration == capturedGeneration && currentLease() && TradingEnabled &&
                    IsConnected && ExchangeClock.IsReady && ExchangeClock.UncertaintyMs <= 500.0,
                () => ExchangeClock.UtcNowMs - 250,
                positionMode, observer, nativeQuotaIdentity);
        }
        /// <summary>
        /// Builds the JSON cancel body for one entry limit, naming it by exchange order id when
        /// known and by orderLinkId otherwise; an order with no exchange id and link id L1 yields
        /// an orderLinkId field. Non-entry orders and orders with neither id throw
        /// ArgumentException.
        /// </summary>
        public static string BuildEntryCancelBody(RealOrderStateManager.RealOrderState order)
        {
            if (!TradeStateSimulator.IsEntryLimit(order)) throw new ArgumentException("Not an entry limit");
            bool byExchangeId = !string.IsNullOrEmpty(order.ExchangeOrderId);
            string orderReference = byExchangeId ? order.ExchangeOrderId : order.OrderLinkId;
            if (string.IsNullOrEmpty(orderReference)) throw new ArgumentException("Missing order identity");
            return "{\"category\":\"linear\",\"symbol\":\"" + JsonEscape(order.Symbol) + "\",\"" +
                   (byExchangeId ? "orderId" : "orderLinkId") + "\":\"" + JsonEscape(orderReference) + "\"}";
        }

        /// <summary>
        /// Cancels every linear USDT entry limit: stops chases, cancels limits already in order
        /// state, pages the exchange's orders into order state (at most 20 pages of 50), then
        /// cancels again so orders found only on the exchange are covered. Returns true only when
        /// both rounds succeed and HasChaseExposure is false.
        /// </summary>
        public async Task<bool> CancelEntryLimitsAcrossSymbolsAsync()
        {
            if (orderState == null) return false;
            int generation = connectionGeneration;
            RequestStopChases();
            await CancelKnownEntryLimitsAsync(generation);
            if (generation != connectionGeneration) return false;
            string cursor = string.Empty;
            for (int page = 0; page < 20; ++page)
            {
                string query = "category=linear&settleCoin=USDT&openOnly=0&limit=50";
                // Later pages append the cursor returned by the previous reply.
                if (!string.IsNullOrEmpty(cursor)) query += "&cursor=" + Uri.EscapeDataString(cursor);
                string json = await SendSignedAsync(HttpMethod.Get, "/v5/order/realtime", query, "");
                if (generation != connectionGeneration) return false;
                EntryOrdersReply body = JsonUtility.FromJson<EntryOrdersReply>(json);
                if (body == null || body.retCode != 0 || body.result?.list == null) return false;
                foreach (EntryOrderRow row in body.result.list)
                {
                    // Rows missing a symbol or order id are skipped rather than failing the sweep.
                    if (row == null || string.IsNullOrEmpty(row.symbol) || string.IsNullOrEmpty(row.orderId)) continue;
                    // A quantity or price that fails to parse stays zero because the TryParse
                    // result is ignored.
                    float.TryParse(row.qty, NumberStyles.Float, CultureInfo.InvariantCulture, out float quantity);
                    float.TryParse(row.price, NumberStyles.Float, CultureInfo.InvariantCulture, out float price);
                    orderState.ApplyOrderUpdate(row.orderLinkId, row.orderId, row.symbol, row.side, row.orderType,
                        quantity, price, row.orderStatus, string.Empty);
                    // Reduce-only, close-on-trigger and stop type are stored with each order
                    // before the second cancel round reads order state.
                    orderState.SetOrderProtection(row.orderLinkId, row.orderId, row.reduceOnly, row.closeOnTrigger, row.stopOrderType);
                }
                cursor = body.result.nextPageCursor;
                if (string.IsNullOrEmpty(cursor)) return await CancelKnownEntryLimitsAsync(generation) && !HasChaseExposure();
            }
            // More than 20 pages is reported as failure without a second cancel round.
            return false;
        }

        /// <summary>
        /// Cancels every entry limit in a copy of order state, at most four requests at once; the
        /// copy keeps the loop off the live collection while awaits run. A single false makes the
        /// whole result false, and a generation change stops scheduling and returns false.
        /// </summary>
        private async Task<bool> CancelKnownEntryLimitsAsync(int generation)
        {
            List<Task<bool>> pending = new List<Task<bool>>(4);
            List<RealOrderStateManager.RealOrderState> snapshot = new List<RealOrderStateManager.RealOrderState>(orderState.Orders);
            bool complete = true;
            foreach (RealOrderStateManager.RealOrderState order in snapshot)
            {
                if (generation != connectionGeneration) return false;
                if (!TradeStateSimulator.IsEntryLimit(order)) continue;
                pending.Add(CancelOneEntryAsync(order, generation));
                if (pending.Count < 4) continue;
                // Every fourth entry awaits the batch; nine entry limits, for example, run as 4, 4
                // and then 1 in the tail below.
                bool[] done = await Task.WhenAll(pending);
                foreach (bool ok in done) complete &= ok;
                pending.Clear();
            }
            bool[] tail = await Task.WhenAll(pending);
            foreach (bool ok in tail) complete &= ok;
            return complete;
        }

        /// <summary>
        /// Cancels one entry limit and verifies it: non-entry orders return true; a submitting
        /// order without an exchange id, a changed generation, a symbol that cannot trade, or any
        /// exception returns false; otherwise VerifyCancelledAsync decides.
        /// </summary>
        private async Task<bool> CancelOneEntryAsync(RealOrderStateManager.RealOrderState order, int generation)
        {
            if (!TradeStateSimulator.IsEntryLimit(order)) return true;
            // The cancellation is remembered before any early return, so it is recorded even when
            // no request is sent.
            RememberCancellation(order);
            if (order.Status == RealOrderStateManager.RealOrderStatus.SubmitPending && string.IsNullOrEmpty(order.ExchangeOrderId))
                return false;
            if (generation != connectionGeneration || !CanTrade(order.Symbol, out _)) return false;
            // Pending amend requests on the symbol are cancelled before the cancel goes out.
            CancelAmendRequests(order.Symbol);
            string body = BuildEntryCancelBody(order);
            // CancelRequested is set before the request and is not rolled back if the request
            // fails.
            order.Status = RealOrderStateManager.RealOrderStatus.CancelRequested;
            try
            {
                string response = await SendSignedAsync(HttpMethod.Post, "/v5/order/cancel", body, "");
                if (generation != connectionGeneration) return false;
                // The log records whether the reply looked accepted, but the return value comes
                // only from the follow-up verification.
                ChartTelemetry.Log("entry_cancel", order.Symbol, "id=" + (order.ExchangeOrderId ?? order.OrderLinkId) +
                    " accepted=" + IsBybitOk(response));
                // Verification uses the same identifier choice as BuildEntryCancelBody.
                bool byId = !string.IsNullOrEmpty(order.ExchangeOrderId);
                return await VerifyCancelledAsync(order.Symbol,
                    new[] { byId ? order.ExchangeOrderId : order.OrderLinkId }, byId);
            }
            catch (Exception ex)
            {
                ChartTelemetry.Log("entry_cancel", order.Symbol, "unconfirmed=" + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// True only when order state's account context carries this client's account id and the
        /// Bybit venue for the current testnet or mainnet setting.
        /// </summary>
        private bool ObservedAccountMatches()
        {
            TradingContext? context = orderState?.AccountContext;
            if (context == null || context.Value.Connection.ProfileId != AccountingAccountId) return false;
            VenueKey expected = new VenueKey("BYBIT", UseTestnet ? ExchangeEnvironment.Testnet : ExchangeEnvironment.Mainnet);
            return context.Value.Connection.Venue.Equals(expected);
        }

        /// <summary>
        /// Binds order state to the live account for the current venue; without credentials there
        /// is nothing to bind and it succeeds, while a refusal from TryBindAccount or an exception
        /// sets Status and returns false.
        /// </summary>
        private bool BindObservedAccount()
        {
            if (!HasCredentials) return true;
            if (orderState == null) { Status = "Account state is unavailable."; return false; }
            try
            {
                VenueKey venue = new VenueKey("BYBIT", UseTestnet ? ExchangeEnvironment.Testnet : ExchangeEnvironment.Mainnet);
                TradingContext context = new TradingContext(new ConnectionId(venue, AccountingAccountId), TradingMode.Real);
                if (orderState.TryBindAccount(context)) return true;
                Status = "Existing account state requires reconciliation before switching account.";
            }
            catch (Exception) { Status = "Account journal is unavailable."; }
            return false;
        }

        public SessionLease ObservedExchangeSession => exchangeSessionObserver?.Lease ?? default;

        /// <summary>
        /// Runs once: reuses or adds the TerminalExchangeSessions component, builds the observer on
        /// its registry, disables trading and marks the client disconnected if binding fails, and
        /// from then on invalidates the REST account whenever account state changes.
        /// </summary>
        private void InitializeExchangeSessionTracking()
        {
            if (exchangeSessionObserver != null) return;
            TerminalExchangeSessions root = GetComponent<TerminalExchangeSessions>();
            if (root == null) root = gameObject.AddComponent<TerminalExchangeSessions>();
            exchangeRoot = root;
            exchangeSessionObserver = new LegacyConnectionObserver(root.Registry);
            if (!BindObservedAccount()) { TradingEnabled = false; IsConnected = false; }
            if (orderState != null) orderState.AccountStateChanged += InvalidateRestAccount;
        }

        private void ObserveExchangeSession()
        {
            // Native ownership suspends observation, leaving the last lease and registration
            // unchanged.
            if (nativeExecutionOwnerActive) return;
            if (exchangeSessionObserver == null) return;
            // Without credentials or during a training session the observer is cleared and nothing
            // is registered or published.
            if (!HasCredentials || TrainingSession.Enabled)
            {
                exchangeSessionObserver.Clear();
                return;
            }
            VenueKey venue = new VenueKey("BYBIT", UseTestnet ? ExchangeEnvironment.Testnet : ExchangeEnvironment.Mainnet);
            ConnectionId connection = new ConnectionId(venue, AccountingAccountId);
            int stream = AccountStreamGeneration;
            // The observation generation advances once whenever the client or account stream
            // generation changes, even if both changed together.
            if (lastSessionClientGeneration != connectionGeneration || lastSessionStreamGeneration != stream)
            {
                ++sessionObservationGeneration;
                lastSessionClientGeneration = connectionGeneration;
                lastSessionStreamGeneration = stream;
            }
            exchangeSessionObserver.Observe(connection, sessionObservationGeneration,
                new ConnectionObservation(IsConnected, privateWebSocket != null && privateWebSocket.IsConnected, TradingEnabled));

            SessionLease current = exchangeSessionObserver.Lease;
            TradingContext context = new TradingContext(connection, TradingMode.Real);
            // The execution adapter is registered only when the lease is current, this client owns
            // the live context, and no current registration exists for the same connection, so
            // repeated calls do not register twice.
            if (exchangeRoot.Registry.IsCurrent(current) && OwnsExecutionContext(context, connectionGeneration) &&
                (!exchangeRoot.Registry.IsCurrent(registeredExecutionLease) || !registeredExecutionLease.Connection.Equals(current.Connection)))
            {
                // Register the writer only for this exact websocket-backed
                // session and bind it to the private stream that observed it.
                MarketSimulator market = GetComponent<MarketSimulator>();
                exchangeRoot.Commands.Register(current, new BybitExecutionAdapter(
                    this, current, exchangeRoot.Registry, exchangeRoot.Accounts,
                    instrument => market == null ? null : market.GetExecutionBook(instrument)));
                registeredExecutionLease = current;
            }

            double now = TradingAccountSnapshot.MonotonicSeconds;
            // While reconciliation runs, account publication is left untouched.
            if (accountReconciliationBusy) return;
            // An existing REST account is dropped when its stamp no longer matches or the
            // connection is lost; nothing more happens this call.
            if (hasRestAccount)
            {
                if (!RestAccountStampMatches() || !IsConnected) InvalidateRestAccount();
                return;
            }
            // Until a signed REST reconciliation for this exact account/stream/
            // client generation exists, every REST-derived value is absent.
            if (!ObservedAccountMatches() || !IsConnected || privateWebSocket == null || !privateWebSocket.IsExecutionReady ||
                !Wallet.Ready(Time.realtimeSinceStartupAsDouble))
            {
                // Any missing precondition invalidates the published account for this lease
                // instead of leaving old values visible.
                exchangeRoot.Accounts.Invalidate(current, context);
                return;
            }
            // Publication happens at most once per second of monotonic time, and each publish
            // carries a revision one higher than the last; a Capture exception invalidates
            // instead.
            if (now < nextAccountObservation) return;
            nextAccountObservation = now + 1.0;
            try
            {
                exchangeRoot.Accounts.Publish(current,
                    BybitAccountProjection.Capture(orderState, context, Wallet,
                        Time.realtimeSinceStartupAsDouble, ++accountObservationRevision, now));
            }
            catch (Exception) { exchangeRoot.Accounts.Invalidate(current, context); }
        }

        internal int ExecutionGeneration => connectionGeneration;

        /// <summary>
        /// Accepts a context only for the current generation, live mode, the Bybit venue matching
        /// UseTestnet, this account id, and equality with order state's bound context; a null order
        /// state rejects.
        /// </summary>
        internal bool OwnsExecutionContext(TradingContext context, int generation)
        {
            if (generation != connectionGeneration || context.Mode != TradingMode.Real) return false;
            VenueKey venue = new VenueKey("BYBIT", UseTestnet ? ExchangeEnvironment.Testnet : ExchangeEnvironment.Mainnet);
            if (!context.Connection.Venue.Equals(venue) || context.Connection.ProfileId != AccountingAccountId ||
                !(orderState?.AccountContext.Equals(context) ?? false)) return false;
            return true;
        }

        /// <summary>
        /// Disposes the routed-intent journal and clears its path so RoutedJournal opens a fresh
        /// one on next use; the cancellation, move and protection journals are closed as well.
        /// </summary>
        internal void CloseRoutedIntentJournal()
        {
            routedIntents?.Dispose();
            routedIntents = null;
            routedIntentPath = null;
            CloseRoutedCancellationJournal();
            CloseRoutedMoveJournal();
            CloseRoutedProtectionJournal();
        }

        /// <summary>
        /// Returns the routed-intent journal in the bound account directory, reopening it whenever
        /// the directory changes; throws IOException when no directory is bound.
        /// </summary>
        private TradingIntentJournal RoutedJournal()
        {
            string directory = orderState?.AccountJournalDirectory;
            if (directory == null) throw new IOException("Account journal is not bound.");
            string path = Path.Combine(directory, "routed-intents.tsv");
            if (path != routedIntentPath)
            {
                routedIntents?.Dispose();
                routedIntents = new TradingIntentJournal(path);
                routedIntentPath = path;
            }
            return routedIntents;
        }

        /// <summary>
        /// Formats a decimal in invariant culture with no trailing zeros, e.g. 1.2500 gives 1.25
        /// and 3.0 gives 3.
        /// </summary>
        private static string DecimalNumber(decimal value)
            => value.ToString("0.############################", CultureInfo.InvariantCulture);

        /// <summary>
        /// True when the decimal survives a round trip through float unchanged; 0.5 passes, while
        /// 123456789, beyond float precision, does not.
        /// </summary>
        private static bool Representable(decimal value)
        {
            try { return (decimal)(float)value == value; }
            catch (OverflowException)
            {
                return false;
            }
        }
    }
}
