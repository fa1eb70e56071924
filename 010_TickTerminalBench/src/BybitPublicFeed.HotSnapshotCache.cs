/*
 * Fetches short trade snapshots from the market cache service over HTTP and keeps them in a
 * bounded per-symbol cache. From there they go either to a chart being opened or to a warmup queue
 * that is drained in small time-budgeted batches. Failed or timed-out fetches are put back on the
 * request queue. All cache, queue and counter state is shared under hotSnapshotLock. The same
 * class also restores locally cached candles and trades into the simulator and pulls exchange
 * 1-minute klines in chunks to fill a visible range.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace TickTerminalBench
{
public sealed partial class BybitPublicFeed : MonoBehaviour
	{
		/// <summary>
		/// The lifecycle, chart lifetime and session are captured before any await so the code can
		/// tell afterwards whether the result belongs to a warmup or chart that has since been
		/// replaced. Whatever the outcome, the finally block removes the symbol from the in-flight
		/// set so a later request for it can start.
		/// </summary>
		private async Task PrefetchHotSnapshotAsync(string symbol)
		{
			int lifecycle = warmupLifecycle;
			long chartLifetime = simulator != null ? simulator.GetChartLifetimeId(symbol) : 0;
			// The session is only read when a chart lifetime exists; otherwise it stays 0, and the
			// warmup enqueue below also requires chartLifetime > 0.
			int warmupSession = chartLifetime > 0 ? simulator.GetChartSessionId(symbol) : 0;
			long startMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			var requestWatch = Stopwatch.StartNew();
			long requestMs = 0;
			long readMs = 0;
			long countMs = 0;
			try
			{
				string baseUrl = marketCacheServiceUrl.Trim().TrimEnd('/');
				// For symbol BTCUSDT this gives
				// ".../api/hot-snapshot?symbol=BTCUSDT&seconds=60&maxTrades=8000&tradesOnly=1".
				// The symbol is escaped, and the numbers are formatted with the invariant culture
				// so the query never depends on locale.
				string url = baseUrl + "/api/hot-snapshot?symbol=" + Uri.EscapeDataString(symbol) +
					"&seconds=" + HotSnapshotPrefetchSeconds.ToString(CultureInfo.InvariantCulture) +
					"&maxTrades=" + HotSnapshotMaxTrades.ToString(CultureInfo.InvariantCulture) +
					"&tradesOnly=1";
				// The 1200 ms token is passed only to the GET call; a timeout lands in the
				// OperationCanceledException handler. The content read and parsing below do not
				// take this token.
				using (var timeout = new CancellationTokenSource(HotSnapshotPrefetchTimeoutMs))
				using (HttpResponseMessage response = await CacheBackgroundHttp.GetAsync(url, timeout.Token))
				{
					// A non-success status throws here and reaches the general catch, which
					// requeues the symbol and logs the exception type.
					response.EnsureSuccessStatusCode();
					requestWatch.Stop();
					requestMs = requestWatch.ElapsedMilliseconds;
					var readWatch = Stopwatch.StartNew();
					// Reading and parsing run on the thread pool so the main thread is not
					// blocked; each stage is timed separately for the telemetry line.
					string json = await Task.Run(() => ReadSnapshotContentAsStringAsync(response));
					readWatch.Stop();
					readMs = readWatch.ElapsedMilliseconds;
					var countWatch = Stopwatch.StartNew();
					var snapshotTrades = new List<BybitPublicTradeParser.Trade>(512);
					int tradeCount = await Task.Run(() => BybitPublicTradeParser.ParseSnapshotTrades(json, snapshotTrades, false));
					var peaks = await Task.Run(() => CapacitySnapshotPeaks(snapshotTrades));
					// After the awaits the component may have been destroyed or disabled, or a new
					// warmup lifecycle may have started. In that case the result is dropped
					// without caching. Because this is a normal return, it is neither counted as a
					// failure nor requeued.
					if (this == null || !isActiveAndEnabled || lifecycle != warmupLifecycle)
					{
						return;
					}
					// Oldest starts at 0 meaning unset, and non-positive times are skipped.
					// Example: times 0, 1000, 900 give oldest 900 and newest 1000.
					long oldestMs = 0;
					long newestMs = 0;
					for (int i = 0; i < snapshotTrades.Count; i++)
					{
						long tradeTime = snapshotTrades[i].TimeMs;
						if (tradeTime <= 0)
						{
							continue;
						}
						oldestMs = oldestMs <= 0 ? tradeTime : Math.Min(oldestMs, tradeTime);
						newestMs = Math.Max(newestMs, tradeTime);
					}
					countWatch.Stop();
					countMs = countWatch.ElapsedMilliseconds;
					// A body containing the text "error", zero parsed trades, or no positive trade
					// time is treated as empty. It is logged but not counted as a failure and not
					// requeued.
					if (string.IsNullOrEmpty(json) || json.Contains("\"error\"") || tradeCount <= 0 || newestMs <= 0)
					{
						ChartTelemetry.Log(
							"chart_hot_prefetch_empty",
							symbol,
							"elapsedMs=" + PrefetchElapsedMs(startMs) +
							" requestMs=" + requestMs.ToString(CultureInfo.InvariantCulture) +
							" readMs=" + readMs.ToString(CultureInfo.InvariantCulture) +
							" countMs=" + countMs.ToString(CultureInfo.InvariantCulture));
						return;
					}
					long fetchedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
					// Any earlier snapshot for the symbol is replaced. The counters and latency
					// are updated, and the cache is trimmed back to its bound, all within one
					// lock.
					lock (hotSnapshotLock)
					{
						hotSnapshots[symbol] =
							new HotSnapshot(json, fetchedAtMs, tradeCount, oldestMs, newestMs)
							{
								PeakSecond = peaks.Item1,
								Peak100ms = peaks.Item2
							};
						hotSnapshotCompleted++;
						// Latency runs from the start of the call to the end of parsing, so it
						// includes both the read and the parse.
						hotSnapshotLastLatencyMs = Math.Max(0, fetchedAtMs - startMs);
						hotSnapshotLatencyTotalMs += hotSnapshotLastLatencyMs;
						TrimHotSnapshotCacheLocked(fetchedAtMs);
					}
					bool queuedForWarmup;
					lock (hotSnapshotLock) { queuedForWarmup = hotSnapshotWarmupSymbols.Contains(symbol); }
					// Trades are queued for warmup only under these conditions: the symbol was
					// requested for warmup, it is not the simulator's current symbol, no trade
					// replay is running, and the chart still has the lifetime and session captured
					// at the start. Otherwise trades could land on a chart reopened in the
					// meantime.
					if (queuedForWarmup
						&& symbol != NormalizeSymbolQuery(simulator != null ? simulator.CurrentSymbol : string.Empty)
						&& simulator != null && !simulator.IsTradeReplay
						&& chartLifetime > 0 && simulator.GetChartLifetimeId(symbol) == chartLifetime
						&& simulator.GetChartSessionId(symbol) == warmupSession)
					{
						// The already parsed trade list is handed over rather than the JSON, so
						// the pump does not parse again.
						warmupSnapshots.Enqueue(symbol, warmupSession, snapshotTrades, chartLifetime);
					}
					ChartTelemetry.Log(
						"chart_hot_prefetch_done",
						symbol,
						"elapsedMs=" + PrefetchElapsedMs(startMs) +
						" requestMs=" + requestMs.ToString(CultureInfo.InvariantCulture) +
						" readMs=" + readMs.ToString(CultureInfo.InvariantCulture) +
						" countMs=" + countMs.ToString(CultureInfo.InvariantCulture) +
						" bytes=" + json.Length.ToString(CultureInfo.InvariantCulture) +
						" trades=" + tradeCount.ToString(CultureInfo.InvariantCulture) +
						" oldestMs=" + oldestMs.ToString(CultureInfo.InvariantCulture) +
						" newestMs=" + newestMs.ToString(CultureInfo.InvariantCulture) +
						" marketAgeMs=" + Math.Max(0, fetchedAtMs - newestMs).ToString(CultureInfo.InvariantCulture));
				}
			}
			catch (OperationCanceledException)
			{
				RequeueHotSnapshotAfterFailure(symbol);
				// Timeouts go through the throttled logger, with the symbol carried in the detail
				// text instead of the key field.
				ChartTelemetry.LogThrottled(
					"chart_hot_prefetch_timeout",
					string.Empty,
					"symbol=" + SafeTelemetry(symbol) +
					" elapsedMs=" + PrefetchElapsedMs(startMs) +
					" requestMs=" + requestMs.ToString(CultureInfo.InvariantCulture) +
					" readMs=" + readMs.ToString(CultureInfo.InvariantCulture) +
					" countMs=" + countMs.ToString(CultureInfo.InvariantCulture));
			}
			catch (Exception ex)
			{
				RequeueHotSnapshotAfterFailure(symbol);
				ChartTelemetry.Log(
					"chart_hot_prefetch_failed",
					symbol,
					"elapsedMs=" + PrefetchElapsedMs(startMs) +
					" requestMs=" + requestMs.ToString(CultureInfo.InvariantCulture) +
					" readMs=" + readMs.ToString(CultureInfo.InvariantCulture) +
					" countMs=" + countMs.ToString(CultureInfo.InvariantCulture) +
					" error=" + ex.GetType().Name);
			}
			finally
			{
				lock (hotSnapshotLock)
				{
					hotSnapshotRequestsInFlight.Remove(symbol);
				}
			}
		}
		/// <summary>
		/// Applies queued warmup trades for at most the given budget of stopwatch milliseconds per
		/// call. Batches whose chart session has since changed are rejected by the first callback.
		/// Each finished batch is completed through FinishPrefetchedHotSnapshotApply. The call
		/// returns how many items were processed.
		/// </summary>
		private void PumpWarmupSnapshots()
		{
			// Nothing is drained during trade replay, so queued batches wait until replay ends.
			if (warmupSnapshots.Count == 0 || simulator == null || simulator.IsTradeReplay)
			{
				return;
			}
			Stopwatch watch = Stopwatch.StartNew();
			int processed = warmupSnapshots.Pump(
				batch => simulator != null && simulator.GetChartSessionId(batch.Symbol) == batch.Session,
				(batch, trade) => ApplyHotSnapshotTrade(trade, batch.Symbol, batch.Session),
				batch => FinishPrefetchedHotSnapshotApply(batch.Symbol, batch.Session, 0, null),
				() => watch.Elapsed.TotalMilliseconds,
				2.0,
				64);
			if (processed > 0)
			{
				ChartTelemetry.LogThrottled(
					"slot_prewarm_apply_budget",
					string.Empty,
					"processed=" + processed +
					" pendingSnapshots=" + warmupSnapshots.Count +
					" workMs=" + watch.Elapsed.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture));
			}
		}
		/// <summary>
		/// Counts the failure and queues a retry with priority -10, with a time 2500 ms ahead as
		/// the third value. If a request for the symbol is already queued, it is left untouched so
		/// the existing entry is not overwritten.
		/// </summary>
		private void RequeueHotSnapshotAfterFailure(string symbol)
		{
			long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			lock (hotSnapshotLock)
			{
				hotSnapshotFailed++;
				if (!hotSnapshotRequestsQueued.ContainsKey(symbol))
				{
					hotSnapshotRequestsQueued[symbol] = new HotSnapshotRequest(-10, nowMs, nowMs + HotSnapshotPrefetchRetryCooldownMs);
					TrimHotSnapshotRequestQueueLocked();
				}
			}
		}
		/// <summary>
		/// Clamped at 0 so a clock step backwards never produces a negative duration.
		/// </summary>
		private static string PrefetchElapsedMs(long startMs)
		{
			long elapsedMs = Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - startMs);
			return elapsedMs.ToString(CultureInfo.InvariantCulture);
		}
		/// <summary>
		/// Age is the larger of time since fetch and time since the newest trade, so a freshly
		/// fetched snapshot of old trades still counts as old. Example: fetched 1 s ago with the
		/// newest trade 6 s ago gives age 6000, which is over 5000, so the entry is evicted and
		/// counted as a miss. Stale entries are only removed lazily, here.
		/// </summary>
		private bool TryGetHotSnapshot(string symbol, out string json, out int tradeCount, out long ageMs)
		{
			json = string.Empty;
			tradeCount = 0;
			ageMs = 0;
			string normalized = NormalizeSymbolQuery(symbol);
			long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			lock (hotSnapshotLock)
			{
				HotSnapshot snapshot;
				if (!hotSnapshots.TryGetValue(normalized, out snapshot))
				{
					hotSnapshotMisses++;
					return false;
				}
				ageMs = Math.Max(nowMs - snapshot.FetchedAtMs, nowMs - snapshot.NewestTradeTimeMs);
				if (ageMs > HotSnapshotPrefetchTtlMs)
				{
					hotSnapshots.Remove(normalized);
					hotSnapshotMisses++;
					return false;
				}
				json = snapshot.Json;
				tradeCount = snapshot.TradeCount;
				hotSnapshotHits++;
				return true;
			}
		}
		/// <summary>
		/// Returns true only on a cache hit where at least one trade was applied and the feed
		/// session is still active afterwards. When the session went stale during the apply, the
		/// counters are still updated but false is returned.
		/// </summary>
		private bool TryApplyPrefetchedHotSnapshot(
			string symbol,
			int generation,
			float spawnCompleteTime,
			CancellationToken token,
			int openProfileId = 0)
		{
			string json;
			int cachedTrades;
			long ageMs;
			if (!TryGetHotSnapshot(symbol, out json, out cachedTrades, out ageMs))
			{
				return false;
			}
			ChartTelemetry.StageOpenProfile(openProfileId, "hot_prefetch_apply_start", symbol, "ageMs=" + ageMs.ToString(CultureInfo.InvariantCulture) + " cachedTrades=" + cachedTrades.ToString(CultureInfo.InvariantCulture));
			float hotApplyStart = Time.realtimeSinceStartup;
			int loaded = ApplySnapshotTrades(
				symbol,
				generation,
				json,
				spawnCompleteTime,
				token,
				0,
				0,
				openProfileId,
				FastOpenDirectApplyMaxTrades,
				true);
			ChartTelemetry.Log(
				"feed_cache_service_prefetch_applied",
				symbol,
				"elapsedMs=" + ChartTelemetry.Ms(hotApplyStart) +
				" ageMs=" + ageMs.ToString(CultureInfo.InvariantCulture) +
				" cachedTrades=" + cachedTrades.ToString(CultureInfo.InvariantCulture) +
				" trades=" + loaded.ToString(CultureInfo.InvariantCulture));
			ChartTelemetry.StageOpenProfile(
				openProfileId,
				"hot_prefetch_apply_done",
				symbol,
				"elapsedMs=" + ChartTelemetry.Ms(hotApplyStart) +
					" trades=" + loaded.ToString(CultureInfo.InvariantCulture));
			if (loaded <= 0)
			{
				return false;
			}
			// CachedTradeCount accumulates across opens, while RestoredTradeCount is replaced with
			// this apply's count.
			CachedTradeCount += loaded;
			RestoredTradeCount = loaded;
			return IsActiveFeedSession(symbol, generation);
		}

		/// <summary>
		/// Removes at most one entry per call: the one fetched earliest. Ties keep the first one
		/// found. Since this runs after every insert, a cache at 128 entries returns to 128 after
		/// each addition.
		/// </summary>
		private void TrimHotSnapshotCacheLocked(long nowMs)
		{
			const int maxEntries = HotSnapshotPrefetchMaxEntries;
			if (hotSnapshots.Count <= maxEntries)
			{
				return;
			}
			string oldest = string.Empty;
			long oldestAge = long.MinValue;
			foreach (var pair in hotSnapshots)
			{
				long age = nowMs - pair.Value.FetchedAtMs;
				if (age <= oldestAge)
				{
					continue;
				}
				oldestAge = age;
				oldest = pair.Key;
			}
			if (!string.IsNullOrEmpty(oldest))
			{
				hotSnapshots.Remove(oldest);
			}
		}

		/// <summary>
		/// Evicts until at most 96 remain. Each pass removes the lowest priority, and among equal
		/// priorities the most recently requested one. Example: entries 0@100, -10@200 and -10@300
		/// lose -10@300 first. This means retries queued with priority -10 go before normal
		/// requests. If no candidate is picked, the method returns so the loop cannot spin.
		/// </summary>
		private void TrimHotSnapshotRequestQueueLocked()
		{
			const int maxPending = HotSnapshotPrefetchMaxQueued;
			while (hotSnapshotRequestsQueued.Count > maxPending)
			{
				string weakest = string.Empty;
				int weakestPriority = int.MaxValue;
				long newestRequestedAt = long.MinValue;
				foreach (var pair in hotSnapshotRequestsQueued)
				{
					HotSnapshotRequest request = pair.Value;
					if (request.Priority >= weakestPriority &&
						(request.Priority != weakestPriority || request.RequestedAtMs <= newestRequestedAt))
					{
						continue;
					}
					weakestPriority = request.Priority;
					newestRequestedAt = request.RequestedAtMs;
					weakest = pair.Key;
				}
				if (string.IsNullOrEmpty(weakest))
				{
					return;
				}
				hotSnapshotRequestsQueued.Remove(weakest);
			}
		}

		private static int CountSnapshotTrades(string json)
		{
			return BybitPublicTradeParser.CountSnapshotTrades(json);
		}

		/// <summary>
		/// Loads the last 60 minutes (3,600,000 ms) of cached 1-minute candles and adds each one to
		/// the simulator, spanning the visual indexes from its start time to one minute later.
		/// Candles for which RememberCandleKey returns false are skipped. If the session changes
		/// partway through, the index reached so far is returned.
		/// </summary>
		private async Task<CachedCandleRestoreResult> RestoreCachedCandlesAsync(string symbol, int generation, long nowMs, float spawnCompleteTime, CancellationToken token)
		{
			if (dataCache == null || simulator == null || !IsActiveFeedSession(symbol, generation))
			{
				return default(CachedCandleRestoreResult);
			}
			long latestCandleMs = 0;
			long earliestMs = nowMs - TimeSpan.FromMinutes(CoreChartHistoryMinutes).Ticks / TimeSpan.TicksPerMillisecond;
			var cachedCandles = new List<CachedMarketCandle>(360);
			await dataCache.LoadAndCopyRecentCandlesAsync(symbol, earliestMs, nowMs, cachedCandles, token);
			for (int index = 0; index < cachedCandles.Count && !token.IsCancellationRequested; index++)
			{
				if (!IsActiveFeedSession(symbol, generation))
				{
					return new CachedCandleRestoreResult(index, latestCandleMs);
				}
				CachedMarketCandle candle = cachedCandles[index];
				if (!RememberCandleKey(symbol, candle.TimeMs))
				{
					continue;
				}
				simulator.AddExternalCandleForSymbol(symbol, 
					candle.Open,
					candle.High,
					candle.Low,
					candle.Close,
					candle.Volume,
					VisualIndexFromTime(symbol, candle.TimeMs),
					VisualIndexFromTime(symbol, candle.TimeMs + MinuteMs),
					spawnCompleteTime,
					candle.TimeMs);
				latestCandleMs = Math.Max(latestCandleMs, candle.TimeMs);
			}
			// The count here includes candles skipped as already known, not only those added.
			return new CachedCandleRestoreResult(cachedCandles.Count, latestCandleMs);
		}

		/// <summary>
		/// The in-flight flag is always cleared in finally. A stale result returns with the "FILL
		/// GAP" status still shown. When zero candles are applied, the earlier status is restored.
		/// Cancellation is excluded by the filter, so it propagates to the caller.
		/// </summary>
		private async Task BackfillVisibleRangeAsync(string symbol, int generation, long startMs, long endMs, CancellationToken token)
		{
			visibleRangeBackfillInFlight = true;
			string previousStatus = Status;
			try
			{
				SetRepairStatus("FILL GAP " + symbol);
				Debug.Log("Visible range candle backfill start symbol=" + symbol +
					" startMs=" + startMs.ToString(CultureInfo.InvariantCulture) +
					" endMs=" + endMs.ToString(CultureInfo.InvariantCulture));
				List<KlinePoint> fetched = await FetchKlinesAsync(symbol, startMs, endMs, token);
				if (!IsActiveFeedSession(symbol, generation))
				{
					Debug.Log("Visible range candle backfill stale symbol=" + symbol + " fetched=" + fetched.Count.ToString(CultureInfo.InvariantCulture));
					return;
				}
				int applied = AppendKlineCandles(symbol, generation, fetched, Time.time);
				Debug.Log("Visible range candle backfill done symbol=" + symbol +
					" fetched=" + fetched.Count.ToString(CultureInfo.InvariantCulture) +
					" applied=" + applied.ToString(CultureInfo.InvariantCulture));
				if (applied > 0)
				{
					SetRepairStatus("FILLED " + applied.ToString(CultureInfo.InvariantCulture) + "m " + symbol);
				}
				else
				{
					RepairStatus = "IDLE";
					Status = previousStatus;
				}
			}
			catch (Exception ex) when (!(ex is OperationCanceledException))
			{
				SetRepairStatus("GAP MISS " + ex.GetType().Name);
				Debug.LogWarning("Visible range candle backfill failed symbol=" + symbol + " error=" + ex.GetType().Name + " " + ex.Message);
			}
			finally
			{
				visibleRangeBackfillInFlight = false;
			}
		}

		private async Task RepairVisibleRangeTicksAsync(string symbol, int generation, long startMs, long endMs, CancellationToken token)
		{
			// The chart session is captured now and stored in the request. The in-flight flag is
			// raised before delegating to the request-based overload on the active lane.
			int chartSession = simulator != null ? simulator.GetChartSessionId(symbol) : 0;
			var request = new TickRepairRequest(symbol, generation, chartSession, startMs, endMs, TickRepairActivePriority, "legacy-direct", true, string.Empty, string.Empty, string.Empty, string.Empty, 0, 0);
			activeTickRepairInFlight = true;
			await RepairVisibleRangeTicksAsync(request, token, TickRepairLane.Active);
		}

		internal double LastRepairScanMaxMilliseconds { get; private set; }
		internal int LastRepairScanExamined { get; private set; }

		/// <summary>
		/// Requests 1-minute klines in chunks of at most 999 minutes. Each next chunk starts one
		/// minute after the last chunk end, so boundaries are not fetched twice. Example in
		/// minutes: start 0 and end 1500 give chunks 0–999 and 1000–1500, then start 1501 ends the
		/// loop. If the token is cancelled between chunks, the candles gathered so far are
		/// returned.
		/// </summary>
		private static async Task<List<KlinePoint>> FetchKlinesAsync(string symbol, long startMs, long endMs, CancellationToken token)
		{
			var result = new List<KlinePoint>(2880);
			long start = startMs;
			while (start < endMs && !token.IsCancellationRequested)
			{
				long chunkEnd = Math.Min(endMs, start + (999L * MinuteMs));
				string body = await GetStringAsync("/v5/market/kline?category=linear&symbol=" + Uri.EscapeDataString(symbol) +
					"&interval=1&start=" + start.ToString(CultureInfo.InvariantCulture) +
					"&end=" + chunkEnd.ToString(CultureInfo.InvariantCulture) +
					"&limit=" + KlineLimit.ToString(CultureInfo.InvariantCulture), token);
				string klineRows = ExtractObject(body, "\"result\"");
				klineRows = ExtractArray(klineRows, "\"list\"");
				// Takes the first six quoted fields of each row as start time, open, high, low,
				// close and volume; any further fields in a row are ignored. A row is added only
				// if every field parses.
				var candleMatches = Regex.Matches(klineRows, "\\[\\s*\\\"(?<t>\\d+)\\\"\\s*,\\s*\\\"(?<o>[-0-9.]+)\\\"\\s*,\\s*\\\"(?<h>[-0-9.]+)\\\"\\s*,\\s*\\\"(?<l>[-0-9.]+)\\\"\\s*,\\s*\\\"(?<c>[-0-9.]+)\\\"\\s*,\\s*\\\"(?<v>[-0-9.]+)\\\"");
				foreach (Match match in candleMatches)
				{
					long t;
					float o;
					float h;
					float l;
					float c;
					float v;
					if (long.TryParse(match.Groups["t"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out t) &&
						TryParseFloat(match.Groups["o"].Value, out o) &&
						TryParseFloat(match.Groups["h"].Value, out h) &&
						TryParseFloat(match.Groups["l"].Value, out l) &&
						TryParseFloat(match.Groups["c"].Value, out c) &&
						TryParseFloat(match.Groups["v"].Value, out v))
					{
						result.Add(new KlinePoint(t, o, h, l, c, v));
					}
				}
				start = chunkEnd + MinuteMs;
			}
			// Sorted ascending at the end so callers get time order regardless of the order the
			// chunks and rows arrived in.
			result.Sort((a, b) => a.TimeMs.CompareTo(b.TimeMs));
			return result;
		}

		/// <summary>
		/// Replays the last 15 minutes of locally cached trades into the simulator, stamping each
		/// trade with the chart session read once before the loop. Only trades the simulator
		/// accepts are counted. Passing resetRestoredCounter false keeps a count set by an earlier
		/// restore step and adds to it.
		/// </summary>
		private async Task RestoreCachedTradesAsync(string symbol, int generation, long nowMs, float spawnCompleteTime, CancellationToken token, bool resetRestoredCounter = true)
		{
			if (resetRestoredCounter)
			{
				RestoredTradeCount = 0;
			}
			if (dataCache == null || simulator == null || !IsActiveFeedSession(symbol, generation))
			{
				return;
			}
			long earliestMs = nowMs - TimeSpan.FromMinutes(InitialChartSnapshotMinutes).Ticks / TimeSpan.TicksPerMillisecond;
			var cachedTrades = new List<CachedMarketTrade>(8192);
			await dataCache.LoadAndCopyRecentAsync(symbol, earliestMs, nowMs, cachedTrades, token);
			int chartSessionId = simulator.GetChartSessionId(symbol);
			for (int index = 0; index < cachedTrades.Count && !token.IsCancellationRequested; index++)
			{
				if (!IsActiveFeedSession(symbol, generation))
				{
					return;
				}
				CachedMarketTrade trade = cachedTrades[index];
					bool added = simulator.AddExternalTickForSymbol(
						symbol,
						trade.Price,
						trade.Size,
						trade.IsBuy,
						GetTradeVisualIndex(symbol, trade.TimeMs, false, trade.TradeId),
						spawnCompleteTime,
						false,
						trade.TimeMs,
						trade.TradeId,
						chartSessionId,
						"local_restore");
				if (added)
				{
					RestoredTradeCount++;
				}
				// Yields every 128 trades so a large restore does not stall a frame. With 300
				// trades it yields after the 128th and the 256th.
				if ((index + 1) % DirectSeedYieldInterval == 0)
				{
					await Task.Yield();
				}
			}
		}
	}
}
