/*
 * Loads chart trade history for a symbol from the market cache service and runs a queue of
 * hot-snapshot prefetches. The load first asks for server aggregate buckets over the last two
 * hours, with a raw tail of recent trades. If the service returns 404 for aggregates, it walks
 * backward time windows instead and falls back to locally cached trades on a window 404. Every
 * exit writes a telemetry output record, and the finally block clears the in-flight flag that
 * PumpHotSnapshotPrefetchQueue reads to throttle prefetches while history is opening. Prefetch
 * requests, status, freshness, capacity peaks and health share hotSnapshotLock.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class BybitPublicFeed : MonoBehaviour
    {
        /// <summary>
        /// Runs one history load for a chart session and reports its result through telemetry
        /// instead of returning a value. Any return inside the try still reaches the finally block,
        /// which clears progressiveHistoryInFlight for this symbol, generation and session.
        /// </summary>
        async Task LoadProgressiveMarketCacheHistoryAsync(
            string symbol,
            int generation,
            int chartSessionId,
            long openNowMs,
            CancellationToken parentToken,
            int openProfileId = 0)
        {
            // This early exit sits outside the try, so it must clear the in-flight flag itself.
            // Otherwise PumpHotSnapshotPrefetchQueue would stay in its opening throttle.
            if (!useExternalMarketCacheService ||
                simulator == null ||
                string.IsNullOrWhiteSpace(marketCacheServiceUrl))
            {
                RecordProgressiveHistoryOutput(
                    symbol,
                    chartSessionId,
                    openProfileId,
                    0,
                    1,
                    1,
                    0,
                    "state=disabled_or_missing_cache_service");
                MarkProgressiveHistoryLoadFinished(symbol, generation, chartSessionId);
                return;
            }
            // These two locals are read by the catch blocks to report which window was active and
            // how long its request took when the load stopped.
            string activeWindowLabel = "before_windows";
            long activeWindowRequestMs = 0;

            try
            {
                // Makes the rest of the method run after an await, and throws
                // OperationCanceledException at once if parentToken is already cancelled, which
                // the cancelled catch then records.
                await Task.Delay(1, parentToken);
                // True means the aggregate path handled the load, including when it stopped early
                // for a stale session. False comes only from a 404 and falls through to the window
                // path.
                if (await TryLoadServerAggregateHistoryAsync(
                    symbol,
                    generation,
                    chartSessionId,
                    openNowMs,
                    parentToken))
                    return;
                // Checked again here because the aggregate attempt awaited network calls during
                // which the chart may have moved to another session.
                if (!IsChartSessionStillValid(symbol, chartSessionId))
                {
                    RecordProgressiveHistoryOutput(
                        symbol,
                        chartSessionId,
                        openProfileId,
                        0,
                        0,
                        0,
                        0,
                        "state=stale_before_windows");
                    return;
                }
                // Repair runs only for the active feed generation, so an older load that is still
                // running does not trigger it.
                if (IsActiveFeedSession(symbol, generation))
                    await TryUrgentMarketCacheRepairAsync(
                        symbol,
                        generation,
                        parentToken,
                        openProfileId);
                // Trailing slashes are trimmed so that appending "/api/..." never yields a double
                // slash.
                string baseUrl = marketCacheServiceUrl.Trim().TrimEnd('/');
                var windows = ProgressiveHistoryWindowPlanner.BuildBackwardWindows(
                    openNowMs,
                    60,
                    ProgressiveHistoryWindowBoundariesSeconds);
                if (windows.Count == 0)
                {
                    RecordProgressiveHistoryOutput(
                        symbol,
                        chartSessionId,
                        openProfileId,
                        1,
                        1,
                        1,
                        0,
                        "state=no_windows");
                    return;
                }
                // Windows are requested one at a time in planner order. Each one is checked for a
                // stale session or cancellation before its request, so a stopped load leaves
                // activeWindowLabel naming the last window sent.
                for (int i = 0; i < windows.Count; i++)
                {
                    if (!IsChartSessionStillValid(symbol, chartSessionId) ||
                        parentToken.IsCancellationRequested)
                    {
                        RecordProgressiveHistoryOutput(
                            symbol,
                            chartSessionId,
                            openProfileId,
                            0,
                            0,
                            0,
                            0,
                            $"state=stale_before_window window={activeWindowLabel}");
                        return;
                    }
                    var window = windows[i];
                    int fromAge = window.FromAgeSeconds;
                    int toAge = window.ToAgeSeconds;
                    long startMs = window.StartMs;
                    long endMs = window.EndMs;
                    // Numbers are formatted with the invariant culture so that the query never
                    // carries locale group or decimal separators.
                    string uri = baseUrl +
                        "/api/history-window?symbol=" +
                        Uri.EscapeDataString(symbol) +
                        "&startMs=" +
                        startMs.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        "&endMs=" +
                        endMs.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        "&segments=1&maxTrades=" +
                        ProgressiveHistoryWindowMaxTrades.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string windowLabel =
                        fromAge.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        "-" +
                        toAge.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    activeWindowLabel = windowLabel;
                    // Reset before the request so that a timeout during the GET reports
                    // requestMs=0 instead of the previous window's time.
                    activeWindowRequestMs = 0;
                    RecordProgressiveHistoryInput(
                        symbol,
                        chartSessionId,
                        openProfileId,
                        "window=" + windowLabel);
                    ChartTelemetry.StageOpenProfile(
                        openProfileId,
                        "history_window_request_start",
                        symbol,
                        "window=" + windowLabel);
                    // The linked source fires when the parent token is cancelled or when
                    // ProgressiveHistoryWindowTimeoutMs elapses. The catch filter uses
                    // parentToken.IsCancellationRequested to tell a timeout from a real
                    // cancellation. It is disposed at the end of each iteration.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(parentToken);
                    timeout.CancelAfter(ProgressiveHistoryWindowTimeoutMs);
                    var requestWatch = System.Diagnostics.Stopwatch.StartNew();
                    using HttpResponseMessage response = await CachePriorityHttp.GetAsync(uri, timeout.Token);
                    requestWatch.Stop();
                    activeWindowRequestMs = requestWatch.ElapsedMilliseconds;
                    ChartTelemetry.Log(
                        "history_window_response",
                        symbol,
                        "window=" + windowLabel +
                        " requestMs=" + requestWatch.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        " status=" + ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    // A window 404 ends the whole load. Local cached trades are restored instead,
                    // and no later windows are tried.
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        await RestoreCachedTradesAsync(
                            symbol,
                            generation,
                            openNowMs,
                            Time.time - 10f,
                            parentToken,
                            true);
                        ChartTelemetry.Log(
                            "history_local_fallback",
                            symbol,
                            "reason=http404 restored=" + RestoredTradeCount +
                            " coverage=partial");
                        RecordProgressiveHistoryOutput(
                            symbol,
                            chartSessionId,
                            openProfileId,
                            1,
                            1,
                            1,
                            0,
                            "state=local_fallback coverage=partial");
                        return;
                    }
                    string content;
                    var readWatch = System.Diagnostics.Stopwatch.StartNew();
                    content = await ReadSnapshotContentAsStringAsync(response);
                    readWatch.Stop();
                    ChartTelemetry.Log(
                        "history_window_read_done",
                        symbol,
                        "window=" + windowLabel +
                        " readMs=" + readWatch.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        " bytes=" + content.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    // The session is checked after the body is read and before it is validated. A
                    // response that arrives for a replaced chart is dropped even if it is a valid
                    // one.
                    if (!IsChartSessionStillValid(symbol, chartSessionId))
                    {
                        RecordProgressiveHistoryOutput(
                            symbol,
                            chartSessionId,
                            openProfileId,
                            0,
                            0,
                            0,
                            0,
                            "state=stale_after_response window=" + windowLabel +
                                " status=" + ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                " requestMs=" + requestWatch.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                " readMs=" + readWatch.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                " bytes=" + content.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        return;
                    }
                    // The error test is a plain substring search, so any body containing the
                    // quoted text "error" anywhere counts as invalid and stops the remaining
                    // windows.
                    if (!response.IsSuccessStatusCode ||
                        string.IsNullOrEmpty(content) ||
                        content.Contains("\"error\""))
                    {
                        RecordProgressiveHistoryOutput(
                            symbol,
                            chartSessionId,
                            openProfileId,
                            1,
                            1,
                            1,
                            0,
                            "state=response_invalid window=" + windowLabel +
                                " status=" + ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                " requestMs=" + requestWatch.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                " readMs=" + readWatch.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                " bytes=" + content.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        return;
                    }
                    var enqueueWatch = System.Diagnostics.Stopwatch.StartNew();
                    // Passes the window bounds along with the body, so the importer receives the
                    // same range that was requested. The returned count feeds the valid flag
                    // below.
                    int imported = QueueSnapshotTradesForProgressiveHistory(
                        symbol,
                        generation,
                        chartSessionId,
                        content,
                        startMs,
                        endMs,
                        parentToken);
                    enqueueWatch.Stop();
                    ChartTelemetry.Log(
                        "history_window_enqueued",
                        symbol,
                        "window=" + windowLabel +
                        " enqueueMs=" + enqueueWatch.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        " trades=" + imported.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        " pending=" + progressiveHistoryTrades.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    // An empty window still counts as observed but not valid, and the loop goes on
                    // to the next window instead of stopping.
                    RecordProgressiveHistoryOutput(
                        symbol,
                        chartSessionId,
                        openProfileId,
                        1,
                        1,
                        1,
                        imported > 0 ? 1 : 0,
                        "state=" + (imported > 0 ? "enqueued" : "empty_window") +
                            " window=" + windowLabel +
                            " status=" + ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                            " requestMs=" + requestWatch.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                            " readMs=" + readWatch.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                            " enqueueMs=" + enqueueWatch.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                            " bytes=" + content.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                            " trades=" + imported.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                            " pending=" + progressiveHistoryTrades.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    // Yields between windows so that Unity frames can run while older windows
                    // load.
                    await Task.Yield();
                }
            }
            catch (OperationCanceledException) when (!parentToken.IsCancellationRequested)
            {
                // Reached when a linked timeout fires while parentToken is still live. That covers
                // a window request or one of the 5000 ms aggregate or raw-tail requests.
                string detail =
                    "state=timeout" +
                    " window=" + activeWindowLabel +
                    " requestMs=" + activeWindowRequestMs.ToString(System.Globalization.CultureInfo.InvariantCulture);
                ChartTelemetry.Log(
                    "history_window_timeout",
                    symbol,
                    detail);
                RecordProgressiveHistoryOutput(
                    symbol,
                    chartSessionId,
                    openProfileId,
                    1,
                    1,
                    1,
                    0,
                    detail);
            }
            catch (OperationCanceledException)
            {
                // Reached when parentToken itself was cancelled, for example by the initial delay
                // or a cancelled request.
                RecordProgressiveHistoryOutput(
                    symbol,
                    chartSessionId,
                    openProfileId,
                    0,
                    0,
                    0,
                    0,
                    "state=cancelled window=" + activeWindowLabel);
            }
            catch (Exception exception)
            {
                // Covers HTTP failures from EnsureSuccessStatusCode and the
                // InvalidOperationException contract checks in the aggregate path. Only the
                // exception type name is recorded.
                string detail =
                    "state=failed window=" + activeWindowLabel +
                    " error=" + exception.GetType().Name;
                ChartTelemetry.Log(
                    "history_window_failed",
                    symbol,
                    detail);
                RecordProgressiveHistoryOutput(
                    symbol,
                    chartSessionId,
                    openProfileId,
                    1,
                    1,
                    1,
                    0,
                    detail);
            }
            finally
            {
                // Runs for every path inside the try, including the early returns and every catch.
                MarkProgressiveHistoryLoadFinished(symbol, generation, chartSessionId);
            }
        }

        /// <summary>
        /// Requests two aggregate ranges and stores them on the simulator only if both succeed and
        /// the session is still valid. If the simulator had no server history before the call, it
        /// also enqueues recent raw trades. Returns false only on a 404, so the caller can fall
        /// back to windows.
        /// </summary>
        async Task<bool> TryLoadServerAggregateHistoryAsync(string symbol, int generation, int session, long now, CancellationToken token)
        {
            // The next refresh time is pushed 60 seconds out before any request, so it moves
            // forward even if this attempt fails or throws.
            nextServerHistoryRefresh = Time.unscaledTime + 60;
            // Captured before SetServerHistory runs below. The raw tail is fetched only when no
            // server history existed when the call began.
            bool needRawTail = simulator.ServerHistory == null;
            var root = marketCacheServiceUrl.Trim().TrimEnd('/');
            // Example: now=10,003,100 floors to rawTailStart=10,002,000 on a 2 s grid. Subtracting
            // 900,000 ms gives 9,102,000, which floors on a 10 s grid to aggregateEnd=9,100,000.
            long rawTailStart = now / 2000 * 2000, aggregateEnd = (rawTailStart - 900000) / 10000 * 10000;
            var all = new List<ServerAggregateBucket>();
            // This gives 10 s buckets from 7,200,000 ms (two hours) before rawTailStart up to
            // aggregateEnd, then 2 s buckets from aggregateEnd up to rawTailStart. With the
            // example numbers the ranges are 2,802,000 to 9,100,000 and 9,100,000 to 10,002,000.
            long[] starts = { rawTailStart - 7200000, aggregateEnd }, ends = { aggregateEnd, rawTailStart };
            int[] steps = { 10000, 2000 };
            for (int i = 0; i < 2; i++)
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(5000);
                string uri = root + "/api/history-aggregates?symbol=" + Uri.EscapeDataString(symbol) +
                    "&startMs=" + starts[i] + "&endMs=" + ends[i] + "&bucketMs=" + steps[i];
                using var response = await CacheBackgroundHttp.GetAsync(uri, timeout.Token);
                // A 404 on either range returns false before anything is stored. Buckets already
                // collected from the first range are discarded.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return false;
                response.EnsureSuccessStatusCode();
                var parsed = JsonUtility.FromJson<ServerAggregateResponse>(await ReadSnapshotContentAsStringAsync(response));
                // A null parse, wrong schema, mismatched symbol or missing array throws, and the
                // caller records that as state=failed.
                if (parsed == null || parsed.schema != 1 || parsed.symbol != symbol || parsed.aggregates == null)
                    throw new InvalidOperationException("Invalid aggregate history contract");
                foreach (var row in parsed.aggregates) {
                    // Any row outside the requested range rejects the whole response instead of
                    // being skipped.
                    if (row == null || row.startMs < starts[i] || row.endMs > ends[i]) throw new InvalidOperationException("History outside requested range");
                    all.Add(row);
                }
                // Returning true here leaves the simulator untouched and also stops the caller,
                // because a stale session must not fall through to the windows.
                if (!IsChartSessionStillValid(symbol, session) || token.IsCancellationRequested) return true;
            }
            simulator.SetServerHistory(symbol, all.ToArray());
            ChartTelemetry.Log("server_aggregate_history", symbol, "buckets=" + all.Count + " minutes=120 coverage=observed-only");
            if (!needRawTail) return true;
            using var rawTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            rawTimeout.CancelAfter(5000);
            // The raw tail may come from the URL chosen by useGoCacheV2Backend rather than the
            // aggregate root.
            string backendRoot = (useGoCacheV2Backend ? goCacheV2Url : root).Trim().TrimEnd('/');
            string rawUri = backendRoot + "/api/hot-snapshot?symbol=" + Uri.EscapeDataString(symbol) + "&seconds=300";
            using var rawResponse = await CacheBackgroundHttp.GetAsync(rawUri, rawTimeout.Token);
            rawResponse.EnsureSuccessStatusCode();
            string raw = await ReadSnapshotContentAsStringAsync(rawResponse);
            if (IsChartSessionStillValid(symbol, session) && !token.IsCancellationRequested)
            {
                // Parsing and sorting run on the thread pool so that a large snapshot does not
                // stall the main thread. Trades are ordered newest first.
                var parsed = await Task.Run(() =>
                {
                    var items = new List<BybitPublicTradeParser.Trade>();
                    BybitPublicTradeParser.ParseSnapshotTrades(raw, items, false);
                    items.Sort((a, b) => ProgressiveHistoryWindowPlanner.CompareNewestFirst(a.TimeMs, a.TradeId, b.TimeMs, b.TradeId));
                    return items;
                }, token);
                for (int i = 0; i < parsed.Count; i++)
                {
                    if (token.IsCancellationRequested || !IsChartSessionStillValid(symbol, session)) return true;
                    var trade = parsed[i];
                    // Only trades within PrioritySignalSeedTtlMs before now are enqueued, and
                    // trades stamped after now are skipped.
                    if (trade.TimeMs >= now - PrioritySignalSeedTtlMs && trade.TimeMs <= now)
                        progressiveHistoryTrades.Enqueue(new MarketInboundTrade(symbol, trade.Price, trade.Size, trade.IsBuy, trade.TimeMs, generation, trade.TradeId, session));
                    // Yields after every 512 trades (indices 511, 1023, …) so that a long tail is
                    // spread across frames.
                    if (i % 512 == 511) await Task.Yield();
                }
            }
            return true;
        }
        /// <summary>
        /// Clears the in-flight flag only when symbol, generation and session all match the current
        /// load. An older load that finishes late cannot clear the flag of a newer one.
        /// </summary>
        void MarkProgressiveHistoryLoadFinished(
            string symbol,
            int generation,
            int chartSessionId)
        {
            string normalized = NormalizeSymbolQuery(symbol);
            if (progressiveHistorySymbol == normalized &&
                progressiveHistoryGeneration == generation &&
                progressiveHistoryChartSessionId == chartSessionId)
            {
                progressiveHistoryInFlight = false;
            }
        }

        /// <summary>
        /// Each window request counts as one expected, observed and valid input.
        /// </summary>
        static void RecordProgressiveHistoryInput(
            string symbol,
            int chartSessionId,
            int openProfileId,
            string detail)
        {
            ChartPipelineIoTelemetry.Record(
                "Progressive History Loader",
                "input",
                symbol,
                chartSessionId,
                1,
                1,
                1,
                "history_window",
                "openId=" + openProfileId.ToString(
                    System.Globalization.CultureInfo.InvariantCulture),
                detail);
        }

        /// <summary>
        /// Only expected, observed and valid go to the telemetry counters. The reported value is
        /// appended to the detail text as " reported=N".
        /// </summary>
        static void RecordProgressiveHistoryOutput(
            string symbol,
            int chartSessionId,
            int openProfileId,
            int expected,
            int observed,
            int reported,
            int valid,
            string detail)
        {
            ChartPipelineIoTelemetry.Record(
                "Progressive History Loader",
                "output",
                symbol,
                chartSessionId,
                expected,
                observed,
                valid,
                "history_window",
                "openId=" + openProfileId.ToString(
                    System.Globalization.CultureInfo.InvariantCulture),
                detail + " reported=" + reported.ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Queues a prefetch for one symbol unless it is already fresh, in flight or queued. A
        /// repeat request for a queued symbol only raises its priority.
        /// </summary>
        public void RequestHotSnapshotPrefetch(string symbol, int priority = 0)
        {
            if (!useExternalMarketCacheService || string.IsNullOrWhiteSpace(marketCacheServiceUrl))
                return;
            string normalized = NormalizeSymbolQuery(symbol);
            if (string.IsNullOrEmpty(normalized))
                return;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Marks the first accepted request. GetPrefetchHealth uses this time as the start of
            // prefetch activity and returns the service view unchanged until it is set.
            if (prefetchStartedAt < 0d)
                prefetchStartedAt = Time.realtimeSinceStartupAsDouble;
            lock (hotSnapshotLock)
            {
                // Age is the larger of time since fetch and time since the newest trade, so both
                // must be within 5000 ms. Example: fetched 1000 ms ago with newest trade 6000 ms
                // ago gives age 6000, so the symbol is queued again.
                if (hotSnapshots.TryGetValue(normalized, out HotSnapshot cached) &&
                    Math.Max(now - cached.FetchedAtMs, now - cached.NewestTradeTimeMs) <= HotSnapshotPrefetchTtlMs)
                    return;
                if (hotSnapshotRequestsInFlight.Contains(normalized))
                    return;
                if (hotSnapshotRequestsQueued.TryGetValue(normalized, out HotSnapshotRequest queued))
                {
                    // The original RequestedAtMs and NotBeforeMs are kept, so a raised priority
                    // does not lose its place among equal priorities.
                    hotSnapshotRequestsQueued[normalized] = new HotSnapshotRequest(
                        Math.Max(queued.Priority, priority),
                        queued.RequestedAtMs,
                        queued.NotBeforeMs);
                    return;
                }
                // NotBeforeMs equals now, so a new request can be picked on the next pump.
                hotSnapshotRequestsQueued[normalized] = new HotSnapshotRequest(priority, now, now);
                TrimHotSnapshotRequestQueueLocked();
            }
        }

        public string GetHotSnapshotStatus()
        {
            lock (hotSnapshotLock)
            {
                // Integer average. Example: 250 ms total over 10 completions gives 25, and it is 0
                // before any completion.
                long average = hotSnapshotCompleted > 0
                    ? hotSnapshotLatencyTotalMs / hotSnapshotCompleted
                    : 0;
                // Produces text such as "3 hot 2q 1load H10/M4 25ms". The counts are read under
                // the lock so they match each other.
                return hotSnapshots.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " hot " +
                    hotSnapshotRequestsQueued.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    "q " +
                    hotSnapshotRequestsInFlight.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    "load H" +
                    hotSnapshotHits.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    "/M" +
                    hotSnapshotMisses.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " " +
                    average.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    "ms";
            }
        }
        public CacheHealthView GetPrefetchHealth(CacheHealthView service)
        {
            // Before any prefetch request, or when the service is already offline (severity 2), the service
            // view is returned as is.
            if (prefetchStartedAt < 0d || service.Severity == 2)
                return service;
            lock (hotSnapshotLock) return CacheServiceHealthMonitor.WithPrefetch(service, Time.realtimeSinceStartupAsDouble - prefetchStartedAt, hotSnapshotCompleted);
        }

        /// <summary>
        /// ageMs is written even when the snapshot is stale, so callers can show how old it is. The
        /// method returns true only for a snapshot no older than 5000 ms that has at least one
        /// trade.
        /// </summary>
        public bool HasFreshHotSnapshot(
            string symbol,
            out int tradeCount,
            out long ageMs)
        {
            tradeCount = 0;
            ageMs = 0;
            string normalized = NormalizeSymbolQuery(symbol);
            if (string.IsNullOrEmpty(normalized))
                return false;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            lock (hotSnapshotLock)
            {
                if (!hotSnapshots.TryGetValue(normalized, out HotSnapshot cached))
                    return false;
                ageMs = Math.Max(now - cached.FetchedAtMs, now - cached.NewestTradeTimeMs);
                if (ageMs > HotSnapshotPrefetchTtlMs)
                    return false;
                tradeCount = cached.TradeCount;
                return tradeCount > 0;
            }
        }

        /// <summary>
        /// Counts the most trades in any span shorter than 1000 ms and shorter than 100 ms, using
        /// two left edges that slide over a sorted copy of the timestamps. The input list keeps its
        /// order. Example: times 0, 50, 120, 900, 1000 give (4, 2), and an empty list gives (0, 0).
        /// </summary>
        internal static (int Second, int Burst) CapacitySnapshotPeaks(List<BybitPublicTradeParser.Trade> trades)
        {
            var times = new long[trades.Count];
            for (int i = 0; i < times.Length; i++) times[i] = trades[i].TimeMs;
            Array.Sort(times);
            int left = 0, tightLeft = 0, second = 0, burst = 0;
            for (int right = 0; right < times.Length; right++)
            {
                while (times[right] - times[left] >= 1000) left++;
                while (times[right] - times[tightLeft] >= 100) tightLeft++;
                second = Math.Max(second, right - left + 1);
                burst = Math.Max(burst, right - tightLeft + 1);
            }
            return (second, burst);
        }

        /// <summary>
        /// Uses a stricter 2000 ms limit on both fetch age and newest-trade age, and rejects
        /// snapshots with 8000 or more trades. All outputs stay -1 on those misses.
        /// </summary>
        public bool TryCapacitySnapshot(string symbol, out int count, out int tps, out int burst)
        {
            count = tps = burst = -1;
            lock (hotSnapshotLock)
            {
                if (!hotSnapshots.TryGetValue(NormalizeSymbolQuery(symbol), out HotSnapshot snapshot))
                    return false;
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (now - snapshot.FetchedAtMs > 2000 || now - snapshot.NewestTradeTimeMs > 2000 || snapshot.TradeCount >= HotSnapshotMaxTrades)
                    return false;
                count = snapshot.TradeCount;
                tps = snapshot.PeakSecond;
                burst = snapshot.Peak100ms;
                // When the snapshot passes, the outputs are filled even if false is returned
                // because a peak is zero.
                return tps > 0 && burst > 0;
            }
        }

        /// <summary>
        /// Starts queued prefetches in priority order within per-call and in-flight limits. Each
        /// one is moved from queued to in flight under the lock before it is launched.
        /// </summary>
        void PumpHotSnapshotPrefetchQueue()
        {
            if (!useExternalMarketCacheService ||
                string.IsNullOrWhiteSpace(marketCacheServiceUrl))
                return;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            int started = 0;
            // While a history load is open, prefetching is cut to one start per call and one
            // request in flight. Otherwise the limits are three starts and six in flight.
            bool opening = progressiveHistoryInFlight;
            int maxStartsThisFrame = opening ? HotSnapshotPrefetchMaxStartsPerFrameDuringActiveHistory : HotSnapshotPrefetchMaxStartsPerFrame;
            int maxInFlight = opening ? HotSnapshotPrefetchMaxInFlightDuringActiveHistory : HotSnapshotPrefetchMaxInFlight;
            while (started < maxStartsThisFrame)
            {
                // Reset on each pass so that an empty value below means no request was eligible.
                string normalized = string.Empty;
                lock (hotSnapshotLock)
                {
                    // Every start pushes hotSnapshotNextStartMs forward by
                    // HotSnapshotPrefetchStartSpacingMs, and now is refreshed after each start.
                    // Further starts in the same call happen only once that spacing has passed.
                    if (now < hotSnapshotNextStartMs)
                        break;
                    if (hotSnapshotRequestsInFlight.Count >= maxInFlight ||
                        hotSnapshotRequestsQueued.Count <= 0)
                    {
                        if (opening && hotSnapshotRequestsQueued.Count > 0)
                        {
                            ChartTelemetry.LogThrottled(
                                "chart_hot_prefetch_throttled_for_history",
                                progressiveHistorySymbol,
                                "queued=" + hotSnapshotRequestsQueued.Count.ToString(
                                    System.Globalization.CultureInfo.InvariantCulture) +
                                " inFlight=" + hotSnapshotRequestsInFlight.Count.ToString(
                                    System.Globalization.CultureInfo.InvariantCulture) +
                                " maxInFlight=" + maxInFlight.ToString(
                                    System.Globalization.CultureInfo.InvariantCulture),
                                1f);
                        }
                        break;
                    }
                    // Picks the highest priority among requests whose NotBeforeMs has passed,
                    // breaking ties by the earliest RequestedAtMs.
                    int chosenPriority = int.MinValue;
                    long chosenRequestedAt = long.MaxValue;
                    foreach (KeyValuePair<string, HotSnapshotRequest> item in hotSnapshotRequestsQueued)
                    {
                        HotSnapshotRequest request = item.Value;
                        if (request.NotBeforeMs > now)
                            continue;
                        if (request.Priority > chosenPriority ||
                            (request.Priority == chosenPriority &&
                             request.RequestedAtMs < chosenRequestedAt))
                        {
                            chosenPriority = request.Priority;
                            chosenRequestedAt = request.RequestedAtMs;
                            normalized = item.Key;
                        }
                    }
                    if (string.IsNullOrEmpty(normalized))
                        break;
                    // The move happens inside the lock, so a concurrent RequestHotSnapshotPrefetch
                    // sees the symbol as in flight and does not queue it again.
                    hotSnapshotRequestsQueued.Remove(normalized);
                    hotSnapshotRequestsInFlight.Add(normalized);
                    hotSnapshotNextStartMs = now + HotSnapshotPrefetchStartSpacingMs;
                }
                // The fetch is started without being awaited, and outside the lock.
                _ = PrefetchHotSnapshotAsync(normalized);
                ++started;
                now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
        }
    }
}
