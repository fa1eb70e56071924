/*
 * Draws the trade settings panel with IMGUI and keeps background state about the market-cache
 * service up to date. Each frame, the panel seeds text buffers from the trade object, lets the
 * user edit them, and parses them back into the trade, simulator fee and chart marker settings.
 * Polling methods gate on Time.unscaledTime and in-flight flags: health probes every 2 seconds,
 * universe snapshots every 30, readiness every second and scripted chart opens every half second.
 * The shared results are cacheServiceReady, universeSnapshotReceivedAtMs and hotUniverseWarmup.
 * They feed the readiness aggregator and decide when the scripted open plan may proceed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Lynx.Cache.Streaming;
using Lynx.ChartData.Canonical;
using Lynx.ChartData.Contracts;
using Lynx.Trading.Application;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.Bybit;
using Lynx.TradingAdapters.BingX;
using UnityEngine;
using UnityEngine.Networking;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Lays out sections top to bottom along a running cursor. In column mode, sections are
        /// split across three side-by-side groups, each 3000 tall. The scroll view's content height
        /// is the value measured at the end of the previous call.
        /// </summary>
        void DrawTradeSettingsTable(Rect bounds, bool useColumns = false)
        {
            GUI.Box(bounds, GUIContent.none, panelStatic);
            Rect viewport = new Rect(bounds.x + 8f, bounds.y + 8f, bounds.width - 16f, Mathf.Max(40f, bounds.height - 16f));
            float contentWidth = viewport.width - 20f;
            // Columns are used only when the caller asks for them and there is room. For example,
            // bounds 1200 wide give a viewport of 1184, content of 1164 and three columns of (1164
            // - 32) / 3 = 377.33 each.
            bool columns = useColumns && contentWidth >= 1100f;
            float columnWidth = columns ? (contentWidth - 32f) / 3f : contentWidth;
            tradeSettingsScroll = GUI.BeginScrollView(viewport, tradeSettingsScroll, new Rect(0f, 0f, contentWidth, tradeSettingsContentHeight));
            float secondColumnHeight = 0f;
            if (columns) GUI.BeginGroup(new Rect(0f, 0f, columnWidth, 3000f));
            float cursor = 0f;

            // With no trade, the order, exit and fee sections are skipped and only the market data
            // section is drawn.
            if (trade != null)
            {
                DrawTradeSettingsSection(ref cursor, columnWidth, "ORDER"); DrawOrderApplySettings(ref cursor, columnWidth); DrawRiskSizingSettings(ref cursor, columnWidth); DrawChaseSettings(ref cursor, columnWidth);
                // Closes the first column and saves its height before the cursor restarts at 0 in
                // the second group, which sits at x = columnWidth + 16.
                if (columns) { secondColumnHeight = cursor; cursor = 0f; GUI.EndGroup(); GUI.BeginGroup(new Rect(columnWidth + 16f, 0f, columnWidth, 3000f)); }
                // Each buffer is seeded from the trade only when empty. Partial typing therefore
                // survives between frames, but a cleared field is refilled with the current trade
                // value on the next frame.
                if (string.IsNullOrEmpty(tpPercentText))
                {
                    tpPercentText = trade.defaultTakeProfitPercent.ToString("0.###", CultureInfo.InvariantCulture);
                }

                if (string.IsNullOrEmpty(slPercentText))
                {
                    slPercentText = trade.defaultStopLossPercent.ToString("0.###", CultureInfo.InvariantCulture);
                }

                if (string.IsNullOrEmpty(limitSlPercentText))
                {
                    limitSlPercentText = trade.limitStopLossPercent.ToString("0.###", CultureInfo.InvariantCulture);
                }

                if (string.IsNullOrEmpty(trailingActivationText))
                {
                    trailingActivationText = trade.trailingStopActivationPercent.ToString("0.###", CultureInfo.InvariantCulture);
                }

                if (string.IsNullOrEmpty(trailingDistanceText))
                {
                    trailingDistanceText = trade.trailingStopDistancePercent.ToString("0.###", CultureInfo.InvariantCulture);
                }

                if (string.IsNullOrEmpty(tpDecayAfterText))
                {
                    tpDecayAfterText = trade.tpDecayAfterSeconds.ToString("0.#", CultureInfo.InvariantCulture);
                }

                if (string.IsNullOrEmpty(tpDecayToText))
                {
                    tpDecayToText = trade.tpDecayToPercent.ToString("0.###", CultureInfo.InvariantCulture);
                }

                if (string.IsNullOrEmpty(tpDecayDurationText))
                {
                    tpDecayDurationText = trade.tpDecayDurationSeconds.ToString("0.#", CultureInfo.InvariantCulture);
                }

                if (string.IsNullOrEmpty(smartSlLookbackText))
                {
                    smartSlLookbackText = trade.smartStopLossLookbackSeconds.ToString("0.#", CultureInfo.InvariantCulture);
                }

                if (string.IsNullOrEmpty(smartSlBufferText))
                {
                    smartSlBufferText = trade.smartStopLossBufferPercent.ToString("0.###", CultureInfo.InvariantCulture);
                }

                if (string.IsNullOrEmpty(smartSlMaxRiskText))
                {
                    smartSlMaxRiskText = trade.smartStopLossMaxRiskPercent.ToString("0.###", CultureInfo.InvariantCulture);
                }

                DrawTradeSettingsSection(ref cursor, columnWidth, "EXIT LEVELS");
                // Smart TP is written to the trade straight from the checkbox. The other toggles
                // below are collected first and applied together after all rows are drawn.
                trade.SetSmartTakeProfit(DrawSignalCheckRow(0f, cursor, columnWidth, "Smart TP · Alt + click target", trade.SmartTakeProfitEnabled));
                // Check rows do not move the cursor, so 38 is added by hand; DrawSignalSettingRow
                // advances the cursor itself through ref.
                cursor += 38f;
                tpPercentText = DrawSignalSettingRow(ref cursor, columnWidth, "Take profit, %", tpPercentText);
                slPercentText = DrawSignalSettingRow(ref cursor, columnWidth, "Stop loss, %", slPercentText);
                limitSlPercentText = DrawSignalSettingRow(ref cursor, columnWidth, "Limit stop loss, %", limitSlPercentText);
                DrawTradeSettingsSection(ref cursor, columnWidth, "SMART STOP LOSS");
                bool nextSmartStopLoss = DrawSignalCheckRow(0f, cursor, columnWidth, "Enabled", trade.smartStopLossEnabled);
                cursor += 38f;
                smartSlLookbackText = DrawSignalSettingRow(ref cursor, columnWidth, "Lookback, seconds", smartSlLookbackText);
                smartSlBufferText = DrawSignalSettingRow(ref cursor, columnWidth, "Buffer, %", smartSlBufferText);
                smartSlMaxRiskText = DrawSignalSettingRow(ref cursor, columnWidth, "Maximum risk, %", smartSlMaxRiskText);
                DrawTradeSettingsSection(ref cursor, columnWidth, "TRAILING STOP");
                // On a BingX account chart, this checkbox shows and edits BingXEntryTrailing
                // rather than the trade's own trailing flag, and the label changes to match.
                bool nextTrailing = DrawSignalCheckRow(0f, cursor, columnWidth, IsBingXAccountChart ? "Apply to new entries" : "Enabled", IsBingXAccountChart ? BingXEntryTrailing : trade.trailingStopEnabled);
                cursor += 38f;
                trailingActivationText = DrawSignalSettingRow(ref cursor, columnWidth, "Activation, %", trailingActivationText);
                trailingDistanceText = DrawSignalSettingRow(ref cursor, columnWidth, "Distance, %", trailingDistanceText);
                DrawTradeSettingsSection(ref cursor, columnWidth, "TP DECAY");
                bool nextDecay = DrawSignalCheckRow(0f, cursor, columnWidth, IsBingXAccountChart ? "Apply to new entries" : "Enabled", IsBingXAccountChart ? BingXEntryDecay : trade.tpDecayEnabled);
                cursor += 38f;
                tpDecayAfterText = DrawSignalSettingRow(ref cursor, columnWidth, "Delay, seconds", tpDecayAfterText);
                tpDecayToText = DrawSignalSettingRow(ref cursor, columnWidth, "Target take profit, %", tpDecayToText);
                tpDecayDurationText = DrawSignalSettingRow(ref cursor, columnWidth, "Duration, seconds", tpDecayDurationText);

                // Parsed values are written back on every frame, not only on change. Each parse
                // gets the trade's current value as its fallback.
                trade.SetDefaultExitPercents(
                    ParsePercentOrDefault(tpPercentText, trade.defaultTakeProfitPercent),
                    ParsePercentOrDefault(slPercentText, trade.defaultStopLossPercent));
                trade.SetLimitStopLossPercent(
                    ParsePercentOrDefault(limitSlPercentText, trade.limitStopLossPercent));
                if (IsBingXAccountChart)
                {
                    BingXEntryTrailing = nextTrailing;
                    BingXEntryDecay = nextDecay;
                }
                // On a BingX chart, the trade's existing trailing and decay flags are passed back
                // unchanged, so the checkboxes only reach BingXEntryTrailing and BingXEntryDecay.
                // The seconds fields also go through ParsePercentOrDefault.
                trade.SetExitManagement(
                    IsBingXAccountChart ? trade.trailingStopEnabled : nextTrailing,
                    ParsePercentOrDefault(trailingActivationText, trade.trailingStopActivationPercent),
                    ParsePercentOrDefault(trailingDistanceText, trade.trailingStopDistancePercent),
                    IsBingXAccountChart ? trade.tpDecayEnabled : nextDecay,
                    ParsePercentOrDefault(tpDecayAfterText, trade.tpDecayAfterSeconds),
                    ParsePercentOrDefault(tpDecayToText, trade.tpDecayToPercent),
                    ParsePercentOrDefault(tpDecayDurationText, trade.tpDecayDurationSeconds));
                trade.SetSmartStopLoss(
                    nextSmartStopLoss,
                    ParsePercentOrDefault(smartSlLookbackText, trade.smartStopLossLookbackSeconds),
                    ParsePercentOrDefault(smartSlBufferText, trade.smartStopLossBufferPercent),
                    ParsePercentOrDefault(smartSlMaxRiskText, trade.smartStopLossMaxRiskPercent));
            }
            // Keeps the taller of the first two columns in secondColumnHeight, then opens the
            // third group at x = 2 * (columnWidth + 16).
            if (columns) { secondColumnHeight = Mathf.Max(secondColumnHeight, cursor); cursor = 0f; GUI.EndGroup(); GUI.BeginGroup(new Rect((columnWidth + 16f) * 2f, 0f, columnWidth, 3000f)); }
            if (trade != null)
            {
                DrawTradeSettingsSection(ref cursor, columnWidth, "EMULATOR FEES");
                // The fee buffers are seeded only when null, unlike those above. An emptied field
                // stays empty, fails to parse and shows the hint.
                if (emulationMakerFeeText == null) emulationMakerFeeText = trade.EmulationMakerFeePercent.ToString("0.###", CultureInfo.InvariantCulture);
                if (emulationTakerFeeText == null) emulationTakerFeeText = trade.EmulationTakerFeePercent.ToString("0.###", CultureInfo.InvariantCulture);
                emulationMakerFeeText = DrawSignalSettingRow(ref cursor, columnWidth, "Maker fee, %", emulationMakerFeeText);
                emulationTakerFeeText = DrawSignalSettingRow(ref cursor, columnWidth, "Taker fee, %", emulationTakerFeeText);
                // Commas become dots so that "0,1" parses as 0.1 under the invariant culture.
                bool validMaker = float.TryParse(emulationMakerFeeText.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float maker);
                bool validTaker = float.TryParse(emulationTakerFeeText.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float taker);
                // Fees are applied only when both parse and both pass ValidEmulationFee. Otherwise
                // the trade keeps its previous fees and the row shows the range hint instead.
                bool valid = validMaker && validTaker && TradeStateSimulator.ValidEmulationFee(maker) && TradeStateSimulator.ValidEmulationFee(taker);
                if (valid) trade.SetEmulationFees(maker, taker);
                DrawTradeSettingsValue(ref cursor, columnWidth, "Per fill / notional", valid ? "EMU only" : "Enter 0 to 5%");
            }
            DrawTradeSettingsSection(ref cursor, columnWidth, "MARKET DATA");
            // The marker flag is read from the chart once. After that the local flag is the
            // source, and ApplyMarketDataSettings pushes it to the chart.
            if (!marketDataSettingsInitialized && chart != null)
            {
                showSpotTradeMarkers = chart.showTradeMarkers;
                marketDataSettingsInitialized = true;
            }
            // A blank spot pair defaults to the simulator's current symbol.
            if (string.IsNullOrWhiteSpace(spotTradeSymbolText) && simulator != null)
            {
                spotTradeSymbolText = simulator.CurrentSymbol;
            }

            bool nextSpotTradeMarkers = DrawSignalCheckRow(0f, cursor, columnWidth, "Show spot trades", showSpotTradeMarkers);
            cursor += 38f;
            // Toggling markers applies at once, while an edited pair only takes effect when APPLY
            // is pressed.
            if (nextSpotTradeMarkers != showSpotTradeMarkers)
            {
                showSpotTradeMarkers = nextSpotTradeMarkers;
                ApplyMarketDataSettings();
            }

            float spotLabelWidth = columnWidth * 0.5f;
            GUI.Label(new Rect(8f, cursor + 7f, spotLabelWidth - 16f, 24f), "Spot pair", label);
            // The field is at most 128 wide and leaves 90 for the button and gap. For example,
            // columnWidth 377 gives a label width of 188.5 and a field width of min(128, 98.5) =
            // 98.5.
            spotTradeSymbolText = DrawTextField(new Rect(spotLabelWidth, cursor + 3f, Mathf.Min(128f, columnWidth - spotLabelWidth - 90f), 28f), spotTradeSymbolText, 18);
            if (GUI.Button(new Rect(spotLabelWidth + Mathf.Min(128f, columnWidth - spotLabelWidth - 90f) + 8f, cursor + 3f, 70f, 28f), "APPLY", tabInactive))
            {
                ApplyMarketDataSettings();
            }
            cursor += 38f;
            DrawTradeSettingsValue(ref cursor, columnWidth, "Spot connection", bybitFeed != null ? bybitFeed.SpotStatus : "SPOT OFF");
            GUI.Label(new Rect(8f, cursor + 7f, spotLabelWidth - 16f, 24f), "Tab limit policy", label);
            // The stored policy is clamped to 0..1 for display only. A change is saved at once
            // through SaveTabState.
            int nextChartLimitPolicy = GUI.Toolbar(new Rect(spotLabelWidth, cursor + 3f, 128f, 28f), Mathf.Clamp(chartLimitPolicy, 0, 1), chartLimitPolicyLabels, tabInactive);
            if (nextChartLimitPolicy != chartLimitPolicy) { chartLimitPolicy = nextChartLimitPolicy; SaveTabState(); }
            cursor += 38f;
            if (columns) GUI.EndGroup();
            // Stores the content height for the next frame's scroll view: the taller of the saved
            // column height and the last cursor, plus 12 of padding.
            tradeSettingsContentHeight = Mathf.Max(secondColumnHeight, cursor) + 12f;
            GUI.EndScrollView();
        }

        void DrawMarketDataSettingsWindow(float width, float height)
        {
            if (!showMarketDataSettings) return;
            // This is the same one-time chart flag sync as in the table; whichever runs first sets
            // the flag for both.
            if (chart != null && !marketDataSettingsInitialized)
            {
                showSpotTradeMarkers = chart.showTradeMarkers;
                marketDataSettingsInitialized = true;
            }
            if (string.IsNullOrWhiteSpace(spotTradeSymbolText) && simulator != null)
                spotTradeSymbolText = simulator.CurrentSymbol;

            float panelWidth = Mathf.Min(620f, width - 24f);
            float panelHeight = Mathf.Min(720f, height - 110f);
            // Right-aligns the panel while leaving 210 free on the right, and never places it left
            // of 12. For example, width 1920 gives panelWidth 620 and panelX 1090.
            float panelX = Mathf.Max(12f, width - 210f - panelWidth);
            float panelY = 82f;
            GUI.Box(new Rect(panelX, panelY, panelWidth, panelHeight), GUIContent.none, darkPanelStatic);
            GUI.Label(new Rect(panelX + 14f, panelY + 10f, 260f, 22f), "TRADE SETTINGS", header);
            if (GUI.Button(new Rect(panelX + panelWidth - 72f, panelY + 10f, 54f, 24f), "CLOSE", tabInactive))
                showMarketDataSettings = false;

            // Called without columns, so the floating window always uses the single-column layout.
            DrawTradeSettingsTable(new Rect(panelX + 8f, panelY + 42f, panelWidth - 16f, panelHeight - 50f));
        }

        void ApplyMarketDataSettings()
        {
            // Pushes the current marker flag and pair to the chart and to the Bybit feed.
            if (chart != null) chart.showTradeMarkers = showSpotTradeMarkers;

            // The feed is looked up in the scene only when missing; if none exists, only the chart
            // is updated.
            if (bybitFeed == null)
                bybitFeed = UnityEngine.Object.FindObjectOfType<BybitPublicFeed>();

            bybitFeed?.ConfigureSpotTradeMarkers(showSpotTradeMarkers, spotTradeSymbolText);
        }

        /// <summary>
        /// Each call forces hot cache mode and points the feed at the external cache service URL.
        /// The first call also tries to start the service.
        /// </summary>
        void UpdateCacheServiceMode()
        {
            if (!hotCacheMode)
            {
                hotCacheMode = true;
            }

            EnsureBybitFeed();
            if (bybitFeed != null)
            {
                bybitFeed.useExternalMarketCacheService = true;
                bybitFeed.marketCacheServiceUrl = cacheServiceUrl;
                bybitFeed.goCacheV2Url = cacheServiceUrl;
            }

            if (!hotAutoStartAttempted)
            {
                hotAutoStartAttempted = true;
                StartCacheServiceIfNeeded();
            }

            // The next probe time is set before the async call starts, and the in-flight flag
            // stops a probe slower than 2 seconds from overlapping the next one.
            if (Time.unscaledTime >= nextCacheServiceHealthTime && !cacheServiceHealthInFlight)
            {
                nextCacheServiceHealthTime = Time.unscaledTime + 2.0f;
                RefreshCacheServiceHealthAsync();
            }
        }

        void UpdateUniverseRefresh()
        {
            if (universeLookupInFlight || Time.unscaledTime < nextUniverseRefreshTime)
            {
                return;
            }

            // The 30-second interval is counted from when a fetch starts, not when it finishes.
            nextUniverseRefreshTime = Time.unscaledTime + 30.0f;
            RefreshUniverseAsync();
        }

        void EnsureBybitFeed()
        {
            if (bybitFeed == null)
            {
                bybitFeed = UnityEngine.Object.FindObjectOfType<BybitPublicFeed>();
            }
        }

        /// <summary>
        /// hotCacheMode is set to true whatever enabled is; enabled only decides whether the status
        /// resets to "CHECK".
        /// </summary>
        void SetHotCacheMode(bool enabled, bool save)
        {
            hotCacheMode = true;
            cacheServiceStatus = enabled ? "CHECK" : cacheServiceStatus;
            EnsureBybitFeed();
            if (bybitFeed != null)
            {
                bybitFeed.useExternalMarketCacheService = true;
                bybitFeed.marketCacheServiceUrl = cacheServiceUrl;
                bybitFeed.goCacheV2Url = cacheServiceUrl;
            }

            if (save)
            {
                SaveRuntimeModeSettings();
            }
        }

        /// <summary>
        /// The URL is normalized by trimming whitespace and trailing slashes. A fresh monitor
        /// replaces the old one when that URL changes, so statistics from different services are
        /// not mixed. The monitor is captured locally so that a swap during the await does not
        /// redirect this probe's result.
        /// </summary>
        async Task RefreshCacheServiceHealthAsync()
        {
            cacheServiceHealthInFlight = true;
            string healthSource = cacheServiceUrl.Trim().TrimEnd('/');
            if (cacheHealthSource != healthSource)
            {
                cacheHealthSource = healthSource;
                cacheHealthMonitor = new CacheServiceHealthMonitor();
            }
            CacheServiceHealthMonitor healthMonitor = cacheHealthMonitor;
            try
            {
                // Piggybacks the local history count on the health poll, at most once every 20
                // seconds.
                if (!cacheHistoryMetricInFlight && Time.unscaledTime >= nextCacheHistoryMetricTime)
                {
                    nextCacheHistoryMetricTime = Time.unscaledTime + 20.0f;
                    RefreshLocalHistoryMetricAsync();
                }
                Stopwatch probeClock = Stopwatch.StartNew();
                string healthJson = await GetStringWithTimeoutAsync(healthSource + "/api/health-fast", CacheServiceHealthTimeoutMs);
                // If the URL changed while the request was pending, the result is discarded. The
                // finally block still clears the in-flight flag.
                if (healthSource != cacheServiceUrl.Trim().TrimEnd('/')) return;
                CacheHealthPayload payload = CacheHealthPayload.Parse(healthJson);
                healthMonitor.Observe(payload, probeClock.ElapsedMilliseconds, Time.realtimeSinceStartupAsDouble);
                string status = payload.status;
                int serviceSymbolCount = payload.symbols;
                int exportedHistoryMinutes;
                // Values from the health payload only ever raise these counters. A reported 480
                // minutes leaves a local 500 unchanged, whereas RefreshLocalHistoryMetricAsync
                // overwrites them outright.
                if (TryExtractJsonIntValue(healthJson, "historyMinutesTotal", out exportedHistoryMinutes) && exportedHistoryMinutes > cacheHistoryMinutesTotal)
                {
                    cacheHistoryMinutesTotal = exportedHistoryMinutes;
                }
                int exportedSymbolsWithHistory;
                if (TryExtractJsonIntValue(healthJson, "symbolsWithHistory", out exportedSymbolsWithHistory) && exportedSymbolsWithHistory > cacheHistorySymbolsWithData)
                {
                    cacheHistorySymbolsWithData = exportedSymbolsWithHistory;
                }

                // Both READY and WARMING count as ready. cacheServiceReady takes the latch's
                // output for this timestamped observation, not the raw value.
                bool ready = string.Equals(status, "READY", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(status, "WARMING", StringComparison.OrdinalIgnoreCase);
                cacheServiceReady = cacheAvailabilityLatch.Observe(ready, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                // An empty status shows as "HOT". For example, status "ready" with 120 symbols
                // gives "READY 120 " followed by the compact history minutes and "m".
                cacheServiceStatus = BuildCacheServiceStatus(string.IsNullOrEmpty(status) ? "HOT" : status.ToUpperInvariant(), serviceSymbolCount);
            }
            catch (Exception ex)
            {
                // The stale-URL guard also applies to failures. Otherwise the failure is recorded,
                // false goes into the latch, the label reads STALE while the latch still reports
                // ready and MISS after that, and an attempt is made to start the service.
                if (healthSource != cacheServiceUrl.Trim().TrimEnd('/')) return;
                healthMonitor.Failure(Time.realtimeSinceStartupAsDouble);
                cacheServiceReady = cacheAvailabilityLatch.Observe(false, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                cacheServiceStatus = (cacheServiceReady ? "STALE " : "MISS ") + ex.GetType().Name + " " + FormatCompact(cacheHistoryMinutesTotal) + "m";
                StartCacheServiceIfNeeded();
            }
            finally
            {
                cacheServiceHealthInFlight = false;
            }
        }

        async Task RefreshLocalHistoryMetricAsync()
        {
            cacheHistoryMetricInFlight = true;
            try
            {
                // A successful count replaces both counters. On failure they keep their old values
                // and only a telemetry line is written.
                CacheHistoryMetric metric = await CountLocalCacheHistoryMinutesAsync();
                cacheHistoryMinutesTotal = metric.Minutes;
                cacheHistorySymbolsWithData = metric.Symbols;
            }
            catch (Exception ex)
            {
                ChartTelemetry.Log("cache_history_metric_error", string.Empty, ex.GetType().Name);
            }
            finally { cacheHistoryMetricInFlight = false; }
        }

        /// <summary>
        /// Only a non-empty parse replaces the universe. An empty result leaves the previous map
        /// and status untouched, and an exception changes only universeStatus.
        /// </summary>
        async Task RefreshUniverseAsync()
        {
            universeLookupInFlight = true;
            try
            {
                string json = await GetStringWithTimeoutAsync(cacheServiceUrl.Trim().TrimEnd('/') + "/api/universe", CacheServiceUniverseTimeoutMs);
                Dictionary<string, string> parsed = ParseUniverseMap(json);
                if (parsed.Count > 0)
                {
                    // A usable universe answer also counts as evidence that the cache service is
                    // available.
                    cacheServiceReady = cacheAvailabilityLatch.Observe(true, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    symbolUniverse.Clear();
                    foreach (KeyValuePair<string, string> row in parsed) symbolUniverse[row.Key] = row.Value;
                    // The revision goes up once per accepted snapshot.
                    symbolUniverseRevision++;
                    // Counts map values equal to "TU" or "WU", ignoring case.
                    int tradeCount = CountUniverse("TU");
                    int watchCount = CountUniverse("WU");
                    universeStatus = "TU " + tradeCount.ToString(CultureInfo.InvariantCulture) + " / WU " + watchCount.ToString(CultureInfo.InvariantCulture);
                    ApplyUniverseReadiness(json);
                    SeedSlotCandidateCacheFromUniverse();
                }
            }
            catch (Exception ex) { universeStatus = "UNIVERSE " + ex.GetType().Name; }
            finally { universeLookupInFlight = false; }
        }

        void ApplyUniverseReadiness(string json)
        {
            // Reads the same JSON again with JsonUtility for its trade and watch arrays. All four
            // collections are cleared first so that symbols dropped by the service disappear.
            UniverseReadinessPayload payload = JsonUtility.FromJson<UniverseReadinessPayload>(json);
            universeWarmupObservations.Clear();
            universeReadinessBySymbol.Clear();
            tradeUniverseSymbols.Clear();
            watchUniverseSymbols.Clear();
            // Trade rows get a maximum gap of 10000 and watch rows 30000. Watch rows are added
            // second, so a symbol in both lists keeps its watch row in universeReadinessBySymbol.
            AddUniverseReadinessRows(payload != null ? payload.trade : null, 10000L, tradeUniverseSymbols);
            AddUniverseReadinessRows(payload != null ? payload.watch : null, 30000L, watchUniverseSymbols);
            hotUniverseWarmup = HotUniverseWarmupSummary.Calculate(universeWarmupObservations);
            // Stamps the snapshot time used by UpdateTerminalReadiness for the universe age.
            universeSnapshotReceivedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        void AddUniverseReadinessRows(UniverseReadinessRow[] rows, long maximumGapMs, List<string> orderedSymbols)
        {
            if (rows == null) return;
            for (int index = 0; index < rows.Length; index++)
            {
                UniverseReadinessRow row = rows[index];
                string symbol = NormalizeSymbol(row != null ? row.symbol : string.Empty);
                // Skips null rows and rows whose symbol normalizes to empty.
                if (string.IsNullOrEmpty(symbol) || row == null) continue;
                universeReadinessBySymbol[symbol] = row;
                // Keeps first-seen order without duplicates. A symbol repeated in a list still
                // adds one warmup observation per row.
                if (orderedSymbols != null && !orderedSymbols.Contains(symbol)) orderedSymbols.Add(symbol);
                universeWarmupObservations.Add(new UniverseWarmupObservation(symbol, row.KnownHistoryMinutes, row.lastTradeAgeMs, row.internalGapMs, maximumGapMs));
            }
        }

        /// <summary>
        /// Runs at most once per second and logs the cache indicator at most every 5 seconds.
        /// </summary>
        void UpdateTerminalReadiness()
        {
            if (Time.unscaledTime < nextTerminalReadinessTime) return;
            nextTerminalReadinessTime = Time.unscaledTime + 1f;
            if (Time.unscaledTime >= nextCacheIndicatorLogTime)
            {
                nextCacheIndicatorLogTime = Time.unscaledTime + 5f;
                CacheHealthView indicator = cacheHealthMonitor.Evaluate(Time.realtimeSinceStartupAsDouble);
                ChartTelemetry.Log("cache_service_indicator", string.Empty, "source=" + cacheHealthSource + " state=" + indicator.Title + " reason=" + indicator.Detail + " httpMs=" + cacheHealthMonitor.RoundTripMs);
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            bool chartReady = HasActiveChart() && simulator != null;
            string symbol = chartReady ? NormalizeSymbol(simulator.CurrentSymbol) : string.Empty;
            int loadedHistorySeconds = 0;
            long lastTradeAgeMs = 0L;
            long limitMs = 30000L;
            long startMs, endMs;
            int rows;
            if (chartReady)
            {
                if (dataCache != null && dataCache.TryGetTradeCoverage(symbol, out startMs, out endMs, out rows))
                {
                    // For example, coverage from 1,000,000 to 1,090,000 gives 90 loaded seconds
                    // and a trade age of now minus 1,090,000, floored at 0.
                    loadedHistorySeconds = Mathf.Max(0, Mathf.RoundToInt((endMs - startMs) / 1000f));
                    lastTradeAgeMs = Math.Max(0L, now - endMs);
                }
                UniverseReadinessRow row;
                if (universeReadinessBySymbol.TryGetValue(symbol, out row))
                {
                    // Universe data can raise the loaded history but fills the trade age only when
                    // local coverage gave none. A "TU" row tightens the limit to 10000.
                    loadedHistorySeconds = Math.Max(loadedHistorySeconds, Mathf.RoundToInt(row.KnownHistoryMinutes * 60f));
                    if (lastTradeAgeMs <= 0L) lastTradeAgeMs = Math.Max(0L, row.lastTradeAgeMs);
                    limitMs = string.Equals(row.universe, "TU", StringComparison.OrdinalIgnoreCase) ? 10000L : 30000L;
                }
            }
            int gaps = chartReady && chart != null ? chart.LastGapCount : 0;
            // Connectivity counts as observed when the chart scanned for gaps within the last 8
            // seconds. For example, 2 gaps with a scan 3 seconds ago and a verified, non-blocking
            // feed are not blocking; without the feed they are.
            bool fullConnectivityObserved = chart != null && Time.unscaledTime - chart.LastGapScanTime < 8f;
            bool blockingGap = gaps > 0 && (!fullConnectivityObserved || bybitFeed == null || !bybitFeed.LastGapCoverageVerified || bybitFeed.LastGapCoverageBlocking);
            // With no snapshot yet, the age is long.MaxValue.
            long universeAgeMs = universeSnapshotReceivedAtMs > 0L ? Math.Max(0L, now - universeSnapshotReceivedAtMs) : long.MaxValue;
            terminalReadiness = terminalReadinessAggregator.Evaluate(new TerminalReadinessInput(cacheServiceReady, universeSnapshotReceivedAtMs > 0L, universeAgeMs, hotUniverseWarmup.Ready, hotUniverseWarmup.Total, Mathf.RoundToInt(hotUniverseWarmup.MinimumHistoryMinutes * 60f), hotUniverseWarmup.MaximumFeedLagMs, hotUniverseWarmup.BlockingGaps, chartReady, symbol, chartReady && bybitFeed != null && bybitFeed.IsStreamingSymbol(symbol), loadedHistorySeconds, lastTradeAgeMs, limitMs, gaps, blockingGap, now));
            // The primary text is the upper-cased state name followed by hot ready/total. The
            // detail text gives history in minutes to one decimal, the worst feed lag and hot plus
            // active gaps added together.
            readinessPrimaryText = terminalReadiness.State.ToString().ToUpperInvariant() + " " + terminalReadiness.HotReady.ToString(CultureInfo.InvariantCulture) + "/" + terminalReadiness.HotTotal.ToString(CultureInfo.InvariantCulture);
            readinessDetailText = "HIST " + (terminalReadiness.MinimumHotHistorySeconds / 60f).ToString("0.0", CultureInfo.InvariantCulture) + "m  LAG " + FormatReadinessLag(terminalReadiness.MaximumHotFeedLagMs) + "  GAPS " + (terminalReadiness.HotBlockingGaps + terminalReadiness.ActiveOpenGaps).ToString(CultureInfo.InvariantCulture);
            TerminalReadinessTelemetry.Record(terminalReadiness);
        }

        void LoadAutoTestOpenPlan()
        {
            // Resets the cursor and timer so a reload starts the plan from the first symbol.
            autoTestOpenSymbols.Clear();
            autoTestOpenCursor = 0;
            nextAutoTestOpenAttemptTime = 0f;
            try
            {
                // Combines the environment variable and command-line arguments, and passes
                // maxOpenCharts clamped to 1..4. If Resolve throws, the list stays empty and only
                // the exception type is logged.
                List<string> plan = TerminalAutotestOpenPlan.Resolve(
                    Environment.GetEnvironmentVariable("LYNX_AUTOTEST_OPEN_SYMBOLS"),
                    Environment.GetCommandLineArgs(),
                    Mathf.Clamp(maxOpenCharts, 1, 4));
                for (int index = 0; index < plan.Count; index++) autoTestOpenSymbols.Add(plan[index]);
                if (autoTestOpenSymbols.Count > 0)
                    ChartTelemetry.Log("autotest_open_plan_loaded", string.Empty, "symbols=" + string.Join(",", autoTestOpenSymbols));
            }
            catch (Exception exception) { ChartTelemetry.Log("autotest_open_plan_error", string.Empty, "error=" + exception.GetType().Name); }
        }

        /// <summary>
        /// Handles at most one symbol per attempt. An opened symbol advances the cursor without
        /// waiting for the open to finish.
        /// </summary>
        void UpdateAutoTestOpenPlan()
        {
            if (autoTestOpenCursor >= autoTestOpenSymbols.Count || Time.unscaledTime < nextAutoTestOpenAttemptTime) return;
            // The timer is set before the readiness checks, so a blocked plan retries every half
            // second.
            nextAutoTestOpenAttemptTime = Time.unscaledTime + 0.5f;
            // Waits until the cache is ready, a universe snapshot exists and every hot universe
            // symbol has warmed; a Total of 0 also blocks.
            if (simulator == null || !cacheServiceReady || universeSnapshotReceivedAtMs <= 0L || hotUniverseWarmup.Total <= 0 || hotUniverseWarmup.Ready < hotUniverseWarmup.Total) return;
            // Waits while another slot open is still pending.
            if (!string.IsNullOrEmpty(pendingSlotOpenSymbol)) return;
            string symbol = autoTestOpenSymbols[autoTestOpenCursor];
            // Symbols that already have a tab, or are not slot candidates, are logged and skipped
            // rather than retried.
            if (FindSymbolTab(symbol) >= 0)
            {
                ChartTelemetry.Log("autotest_open_skip_existing", symbol, "cursor=" + autoTestOpenCursor.ToString(CultureInfo.InvariantCulture));
                autoTestOpenCursor++;
                return;
            }
            if (!IsSlotUniverseCandidate(symbol))
            {
                ChartTelemetry.Log("autotest_open_skip_universe", symbol, "cursor=" + autoTestOpenCursor.ToString(CultureInfo.InvariantCulture));
                autoTestOpenCursor++;
                return;
            }
            SlotPickMode openMode = SlotPickMode.Active;
            ChartTelemetry.Log("autotest_open_begin", symbol, "cursor=" + autoTestOpenCursor.ToString(CultureInfo.InvariantCulture) + " mode=" + emptySlotModeLabels[(int)openMode]);
            BeginPendingSlotOpen(symbol, true, openMode, "autotest");
            autoTestOpenCursor++;
        }

        /// <summary>
        /// Lags of a second or more print in seconds and smaller ones in milliseconds: 1500 gives
        /// "1.5s" and 850 gives "850ms".
        /// </summary>
        static string FormatReadinessLag(long lagMs) { return lagMs >= 1000L ? (lagMs / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + "s" : lagMs.ToString(CultureInfo.InvariantCulture) + "ms"; }

        int CountUniverse(string code)
        {
            int count = 0;
            foreach (string value in symbolUniverse.Values)
                if (string.Equals(value, code, StringComparison.OrdinalIgnoreCase)) count++;
            return count;
        }

        string BuildCacheServiceStatus(string status, int serviceSymbolCount)
        {
            // Falls back to the locally known count of symbols with history when the service
            // reports 0 or fewer symbols.
            int retainedSymbols = serviceSymbolCount > 0 ? serviceSymbolCount : cacheHistorySymbolsWithData;
            return status + " " + retainedSymbols.ToString(CultureInfo.InvariantCulture) + " " + FormatCompact(cacheHistoryMinutesTotal) + "m";
        }
    }
}
