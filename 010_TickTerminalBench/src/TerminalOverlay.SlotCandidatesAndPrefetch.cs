/*
 * Manages the chart-slot side of the overlay. It ranks linear USDT tickers from the Bybit tickers
 * endpoint, or the trade and watch universe lists, into a shortlist of candidate symbols. It keeps
 * the top candidate subscribed and prefetched, and opens a pending slot once its hot snapshot is
 * fresh or a wait limit passes. The ticker refresh is a background task throttled to every 12
 * seconds; it hands results back through a concurrent queue that ApplyPendingSlotPickCache drains,
 * and each applied result pushes candidates to warmup and hot prefetch. UpdateHotChartPrefetch
 * runs at most once a second and assigns prefetch priorities across open tabs, blinking tabs, slot
 * candidates and signal statistics. OpenSlotSymbol adds or selects the chart, resets trade state
 * and then connects or keeps the feed for the now-current symbol, threading one telemetry
 * open-profile id through every stage.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;

namespace TickTerminalBench
{
    [RequireComponent(typeof(ExchangeLatencyMonitor))]
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Called repeatedly while a slot open is pending. It opens the chart as soon as the feed
        /// reports a fresh hot snapshot with at least one trade, or forces it open once
        /// PendingSlotOpenMaxWaitSeconds have passed since pendingSlotOpenStartedAt, and otherwise
        /// keeps re-requesting warmup. Every exit that opens the chart or finds it already open
        /// clears the pending state, so later calls return at the first check.
        /// </summary>
        private void TryOpenPendingSlotAfterWarmup()
        {
            if (string.IsNullOrEmpty(pendingSlotOpenSymbol))
            {
                return;
            }

            EnsureBybitFeed();
            // Pending state is left untouched here, so the open is retried on the next call once a
            // feed exists.
            if (bybitFeed == null)
            {
                symbolSearchStatus = "SLOT CACHE NOT READY";
                return;
            }

            string pendingSymbol = pendingSlotOpenSymbol;
            int pendingMode = (int)pendingSlotOpenMode;
            // A symbol that already has a tab needs no new slot, so the request is dropped instead
            // of opening a second chart.
            if (FindSymbolTab(pendingSymbol) >= 0)
            {
                ClearPendingSlotOpen(pendingSymbol, "already-open");
                return;
            }

            int hotTrades;
            long hotAgeMs;
            bool hotReady = bybitFeed.HasFreshHotSnapshot(pendingSymbol, out hotTrades, out hotAgeMs);
            // Ready needs both freshness and a positive trade count; a fresh but empty snapshot
            // falls through to the timeout path.
            if (hotReady && hotTrades > 0)
            {
                ChartTelemetry.Log(
                    "slot_open_pending_ready",
                    pendingSymbol,
                    "mode=" + emptySlotModeLabels[pendingMode]
                        + " waitMs=" + ((Time.unscaledTime - pendingSlotOpenStartedAt) * 1000f).ToString("0", CultureInfo.InvariantCulture)
                        + " hotTrades=" + hotTrades.ToString(CultureInfo.InvariantCulture)
                        + " hotAgeMs=" + hotAgeMs.ToString(CultureInfo.InvariantCulture));
                OpenSlotSymbol(pendingSymbol, pendingSlotOpenRestartFeed, "SLOT HOT ");
                ClearPendingSlotOpen(pendingSymbol, "opened");
                return;
            }

            // Watchdog: even without a usable snapshot the chart opens after the wait limit,
            // tagged SLOT LATE so OpenSlotSymbol records it as slot_late for telemetry and the
            // low-latency policy.
            if (Time.unscaledTime - pendingSlotOpenStartedAt >= PendingSlotOpenMaxWaitSeconds)
            {
                ChartTelemetry.Log(
                    "slot_open_pending_watchdog_open",
                    pendingSymbol,
                    "mode=" + emptySlotModeLabels[pendingMode]
                        + " waitMs=" + ((Time.unscaledTime - pendingSlotOpenStartedAt) * 1000f).ToString("0", CultureInfo.InvariantCulture)
                        + " hotReady=" + hotReady.ToString(CultureInfo.InvariantCulture)
                        + " hotTrades=" + hotTrades.ToString(CultureInfo.InvariantCulture)
                        + " hotAgeMs=" + hotAgeMs.ToString(CultureInfo.InvariantCulture));
                OpenSlotSymbol(pendingSymbol, pendingSlotOpenRestartFeed, "SLOT LATE ");
                ClearPendingSlotOpen(pendingSymbol, "watchdog-opened");
                return;
            }

            // Re-requests are throttled to one per half second. ClearPendingSlotOpen resets the
            // deadline to zero, so the first wait of a new pending open requests at once.
            if (Time.unscaledTime >= nextPendingSlotOpenRequestTime)
            {
                RequestPendingSlotOpenWarmup("slot_open_pending_wait", "hot-not-ready");
                nextPendingSlotOpenRequestTime = Time.unscaledTime + 0.5f;
            }

            symbolSearchStatus = "SLOT " + emptySlotModeLabels[pendingMode] + " WARMING " + FormatTabSymbol(pendingSymbol);
        }

        /// <summary>
        /// Asks the feed for a trade warmup subscription and a hot snapshot for the pending symbol,
        /// then refreshes the status text and logs current readiness. It leaves
        /// nextPendingSlotOpenRequestTime alone; the caller owns that throttle.
        /// </summary>
        private void RequestPendingSlotOpenWarmup(string eventName, string reason)
        {
            if (bybitFeed == null || string.IsNullOrEmpty(pendingSlotOpenSymbol))
            {
                return;
            }

            int pendingMode = (int)pendingSlotOpenMode;
            string pendingSymbol = pendingSlotOpenSymbol;
            bybitFeed.RequestTradeWarmupSubscription(pendingSymbol);
            // Priority drops by 5 per mode index: mode 0 asks at 175, mode 1 at 170. Both are
            // above the 120 used by OpenSlotSymbol and the 70-and-below range used for open tabs.
            bybitFeed.RequestHotSnapshotPrefetch(pendingSymbol, 175 - pendingMode * 5);
            int hotTrades;
            long hotAgeMs;
            bool hotReady = bybitFeed.HasFreshHotSnapshot(pendingSymbol, out hotTrades, out hotAgeMs);
            symbolSearchStatus = "SLOT " + emptySlotModeLabels[pendingMode] + " WARMING " + FormatTabSymbol(pendingSymbol);
            ChartTelemetry.Log(eventName, pendingSymbol, "mode=" + emptySlotModeLabels[pendingMode] + " reason=" + reason
                + " hotReady=" + hotReady.ToString(CultureInfo.InvariantCulture)
                + " hotTrades=" + hotTrades.ToString(CultureInfo.InvariantCulture)
                + " hotAgeMs=" + hotAgeMs.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Resets every pending field to its idle value. The -999 start time and the zero request
        /// deadline only matter for the next pending open, because while the symbol is empty
        /// TryOpenPendingSlotAfterWarmup returns before reading them. pendingSlotOpenMode is not
        /// reset.
        /// </summary>
        private void ClearPendingSlotOpen(string symbol, string reason)
        {
            ChartTelemetry.Log("slot_open_pending_clear", symbol ?? string.Empty, "reason=" + reason);
            pendingSlotOpenSymbol = string.Empty;
            pendingSlotOpenRestartFeed = false;
            pendingSlotOpenStartedAt = -999f;
            nextPendingSlotOpenRequestTime = 0f;
            ClearEmptySlotPreviewLock(symbol, reason);
        }

        /// <summary>
        /// Adds or selects a chart for symbol and brings its feed up. It returns false only for an
        /// empty symbol, a missing simulator or a reached chart limit. statusPrefix becomes the
        /// status text, and its leading words also choose the telemetry source and the low-latency
        /// policy input.
        /// </summary>
        private bool OpenSlotSymbol(string symbol, bool restartFeed, string statusPrefix)
        {
            if (string.IsNullOrEmpty(symbol) || simulator == null)
            {
                return false;
            }

            // The limit is maxOpenCharts clamped to 1..24. A symbol that already has a tab passes
            // even at the limit, since it needs no new slot.
            if (simulator.SymbolCount >= Mathf.Clamp(maxOpenCharts, 1, 24) && FindSymbolTab(symbol) < 0)
            {
                symbolSearchStatus = "SLOT LIMIT " + symbol;
                return false;
            }

            float addSelectStartedAt = Time.realtimeSinceStartup;
            int hotTrades = 0;
            long hotAgeMs = 0L;
            bool hotReady = bybitFeed != null && bybitFeed.HasFreshHotSnapshot(symbol, out hotTrades, out hotAgeMs);
            // Matching uses the trimmed prefix, case-insensitively, so "SLOT HOT " maps to
            // slot_hot. Any prefix not starting with SLOT FAST, SLOT HOT or SLOT LATE is counted
            // as slot_lookup.
            string openSource = statusPrefix.Trim();
            if (openSource.StartsWith("SLOT FAST", StringComparison.OrdinalIgnoreCase))
            {
                openSource = "slot_fast";
            }
            else if (openSource.StartsWith("SLOT HOT", StringComparison.OrdinalIgnoreCase))
            {
                openSource = "slot_hot";
            }
            else if (openSource.StartsWith("SLOT LATE", StringComparison.OrdinalIgnoreCase))
            {
                openSource = "slot_late";
            }
            else
            {
                openSource = "slot_lookup";
            }

            bool lowLatencyOpen = ChartOpenLowLatencyPolicy.ShouldUseLowLatencyOpen(openSource, hotReady);
            // The returned id is passed to every later stage and into EnsureFeedForCurrentSymbol,
            // so the whole open is timed as one profile.
            int openProfileId = ChartTelemetry.StartOpenProfile(
                openSource,
                symbol,
                "restartFeed=" + restartFeed.ToString(CultureInfo.InvariantCulture)
                    + " hotReady=" + hotReady.ToString(CultureInfo.InvariantCulture)
                    + " hotTrades=" + hotTrades.ToString(CultureInfo.InvariantCulture)
                    + " hotAgeMs=" + hotAgeMs.ToString(CultureInfo.InvariantCulture)
                    + " lowLatency=" + lowLatencyOpen.ToString(CultureInfo.InvariantCulture));
            bybitFeed?.RequestHotSnapshotPrefetch(symbol, 120);
            ChartTelemetry.StageOpenProfile(openProfileId, "hot_prefetch_requested", symbol, "");
            ChartTelemetry.StageOpenProfile(openProfileId, "add_select_start", symbol, "");
            // Must run before EnsureFeedForCurrentSymbol, which works on simulator.CurrentSymbol
            // rather than on the symbol argument.
            int newIndex = simulator.AddOrSelectSymbol(symbol, 0f);
            ChartTelemetry.StageOpenProfile(openProfileId, "add_select_done", symbol, "index=" + newIndex.ToString(CultureInfo.InvariantCulture));
            ChartTelemetry.Log("chart_open_slot", symbol, "index=" + newIndex.ToString(CultureInfo.InvariantCulture) +
                "addSelectMs=" + ChartTelemetry.Ms(addSelectStartedAt)
                + " hotReady=" + hotReady.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " hotTrades=" + hotTrades.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " hotAgeMs=" + hotAgeMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Dropping the prewarm target lets UpdateSlotCandidatePrewarm move straight on to the
            // next unopened candidate.
            ClearSlotPrewarmTarget(symbol);
            ClearEmptySlotPreviewLock(symbol, "opened");
            ApplyOpenChartAutoFit(false);
            ChartTelemetry.StageOpenProfile(openProfileId, "autofit_done", symbol, "");
            if (trade != null)
            {
                trade.ResetTrade(true);
            }

            ChartTelemetry.StageOpenProfile(openProfileId, "trade_reset_done", symbol, "");
            symbolSearchStatus = statusPrefix + symbol;
            EnsureFeedForCurrentSymbol(restartFeed, openProfileId, lowLatencyOpen);
            ChartTelemetry.Log("chart_open_slot_done", symbol, "totalMs=" + ChartTelemetry.Ms(addSelectStartedAt) +
                " restartFeed=" + restartFeed.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// Throttles the ticker refresh to one request in flight and at most one start every 12
        /// seconds. The deadline is set before the request starts, so a failed refresh also waits
        /// the full 12 seconds. The task is started without awaiting, and its results arrive
        /// through slotPickCacheResults.
        /// </summary>
        private void UpdateSlotPickCache()
        {
            if (slotPickCacheInFlight || Time.unscaledTime < nextSlotPickCacheRefreshTime)
            {
                return;
            }

            slotPickCacheInFlight = true;
            nextSlotPickCacheRefreshTime = Time.unscaledTime + 12f;
            RefreshSlotPickCacheAsync();
        }

        /// <summary>
        /// Fetches all linear tickers, ranks the top 18 for Active mode and queues the outcome for
        /// ApplyPendingSlotPickCache instead of writing the candidate cache directly. Dump is
        /// always queued as null, which the apply step turns into an empty list.
        /// </summary>
        private async Task RefreshSlotPickCacheAsync()
        {
            long startedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            try
            {
                string response = await GetMarketStringWithTimeoutAsync("/v5/market/tickers?category=linear", SlotTickerRequestTimeoutMs);
                List<SlotTicker> tickers = ParseSlotTickers(response);
                // Only the Active ranking is built; the cap of 18 matches the one used by
                // SeedSlotCandidateCacheFromUniverse.
                List<string> active = BuildSlotCandidateList(tickers, SlotPickMode.Active, 18);
                string status = "SLOTS READY " + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                slotPickCacheResults.Enqueue(new SlotPickCacheResult(active, null, status));
                ChartTelemetry.Log(
                    "slot_cache_refresh_done",
                    string.Empty,
                    "elapsedMs=" + (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - startedAt).ToString(CultureInfo.InvariantCulture)
                        + " active=" + active.Count.ToString(CultureInfo.InvariantCulture)
                        + " dump=disabled");
            }
            catch (Exception ex)
            {
                // On failure the queued result carries no Active list, so the previous Active
                // candidates stay and only the status shows the exception type.
                slotPickCacheResults.Enqueue(new SlotPickCacheResult(null, null, "SLOT CACHE " + ex.GetType().Name));
                ChartTelemetry.Log(
                    "slot_cache_refresh_error",
                    string.Empty,
                    "elapsedMs=" + (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - startedAt).ToString(CultureInfo.InvariantCulture) + " error=" + ex.GetType().Name);
            }
            finally
            {
                // Cleared in finally so an exception cannot leave UpdateSlotPickCache blocked
                // forever.
                slotPickCacheInFlight = false;
            }
        }

        /// <summary>
        /// Drains every queued refresh result in order. A null Active list keeps the current Active
        /// cache, while Dump is always replaced, with an empty list when absent. An empty status
        /// keeps the old one, and each result re-pushes candidates to warmup and hot prefetch.
        /// </summary>
        private void ApplyPendingSlotPickCache()
        {
            while (slotPickCacheResults.TryDequeue(out SlotPickCacheResult result))
            {
                if (result.Active != null)
                {
                    ReplaceSlotCandidateCache(SlotPickMode.Active, result.Active);
                }

                ReplaceSlotCandidateCache(SlotPickMode.Dump, result.Dump ?? new List<string>(0));

                if (!string.IsNullOrEmpty(result.Status))
                {
                    slotPickCacheStatus = result.Status;
                }

                PushSlotCandidatesToWarmup();
            }
        }

        /// <summary>
        /// Replaces one mode's cache list in place by copying, so the stored list never shares the
        /// caller's list; an out-of-range mode is ignored.
        /// </summary>
        private void ReplaceSlotCandidateCache(SlotPickMode mode, List<string> symbols)
        {
            int index = (int)mode;
            if (index < 0 || index >= slotPickCandidateCache.Length)
            {
                return;
            }

            slotPickCandidateCache[index].Clear();
            for (int i = 0; i < symbols.Count; i++)
            {
                slotPickCandidateCache[index].Add(symbols[i]);
            }
        }

        /// <summary>
        /// Sends the first six Active candidates, without duplicates, to the warmup service as
        /// extra symbols and to hot prefetch. The service is looked up lazily, and the method does
        /// nothing while none exists.
        /// </summary>
        private void PushSlotCandidatesToWarmup()
        {
            if (dataWarmup == null)
            {
                dataWarmup = FindObjectOfType<MarketDataWarmupService>();
            }

            if (dataWarmup == null)
            {
                return;
            }

            List<string> symbols = new List<string>(18);
            // The bound EnabledSlotPickModeCount (1) limits this loop to the Active cache at index 0.
            for (int mode = 0; mode < EnabledSlotPickModeCount && mode < slotPickCandidateCache.Length; mode++)
            {
                List<string> cache = slotPickCandidateCache[mode];
                int take = Mathf.Min(6, cache.Count);
                for (int i = 0; i < take; i++)
                {
                    string symbol = cache[i];
                    bool exists = false;
                    for (int j = 0; j < symbols.Count; j++)
                    {
                        if (symbols[j] == symbol)
                        {
                            exists = true;
                            break;
                        }
                    }

                    if (!exists)
                    {
                        symbols.Add(symbol);
                    }
                }
            }

            dataWarmup.SetExtraSymbols(symbols);
            // With at most six symbols the limit of 12 never cuts anything; priorities run from 32
            // down to 27.
            PushSymbolsToHotChartPrefetch(symbols, 12);
        }

        /// <summary>
        /// Fills the Active cache from the trade universe list, then the watch universe list (up to
        /// 18, deduplicated), so candidates exist without a ticker request. When both lists are
        /// empty the cache is left alone.
        /// </summary>
        private void SeedSlotCandidateCacheFromUniverse()
        {
            if (tradeUniverseSymbols.Count <= 0 && watchUniverseSymbols.Count <= 0)
            {
                return;
            }

            ReplaceSlotCandidateCache(SlotPickMode.Active, BuildUniverseSlotCandidateList(SlotPickMode.Active, 18));
            ReplaceSlotCandidateCache(SlotPickMode.Dump, new List<string>(0));
            slotPickCacheStatus = "SLOTS UNIVERSE " + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            PushSlotCandidatesToWarmup();
            ChartTelemetry.Log(
                "slot_cache_seeded_from_universe",
                string.Empty,
                "active=" + slotPickCandidateCache[0].Count.ToString(CultureInfo.InvariantCulture) + " dump=disabled");
        }

        /// <summary>
        /// For the Active mode only, every SlotPrewarmRefreshSeconds it picks the first unopened
        /// eligible candidate, keeps its trade subscription alive and asks for a hot snapshot at
        /// most every 2 seconds. The snapshot check sits inside the refresh gate, so the real
        /// snapshot interval is the larger of the two periods.
        /// </summary>
        private void UpdateSlotCandidatePrewarm()
        {
            if (slotPickCandidateCache == null || slotPickCandidateCache.Length == 0)
            {
                return;
            }

            EnsureBybitFeed();
            if (bybitFeed == null)
            {
                return;
            }

            float now = Time.unscaledTime;
            for (int index = 0; index < EnabledSlotPickModeCount && index < slotPickCandidateCache.Length; index++)
            {
                if (now < nextSlotPrewarmRefreshTimes[index])
                {
                    continue;
                }

                nextSlotPrewarmRefreshTimes[index] = now + SlotPrewarmRefreshSeconds;
                string candidate = PickSlotPrewarmCandidate((SlotPickMode)index);
                string previousCandidate = slotPrewarmSymbols[index];
                // A new target resets its snapshot timer to zero, so its first hot request goes
                // out in this same pass, and the warmup service is asked to run now.
                if (previousCandidate != candidate)
                {
                    slotPrewarmSymbols[index] = candidate;
                    nextSlotPrewarmHotSnapshotTimes[index] = 0f;
                    ChartTelemetry.Log(
                        "slot_prewarm_target",
                        candidate,
                        "mode=" + emptySlotModeLabels[index] + " previous=" + previousCandidate);
                    dataWarmup?.RequestWarmupNow();
                }

                // An empty target means no candidate qualified; it is still recorded as the target
                // so a later real candidate counts as a change.
                if (string.IsNullOrEmpty(candidate))
                {
                    continue;
                }

                bybitFeed.RequestTradeWarmupSubscription(candidate);
                if (now >= nextSlotPrewarmHotSnapshotTimes[index])
                {
                    bybitFeed.RequestHotSnapshotPrefetch(candidate, SlotPrewarmHotPriority - index * 5);
                    nextSlotPrewarmHotSnapshotTimes[index] = now + SlotPrewarmHotSnapshotRefreshSeconds;
                    int hotTrades;
                    long hotAgeMs;
                    bool hotReady = bybitFeed.HasFreshHotSnapshot(candidate, out hotTrades, out hotAgeMs);
                    ChartTelemetry.Log(
                        "slot_prewarm_hot_request",
                        candidate,
                        "mode=" + emptySlotModeLabels[index]
                            + " hotReady=" + hotReady.ToString(CultureInfo.InvariantCulture)
                            + " hotTrades=" + hotTrades.ToString(CultureInfo.InvariantCulture)
                            + " hotAgeMs=" + hotAgeMs.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Returns the first cache entry that passes the universe filter and has no open tab. It
        /// returns an empty string when the mode index is out of range or nothing qualifies.
        /// </summary>
        private string PickSlotPrewarmCandidate(SlotPickMode mode)
        {
            int index = (int)mode;
            if (index < 0 || index >= slotPickCandidateCache.Length)
            {
                return string.Empty;
            }

            List<string> cache = slotPickCandidateCache[index];
            for (int i = 0; i < cache.Count; i++)
            {
                string symbol = cache[i];
                if (string.IsNullOrEmpty(symbol) || !IsSlotUniverseCandidate(symbol))
                {
                    continue;
                }

                if (FindSymbolTab(symbol) >= 0)
                {
                    continue;
                }

                return symbol;
            }

            return string.Empty;
        }

        /// <summary>
        /// Clears any prewarm slot whose target equals the normalized symbol and zeroes its timers,
        /// so the next UpdateSlotCandidatePrewarm pass picks a new target immediately. The
        /// comparison is exact string equality after normalization.
        /// </summary>
        private void ClearSlotPrewarmTarget(string symbol)
        {
            string normalized = NormalizeSymbol(symbol);
            if (string.IsNullOrEmpty(normalized))
            {
                return;
            }

            for (int i = 0; i < slotPrewarmSymbols.Length; i++)
            {
                if (slotPrewarmSymbols[i] != normalized)
                {
                    continue;
                }

                slotPrewarmSymbols[i] = string.Empty;
                nextSlotPrewarmRefreshTimes[i] = 0f;
                nextSlotPrewarmHotSnapshotTimes[i] = 0f;
                ChartTelemetry.Log("slot_prewarm_advanced", normalized, "mode=" + emptySlotModeLabels[i]);
            }
        }

        /// <summary>
        /// Once a second, refreshes hot prefetch requests for everything likely to be shown. The
        /// helpers set these priority bands: blinking tabs 85, open tabs 70 minus tab index, slot
        /// candidates 40 down to 33, and signal stats their rounded score.
        /// </summary>
        private void UpdateHotChartPrefetch()
        {
            if (bybitFeed == null)
            {
                bybitFeed = FindObjectOfType<BybitPublicFeed>();
            }
            if (bybitFeed == null || Time.unscaledTime < nextHotChartPrefetchTime)
            {
                return;
            }

            nextHotChartPrefetchTime = Time.unscaledTime + 1f;
            PushOpenTabsToHotChartPrefetch(12);
            PushBlinkingTabsToHotChartPrefetch(12);
            PushSlotCandidatesToHotChartPrefetch(18);
            PushSignalStatsToHotChartPrefetch(18);
        }

        /// <summary>
        /// Priority is 70 minus the tab index, not the pushed count, so a skipped empty tab still
        /// lowers later ones; tab 3 gets 67.
        /// </summary>
        private void PushOpenTabsToHotChartPrefetch(int maxSymbols)
        {
            if (bybitFeed == null || simulator == null)
            {
                return;
            }

            int pushed = 0;
            for (int i = 0; i < simulator.SymbolCount && pushed < maxSymbols; i++)
            {
                string symbol = simulator.GetSymbol(i);
                if (string.IsNullOrEmpty(symbol))
                {
                    continue;
                }

                bybitFeed.RequestHotSnapshotPrefetch(symbol, 70 - i);
                pushed++;
            }
        }

        /// <summary>
        /// Every blinking tab gets the same priority 85. Which ones fit under the cap depends on
        /// the dictionary's enumeration order.
        /// </summary>
        private void PushBlinkingTabsToHotChartPrefetch(int maxSymbols)
        {
            if (bybitFeed == null || signalTabBlinks.Count <= 0)
            {
                return;
            }

            int pushed = 0;
            foreach (KeyValuePair<string, SignalTabBlink> item in signalTabBlinks)
            {
                if (pushed >= maxSymbols)
                {
                    break;
                }

                bybitFeed.RequestHotSnapshotPrefetch(item.Key, 85);
                pushed++;
            }
        }

        /// <summary>
        /// Takes up to the first 8 Active candidates with priority 40 - mode*4 - i. With mode 0
        /// they run 40, 39 … 33, and skipped empty entries still use up an index.
        /// </summary>
        private void PushSlotCandidatesToHotChartPrefetch(int maxSymbols)
        {
            if (bybitFeed == null)
            {
                return;
            }

            int pushed = 0;
            for (int mode = 0; mode < EnabledSlotPickModeCount && mode < slotPickCandidateCache.Length && pushed < maxSymbols; mode++)
            {
                List<string> cache = slotPickCandidateCache[mode];
                int take = Mathf.Min(cache.Count, 8);
                for (int i = 0; i < take && pushed < maxSymbols; i++)
                {
                    string symbol = cache[i];
                    if (string.IsNullOrEmpty(symbol))
                    {
                        continue;
                    }

                    bybitFeed.RequestHotSnapshotPrefetch(symbol, 40 - mode * 4 - i);
                    pushed++;
                }
            }
        }

        /// <summary>
        /// Ranks signal detector statistics by ScoreHotChartPrefetchCandidate, highest first. It
        /// pushes up to maxSymbols allowed symbols with a DayVolumeMln of at least 1, using the
        /// rounded score as priority.
        /// </summary>
        private void PushSignalStatsToHotChartPrefetch(int maxSymbols)
        {
            if (bybitFeed == null || signalDetector == null)
            {
                return;
            }

            List<SignalDetector.SymbolStatsSnapshot> snapshot = signalDetector.BuildSymbolStatsSnapshot(1200);
            snapshot.Sort((a, b) => ScoreHotChartPrefetchCandidate(b).CompareTo(ScoreHotChartPrefetchCandidate(a)));
            int pushed = 0;
            for (int i = 0; i < snapshot.Count && pushed < maxSymbols; i++)
            {
                SignalDetector.SymbolStatsSnapshot stat = snapshot[i];
                if (!stat.Allowed || string.IsNullOrEmpty(stat.Symbol) || stat.DayVolumeMln < 1f)
                {
                    continue;
                }

                float score = ScoreHotChartPrefetchCandidate(stat);
                // The list is sorted by this score in descending order, so every later entry also
                // scores zero or less and the loop can stop instead of skipping.
                if (score <= 0f)
                {
                    break;
                }

                bybitFeed.RequestHotSnapshotPrefetch(stat.Symbol, Mathf.RoundToInt(score));
                pushed++;
            }
        }

        /// <summary>
        /// Only falls count toward d1, with Delta60Percent weighted four times Delta300Percent.
        /// Dump quality adds up to 8, scam risk subtracts up to 2.5, and log10 of day volume adds
        /// up to 3. Example: deltas -2 and -5, dump 50, risk 40, volume 100 give 8 + 5 + 4 + 2 - 1
        /// = 18. A symbol that is not falling can still score above zero through dump quality and
        /// liquidity.
        /// </summary>
        private static float ScoreHotChartPrefetchCandidate(SignalDetector.SymbolStatsSnapshot stat)
        {
            float d1 = Mathf.Max(0f, -stat.Delta60Percent) * 4f + Mathf.Max(0f, -stat.Delta300Percent);
            float dumpBoost = Mathf.Clamp(stat.DumpQualityPercent, 0f, 100f) * 0.08f;
            float riskPenalty = Mathf.Clamp(stat.ScamRiskPercent, 0f, 100f) * 0.025f;
            float liquidityBoost = Mathf.Clamp(Mathf.Log10(Mathf.Max(1f, stat.DayVolumeMln)), 0f, 3f);
            return d1 + dumpBoost + liquidityBoost - riskPenalty;
        }

        /// <summary>
        /// Priority is 32 minus the list index, counting skipped empty entries; nothing more is
        /// sent once maxSymbols requests are made.
        /// </summary>
        private void PushSymbolsToHotChartPrefetch(List<string> symbols, int maxSymbols)
        {
            if (bybitFeed == null || symbols == null)
            {
                return;
            }

            int pushed = 0;
            for (int i = 0; i < symbols.Count && pushed < maxSymbols; i++)
            {
                string symbol = symbols[i];
                if (string.IsNullOrEmpty(symbol))
                {
                    continue;
                }

                bybitFeed.RequestHotSnapshotPrefetch(symbol, 32 - i);
                pushed++;
            }
        }

        /// <summary>
        /// Makes sure the current chart's data source is running. Charts that are neither legacy
        /// Bybit nor offline training go to MarketRouter with the current instrument and skip the
        /// Bybit feed entirely. Otherwise an existing Bybit stream for the symbol is kept, or the
        /// feed connects, seeding history when a restart is requested or no cached data exists.
        /// Progressive history load is requested on every path that reaches the feed.
        /// </summary>
        private void EnsureFeedForCurrentSymbol(bool preferRestart, int openProfileId = 0, bool lowLatencyOpen = false)
        {
            if (simulator != null && !simulator.IsLegacyBybitChart && !simulator.IsOfflineTraining)
            {
                MarketRouter.Ensure(simulator.CurrentInstrument);
                return;
            }

            if (simulator == null || string.IsNullOrEmpty(simulator.CurrentSymbol))
            {
                return;
            }

            if (bybitFeed == null)
            {
                bybitFeed = FindObjectOfType<BybitPublicFeed>();
            }
            if (bybitFeed == null)
            {
                return;
            }

            bool cachedData = simulator.HasCachedExternalData(simulator.CurrentSymbol);
            bool seedHistory = preferRestart || !cachedData;
            // Set before any connect, so the feed tags its next open with this profile and latency
            // mode.
            bybitFeed.SetNextOpenProfileId(openProfileId, lowLatencyOpen);
            // Reuse needs no restart request, an active stream for this symbol and, when the
            // GoCacheV2 backend is enabled, a live connection to it.
            bool alreadyStreaming = !preferRestart
                && bybitFeed.IsStreamingSymbol(simulator.CurrentSymbol)
                && (!bybitFeed.useGoCacheV2Backend || bybitFeed.IsGoCacheV2Connected);
            ChartTelemetry.StageOpenProfile(
                openProfileId,
                "feed_ensure_start",
                simulator.CurrentSymbol,
                "preferRestart=" + preferRestart.ToString(CultureInfo.InvariantCulture)
                    + " seedHistory=" + seedHistory.ToString(CultureInfo.InvariantCulture)
                    + " cached=" + cachedData.ToString(CultureInfo.InvariantCulture)
                    + " lowLatency=" + lowLatencyOpen.ToString(CultureInfo.InvariantCulture)
                    + " alreadyStreaming=" + alreadyStreaming.ToString(CultureInfo.InvariantCulture));
            if (alreadyStreaming)
            {
                ChartTelemetry.Log("chart_feed_keep_existing", simulator.CurrentSymbol, "cached=" + cachedData.ToString(CultureInfo.InvariantCulture));
            }
            else if (bybitFeed.IsConnected || bybitFeed.IsConnecting || simulator.UseExternalFeed)
            {
                ChartTelemetry.Log(
                    "chart_feed_hub_subscribe_request",
                    simulator.CurrentSymbol,
                    "preferRestart=" + preferRestart.ToString(CultureInfo.InvariantCulture)
                        + " seedHistory=" + seedHistory.ToString(CultureInfo.InvariantCulture)
                        + " cached=" + cachedData.ToString(CultureInfo.InvariantCulture));
                bybitFeed.ConnectAsync(seedHistory);
            }
            else
            {
                ChartTelemetry.Log("chart_feed_connect_request", simulator.CurrentSymbol,
                    "seedHistory=" + seedHistory.ToString(CultureInfo.InvariantCulture) +
                    " cached=" + cachedData.ToString(CultureInfo.InvariantCulture));
                bybitFeed.ConnectAsync(seedHistory);
            }

            ChartTelemetry.StageOpenProfile(openProfileId, "feed_ensure_done", simulator.CurrentSymbol, "");
            bybitFeed.EnsureProgressiveHistoryLoadForCurrentChart(openProfileId);
        }

        /// <summary>
        /// A ticker qualifies when it passes the tradable filter and the universe filter and has no
        /// open tab.
        /// </summary>
        private bool IsSlotCandidate(SlotTicker ticker)
        {
            if (!IsTradableSlotTicker(ticker))
            {
                return false;
            }

            if (!IsSlotUniverseCandidate(ticker.Symbol))
            {
                return false;
            }

            return FindSymbolTab(ticker.Symbol) < 0;
        }

        /// <summary>
        /// With an empty universe map every symbol is allowed; otherwise only symbols coded TU or
        /// WU pass.
        /// </summary>
        private bool IsSlotUniverseCandidate(string symbol)
        {
            if (symbolUniverse.Count <= 0)
            {
                return true;
            }

            string code = GetUniverseCode(symbol);
            return code == "TU" || code == "WU";
        }

        /// <summary>
        /// Looks in tradeUniverseSymbols first, then watchUniverseSymbols, then any TU or WU entry
        /// of the universe map in enumeration order. It returns the first symbol without an open
        /// tab, or an empty string.
        /// </summary>
        private string PickUniverseSlotCandidate(SlotPickMode mode)
        {
            string symbol = PickUniverseSlotCandidateFromList(tradeUniverseSymbols);
            if (!string.IsNullOrEmpty(symbol))
            {
                return symbol;
            }

            symbol = PickUniverseSlotCandidateFromList(watchUniverseSymbols);
            if (!string.IsNullOrEmpty(symbol))
            {
                return symbol;
            }

            foreach (KeyValuePair<string, string> item in symbolUniverse)
            {
                if (item.Value != "TU" && item.Value != "WU")
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(item.Key) && FindSymbolTab(item.Key) < 0)
                {
                    return item.Key;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first non-empty entry with no open tab; a null list gives an empty string.
        /// </summary>
        private string PickUniverseSlotCandidateFromList(List<string> symbols)
        {
            if (symbols == null)
            {
                return string.Empty;
            }

            for (int i = 0; i < symbols.Count; i++)
            {
                string symbol = symbols[i];
                if (string.IsNullOrEmpty(symbol) || FindSymbolTab(symbol) >= 0)
                {
                    continue;
                }

                return symbol;
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds up to maxCount unique symbols from the trade list, then the watch list; unlike
        /// the ticker path it does not skip open tabs. In Dump mode with more than one entry the
        /// head moves to the end, so [A, B, C] becomes [B, C, A].
        /// </summary>
        private List<string> BuildUniverseSlotCandidateList(TerminalOverlay.SlotPickMode mode, int maxCount)
        {
            List<string> result = new List<string>(Mathf.Max(1, maxCount));
            AddUniverseSlotCandidates(result, tradeUniverseSymbols, maxCount);
            AddUniverseSlotCandidates(result, watchUniverseSymbols, maxCount);
            if (mode == TerminalOverlay.SlotPickMode.Dump && result.Count > 1)
            {
                string moved = result[0];
                result.RemoveAt(0);
                result.Add(moved);
            }

            return result;
        }

        /// <summary>
        /// Appends source symbols in order, skipping empty and already present ones, until target
        /// reaches maxCount. A maxCount of zero or less adds nothing.
        /// </summary>
        private static void AddUniverseSlotCandidates(List<string> target, List<string> source, int maxCount)
        {
            if (target == null || source == null)
            {
                return;
            }

            for (int i = 0; i < source.Count && target.Count < maxCount; i++)
            {
                string symbol = source[i];
                if (string.IsNullOrEmpty(symbol) || target.Contains(symbol))
                {
                    continue;
                }

                target.Add(symbol);
            }
        }

        /// <summary>
        /// Tradable means a symbol ending in USDT (case-insensitive), a positive last price and a
        /// 24h turnover of at least 1,000,000.
        /// </summary>
        private static bool IsTradableSlotTicker(SlotTicker ticker)
        {
            return !string.IsNullOrEmpty(ticker.Symbol) &&
                   ticker.Symbol.EndsWith("USDT", StringComparison.OrdinalIgnoreCase) &&
                   ticker.LastPrice > 0f &&
                   ticker.Turnover24h >= 1000000f;
        }

        /// <summary>
        /// Keeps a bounded list of the best maxCount tickers by insertion: each new ticker goes
        /// before the first entry it beats, and the tail is trimmed on overflow. Ties keep the
        /// earlier ticker first because the comparison is strict. Tickers that are not tradable,
        /// already open or already listed are skipped.
        /// </summary>
        private List<string> BuildSlotCandidateList(List<SlotTicker> tickers, SlotPickMode mode, int maxCount)
        {
            List<SlotTicker> top = new List<SlotTicker>(Mathf.Max(1, maxCount));
            for (int i = 0; i < tickers.Count; i++)
            {
                SlotTicker ticker = tickers[i];
                if (!IsTradableSlotTicker(ticker) || FindSymbolTab(ticker.Symbol) >= 0)
                {
                    continue;
                }

                bool exists = false;
                for (int j = 0; j < top.Count; j++)
                {
                    if (top[j].Symbol == ticker.Symbol)
                    {
                        exists = true;
                        break;
                    }
                }

                if (exists)
                {
                    continue;
                }

                int insertAt = top.Count;
                for (int j = 0; j < top.Count; j++)
                {
                    if (IsBetterSlotTicker(ticker, top[j], mode))
                    {
                        insertAt = j;
                        break;
                    }
                }
                // Example with maxCount 3 and a full list: a ticker that beats none of the three
                // gets insertAt 3 and is dropped. One that beats the second entry goes to index 1,
                // and the old third entry is removed. With maxCount 0 nothing is ever added.
                if (insertAt >= maxCount)
                {
                    continue;
                }

                top.Insert(insertAt, ticker);
                if (top.Count > maxCount)
                {
                    top.RemoveAt(top.Count - 1);
                }
            }

            List<string> result = new List<string>(top.Count);
            for (int i = 0; i < top.Count; i++)
            {
                result.Add(top[i].Symbol);
            }

            return result;
        }

        /// <summary>
        /// Dump mode compares dump scores and prefers higher turnover when they are approximately
        /// equal. Active mode compares active scores with no tie-break, so equal scores keep list
        /// order.
        /// </summary>
        private bool IsBetterSlotTicker(SlotTicker candidate, SlotTicker current, SlotPickMode mode)
        {
            if (mode == SlotPickMode.Dump)
            {
                float candidateScore = SlotDumpScore(candidate);
                float currentScore = SlotDumpScore(current);
                if (!Mathf.Approximately(candidateScore, currentScore))
                {
                    return candidateScore > currentScore;
                }

                return candidate.Turnover24h > current.Turnover24h;
            }

            return SlotActiveScore(candidate) > SlotActiveScore(current);
        }

        /// <summary>
        /// Volatility is the 24h range clamped to 0..35. Liquidity is log10 of turnover divided by
        /// 10 and clamped to 0..1, so a turnover of 100,000,000 gives 0.8. When the absolute 24h
        /// change exceeds 92% of volatility, the market part is cut to 72%: a range of 10 with a
        /// change of 9.5 (above 9.2) is penalised. The universe priority is added on top.
        /// </summary>
        private float SlotActiveScore(SlotTicker ticker)
        {
            float liquidity = Mathf.Clamp01(Mathf.Log10(Mathf.Max(1f, ticker.Turnover24h)) / 10f);
            float volatility = Mathf.Clamp(ticker.Range24hPercent, 0f, 35f);
            float parabolicPenalty = Mathf.Abs(ticker.Change24hPercent) > volatility * 0.92f ? 0.72f : 1f;
            return volatility * (0.45f + liquidity * 0.75f) * parabolicPenalty + SlotUniversePriority(ticker.Symbol);
        }

        /// <summary>
        /// Only falls score. Fall is the negated 24h change floored at zero, times a liquidity
        /// factor between 0.8 and 1.3. Example: a change of -20 with turnover 10,000,000 gives
        /// liquidity 0.7 and 20 × 1.15 = 23, plus 500 for a WU symbol.
        /// </summary>
        private float SlotDumpScore(SlotTicker ticker)
        {
            float fall = Mathf.Max(0f, -ticker.Change24hPercent);
            float liquidity = Mathf.Clamp01(Mathf.Log10(Mathf.Max(1f, ticker.Turnover24h)) / 10f);
            return fall * (0.8f + liquidity * 0.5f) + SlotUniversePriority(ticker.Symbol);
        }

        /// <summary>
        /// Fixed bonus that ranks TU symbols ahead of WU and WU ahead of the rest, unless the
        /// market part of the score differs by more than the gap.
        /// </summary>
        private float SlotUniversePriority(string symbol)
        {
            string code = GetUniverseCode(symbol);
            if (code == "TU")
            {
                return 1000f;
            }
            if (code == "WU")
            {
                return 500f;
            }

            return 0f;
        }
    }
}
