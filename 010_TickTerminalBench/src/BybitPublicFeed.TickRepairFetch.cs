/*
 * The feed's tick-repair fetch. A gap the chart sees becomes a repair request (visible positions are
 * turned into exchange time when the gap carries none) and joins the repair queue; the queue pump
 * hands each request to a lane, which asks the market cache service for the window's trades
 * (history-window) and queues them as repair trades under the request. The frame drain applies them
 * with its session checks. The lane is free again when the fetch ends, however it ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class BybitPublicFeed
    {
        /// <summary>Asks for the subscribed symbol's trades between two chart positions (or the gap's exchange times when known).</summary>
        public void RequestVisibleRangeTickRepair(float visualStart, float visualEnd, long timeStartMs, long timeEndMs, string kind, string reason)
        {
            if (simulator == null || string.IsNullOrEmpty(subscribedSymbol)) return;
            long startMs = timeStartMs > 0 ? timeStartMs : TimeMsFromVisualIndex(subscribedSymbol, visualStart);
            long endMs = timeEndMs > startMs ? timeEndMs : TimeMsFromVisualIndex(subscribedSymbol, visualEnd);
            string gapId = BuildGapId(subscribedSymbol, kind, reason, visualStart, visualEnd, timeStartMs, timeEndMs);
            EnqueueTickRepair(subscribedSymbol, activeFeedGeneration, simulator.GetChartSessionId(subscribedSymbol), startMs, endMs,
                950, "visible-range", true, kind, reason, gapId, BuildRepairRequestId(subscribedSymbol, startMs, endMs, "visible-range"));
        }

        /// <summary>A live trade of a symbol without a timebase anchors one at its own time and the symbol's current cursor.</summary>
        private void EnsureLiveTradeTimebase(MarketInboundTrade trade)
        {
            if (trade.TimeMs <= 0 || simulator == null || TryGetSymbolTimebase(trade.Symbol, out _)) return;
            SetSymbolTimebase(trade.Symbol, trade.TimeMs, simulator.GetExternalVisualCursorForSymbol(trade.Symbol), false);
        }

        /// <summary>
        /// Counts an applied repair trade toward its request's post-apply check: every applied
        /// trade, and as expected on screen those inside the request's recheck window (its own
        /// window when no recheck window is set).
        /// </summary>
        private static void RecordRepairApplyFrameStat(ref Dictionary<string, RepairApplyFrameStats> requestStats, TickRepairRequest request, long tradeTimeMs)
        {
            requestStats ??= new Dictionary<string, RepairApplyFrameStats>(2, StringComparer.Ordinal);
            string key = string.IsNullOrEmpty(request.RequestId) ? request.Key : request.RequestId;
            requestStats.TryGetValue(key, out RepairApplyFrameStats stats);
            stats.Request = request;
            stats.AppliedTrades++;
            long start = request.RecheckStartMs > 0L ? request.RecheckStartMs : request.StartMs;
            long end = request.RecheckEndMs > 0L ? request.RecheckEndMs : request.EndMs;
            if ((start <= 0L || tradeTimeMs >= start) && (end <= 0L || tradeTimeMs <= end)) stats.ExpectedVisibleTrades++;
            requestStats[key] = stats;
        }

        /// <summary>The frame's apply budget per lane, logged at most every five seconds while there is work.</summary>
        private void LogTradeApplyBudgetIfNeeded(TradeApplyScheduler.PlanResult plan)
        {
            if (plan.Total <= 0) return;
            ChartTelemetry.LogThrottled("trade_apply_budget", subscribedSymbol,
                "total=" + plan.Total + " live=" + plan.Live + " setup=" + plan.SetupFirstPaint + " repair=" + plan.Repair +
                " history=" + plan.ActiveHistory + " inactiveHot=" + plan.InactiveHotSync + " spot=" + plan.Spot, 5f);
        }

        /// <summary>The signal hit a symbol was opened from, when the signal list handed one over.</summary>
        private bool TryGetPrioritySignalSeed(string symbol, out SignalDetectHit hit)
        {
            lock (prioritySignalSeedLock)
                return prioritySignalSeeds.TryGetValue(NormalizeSymbolQuery(symbol), out hit);
        }

        /// <summary>
        /// The cache half of a detect setup: the setup window around the seed hit (sample plus
        /// padding) is asked for through the repair queue, so the setup shows real trades even when
        /// the local payload is short. Nothing is asked without a seed or when hydration is not due.
        /// </summary>
        private void RequestPrioritySignalSetupRepair(string symbol, int generation, bool hydrate)
        {
            if (!hydrate || simulator == null || !TryGetPrioritySignalSeed(symbol, out SignalDetectHit hit)) return;
            string normalized = NormalizeSymbolQuery(symbol);
            long hitTimeMs = new DateTimeOffset(hit.Time.ToUniversalTime()).ToUnixTimeMilliseconds();
            string detectId = hit.DetectName + "|" + hitTimeMs.ToString(CultureInfo.InvariantCulture);
            DetectSetupRepairWindow window = DetectSetupRepairPlanner.Build(normalized, detectId, hit.DetectName, hitTimeMs, hit.SampleSeconds);
            if (!window.IsValid) return;
            EnqueueTickRepair(normalized, generation, simulator.GetChartSessionId(normalized), window.RequestStartMs, window.RequestEndMs,
                1500, "detect_setup", true, "DETECT_SETUP", hit.DetectName, window.DetectId, window.DetectId + "|cache",
                window.SampleStartMs, window.SampleEndMs);
        }

        /// <summary>
        /// One prefetched hot-snapshot trade onto a chart that is not on screen (the warmup pump
        /// checked its session); applied trades are also kept in the local cache.
        /// </summary>
        private bool ApplyHotSnapshotTrade(BybitPublicTradeParser.Trade trade, string symbol, int chartSessionId)
        {
            if (simulator == null || !IsChartSessionStillValid(symbol, chartSessionId)) return false;
            simulator.EnsureExternalFeedForSymbol(symbol, "BYBIT");
            var command = new MarketTradeApplyCommand(symbol, trade.Price, trade.Size, trade.IsBuy,
                GetTradeVisualIndex(symbol, trade.TimeMs, false, trade.TradeId), Time.time - 10f, false,
                trade.TimeMs, trade.TradeId, chartSessionId, "hot_snapshot");
            bool applied = ApplyExternalTradeWithCanonicalShadow(command, 0);
            if (applied) dataCache?.RecordTrade(symbol, trade.TimeMs, trade.Price, trade.Size, trade.IsBuy, trade.TradeId);
            return applied;
        }

        /// <summary>A finished warmup batch: the symbol leaves the warmup set and its ticks are put in chart order.</summary>
        private void FinishPrefetchedHotSnapshotApply(string symbol, int chartSessionId, int applied, string detail)
        {
            lock (hotSnapshotLock) hotSnapshotWarmupSymbols.Remove(symbol);
            if (simulator != null && IsChartSessionStillValid(symbol, chartSessionId)) simulator.SortAndRebuildExternalTicksForSymbol(symbol);
            ChartTelemetry.Log("chart_hot_prefetch_applied", symbol, "session=" + chartSessionId.ToString(CultureInfo.InvariantCulture) +
                " applied=" + applied.ToString(CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(detail) ? string.Empty : " " + detail));
        }

        /// <summary>
        /// Runs the queued post-apply checks, at most eight a frame and within the budget (none
        /// when negative): the repaired window's rendered trades are counted against what was
        /// applied, a detect setup's transaction is settled, and each outcome is logged.
        /// </summary>
        private void PumpRepairPostApplyVerifications(float frameStart, ref int processedInFrame, float budgetMs)
        {
            for (int checkedCount = 0; checkedCount < 8; checkedCount++)
            {
                if (budgetMs >= 0f && (Time.realtimeSinceStartup - frameStart) * 1000f > budgetMs) return;
                if (!repairPostApplyVerifications.TryDequeue(out RepairApplyFrameStats stats)) return;
                TickRepairRequest request = stats.Request;
                long start = request.RecheckStartMs > 0L ? request.RecheckStartMs : request.StartMs;
                long end = request.RecheckEndMs > 0L ? request.RecheckEndMs : request.EndMs;
                int rendered = simulator != null ? simulator.CountRenderTradesInTimeRange(request.Symbol, start, end) : 0;
                bool stillValid = IsTickRepairRequestStillValid(request);
                if (stats.DetectSetupTicket.ShouldVerify)
                {
                    DetectSetupTerminalResult result = detectSetupTransactions.CompleteVerification(stats.DetectSetupTicket, rendered, stillValid,
                        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    ChartTelemetry.Log(DetectSetupTerminalStage(result.State), request.Symbol,
                        "expected=" + result.ExpectedVisibleTrades + " applied=" + result.AppliedTrades + " rendered=" + result.RenderTradesInWindow +
                        " coverage=" + result.CoverageRatio.ToString("0.###", CultureInfo.InvariantCulture) + " deadlineExpired=" + result.DeadlineExpired);
                    continue;
                }
                MarketGapPostApplyVerification verification = MarketGapPostApplyVerifier.Verify(request, stats.AppliedTrades, rendered, stillValid);
                ChartTelemetry.LogGapRepairLifecycle("post_apply_" + verification.State, request.Symbol, request.GapId, request.RequestId,
                    request.Kind, request.Reason, request.Source, start, end, 0, stats.AppliedTrades, 0, rendered, verification.Detail);
            }
        }

        private async Task RepairVisibleRangeTicksAsync(TickRepairRequest request, CancellationToken token, TickRepairLane lane)
        {
            try
            {
                if (!useExternalMarketCacheService || string.IsNullOrWhiteSpace(marketCacheServiceUrl) || !IsTickRepairRequestStillValid(request)) return;
                string uri = marketCacheServiceUrl.Trim().TrimEnd('/') + "/api/history-window?symbol=" + Uri.EscapeDataString(request.Symbol) +
                    "&startMs=" + request.StartMs.ToString(CultureInfo.InvariantCulture) +
                    "&endMs=" + request.EndMs.ToString(CultureInfo.InvariantCulture) +
                    "&segments=1&maxTrades=" + ProgressiveHistoryWindowMaxTrades.ToString(CultureInfo.InvariantCulture);
                HttpClient http = lane == TickRepairLane.Active ? CachePriorityHttp : CacheBackgroundHttp;
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    timeout.CancelAfter(ProgressiveHistoryWindowTimeoutMs);
                    using (HttpResponseMessage response = await http.GetAsync(uri, timeout.Token))
                    {
                        string body = await ReadSnapshotContentAsStringAsync(response);
                        if (!response.IsSuccessStatusCode || string.IsNullOrEmpty(body) || body.Contains("\"error\""))
                        {
                            SetRepairStatus("GAP MISS HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture));
                            return;
                        }
                        if (!IsTickRepairRequestStillValid(request)) return;
                        int queued = EnqueueSnapshotRepairTrades(request, body, token);
                        SetRepairStatus(queued > 0 ? "GAP FILL " + queued.ToString(CultureInfo.InvariantCulture) : "GAP EMPTY");
                        ChartTelemetry.Log("tick_repair_response", request.Symbol, "lane=" + lane + " request=" + SafeTelemetry(request.RequestId) +
                            " status=" + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + " queued=" + queued.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { SetRepairStatus("GAP TIMEOUT"); }
            catch (Exception ex) when (!(ex is OperationCanceledException)) { SetRepairStatus("GAP MISS " + ex.GetType().Name); }
            finally
            {
                if (lane == TickRepairLane.Active) activeTickRepairInFlight = false;
                else backgroundTickRepairInFlight = false;
            }
        }
    }
}
