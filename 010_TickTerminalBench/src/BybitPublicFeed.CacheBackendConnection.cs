/*
 * Connects the chart to the local cache backend, keeps it supplied with trades, and finds gaps in
 * the charted data. A connect call starts a new feed generation and a chart session. The frame
 * callback checks both values, removes duplicate trades, and splits them into a history queue and
 * a live queue. Order-book and liquidation snapshots are polled over HTTP, one request at a time,
 * and each must pass a binary header check before it is applied. A throttled scan checks one
 * symbol per pass for render gaps and either rebuilds the ticks locally or queues a repair request
 * with a priority. Reference-harness entry points run the same frame and queue paths with a fixed
 * symbol and generation 1.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench
{
    public sealed partial class BybitPublicFeed : MonoBehaviour
    {
        /// <summary>
        /// Counts the trades rendered between the request's recheck bounds, using the simulator's
        /// time mapping at the canonical visual speed. Returns 0 when there is no simulator.
        /// </summary>
        private int CountVisibleDetectSetupRenderTrades(TickRepairRequest request)
        {
            if (simulator == null)
            {
                return 0;
            }
            return simulator.CountRenderTradesInMappedTimeRange(
                request.Symbol,
                request.RecheckStartMs,
                request.RecheckEndMs,
                CanonicalVisualSpeed,
                1.5f);
        }

        private MarketGapIntervalStatistics MeasureRenderGapStatistics(TickRepairRequest request)
        {
            if (simulator == null)
            {
                return default;
            }
            // Detect-setup repairs flag any render gap longer than 500 ms; all other requests
            // allow 1000 ms before a gap counts.
            long maxGapMs = IsDetectSetupRepairRequest(request)
                ? 500L
                : 1000L;
            return simulator.MeasureRenderGapStatisticsInMappedTimeRange(
                request.Symbol,
                request.RecheckStartMs,
                request.RecheckEndMs,
                CanonicalVisualSpeed,
                1.5f,
                maxGapMs);
        }

        /// <summary>
        /// Both bounds are inclusive, and the list is scanned in full, so it need not be sorted. A
        /// null list, a start of 0 or less, or an end before the start all give 0.
        /// </summary>
        private static int CountCachedTradesInRange(List<CachedMarketTrade> trades, long startMs, long endMs)
        {
            if (trades == null || startMs <= 0L || endMs < startMs)
            {
                return 0;
            }
            int count = 0;
            for (int i = 0; i < trades.Count; i++)
            {
                long t = trades[i].TimeMs;
                if (t >= startMs && t <= endMs)
                {
                    count += 1;
                }
            }
            return count;
        }

        /// <summary>
        /// Parses the whole JSON snapshot into a new 512-capacity list on every call, then counts
        /// with the same inclusive bounds and the same empty-input rules as the cached-trade count.
        /// </summary>
        private static int CountSnapshotTradesInRange(string json, long startMs, long endMs)
        {
            if (string.IsNullOrEmpty(json) || startMs <= 0L || endMs < startMs)
            {
                return 0;
            }
            List<BybitPublicTradeParser.Trade> parsed = new List<BybitPublicTradeParser.Trade>(512);
            BybitPublicTradeParser.ParseSnapshotTrades(json, parsed, false);
            int count = 0;
            for (int i = 0; i < parsed.Count; i++)
            {
                long t = parsed[i].TimeMs;
                if (t >= startMs && t <= endMs)
                {
                    count += 1;
                }
            }
            return count;
        }

        /// <summary>
        /// Runs at most once every 2 seconds of unscaled time and examines one symbol per run. A
        /// round-robin cursor moves through the simulator's symbol list, so with 5 symbols each
        /// symbol is checked about every 10 seconds.
        /// </summary>
        private void ScanBackgroundTickRepairCandidates()
        {
            if (simulator == null || !simulator.UseExternalFeed || simulator.SymbolCount <= 0 ||
                Time.unscaledTime < nextTickRepairBackgroundScanTime)
            {
                return;
            }

            nextTickRepairBackgroundScanTime = Time.unscaledTime + TickRepairBackgroundScanIntervalSeconds;
            int symbolCount = simulator.SymbolCount;
            int scanned = 0;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string normalizedActiveSymbol = NormalizeSymbolQuery(simulator.CurrentSymbol);
            while (scanned < TickRepairBackgroundScanSymbolsPerPass && symbolCount > 0)
            {
                int index = tickRepairBackgroundScanCursor % symbolCount;
                // The cursor is advanced before the symbol is checked, so a symbol that is skipped
                // below does not stall the rotation.
                tickRepairBackgroundScanCursor = (tickRepairBackgroundScanCursor + 1) % Math.Max(1, symbolCount);
                scanned += 1;
                string symbol = NormalizeSymbolQuery(simulator.GetSymbol(index));
                // A symbol with no visual timebase cannot map clock positions to exchange
                // milliseconds, so it is skipped.
                if (string.IsNullOrEmpty(symbol) ||
                    !simulator.TryGetSymbolVisualTimebase(symbol, out long anchorMs, out float anchorClock))
                {
                    continue;
                }

                bool isActive = symbol == normalizedActiveSymbol;
                // While the active chart is under apply pressure, inactive symbols are not
                // scanned. The current queue depths are logged so the deferral can be traced.
                if (!isActive && IsActiveChartApplyPressure())
                {
                    ChartTelemetry.Log(
                        "background_repair_deferred",
                        symbol,
                        "activeSymbol=" + normalizedActiveSymbol +
                        " liveQueue=" + trades.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        " historyQueue=" + progressiveHistoryTrades.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        " repairQueue=" + (prioritySetupTrades.Count + repairTrades.Count).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        " lastRepairApplyMs=" + LastRepairApplyMs.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                    continue;
                }

                float speed = Mathf.Max(1f, CanonicalVisualSpeed);
                // The active symbol uses the playback cursor. Other symbols project their clock
                // from the timebase. With anchorClock 100, speed 2 and 30 s since anchorMs,
                // nowClock is 100 + 30 × 2 = 160.
                float nowClock = isActive ? visualCursor : anchorClock + (now - anchorMs) / 1000f * speed;
                // The scan window covers 900 seconds of wall time in visual units. It ends one
                // second's worth of units before now, so at speed 2 it runs from nowClock − 1800
                // to nowClock − 2.
                float window = 900f * speed;
                float visualStart = nowClock - window;
                float visualEnd = nowClock - speed * 1f;
                if (visualEnd <= visualStart)
                {
                    continue;
                }

                // Fills backgroundGapScratch with the gaps found in a render snapshot built only
                // for this window, passing the speed and a threshold of 2.
                MarketGapAnalyzer.AnalyzeTickSnapshot(
                    simulator.BuildTickRenderSnapshotForSymbol(symbol, visualStart, visualEnd),
                    true,
                    visualStart,
                    visualEnd,
                    speed,
                    TickRepairBackgroundMinGapSeconds,
                    backgroundGapScratch);
                if (backgroundGapScratch.Count <= 0)
                {
                    continue;
                }

                // Only the last gap in the scratch list is handled in each pass.
                MarketGap gap = backgroundGapScratch[backgroundGapScratch.Count - 1];
                // Because speed is at least 1, this is always 2 × speed of visual padding on each
                // side of the gap.
                float context = Mathf.Max(speed, speed * 2f);
                float recheckVisualStart = gap.VisualStart - context;
                float recheckVisualEnd = gap.VisualEnd + context;
                // Converts visual positions back to exchange ms. With anchorMs A, anchorClock 100,
                // speed 2 and a recheck start at 140, the result is A + (40 / 2) × 1000 = A +
                // 20000.
                long recheckStart = anchorMs + (long)((recheckVisualStart - anchorClock) / speed * 1000f);
                long recheckEnd = anchorMs + (long)((recheckVisualEnd - anchorClock) / speed * 1000f);
                MarketGapRepairWindow repairWindow = MarketGapRepairPlanner.BuildWindow(gap, speed, recheckStart, recheckEnd, 1.5f);
                // The gap id is built from the symbol, the kind, the reason and both the visual
                // and time bounds. Every lifecycle log line for this gap shares it.
                string gapId = BuildGapId(symbol, gap.Kind, gap.Reason, gap.VisualStart, gap.VisualEnd, gap.TimeStartMs, gap.TimeEndMs);
                ChartTelemetry.LogGapRepairLifecycle("background_classified", symbol, gapId, string.Empty, gap.Kind,
                    gap.Reason, repairWindow.Source, repairWindow.StartMs, repairWindow.EndMs, 0, 0, 0, 0, string.Empty);
                // Every gap is logged as classified, even when its window turns out to be invalid
                // and nothing more is done.
                if (!repairWindow.IsValid)
                {
                    continue;
                }

                // Gaps that only need reprojection are handled by re-sorting and rebuilding this
                // symbol's ticks locally, with no fetch queued. The rebuild is still deferred for
                // inactive symbols under apply pressure.
                if (repairWindow.RequiresRenderReprojection)
                {
                    if (!isActive && IsActiveChartApplyPressure())
                    {
                        ChartTelemetry.LogGapRepairLifecycle("background_reproject_deferred", symbol, gapId,
                            string.Empty, gap.Kind, gap.Reason, repairWindow.Source, 0L, 0L, 0, 0, 0, 0,
                            "active chart apply pressure");
                        continue;
                    }
                    simulator.SortAndRebuildExternalTicksForSymbol(symbol);
                    ChartTelemetry.LogGapRepairLifecycle("background_render_reprojected", symbol, gapId,
                        string.Empty, gap.Kind, gap.Reason, repairWindow.Source, 0L, 0L, 0, 0, 0, 0, string.Empty);
                    continue;
                }

                // The active symbol gets 950 and the symbol that was active just before the last
                // switch gets 700. Any other symbol gets TickRepairInactivePriority.
                int priority = isActive
                    ? 950
                    : symbol == previousActiveRepairSymbol
                        ? TickRepairPreviousTabPriority
                        : TickRepairInactivePriority;
                string trigger = isActive ? "active-nearby-scan" : "inactive-gap-scan";
                string requestId = BuildRepairRequestId(symbol, repairWindow.StartMs, repairWindow.EndMs, trigger);
                // Only active-symbol requests carry the live feed generation; inactive requests
                // pass 0. The current chart session id is attached to every request.
                EnqueueTickRepair(symbol, isActive ? activeFeedGeneration : 0,
                    simulator.GetChartSessionId(symbol), repairWindow.StartMs, repairWindow.EndMs,
                    priority, trigger, isActive, gap.Kind, gap.Reason, gapId, requestId, 0L, 0L);
            }
        }

        /// <summary>
        /// Closes the main socket, the cache-backend client and the spot socket, in that order. The
        /// external feed is ended only if the simulator is using one, and then every status field
        /// is reset to its idle text.
        /// </summary>
        public void Disconnect()
        {
            DisconnectSocketOnly();
            DisconnectGoCacheV2Only();
            DisconnectSpotSocketOnly();
            if (simulator != null && simulator.UseExternalFeed)
            {
                simulator.EndExternalFeed();
            }
            SetLiveSocketStatus("OFF");
            RepairStatus = "IDLE";
            OpenPipelineInFlight = false;
            OpenPipelineStatus = "IDLE";
            SpotStatus = "SPOT OFF";
        }

        /// <summary>
        /// The goCacheV2Connecting flag rejects a second call that arrives while a connect is still
        /// pending. An empty symbol or a missing simulator also makes the call return at once.
        /// </summary>
        private async System.Threading.Tasks.Task ConnectGoCacheV2Async(string requestedSymbol, bool seedHistory)
        {
            string normalized = NormalizeSymbolQuery(requestedSymbol);
            if (string.IsNullOrEmpty(normalized) || simulator == null || goCacheV2Connecting)
            {
                return;
            }

            DisconnectGoCacheV2Only();
            goCacheV2Connecting = true;
            IsConnecting = true;
            // Each connect takes a new generation and makes it the active one. Status and frame
            // callbacks from earlier sessions compare against this value and stop early.
            int generation = ++feedGeneration;
            int sessionGeneration = generation;
            activeFeedGeneration = sessionGeneration;
            // The pending open profile is used by exactly one connect and then cleared.
            int openProfileId = pendingOpenProfileId;
            pendingOpenProfileId = 0;
            pendingLowLatencyOpen = false;
            activeOpenProfileId = openProfileId;

            bool hadCachedChart = simulator.HasCachedExternalData(normalized);
            string previousSymbol = NormalizeSymbolQuery(subscribedSymbol);
            bool symbolChanged = previousSymbol != normalized;
            subscribedSymbol = normalized;
            // On a symbol switch, the old symbol is kept for the 700 repair priority and the
            // duplicate-trade keys are cleared. Trades of the new symbol are never checked against
            // the old symbol's keys.
            if (symbolChanged)
            {
                previousActiveRepairSymbol = previousSymbol;
                ResetSeenTradeKeys();
            }
            // The feed is started, the queues are drained and playback is reset, all before the
            // socket opens. The hadCachedChart flag is passed into each of these resets.
            simulator.BeginExternalFeed("GOCACHE_V2");
            DrainQueues(hadCachedChart);
            ResetPlayback(hadCachedChart);
            PreparePriorityChartSurface(normalized, sessionGeneration, seedHistory);
            tradeSubscribedSymbols.Clear();
            tradeSubscribedSymbols.Add(normalized);
            goCacheV2Cts = new System.Threading.CancellationTokenSource();
            // The chart session id is read once here. Frames that arrive after the chart session
            // has changed fail the check in the frame handler.
            int socketChartSessionId = simulator.GetChartSessionId(normalized);
            goCacheV2Client = new GoCacheV2Client(
                frame => OnGoCacheV2Frame(frame, sessionGeneration, socketChartSessionId),
                status =>
                {
                    // Status from a session that is no longer active is ignored, so an old client
                    // closing cannot schedule a restart.
                    if (sessionGeneration != activeFeedGeneration)
                    {
                        return;
                    }
                    SetLiveSocketStatus(status);
                    // An error or closed status schedules a restart 2 seconds later with history
                    // seeding turned on.
                    if (status.StartsWith("GOCACHE V2 ERROR", StringComparison.OrdinalIgnoreCase) ||
                        status.StartsWith("GOCACHE V2 CLOSED", StringComparison.OrdinalIgnoreCase))
                    {
                        reconnectAtTime = Time.unscaledTime + 2f;
                        restartRequested = true;
                        restartRequestedSeedHistory = true;
                    }
                });
            goCacheV2Client.LegacyMainThreadReceive = BenchmarkLegacyReceive;
            // The client reports that the consumer can take no more data while more than the limit
            // of trades are queued (4096 live, 2048 history) or while the data cache reports write
            // pressure.
            goCacheV2Client.CanAcceptLive = () => trades.Count < 4096 &&
                (dataCache == null || !dataCache.HasWritePressure);
            goCacheV2Client.CanAcceptHistory = () => progressiveHistoryTrades.Count < 2048 &&
                (dataCache == null || !dataCache.HasWritePressure);
            try
            {
                ChartTelemetry.StageOpenProfile(openProfileId, "gocache_v2_connect_start", normalized);
                await goCacheV2Client.ConnectAsync(goCacheV2Url, normalized, goCacheV2Cts.Token);
                SetLiveSocketStatus("GOCACHE V2 LIVE " + normalized);
                ChartTelemetry.StageOpenProfile(openProfileId, "gocache_v2_connected", normalized);
                // Setting both poll times to 0 makes the first pumps fetch at once. Setting the
                // liquidation sequence to 0 makes the first poll start from the beginning.
                nextGoCacheV2OrderBookPollTime = 0f;
                nextGoCacheV2LiquidationPollTime = 0f;
                lastGoCacheV2LiquidationSeq = 0;

                // When there is no cached chart and history is being seeded, the open pipeline
                // stays open. It is finished in the frame handler once the last snapshot slice
                // arrives.
                if (!hadCachedChart && seedHistory)
                {
                    ChartTelemetry.StageOpenProfile(openProfileId, "gocache_v2_snapshot_wait", normalized);
                    return;
                }

                FinishOpenPipeline(normalized, "GOCACHE V2 LIVE");
                ChartTelemetry.FinishOpenProfile(
                    openProfileId,
                    normalized,
                    "gocache_v2_live",
                    "cached=" + hadCachedChart.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (OperationCanceledException)
            {
                SetLiveSocketStatus("GOCACHE V2 CANCELED");
            }
            catch (Exception ex)
            {
                SetLiveSocketStatus("GOCACHE V2 ERROR " + ex.GetType().Name);
                ChartTelemetry.Log("gocache_v2_connect_error", normalized, "error=" + ex.GetType().Name);
            }
            finally
            {
                // Both connecting flags are always cleared, whether the connect succeeded, was
                // canceled or failed.
                IsConnecting = false;
                goCacheV2Connecting = false;
            }
        }

        /// <summary>
        /// Connects the harness to the given simulator and cache, with a fixed symbol and
        /// generation 1. The symbol's timebase is anchored at anchorMs on visual clock 0.
        /// </summary>
        internal void ConfigureReferenceHarness(MarketSimulator market, MarketDataCache cache, long anchorMs)
        {
            simulator = market;
            dataCache = cache;
            activeFeedGeneration = 1;
            subscribedSymbol = "LSKUSDT";
            tradeSubscribedSymbols.Add(subscribedSymbol);
            SetSymbolTimebase(subscribedSymbol, anchorMs, 0f, true);
        }

        internal void AcceptReferenceFrame(GoCacheV2Frame frame)
        {
            // Uses generation 1 and the fixed symbol's current chart session, so the frame passes
            // the same session checks as a live frame.
            OnGoCacheV2Frame(frame, 1, simulator.GetChartSessionId("LSKUSDT"));
        }

        /// <summary>
        /// Count must be at least 1 and no more than the number of ticks, because the request spans
        /// from ticks[0] to ticks[count − 1]. Shift moves every tick time and both bounds by the
        /// same amount.
        /// </summary>
        internal void QueueReferenceSetup(IReadOnlyList<TrainingTick> ticks, int count, long shift = 0L)
        {
            int chartSessionId = simulator.GetChartSessionId("LSKUSDT");
            var request = new TickRepairRequest(
                "LSKUSDT", 1, chartSessionId,
                ticks[0].ExchangeMs + shift, ticks[count - 1].ExchangeMs + shift,
                1500,
                "detect_setup_snapshot", false, string.Empty, string.Empty, string.Empty, string.Empty, 0L, 0L);
            for (int i = 0; i < count; i++)
            {
                TrainingTick tick = ticks[i];
                // Every tick joins the priority setup queue under one shared detect-setup request
                // with priority 1500, stamped with the time it was queued.
                prioritySetupTrades.Enqueue(new QueuedRepairTrade(
                    request,
                    new MarketInboundTrade("LSKUSDT", tick.Price, tick.Size, tick.Buy,
                        tick.ExchangeMs + shift, 1, tick.Id, chartSessionId),
                    "detect_setup_snapshot", Time.realtimeSinceStartup));
            }
        }

        /// <summary>
        /// Restarts the apply stopwatch, then drains the queues in a fixed order. Live trades go
        /// first with a budget of 2000. Repair trades get 512 only when the live queue is empty and
        /// 0 otherwise. History trades get 96 last.
        /// </summary>
        internal void PumpReferenceConsumers()
        {
            int applied = 0;
            float now = Time.realtimeSinceStartup;
            tradeApplyWorkStopwatch.Restart();
            ApplyTradesSmoothly(2000, now, ref applied);
            ApplyRepairTrades(trades.Count == 0 ? 512 : 0,
                now, ref applied, true, -1f, 0);
            ApplyProgressiveHistoryTrades(96, now, ref applied);
        }

        private void OnGoCacheV2Frame(GoCacheV2Frame frame, int sessionGeneration, int chartSessionId)
        {
            // Frames are dropped when the symbol or generation is no longer subscribed, or when
            // the chart session has changed since the connect started.
            if (frame == null || simulator == null)
            {
                return;
            }
            string symbol = NormalizeSymbolQuery(frame.Symbol);
            if (!IsTradeFeedSession(symbol, sessionGeneration) || !IsChartSessionStillValid(symbol, chartSessionId))
            {
                return;
            }

            int enqueued = 0;
            TrainingRecorder.RememberLiveFrame(frame);
            for (int i = 0; i < frame.Trades.Count; i++)
            {
                GoCacheV2Trade trade = frame.Trades[i];
                // Trades with a time of 0 or less are skipped. Only trades whose key
                // RememberTradeKey accepts are cached and counted, so a trade repeated across
                // frames is taken in only once.
                if (trade.ExchangeTimeMs > 0L &&
                    RememberTradeKey(BuildTradeKey(symbol, trade.ExchangeTimeMs, trade.Price, trade.Size, trade.IsBuy, trade.TradeId)))
                {
                    // The trade is written to the cache and counted before the live backpressure
                    // check. A live trade that is then refused is still stored.
                    dataCache?.RecordTrade(symbol, trade.ExchangeTimeMs, trade.Price, trade.Size, trade.IsBuy, trade.TradeId);
                    CachedTradeCount += 1;
                    // Snapshot trades go to the history queue with no backpressure check. Only
                    // live frames pass through the consumer backpressure decision.
                    if (frame.Type == GoCacheV2FrameType.Snapshot)
                    {
                        progressiveHistoryTrades.Enqueue(new MarketInboundTrade(
                            symbol, trade.Price, trade.Size, trade.IsBuy, trade.ExchangeTimeMs,
                            activeFeedGeneration, trade.TradeId, chartSessionId));
                        enqueued += 1;
                    }
                    else
                    {
                        ChartConsumerBackpressureDecision liveDecision =
                            DecideLiveConsumerBackpressure(symbol, activeFeedGeneration, trades.Count, true);
                        if (!liveDecision.ShouldAccept)
                        {
                            RecordConsumerBackpressure(symbol, liveDecision, 1);
                            continue;
                        }

                        trades.Enqueue(new MarketInboundTrade(
                            symbol, trade.Price, trade.Size, trade.IsBuy, trade.ExchangeTimeMs,
                            activeFeedGeneration, trade.TradeId, chartSessionId));
                        receivedTradesThisSecond += 1;
                        enqueued += 1;
                    }
                }
            }

            // The enqueued value is passed for both counted fields. Trades lost to duplicate
            // filtering or backpressure show up as the difference from frame.Trades.Count.
            ChartPipelineIoTelemetry.Record(
                "Go Cache V2 Binary Ingress",
                "output",
                symbol,
                chartSessionId,
                frame.Trades.Count,
                enqueued,
                enqueued,
                "websocket-binary",
                "generation=" + activeFeedGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "frameType=" + frame.Type.ToString() + " queueDepth=" + trades.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // Only a final snapshot slice that contains trades completes the open pipeline started
            // by a connect that seeded history. An empty last slice leaves it open.
            if (frame.Type == GoCacheV2FrameType.Snapshot && frame.IsLastSlice && frame.Trades.Count > 0)
            {
                FinishOpenPipeline(symbol, "GOCACHE V2 SNAPSHOT");
                ChartTelemetry.FinishOpenProfile(activeOpenProfileId, symbol, "gocache_v2_snapshot",
                    "trades=" + frame.Trades.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        private void PumpGoCacheV2OrderBook()
        {
            // The in-flight flag allows only one order-book request at a time. A new poll can
            // start only after the previous one has finished and the interval has passed.
            if (!useGoCacheV2Backend || !IsGoCacheV2Connected || goCacheV2OrderBookInFlight || simulator == null)
            {
                return;
            }

            string symbol = NormalizeSymbolQuery(simulator.CurrentSymbol);
            if (string.IsNullOrEmpty(symbol) || !IsActiveFeedSession(symbol, activeFeedGeneration))
            {
                return;
            }

            if (Time.unscaledTime < nextGoCacheV2OrderBookPollTime)
            {
                return;
            }

            // The next poll time is set when the request starts, not when it ends, so the interval
            // runs from start to start. The task is not awaited.
            goCacheV2OrderBookInFlight = true;
            nextGoCacheV2OrderBookPollTime = Time.unscaledTime + GoCacheV2OrderBookPollIntervalSeconds;
            System.Threading.CancellationToken token = goCacheV2Cts != null ? goCacheV2Cts.Token : System.Threading.CancellationToken.None;
            _ = FetchGoCacheV2OrderBookAsync(symbol, activeFeedGeneration, token);
        }

        private async System.Threading.Tasks.Task FetchGoCacheV2OrderBookAsync(
            string symbol,
            int generation,
            System.Threading.CancellationToken token)
        {
            long requestMs = 0L;
            try
            {
                // With no URL configured, the request falls back to the local address on port
                // 4191. A trailing slash is removed before the path is appended.
                string baseUrl = string.IsNullOrWhiteSpace(goCacheV2Url) ? "http://127.0.0.1:4191" : goCacheV2Url.Trim().TrimEnd('/');
                string url = baseUrl + "/api/orderbook-bin?symbol=" + Uri.EscapeDataString(symbol) + "&depth=36";
                using (System.Threading.CancellationTokenSource timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // A linked source adds a 700 ms limit on top of the session token. Either one
                    // cancels the request.
                    timeout.CancelAfter(GoCacheV2OrderBookTimeoutMs);
                    System.Diagnostics.Stopwatch requestWatch = System.Diagnostics.Stopwatch.StartNew();
                    using (var response = await CachePriorityHttp.GetAsync(url, timeout.Token))
                    {
                        requestWatch.Stop();
                        requestMs = requestWatch.ElapsedMilliseconds;
                        // A 204 response returns without touching the current book, so the last
                        // applied book stays in place.
                        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                        {
                            return;
                        }
                        response.EnsureSuccessStatusCode();
                        var payload = await response.Content.ReadAsByteArrayAsync();
                        // The generation is checked again after the awaits, because the symbol or
                        // session may have changed while the request was running.
                        if (!IsActiveFeedSession(symbol, generation) || payload == null || payload.Length == 0)
                        {
                            return;
                        }
                        long ageMs;
                        if (!TryApplyGoCacheV2OrderBookSnapshot(symbol, generation, payload, out ageMs))
                        {
                            return;
                        }
                        if (ageMs > GoCacheV2OrderBookMaxAgeMs)
                        {
                            ChartTelemetry.Log(
                                "gocache_v2_orderbook_stale",
                                symbol,
                                "ageMs=" + ageMs.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                " requestMs=" + requestMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            return;
                        }
                        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        // Successful applies are logged at most once every 5 seconds.
                        if (nowMs - lastGoCacheV2OrderBookApplyMs >= 5000L)
                        {
                            lastGoCacheV2OrderBookApplyMs = nowMs;
                            ChartTelemetry.Log(
                                "gocache_v2_orderbook_apply",
                                symbol,
                                "ageMs=" + ageMs.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                " requestMs=" + requestMs.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                " bytes=" + payload.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                ChartTelemetry.Log(
                    "gocache_v2_orderbook_timeout",
                    symbol,
                    "requestMs=" + requestMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                ChartTelemetry.Log(
                    "gocache_v2_orderbook_failed",
                    symbol,
                    "error=" + ex.GetType().Name +
                    " requestMs=" + requestMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            finally
            {
                goCacheV2OrderBookInFlight = false;
            }
        }

        /// <summary>
        /// Accepts the payload only if it is at least 44 bytes, starts with the expected
        /// four-character tag and has version byte 1. The symbol length is a uint16 at offset 6,
        /// the snapshot ms an int64 at 8, and the bid and ask counts uint16 values at 40 and 42.
        /// Values are read in the machine's byte order, and bytes 5 and 16–39 are not read.
        /// </summary>
        private bool TryApplyGoCacheV2OrderBookSnapshot(string symbol, int generation, byte[] payload, out long ageMs)
        {
            ageMs = 0L;
            if (!IsActiveFeedSession(symbol, generation))
            {
                return false;
            }
            if (payload == null || payload.Length < 44 ||
                payload[0] != 'L' || payload[1] != 'O' || payload[2] != 'B' || payload[3] != '2' ||
                payload[4] != 1)
            {
                return false;
            }

            int symbolLength = BitConverter.ToUInt16(payload, 6);
            long snapshotMs = BitConverter.ToInt64(payload, 8);
            int bidCount = BitConverter.ToUInt16(payload, 40);
            int askCount = BitConverter.ToUInt16(payload, 42);
            int offset = 44;
            // The size is computed in long so a large count cannot overflow. With a 7-byte symbol
            // and 36 levels per side, 7 + 72 × 16 = 1159 bytes must follow the 44-byte header.
            long levelBytes = symbolLength + ((long)bidCount + askCount) * 16;
            if (symbolLength <= 0 || levelBytes > payload.Length - offset)
            {
                return false;
            }
            string payloadSymbol = NormalizeSymbolQuery(System.Text.Encoding.ASCII.GetString(payload, offset, symbolLength));
            if (payloadSymbol != NormalizeSymbolQuery(symbol))
            {
                return false;
            }
            offset += symbolLength;
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Age is measured only for a positive snapshot time that is not in the future.
            // Otherwise it stays 0, and the snapshot passes the 2500 ms staleness check.
            if (snapshotMs > 0L && nowMs >= snapshotMs)
            {
                ageMs = nowMs - snapshotMs;
            }
            if (ageMs > GoCacheV2OrderBookMaxAgeMs)
            {
                return false;
            }

            // Both sides are cleared and rebuilt while bookLock is held, so readers that take the
            // same lock never see bids and asks from different snapshots.
            lock (bookLock)
            {
                bids.Clear();
                asks.Clear();
                offset = ApplyGoCacheV2BinaryBookSide(payload, offset, bidCount, bids);
                offset = ApplyGoCacheV2BinaryBookSide(payload, offset, askCount, asks);
            }

            if (bids.Count <= 0 || asks.Count <= 0)
            {
                return false;
            }
            // The generation is queued on bookDirty to signal that a new book is ready, and only
            // when both sides contain at least one level.
            bookDirty.Enqueue(generation);
            return true;
        }

        /// <summary>
        /// Each level is two doubles, price then size, 16 bytes in all, narrowed to float. Levels
        /// with a price or size of 0 or less are skipped, but the offset still moves past them.
        /// Prices that become equal after narrowing overwrite each other, and the later level wins.
        /// </summary>
        private static int ApplyGoCacheV2BinaryBookSide(byte[] payload, int offset, int count, SortedDictionary<float, float> side)
        {
            for (int i = 0; i < count; i++)
            {
                float price = (float)BitConverter.ToDouble(payload, offset);
                float size = (float)BitConverter.ToDouble(payload, offset + 8);
                offset += 16;
                if (price > 0.0f && size > 0.0f)
                {
                    side[price] = size;
                }
            }
            return offset;
        }

        private void PumpGoCacheV2Liquidations()
        {
            // Uses the same single in-flight request and start-to-start scheduling as the
            // order-book pump, with a fixed half-second interval.
            if (!useGoCacheV2Backend || !IsGoCacheV2Connected || goCacheV2LiquidationInFlight || simulator == null)
            {
                return;
            }

            string symbol = NormalizeSymbolQuery(simulator.CurrentSymbol);
            if (string.IsNullOrEmpty(symbol) || !IsActiveFeedSession(symbol, activeFeedGeneration))
            {
                return;
            }

            if (Time.unscaledTime < nextGoCacheV2LiquidationPollTime)
            {
                return;
            }

            goCacheV2LiquidationInFlight = true;
            nextGoCacheV2LiquidationPollTime = Time.unscaledTime + GoCacheV2LiquidationPollIntervalSeconds;
            System.Threading.CancellationToken token = goCacheV2Cts != null ? goCacheV2Cts.Token : System.Threading.CancellationToken.None;
            _ = FetchGoCacheV2LiquidationsAsync(symbol, activeFeedGeneration, token);
        }

        private async System.Threading.Tasks.Task FetchGoCacheV2LiquidationsAsync(
            string symbol,
            int generation,
            System.Threading.CancellationToken token)
        {
            long requestMs = 0L;
            try
            {
                string baseUrl = string.IsNullOrWhiteSpace(goCacheV2Url) ? "http://127.0.0.1:4191" : goCacheV2Url.Trim().TrimEnd('/');
                // The sinceSeq parameter sends the highest sequence applied so far, so each poll
                // asks only for newer events, up to the per-poll limit.
                string url = baseUrl +
                    "/api/liquidations-bin?symbol=" + Uri.EscapeDataString(symbol) +
                    "&sinceSeq=" + lastGoCacheV2LiquidationSeq.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    "&limit=" + GoCacheV2LiquidationMaxEventsPerPoll.ToString(System.Globalization.CultureInfo.InvariantCulture);
                using (System.Threading.CancellationTokenSource timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    timeout.CancelAfter(GoCacheV2LiquidationTimeoutMs);
                    System.Diagnostics.Stopwatch requestWatch = System.Diagnostics.Stopwatch.StartNew();
                    using (var response = await CachePriorityHttp.GetAsync(url, timeout.Token))
                    {
                        requestWatch.Stop();
                        requestMs = requestWatch.ElapsedMilliseconds;
                        // Unlike the order-book fetch, a 204 gets no special case here. It passes
                        // the status check and then returns because the body is empty.
                        response.EnsureSuccessStatusCode();
                        var payload = await response.Content.ReadAsByteArrayAsync();
                        if (!IsActiveFeedSession(symbol, generation) || payload == null || payload.Length == 0)
                        {
                            return;
                        }

                        int queued = QueueGoCacheV2Liquidations(symbol, generation, payload);
                        if (queued > 0)
                        {
                            ChartTelemetry.Log(
                                "gocache_v2_liquidations_apply",
                                symbol,
                                "queued=" + queued.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                " lastSeq=" + lastGoCacheV2LiquidationSeq.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                " requestMs=" + requestMs.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                " bytes=" + payload.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                ChartTelemetry.Log(
                    "gocache_v2_liquidations_timeout",
                    symbol,
                    "requestMs=" + requestMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                ChartTelemetry.Log(
                    "gocache_v2_liquidations_failed",
                    symbol,
                    "error=" + ex.GetType().Name +
                    " requestMs=" + requestMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            finally
            {
                goCacheV2LiquidationInFlight = false;
            }
        }

        /// <summary>
        /// Needs a 12-byte header: a four-character tag, version byte 1 at offset 4, the symbol
        /// length as a uint16 at 6 and the event count as a uint16 at 8. Each event is 33 bytes: a
        /// uint64 sequence, an int64 exchange ms, a double price, a double size and one side byte.
        /// </summary>
        private int QueueGoCacheV2Liquidations(string symbol, int generation, byte[] payload)
        {
            if (!IsActiveFeedSession(symbol, generation) || payload == null || payload.Length < 12 ||
                payload[0] != 'L' || payload[1] != 'Q' || payload[2] != 'D' || payload[3] != '2' ||
                payload[4] != 1)
            {
                return 0;
            }

            int symbolLength = BitConverter.ToUInt16(payload, 6);
            int eventCount = BitConverter.ToUInt16(payload, 8);
            int offset = 12;
            // With a 7-byte symbol and 10 events, 7 + 10 × 33 = 337 bytes must follow the header.
            long levelBytes = symbolLength + (long)eventCount * 33;
            if (symbolLength <= 0 || levelBytes > payload.Length - offset)
            {
                return 0;
            }
            string payloadSymbol = NormalizeSymbolQuery(System.Text.Encoding.ASCII.GetString(payload, offset, symbolLength));
            if (payloadSymbol != NormalizeSymbolQuery(symbol))
            {
                return 0;
            }
            offset += symbolLength;

            int queued = 0;
            for (int i = 0; i < eventCount; i++)
            {
                ulong seq = BitConverter.ToUInt64(payload, offset);
                long exchangeMs = BitConverter.ToInt64(payload, offset + 8);
                float price = (float)BitConverter.ToDouble(payload, offset + 16);
                float size = (float)BitConverter.ToDouble(payload, offset + 24);
                byte sideCode = payload[offset + 32];
                offset += 33;
                // Events at or below the last applied sequence, and events with a price or size of
                // 0 or less, are skipped. The cursor then only moves forward, so events repeated
                // across polls are queued once.
                if (seq <= lastGoCacheV2LiquidationSeq || price <= 0.0f || size <= 0.0f)
                {
                    continue;
                }

                lastGoCacheV2LiquidationSeq = seq;
                // Only the ASCII side code 'B' counts as a buy. Any other byte is taken as a sell.
                liquidations.Enqueue(new LiveLiquidation(symbol, price, size, sideCode == (byte)'B', exchangeMs, generation));
                queued += 1;
            }
            return queued;
        }

        /// <summary>
        /// Reads into a 64 KiB buffer and appends each decoded piece of text to the message
        /// builder. A message is parsed only when a frame marks its end, and the builder is emptied
        /// after each parse.
        /// </summary>
        private async System.Threading.Tasks.Task ReceiveLoopAsync(int generation, System.Threading.CancellationToken token)
        {
            byte[] buffer = new byte[64 * 1024];
            System.Text.StringBuilder message = new System.Text.StringBuilder(64 * 1024);
            try
            {
                while (!token.IsCancellationRequested &&
                       socket != null &&
                       socket.State == System.Net.WebSockets.WebSocketState.Open)
                {
                    System.Net.WebSockets.WebSocketReceiveResult result = await socket.ReceiveAsync(
                        new ArraySegment<byte>(buffer),
                        token);
                    // A close frame marks a cache gap at the current time and schedules a
                    // reconnect in 2 seconds. Restart is not told to seed history here.
                    if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                    {
                        SetLiveSocketStatus("CLOSED");
                        dataCache?.MarkGap(subscribedSymbol, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                        reconnectAtTime = Time.unscaledTime + 2f;
                        restartRequested = true;
                        break;
                    }

                    message.Append(System.Text.Encoding.UTF8.GetString(buffer, 0, result.Count));
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }

                    ParseMessage(message.ToString(), generation);
                    message.Length = 0;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other receive error also marks a gap and schedules a reconnect in 2 seconds.
                SetLiveSocketStatus("ERROR " + ex.GetType().Name);
                dataCache?.MarkGap(subscribedSymbol, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                reconnectAtTime = Time.unscaledTime + 2f;
                restartRequested = true;
            }
        }

        /// <summary>
        /// Sends a ping message every 20 seconds while the socket stays open. Any exception,
        /// including a failed send, ends the loop without a report.
        /// </summary>
        private async System.Threading.Tasks.Task PingLoopAsync(System.Threading.CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested &&
                       socket != null &&
                       socket.State == System.Net.WebSockets.WebSocketState.Open)
                {
                    await System.Threading.Tasks.Task.Delay(20000, token);
                    await SendAsync(socket, "{\"op\":\"ping\"}", token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }

        private async System.Threading.Tasks.Task SendAsync(string payload, System.Threading.CancellationToken token)
        {
            // Only one send runs at a time. If the wait is canceled, it throws before the try
            // block, so the semaphore is released only after it was actually acquired.
            await socketSendLock.WaitAsync(token);
            try
            {
                await SendAsync(socket, payload, token);
            }
            finally
            {
                socketSendLock.Release();
            }
        }
    }
}
