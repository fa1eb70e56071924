/*
 * Loads market data for the chart from two sources and keeps the live order book. The first source
 * is a local cache service, which supplies a hot snapshot or a range snapshot of recent trades.
 * The second is the exchange's v5 public market endpoints, used for recent trades, symbol lookup
 * and instrument lists. Snapshot JSON becomes candles, direct trades, progressive-history queue
 * entries or repair queue entries, and every loop re-checks that the symbol and generation are
 * still current so that a symbol switch stops stale work. Book messages update the shared bids and
 * asks under bookLock and signal bookDirty. JSON is read with small string and regex helpers, not
 * a full parser.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;
using Lynx.Trading.Persistence;
using Lynx.TradingAdapters.BingX;
using LT = Lynx.Trading;
using LTC = Lynx.Trading.Contracts;

namespace TickTerminalBench
{
    public sealed partial class BybitPublicFeed : MonoBehaviour
    {
        /// <summary>
        /// Returns true only when a cache snapshot applied at least one trade and the same symbol
        /// and generation are still active afterwards. It tries a prefetched hot snapshot first,
        /// then the hot endpoint, then the range endpoint, and moves to the next endpoint on a
        /// timeout, error, empty body or zero applied trades. Cancelling the caller's token is
        /// never caught here, so it propagates to the caller.
        /// </summary>
        async Task<bool> TrySeedFromMarketCacheServiceAsync(string symbol, int generation, long nowMs, float spawnCompleteTime, CancellationToken token, int openProfileId = 0, float seedStart = 0f, bool lowLatencyOpen = false)
        {
            // The cache is optional: if it is disabled, there is no simulator or no URL is set,
            // the method returns false so the caller can use another seeding path.
            if (!useExternalMarketCacheService || simulator == null || string.IsNullOrWhiteSpace(marketCacheServiceUrl)) return false;
            try
            {
                if (TryApplyPrefetchedHotSnapshot(symbol, generation, spawnCompleteTime, token, openProfileId))
                    return true;

                // Trailing slashes are trimmed so that joining the base with "/api/..." never
                // yields a double slash.
                string baseUrl = marketCacheServiceUrl.Trim().TrimEnd('/');
                string encoded = Uri.EscapeDataString(symbol);
                // Both endpoints ask for 60 seconds of trades-only data, capped at 8000 trades.
                // The order of this array sets the order of fallback.
                string[] urls =
                {
                    baseUrl + "/api/hot-snapshot?symbol=" + encoded + "&seconds=" + 60.ToString(CultureInfo.InvariantCulture) + "&maxTrades=" + 8000.ToString(CultureInfo.InvariantCulture) + "&tradesOnly=1",
                    baseUrl + "/api/open-fast?symbol=" + encoded + "&seconds=" + 60.ToString(CultureInfo.InvariantCulture) + "&maxTrades=" + 8000.ToString(CultureInfo.InvariantCulture) + "&tradesOnly=1"
                };
                for (int attempt = 0; attempt < urls.Length; attempt++)
                {
                    string endpointKind = attempt == 0 ? "hot" : "range";
                    string json = string.Empty;
                    long requestMs = 0;
                    long readMs = 0;
                    try
                    {
                        // The hot endpoint starts from a 1200 ms budget and the range endpoint
                        // from 3500 ms. The helper may shrink either from seedStart when
                        // lowLatencyOpen is set. A non-positive result means the open deadline has
                        // passed, so the seed gives up instead of trying the slower endpoint.
                        int attemptTimeoutMs = GetOpenCacheAttemptTimeoutMs(seedStart, lowLatencyOpen, attempt == 0 ? 1200 : 3500);
                        if (attemptTimeoutMs <= 0)
                        {
                            ChartTelemetry.StageOpenProfile(openProfileId, "low_latency_cache_deadline", symbol, "endpoint=" + endpointKind);
                            return false;
                        }

                        ChartTelemetry.StageOpenProfile(openProfileId, "cache_snapshot_request_start", symbol, "endpoint=" + endpointKind);
                        // The linked source lets this attempt time out without cancelling the
                        // caller's token. Cancelling the caller's token still aborts the request.
                        using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(token))
                        {
                            timeoutSource.CancelAfter(attemptTimeoutMs);
                            var requestWatch = Stopwatch.StartNew();
                            using (HttpResponseMessage response = await CachePriorityHttp.GetAsync(urls[attempt], timeoutSource.Token))
                            {
                                requestWatch.Stop();
                                requestMs = requestWatch.ElapsedMilliseconds;
                                ChartTelemetry.StageOpenProfile(openProfileId, "cache_snapshot_response", symbol, "endpoint=" + endpointKind + " status=" + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + " requestMs=" + requestMs.ToString(CultureInfo.InvariantCulture));
                                var readWatch = Stopwatch.StartNew();
                                // Reads the body through the gzip-aware reader, which also throws
                                // on a non-success status. That exception lands in the failure
                                // catch below and moves on to the next endpoint.
                                json = await ReadSnapshotContentAsStringAsync(response);
                                readWatch.Stop();
                                readMs = readWatch.ElapsedMilliseconds;
                                ChartTelemetry.StageOpenProfile(openProfileId, "cache_snapshot_read_done", symbol, "endpoint=" + endpointKind + " readMs=" + readMs.ToString(CultureInfo.InvariantCulture) + " bytes=" + json.Length.ToString(CultureInfo.InvariantCulture));
                            }
                        }
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested)
                    {
                        ChartTelemetry.Log("feed_cache_service_snapshot_timeout", symbol, "endpoint=" + endpointKind + " requestMs=" + requestMs.ToString(CultureInfo.InvariantCulture) + " readMs=" + readMs.ToString(CultureInfo.InvariantCulture));
                        ChartTelemetry.StageOpenProfile(openProfileId, "cache_snapshot_timeout", symbol, "endpoint=" + endpointKind + " requestMs=" + requestMs.ToString(CultureInfo.InvariantCulture) + " readMs=" + readMs.ToString(CultureInfo.InvariantCulture));
                        continue;
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        ChartTelemetry.Log("feed_cache_service_snapshot_failed", symbol, "endpoint=" + endpointKind + " requestMs=" + requestMs.ToString(CultureInfo.InvariantCulture) + " readMs=" + readMs.ToString(CultureInfo.InvariantCulture) + " error=" + ex.GetType().Name);
                        ChartTelemetry.StageOpenProfile(openProfileId, "cache_snapshot_failed", symbol, "endpoint=" + endpointKind + " error=" + ex.GetType().Name);
                        continue;
                    }

                    // The awaits above can span a symbol switch, so a body that arrives for a
                    // superseded session is dropped and reported as stale.
                    if (!IsActiveFeedSession(symbol, generation))
                    {
                        ChartTelemetry.FinishOpenProfile(openProfileId, symbol, "stale_after_cache_read", "endpoint=" + endpointKind);
                        return false;
                    }
                    // Any body that contains an "error" key is treated as empty, even if it also
                    // holds trades.
                    if (string.IsNullOrEmpty(json) || json.Contains("\"error\""))
                    {
                        ChartTelemetry.Log("feed_cache_service_snapshot_empty", symbol, "endpoint=" + endpointKind);
                        ChartTelemetry.StageOpenProfile(openProfileId, "cache_snapshot_empty", symbol, "endpoint=" + endpointKind + " bytes=" + json.Length.ToString(CultureInfo.InvariantCulture));
                        continue;
                    }

                    float applyStart = Time.realtimeSinceStartup;
                    ChartTelemetry.StageOpenProfile(openProfileId, "cache_snapshot_apply_start", symbol, "endpoint=" + endpointKind + " bytes=" + json.Length.ToString(CultureInfo.InvariantCulture));
                    // Applies the trades in newest-first order with no time bounds, capped by
                    // FastOpenDirectApplyMaxTrades, so the freshest trades reach the chart first.
                    int applied = ApplySnapshotTrades(symbol, generation, json, spawnCompleteTime, token, 0, 0, openProfileId, FastOpenDirectApplyMaxTrades, true);
                    ChartTelemetry.Log("feed_cache_service_snapshot_parsed", symbol, "endpoint=" + endpointKind + " elapsedMs=" + ChartTelemetry.Ms(applyStart) + " requestMs=" + requestMs.ToString(CultureInfo.InvariantCulture) + " readMs=" + readMs.ToString(CultureInfo.InvariantCulture) + " bytes=" + json.Length.ToString(CultureInfo.InvariantCulture) + " minutes=" + InitialChartSnapshotMinutes.ToString(CultureInfo.InvariantCulture) + " trades=" + applied.ToString(CultureInfo.InvariantCulture));
                    ChartTelemetry.StageOpenProfile(openProfileId, "cache_snapshot_apply_done", symbol, "endpoint=" + endpointKind + " applyMs=" + ChartTelemetry.Ms(applyStart) + " trades=" + applied.ToString(CultureInfo.InvariantCulture));
                    if (applied <= 0)
                    {
                        OpenPipelineStatus = "CACHE SERVICE EMPTY " + symbol;
                        continue;
                    }

                    // CachedTradeCount accumulates across seeds, while RestoredTradeCount holds
                    // only this snapshot's count.
                    CachedTradeCount += applied;
                    RestoredTradeCount = applied;
                    // Checks the session again because applying can outlive a retarget. In that
                    // case the counters are already updated but the method still reports failure.
                    return IsActiveFeedSession(symbol, generation);
                }
                return false;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                OpenPipelineStatus = "CACHE SERVICE MISS " + ex.GetType().Name + " " + symbol;
                ChartTelemetry.StageOpenProfile(openProfileId, "cache_service_miss_error", symbol, "error=" + ex.GetType().Name);
                return false;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                OpenPipelineStatus = "CACHE SERVICE MISS TIMEOUT " + symbol;
                ChartTelemetry.StageOpenProfile(openProfileId, "cache_service_miss_timeout", symbol, "");
                return false;
            }
        }

        /// <summary>
        /// Adds one-minute candles from the snapshot's "candles" array and records each one in
        /// dataCache. It returns how many were added. Entries that fail to parse are skipped one by
        /// one, but cancellation or a session change stops the whole loop and returns the partial
        /// count.
        /// </summary>
        int ApplySnapshotCandles(string symbol, int generation, string json, float spawnCompleteTime, CancellationToken token)
        {
            string candles = ExtractArray(json, "\"candles\"");
            if (string.IsNullOrEmpty(candles)) return 0;

            int applied = 0;
            // The pattern matches only flat objects, so a candle object with a nested object
            // inside it is never matched.
            MatchCollection matches = Regex.Matches(candles, @"\{[^{}]*\}");
            foreach (Match match in matches)
            {
                if (token.IsCancellationRequested || !IsActiveFeedSession(symbol, generation)) return applied;
                string obj = match.Value;
                if (!long.TryParse(ExtractNumberOrStringValue(obj, "timeMs"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long timeMs)) continue;
                if (!TryParseFloat(ExtractNumberOrStringValue(obj, "open"), out float open)) continue;
                if (!TryParseFloat(ExtractNumberOrStringValue(obj, "high"), out float high)) continue;
                if (!TryParseFloat(ExtractNumberOrStringValue(obj, "low"), out float low)) continue;
                if (!TryParseFloat(ExtractNumberOrStringValue(obj, "close"), out float close)) continue;
                // Volume is optional: if it fails to parse, the candle is still added, with
                // whatever TryParseFloat leaves in volume.
                TryParseFloat(ExtractNumberOrStringValue(obj, "volume"), out float volume);
                // A minute whose key RememberCandleKey rejects is skipped. This is the same check
                // AppendKlineCandles uses, so one minute arriving from both paths is added only
                // once.
                if (!RememberCandleKey(symbol, timeMs)) continue;
                // The candle spans the visual indexes for timeMs and timeMs + MinuteMs, so each
                // candle covers exactly one minute slot.
                simulator.AddExternalCandleForSymbol(symbol, open, high, low, close, volume, VisualIndexFromTime(symbol, timeMs), VisualIndexFromTime(symbol, timeMs + MinuteMs), spawnCompleteTime, timeMs);
                dataCache?.RecordCandle(symbol, timeMs, open, high, low, close, volume);
                applied++;
            }
            return applied;
        }

        /// <summary>
        /// Queues snapshot trades into progressiveHistoryTrades, newest first, so that older
        /// history is filled in backwards from the present. Unlike the repair path, it does not
        /// check the simulator for trades it already has. A bound of 0 means that side is
        /// unbounded. For example, with minTimeMs=1000 and maxTimeMs=0, a trade at 900 is skipped
        /// and one at 5000 is queued.
        /// </summary>
        int QueueSnapshotTradesForProgressiveHistory(string symbol, int generation, int chartSessionId, string json, long minTimeMs, long maxTimeMs, CancellationToken token)
        {
            // The chart session ID is checked as well as the symbol, so a reopened chart on the
            // same symbol does not receive another session's history.
            if (!IsChartSessionStillValid(symbol, chartSessionId)) return 0;

            var historyTrades = new List<BybitPublicTradeParser.Trade>(512);
            BybitPublicTradeParser.ParseSnapshotTrades(json, historyTrades, false);
            historyTrades.Sort((a, b) => ProgressiveHistoryWindowPlanner.CompareNewestFirst(a.TimeMs, a.TradeId, b.TimeMs, b.TradeId));
            int queued = 0;
            for (int i = 0; i < historyTrades.Count; i++)
            {
                if (token.IsCancellationRequested || !IsChartSessionStillValid(symbol, chartSessionId)) return queued;
                var trade = historyTrades[i];
                if (minTimeMs > 0 && trade.TimeMs < minTimeMs) continue;
                if (maxTimeMs > 0 && trade.TimeMs > maxTimeMs) continue;
                progressiveHistoryTrades.Enqueue(new MarketInboundTrade(symbol, trade.Price, trade.Size, trade.IsBuy, trade.TimeMs, generation, trade.TradeId, chartSessionId));
                queued++;
            }
            return queued;
        }

        /// <summary>
        /// Wraps the arguments into a TickRepairRequest tagged "snapshot-active" and passes it to
        /// the request-based overload. When there is no simulator the session ID is 0.
        /// </summary>
        int ApplySnapshotTrades(string symbol, int generation, string json, float spawnCompleteTime, CancellationToken token, long minTimeMs = 0, long maxTimeMs = 0, int openProfileId = 0, int maxApplied = 0, bool newestFirst = false)
        {
            int sessionId = simulator != null ? simulator.GetChartSessionId(symbol) : 0;
            var request = new TickRepairRequest(symbol, generation, sessionId, minTimeMs, maxTimeMs, 0, "snapshot-active", true);
            return ApplySnapshotTrades(request, json, spawnCompleteTime, token, openProfileId, maxApplied, newestFirst);
        }

        /// <summary>
        /// The request form: the snapshot's trades go through the repair queue under the request,
        /// which the frame drain applies with its session and generation checks; returns how many
        /// were queued.
        /// </summary>
        int ApplySnapshotTrades(TickRepairRequest request, string json, float spawnCompleteTime, CancellationToken token, int openProfileId, int maxApplied, bool newestFirst)
        {
            int queued = EnqueueSnapshotRepairTrades(request, json, token, maxApplied, newestFirst);
            ChartTelemetry.StageOpenProfile(openProfileId, "snapshot_trades_queued", request.Symbol);
            return queued;
        }

        /// <summary>
        /// Turns snapshot trades into queued repair entries and returns how many were queued.
        /// Trades outside the request's StartMs and EndMs are skipped, as are trades the simulator
        /// already holds. Detect-setup requests go to prioritySetupTrades and all others go to
        /// repairTrades.
        /// </summary>
        int EnqueueSnapshotRepairTrades(TickRepairRequest request, string json, CancellationToken token, int maxEnqueued = 0, bool newestFirst = false)
        {
            string symbol = request.Symbol;
            var repairTradeRows = new List<BybitPublicTradeParser.Trade>(512);
            BybitPublicTradeParser.ParseSnapshotTrades(json, repairTradeRows, false);
            // Rows are sorted oldest first, using trade ID as an ordinal tie-break, so the order
            // stays stable when trades share a timestamp. The loop below can then walk the rows in
            // either direction.
            repairTradeRows.Sort((a, b) =>
            {
                int order = a.TimeMs.CompareTo(b.TimeMs);
                return order != 0 ? order : string.CompareOrdinal(a.TradeId, b.TradeId);
            });
            int queued = 0;
            // With newestFirst and 5 rows, i runs 4,3,2,1,0 and stops at -1. Without it, i runs
            // 0..4 and stops at 5.
            int first = newestFirst ? repairTradeRows.Count - 1 : 0;
            int end = newestFirst ? -1 : repairTradeRows.Count;
            int step = newestFirst ? -1 : 1;
            for (int i = first; i != end; i += step)
            {
                if (token.IsCancellationRequested || !IsTickRepairRequestStillValid(request)) return queued;
                // A maxEnqueued of 0 means no cap. With a cap of 100 and newestFirst, only the 100
                // newest trades that pass the checks are queued.
                if (maxEnqueued > 0 && queued >= maxEnqueued) return queued;
                var trade = repairTradeRows[i];
                if (request.StartMs > 0 && trade.TimeMs < request.StartMs) continue;
                if (request.EndMs > 0 && trade.TimeMs > request.EndMs) continue;
                // This check by time, price, size, side and trade ID keeps repair from duplicating
                // trades the chart already shows.
                if (simulator != null && simulator.HasExternalTradeForSymbol(symbol, trade.TimeMs, trade.Price, trade.Size, trade.IsBuy, trade.TradeId))
                    continue;
                var inbound = new MarketInboundTrade(symbol, trade.Price, trade.Size, trade.IsBuy, trade.TimeMs, request.Generation, trade.TradeId, request.ChartSessionId);
                // Stores the enqueue time from realtimeSinceStartup with the entry, along with the
                // request, so later consumers can check validity and age.
                var queuedRepair = new QueuedRepairTrade(request, inbound, request.Source, Time.realtimeSinceStartup);
                if (IsDetectSetupRepairRequest(request))
                    prioritySetupTrades.Enqueue(queuedRepair);
                else
                    repairTrades.Enqueue(queuedRepair);
                queued++;
            }
            return queued;
        }

        /// <summary>
        /// Adds kline candles through the same key check and the same dataCache recording as
        /// ApplySnapshotCandles. It stops early, returning the count so far, when the session
        /// changes.
        /// </summary>
        int AppendKlineCandles(string symbol, int generation, List<KlinePoint> klines, float spawnCompleteTime)
        {
            if (simulator == null || !IsActiveFeedSession(symbol, generation)) return 0;
            int appended = 0;
            for (int i = 0; i < klines.Count; i++)
            {
                if (!IsActiveFeedSession(symbol, generation)) return appended;
                var k = klines[i];
                if (!RememberCandleKey(symbol, k.TimeMs)) continue;
                simulator.AddExternalCandleForSymbol(symbol, k.Open, k.High, k.Low, k.Close, k.Volume, VisualIndexFromTime(symbol, k.TimeMs), VisualIndexFromTime(symbol, k.TimeMs + MinuteMs), spawnCompleteTime, k.TimeMs);
                dataCache?.RecordCandle(symbol, k.TimeMs, k.Open, k.High, k.Low, k.Close, k.Volume);
                appended++;
            }
            return appended;
        }

        /// <summary>
        /// Fetches up to 1000 recent linear-contract trades. The relative path depends on the base
        /// address of the Http client. A non-success status throws from GetStringAsync, while a
        /// missing result list returns an empty list.
        /// </summary>
        static async Task<List<HistoricalTrade>> FetchRecentTradesAsync(string symbol, CancellationToken token)
        {
            const int limit = RecentTradeLimit;
            string url = "/v5/market/recent-trade?category=linear&symbol=" + Uri.EscapeDataString(symbol) + "&limit=" + limit.ToString(CultureInfo.InvariantCulture);
            string json = await GetStringAsync(url, token);
            string result = ExtractObject(json, "\"result\"");
            string list = ExtractArray(result, "\"list\"");
            var trades = new List<HistoricalTrade>(limit);
            if (string.IsNullOrEmpty(list)) return trades;
            MatchCollection matches = Regex.Matches(list, @"\{[^{}]*\}");
            foreach (Match match in matches)
            {
                string obj = match.Value;
                string priceText = ExtractStringValue(obj, "price");
                string sideText = ExtractStringValue(obj, "side");
                string sizeText = ExtractStringValue(obj, "size");
                string timeText = ExtractStringValue(obj, "time");
                string execId = ExtractStringValue(obj, "execId");
                if (!TryParseFloat(priceText, out float price)) continue;
                if (!TryParseFloat(sizeText, out float size)) continue;
                // A trade whose time does not parse is still added, with a timestamp of 0. Trades
                // whose price or size does not parse are dropped.
                long.TryParse(timeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ts);
                // Only the exact text "Buy" counts as a buy, and execId becomes the trade ID.
                trades.Add(new HistoricalTrade(price, size, sideText == "Buy", ts, execId));
            }
            return trades;
        }

        /// <summary>
        /// Throws HttpRequestException on a non-success status, so callers never get an error body
        /// back as data.
        /// </summary>
        static async Task<string> GetStringAsync(string url, CancellationToken token)
        {
            using (HttpResponseMessage response = await Http.GetAsync(url, token))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }

        /// <summary>
        /// Decompresses the body by hand when Content-Encoding lists gzip. Otherwise it uses the
        /// content's own string decoding. The gzip path always decodes as UTF-8.
        /// </summary>
        static async Task<string> ReadSnapshotContentAsStringAsync(HttpResponseMessage response)
        {
            response.EnsureSuccessStatusCode();
            bool gzip = false;
            foreach (string encoding in response.Content.Headers.ContentEncoding)
            {
                if (string.Equals(encoding, "gzip", StringComparison.OrdinalIgnoreCase))
                {
                    gzip = true;
                    break;
                }
            }
            if (!gzip) return await response.Content.ReadAsStringAsync();
            using (MemoryStream raw = new MemoryStream(await response.Content.ReadAsByteArrayAsync()))
            using (GZipStream stream = new GZipStream(raw, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                stream.CopyTo(output);
                return Encoding.UTF8.GetString(output.ToArray());
            }
        }

        /// <summary>
        /// Returns at most 180 characters of the response body with line breaks turned into spaces,
        /// so the text fits on one log line. An empty body or any read failure gives an empty
        /// string.
        /// </summary>
        static async Task<string> ReadHttpErrorSnippetAsync(HttpResponseMessage response)
        {
            try
            {
                string text = await response.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(text)) return string.Empty;
                text = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
                return text.Length <= 180 ? text : text.Substring(0, 180);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Looks up one symbol through instruments-info and returns the first entry with Trading
        /// status, or an empty string. HttpClient.GetStringAsync throws on a non-success status.
        /// </summary>
        static async Task<string> TryResolveSymbolAsync(string symbol)
        {
            string url = "/v5/market/instruments-info?category=linear&symbol=" + Uri.EscapeDataString(symbol);
            string json = await Http.GetStringAsync(url);
            return FirstTradingSymbol(json, symbol);
        }

        /// <summary>
        /// Among Trading instruments for the base coin, it returns the first symbol ending in
        /// "USDT". If none ends in "USDT", it returns the first Trading symbol, or an empty string
        /// if there are none.
        /// </summary>
        static async Task<string> TryResolveByBaseCoinAsync(string baseCoin)
        {
            if (string.IsNullOrEmpty(baseCoin)) return string.Empty;
            string url = "/v5/market/instruments-info?category=linear&baseCoin=" + Uri.EscapeDataString(baseCoin);
            string json = await Http.GetStringAsync(url);
            string fallback = string.Empty;
            foreach (string currentSymbol in EnumerateTradingSymbols(json))
            {
                if (currentSymbol.EndsWith("USDT", StringComparison.Ordinal)) return currentSymbol;
                if (string.IsNullOrEmpty(fallback)) fallback = currentSymbol;
            }
            return fallback;
        }

        /// <summary>
        /// Returns a USDT symbol only when exactly one Trading USDT instrument has a base that
        /// starts with the prefix. It reads up to 12 pages of 1000 instruments. Given "PEP", the
        /// base of "PEPEUSDT" is "PEPE", which matches, and a second match makes the result empty
        /// at once.
        /// </summary>
        static async Task<string> TryResolveUniquePrefixAsync(string prefix)
        {
            if (string.IsNullOrEmpty(prefix)) return string.Empty;
            string matchSymbol = string.Empty;
            int matches = 0;
            string cursor = string.Empty;
            for (int page = 0; page < 12; page++)
            {
                string url = "/v5/market/instruments-info?category=linear&limit=1000";
                if (!string.IsNullOrEmpty(cursor)) url += "&cursor=" + Uri.EscapeDataString(cursor);
                string json = await Http.GetStringAsync(url);
                string result = ExtractObject(json, "\"result\"");
                foreach (string currentSymbol in EnumerateTradingSymbols(json))
                {
                    if (!currentSymbol.EndsWith("USDT", StringComparison.Ordinal)) continue;
                    // Drops the 4-character "USDT" suffix before the prefix test, so that the
                    // prefix is compared against the base coin only.
                    if (!currentSymbol.Substring(0, currentSymbol.Length - 4).StartsWith(prefix, StringComparison.Ordinal)) continue;
                    matchSymbol = currentSymbol;
                    if (++matches > 1) return string.Empty;
                }
                string nextCursor = ExtractStringValue(result, "nextPageCursor");
                // Stops when there is no cursor or the same cursor comes back, so the loop cannot
                // fetch one page forever.
                if (string.IsNullOrEmpty(nextCursor) || nextCursor == cursor) break;
                cursor = nextCursor;
            }
            return matches == 1 ? matchSymbol : string.Empty;
        }

        static string FirstTradingSymbol(string json, string preferred)
        {
            foreach (string currentSymbol in EnumerateTradingSymbols(json))
            {
                // Both branches return the same value, so the result is the first Trading symbol
                // whatever preferred is.
                return currentSymbol == preferred ? currentSymbol : currentSymbol;
            }
            return string.Empty;
        }

        static IEnumerable<string> EnumerateTradingSymbols(string json)
        {
            // Pairs each symbol with the nearest "status" after it. The tempered group stops a
            // match from crossing into the next "symbol" key, and Singleline lets it span line
            // breaks inside pretty-printed JSON.
            foreach (Match match in Regex.Matches(json, @"\""symbol\""\s*:\s*\""(?<symbol>[^\""]+)\""(?:(?!\""symbol\""\s*:).)*?\""status\""\s*:\s*\""(?<status>[^\""]+)\""", RegexOptions.Singleline))
            {
                if (match.Groups["status"].Value == "Trading") yield return match.Groups["symbol"].Value;
            }
        }

        /// <summary>
        /// Returns an empty string for replay queries, meaning those containing " REPLAY" or "#".
        /// Otherwise it removes slashes, dashes, underscores and spaces and uppercases the rest, so
        /// " btc/usdt " and "BTC-USDT" both become "BTCUSDT".
        /// </summary>
        static string NormalizeSymbolQuery(string query)
        {
            if ((query ?? string.Empty).IndexOf(" REPLAY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                (query ?? string.Empty).Contains("#")) return string.Empty;
            return (query ?? string.Empty)
                .Trim()
                .ToUpperInvariant()
                .Replace("/", "")
                .Replace("-", "")
                .Replace("_", "")
                .Replace(" ", "");
        }

        static string ExtractTopicSymbol(string json)
        {
            return BybitPublicTradeParser.ExtractTopicSymbol(json);
        }

        /// <summary>
        /// If either side normalizes to empty, for example a missing topic symbol, the trade is
        /// accepted as current.
        /// </summary>
        static bool IsCurrentTradeSymbol(string tradeSymbol, string currentSymbol)
        {
            string normalizedTrade = NormalizeSymbolQuery(tradeSymbol);
            string normalizedCurrent = NormalizeSymbolQuery(currentSymbol);
            if (string.IsNullOrEmpty(normalizedTrade) || string.IsNullOrEmpty(normalizedCurrent)) return true;
            return normalizedTrade == normalizedCurrent;
        }

        /// <summary>
        /// True only when the external feed is on, the generation matches activeFeedGeneration, and
        /// the normalized symbol equals both the subscribed symbol and the simulator's current
        /// symbol. A replay query normalizes to empty, so it is never active.
        /// </summary>
        bool IsActiveFeedSession(string symbol, int generation)
        {
            string normalizedSymbol = NormalizeSymbolQuery(symbol);
            string normalizedSubscribed = NormalizeSymbolQuery(subscribedSymbol);
            string normalizedCurrent = simulator != null ? NormalizeSymbolQuery(simulator.CurrentSymbol) : string.Empty;
            return simulator != null && simulator.UseExternalFeed && generation == activeFeedGeneration &&
                   !string.IsNullOrEmpty(normalizedSymbol) && normalizedSymbol == normalizedSubscribed &&
                   normalizedSymbol == normalizedCurrent;
        }

        /// <summary>
        /// Looser than IsActiveFeedSession. It needs the generation to match and the symbol to be
        /// in tradeSubscribedSymbols, but it does not require UseExternalFeed or that the symbol is
        /// the one on screen.
        /// </summary>
        bool IsTradeFeedSession(string symbol, int generation)
        {
            string normalizedSymbol = NormalizeSymbolQuery(symbol);
            return simulator != null && generation == activeFeedGeneration &&
                   !string.IsNullOrEmpty(normalizedSymbol) && tradeSubscribedSymbols.Contains(normalizedSymbol);
        }

        void ParseOrderBook(string json, int generation)
        {
            string topicSymbol = ExtractTopicSymbol(json);
            if (!IsActiveFeedSession(topicSymbol, generation)) return; // ignore orderbook for a stale/retargeted symbol
            string data = ExtractObject(json, "\"data\"");
            if (string.IsNullOrEmpty(data)) return;
            // A snapshot is detected by exact substring, so it only works when there is no
            // whitespace around the colon. Anything else is applied as a delta on top of the
            // current book.
            bool snapshot = json.Contains("\"type\":\"snapshot\"");
            // The lock ensures that readers of bids and asks never see a book that has been
            // cleared but not yet refilled.
            lock (bookLock)
            {
                if (snapshot)
                {
                    bids.Clear();
                    asks.Clear();
                }
                ApplyBookSide(data, "\"b\"", bids);
                ApplyBookSide(data, "\"a\"", asks);
            }
            // The generation is enqueued after the lock is released, so the consumer can ignore
            // redraws for a generation that is no longer current.
            bookDirty.Enqueue(generation);
        }

        /// <summary>
        /// Applies [price, size] string pairs to one side of the book. A size of 0 or less removes
        /// the level, so ["100.5","0"] deletes 100.5, while ["100.5","2"] sets it to 2.
        /// </summary>
        static void ApplyBookSide(string data, string key, SortedDictionary<float, float> side)
        {
            string arr = ExtractArray(data, key);
            if (string.IsNullOrEmpty(arr)) return;
            MatchCollection matches = Regex.Matches(arr, @"\[\s*\""(?<p>[-0-9.]+)\""\s*,\s*\""(?<s>[-0-9.]+)\""\s*\]");
            foreach (Match match in matches)
            {
                if (!TryParseFloat(match.Groups["p"].Value, out float price)) continue;
                if (!TryParseFloat(match.Groups["s"].Value, out float size)) continue;
                if (size <= 0) side.Remove(price); else side[price] = size;
            }
        }

        /// <summary>
        /// Finds the first occurrence of the key anywhere in the text, including inside nested
        /// objects, and returns the first balanced object that starts after it. It returns an empty
        /// string if either is missing.
        /// </summary>
        static string ExtractObject(string json, string key)
        {
            int i = json.IndexOf(key, StringComparison.Ordinal);
            if (i < 0) return string.Empty;
            int start = json.IndexOf('{', i);
            return ExtractBalanced(json, start, '{', '}');
        }

        static string ExtractArray(string json, string key)
        {
            int i = json.IndexOf(key, StringComparison.Ordinal);
            if (i < 0) return string.Empty;
            int start = json.IndexOf('[', i);
            return ExtractBalanced(json, start, '[', ']');
        }

        /// <summary>
        /// Counts depth from the opening character and returns the span at which depth falls back
        /// to 0. Given {"a":{"b":1}}, it returns the whole text. Brackets inside quoted strings are
        /// ignored, and unbalanced input gives an empty string.
        /// </summary>
        static string ExtractBalanced(string json, int start, char open, char close)
        {
            if (start < 0) return string.Empty;
            int depth = 0;
            bool inString = false;
            for (int i = start; i < json.Length; i++)
            {
                char c = json[i];
                // A quote preceded by a backslash does not toggle the in-string state, so escaped
                // quotes inside values do not end the string.
                if (c == '"' && (i == 0 || json[i - 1] != '\\')) inString = !inString;
                if (inString) continue;
                if (c == open) depth++;
                else if (c == close)
                {
                    depth--;
                    if (depth == 0) return json.Substring(start, i - start + 1);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the quoted value up to the next double quote, or an empty string when the key is
        /// missing or its value is not quoted.
        /// </summary>
        static string ExtractStringValue(string json, string key)
        {
            Match match = Regex.Match(json, "\\\"" + Regex.Escape(key) + "\\\"\\s*:\\s*\\\"(?<v>[^\\\"]*)\\\"");
            if (!match.Success) return string.Empty;
            return match.Groups["v"].Value;
        }

        /// <summary>
        /// Matches only unquoted integers or plain decimals with an optional minus sign. It has no
        /// exponent form, unlike ExtractNumberOrStringValue.
        /// </summary>
        static string ExtractNumberValue(string json, string key)
        {
            Match match = Regex.Match(json, "\\\"" + Regex.Escape(key) + "\\\"\\s*:\\s*(?<v>-?\\d+(?:\\.\\d+)?)");
            if (!match.Success) return string.Empty;
            return match.Groups["v"].Value;
        }

        /// <summary>
        /// Tries the quoted form first, because the exchange sends numbers as strings. An empty
        /// quoted value falls through to the bare numeric form, which also accepts exponents such
        /// as 1.5e-3.
        /// </summary>
        static string ExtractNumberOrStringValue(string json, string key)
        {
            string quoted = ExtractStringValue(json, key);
            if (!string.IsNullOrEmpty(quoted)) return quoted;
            Match match = Regex.Match(json, "\\\"" + Regex.Escape(key) + "\\\"\\s*:\\s*(?<v>-?\\d+(?:\\.\\d+)?(?:[eE][+-]?\\d+)?)");
            return match.Success ? match.Groups["v"].Value : string.Empty;
        }

        /// <summary>
        /// The match is case-insensitive, and a missing key gives false.
        /// </summary>
        static bool ExtractBoolValue(string json, string key)
        {
            Match match = Regex.Match(json, "\\\"" + Regex.Escape(key) + "\\\"\\s*:\\s*(?<v>true|false)", RegexOptions.IgnoreCase);
            return match.Success && string.Equals(match.Groups["v"].Value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
