/*
 * Restores a chart symbol's recent trades on open by trying sources in a fixed order and returning
 * at the first that succeeds: local signal setup trades queued for replay, a low-latency hot
 * snapshot, a fast open-setup request to the market cache service, the hot snapshot again, then
 * the basic cache restore, and otherwise returning with history still pending.
 * SeedRecentTradesAsync wraps the core in an in-flight marker that
 * IsInitialHistorySeedActiveForCurrentSymbol reads. Every path that returns control records
 * open-profile telemetry, finishes the open pipeline and leads to StartProgressiveHistoryLoad,
 * which refuses duplicate background loads for the same symbol, generation and chart session.
 * Network attempts share a deadline measured from the seed start, and results are dropped once
 * IsActiveFeedSession reports the symbol or generation is no longer current.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TickTerminalBench
{
    public sealed partial class BybitPublicFeed : MonoBehaviour
    {
        /// <summary>
        /// Queues a symbol's locally held signal setup trades for replay and returns how many were
        /// queued. It returns 0 when there is no seed hit, no stored payload, or the same detect
        /// window was already queued for the current chart session.
        /// </summary>
        private int ApplyPrioritySignalSeed(string symbol, int generation, float spawnCompleteTime, CancellationToken token)
        {
            // Without a seed hit nothing is touched, not even the queued-session map.
            if (!TryGetPrioritySignalSeed(symbol, out SignalDetectHit seedHit)) return 0;

            var normalizedSymbol = NormalizeSymbolQuery(symbol);
            SignalSetupPayload payload;
            // The payload lookup and the queued-session check below take the same
            // prioritySignalSeedLock.
            lock (prioritySignalSeedLock)
            {
                if (!prioritySignalPayloads.TryGetValue(normalizedSymbol, out payload) || payload == null)
                {
                    ChartTelemetry.Log("feed_priority_signal_payload_missing", normalizedSymbol, "reason=no_real_trade_payload detect=" + SafeTelemetry(seedHit.DetectName));
                    return 0;
                }
            }

            int chartSessionId = simulator.GetChartSessionId(normalizedSymbol);
            // For detect id "D1" and chart session 7 the key is "D1|session|7". Reopening within
            // session 7 finds the same key and returns 0. A new chart session gives a new key, so
            // the same payload is queued again.
            var queuedSessionKey = payload.Window.DetectId + "|session|" + chartSessionId.ToString(CultureInfo.InvariantCulture);
            lock (prioritySignalSeedLock)
            {
                if (queuedPrioritySignalPayloadSessions.TryGetValue(normalizedSymbol, out string priorQueuedSessionKey) && priorQueuedSessionKey == queuedSessionKey)
                {
                    return 0;
                }
                // The key is stored before any trade is queued, so a repeat call returns 0 even if
                // the loop below was cancelled part way through.
                queuedPrioritySignalPayloadSessions[normalizedSymbol] = queuedSessionKey;
            }

            // The request covers the payload window's SampleStartMs to SampleEndMs, carries the
            // detect name and id, and is tagged as a detect setup snapshot that later stages can
            // match on.
            var seedRequest = new TickRepairRequest(
                normalizedSymbol,
                generation,
                chartSessionId,
                payload.Window.SampleStartMs,
                payload.Window.SampleEndMs,
                1500,
                "detect_setup_snapshot",
                false,
                "DETECT_SETUP",
                seedHit.DetectName,
                payload.Window.DetectId,
                payload.Window.DetectId + "|payload",
                payload.Window.SampleStartMs,
                payload.Window.SampleEndMs);
            // Opens a detect-setup transaction for this request, stamped with the current UTC time
            // in milliseconds and told whether the payload holds any trades.
            detectSetupTransactions.Begin(
                seedRequest,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                DetectSetupTransactionDeadlineMs,
                payload.Trades.Count > 0,
                true);
            int queued = 0;
            // Cancellation stops the loop early, so queued can be smaller than Trades.Count. Both
            // counts go to Register below.
            for (int i = 0; i < payload.Trades.Count && !token.IsCancellationRequested; i++)
            {
                var trade = payload.Trades[i];
                var inbound = new MarketInboundTrade(
                    normalizedSymbol,
                    trade.Price,
                    trade.Size,
                    trade.IsBuy,
                    trade.TimeMs,
                    generation,
                    trade.TradeId,
                    chartSessionId);
                // Trades are not applied here. Each is enqueued on prioritySetupTrades with its
                // request and a realtime stamp, to be drained later.
                prioritySetupTrades.Enqueue(new QueuedRepairTrade(
                    seedRequest,
                    inbound,
                    "detect_setup_snapshot",
                    Time.realtimeSinceStartup));
                queued++;
            }
            // Registers the batch with the number actually queued and the payload's full trade
            // count.
            repairApplyBatchTracker.Register(seedRequest, queued, payload.Trades.Count);

            ChartTelemetry.Log("detect_setup_payload_queued", normalizedSymbol,
                "detectId=" + SafeTelemetry(payload.Window.DetectId)
                + " chartSessionId=" + chartSessionId.ToString(CultureInfo.InvariantCulture)
                + " trades=" + payload.Trades.Count.ToString(CultureInfo.InvariantCulture)
                + " queued=" + queued.ToString(CultureInfo.InvariantCulture)
                + " ready=" + payload.IsReady.ToString(CultureInfo.InvariantCulture)
                + " reason=" + SafeTelemetry(payload.ReadinessReason));
            // The return value is the queued count, which is 0 for an empty payload even after the
            // transaction and batch were registered.
            return queued;
        }
        /// <summary>
        /// Awaits a seed task started elsewhere so its failure is observed and logged instead of
        /// lost. On success or failure it restores the LIVE status, but only if the session is
        /// still current and the socket is connected. Cancellation is swallowed silently.
        /// </summary>
        private async Task ObserveHistorySeedAsync(Task seedTask, string symbol, int generation)
        {
            try
            {
                await seedTask;
                if (IsActiveFeedSession(symbol, generation) && IsConnected)
                    SetLiveSocketStatus("LIVE " + symbol);
            }
            catch (OperationCanceledException)
            {
                // Symbol switch / quit is expected.
            }
            catch (Exception ex)
            {
                // Only the exception type name goes to telemetry, not the message.
                ChartTelemetry.Log("feed_seed_background_error", symbol, "generation=" + generation.ToString(CultureInfo.InvariantCulture) + " error=" + ex.GetType().Name);
                if (IsActiveFeedSession(symbol, generation) && IsConnected)
                    SetLiveSocketStatus("LIVE " + symbol);
            }
        }

        /// <summary>
        /// Records one symbol at a time. A later start for another symbol overwrites the previous
        /// one.
        /// </summary>
        private void MarkInitialHistorySeedStart(string symbol)
        {
            initialHistorySeedSymbol = NormalizeSymbolQuery(symbol);
            initialHistorySeedInFlight = true;
            ChartTelemetry.Log("initial_history_seed_lock_start", initialHistorySeedSymbol);
        }

        private void MarkInitialHistorySeedDone(string symbol)
        {
            string normalized = NormalizeSymbolQuery(symbol);
            // The flag is cleared only when the finishing symbol matches the recorded one. A seed
            // for an old symbol that ends late therefore leaves alone a flag set by a newer seed
            // for a different symbol.
            if (initialHistorySeedInFlight && initialHistorySeedSymbol == normalized)
            {
                initialHistorySeedInFlight = false;
                initialHistorySeedSymbol = string.Empty;
                ChartTelemetry.Log("initial_history_seed_lock_done", normalized);
            }
        }

        /// <summary>
        /// True only while a seed is in flight and the chart's current symbol is non-empty and
        /// equals both the subscribed symbol and the seeding symbol. If "ETHUSDT" is being seeded
        /// while the chart already shows another symbol, the result is false.
        /// </summary>
        private bool IsInitialHistorySeedActiveForCurrentSymbol()
        {
            string current = simulator != null ? NormalizeSymbolQuery(simulator.CurrentSymbol) : string.Empty;
            string active = NormalizeSymbolQuery(subscribedSymbol);
            return initialHistorySeedInFlight &&
                   !string.IsNullOrEmpty(current) &&
                   current == active &&
                   current == initialHistorySeedSymbol;
        }
        /// <summary>
        /// The finally block clears the in-flight marker whether the core completes, throws or is
        /// cancelled.
        /// </summary>
        private async Task SeedRecentTradesAsync(string symbol, int generation, CancellationToken token, bool prepareSurface = true, int openProfileId = 0, bool lowLatencyOpen = false)
        {
            var seedStart = Time.realtimeSinceStartup;
            MarkInitialHistorySeedStart(symbol);
            try
            {
                await SeedRecentTradesCoreAsync(symbol, generation, token, prepareSurface, openProfileId, seedStart, lowLatencyOpen);
            }
            finally
            {
                MarkInitialHistorySeedDone(symbol);
            }
        }


        /// <summary>
        /// Runs the restore cascade. Each branch sets the visual cursor to the present, updates
        /// status and telemetry, and returns, so later sources are tried only when earlier ones
        /// fail.
        /// </summary>
        private async Task SeedRecentTradesCoreAsync(string symbol, int generation, CancellationToken token, bool prepareSurface, int openProfileId, float seedStart, bool lowLatencyOpen)
        {
            BeginOpenPipeline(symbol, "SEED");
            ChartTelemetry.Log("feed_seed_start", symbol, "openId=" + openProfileId.ToString(CultureInfo.InvariantCulture) + " generation=" + generation.ToString(CultureInfo.InvariantCulture));
            ChartTelemetry.StageOpenProfile(openProfileId, "history_seed_start", symbol, "generation=" + generation.ToString(CultureInfo.InvariantCulture));
            // Status is written only while disconnected, so a live socket status is never replaced
            // by the history label.
            if (!IsConnected) Status = "HISTORY " + symbol;
            var now = DateTimeOffset.UtcNow;
            long nowMs = now.ToUnixTimeMilliseconds();
            bool hasCachedExternalWindow;

            if (prepareSurface)
            {
                ChartTelemetry.StageOpenProfile(openProfileId, "prepare_surface_start", symbol);
                // The history window starts six hours back: 6 hours of ticks divided by ticks per
                // millisecond is 21,600,000 ms before nowMs.
                historyStartMs = nowMs - TimeSpan.FromHours(TickCacheHours).Ticks / TimeSpan.TicksPerMillisecond;
                visualAnchorMs = nowMs;
                // With a cached external window the existing visual cursor is kept. Without one
                // the cursor starts at 0 and the symbol's history and seen-trade keys are cleared,
                // so the restore starts from empty.
                hasCachedExternalWindow = simulator.HasCachedExternalData(symbol);
                visualAnchorCursor = hasCachedExternalWindow ? simulator.GetExternalVisualCursorForSymbol(symbol) : 0f;
                if (!hasCachedExternalWindow)
                {
                    simulator.ClearExternalHistoryForSymbol(symbol);
                    ResetSeenTradeKeysForSymbol(symbol);
                }
                // The last argument is true only when the history was just cleared.
                SetSymbolTimebase(symbol, visualAnchorMs, visualAnchorCursor, !hasCachedExternalWindow);
                // Apply local Detect setup data before any network repair.
                // This restores a small real signal window immediately, so
                // marker table -> symbol switch does not wait on cache snapshots.
                ApplyPrioritySignalSeed(symbol, generation, Time.time - 10f, token);
                // The local setup trades are queued before any repair request or network fetch.
                RequestPrioritySignalSetupRepair(symbol, generation, true);
                ChartTelemetry.StageOpenProfile(openProfileId, "prepare_surface_done", symbol);
            }
            else if (visualAnchorMs <= 0L)
            {
                // Without surface preparation the anchor is set only when none exists yet, using
                // the same six-hour window and a zero cursor, and no history is cleared.
                historyStartMs = nowMs - TimeSpan.FromHours(TickCacheHours).Ticks / TimeSpan.TicksPerMillisecond;
                visualAnchorMs = nowMs;
                visualAnchorCursor = 0f;
                SetSymbolTimebase(symbol, visualAnchorMs, visualAnchorCursor, false);
            }

            // This value is passed through unchanged to each apply method below.
            float spawnCompleteTime = Time.time - 10f;


            // On first open, first priority is *any* page worth of
            // prepared data, then immediately hand control back to live. No open
            // path waits for the heavy progressive chart rebuild.
            if (lowLatencyOpen && TryApplyPrefetchedHotSnapshot(symbol, generation, spawnCompleteTime, token, openProfileId))
            {
                // Moves the cursor to the visual index for nowMs and stores it on the simulator,
                // so the chart opens at the present.
                visualCursor = VisualIndexFromTime(symbol, nowMs);
                simulator.SetExternalVisualCursorForSymbol(symbol, visualCursor);
                if (!IsConnected) Status = "HOT CACHE " + symbol;
                ChartTelemetry.Log("feed_seed_hot_prefetch_done", symbol, "elapsedMs=" + ChartTelemetry.Ms(seedStart) + " restored=" + RestoredTradeCount.ToString(CultureInfo.InvariantCulture));
                FinishOpenPipeline(symbol, "HOT READY");
                ChartTelemetry.FinishOpenProfile(openProfileId, symbol, "hot_prefetch_low_latency_first", "elapsedMs=" + ChartTelemetry.Ms(seedStart) + " restored=" + RestoredTradeCount.ToString(CultureInfo.InvariantCulture));

                // Progressive history starts only after the open is reported finished, so the open
                // never waits for it.
                StartProgressiveHistoryLoad(symbol, generation, nowMs, token, openProfileId);
                return;
            }

            // Urgent/fast temporal snapshot before basic/progressive.
            if (await TrySeedFromMarketCacheServiceFastOpenAsync(symbol, generation, nowMs, spawnCompleteTime, token, openProfileId, seedStart, lowLatencyOpen))
            {
                // No StartProgressiveHistoryLoad call is needed here, because the fast-open method
                // already started it before returning true.
                visualCursor = VisualIndexFromTime(symbol, nowMs);
                simulator.SetExternalVisualCursorForSymbol(symbol, visualCursor);
                if (!IsConnected) Status = "FAST CACHE " + symbol;
                ChartTelemetry.Log("feed_seed_fast_open_done", symbol, "elapsedMs=" + ChartTelemetry.Ms(seedStart) + " restored=" + RestoredTradeCount.ToString(CultureInfo.InvariantCulture));
                FinishOpenPipeline(symbol, "FAST READY");
                ChartTelemetry.FinishOpenProfile(openProfileId, symbol, "fast_open", "elapsedMs=" + ChartTelemetry.Ms(seedStart) + " restored=" + RestoredTradeCount.ToString(CultureInfo.InvariantCulture));
                return;
            }

            // If this symbol has already been opened in this terminal session,
            // restore from prefetch/session memory before touching the cache service.
            // This is the low-latency path for list switching.
            if (TryApplyPrefetchedHotSnapshot(symbol, generation, spawnCompleteTime, token, openProfileId))
            {
                // For ordinary opens this is the first hot-snapshot check. For low-latency opens
                // it repeats the earlier check after the fast-open request failed.
                visualCursor = VisualIndexFromTime(symbol, nowMs);
                simulator.SetExternalVisualCursorForSymbol(symbol, visualCursor);
                if (!IsConnected) Status = "HOT CACHE " + symbol;
                ChartTelemetry.Log("feed_seed_hot_prefetch_done", symbol, "elapsedMs=" + ChartTelemetry.Ms(seedStart) + " restored=" + RestoredTradeCount.ToString(CultureInfo.InvariantCulture));
                FinishOpenPipeline(symbol, "HOT READY");
                ChartTelemetry.FinishOpenProfile(openProfileId, symbol, "hot_prefetch", "elapsedMs=" + ChartTelemetry.Ms(seedStart) + " restored=" + RestoredTradeCount.ToString(CultureInfo.InvariantCulture));
                StartProgressiveHistoryLoad(symbol, generation, nowMs, token, openProfileId);
                return;
            }

            // A deadline applies: if the first basic cache attempt has
            // consumed its low-latency budget, skip the blocking cache restore
            // and let repair continue in the background.
            bool cacheServiceApplied = !IsLowLatencyOpenDeadlineExpired(seedStart, lowLatencyOpen) &&
                                      await TrySeedFromMarketCacheServiceAsync(symbol, generation, nowMs, spawnCompleteTime, token, openProfileId, seedStart, lowLatencyOpen);
            // False either because the low-latency deadline had already passed, in which case the
            // request is never sent, or because the basic restore did not apply.
            if (cacheServiceApplied)
            {
                visualCursor = VisualIndexFromTime(symbol, nowMs);
                simulator.SetExternalVisualCursorForSymbol(symbol, visualCursor);
                if (!IsConnected) Status = "CACHE SERVICE " + symbol;
                ChartTelemetry.Log("feed_seed_cache_service_done", symbol, "elapsedMs=" + ChartTelemetry.Ms(seedStart) + " restored=" + RestoredTradeCount.ToString(CultureInfo.InvariantCulture));
                FinishOpenPipeline(symbol, "CACHE READY");
                ChartTelemetry.FinishOpenProfile(openProfileId, symbol, "cache_service", "elapsedMs=" + ChartTelemetry.Ms(seedStart) + " restored=" + RestoredTradeCount.ToString(CultureInfo.InvariantCulture));
                StartProgressiveHistoryLoad(symbol, generation, nowMs, token, openProfileId);
                return;
            }

            // If the basic cache window is empty, do not wait for
            // progressive history before returning control. The missing window
            // is filled in the background.
            visualCursor = VisualIndexFromTime(symbol, nowMs);
            // Fallback path: nothing was restored, but the cursor still moves to now and control
            // returns, leaving the gap to the background load.
            simulator.SetExternalVisualCursorForSymbol(symbol, visualCursor);
            if (!IsConnected) Status = "LIVE HISTORY PENDING " + symbol;
            ChartTelemetry.StageOpenProfile(openProfileId, "blocking_history_restore_skipped", symbol, "elapsedMs=" + ChartTelemetry.Ms(seedStart) + " lowLatency=" + lowLatencyOpen.ToString(CultureInfo.InvariantCulture));
            FinishOpenPipeline(symbol, "LIVE REPAIR PENDING");
            ChartTelemetry.FinishOpenProfile(openProfileId, symbol, "live_first_repair_pending", "elapsedMs=" + ChartTelemetry.Ms(seedStart));
            // Reached with no restored data, so the progressive load is the only history source
            // left.
            StartProgressiveHistoryLoad(symbol, generation, nowMs, token, openProfileId);
        }

        /// <summary>
        /// Returns true only when the open-setup request succeeds, the body is non-empty and has no
        /// "error" text, at least one trade is applied, and the session is still current
        /// afterwards. It starts the progressive load itself before returning.
        /// </summary>
        private async Task<bool> TrySeedFromMarketCacheServiceFastOpenAsync(string symbol, int generation, long nowMs, float spawnCompleteTime, CancellationToken token, int openProfileId = 0, float seedStart = 0f, bool lowLatencyOpen = false)
        {
            // When the service is disabled or has no URL, this returns false without any
            // telemetry.
            if (!useExternalMarketCacheService || simulator == null || string.IsNullOrWhiteSpace(marketCacheServiceUrl))
                return false;

            // Trailing slashes are trimmed so the path joins cleanly. The query asks for 60 raw
            // seconds, InitialChartSnapshotMinutes of context, at most 8000 raw trades and a gzip
            // body.
            string baseUrl = marketCacheServiceUrl.Trim().TrimEnd('/');
            string url = baseUrl
                + "/api/open-setup?symbol=" + Uri.EscapeDataString(symbol)
                + "&rawSeconds=" + FastOpenSnapshotSeconds.ToString(CultureInfo.InvariantCulture)
                + "&contextMinutes=" + InitialChartSnapshotMinutes.ToString(CultureInfo.InvariantCulture)
                + "&maxRawTrades=" + 8000.ToString(CultureInfo.InvariantCulture)
                + "&gzip=1";
            string body = string.Empty;
            long requestMs = 0L;
            long readMs = 0L;
            try
            {
                // The timeout comes from the shared open deadline, with 1200 ms as the default. A
                // value of 0 or less means the budget is already spent, so no request is sent.
                int timeoutMs = GetOpenCacheAttemptTimeoutMs(seedStart, lowLatencyOpen, CacheServiceFastOpenTimeoutMs);
                if (timeoutMs <= 0)
                {
                    ChartTelemetry.StageOpenProfile(openProfileId, "low_latency_cache_deadline", symbol, "endpoint=open-setup");
                    return false;
                }
                ChartTelemetry.StageOpenProfile(openProfileId, "fast_open_request_start", symbol, "endpoint=open-setup lane=priority seconds=" + FastOpenSnapshotSeconds.ToString(CultureInfo.InvariantCulture));
                // The linked source cancels the request when either the caller's token fires or
                // the timeout elapses.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    timeout.CancelAfter(timeoutMs);
                    var requestWatch = Stopwatch.StartNew();
                    // The request goes through CachePriorityHttp, the priority client also used by
                    // urgent repair.
                    using (var response = await CachePriorityHttp.GetAsync(url, timeout.Token))
                    {
                        requestWatch.Stop();
                        requestMs = requestWatch.ElapsedMilliseconds;
                        ChartTelemetry.StageOpenProfile(openProfileId, "fast_open_response", symbol, "status=" + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + " requestMs=" + requestMs.ToString(CultureInfo.InvariantCulture));
                        var readWatch = Stopwatch.StartNew();
                        body = await ReadSnapshotContentAsStringAsync(response);
                        readWatch.Stop();
                        readMs = readWatch.ElapsedMilliseconds;
                        ChartTelemetry.StageOpenProfile(openProfileId, "fast_open_read_done", symbol, "readMs=" + readMs.ToString(CultureInfo.InvariantCulture) + " bytes=" + body.Length.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // The filter treats a cancellation as a timeout only when the caller's token is
                // not cancelled. A real caller cancellation matches neither catch and propagates.
                ChartTelemetry.Log("fast_open_timeout", symbol, "requestMs=" + requestMs.ToString(CultureInfo.InvariantCulture) + " readMs=" + readMs.ToString(CultureInfo.InvariantCulture));
                ChartTelemetry.StageOpenProfile(openProfileId, "fast_open_timeout", symbol, "requestMs=" + requestMs.ToString(CultureInfo.InvariantCulture));
                return false;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Any other failure, including a body read error, is logged and reported as no
                // restore.
                ChartTelemetry.Log("fast_open_failed", symbol, "error=" + ex.GetType().Name + " requestMs=" + requestMs.ToString(CultureInfo.InvariantCulture));
                ChartTelemetry.StageOpenProfile(openProfileId, "fast_open_failed", symbol, "error=" + ex.GetType().Name);
                return false;
            }

            // The error check is a plain substring search on the raw body, and a stale session
            // discards the response.
            if (!IsActiveFeedSession(symbol, generation) || string.IsNullOrEmpty(body) || body.Contains("\"error\"")) return false;

            var applyWatch = Time.realtimeSinceStartup;
            ChartTelemetry.StageOpenProfile(openProfileId, "fast_open_apply_start", symbol, "bytes=" + body.Length.ToString(CultureInfo.InvariantCulture));
            // Applies at most FastOpenDirectApplyMaxTrades trades, with zero window bounds and
            // queued replay forced.
            int applied = ApplySnapshotTrades(symbol, generation, body, spawnCompleteTime, token, 0L, 0L, openProfileId, FastOpenDirectApplyMaxTrades, true);
            ChartTelemetry.StageOpenProfile(openProfileId, "fast_open_apply_done", symbol, "applyMs=" + ChartTelemetry.Ms(applyWatch) + " trades=" + applied.ToString(CultureInfo.InvariantCulture));
            if (applied <= 0) return false;

            // CachedTradeCount accumulates across restores, while RestoredTradeCount keeps the
            // largest single restore.
            CachedTradeCount += applied;
            RestoredTradeCount = Math.Max(RestoredTradeCount, applied);
            // Progressive history runs after fast paint, not before live.
            StartProgressiveHistoryLoad(symbol, generation, nowMs, token, openProfileId);
            // Trades may already be applied when this returns false because the session changed.
            return IsActiveFeedSession(symbol, generation);
        }

        /// <summary>
        /// Does nothing for an empty symbol, a missing simulator or a chart session id of 0 or
        /// less. Otherwise it records which load is in flight and launches it without awaiting.
        /// </summary>
        private void StartProgressiveHistoryLoad(string symbol, int generation, long openNowMs, CancellationToken parentToken, int openProfileId = 0)
        {
            string normalized = NormalizeSymbolQuery(symbol);
            if (string.IsNullOrEmpty(normalized) || simulator == null) return;

            int chartSessionId = simulator != null ? simulator.GetChartSessionId(symbol) : 0;
            if (chartSessionId <= 0) return;

            // A load matching the in-flight symbol, generation and chart session is refused. Any
            // difference in one of them replaces the tracked load.
            if (progressiveHistoryInFlight && progressiveHistorySymbol == normalized && progressiveHistoryGeneration == generation && progressiveHistoryChartSessionId == chartSessionId)
            {
                ChartTelemetry.Log("history_window_already_inflight", normalized, "session=" + chartSessionId.ToString(CultureInfo.InvariantCulture));
                return;
            }
            progressiveHistorySymbol = normalized;
            progressiveHistoryGeneration = generation;
            progressiveHistoryChartSessionId = chartSessionId;
            progressiveHistoryInFlight = true;
            // The rebuild counters reset with each new load, so no rebuild state carries over from
            // the previous symbol or session.
            progressiveHistoryRebuildPending = false;
            progressiveHistoryAppliedSinceRebuild = 0;
            progressiveHistoryNextRebuildTime = 0f;

            DrainProgressiveHistoryQueue();
            // The load is not awaited, so this method returns at once. Its completion and failures
            // are not observed here, and progressiveHistoryInFlight is not cleared in this method.
            LoadProgressiveMarketCacheHistoryAsync(normalized, generation, chartSessionId, openNowMs, parentToken, openProfileId);
        }


        /// <summary>
        /// Starts or confirms the progressive load for whatever the chart currently shows, using
        /// the active feed generation and the feed's token, or CancellationToken.None when there is
        /// no source. The duplicate guard makes repeated calls harmless.
        /// </summary>
        public void EnsureProgressiveHistoryLoadForCurrentChart(int openProfileId = 0)
        {
            if (simulator == null) return;
            string normalized = NormalizeSymbolQuery(simulator.CurrentSymbol);
            // An empty symbol or one the simulator does not hold is ignored.
            if (string.IsNullOrEmpty(normalized) || !simulator.HasSymbol(normalized)) return;
            CancellationToken parentToken = cts != null ? cts.Token : CancellationToken.None;
            StartProgressiveHistoryLoad(normalized, activeFeedGeneration, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), parentToken, openProfileId);
        }

        /// <summary>
        /// Elapsed time is rounded to milliseconds and clamped at zero. A seed started 0.4 s ago
        /// gives elapsedMs 400. The caller's default timeout is passed along, and callers treat a
        /// result of 0 or less as the budget being spent.
        /// </summary>
        private static int GetOpenCacheAttemptTimeoutMs(float seedStart, bool lowLatencyOpen, int defaultTimeoutMs)
        {
            int elapsedMs = Mathf.Max(0, Mathf.RoundToInt((Time.realtimeSinceStartup - seedStart) * 1000f));
            return ChartOpenCacheDeadline.GetAttemptTimeoutMs(
                lowLatencyOpen,
                elapsedMs,
                LowLatencyOpenMaxCacheWaitMs,
                LowLatencyOpenMinAttemptMs,
                defaultTimeoutMs);
        }

        /// <summary>
        /// Uses the same elapsed computation and the same 1000 and LowLatencyOpenMinAttemptMs
        /// arguments as the timeout helper above, so both judge one shared budget.
        /// </summary>
        private static bool IsLowLatencyOpenDeadlineExpired(float seedStart, bool lowLatencyOpen)
        {
            int elapsedMs = Mathf.Max(0, Mathf.RoundToInt((Time.realtimeSinceStartup - seedStart) * 1000f));
            return ChartOpenCacheDeadline.IsExpired(
                lowLatencyOpen,
                elapsedMs,
                LowLatencyOpenMaxCacheWaitMs,
                LowLatencyOpenMinAttemptMs);
        }

        /// <summary>
        /// Asks the cache service to repair the symbol at once and only logs the reply's status and
        /// recoveredTrades. No trades are applied and nothing is returned. Timeouts and failures
        /// are logged and swallowed, while a caller cancellation propagates.
        /// </summary>
        private async Task TryUrgentMarketCacheRepairAsync(string symbol, int generation, CancellationToken token, int openProfileId = 0)
        {
            if (!useExternalMarketCacheService || simulator == null || string.IsNullOrWhiteSpace(marketCacheServiceUrl)) return;
            // A stale symbol or generation sends no request.
            if (!IsActiveFeedSession(symbol, generation)) return;

            string baseUrl = marketCacheServiceUrl.Trim().TrimEnd('/');
            string url = baseUrl
                + "/api/repair-now?symbol=" + Uri.EscapeDataString(symbol);

            long requestMs = 0L;
            try
            {
                ChartTelemetry.StageOpenProfile(openProfileId, "urgent_repair_request_start", symbol, "lane=priority");
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // Unlike the open attempts, this timeout is a fixed
                    // CacheServiceUrgentRepairTimeoutMs and does not depend on the open deadline.
                    timeout.CancelAfter(CacheServiceUrgentRepairTimeoutMs);
                    var requestWatch = Stopwatch.StartNew();
                    // Repair-now uses the short, dedicated priority
                    // client instead of queuing behind other requests on the
                    // shared HttpClient.
                    using (var response = await CachePriorityHttp.GetAsync(url, timeout.Token))
                    {
                        requestWatch.Stop();
                        requestMs = requestWatch.ElapsedMilliseconds;
                        string body = await ReadSnapshotContentAsStringAsync(response);
                        // The repair status and recovered count are read from the body text and
                        // are separate from the HTTP status code logged beside them.
                        string repairStatus = ExtractStringValue(body, "status");
                        string recovered = ExtractNumberOrStringValue(body, "recoveredTrades");
                        ChartTelemetry.StageOpenProfile(openProfileId, "urgent_repair_response", symbol, "status=" + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + " requestMs=" + requestMs.ToString(CultureInfo.InvariantCulture) + " repairStatus=" + SafeTelemetry(repairStatus) + " recovered=" + SafeTelemetry(recovered));
                        ChartTelemetry.Log("urgent_repair_response", symbol, "status=" + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + " requestMs=" + requestMs.ToString(CultureInfo.InvariantCulture) + " repairStatus=" + SafeTelemetry(repairStatus) + " recovered=" + SafeTelemetry(recovered));
                    }
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // Reached only when the timeout fired, not when the caller's token was cancelled.
                ChartTelemetry.StageOpenProfile(openProfileId, "urgent_repair_timeout", symbol, "requestMs=" + requestMs.ToString(CultureInfo.InvariantCulture));
                ChartTelemetry.Log("urgent_repair_timeout", symbol, "requestMs=" + requestMs.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                ChartTelemetry.StageOpenProfile(openProfileId, "urgent_repair_failed", symbol, "error=" + ex.GetType().Name);
                ChartTelemetry.Log("urgent_repair_failed", symbol, "error=" + ex.GetType().Name + " requestMs=" + requestMs.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
