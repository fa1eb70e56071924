/*
 * Turns websocket text messages into queued trades, then drains those queues into the chart
 * simulator a slice at a time. Receive loops build whole messages from frames and route them by
 * topic. The trade parsers skip keys they have already remembered, ask the backpressure policy
 * whether a live trade may be queued, and enqueue MarketInboundTrade records on the live or spot
 * queue. Each frame, the apply methods dequeue from the live, repair or setup, progressive-history
 * and inactive-chart queues until a count budget or the shared per-frame time budget runs out, and
 * pass each trade to ApplyExternalTradeWithCanonicalShadow. Backpressure tallies build up between
 * decisions and are reset by LogConsumerBackpressureIfNeeded after each log line, while
 * detect-setup batches end as verification tickets on repairPostApplyVerifications.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading.Contracts;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class BybitPublicFeed : MonoBehaviour
    {
    /// <summary>
    /// Sends the payload as one final UTF-8 text frame. When the socket is null or not open, the
    /// call returns without sending and without an error, so the ping loop simply does nothing on a
    /// connection that has dropped.
    /// </summary>
    private static async Task SendAsync(ClientWebSocket targetSocket, string payload, CancellationToken token)
        {
            if (targetSocket == null || targetSocket.State != WebSocketState.Open)
            {
                return;
            }

            var data = Encoding.UTF8.GetBytes(payload);
            await targetSocket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, token);
        }
        private async Task ReceiveSpotLoopAsync(CancellationToken token)
        {
            // One 64 KiB buffer and one builder are reused for every message on this connection. A
            // message larger than the buffer arrives over several ReceiveAsync calls and is joined
            // in the builder.
            var buffer = new byte[64 * 1024];
            var message = new StringBuilder(64 * 1024);
            try
            {
                // The loop ends on cancellation or as soon as the socket leaves the Open state. If
                // the state changes without a Close frame being read, the loop ends without
                // setting a status or a restart request.
                while (!token.IsCancellationRequested && spotSocket != null && spotSocket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await spotSocket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                        // A Close frame sets the status and asks for a restart only while spot
                        // trade markers are enabled. Any partly built message is discarded along
                        // with it.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            SpotStatus = "SPOT CLOSED";
                            spotRestartRequested = EnableSpotTradeMarkers;
                            return;
                        }

                        message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    }
                    while (!result.EndOfMessage);

                    // Only complete messages reach the parser. Setting Length to 0 afterwards
                    // empties the builder but keeps its capacity for the next message.
                    ParseSpotMessage(message.ToString());
                    message.Length = 0;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any failure other than cancellation is reported by exception type name. Like a
                // close, it asks for a restart only when spot markers are enabled. Cancellation is
                // swallowed above without touching the status.
                SpotStatus = "SPOT ERROR " + ex.GetType().Name;
                spotRestartRequested = EnableSpotTradeMarkers;
            }
        }

        /// <summary>
        /// Sends an application-level ping while the socket stays open. The first ping waits a full
        /// interval after the loop starts, and every exception, send failures included, ends the
        /// loop silently.
        /// </summary>
        private async Task PingSpotLoopAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested && spotSocket != null && spotSocket.State == WebSocketState.Open)
                {
                    // 20000 ms, so one ping every 20 seconds.
                    await Task.Delay(20000, token);
                    await SendAsync(spotSocket, "{\"op\":\"ping\"}", token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Routes a futures message by searching for a topic substring, checked in this order:
        /// trades, order book, liquidations. A message that matches none of them is ignored.
        /// </summary>
        private void ParseMessage(string json, int generation)
        {
            if (json.Contains("\"topic\":\"publicTrade."))
            {
                ParseTrades(json, generation);
            }
            else if (json.Contains("\"topic\":\"orderbook."))
            {
                ParseOrderBook(json, generation);
            }
            else if (json.Contains("\"topic\":\"allLiquidation."))
            {
                ParseLiquidations(json, generation);
            }
        }

        /// <summary>
        /// The spot connection only carries trades into this class; every other topic is dropped.
        /// </summary>
        private void ParseSpotMessage(string json)
        {
            if (json.Contains("\"topic\":\"publicTrade."))
            {
                ParseSpotTrades(json);
            }
        }

        private void ParseTrades(string json, int generation)
        {
            var topicSymbol = ExtractTopicSymbol(json);
            // When no symbol can be read from the topic, the trades are booked under the current
            // subscribed symbol.
            var queueSymbol = string.IsNullOrEmpty(topicSymbol) ? subscribedSymbol : topicSymbol;
            // A message from a generation that is no longer the trade session for this symbol is
            // recorded as invalid and discarded whole, before any parsing.
            if (!IsTradeFeedSession(queueSymbol, generation))
            {
                ChartPipelineIoTelemetry.RecordInvalid(
                    "Live Feed Ingress",
                    "input",
                    queueSymbol,
                    simulator != null ? simulator.GetChartSessionId(queueSymbol) : 0,
                    "websocket",
                    "generation=" + generation.ToString(CultureInfo.InvariantCulture),
                    "stale_trade_feed_session");
                return;
            }

            // parsedLiveTrades is a reused list that receives this message's trades and is read
            // through below.
            BybitPublicTradeParser.ParseTrades(json, parsedLiveTrades);
            var queueChartSessionId = simulator != null ? simulator.GetChartSessionId(queueSymbol) : 0;
            // Input telemetry counts one message in and one accepted. It reports one produced only
            // if at least one trade was parsed.
            ChartPipelineIoTelemetry.Record(
                "Live Feed Ingress",
                "input",
                queueSymbol,
                queueChartSessionId,
                1,
                1,
                parsedLiveTrades.Count > 0 ? 1 : 0,
                "websocket",
                "generation=" + generation.ToString(CultureInfo.InvariantCulture),
                "parsedTrades=" + parsedLiveTrades.Count.ToString(CultureInfo.InvariantCulture));
            var enqueued = 0;
            for (var i = 0; i < parsedLiveTrades.Count; i++)
            {
                var trade = parsedLiveTrades[i];
                // A trade with a positive timestamp is skipped when RememberTradeKey returns false
                // for its key. This is where a repeat of an already seen trade drops out. Trades
                // without a timestamp bypass the key check entirely.
                if (trade.TimeMs > 0 &&
                    !RememberTradeKey(BuildTradeKey(queueSymbol, trade.TimeMs, trade.Price, trade.Size, trade.IsBuy, trade.TradeId)))
                {
                    continue;
                }

                // Trades are cached and counted before the backpressure decision. CachedTradeCount
                // therefore includes trades that are later held or dropped from the chart queue.
                dataCache?.RecordTrade(queueSymbol, trade.TimeMs, trade.Price, trade.Size, trade.IsBuy, trade.TradeId);
                CachedTradeCount++;

                // The decision sees the current live queue depth, checked against the 8000 high
                // watermark. A refused trade, including one given a Hold decision, is only counted
                // and is never queued here.
                var preJournalDecision = DecideLiveConsumerBackpressure(queueSymbol, generation, trades.Count);
                if (!preJournalDecision.ShouldAccept)
                {
                    RecordConsumerBackpressure(queueSymbol, preJournalDecision);
                    continue;
                }

                // Each queued trade carries its connection generation and the chart session id
                // read at enqueue time. The apply side checks the trade again when it dequeues it.
                trades.Enqueue(new MarketInboundTrade(
                    queueSymbol,
                    trade.Price,
                    trade.Size,
                    trade.IsBuy,
                    trade.TimeMs,
                    generation,
                    trade.TradeId,
                    simulator.GetChartSessionId(queueSymbol)));
                receivedTradesThisSecond++;
                enqueued++;
            }
            // Output telemetry compares parsed and enqueued counts and reports the live queue
            // depth after this message.
            ChartPipelineIoTelemetry.Record(
                "Live Feed Ingress",
                "output",
                queueSymbol,
                queueChartSessionId,
                parsedLiveTrades.Count,
                enqueued,
                enqueued,
                "websocket",
                "generation=" + generation.ToString(CultureInfo.InvariantCulture),
                "queueDepth=" + trades.Count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Spot trades skip the session check and backpressure. They use their own remembered-key
        /// set and are queued with generation 0 and chart session id 0.
        /// </summary>
        private void ParseSpotTrades(string json)
        {
            var topicSymbol = ExtractTopicSymbol(json);
            var queueSymbol = string.IsNullOrEmpty(topicSymbol) ? subscribedSpotSymbol : topicSymbol;
            BybitPublicTradeParser.ParseTrades(json, parsedSpotTrades);
            for (var i = 0; i < parsedSpotTrades.Count; i++)
            {
                var trade = parsedSpotTrades[i];
                if (trade.TimeMs > 0 &&
                    !RememberSpotTradeKey(BuildTradeKey(queueSymbol, trade.TimeMs, trade.Price, trade.Size, trade.IsBuy, trade.TradeId)))
                {
                    continue;
                }

                spotTrades.Enqueue(new MarketInboundTrade(
                    queueSymbol,
                    trade.Price,
                    trade.Size,
                    trade.IsBuy,
                    trade.TimeMs,
                    0,
                    trade.TradeId,
                    0));
            }
        }

        /// <summary>
        /// Collects the inputs for the shared backpressure policy: whether the normalized symbol
        /// has a chart session with a positive id, whether it is in the trade subscription set, the
        /// active feed generation, and the simulator's external-feed and paused flags. A null
        /// simulator counts as no session, no external feed and not paused.
        /// </summary>
        private ChartConsumerBackpressureDecision DecideLiveConsumerBackpressure(
            string symbol,
            int generation,
            int pendingQueue,
            bool enforceHighWatermark = true)
        {
            var normalizedSymbol = NormalizeSymbolQuery(symbol);
            var hasChartSession = simulator != null &&
                                 simulator.HasSymbol(normalizedSymbol) &&
                                 simulator.GetChartSessionId(normalizedSymbol) > 0;
            var hasSubscriptionIntent = tradeSubscribedSymbols.Contains(normalizedSymbol);
            // Ingress passes the real queue depth and an 8000 watermark. The apply side passes a
            // depth of 0 and a watermark of 0, so a trade that is already queued is not judged on
            // how many others are waiting.
            return ChartConsumerBackpressure.Decide(
                normalizedSymbol,
                generation,
                activeFeedGeneration,
                simulator != null && simulator.UseExternalFeed,
                simulator != null && simulator.Paused,
                hasChartSession,
                hasSubscriptionIntent,
                pendingQueue,
                enforceHighWatermark ? LiveTradeQueueHighWatermark : 0);
        }

        /// <summary>
        /// Adds a refused trade to the tallies. Hold goes to held and any other drop goes to
        /// dropped, and the three drop kinds also get their own tallies, so those overlap the
        /// dropped total. A count below 1 is raised to 1.
        /// </summary>
        private void RecordConsumerBackpressure(string symbol, ChartConsumerBackpressureDecision decision, int count = 1)
        {
            var normalizedCount = Math.Max(1, count);
            if (decision.Action == ChartConsumerBackpressureAction.Hold)
            {
                consumerBackpressureHeld += normalizedCount;
            }
            else if (decision.ShouldDrop)
            {
                consumerBackpressureDropped += normalizedCount;
            }

            if (decision.Action == ChartConsumerBackpressureAction.DropNoConsumer)
            {
                consumerBackpressureNoConsumer += normalizedCount;
            }
            else if (decision.Action == ChartConsumerBackpressureAction.DropStaleSession)
            {
                consumerBackpressureStale += normalizedCount;
            }
            else if (decision.Action == ChartConsumerBackpressureAction.DropOverload)
            {
                consumerBackpressureOverload += normalizedCount;
            }

            // Only the most recent symbol and reason are kept until the next log line.
            lastConsumerBackpressureSymbol = NormalizeSymbolQuery(symbol);
            lastConsumerBackpressureReason = decision.Action + ":" + decision.Reason;
        }

        /// <summary>
        /// Logs only when something was held or dropped, and at most once per second of unscaled
        /// time unless forced. After logging, all five tallies reset, so each line covers the
        /// period since the previous one. Queue depths are read at log time, not at the time of the
        /// decisions.
        /// </summary>
        private void LogConsumerBackpressureIfNeeded(bool force)
        {
            if (consumerBackpressureDropped + consumerBackpressureHeld <= 0)
            {
                return;
            }

            if (!force && Time.unscaledTime - lastConsumerBackpressureTelemetryTime < 1f)
            {
                return;
            }

            ChartTelemetry.Log(
                "chart_consumer_backpressure",
                lastConsumerBackpressureSymbol,
                "dropped=" + consumerBackpressureDropped.ToString(CultureInfo.InvariantCulture) +
                " held=" + consumerBackpressureHeld.ToString(CultureInfo.InvariantCulture) +
                " noConsumer=" + consumerBackpressureNoConsumer.ToString(CultureInfo.InvariantCulture) +
                " stale=" + consumerBackpressureStale.ToString(CultureInfo.InvariantCulture) +
                " overload=" + consumerBackpressureOverload.ToString(CultureInfo.InvariantCulture) +
                " tradeQ=" + trades.Count.ToString(CultureInfo.InvariantCulture) +
                " historyQ=" + progressiveHistoryTrades.Count.ToString(CultureInfo.InvariantCulture) +
                " repairQ=" + (prioritySetupTrades.Count + repairTrades.Count).ToString(CultureInfo.InvariantCulture) +
                " reason=" + SafeTelemetry(lastConsumerBackpressureReason));
            lastConsumerBackpressureTelemetryTime = Time.unscaledTime;
            consumerBackpressureDropped = 0;
            consumerBackpressureHeld = 0;
            consumerBackpressureNoConsumer = 0;
            consumerBackpressureStale = 0;
            consumerBackpressureOverload = 0;
        }

        /// <summary>
        /// When the simulator is null or has no active symbol, the live, progressive-history and
        /// repair queues are emptied so trades do not pile up with no chart to draw them.
        /// </summary>
        private void ApplyConsumerBackpressureWhenNoConsumer()
        {
            if (simulator != null && simulator.HasActiveSymbol)
            {
                return;
            }

            DrainLiveConsumerQueues("no active chart consumer");
            DrainRepairQueue();
        }

        /// <summary>
        /// Dequeues everything from the live and progressive-history queues without applying it.
        /// The total is booked as one DropNoConsumer event under an empty symbol; for example, 3
        /// drained trades add 3 to dropped and 3 to noConsumer.
        /// </summary>
        private void DrainLiveConsumerQueues(string reason)
        {
            var drained = 0;
            while (trades.TryDequeue(out _))
            {
                drained++;
            }

            while (progressiveHistoryTrades.TryDequeue(out _))
            {
                drained++;
            }

            if (drained > 0)
            {
                RecordConsumerBackpressure(
                    string.Empty,
                    new ChartConsumerBackpressureDecision(
                        ChartConsumerBackpressureAction.DropNoConsumer,
                        reason + " drained=" + drained.ToString(CultureInfo.InvariantCulture)),
                    drained);
            }
        }

        /// <summary>
        /// True while any of these four apply queues still holds work. The inactive-chart queue is
        /// not part of this check.
        /// </summary>
        private bool IsActiveChartApplyPressure()
        {
            return trades.Count > 0 ||
                   prioritySetupTrades.Count > 0 ||
                   repairTrades.Count > 0 ||
                   progressiveHistoryTrades.Count > 0;
        }

        private bool IsTradeApplyFrameBudgetExhausted(float frameStart, int processedInFrame, float maxWorkMs = -1f, int minimumProcessedBeforeYield = 0)
        {
            // Uses the shared stopwatch when it is running. Otherwise it measures from frameStart
            // with realtimeSinceStartup; for example, frameStart 10.000 and now 10.004 give 4 ms.
            var elapsedMs = tradeApplyWorkStopwatch.IsRunning
                ? (float)tradeApplyWorkStopwatch.Elapsed.TotalMilliseconds
                : (Time.realtimeSinceStartup - frameStart) * 1000f;
            // A positive maxWorkMs overrides the per-frame setting, so a caller can give one lane
            // its own time slice.
            var budgetMs = maxWorkMs > 0f ? maxWorkMs : maxTradeApplyWorkMsPerFrame;
            return TradeApplyScheduler.ShouldYieldToFrame(
                processedInFrame,
                elapsedMs,
                budgetMs,
                1,
                minimumProcessedBeforeYield);
        }

        /// <summary>
        /// Applies up to budget live trades this frame and stops earlier when the shared time
        /// budget is spent. processedInFrame is shared with the other lanes, so work done earlier
        /// in the frame shortens this one.
        /// </summary>
        private void ApplyTradesSmoothly(int budget, float frameStart, ref int processedInFrame)
        {

            var ingestPressure = trades.Count;
            // When nothing is queued or there is no budget, the live cursors are still
            // synchronized to the current UTC time.
            if (ingestPressure <= 0 || budget <= 0)
            {
                AdvanceLiveVisualCursor();
                return;
            }

            var appliedInFrame = 0;
            var processed = 0;
            // The limits are checked before TryDequeue, so a trade is never taken off the queue
            // and then left unapplied for lack of time.
            while (processed < budget &&
                   !IsTradeApplyFrameBudgetExhausted(frameStart, processedInFrame) &&
                   trades.TryDequeue(out var trade))
            {
                processed++;
                processedInFrame++;
                // Each trade is checked again against the current session and consumer state,
                // because the symbol's chart or generation may have changed while it waited.
                // Refused trades still count against both budgets.
                var decision = DecideLiveConsumerBackpressure(trade.Symbol, trade.Generation, 0, false);
                if (!decision.ShouldAccept)
                {
                    RecordConsumerBackpressure(trade.Symbol, decision);
                    continue;
                }

                // The symbol is put on the external feed and its timebase is prepared before the
                // visual index is worked out from the trade.
                simulator.EnsureExternalFeedForSymbol(trade.Symbol, "BYBIT");
                EnsureLiveTradeTimebase(trade);
                var preferredVisualIndex = GetLiveTradeVisualIndex(trade);
                var sourceLabel = "live";
                var command = MarketTradeApplyCommand.FromTrade(
                    trade,
                    preferredVisualIndex,
                    -1f,
                    sourceLabel,
                    false);
                var applied = ApplyExternalTradeWithCanonicalShadow(command, trade.Generation);
                // Only the main subscribed symbol updates the last live price, index and time. Any
                // other symbol moves its own external cursor to this trade's index instead.
                if (NormalizeSymbolQuery(trade.Symbol) == NormalizeSymbolQuery(subscribedSymbol))
                {
                    lastLiveTradePrice = trade.Price;
                    lastLiveTradeVisualIndex = preferredVisualIndex;
                    lastLiveTradeRealtime = Time.unscaledTime;
                }
                else
                {
                    simulator.SetExternalVisualCursorForSymbol(trade.Symbol, preferredVisualIndex);
                }

                if (applied)
                {
                    appliedInFrame++;
                    renderedTradesThisSecond++;
                }
            }

            // Cursors advance after the batch. Both telemetry records are tagged with the
            // subscribed symbol even when trades for other symbols were processed.
            AdvanceLiveVisualCursor();
            ChartPipelineIoTelemetry.Record(
                "Apply Scheduler / Backpressure",
                "input",
                subscribedSymbol,
                simulator != null ? simulator.GetChartSessionId(subscribedSymbol) : 0,
                ingestPressure,
                processed,
                processed,
                "live",
                "frame=" + Time.frameCount.ToString(CultureInfo.InvariantCulture),
                "budget=" + budget.ToString(CultureInfo.InvariantCulture) + " remaining=" + trades.Count.ToString(CultureInfo.InvariantCulture));
            ChartPipelineIoTelemetry.Record(
                "Apply Scheduler / Backpressure",
                "output",
                subscribedSymbol,
                simulator != null ? simulator.GetChartSessionId(subscribedSymbol) : 0,
                processed,
                processed,
                appliedInFrame,
                "live",
                "frame=" + Time.frameCount.ToString(CultureInfo.InvariantCulture),
                "pendingAtStart=" + ingestPressure.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Drains either the priority setup lane or the general repair lane, never both in one
        /// call, under the same count and time limits as the live lane, with an optional time
        /// budget of its own. The applied-per-frame figure is reset first, so it reads 0 for a
        /// frame in which this lane had nothing to do.
        /// </summary>
        private void ApplyRepairTrades(int budget, float frameStart, ref int processedInFrame, bool prioritySetupOnly, float maxWorkMs = -1f, int minimumProcessedBeforeYield = 0)
        {
            var queuedBeforeApply = prioritySetupOnly ? prioritySetupTrades.Count : repairTrades.Count;
            LastRepairTradesAppliedPerFrame = 0;
            if (queuedBeforeApply <= 0 || budget <= 0)
            {
                return;
            }

            var applied = 0;
            var processed = 0;
            var queueWaitSum = 0f;
            var applyStarted = Time.realtimeSinceStartup;
            Dictionary<string, RepairApplyFrameStats> requestStats = null;
            while (processed < budget &&
                   !IsTradeApplyFrameBudgetExhausted(frameStart, processedInFrame, maxWorkMs, minimumProcessedBeforeYield))
            {
                // setupQueued is declared in the first branch and reused in the second, so both
                // lanes produce the same record type.
                var dequeued = prioritySetupOnly
                    ? prioritySetupTrades.TryDequeue(out var setupQueued)
                    : repairTrades.TryDequeue(out setupQueued);
                if (!dequeued)
                {
                    break;
                }

                processed++;
                processedInFrame++;
                var request = setupQueued.Request;
                var trade = setupQueued.Trade;
                // Requests that are no longer valid are skipped without applying or caching, but
                // they still use up budget.
                if (!IsTickRepairRequestStillValid(request))
                {
                    continue;
                }

                var sourceLabel = setupQueued.ApplySource;
                // Repair trades are applied with a time 10 seconds before Time.time, as history
                // and inactive-chart trades are, while live trades pass -1.
                var command = MarketTradeApplyCommand.FromTrade(
                    trade,
                    GetTradeVisualIndex(trade, false),
                    Time.time - 10f,
                    sourceLabel,
                    false);
                var appliedTrade = ApplyExternalTradeWithCanonicalShadow(command, trade.Generation);
                // Only applied trades are cached and added to the queue wait. The wait is measured
                // from EnqueuedRealtime in milliseconds and clamped at 0.
                if (appliedTrade)
                {
                    dataCache?.RecordTrade(trade.Symbol, trade.TimeMs, trade.Price, trade.Size, trade.IsBuy, trade.TradeId);
                    queueWaitSum += Mathf.Max(0f, (Time.realtimeSinceStartup - setupQueued.EnqueuedRealtime) * 1000f);
                    applied++;
                }

                // Detect-setup requests go through the batch tracker, which counts every processed
                // trade, applied or not, and gives a terminal stat only when it reports the batch
                // ready to verify. Other requests add a stat only for applied trades.
                if (IsDetectSetupRepairRequest(request))
                {
                    var batchProgress = repairApplyBatchTracker.RecordProcessed(request, appliedTrade);
                    if (batchProgress.ShouldVerify)
                    {
                        RecordRepairTerminalFrameStat(ref requestStats, request, batchProgress);
                    }
                }
                else if (appliedTrade)
                {
                    RecordRepairApplyFrameStat(ref requestStats, request, trade.TimeMs);
                }
            }

            LastRepairTradesAppliedPerFrame = applied;
            if (processed > 0)
            {
                // Latency is the mean queue wait of applied trades: 3 trades that waited 2, 4 and
                // 6 ms give 4 ms. With nothing applied, it is 0.
                LastRepairApplyLatencyMs = applied > 0 ? queueWaitSum / applied : 0f;
                LastRepairApplyMs = (Time.realtimeSinceStartup - applyStarted) * 1000f;
                RestoredTradeCount += applied;
                ChartTelemetry.Log(
                    prioritySetupOnly ? "detect_setup_first_paint_apply" : "repair_pull_apply",
                    simulator != null ? simulator.CurrentSymbol : subscribedSymbol,
                    "applyMs=" + LastRepairApplyMs.ToString("0.##", CultureInfo.InvariantCulture) +
                    " latencyMs=" + LastRepairApplyLatencyMs.ToString("0.##", CultureInfo.InvariantCulture) +
                    " processed=" + processed.ToString(CultureInfo.InvariantCulture) +
                    " applied=" + applied.ToString(CultureInfo.InvariantCulture) +
                    " pending=" + (prioritySetupOnly ? prioritySetupTrades.Count : repairTrades.Count).ToString(CultureInfo.InvariantCulture) +
                    " lane=" + (prioritySetupOnly ? "setup" : "repair"));
                // Verifications are queued once, after the whole batch, one for each entry
                // collected in this call.
                EnqueueRepairPostApplyVerifications(requestStats);
            }

            ChartPipelineIoTelemetry.Record(
                "Apply Scheduler / Backpressure",
                "input",
                simulator != null ? simulator.CurrentSymbol : subscribedSymbol,
                simulator != null ? simulator.GetChartSessionId(simulator.CurrentSymbol) : 0,
                queuedBeforeApply,
                processed,
                processed,
                prioritySetupOnly ? "detect_setup_repair" : "repair",
                "frame=" + Time.frameCount.ToString(CultureInfo.InvariantCulture),
                "budget=" + budget.ToString(CultureInfo.InvariantCulture) + " remaining=" +
                (prioritySetupOnly ? prioritySetupTrades.Count : repairTrades.Count).ToString(CultureInfo.InvariantCulture));
            // When nothing was processed, LastRepairApplyMs still holds its value from an earlier
            // call.
            ChartPipelineIoTelemetry.Record(
                "Apply Scheduler / Backpressure",
                "output",
                simulator != null ? simulator.CurrentSymbol : subscribedSymbol,
                simulator != null ? simulator.GetChartSessionId(simulator.CurrentSymbol) : 0,
                processed,
                processed,
                applied,
                prioritySetupOnly ? "detect_setup_repair" : "repair",
                "frame=" + Time.frameCount.ToString(CultureInfo.InvariantCulture),
                "applyMs=" + LastRepairApplyMs.ToString("0.###", CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Closes the detect-setup source for this request using the tracker's expected and applied
        /// counts and the current UTC milliseconds. A ticket that does not need verification adds
        /// nothing. The dictionary is created on first use, and a later ticket with the same
        /// transaction key replaces the earlier one, so each key gives at most one verification per
        /// call.
        /// </summary>
        private void RecordRepairTerminalFrameStat(
            ref Dictionary<string, RepairApplyFrameStats> requestStats,
            TickRepairRequest request,
            RepairApplyBatchProgress progress)
        {
            var ticket = detectSetupTransactions.CompleteSource(
                request,
                DetectSetupSourceFor(request),
                progress.ExpectedVisibleTrades,
                progress.AppliedTrades,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            if (!ticket.ShouldVerify)
            {
                return;
            }

            requestStats ??= new Dictionary<string, RepairApplyFrameStats>(2, StringComparer.Ordinal);
            var key = ticket.TransactionKey;
            requestStats[key] = new RepairApplyFrameStats
            {
                Request = ticket.Request,
                AppliedTrades = ticket.AppliedTrades,
                ExpectedVisibleTrades = ticket.ExpectedVisibleTrades,
                DetectSetupTicket = ticket
            };
        }

        /// <summary>
        /// Only the exact, case-sensitive source detect_setup_snapshot maps to Payload. Any other
        /// source, null included, maps to Cache.
        /// </summary>
        private static DetectSetupTransactionSource DetectSetupSourceFor(TickRepairRequest request)
        {
            return string.Equals(request.Source, "detect_setup_snapshot", StringComparison.Ordinal)
                ? DetectSetupTransactionSource.Payload
                : DetectSetupTransactionSource.Cache;
        }

        /// <summary>
        /// Finishes a detect-setup source that had no batched trades, using the caller's counts.
        /// The ticket is queued for verification only when it asks for it.
        /// </summary>
        private void CompleteDetectSetupSourceWithoutBatch(
            TickRepairRequest request,
            DetectSetupTransactionSource source,
            int expectedVisibleTrades,
            int appliedTrades)
        {
            var ticket = detectSetupTransactions.CompleteSource(
                request,
                source,
                expectedVisibleTrades,
                appliedTrades,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            EnqueueDetectSetupVerification(ticket);
        }

        /// <summary>
        /// Tickets with ShouldVerify false are dropped. Others become a frame stat on the same
        /// queue that batched repair stats use, so both kinds reach verification the same way.
        /// </summary>
        private void EnqueueDetectSetupVerification(DetectSetupVerificationTicket ticket)
        {
            if (!ticket.ShouldVerify)
            {
                return;
            }

            repairPostApplyVerifications.Enqueue(new RepairApplyFrameStats
            {
                Request = ticket.Request,
                AppliedTrades = ticket.AppliedTrades,
                ExpectedVisibleTrades = ticket.ExpectedVisibleTrades,
                DetectSetupTicket = ticket
            });
        }

        /// <summary>
        /// Polls the transaction tracker with the current UTC milliseconds for a ticket whose
        /// deadline has passed, and queues it only if it needs verification.
        /// </summary>
        private void PumpExpiredDetectSetupTransaction()
        {
            EnqueueDetectSetupVerification(detectSetupTransactions.TryCreateDeadlineVerification(
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        }

        /// <summary>
        /// Maps a final transaction state to its telemetry stage name. Every state not listed here
        /// falls through to the nack stage, not only failures.
        /// </summary>
        private static string DetectSetupTerminalStage(DetectSetupTransactionState state)
        {
            switch (state)
            {
                case DetectSetupTransactionState.Ready:
                    return "detect_setup_visible_ack";
                case DetectSetupTransactionState.DegradedReady:
                    return "detect_setup_visible_degraded";
                case DetectSetupTransactionState.Cancelled:
                    return "detect_setup_cancelled";
                default:
                    return "detect_setup_visible_nack";
            }
        }

        private void EnqueueRepairPostApplyVerifications(Dictionary<string, RepairApplyFrameStats> requestStats)
        {
            // A null dictionary means no stat was collected in this call.
            if (requestStats == null)
            {
                return;
            }

            foreach (var stats in requestStats.Values)
            {
                repairPostApplyVerifications.Enqueue(stats);
            }
        }
        /// <summary>
        /// Synchronizes every trade-subscribed symbol's live cursor to one shared UTC millisecond
        /// reading. The main subscribed symbol is synchronized again afterwards, and its result
        /// becomes visualCursor even if the loop already covered it.
        /// </summary>
        private void AdvanceLiveVisualCursor()
        {
            var utcNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (var symbol in tradeSubscribedSymbols)
            {
                simulator.SynchronizeLiveCursor(symbol, utcNow);
            }

            if (!string.IsNullOrEmpty(subscribedSymbol))
            {
                visualCursor = simulator.SynchronizeLiveCursor(subscribedSymbol, utcNow);
            }
        }
        /// <summary>
        /// Applies progressive-history trades under the same count and shared time limits as the
        /// live lane.
        /// </summary>
        private void ApplyProgressiveHistoryTrades(int budget, float frameStart, ref int processedInFrame)
        {

            var ingestPressure = progressiveHistoryTrades.Count;
            // An empty queue still gives the history rebuild a chance to run, with no frame start
            // and nothing processed.
            if (ingestPressure <= 0)
            {
                TryRebuildProgressiveHistory(-1f, 0);
                return;
            }

            // When history is queued but the budget is zero, the method returns without trying a
            // rebuild.
            if (budget <= 0)
            {
                return;
            }

            var appliedInFrame = 0;
            var processed = 0;
            var historyApplyStarted = Time.realtimeSinceStartup;
            while (processed < budget &&
                   !IsTradeApplyFrameBudgetExhausted(frameStart, processedInFrame) &&
                   progressiveHistoryTrades.TryDequeue(out var trade))
            {
                processed++;
                processedInFrame++;
                // Trades whose chart session has changed since they were queued are discarded.
                if (!IsChartSessionStillValid(trade.Symbol, trade.ChartSessionId))
                {
                    continue;
                }

                var command = MarketTradeApplyCommand.FromTrade(
                    trade,
                    GetTradeVisualIndex(trade, false),
                    Time.time - 10f,
                    "progressive_history",
                    false);
                var applied = ApplyExternalTradeWithCanonicalShadow(command, trade.Generation);
                // Unlike the other lanes, history trades are cached whether or not the apply
                // succeeded.
                if (dataCache != null)
                {
                    dataCache.RecordTrade(trade.Symbol, trade.TimeMs, trade.Price, trade.Size, trade.IsBuy, trade.TradeId);
                }

                if (applied)
                {
                    appliedInFrame++;
                }
            }
            var historyApplyElapsedMs = (Time.realtimeSinceStartup - historyApplyStarted) * 1000f;
            ChartPipelineIoTelemetry.Record(
                "Progressive History Loader",
                "input",
                progressiveHistorySymbol,
                simulator != null ? simulator.GetChartSessionId(progressiveHistorySymbol) : 0,
                ingestPressure,
                processed,
                processed,
                "progressive_history",
                "frame=" + Time.frameCount.ToString(CultureInfo.InvariantCulture),
                "budget=" + budget.ToString(CultureInfo.InvariantCulture));
            ChartPipelineIoTelemetry.Record(
                "Progressive History Loader",
                "output",
                progressiveHistorySymbol,
                simulator != null ? simulator.GetChartSessionId(progressiveHistorySymbol) : 0,
                processed,
                processed,
                appliedInFrame,
                "progressive_history",
                "frame=" + Time.frameCount.ToString(CultureInfo.InvariantCulture),
                "applyMs=" + historyApplyElapsedMs.ToString("0.###", CultureInfo.InvariantCulture));
            // When nothing was applied, the rebuild is tried as if the frame were idle. Otherwise
            // the counters grow, a rebuild is marked pending, and the attempt gets the real frame
            // start and processed count, so it can see how much of the frame is already used.
            if (appliedInFrame <= 0)
            {
                TryRebuildProgressiveHistory(-1f, 0);
                return;
            }

            CachedTradeCount += appliedInFrame;
            RestoredTradeCount += appliedInFrame;
            progressiveHistoryRebuildPending = true;
            progressiveHistoryAppliedSinceRebuild += appliedInFrame;
            TryRebuildProgressiveHistory(frameStart, processedInFrame);
            // A log line is written only for a slow pass of 8 ms or more, or when the queue has
            // just run empty.
            if (historyApplyElapsedMs >= 8f || progressiveHistoryTrades.Count == 0)
            {
                ChartTelemetry.Log(
                    "history_pull_apply",
                    progressiveHistorySymbol,
                    "applyMs=" + historyApplyElapsedMs.ToString("0.##", CultureInfo.InvariantCulture) +
                    " applied=" + appliedInFrame.ToString(CultureInfo.InvariantCulture) +
                    " pending=" + progressiveHistoryTrades.Count.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Applies queued trades for charts other than the active one, under the same count and
        /// shared time limits.
        /// </summary>
        private void ApplyInactiveHotTrades(int budget, float frameStart, ref int processedInFrame)
        {

            var ingestPressure = inactiveHotTrades.Count;
            if (ingestPressure <= 0)
            {
                return;
            }

            // Nothing is applied until the visual anchor is positive, and trades stay queued in
            // the meantime.
            if (budget <= 0 || visualAnchorMs <= 0L)
            {
                return;
            }

            var appliedInFrame = 0;
            var processed = 0;
            while (processed < budget &&
                   !IsTradeApplyFrameBudgetExhausted(frameStart, processedInFrame) &&
                   inactiveHotTrades.TryDequeue(out var trade))
            {
                processed++;
                processedInFrame++;
                var normalized = NormalizeSymbolQuery(trade.Symbol);
                // Trades with an empty symbol, or for the symbol that is currently active, are
                // thrown away. This lane only serves the other charts.
                if (string.IsNullOrEmpty(normalized) || normalized == NormalizeSymbolQuery(simulator.CurrentSymbol))
                {
                    continue;
                }

                if (!IsChartSessionStillValid(normalized, trade.ChartSessionId))
                {
                    continue;
                }

                simulator.EnsureExternalFeedForSymbol(normalized, "BYBIT");
                var visualIndex = GetTradeVisualIndex(trade, false);
                // The command is built directly, using the normalized symbol and the trade's own
                // chart session id.
                var command = new MarketTradeApplyCommand(
                    normalized,
                    trade.Price,
                    trade.Size,
                    trade.IsBuy,
                    visualIndex,
                    Time.time - 10f,
                    false,
                    trade.TimeMs,
                    trade.TradeId,
                    trade.ChartSessionId,
                    "inactive_hot_sync");
                var applied = ApplyExternalTradeWithCanonicalShadow(command, trade.Generation);
                // Only applied trades are cached and counted.
                if (applied)
                {
                    dataCache?.RecordTrade(normalized, trade.TimeMs, trade.Price, trade.Size, trade.IsBuy, trade.TradeId);
                    appliedInFrame++;
                }
            }

            if (appliedInFrame > 0)
            {
                ChartTelemetry.Log(
                    "inactive_hot_sync_apply",
                    simulator.CurrentSymbol,
                    "applied=" + appliedInFrame.ToString(CultureInfo.InvariantCulture) +
                    " pending=" + inactiveHotTrades.Count.ToString(CultureInfo.InvariantCulture) +
                    " activeSymbol=" + NormalizeSymbolQuery(simulator.CurrentSymbol));
            }
            ChartPipelineIoTelemetry.Record(
                "Inactive Chart Sync",
                "input",
                simulator != null ? simulator.CurrentSymbol : subscribedSymbol,
                simulator != null ? simulator.GetChartSessionId(simulator.CurrentSymbol) : 0,
                ingestPressure,
                processed,
                processed,
                "inactive_hot_sync",
                "frame=" + Time.frameCount.ToString(CultureInfo.InvariantCulture),
                "budget=" + budget.ToString(CultureInfo.InvariantCulture) + " remaining=" + inactiveHotTrades.Count.ToString(CultureInfo.InvariantCulture));
            ChartPipelineIoTelemetry.Record(
                "Inactive Chart Sync",
                "output",
                simulator != null ? simulator.CurrentSymbol : subscribedSymbol,
                simulator != null ? simulator.GetChartSessionId(simulator.CurrentSymbol) : 0,
                processed,
                processed,
                appliedInFrame,
                "inactive_hot_sync",
                "frame=" + Time.frameCount.ToString(CultureInfo.InvariantCulture),
                "activeSymbol=" + NormalizeSymbolQuery(simulator != null ? simulator.CurrentSymbol : string.Empty));
        }
        /// <summary>
        /// Combines the normalized symbol, the detect name and the hit time into an int using the
        /// multiply-by-31 pattern. The unchecked block lets the value wrap on overflow.
        /// </summary>
        private static int BuildDetectTraceId(string symbol, string detectName, long hitTimeMs)
        {
            unchecked
            {
                var value = 17;
                value = value * 31 + NormalizeSymbolQuery(symbol).GetHashCode();
                value = value * 31 + (detectName ?? string.Empty).GetHashCode();
                // The hit time is converted to DateTime ticks first. A time of zero or less
                // contributes 0.
                var unixTicks = hitTimeMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(hitTimeMs).UtcDateTime.Ticks : 0L;
                value = value * 31 + unixTicks.GetHashCode();
                return value;
            }
        }
    }
}
