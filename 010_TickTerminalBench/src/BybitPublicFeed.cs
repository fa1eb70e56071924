/*
 * Streams public trade and book updates for the active chart symbol over one public websocket, and
 * schedules repairs for missing tick ranges. ConnectAsync takes one of three paths: it defers when
 * a connect is already running, reuses an open socket by changing subscriptions when already
 * connected, or otherwise starts a new session generation, clears playback and book state, and
 * connects with a 3.5 s budget. Subscription changes always go through
 * EnsureSocketSubscriptionsAsync, which subscriptionLock serialises. Repair requests pass through
 * the gap lifecycle registry, an in-flight overlap check and the tick repair queue.
 * PumpTickRepairQueue then runs at most one urgent (active-lane) and one background repair at a
 * time, and only when every trade apply queue is empty.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net.WebSockets;
using System.Text;
using UnityEngine;

namespace TickTerminalBench
{
    /// <summary>
    /// Live Bybit V5 linear public trades with non-blocking history hydration.
    ///
    /// The feed owns websocket/history lifecycle. A symbol switch makes state
    /// boundaries explicit so old candles/orders cannot survive updates for
    /// another contract.
    /// </summary>
    public sealed partial class BybitPublicFeed : MonoBehaviour
    {
        /// <summary>
        /// Asks the planner which subscribe and unsubscribe arguments are needed, based on a
        /// snapshot of current ownership, then sends them and updates local ownership. It returns
        /// without doing anything when the symbol normalises to empty or the socket is not open.
        /// Callers include both the hub-reuse path and the first subscription after a fresh
        /// connect.
        /// </summary>
        private async Task EnsureSocketSubscriptionsAsync(string symbol, bool includeTrades, bool includeActiveMarket, CancellationToken token)
        {
            string normalized = NormalizeSymbolQuery(symbol);
            // This check runs before the lock so that a closed socket never makes the caller wait
            // on subscriptionLock.
            if (string.IsNullOrEmpty(normalized) || socket == null || socket.State != WebSocketState.Open)
                return;

            // If the token is cancelled here, the exception is thrown before the try block, so the
            // finally never releases a lock this call did not acquire.
            await subscriptionLock.WaitAsync(token);
            try
            {
                // The socket can close or be replaced while this call waits for the lock, so the
                // state is checked again once the lock is held.
                if (socket == null || socket.State != WebSocketState.Open)
                    return;

                // The plan is computed from a snapshot taken under the lock. Its OwnerAfter field
                // is the state the plan expects once it has been applied, and that state is
                // compared against the real snapshot at the end of this method.
                var plan = MarketFeedSubscriptionPlanner.Plan(
                    GetMarketFeedOwnerSnapshot(),
                    normalized,
                    includeTrades,
                    includeActiveMarket);
                bool tradeWasMissing = plan.TradeWasMissing;
                string previousActive = plan.PreviousActiveMarketSymbol;
                bool activeChanged = plan.ActiveChanged;
                ChartTelemetry.Log(
                    "feed_subscription_plan",
                    normalized,
                    "tradeMissing=" + tradeWasMissing.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " activeChanged=" + activeChanged.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " subscribeArgs=" + plan.SubscribeArgs.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " unsubscribeArgs=" + plan.UnsubscribeArgs.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));

                // Unsubscribing from the previous active market is always sent before any new
                // subscription.
                if (plan.HasUnsubscribeArgs)
                {
                    await SendSocketOpAsync("unsubscribe", plan.UnsubscribeArgs, token);
                    ChartTelemetry.Log("feed_active_market_unsubscribed", previousActive, "next=" + normalized);
                }

                if (plan.HasSubscribeArgs)
                    await SendSocketOpAsync("subscribe", plan.SubscribeArgs, token);
                // The symbol is recorded as trade-owned whenever trades were requested, even when
                // the plan had nothing to subscribe because the topic was already owned.
                if (includeTrades)
                    tradeSubscribedSymbols.Add(normalized);

                // Book and visual-anchor state are reset only when the active market actually
                // moves or there was none before. A repeated call for the same active symbol
                // therefore keeps the current bids and asks.
                if (includeActiveMarket && (activeChanged || string.IsNullOrEmpty(previousActive)))
                {
                    // bids and asks are cleared under bookLock, the same lock the connect path
                    // uses to clear them.
                    lock (bookLock)
                    {
                        bids.Clear();
                        asks.Clear();
                    }
                    // previousActiveRepairSymbol records the symbol being left, so repair state
                    // for it can be told apart from the new one.
                    previousActiveRepairSymbol = previousActive;
                    subscribedSymbol = normalized;
                    if (TryGetSymbolTimebase(normalized, out var symbolTimebase))
                    {
                        visualAnchorMs = symbolTimebase.AnchorMs;
                        visualAnchorCursor = symbolTimebase.AnchorCursor;
                        // Taking the larger of the simulator's stored cursor and the index for the
                        // current time means the cursor never lands before now on the new symbol's
                        // timebase.
                        visualCursor = Mathf.Max(simulator.GetExternalVisualCursorForSymbol(normalized), VisualIndexFromTime(normalized, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                    }
                    ChartTelemetry.Log("feed_active_market_subscribed", normalized, "previous=" + previousActive + " tradeSubs=" + tradeSubscribedSymbols.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                else if (tradeWasMissing)
                {
                    ChartTelemetry.Log("feed_trade_subscribed", normalized, "tradeSubs=" + tradeSubscribedSymbols.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                // Drift between the expected and the actual owner state is only logged here.
                // Nothing is resubscribed to correct it.
                var ownerAfter = GetMarketFeedOwnerSnapshot();
                var drift = MarketFeedOwnerDrift.Compare(plan.OwnerAfter, ownerAfter);
                if (!drift.IsAligned)
                {
                    ChartTelemetry.Log(
                        "feed_owner_drift",
                        normalized,
                        "reason=" + drift.Reason.Replace(' ', '_') +
                        " tradeSubs=" + tradeSubscribedSymbols.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        " active=" + subscribedSymbol);
                }
            }
            finally
            {
                // The release sits in finally, so a send that fails or is cancelled still frees
                // the lock for the next subscription change.
                subscriptionLock.Release();
            }
        }

        /// <summary>
        /// Builds the V5 op frame by hand. For example, op subscribe with args a, an empty string
        /// and b produces {"op":"subscribe","args":["a","b"]}. Args are inserted verbatim with no
        /// escaping, so callers pass plain topic strings.
        /// </summary>
        private async Task SendSocketOpAsync(string op, System.Collections.Generic.IEnumerable<string> args, CancellationToken token)
        {
            var sb = new StringBuilder();
            sb.Append("{\"op\":\"");
            sb.Append(op);
            sb.Append("\",\"args\":[");
            // first controls where commas go, so skipped blank args never leave a leading comma or
            // a double comma.
            bool first = true;
            foreach (string arg in args)
            {
                if (string.IsNullOrWhiteSpace(arg))
                    continue;
                if (!first)
                    sb.Append(',');
                sb.Append('"');
                sb.Append(arg);
                sb.Append('"');
                first = false;
            }
            sb.Append("]}");
            await SendAsync(sb.ToString(), token);
        }

        /// <summary>
        /// Normalises the symbol, falling back to the simulator's current symbol, and appends USDT
        /// when it is missing. For example, a query that normalises to BTC becomes BTCUSDT.
        /// Enabling only sets spotRestartRequested and does not connect here. Disabling disconnects
        /// the spot socket immediately.
        /// </summary>
        public void ConfigureSpotTradeMarkers(bool enabled, string symbol)
        {
            string normalized = NormalizeSymbolQuery(symbol);
            if (string.IsNullOrEmpty(normalized) && simulator != null)
                normalized = simulator.CurrentSymbol;
            if (!string.IsNullOrEmpty(normalized) && !normalized.EndsWith("USDT", StringComparison.Ordinal))
                normalized += "USDT";

            // A call that changes neither the flag nor the symbol returns early, so no restart is
            // requested and no socket is torn down.
            if (EnableSpotTradeMarkers == enabled && SpotTradeSymbol == normalized)
                return;

            EnableSpotTradeMarkers = enabled;
            SpotTradeSymbol = normalized;
            spotRestartRequested = enabled;
            if (!enabled)
            {
                DisconnectSpotSocketOnly();
                SpotStatus = "SPOT OFF";
            }
        }

        /// <summary>
        /// Tries candidates in a fixed order: the query with USDT appended, the query as typed, a
        /// unique prefix match on the base coin, and finally a base-coin lookup. For ETH it tries
        /// ETHUSDT, ETH, prefix ETH, then base coin ETH. For ETHUSDT it skips the first step and
        /// uses ETH as the base coin. An empty query returns an empty string.
        /// </summary>
        public async Task<string> ResolveLinearSymbolAsync(string query)
        {
            string normalized = NormalizeSymbolQuery(query);
            if (string.IsNullOrEmpty(normalized))
                return string.Empty;

            // The base coin strips the four-character USDT suffix when present and is the whole
            // query otherwise.
            string baseCoin = normalized.EndsWith("USDT", StringComparison.Ordinal) ? normalized.Substring(0, normalized.Length - 4) : normalized;
            string exact = string.Empty;
            if (!normalized.EndsWith("USDT", StringComparison.Ordinal))
            {
                exact = await TryResolveSymbolAsync(normalized + "USDT");
                if (!string.IsNullOrEmpty(exact))
                    return exact;
            }

            exact = await TryResolveSymbolAsync(normalized);
            if (!string.IsNullOrEmpty(exact))
                return exact;

            string prefixed = await TryResolveUniquePrefixAsync(baseCoin);
            if (!string.IsNullOrEmpty(prefixed))
                return prefixed;

            return await TryResolveByBaseCoinAsync(baseCoin);
        }

        /// <summary>
        /// Returns without acting when the chart is not the legacy Bybit chart, a training session
        /// is enabled, or there is no simulator. The GoCache v2 backend takes over the whole
        /// connect when it is selected.
        /// </summary>
        public async Task ConnectAsync(bool seedHistory = true)
        {
            if (simulator != null && !simulator.IsLegacyBybitChart)
                return;

            if (TrainingSession.Enabled) return;
            if (simulator == null)
                return;
            if (useGoCacheV2Backend)
            {
                await ConnectGoCacheV2Async(simulator.CurrentSymbol, seedHistory);
                return;
            }

            // Keep one in-flight connect owner and queue the latest chart
            // request instead of overlapping connection work.
            if (IsConnecting)
            {
                // Only the latest requested symbol is kept. A second deferred request overwrites
                // the first.
                activeMarketSubscriptionRequestedSymbol = NormalizeSymbolQuery(simulator.CurrentSymbol);
                ChartTelemetry.Log("feed_connect_deferred_hub_switch", simulator.CurrentSymbol, "seedHistory=" + seedHistory.ToString(System.Globalization.CultureInfo.InvariantCulture));
                return;
            }

            string requestedSymbol = simulator.CurrentSymbol;
            if (IsConnected)
            {
                string normalizedRequested = NormalizeSymbolQuery(requestedSymbol);
                if (string.IsNullOrEmpty(normalizedRequested))
                    return;

                // The pending open-profile id and low-latency flag are consumed once here: they
                // are copied and then reset, so a later connect cannot report under the same
                // profile.
                int hubOpenProfileId = pendingOpenProfileId;
                bool hubLowLatencyOpen = pendingLowLatencyOpen;
                pendingOpenProfileId = 0;
                pendingLowLatencyOpen = false;
                // HUB is switching among symbols already owned by this public
                // trade feed. Do not tear the websocket down, and do not hide the
                // chart behind a loading state when the requested symbol already
                // has a render cache.
                bool hubHadCachedChart = simulator.HasCachedExternalData(normalizedRequested);
                // History is seeded only when seeding was asked for and the simulator has no
                // cached render data for the symbol.
                bool seedForMissingChart = seedHistory && !hubHadCachedChart;
                activeOpenProfileId = hubOpenProfileId;
                ChartTelemetry.StageOpenProfile(
                    hubOpenProfileId,
                    "feed_hub_reuse_enter",
                    normalizedRequested,
                    "seedHistory=" + seedHistory.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " cached=" + hubHadCachedChart.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " lowLatency=" + hubLowLatencyOpen.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " tradeSubs=" + tradeSubscribedSymbols.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));

                simulator.BeginExternalFeed("BYBIT");
                // The hub path keeps activeFeedGeneration rather than starting a new generation,
                // so work already running for the current session stays valid.
                PreparePriorityChartSurface(normalizedRequested, activeFeedGeneration, seedHistory);
                // Without a session token source the subscription change cannot be cancelled.
                CancellationToken liveToken = cts != null ? cts.Token : CancellationToken.None;
                await EnsureSocketSubscriptionsAsync(normalizedRequested, true, true, liveToken);
                SetLiveSocketStatus("LIVE " + normalizedRequested + " HUB " + tradeSubscribedSymbols.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (seedForMissingChart)
                {
                    // A cached symbol replays immediately; a missing one seeds
                    // its recent history.
                    var hubSeedTask = SeedRecentTradesAsync(normalizedRequested, activeFeedGeneration, liveToken, openProfileId: hubOpenProfileId, lowLatencyOpen: hubLowLatencyOpen);
                    ObserveHistorySeedAsync(hubSeedTask, normalizedRequested, activeFeedGeneration);
                }
                else
                {
                    // With a cached chart there is no seed to wait for, so the open profile is
                    // finished at once. Progressive history loading continues from the cached
                    // state.
                    EnsureProgressiveHistoryLoadForCurrentChart(hubOpenProfileId);
                    ChartTelemetry.FinishOpenProfile(
                        hubOpenProfileId,
                        normalizedRequested,
                        "hub_cached_chart_live",
                        "cached=" + hubHadCachedChart.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        " tradeSubs=" + tradeSubscribedSymbols.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                ChartTelemetry.StageOpenProfile(hubOpenProfileId, "feed_hub_reuse_done", normalizedRequested, "");
                return;
            }

            // The previous subscribed symbol is captured before it is overwritten, so a symbol
            // switch can be detected below.
            string incomingSymbol = subscribedSymbol;
            subscribedSymbol = simulator.CurrentSymbol;
            if (string.IsNullOrEmpty(subscribedSymbol))
            {
                SetLiveSocketStatus("NO COIN");
                simulator.EndExternalFeed();
                return;
            }
            // IsConnecting is set before the first await, so overlapping calls take the deferred
            // path. The finally block clears it on every outcome.
            IsConnecting = true;
            SetLiveSocketStatus("CONNECTING");
            // Each full connect gets a new generation. The seed and the receive loop carry it, and
            // IsActiveFeedSession compares against it, so work belonging to an older session can
            // be recognised.
            int sessionGeneration = ++feedGeneration;
            activeFeedGeneration = sessionGeneration;

            int openProfileId = pendingOpenProfileId;
            bool lowLatencyOpen = pendingLowLatencyOpen;
            pendingOpenProfileId = 0;
            pendingLowLatencyOpen = false;
            activeOpenProfileId = openProfileId;

            bool hadCachedChart = simulator.HasCachedExternalData(subscribedSymbol);

            bool requestedChangesPublicSymbol = NormalizeSymbolQuery(incomingSymbol) != NormalizeSymbolQuery(subscribedSymbol);
            if (requestedChangesPublicSymbol)
            {
                previousActiveRepairSymbol = NormalizeSymbolQuery(incomingSymbol);
                // Seen-trade keys are reset only on a symbol switch. A reconnect to the same
                // symbol keeps them for duplicate detection.
                ResetSeenTradeKeys();
            }

            ChartTelemetry.StageOpenProfile(openProfileId, "feed_connect_enter", subscribedSymbol, "seedHistory=" + seedHistory.ToString(System.Globalization.CultureInfo.InvariantCulture) + " generation=" + sessionGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture) + " cached=" + hadCachedChart.ToString(System.Globalization.CultureInfo.InvariantCulture) + " lowLatency=" + lowLatencyOpen.ToString(System.Globalization.CultureInfo.InvariantCulture) + " switched=" + requestedChangesPublicSymbol.ToString(System.Globalization.CultureInfo.InvariantCulture));

            simulator.BeginExternalFeed("BYBIT");
            // Whether a cached chart exists is passed to the drain and playback reset, so both can
            // keep cached render state.
            DrainQueues(hadCachedChart);
            ResetPlayback(hadCachedChart);

            lock (bookLock)
            {
                bids.Clear();
                asks.Clear();
            }

            // A full connect always creates a new token source and socket, and every loop and seed
            // of this session runs on that token.
            cts = new CancellationTokenSource();
            socket = new ClientWebSocket();

            PreparePriorityChartSurface(subscribedSymbol, sessionGeneration, seedHistory);

            Task historySeedTask = null;
            if (seedHistory && !hadCachedChart)
            {
                // Start the history seed BEFORE the public socket connects, so
                // it does not wait for the handshake or the first live trade.
                ChartTelemetry.StageOpenProfile(openProfileId, "history_seed_scheduled_before_connect", subscribedSymbol, "");
                historySeedTask = SeedRecentTradesAsync(subscribedSymbol, sessionGeneration, cts.Token, openProfileId: openProfileId, lowLatencyOpen: lowLatencyOpen);
                ObserveHistorySeedAsync(historySeedTask, subscribedSymbol, sessionGeneration);
            }

            try
            {
                ChartTelemetry.Log("feed_connect_start", subscribedSymbol, "openId=" + openProfileId.ToString(System.Globalization.CultureInfo.InvariantCulture) + " seedHistory=" + seedHistory.ToString(System.Globalization.CultureInfo.InvariantCulture) + " cached=" + hadCachedChart.ToString(System.Globalization.CultureInfo.InvariantCulture));
                ChartTelemetry.StageOpenProfile(openProfileId, "websocket_connect_start", subscribedSymbol, "");
                // Connect and first subscription share a 3.5s budget.
                using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
                {
                    // The timeout source is linked to the session token, so cancelling the session
                    // also aborts the connect and the first subscription.
                    connectTimeout.CancelAfter(3500);
                    // The hard-timeout helper uses the same 3500 ms as CancelAfter. It covers
                    // connect paths that ignore the token.
                    await ConnectSocketWithHardTimeoutAsync(socket, new Uri(Endpoint), connectTimeout.Token, 3500);
                    ChartTelemetry.StageOpenProfile(openProfileId, "websocket_connected", subscribedSymbol, "");
                    await EnsureSocketSubscriptionsAsync(subscribedSymbol, true, true, connectTimeout.Token);

                    ChartTelemetry.StageOpenProfile(openProfileId, "websocket_subscribed", subscribedSymbol, "");

                    SetLiveSocketStatus("LIVE " + subscribedSymbol + " HUB " + tradeSubscribedSymbols.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    ChartTelemetry.Log("feed_connect_done", subscribedSymbol, "openId=" + openProfileId.ToString(System.Globalization.CultureInfo.InvariantCulture) + " generation=" + sessionGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    // The receive and ping loops are started without being awaited and run until
                    // the session token is cancelled. The receive loop is tagged with this
                    // session's generation.
                    ReceiveLoopAsync(sessionGeneration, cts.Token);
                    PingLoopAsync(cts.Token);
                    // When no seed was started, the outcome label records whether a cached chart
                    // is already live or the chart went live without history.
                    if (historySeedTask == null)
                        ChartTelemetry.FinishOpenProfile(openProfileId, subscribedSymbol, hadCachedChart ? "cached_chart_live" : "live_no_seed", "seedHistory=" + seedHistory.ToString(System.Globalization.CultureInfo.InvariantCulture) + " cached=" + hadCachedChart.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            catch (OperationCanceledException cancelled) when (cts == null || !cts.IsCancellationRequested)
            {
                // The filter catches only cancellations that did not come from the session's own
                // token, which here means the 3.5 s budget ran out. A cancellation of the session
                // token itself falls through to the general handler below.
                SetLiveSocketStatus("CONNECT TIMEOUT");
                ChartTelemetry.Log("feed_connect_timeout", subscribedSymbol, "openId=" + openProfileId.ToString(System.Globalization.CultureInfo.InvariantCulture) + " timeoutMs=" + 3500.ToString(System.Globalization.CultureInfo.InvariantCulture) + " error=" + cancelled.GetType().Name);
                ChartTelemetry.StageOpenProfile(openProfileId, "websocket_connect_timeout", subscribedSymbol, "timeoutMs=" + 3500.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (historySeedTask == null)
                    ChartTelemetry.FinishOpenProfile(openProfileId, subscribedSymbol, "connect_timeout", "timeoutMs=" + 3500.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // When a seed is running, only the socket is disposed, so the chart being seeded
                // keeps its state.
                if (historySeedTask == null)
                    DisconnectSocketOnly();
                else
                    DisposeSocketOnlyPreserveChartSeed();
                // The external feed is ended only when the chart would have nothing to show: no
                // seed was requested and no cache exists.
                if (!seedHistory && !hadCachedChart)
                    simulator.EndExternalFeed();
                // The reconnect waits 0.75 s normally, or 5 s when a seed is running so the seed
                // can progress first. The restart is requested without seeding history.
                reconnectAtTime = Time.unscaledTime + (historySeedTask == null ? 0.75f : 5f);
                restartRequested = true;
                restartRequestedSeedHistory = false;
            }
            catch (Exception ex)
            {
                // Unlike a timeout, a general connect error does not schedule a restart.
                SetLiveSocketStatus("ERROR " + ex.GetType().Name);
                ChartTelemetry.Log("feed_connect_error", subscribedSymbol, "openId=" + openProfileId.ToString(System.Globalization.CultureInfo.InvariantCulture) + " error=" + ex.GetType().Name);
                ChartTelemetry.StageOpenProfile(openProfileId, "websocket_connect_error", subscribedSymbol, "error=" + ex.GetType().Name);
                if (historySeedTask == null)
                    ChartTelemetry.FinishOpenProfile(openProfileId, subscribedSymbol, "connect_error", "error=" + ex.GetType().Name);
                if (historySeedTask == null)
                    DisconnectSocketOnly();
                else
                    DisposeSocketOnlyPreserveChartSeed();
                if (!seedHistory && !hadCachedChart)
                    simulator.EndExternalFeed();
            }
            finally
            {
                IsConnecting = false;
                // Right after a timeout, reconnectAtTime is at least 0.75 s in the future, so this
                // check fails and the restart is not started here. It only fires for a restart
                // whose scheduled time has already passed.
                if (restartRequested && !restartInFlight && Time.unscaledTime >= reconnectAtTime)
                {
                    bool seedHistoryRequested = restartRequestedSeedHistory;
                    restartRequestedSeedHistory = false;
                    RestartAsync(seedHistoryRequested);
                }
            }
        }

        /// <summary>
        /// Races the connect against a delay. The delay shares the token, so cancelling the token
        /// completes it as cancelled, WhenAny returns it, and the method throws
        /// OperationCanceledException. On timeout the connect task itself is left unawaited.
        /// </summary>
        private static async Task ConnectSocketWithHardTimeoutAsync(ClientWebSocket targetSocket, Uri endpoint, CancellationToken token, int timeoutMs)
        {
            Task connectTask = targetSocket.ConnectAsync(endpoint, token);

            // ClientWebSocket.ConnectAsync can ignore cancellation on some
            // paths, so race the connect against an independent delay.
            Task timeoutTask = Task.Delay(timeoutMs, token);
            Task completed = await Task.WhenAny(connectTask, timeoutTask);
            if (completed == timeoutTask)
            {
                throw new OperationCanceledException(token);
            }

            // Propagate the final connect exception for diagnostics.
            await connectTask;
        }

        // Requests a narrow backfill for the visible range once the initial
        // history seed has finished, rate-limited per window.
        public void RequestVisibleRangeBackfill(float visualStart, float visualEnd)
        {
            // visibleRangeBackfillInFlight allows only one visible-range backfill at a time, and
            // nothing is requested unless the simulator is using the external feed.
            if (simulator == null || string.IsNullOrEmpty(subscribedSymbol) || !simulator.UseExternalFeed || visibleRangeBackfillInFlight)
                return;

            if (IsInitialHistorySeedActiveForCurrentSymbol())
            {
                ChartTelemetry.Log("chart_backfill_skip_initial_seed", subscribedSymbol);
                return;
            }

            // A backfill needs a positive anchor, a non-empty visual range, and the rate-limit
            // time to have passed.
            if (visualAnchorMs <= 0L || visualEnd <= visualStart || Time.unscaledTime < nextVisibleRangeBackfillTime)
                return;

            // One minute of overlap on each side keeps trades that sit exactly
            // on a bucket boundary.
            long startMs = TimeMsFromVisualIndex(visualStart) - MinuteMs;
            long endMs = TimeMsFromVisualIndex(visualEnd) + MinuteMs;
            if (endMs <= startMs)
                return;

            // The end gets one more minute before flooring, so it rounds up. For example, a range
            // from 10:00:40 to 10:03:20 becomes 09:59:40 to 10:04:20 after overlap, and then
            // 09:59:00 to 10:05:00.
            long floorStartMs = FloorToMinute(startMs);
            long floorEndMs = FloorToMinute(endMs + MinuteMs);
            string symbol = subscribedSymbol;
            // The window key combines the symbol and the floored bounds, so small scrolls inside
            // the same minutes map to one key.
            string chartWindowKey = symbol + "|" + floorStartMs.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + floorEndMs.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Suppress repeated requests for the same window.
            if (chartWindowKey == lastVisibleRangeBackfillKey && Time.unscaledTime < nextVisibleRangeBackfillTime + 6f)
                return;

            // The earlier check already requires the current time to be at or past
            // nextVisibleRangeBackfillTime, so the same window must wait an extra 6 s on top of
            // the general limit.
            lastVisibleRangeBackfillKey = chartWindowKey;
            // The general interval between backfills is MaxQuoteTickTradeAgeSeconds.
            nextVisibleRangeBackfillTime = Time.unscaledTime + MaxQuoteTickTradeAgeSeconds;
            int generation = activeFeedGeneration;
            CancellationToken token = cts != null ? cts.Token : CancellationToken.None;
            // The backfill is started without being awaited. Capturing the generation and the
            // token lets its results be tied to the session that asked for them.
            BackfillVisibleRangeAsync(symbol, generation, floorStartMs, floorEndMs, token);
        }

        /// <summary>
        /// Requests that fail validation are dropped silently, with no telemetry. This covers an
        /// empty symbol, a start at or below zero, an empty or inverted range, a chart session id
        /// at or below zero, or a symbol the simulator does not hold. Valid requests pass the
        /// lifecycle registry, the in-flight overlap check and the queue, and each rejection is
        /// logged and recorded as stale or failed.
        /// </summary>
        private void EnqueueTickRepair(string symbol, int generation, int chartSessionId, long startMs, long endMs, int priority, string source, bool requiresActiveFeedSession, string kind = "", string reason = "", string gapId = "", string requestId = "", long recheckStartMs = 0L, long recheckEndMs = 0L)
        {
            string normalized = NormalizeSymbolQuery(symbol);
            if (string.IsNullOrEmpty(normalized) || startMs <= 0L || endMs <= startMs || chartSessionId <= 0 || simulator == null || !simulator.HasSymbol(normalized))
                return;

            var request = new TickRepairRequest(
                normalized,
                generation,
                chartSessionId,
                startMs,
                endMs,
                priority,
                source,
                requiresActiveFeedSession,
                kind,
                reason,
                gapId,
                requestId,
                recheckStartMs,
                recheckEndMs);

            // The registry is consulted first, so a gap it suppresses never reaches the overlap
            // check or the queue.
            var lifecycleDecision = gapLifecycleRegistry.CanRequest(request, Time.unscaledTime);
            if (lifecycleDecision.ShouldSuppress)
            {
                ChartTelemetry.LogGapRepairLifecycle(
                    "suppressed_lifecycle_registry",
                    normalized,
                    request.GapId,
                    request.RequestId,
                    request.Kind,
                    request.Reason,
                    request.Source,
                    request.StartMs,
                    request.EndMs,
                    0,
                    0,
                    0,
                    0,
                    lifecycleDecision.Reason);
                // This path records the stale lifecycle directly rather than through
                // LogGapLifecycleStale, so the registry is not marked a second time for a request
                // it has just suppressed.
                RecordGapLifecycle(BuildGapLifecycle(request).Stale(lifecycleDecision.Reason), "suppressed_lifecycle_registry");
                return;
            }

            // An overlapping in-flight repair suppresses the new request only when its priority is
            // at least as high. A higher-priority overlapping request is still queued.
            if (IsOverlappingTickRepairInFlight(request))
            {
                ChartTelemetry.LogGapRepairLifecycle(
                    "suppressed_inflight_overlap",
                    normalized,
                    request.GapId,
                    request.RequestId,
                    request.Kind,
                    request.Reason,
                    request.Source,
                    request.StartMs,
                    request.EndMs);
                LogGapLifecycleStale(request, "suppressed_inflight_overlap", "inflight_overlap");
                return;
            }

            var enqueueResult = tickRepairQueue.Enqueue(request, Time.unscaledTime);
            // A duplicate is dropped with no telemetry and no lifecycle record.
            if (enqueueResult == TickRepairQueueEnqueueResult.Duplicate)
                return;
            if (enqueueResult == TickRepairQueueEnqueueResult.CoolingDown)
            {
                ChartTelemetry.LogGapRepairLifecycle(
                    "suppressed_cooldown",
                    normalized,
                    request.GapId,
                    request.RequestId,
                    request.Kind,
                    request.Reason,
                    request.Source,
                    request.StartMs,
                    request.EndMs);
                LogGapLifecycleStale(request, "suppressed_cooldown", "cooldown");
                return;
            }
            // A full queue is recorded as failed rather than stale, and the registry is marked
            // failed.
            if (enqueueResult == TickRepairQueueEnqueueResult.QueueFull)
            {
                ChartTelemetry.Log("tick_repair_queue_drop", normalized, "source=" + source + " priority=" + priority.ToString(System.Globalization.CultureInfo.InvariantCulture) + " reason=queue_full");
                LogGapLifecycleFailed(request, "queue_full", "queue_full");
                return;
            }

            ChartTelemetry.Log(
                "tick_repair_queued",
                normalized,
                "source=" + source +
                " priority=" + priority.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " queue=" + tickRepairQueue.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " startMs=" + startMs.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " endMs=" + endMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
            ChartTelemetry.LogGapRepairLifecycle(
                "queued",
                normalized,
                request.GapId,
                request.RequestId,
                request.Kind,
                request.Reason,
                request.Source,
                request.StartMs,
                request.EndMs,
                0,
                0,
                0,
                0,
                "priority=" + priority.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " queue=" + tickRepairQueue.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The registry is marked requested only after the queue has accepted the request.
            gapLifecycleRegistry.MarkRequested(request, Time.unscaledTime);
            LogGapLifecycleRequested(request, "queued");
            if (IsDetectSetupRepairRequest(request)
                && !string.Equals(request.Source, "detect_setup", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(MarketTradeApplySource.Normalize(request.Source), "detect_setup_snapshot", StringComparison.OrdinalIgnoreCase))
            {
                // Detect setup repairs queued under another source get a
                // fallback transaction keyed by the request, so the same
                // proof path applies to them.
                detectSetupTransactions.Begin(
                    request,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    DetectSetupFallbackTransactionDeadlineMs,
                    false,
                    true);
                // The log records identifiers that pass through SafeTelemetry before being
                // written.
                ChartTelemetry.Log(
                    "detect_setup_fallback_transaction_started",
                    normalized,
                    "detectId=" + SafeTelemetry(request.GapId) +
                    " requestId=" + SafeTelemetry(request.RequestId) +
                    " source=" + SafeTelemetry(request.Source) +
                    " kind=" + SafeTelemetry(request.Kind) +
                    " chartSessionId=" + chartSessionId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Stores the verdict in the queue and in the registry using the same timestamp.
        /// </summary>
        private void RememberTickRepairVerdict(TickRepairRequest request, MarketGapCoverageVerdict verdict)
        {
            tickRepairQueue.RememberVerdict(request, verdict, Time.unscaledTime);
            gapLifecycleRegistry.MarkVerified(request, verdict, Time.unscaledTime);
        }

        private static MarketGapLifecycle BuildGapLifecycle(TickRepairRequest request)
        {
            // Every lifecycle record starts from Detected and then Requested, built from the
            // request's recheck range and requested range. Later stages add Verified, Stale or
            // Failed on top of that.
            return MarketGapLifecycle
                .Detected(request.Symbol, request.GapId, request.Kind, request.Reason, request.RecheckStartMs, request.RecheckEndMs)
                .Requested(request.RequestId, request.Source, request.StartMs, request.EndMs);
        }

        private void LogGapLifecycleRequested(TickRepairRequest request, string stage)
        {
            var lifecycle = BuildGapLifecycle(request);
            RecordGapLifecycle(lifecycle, stage);
        }

        private void LogGapLifecycleVerified(
            TickRepairRequest request,
            string stage,
            string cacheTier,
            int returnedTrades,
            int appliedTrades,
            int duplicateEvents,
            int renderHealed,
            MarketGapCoverageVerdict verdict)
        {
            // Verification adds cache-tier and trade counts to the rebuilt lifecycle. Unlike the
            // stale and failed paths, it does not touch the registry; RememberTickRepairVerdict
            // does that.
            var lifecycle = BuildGapLifecycle(request).Verified(cacheTier, returnedTrades, appliedTrades, duplicateEvents, renderHealed, verdict);
            RecordGapLifecycle(lifecycle, stage);
        }

        private void LogGapLifecycleStale(TickRepairRequest request, string stage, string detail)
        {
            // The registry is marked stale before the record is written, so the registry and the
            // last lifecycle agree.
            gapLifecycleRegistry.MarkStale(request, Time.unscaledTime);
            var lifecycle = BuildGapLifecycle(request).Stale(detail);
            RecordGapLifecycle(lifecycle, stage);
        }

        private void LogGapLifecycleFailed(TickRepairRequest request, string stage, string detail)
        {
            // The registry is marked failed before the record is written, as in the stale path.
            gapLifecycleRegistry.MarkFailed(request, Time.unscaledTime);
            var lifecycle = BuildGapLifecycle(request).Failed(detail);
            RecordGapLifecycle(lifecycle, stage);
        }

        private void RecordGapLifecycle(MarketGapLifecycle lifecycle, string stage)
        {
            // Only the most recent lifecycle is kept, and a later record replaces it. The time is
            // in unscaled seconds.
            LastGapLifecycle = lifecycle;
            HasLastGapLifecycle = true;
            LastGapLifecycleTime = Time.unscaledTime;
            ChartTelemetry.LogGapLifecycleState(lifecycle, stage);
        }

        private void PumpTickRepairQueue()
        {
            // Repairs wait until all four trade apply queues are empty, so repaired ticks never
            // compete with trades still being applied.
            if (prioritySetupTrades.Count > 0 || progressiveHistoryTrades.Count > 0 || repairTrades.Count > 0 || trades.Count > 0)
                return;

            if (tickRepairQueue.Count <= 0)
                return;

            CancellationToken token = cts != null ? cts.Token : CancellationToken.None;
            TickRepairRequest request;
            // The active lane takes only urgent requests that are still valid, and runs one at a
            // time.
            if (!activeTickRepairInFlight
                && tickRepairQueue.TryDequeueBest(IsTickRepairRequestStillValid, IsUrgentTickRepairRequest, out request))
            {
                // The in-flight flag and the request are set before the async repair starts, so
                // the next pump cannot start a second active repair or miss an overlap.
                activeTickRepairInFlight = true;
                activeTickRepairRequest = request;
                RepairVisibleRangeTicksAsync(request, token, TickRepairLane.Active);
            }

            // The background lane yields while a background repair is already running, while valid
            // urgent requests are still queued, or while the chart is under apply pressure.
            if (backgroundTickRepairInFlight || HasActiveTickRepairBacklog() || IsActiveChartApplyPressure())
                return;

            TickRepairRequest backgroundRequest;
            // The background lane takes only non-urgent requests. Because the active lane is
            // served first, one pump can start a repair in both lanes.
            if (tickRepairQueue.TryDequeueBest(IsTickRepairRequestStillValid, candidate => !IsUrgentTickRepairRequest(candidate), out backgroundRequest))
            {
                backgroundTickRepairInFlight = true;
                backgroundTickRepairRequest = backgroundRequest;
                RepairVisibleRangeTicksAsync(backgroundRequest, token, TickRepairLane.Background);
            }
        }

        /// <summary>
        /// For example, an in-flight repair at priority 500 over the same range does not suppress a
        /// new request at priority 1000, but it does suppress one at priority 500 or lower.
        /// </summary>
        private bool IsOverlappingTickRepairInFlight(TickRepairRequest request)
        {
            if (activeTickRepairInFlight
                && activeTickRepairRequest.MeaningfullyOverlaps(request)
                && activeTickRepairRequest.Priority >= request.Priority)
            {
                return true;
            }

            if (backgroundTickRepairInFlight
                && backgroundTickRepairRequest.MeaningfullyOverlaps(request)
                && backgroundTickRepairRequest.Priority >= request.Priority)
            {
                return true;
            }

            return false;
        }

        private bool IsTickRepairRequestStillValid(TickRepairRequest request)
        {
            // A request is stale once the symbol is gone or its chart session id no longer matches
            // the simulator's id for that symbol.
            if (simulator == null
                || !simulator.HasSymbol(request.Symbol)
                || request.ChartSessionId != simulator.GetChartSessionId(request.Symbol))
            {
                return false;
            }

            // Requests tied to the live feed must also match the active session's symbol and
            // generation.
            return !request.RequiresActiveFeedSession || IsActiveFeedSession(request.Symbol, request.Generation);
        }

        private static bool IsDetectSetupRepairRequest(TickRepairRequest request)
        {
            return DetectSetupRepairClassifier.IsDetectSetupRequest(request);
        }

        private static bool IsUrgentTickRepairRequest(TickRepairRequest request)
        {
            // Detect setup repairs are as urgent as live-follow requests.
            return request.RequiresActiveFeedSession || request.Priority >= 1000 || IsDetectSetupRepairRequest(request);
        }

        private bool HasActiveTickRepairBacklog()
        {
            // Only urgent requests that are still valid count as backlog, so invalid queued
            // entries do not hold back the background lane.
            return tickRepairQueue.Count > 0 && tickRepairQueue.HasMatching(IsTickRepairRequestStillValid, IsUrgentTickRepairRequest);
        }

        private bool IsChartSessionStillValid(string symbol, int chartSessionId)
        {
            // Performs the same chart-session check as a request's validity test, without the
            // feed-generation condition.
            string normalized = NormalizeSymbolQuery(symbol);
            return simulator != null
                && !string.IsNullOrEmpty(normalized)
                && chartSessionId > 0
                && simulator.HasSymbol(normalized)
                && simulator.GetChartSessionId(normalized) == chartSessionId;
        }
    }
}
