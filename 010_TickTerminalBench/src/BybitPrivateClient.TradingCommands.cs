/*
 * Runs the live-account side of the trading client. It guards every switch between simulated and
 * real trading, verifies the API connection, and builds signed order, cancel, close and stop
 * requests. A connection generation counter ties in-flight async work to the connection it started
 * on, so results that arrive after a reset are dropped. Entry orders are registered in the local
 * order state before they are sent, and SendTradeAsync maps each exchange reply or exception back
 * onto that registration. The sizing balance reader rejects stale or incomplete wallet replies and
 * reports equity and available margin in USDT.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace TickTerminalBench
{
    public sealed partial class BybitPrivateClient : MonoBehaviour
    {
        /// <summary>
        /// Checks the blockers in a fixed order, and the first one that matches becomes the reason.
        /// Asking for the mode that is already active succeeds at once, without any checks. After
        /// the switch, the result is read back from TradingEnabled rather than assumed, so a switch
        /// that the callee refuses (DisableTrading can return early) reports false with a null
        /// reason.
        /// </summary>
        public bool TrySetTradingMode(bool real, out string reason)
        {
            reason = null;
            if (real == TradingEnabled)
                return true;

            // Prefers a simulator on the same GameObject and falls back to any simulator in the
            // scene.
            var simulator = GetComponent<TradeStateSimulator>();
            if (simulator == null) simulator = FindAnyObjectByType<TradeStateSimulator>();
            if (TerminalUpdateManager.InstallationRequested)
                reason = "An update is being installed.";
            else if (simulator == null)
                reason = "Trading state is unavailable.";
            else if (simulator.HasAnyOpenExposure || HasPendingCancellation)
                reason = "Close positions and cancel pending orders before switching mode.";
            else if (HasChaseExposure())
                reason = "Stop Chase strategies and wait for confirmation.";
            else if (PendingRequests > 0)
                reason = "Wait for exchange requests to finish.";
            else if (orderState != null && (orderState.ActiveOrderCount > 0 || HasExchangePositions()))
                reason = "Close exchange positions and orders before switching mode.";
            else if (real && !(HasCredentials && IsConnected))
                reason = "Save and test your Bybit connection first.";
            else if (real && !IsRealTradingLicensed())
                reason = "Your license does not allow real trading.";
            if (reason != null)
                return false;
            if (real)
                Configure(ApiKey, ApiSecret, UseTestnet, true);
            else
                DisableTrading();
            return TradingEnabled == real;
        }

        /// <summary>
        /// Treats a position as live if it has any non-zero size, reported exposure or a pending
        /// recovery, so a recovering position with size 0 still blocks a mode change.
        /// </summary>
        bool HasExchangePositions()
        {
            foreach (var position in orderState.Positions)
                if (position.Size != 0f || position.HasExposure || position.RecoveryNeedsPosition) return true;
            return false;
        }

        /// <summary>
        /// Refuses while closed-trade accounting, chase strategies or cancellations are pending,
        /// and only sets Status in that case, so callers must check TradingEnabled afterwards.
        /// </summary>
        public void DisableTrading()
        {
            if (HasPendingAccounting)
            {
                Status = "Wait for closed trade accounting before changing mode.";
                return;
            }
            if (HasChaseExposure() || HasPendingCancellation)
            {
                Status = "Resolve pending strategies and cancellations before changing connection or mode.";
                return;
            }
            // Bumping the generation makes in-flight tasks that captured the old value, such as
            // TestConnectionAsync and TrySetLeverageAsync, discard their results.
            connectionGeneration++;
            InvalidateTransportAccount();
            // Cached leverage confirmations belong to the old connection and must not skip a
            // set-leverage call after reconnecting.
            confirmedLeverage.Clear();
            nextPreparation.Clear();
            ResetWallet();
            TradingEnabled = false;
            privateWebSocket?.Disconnect();
            SaveCredentials();
            Status = IsConnected ? "Connected, trading disabled" : "Trading disabled";
        }

        /// <summary>
        /// Only one test runs at a time; a second call while busy returns false without touching
        /// Status.
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            if (connectionTestBusy) return false;
            int generation = connectionGeneration;
            if (!HasCredentials)
            {
                IsConnected = false;
                Status = "API key and secret required";
                return false;
            }

            connectionTestBusy = true;
            try
            {
                string response = await SendSignedAsync(HttpMethod.Get, "/v5/user/query-api", string.Empty, string.Empty);
                // The component may have been destroyed (Unity's == reports destroyed objects as
                // null), or the connection reset, while the request was awaited; either way the
                // reply is stale and is ignored.
                if (this == null || generation != connectionGeneration)
                    return false;
                lock (A02HostExecutionAuthority.Gate)
                {
                    A02RecordAuthenticatedUid(response);
                }
                LastResponse = TrimResponse(response);
                bool connected = IsBybitOk(response);
                IsConnected = connected;
                Status = connected ? "Connected: API key verified" : "Connect failed: " + ExtractRetMsg(response);
                // The private socket is started only after a verified key, and not when
                // contractExecutionAtCreation is set.
                if (connected && !contractExecutionAtCreation && privateWebSocket != null)
                {
                    WarmTransportConnections();
                    privateWebSocket.ConnectAsync(ApiKey, ApiSecret, UseTestnet);
                }
                if (!connected) SaveCredentials();
                return connected;
            }
            catch (Exception ex)
            {
                if (this == null || generation != connectionGeneration)
                    return false;
                IsConnected = false;
                SaveCredentials();
                Status = "Connect error: " + ex.GetType().Name;
                LastResponse = ex.Message;
                return false;
            }
            finally
            {
                connectionTestBusy = false;
                // Sets the earliest time for the next retry to 10 seconds from now on every exit
                // path, including success, failure and exception.
                nextConnectionRetry = Time.realtimeSinceStartupAsDouble + 10.0;
            }
        }

        /// <summary>
        /// Sizes a market entry from margin and leverage. For example, margin 50, leverage 10 and
        /// lastPrice 25000 give notional 500 and a raw quantity of 0.02 before instrument
        /// normalization. The order is registered locally before it is sent, so the reply can be
        /// matched by its orderLinkId.
        /// </summary>
        public async Task<bool> PlaceMarketAsync(string symbol, bool isLong, float marginUsd, int leverage, float takeProfitPercent, float stopLossPercent, float lastPrice, Func<bool> stillWanted = null, float manualTakeProfit = 0f)
        {
            using OrderCommandTrace commandTrace = new OrderCommandTrace("market_client", symbol);
            if (!CanTrade(symbol, out var normalized)) return false;
            if (!RequireCachedMarketPrepared(normalized)) return false;
            OrderCommandTrace.StageBegin("S03");
            // Leverage is clamped to 1..20, and margin is floored at 0.01, so notional is never
            // zero.
            int lev = Mathf.Clamp(leverage, 1, 20);
            float notional = Mathf.Max(0.01f, marginUsd) * lev;
            if (!IsOrderNotionalLicensed(notional, out string licenseReason))
            {
                Status = "Market blocked: " + licenseReason;
                LastResponse = Status;
                return false;
            }
            // A missing or zero last price gives quantity 0, which the check below reports as "no
            // last price".
            float qty = lastPrice > 0f ? notional / lastPrice : 0f;
            qty = instrumentRules != null ? instrumentRules.NormalizeQty(normalized, qty) : qty;
            if (qty <= 0f)
            {
                Status = "Cannot place market order: no last price";
                return false;
            }
            if (instrumentRules != null && !instrumentRules.ValidateOrder(normalized, qty, lastPrice, true, out string blockReason))
            {
                Status = "Market blocked: " + blockReason;
                LastResponse = Status;
                return false;
            }
            // The caller's stillWanted is checked before anything is registered, so a cancelled
            // entry leaves no local order behind.
            if (stillWanted != null && !stillWanted())
            {
                Status = "Entry cancelled before submission";
                return false;
            }

            OrderCommandTrace.StageEnd("S03", "entry_quantity_and_price_calculated");
            string side = isLong ? "Buy" : "Sell";
            string orderLinkId = NextOrderLinkId("ORD");
            if (orderState != null && !orderState.TryBeginOrder(normalized, side, "Market", qty, 0f, orderLinkId, out string reason))
            {
                Status = reason;
                LastResponse = reason;
                return false;
            }
            OrderCommandTrace.Note("validated_registered", "link=" + orderLinkId);
            // Records which order and wallet generation the next market feedback belongs to,
            // before the request goes out.
            LastMarketFeedbackId = orderLinkId;
            LastMarketFeedbackSymbol = normalized;
            LastMarketFeedbackGeneration = Wallet.Generation;
            LastMarketFeedbackAt = Time.realtimeSinceStartupAsDouble;
            string body = BuildOrderJson(normalized, side, "Market", qty, 0f, lastPrice, isLong, takeProfitPercent, stopLossPercent, orderLinkId, manualTakeProfit);
            orderState?.ObserveMarketUntilExecution(orderLinkId);
            // The token from RegisterEntryPermit is passed as the request intent. SendTradeAsync's
            // finally removes and disposes that permit whatever the outcome.
            return await SendTradeAsync("/v5/order/create", body, "Market " + (isLong ? "LONG" : "SHORT"), orderLinkId, RegisterEntryPermit(normalized, orderLinkId));
        }

        /// <summary>
        /// Unlike the market path, the price is normalized first and quantity is derived from the
        /// normalized price. The order is registered and enriched locally before the caller's
        /// onRegistered runs.
        /// </summary>
        public async Task<bool> PlaceLimitAsync(string symbol, float price, bool isLong, float marginUsd, int leverage, float takeProfitPercent, float stopLossPercent, Action onRegistered = null, Func<bool> stillWanted = null, float manualTakeProfit = 0f, A02LatencyTelemetry latency = null)
        {
            using OrderCommandTrace commandTrace = new OrderCommandTrace("limit_client", symbol);
            if (!CanTrade(symbol, out var normalized)) return false;
            if (!RequireEntryPrepared(normalized, leverage)) return false;
            float orderPrice = instrumentRules != null ? instrumentRules.NormalizePrice(normalized, price) : price;
            OrderCommandTrace.StageBegin("S03");
            // The instrument's leverage limit is applied first, then the same 1..20 bound used for
            // market orders.
            int lev = Mathf.Clamp(instrumentRules.ClampLeverage(normalized, leverage), 1, 20);
            float notional = Mathf.Max(0.01f, marginUsd) * lev;
            if (!IsOrderNotionalLicensed(notional, out string licenseReason))
            {
                Status = "Limit blocked: " + licenseReason;
                LastResponse = Status;
                return false;
            }
            float qty = orderPrice > 0f ? notional / orderPrice : 0f;
            qty = instrumentRules != null ? instrumentRules.NormalizeQty(normalized, qty) : qty;
            if (qty <= 0f || orderPrice <= 0f)
            {
                Status = "Cannot place limit order: invalid price";
                return false;
            }
            if (instrumentRules != null && !instrumentRules.ValidateOrder(normalized, qty, orderPrice, false, out string limitBlock))
            {
                Status = "Limit blocked: " + limitBlock;
                LastResponse = Status;
                return false;
            }
            OrderCommandTrace.StageEnd("S03", "entry_quantity_and_price_calculated");
            string side = isLong ? "Buy" : "Sell";
            string orderLinkId = NextOrderLinkId("ORD");
            if (orderState != null && !orderState.TryBeginOrder(normalized, side, "Limit", qty, orderPrice, orderLinkId, out string localReason))
            {
                Status = localReason;
                LastResponse = localReason;
                return false;
            }
            latency?.Registered(orderLinkId);
            var registeredOrder = FindLimitOrder(orderLinkId);
            if (registeredOrder != null)
            {
                // Stores the exit plan on the local order as fractions, so takeProfitPercent 1.5
                // becomes 0.015.
                registeredOrder.ManualTakeProfit = TradeStateSimulator.ValidManualTakeProfit(manualTakeProfit, orderPrice, isLong);
                registeredOrder.EntryNotionalBudget = notional;
                registeredOrder.TakeProfitFraction = takeProfitPercent * 0.01f;
                registeredOrder.StopLossFraction = stopLossPercent * 0.01f;
            }
            // The callback runs after local registration and before submission, so it can see the
            // order and mark it CancelRequested.
            onRegistered?.Invoke();
            if (stillWanted != null && !stillWanted())
            {
                // Because the order is already registered, a late cancellation must be written
                // back as Cancelled, or the local order would stay working without ever being
                // sent.
                orderState?.ApplyOrderUpdate(orderLinkId, "", normalized, side, "Limit", qty, orderPrice, "Cancelled", "Cancelled locally before submission");
                Status = "Limit cancelled before submission";
                return false;
            }

            // Rechecks after the callback: trading may have been disabled, or the order marked
            // CancelRequested, while onRegistered ran.
            if (stillWanted != null && !stillWanted() || !CanTrade(normalized, out var _) || registeredOrder != null && registeredOrder.Status == RealOrderStateManager.RealOrderStatus.CancelRequested)
            {
                orderState?.ApplyOrderUpdate(orderLinkId, "", normalized, side, "Limit", qty, orderPrice, "Cancelled", "Cancelled locally before submission");
                Status = "Limit cancelled before submission";
                return false;
            }

            OrderCommandTrace.Note("validated_registered", "link=" + orderLinkId);
            string body = BuildOrderJson(normalized, side, "Limit", qty, orderPrice, orderPrice, isLong, takeProfitPercent, stopLossPercent, orderLinkId, manualTakeProfit);
            return await SendTradeAsync("/v5/order/create", body, "Limit " + (isLong ? "LONG" : "SHORT"), orderLinkId, RegisterEntryPermit(normalized, orderLinkId));
        }

        /// <summary>
        /// When a chase strategy is active on the symbol, it asks the chase to stop and cancels
        /// known entry limits instead of sending a cancel-all. It then returns whether chase
        /// exposure has cleared.
        /// </summary>
        public async Task<bool> CancelAllAsync(string symbol, bool verify = false)
        {
            using OrderCommandTrace commandTrace = new OrderCommandTrace("cancel_client", symbol);
            if (!CanTrade(symbol, out var normalized)) return false;
            if (HasChaseExposure(normalized)) { RequestStopChases(normalized); await CancelKnownEntryLimitsAsync(connectionGeneration); Status = "CHASE STOP REQUESTED | checking strategy and remaining entries"; return !HasChaseExposure(normalized); }
            string body = "{\"category\":\"linear\",\"symbol\":\"" + JsonEscape(normalized) + "\"}";
            // Visible limit ids are collected before the local state is marked CancelRequested, so
            // the verification step knows which orders to look for.
            var orderIds = new List<string>();
            if (orderState != null)
                foreach (var order in orderState.Orders)
                    if (TradeStateSimulator.IsVisibleRealLimit(order, normalized) && !string.IsNullOrEmpty(order.OrderLinkId)) orderIds.Add(order.OrderLinkId);
            // Pending amends and entry requests are cancelled first, so none of them can recreate
            // orders after the cancel-all is sent.
            CancelAmendRequests(normalized);
            CancelPendingEntryRequests(normalized);
            if (orderState != null)
                foreach (var order in orderState.Orders)
                    if (order.Symbol == normalized && TradeStateSimulator.IsWorkingOrder(order)) RememberCancellation(order);
            orderState?.MarkCancelRequested(normalized, "cancel all requested");
            foreach (var orderId in orderIds) TrackOrderRecovery(orderId);
            // The empty orderLinkId means the reply is not applied to any single local order; the
            // per-order state comes from the marks made above.
            if (!await SendTradeAsync("/v5/order/cancel-all", body, "Cancel all", string.Empty)) return false;
            // With verify set, the result reflects confirmation from the exchange rather than only
            // acceptance of the request.
            if (!verify) return true;
            try
            {
                bool removed = await VerifyCancelledAsync(normalized, orderIds.ToArray());
                Status = removed ? "Orders closed: cancellation/fill confirmed by Bybit" : "Cancel requested; final status not confirmed. Check Bybit.";
                return removed;
            }
            catch (Exception ex) { Status = "Cancel requested; verification failed: " + ex.GetType().Name; return false; }
        }

        /// <summary>
        /// Sends the cancel-all and then market closes for both sides, without checking which side
        /// is open. Success of any one of the three calls counts as success.
        /// </summary>
        public async Task<bool> CancelAllAndCloseAsync(string symbol)
        {
            if (!CanTrade(symbol, out var normalized)) return false;
            bool cancelOk = await CancelAllAsync(normalized);
            bool sellOk = await SendReduceOnlyCloseAsync(normalized, "Sell");
            bool buyOk = await SendReduceOnlyCloseAsync(normalized, "Buy");
            bool ok = cancelOk || sellOk || buyOk;
            Status = ok ? "Cancel/close sent" : "Cancel/close rejected";
            return ok;
        }

        /// <summary>
        /// Places a reduce-only GTC limit that closes a fraction of the open position. For example,
        /// size 0.5 and fraction 0.4 give a raw quantity of 0.2 before normalization. The finally
        /// block logs whether a request was actually attempted, together with the final Status.
        /// </summary>
        public async Task<bool> PlaceReduceOnlyLimitCloseAsync(string symbol, float price, float fraction = 1f)
        {
            using OrderCommandTrace commandTrace = new OrderCommandTrace("exit_limit_client", symbol); bool attempted = false;
            try
            {
                // fraction must lie in (0, 1]; NaN fails every comparison, so it is tested
                // explicitly.
                if (fraction <= 0f || fraction > 1f || float.IsNaN(fraction)) return false;
            if (!CanTrade(symbol, out var normalized)) return false;
            if (!await EnsureInstrumentRulesAsync(normalized))
                return false;
            // Only one working limit close per symbol is allowed. The link-id prefix test also
            // catches close orders that are not recorded with the CloseLimit type.
            if (orderState != null)
                foreach (var order in orderState.Orders)
                    if (order.Symbol == normalized && (order.OrderType == "CloseLimit" || (order.OrderLinkId ?? "").StartsWith("TTB-LCLS-", StringComparison.Ordinal)) && (order.Status == RealOrderStateManager.RealOrderStatus.SubmitPending || order.Status == RealOrderStateManager.RealOrderStatus.Accepted || order.Status == RealOrderStateManager.RealOrderStatus.PartiallyFilled || order.Status == RealOrderStateManager.RealOrderStatus.CancelRequested))
                    { Status = "A limit close is already active"; return false; }
            var position = FindOpenPosition(normalized);
            if (position == null || position.Size <= 0f || string.IsNullOrEmpty(position.Side))
            {
                Status = "No live position to close";
                LastResponse = Status;
                return false;
            }

            // Falls back from the requested price to the mark price and then to the entry price
            // when the earlier value is not positive.
            float orderedPrice = price > 0f ? price : position.MarkPrice > 0f ? position.MarkPrice : position.EntryPrice;
            float normalizedPrice = instrumentRules != null ? instrumentRules.NormalizePrice(normalized, orderedPrice) : orderedPrice;
            float qty = instrumentRules != null ? instrumentRules.NormalizeQty(normalized, position.Size * fraction) : position.Size * fraction;
            if (qty <= 0f || normalizedPrice <= 0f)
            {
                Status = "Limit close blocked: invalid qty/price";
                LastResponse = Status;
                return false;
            }
            if (instrumentRules != null && !instrumentRules.ValidateOrder(normalized, qty, normalizedPrice, false, out string closeBlock))
            {
                Status = "Limit close blocked: " + closeBlock;
                LastResponse = Status;
                return false;
            }

            // The close side is the opposite of the position side, and any side other than Buy is
            // treated as a short.
            string side = string.Equals(position.Side, "Buy", StringComparison.OrdinalIgnoreCase) ? "Sell" : "Buy";
            string orderLinkId = NextOrderLinkId("LCLS");
            if (orderState != null && !orderState.TryBeginOrder(normalized, side, "CloseLimit", qty, normalizedPrice, orderLinkId, out string localReason))
            {
                Status = localReason;
                LastResponse = localReason;
                return false;
            }
            string reduceOnly = "{\"category\":\"linear\",\"symbol\":\"" + JsonEscape(normalized) +
                                "\",\"side\":\"" + side + "\",\"orderType\":\"Limit\",\"qty\":\"" + FormatQty(qty) +
                                "\",\"price\":\"" + FormatPrice(normalizedPrice) +
                                "\",\"timeInForce\":\"GTC\",\"reduceOnly\":true,\"closeOnTrigger\":true,\"positionIdx\":0,\"orderLinkId\":\"" +
                                JsonEscape(orderLinkId) + "\"}";
            attempted = true;
            // No entry permit is registered for closes, so the default intent is passed.
            return await SendTradeAsync("/v5/order/create", reduceOnly, "Limit close " + normalized, orderLinkId, default);
            }
            finally { ChartTelemetry.Log("exit_command_result", symbol, "transport_attempted=" + attempted + " reason=" + Status); }
        }

        /// <summary>
        /// Sets full-position take profit and stop loss, both triggered by last price. A price of 0
        /// or below leaves that leg out of the body.
        /// </summary>
        public async Task<bool> SetTradingStopAsync(string symbol, float takeProfitPrice, float stopLossPrice)
        {
            using OrderCommandTrace commandTrace = new OrderCommandTrace("stops_client", symbol);
            if (!CanTrade(symbol, out var normalized)) return false;
            if (!await EnsureInstrumentRulesAsync(normalized))
                return false;
            var parts = new List<string>
            {
                "\"category\":\"linear\"",
                "\"symbol\":\"" + JsonEscape(normalized) + "\"",
                "\"tpslMode\":\"Full\"",
                "\"positionIdx\":0"
            };

            if (takeProfitPrice > 0f)
            {
                float normalizedTp = instrumentRules != null ? instrumentRules.NormalizePrice(normalized, takeProfitPrice) : takeProfitPrice;
                parts.Add("\"takeProfit\":\"" + FormatPrice(normalizedTp) + "\"");
                parts.Add("\"tpTriggerBy\":\"LastPrice\"");
            }

            if (stopLossPrice > 0f)
            {
                float normalizedSl = instrumentRules != null ? instrumentRules.NormalizePrice(normalized, stopLossPrice) : stopLossPrice;
                parts.Add("\"stopLoss\":\"" + FormatPrice(normalizedSl) + "\"");
                parts.Add("\"slTriggerBy\":\"LastPrice\"");
            }

            return await SendTradeAsync("/v5/position/trading-stop", "{" + string.Join(",", parts) + "}", "Trading stop", string.Empty);
        }

        /// <summary>
        /// Skips the request when the same leverage was confirmed on this connection generation
        /// within the last 60 seconds. Errors are not thrown; they only clear the cache entry and
        /// write LastResponse.
        /// </summary>
        async Task TrySetLeverageAsync(string symbol, int leverage)
        {
            int lev = Mathf.Clamp(leverage, 1, 20);
            int generation = connectionGeneration;
            if (confirmedLeverage.TryGetValue(symbol, out var cached) && cached.Leverage == lev && cached.Generation == generation && Time.realtimeSinceStartupAsDouble - cached.At < 60.0) return;
            string body = "{\"category\":\"linear\",\"symbol\":\"" + JsonEscape(symbol) + "\",\"buyLeverage\":\"" + lev.ToString(CultureInfo.InvariantCulture) + "\",\"sellLeverage\":\"" + lev.ToString(CultureInfo.InvariantCulture) + "\"}";
            try
            {
                string response = await SendSignedAsync(HttpMethod.Post, "/v5/position/set-leverage", body, string.Empty);
                // A reply with retCode 110043 is cached as confirmed, just like an OK reply.
                // Results from an older generation are neither cached nor removed.
                if (generation == connectionGeneration && (IsBybitOk(response) || ExtractLongValue(response, "retCode") == 110043))
                    confirmedLeverage[symbol] = (lev, generation, Time.realtimeSinceStartupAsDouble);
                else if (generation == connectionGeneration) confirmedLeverage.Remove(symbol);
            }
            catch (Exception ex) { if (generation == connectionGeneration) confirmedLeverage.Remove(symbol); LastResponse = "Set leverage warning: " + ex.Message; }
        }

        /// <summary>
        /// Sends a reduce-only IOC market close for one side with qty "0". It calls SendSignedAsync
        /// directly, so Status is left for the caller to set.
        /// </summary>
        async Task<bool> SendReduceOnlyCloseAsync(string symbol, string side)
        {
            string orderLinkId = NextOrderLinkId("CLS");
            string reduceOnly = "{\"category\":\"linear\",\"symbol\":\"" + JsonEscape(symbol) +
                                "\",\"side\":\"" + side + "\",\"orderType\":\"Market\",\"qty\":\"0\",\"timeInForce\":\"IOC\",\"reduceOnly\":true,\"closeOnTrigger\":true,\"positionIdx\":0,\"orderLinkId\":\"" +
                                orderLinkId + "\"}";
            // The local registration result is ignored, so the close is sent even if the order
            // state refuses to track it.
            orderState?.TryBeginOrder(symbol, side, "CloseMarket", 0f, 0f, orderLinkId, out _);
            try
            {
                string response = await SendSignedAsync(HttpMethod.Post, "/v5/order/create", reduceOnly, orderLinkId);
                LastResponse = TrimResponse(response);
                bool ok = IsBybitOk(response);
                if (ok) orderState?.MarkAccepted(orderLinkId, response);
                else orderState?.MarkRejected(orderLinkId, ExtractRetMsg(response));
                return ok;
            }
            catch (Exception ex) { LastResponse = "Close " + side + ": " + ex.Message; orderState?.MarkError(orderLinkId, ex.Message); TrackOrderRecovery(orderLinkId); return false; }
        }

        /// <summary>
        /// Returns the first tracked position for the symbol with positive size, or null when there
        /// is no order state or no such position.
        /// </summary>
        RealOrderStateManager.RealPositionState FindOpenPosition(string symbol)
        {
            if (orderState == null) return null;
            string normalized = NormalizeSymbol(symbol);
            var positions = orderState.Positions;
            for (int i = 0; i < positions.Count; i++)
            {
                var position = positions[i];
                if (position != null && position.Symbol == normalized && position.Size > 0f)
                    return position;
            }

            return null;
        }

        /// <summary>
        /// Checks the licence context, account binding, update state, trading mode, licence,
        /// credentials, connection and symbol in that order, and the first failure sets Status.
        /// normalized is assigned before these checks, except on the licence-context exit, where it
        /// is set to empty.
        /// </summary>
        bool CanTrade(string symbol, out string normalized)
        {
            if (LicenseClient.Current != null && !LicenseClient.Current.PersonalCommandsAllowed)
            {
                normalized = string.Empty;
                Status = "Profit Days context forbids Bybit execution.";
                return false;
            }
            // Attaches the current account context to the command trace when one is known, before
            // stage S02 is measured.
            var current = orderState?.AccountContext; if (current.HasValue) OrderCommandTrace.BindProfile(current.Value, connectionGeneration);
            using (OrderCommandTrace.MeasureStage("S02"))
            {
                normalized = NormalizeSymbol(symbol);
                if (LegacyFinancialExecutionBlocked) return false;
                if (exchangeSessionObserver != null && !ObservedAccountMatches()) { Status = "Account state is not bound to this connection."; return false; }
                if (TerminalUpdateManager.InstallationRequested) { Status = "Update restart in progress"; return false; }
                if (!TradingEnabled) { Status = "Real trading is disabled"; return false; }
                if (!IsRealTradingLicensed()) { Status = "License does not allow real trading"; return false; }
                if (!HasCredentials) { Status = "API key and secret required"; return false; }
                if (!IsConnected) { Status = "Run API TEST before real trading"; return false; }
                if (string.IsNullOrEmpty(normalized)) { Status = "No symbol selected"; return false; }

                return true;
            }
        }

        bool IsRealTradingLicensed()
        {
            return licenseClient != null && licenseClient.CanUseRealTrading;
        }

        /// <summary>
        /// Without a licence client, every order is blocked.
        /// </summary>
        bool IsOrderNotionalLicensed(float notionalUsd, out string reason)
        {
            if (licenseClient == null)
            {
                reason = "license client unavailable";
                return false;
            }

            return licenseClient.AllowsOrderNotional(notionalUsd, out reason);
        }

        /// <summary>
        /// Posts a signed trade request and projects the exchange acknowledgement onto the local
        /// order. An OK here means the exchange accepted the request, not that the order filled.
        /// </summary>
        async Task<bool> SendTradeAsync(string path, string body, string label, string orderLinkId, CancellationToken intent = default)
        {
            try
            {
                string response = await SendSignedAsync(HttpMethod.Post, path, body, orderLinkId, intent);
                OrderCommandTrace.StageBegin("S09");
                LastResponse = TrimResponse(response);
                bool ok = IsBybitOk(response);
                Status = ok ? label + " accepted" : label + " rejected: " + ExtractRetMsg(response);
                // Cancel-all and trading-stop calls pass an empty orderLinkId, so no single local
                // order is updated.
                if (!string.IsNullOrEmpty(orderLinkId))
                {
                    if (ok) orderState?.MarkAccepted(orderLinkId, response);
                    else orderState?.MarkRejected(orderLinkId, ExtractRetMsg(response));
                }
                OrderCommandTrace.StageEnd("S09", "ACK_projected_to_local_order_state; not actual fill");
                OrderCommandTrace.CurrentProfile?.Result(ok ? "ACK_ACCEPTED" : "REJECTED"); OrderCommandTrace.Mark("state_applied");
                return ok;
            }
            catch (TradingNotSentException ex) { Status = label + " NOT SENT: " + ex.Message; LastResponse = Status; if (!string.IsNullOrEmpty(orderLinkId)) orderState?.ApplyOrderUpdate(orderLinkId, "", "", "", "", 0f, 0f, "Cancelled", ex.Message); return false; }
            catch (Exception ex)
            {
                // Any other failure may have reached the exchange. The order is marked as errored
                // and tracked for recovery, and a timeout is reported as not confirmed rather than
                // as failed.
                Status = ex is TimeoutException ? label + " NOT CONFIRMED: request timed out; check Bybit or retry cancellation" : label + " error: " + ex.GetType().Name;
                LastResponse = ex.Message;
                if (!string.IsNullOrEmpty(orderLinkId)) { orderState?.MarkError(orderLinkId, ex.Message); TrackOrderRecovery(orderLinkId); }
                return false;
            }
            finally
            {
                // Releases the entry permit on every outcome, so a permit never outlives its
                // request.
                if (!string.IsNullOrEmpty(orderLinkId) && entryPermits.TryGetValue(orderLinkId, out var permit)) { entryPermits.Remove(orderLinkId); permit.permit.Dispose(); }
            }
        }

        /// <summary>
        /// Requires a tested connection. A reply that takes longer than 10 seconds is reported as a
        /// timeout, and the age check uses a timestamp taken after the reply arrives.
        /// </summary>
        public async Task<(double Equity, double Available)> ReadSizingBalanceAsync()
        {
            if (!HasCredentials || !IsConnected) throw new InvalidOperationException("Connect the real account first.");
            Task<string> request = SendSignedAsync(HttpMethod.Get, "/v5/account/wallet-balance", "accountType=UNIFIED&coin=USDT", string.Empty);
            if (await Task.WhenAny(request, Task.Delay(10000)) != request) throw new InvalidOperationException("Wallet request timed out.");
            return ParseSizingBalance(await request, SignedTimestampMs());
        }

        /// <summary>
        /// Rejects replies with a non-zero retCode, a missing or non-positive time, an age outside
        /// -5 s to +15 s of nowMs, or other than exactly one account. USDT equity must be positive,
        /// because it is the divisor in the conversion below.
        /// </summary>
        public static (double Equity, double Available) ParseSizingBalance(string json, long nowMs)
        {
            SizingWalletReply reply = JsonUtility.FromJson<SizingWalletReply>(json);
            long age = reply == null ? long.MaxValue : nowMs - reply.time;
            if (reply == null || reply.retCode != 0 || reply.time <= 0 || age < -5000 || age > 15000 ||
                reply.result?.list == null || reply.result.list.Length != 1)
                throw new InvalidOperationException("Fresh account balance is unavailable.");
            SizingAccount account = reply.result.list[0];
            SizingCoin usdt = Array.Find(account.coin ?? Array.Empty<SizingCoin>(), c => c.coin == "USDT");
            if (usdt == null || !SizingNumber(usdt.equity, out double walletEquity) || walletEquity <= 0d)
                throw new InvalidOperationException("Positive USDT equity is required for sizing.");
            if (SizingNumber(account.totalEquity, out double equity) && SizingNumber(account.totalAvailableBalance, out double available))
            {
                // The aggregate API values are USD while wallet sizing is USDT.
                // Convert only when Bybit reports the exact non-zero USDT rate.
                if (!SizingNumber(usdt.usdValue, out double usdtUsdValue) || usdtUsdValue <= 0d)
                    throw new InvalidOperationException("USDT conversion price is unavailable.");
                // Derives the rate from the coin's USD value and equity. For example, equity 1000
                // and usdValue 999 give 0.999, so a totalEquity of 1500 becomes about 1501.5 USDT.
                double usdPerUsdt = usdtUsdValue / walletEquity;
                return (equity / usdPerUsdt, available / usdPerUsdt);
            }
            // When the aggregate totals are absent, available is computed from the USDT row alone,
            // and every component must parse.
            if (!SizingNumber(usdt.walletBalance, out double walletBalance) || !SizingNumber(usdt.totalPositionIM, out double positionMargin) ||
                !SizingNumber(usdt.totalOrderIM, out double orderMargin) || !SizingNumber(usdt.locked, out double locked) ||
                !SizingNumber(usdt.bonus, out double bonus))
                throw new InvalidOperationException("Available isolated margin is unavailable.");
            double borrowed = 0d;
            // A missing spotBorrow counts as 0, but a present value that does not parse is an
            // error.
            if (!string.IsNullOrEmpty(usdt.spotBorrow) && !SizingNumber(usdt.spotBorrow, out borrowed))
                throw new InvalidOperationException("Borrow balance is invalid.");
            // Available is capped at equity. For example, wallet 1000, position margin 200, order
            // margin 50 and bonus 10 give 740. The result can be negative, because it has no lower
            // bound.
            return (walletEquity, Math.Min(walletEquity, walletBalance - positionMargin - orderMargin - locked - bonus - borrowed));
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" is read the same in every locale, and the
        /// value must also pass RiskSizing.Finite.
        /// </summary>
        static bool SizingNumber(string value, out double number) { return double.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.Float, CultureInfo.InvariantCulture, out number) && RiskSizing.Finite(number); }
    }
}
