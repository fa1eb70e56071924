/*
 * Draws the overlay's indicator panels and order-setting controls with IMGUI, and keeps throttled
 * caches of the metrics those panels show. The reference-feed lamp turns the feed's status and
 * freshness into a label and a color. The market activity, gap health and tilt risk panels read
 * from the signal detector, the chart and the trade simulator. The quality slot shows either a
 * rebound view of the weakest mature trade or a dump view. Exit pressure, tilt risk and the dump,
 * rebound and scam metrics are recomputed only when a key changes or a timer runs out, and the
 * scam metric runs as a background task that later calls collect. Text fields keep their own
 * strings, which are filled from trade defaults when empty, and the parsed values are pushed back
 * into the trade simulator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Lynx.Trading;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Checks the cases in priority order and returns the first match: feed disabled,
        /// cache-server failures for the charted symbol, error statuses, live data, messages
        /// without a timebase, connecting, connected but stale, symbol expected, and no symbol.
        /// Cache and error checks come before freshness, so a matching symbol with a cache error
        /// shows red even while IsFresh is true.
        /// </summary>
        private string ResolveBinanceReferenceLampText(out Color color)
        {
            // The feed is looked up lazily and kept in the field. If the scene has none, the
            // search runs again on every call.
            if (binanceReferenceFeed == null)
                binanceReferenceFeed = FindObjectOfType<BinanceReferencePriceFeed>();

            if (binanceReferenceFeed == null || !binanceReferenceFeed.enableReferencePrice)
            {
                color = TerminalTheme.Muted;
                return "BINANCE OFF";
            }

            // With no simulator the chart symbol is empty, so every branch below that needs a
            // symbol match is skipped.
            string chartSymbol = simulator != null ? NormalizeSymbol(simulator.CurrentSymbol) : string.Empty;
            string feedSymbol = NormalizeSymbol(binanceReferenceFeed.SubscribedSymbol);
            // A null status is treated as empty, so the equality and StartsWith checks below
            // cannot throw.
            string feedStatus = binanceReferenceFeed.Status ?? string.Empty;
            bool hasChartSymbol = !string.IsNullOrEmpty(chartSymbol);
            // Freshness states count only when the feed is subscribed to the symbol the chart
            // shows. An empty chart symbol never matches, even against an empty feed symbol.
            bool isConfiguredChartSymbol = hasChartSymbol && chartSymbol == feedSymbol;

            // Cache-specific statuses are read only when the cache server is in use for the
            // charted symbol. In every other case these statuses fall through to the checks below.
            if (binanceReferenceFeed.useCacheServer && isConfiguredChartSymbol)
            {
                if (feedStatus == "BINANCE CACHE NO DATA") { color = TerminalTheme.Muted; return "BINANCE NO DATA"; }
                if (feedStatus == "BINANCE CACHE STALE") { color = TerminalTheme.Amber; return "BINANCE STALE"; }
                // All three cache failure statuses collapse into one red label.
                if (feedStatus == "BINANCE CACHE UNAVAILABLE" ||
                    feedStatus == "BINANCE CACHE URL ERROR" ||
                    feedStatus == "BINANCE CACHE INVALID DATA")
                { color = TerminalTheme.Red; return "BINANCE CACHE ERROR"; }
            }

            // Ordinal prefix matching catches every error or receive status, whether or not the
            // symbols match.
            if (feedStatus.StartsWith("BINANCE ERROR", StringComparison.Ordinal) ||
                feedStatus.StartsWith("BINANCE RECEIVE", StringComparison.Ordinal))
            {
                color = TerminalTheme.Red;
                return "BINANCE ERROR";
            }

            if (isConfiguredChartSymbol && binanceReferenceFeed.IsFresh)
            {
                color = TerminalTheme.Blue;
                return "BINANCE LIVE";
            }

            // The feed has recent messages but is not counted as fresh, so the lamp shows amber
            // instead of blue.
            if (isConfiguredChartSymbol && binanceReferenceFeed.HasFreshMessages)
            {
                color = TerminalTheme.Amber;
                return "BINANCE NO TIMEBASE";
            }

            // Connecting is reported whatever the symbol. The text depends only on whether the
            // chart has a symbol at all.
            if (binanceReferenceFeed.IsConnecting)
            {
                color = TerminalTheme.Amber;
                return hasChartSymbol ? "BINANCE CONNECTING" : "BINANCE WAIT";
            }

            if (isConfiguredChartSymbol && binanceReferenceFeed.IsConnected)
            {
                color = TerminalTheme.Amber;
                return "BINANCE STALE";
            }

            // The chart has a symbol, but the feed is idle or subscribed to a different one.
            if (hasChartSymbol)
            {
                color = TerminalTheme.Amber;
                return "BINANCE EXPECTED";
            }

            color = TerminalTheme.Muted;
            return "BINANCE NO SYMBOL";
        }

        /// <summary>
        /// Among active trades open at least minAgeSeconds, picks the one with the lowest
        /// rebound-quality score, and returns false when none qualifies. Trades without metric
        /// data, or any trade when there is no simulator, score 0, so they beat any positive score.
        /// Example: with minAgeSeconds 60, trades aged 30 s, 90 s (score 40) and 120 s (score 15)
        /// select the 120 s trade.
        /// </summary>
        private bool TryGetMatureCurrentTrade(float minAgeSeconds, out TradeStateSimulator.PaperTrade selectedTrade)
        {
            selectedTrade = null;
            if (trade == null) return false;

            float worstScore = float.MaxValue;
            IReadOnlyList<TradeStateSimulator.PaperTrade> activeTrades = trade.ActiveTrades;
            for (int i = 0; i < activeTrades.Count; i++)
            {
                TradeStateSimulator.PaperTrade candidate = activeTrades[i];
                // Age is wall-clock time since OpenedAt. Trades younger than the threshold are
                // skipped entirely.
                if ((float)(DateTime.Now - candidate.OpenedAt).TotalSeconds < minAgeSeconds) continue;

                MarketSimulator.ReboundQualityV2Metric metric = simulator != null
                    ? simulator.CalculateReboundQualityV2Metric(candidate.IsLong, candidate.EntryPrice, candidate.TakeProfitPrice, candidate.StopLossPrice, candidate.EntryVisualIndex)
                    : default;

                float score = metric.HasData ? metric.ScorePercent : 0f;
                // Strict less-than keeps the earlier trade in the list when scores are equal.
                if (score < worstScore)
                {
                    worstScore = score;
                    selectedTrade = candidate;
                }
            }

            return selectedTrade != null;
        }

        /// <summary>
        /// Returns the highest exit pressure across active trades, recomputed at most every 0.5 s
        /// of unscaled time unless the cache key changes. The key joins instrument identity, chart
        /// session, active trade id and active trade count. Switching instrument, starting a new
        /// session, or opening or closing a trade therefore forces an immediate recompute.
        /// </summary>
        private MarketSimulator.ExitPressureMetric GetCachedExitPressureMetric()
        {
            // Without a simulator or trade state this returns a default metric and leaves the
            // cache untouched.
            if (simulator == null || trade == null) return default;

            MarketSimulator.ExitPressureMetric worstMetric = default;
            string instrumentIdentity = PaperInstrumentIdentity.Key(simulator.CurrentInstrument);
            string cacheKey = instrumentIdentity +
                "|" + simulator.GetChartSessionId(simulator.CurrentInstrument).ToString() +
                "|" + trade.ActiveTradeId.ToString() +
                "|" + trade.ActiveTrades.Count.ToString(CultureInfo.InvariantCulture);
            if (cacheKey != cachedExitPressureKey || Time.unscaledTime >= nextExitPressureMetricUpdateTime)
            {
                // Starting at -1 lets any trade with a pressure of zero or more replace it on the
                // first comparison.
                float worst = -1f;
                for (int i = 0; i < trade.ActiveTrades.Count; i++)
                {
                    TradeStateSimulator.PaperTrade activeTrade = trade.ActiveTrades[i];
                    MarketSimulator.ExitPressureMetric metric = simulator.CalculateExitPressureMetric(activeTrade.IsLong, activeTrade.EntryPrice, activeTrade.TakeProfitPrice, activeTrade.EntryVisualIndex);
                    if (metric.PressurePercent > worst)
                    {
                        worst = metric.PressurePercent;
                        worstMetric = metric;
                    }
                }

                // With no active trades, worst stays at -1, so the cache holds an explicit no-data
                // HOLD metric instead of a default struct.
                if (worst < 0f) worstMetric = new MarketSimulator.ExitPressureMetric(false, 0f, 0f, 0f, 0f, 0f, 0f, "HOLD");
                cachedExitPressureMetric = worstMetric;
                cachedExitPressureKey = cacheKey;
                nextExitPressureMetricUpdateTime = Time.unscaledTime + 0.5f;
            }
            else
            {
                worstMetric = cachedExitPressureMetric;
            }

            return worstMetric;
        }

        /// <summary>
        /// Draws the 164 by 82 market activity block, and a left click anywhere inside it opens the
        /// activity window. Values fall back to 0 and "Idle" when no detector is found. Every draw
        /// also reports the current reading to TrainingRecorder.
        /// </summary>
        private void DrawOrcPanel(float x, float y)
        {
            // The assigned detector is preferred. Otherwise the legacy lookup runs on each draw.
            SignalDetector detector = signalDetector != null ? signalDetector : FindLegacySignalDetector();
            float activityPercent = detector != null ? detector.MarketActivityPercent : 0f;
            float activityPerHour = detector != null ? detector.MarketActivityPerHour : 0f;
            string activityStatus = detector != null ? detector.MarketActivityStatus : "Idle";
            TrainingRecorder.ObserveIndicator("*", "MARKET ACTIVITY", activityPercent, activityStatus);
            int currentSignals = detector != null ? detector.MarketActivityCurrentSignals : 0;
            int trackedSymbols = detector != null ? detector.MarketActivityTrackedSymbols : 0;
            Color orcColor = GetOrcColor(activityPercent);

            Rect indicatorRect = new Rect(x, y, 164f, 82f);
            // The click is handled before anything is drawn and the event is consumed, so controls
            // drawn later at the same position see it as used.
            if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && indicatorRect.Contains(Event.current.mousePosition))
            {
                MarketActivityWindow.Open();
                Event.current.Use();
            }

            GUI.Label(new Rect(x, y, 164f, 18f), "MARKET ACTIVITY", header);
            GUI.color = orcColor;
            GUI.Label(new Rect(x, y + 20f, 82f, 20f), activityStatus, header);
            GUI.Label(new Rect(x + 90f, y + 20f, 74f, 20f), activityPerHour.ToString("0") + "/h", header);
            DrawIndicatorProgressBar(x, y + 46f, 164f, 12f, activityPercent, orcColor);

            GUI.color = TerminalTheme.Muted;
            GUI.Label(new Rect(x, y + 62f, 164f, 18f), currentSignals.ToString(CultureInfo.InvariantCulture) + " now / " + trackedSymbols.ToString(CultureInfo.InvariantCulture), muted);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Full-width, 36 px high version of the activity panel, with a hover tooltip that
        /// describes the scale. Clicking it opens the same activity window.
        /// </summary>
        private void DrawOrcTopBar(float x, float y, float width)
        {
            SignalDetector detector = signalDetector != null ? signalDetector : FindLegacySignalDetector();
            float activityPercent = detector != null ? detector.MarketActivityPercent : 0f;
            float activityPerHour = detector != null ? detector.MarketActivityPerHour : 0f;
            string activityStatus = detector != null ? detector.MarketActivityStatus : "Idle";
            TrainingRecorder.ObserveIndicator("*", "MARKET ACTIVITY", activityPercent, activityStatus);
            int currentSignals = detector != null ? detector.MarketActivityCurrentSignals : 0;
            int trackedSymbols = detector != null ? detector.MarketActivityTrackedSymbols : 0;
            Color orcColor = GetOrcColor(activityPercent);
            Rect barRect = new Rect(x, y, width, 36f);
            float observedScaleMaximum = MarketActivityClient.Instance != null ? MarketActivityClient.Instance.Live.scaleMaximum : 0f;
            // An empty-text label covering the whole bar exists only to carry the tooltip. Its
            // scale maximum falls back to 0 when there is no activity client.
            GUI.Label(barRect, new GUIContent(string.Empty, "Activity scale: 0 to " + observedScaleMaximum.ToString("0.#", CultureInfo.InvariantCulture) + "/h (observed maximum). Five equal 20% levels."), topBarCaption);
            if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && barRect.Contains(Event.current.mousePosition))
            {
                MarketActivityWindow.Open();
                Event.current.Use();
            }
            GUI.color = TerminalTheme.Rgb(9, 13, 15, 0.72f);
            GUI.Box(new Rect(x, y, width, 36f), GUIContent.none, darkPanelStatic);
            GUI.color = orcColor;
            GUI.Label(new Rect(x + 10f, y + 2f, 62f, 16f), "Activity", topBarHeading);
            GUI.Label(new Rect(x + 76f, y + 2f, 70f, 16f), activityStatus, topBarHeading);
            // The bar starts 150 px in, after the captions, and ends 72 px before the right edge
            // to leave room for the rate label. That accounts for the width minus 222.
            DrawIndicatorProgressBar(x + 150f, y + 5f, width - 222f, 9f, activityPercent, orcColor);
            // The hourly rate appears only when the activity client exists, is fresh and has
            // observed at least 60 seconds. With, say, 45 observed seconds a dash is shown
            // instead.
            GUI.Label(new Rect(x + width - 64f, y + 2f, 54f, 16f), MarketActivityClient.Instance != null && MarketActivityClient.Instance.Fresh && MarketActivityClient.Instance.Live.observedSeconds >= 60 ? activityPerHour.ToString("0") + "/h" : "—", topBarHeading);
            GUI.color = Color.white;
            GUI.Label(new Rect(x + 10f, y + 19f, width - 20f, 15f), "LYNX BASE · " + currentSignals.ToString(CultureInfo.InvariantCulture) + " now / " + trackedSymbols.ToString(CultureInfo.InvariantCulture), topBarCaption);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Anchors the activity panel to the (xMax, yMax) corner of the chart's price rect,
        /// converted to GUI space. The panel is placed 274 px to the left and 8 px down from that
        /// corner. Nothing is drawn without a chart or a main camera.
        /// </summary>
        private void DrawOrcCanvasPanel(float scale)
        {
            if (chart == null || Camera.main == null) return;
            Rect priceRect = chart.PriceRect;
            Vector2 origin = WorldToGui(new Vector3(priceRect.xMax, priceRect.yMax, 0f), scale);
            DrawOrcPanel(origin.x - 274f, origin.y + 8f);
        }

        /// <summary>
        /// The slot shows rebound quality for the weakest trade open at least 60 s, and dump
        /// quality when there is none.
        /// </summary>
        private void DrawQualitySlotPanel(float x, float y)
        {
            if (TryGetMatureCurrentTrade(60f, out TradeStateSimulator.PaperTrade matureTrade))
            {
                DrawReboundQualityV2Panel(x, y, matureTrade);
            }
            else
            {
                DrawDumpQualityV2Panel(x, y);
            }
        }

        /// <summary>
        /// Shows whether the chart's most recent gap scan found holes in the tick stream, plus a
        /// severity bar and the longest gap.
        /// </summary>
        private void DrawGapHealthPanel(float x, float y)
        {
            if (chart == null) return;

            float lastScanAgeSeconds = Time.unscaledTime - chart.LastGapScanTime;
            // A scan counts as recent only if it ran less than 8 s ago. A scan time of -100 or
            // lower is treated as never scanned.
            bool hasRecentScan = chart.LastGapScanTime > -100f && lastScanAgeSeconds < 8f;
            bool hasGap = hasRecentScan && chart.LastGapCount > 0;
            // Severity scales the longest gap against 30 s. A 12 s gap gives 40%, and 45 s clamps
            // to 100%.
            float gapSeverity = hasGap ? Mathf.Clamp01(chart.LastMaxGapSeconds / 30f) * 100f : 0f;
            Color gapColor = !hasRecentScan ? TerminalTheme.Muted : hasGap ? TerminalTheme.Red : TerminalTheme.Green;
            string gapStatus = !hasRecentScan ? "WAIT" : hasGap ? "GAP" : "OK";
            string gapCount = hasRecentScan ? chart.LastGapCount.ToString(CultureInfo.InvariantCulture) : "-";

            GUI.Label(new Rect(x, y, 164f, 18f), "GAPS", header);
            GUI.color = gapColor;
            GUI.Label(new Rect(x, y + 20f, 82f, 20f), gapStatus, header);
            GUI.Label(new Rect(x + 90f, y + 20f, 74f, 20f), gapCount, header);
            DrawIndicatorProgressBar(x, y + 46f, 164f, 12f, gapSeverity, gapColor);

            GUI.color = TerminalTheme.Muted;
            string detail = !hasRecentScan
                ? "waiting for scan"
                : hasGap
                    ? chart.LastGapKind + "  " + chart.LastMaxGapSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s"
                    : "tick stream continuous";
            GUI.Label(new Rect(x, y + 62f, 164f, 18f), detail, muted);
            GUI.color = Color.white;
        }

        /// <summary>
        /// One rail indicator in the 84-unit slot every panel uses: title, status and value, a bar
        /// and a muted detail line. The value is also offered to the training recorder. A click on
        /// a panel with a legend opens it.
        /// </summary>
        private void DrawIndicatorSlot(float x, float y, string title, string status, float percent, string value, string detail, Color color, ref bool legend)
        {
            Rect slot = new Rect(x, y, 164f, 82f);
            if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && slot.Contains(Event.current.mousePosition) && !legend)
            {
                legend = true;
                Event.current.Use();
            }
            if (simulator != null) TrainingRecorder.ObserveIndicator(simulator.CurrentSymbol, title, percent, status);
            GUI.Label(new Rect(x, y, 164f, 18f), title, header);
            GUI.color = color;
            GUI.Label(new Rect(x, y + 20f, 82f, 20f), status, header);
            GUI.Label(new Rect(x + 90f, y + 20f, 74f, 20f), value, header);
            DrawIndicatorProgressBar(x, y + 46f, 164f, 12f, percent, color);
            GUI.color = TerminalTheme.Muted;
            GUI.Label(new Rect(x, y + 62f, 164f, 18f), detail, muted);
            GUI.color = Color.white;
        }

        private static string Percent(float value) => value.ToString("0", CultureInfo.InvariantCulture) + "%";

        private void DrawReboundPanel(float x, float y)
        {
            var metric = cachedReboundMetric;
            string status = metric.HasData ? metric.Status : "NO DATA";
            DrawIndicatorSlot(x, y, "DUMP REBOUND", status, metric.ScorePercent, metric.HasData ? Percent(metric.ScorePercent) : "-",
                metric.HasData ? "drop " + Percent(metric.DropPercent) + " · rec " + Percent(metric.RecoveryPercent) : "waiting for a drop",
                GetReboundColor(status, metric.ScorePercent), ref showReboundLegend);
        }

        private void DrawExitPressurePanel(float x, float y)
        {
            var metric = GetCachedExitPressureMetric();
            string status = metric.HasData ? metric.Status : "HOLD";
            DrawIndicatorSlot(x, y, "EXIT PRESSURE", status, metric.PressurePercent, metric.HasData ? Percent(metric.PressurePercent) : "-",
                metric.HasData ? "profit " + Percent(metric.ProfitProgressPercent) + " · flow " + Percent(metric.FlowPressurePercent) : "no trade data",
                GetExitPressureColor(status, metric.PressurePercent), ref showExitPressureLegend);
        }

        private void DrawScamRiskPanel(float x, float y)
        {
            var metric = cachedScamMetric;
            bool noLegend = false;
            DrawIndicatorSlot(x, y, "SELL PRESSURE", metric.HasData ? metric.Status : "NO DATA", metric.ScamProbabilityPercent,
                metric.HasData ? Percent(metric.ScamProbabilityPercent) : "-",
                metric.HasData ? "dumps " + metric.DumpCount.ToString(CultureInfo.InvariantCulture) + " · buyback " + Percent(metric.BuybackProbabilityPercent) : "no dump history",
                metric.HasData ? GetScamRiskColor(metric.ScamProbabilityPercent) : TerminalTheme.Muted, ref noLegend);
        }

        private void DrawTiltRiskPanel(float x, float y)
        {
            var metric = GetTiltRiskMetric();
            bool noLegend = false;
            DrawIndicatorSlot(x, y, "TILT", metric.Status ?? "CALM", metric.ScorePercent, Percent(metric.ScorePercent),
                "losses " + metric.RecentLossStreak.ToString(CultureInfo.InvariantCulture) + " · rapid " + metric.RapidTrades.ToString(CultureInfo.InvariantCulture) + " / " + metric.RecentTrades.ToString(CultureInfo.InvariantCulture),
                GetTiltRiskColor(metric.ScorePercent), ref noLegend);
        }

        private void DrawReboundQualityV2Panel(float x, float y, TradeStateSimulator.PaperTrade position)
        {
            var metric = simulator != null
                ? simulator.CalculateReboundQualityV2Metric(position.IsLong, position.EntryPrice, position.TakeProfitPrice, position.StopLossPrice, position.EntryVisualIndex)
                : default;
            bool noLegend = false;
            string status = metric.HasData ? metric.Status : "NO DATA";
            DrawIndicatorSlot(x, y, "REBOUND QUALITY", status, metric.ScorePercent, metric.HasData ? Percent(metric.ScorePercent) : "-",
                metric.HasData ? "profit " + Percent(metric.ProfitProgressPercent) + " · flow " + Percent(metric.FlowQualityPercent) : "no trade data",
                GetReboundQualityV2Color(status, metric.ScorePercent), ref noLegend);
        }

        private void DrawDumpQualityV2Panel(float x, float y)
        {
            var metric = cachedDumpQualityV2Metric;
            bool noLegend = false;
            string status = metric.HasData ? metric.Status : "NO DATA";
            DrawIndicatorSlot(x, y, "DUMP QUALITY", status, metric.ScorePercent, metric.HasData ? Percent(metric.ScorePercent) : "-",
                metric.HasData ? "drop " + Percent(metric.DropPercent) + " · risk " + Percent(metric.ScamRiskPercent) : "waiting for a drop",
                GetDumpQualityV2Color(metric.ScorePercent, status), ref noLegend);
        }

        /// <summary>
        /// Recomputes the tilt snapshot once a second, or at once when the history or active trade
        /// count changes. Otherwise it returns the cached snapshot. Without trade state both counts
        /// are 0 and a CALM snapshot with zero values is cached.
        /// </summary>
        private TradeStateSimulator.TiltRiskSnapshot GetTiltRiskMetric()
        {
            int historyCount = trade != null ? trade.TradeHistory.Count : 0;
            int activeCount = trade != null ? trade.ActiveTrades.Count : 0;
            if (Time.unscaledTime < nextTiltRiskUpdateTime &&
                historyCount == cachedTiltRiskTradeCount &&
                activeCount == cachedTiltRiskActiveCount)
            {
                return cachedTiltRiskMetric;
            }

            cachedTiltRiskMetric = trade != null ? trade.CalculateTiltRiskSnapshot() : new TradeStateSimulator.TiltRiskSnapshot(0f, "CALM", 0, 0, 0, 0, 0f);
            cachedTiltRiskTradeCount = historyCount;
            cachedTiltRiskActiveCount = activeCount;
            nextTiltRiskUpdateTime = Time.unscaledTime + 1f;
            return cachedTiltRiskMetric;
        }

        /// <summary>
        /// Bands: 75 and above is red, 55 up to 75 is orange, 32 up to 55 is amber, and below 32 is
        /// green. For example, 60 gives orange.
        /// </summary>
        private static Color GetTiltRiskColor(float percent)
        {
            if (percent >= 75f) return TerminalTheme.Red;
            if (percent >= 55f) return TerminalTheme.Rgb(255, 106, 66, 1f);
            if (percent >= 32f) return TerminalTheme.Amber;
            return TerminalTheme.Green;
        }

        /// <summary>
        /// Keeps three metrics cached for the current symbol. The rebound metric refreshes every
        /// 0.5 s. The scam metric comes from a background task that a later call collects, and it
        /// refreshes every 1 s, or after 5 s when the task fails. The dump quality v2 metric, built
        /// from the other two, refreshes every 1 s. This must be called repeatedly, because a
        /// finished task is picked up only on a later call. A refresh that takes 5 ms or more is
        /// logged.
        /// </summary>
        private void RefreshTradingIndicatorMetrics()
        {
            // With no symbol, all cached metrics and their symbols are cleared, so the next symbol
            // triggers a full recompute.
            if (simulator == null || string.IsNullOrEmpty(simulator.CurrentSymbol))
            {
                cachedReboundMetricSymbol = string.Empty;
                cachedScamMetricSymbol = string.Empty;
                cachedDumpQualityV2Symbol = string.Empty;
                cachedReboundMetric = default;
                cachedScamMetric = default;
                cachedDumpQualityV2Metric = default;
                return;
            }

            // Stopwatch timestamps measure the whole refresh for the slow-path log at the end.
            long totalStart = System.Diagnostics.Stopwatch.GetTimestamp();
            string symbol = simulator.CurrentSymbol;
            if (symbol != cachedReboundMetricSymbol || Time.unscaledTime >= nextReboundMetricUpdateTime)
            {
                cachedReboundMetric = simulator.CalculateDumpReboundMetric();
                cachedReboundMetricSymbol = symbol;
                nextReboundMetricUpdateTime = Time.unscaledTime + 0.5f;
            }

            // A finished task is collected once. Its result is kept only if it succeeded and was
            // started for the current symbol and chart session. Otherwise it is dropped, and
            // because pendingScamMetric becomes null, a new task can start below.
            if (pendingScamMetric != null && pendingScamMetric.IsCompleted)
            {
                if (!pendingScamMetric.IsFaulted && !pendingScamMetric.IsCanceled &&
                    pendingScamSymbol == symbol && pendingScamSession == simulator.GetChartSessionId(symbol))
                {
                    cachedScamMetric = pendingScamMetric.Result;
                    cachedScamMetricSymbol = symbol;
                    nextScamMetricUpdateTime = Time.unscaledTime + 1f;
                }
                else if (pendingScamMetric.IsFaulted)
                {
                    // On failure the retry waits 5 s. Marking the symbol as cached stops the
                    // symbol-change check from restarting the task at once, and the currently
                    // cached metric stays in place.
                    ChartTelemetry.Log("indicator_worker_failed", symbol, pendingScamMetric.Exception.GetBaseException().GetType().Name);
                    nextScamMetricUpdateTime = Time.unscaledTime + 5f;
                    cachedScamMetricSymbol = symbol;
                }
                pendingScamMetric = null;
            }

            // Clears the scam value so the dump quality metric is never built from another
            // symbol's result while the new task runs.
            if (symbol != cachedScamMetricSymbol)
            {
                cachedScamMetric = default;
            }

            // Only one task is in flight at a time. The symbol and session are recorded at start
            // so the result can be checked when it completes.
            if (pendingScamMetric == null && (symbol != cachedScamMetricSymbol || Time.unscaledTime >= nextScamMetricUpdateTime))
            {
                pendingScamSymbol = symbol;
                pendingScamSession = simulator.GetChartSessionId(symbol);
                pendingScamMetric = simulator.CalculateDumpScamMetricAsync(symbol);
            }

            if (symbol != cachedDumpQualityV2Symbol || Time.unscaledTime >= nextDumpQualityV2UpdateTime)
            {
                // Uses whatever rebound and scam values are cached now. The scam value may still
                // be default while its task is running.
                cachedDumpQualityV2Metric = simulator.CalculateDumpQualityV2Metric(cachedReboundMetric, cachedScamMetric);
                cachedDumpQualityV2Symbol = symbol;
                nextDumpQualityV2UpdateTime = Time.unscaledTime + 1f;
            }
            // Converts stopwatch ticks to milliseconds: ticks times 1000, divided by ticks per
            // second.
            double totalMs = (System.Diagnostics.Stopwatch.GetTimestamp() - totalStart) * 1000d / System.Diagnostics.Stopwatch.Frequency;
            if (totalMs >= 5d)
                ChartTelemetry.LogThrottled("indicator_metrics_slow", symbol, "ms=" + totalMs.ToString("F2", CultureInfo.InvariantCulture), 1f);
        }

        /// <summary>
        /// Draws a dark track with a 1 px grey border. The fill is the percent, clamped to 0–100,
        /// of the inner width (width minus 2), topped by a highlight covering 36% of the inner
        /// height and at least 1 px. Example: width 164 at 50% gives a fill of 81 px. Fills under
        /// 0.5 px are skipped, and GUI.color is restored at the end.
        /// </summary>
        private void DrawIndicatorProgressBar(float x, float y, float width, float height, float percent, Color fillColor)
        {
            Color previous = GUI.color;
            Rect trackRect = new Rect(x, y, width, height);
            GUI.color = TerminalTheme.Rgb(3, 5, 6, 0.98f);
            GUI.DrawTexture(trackRect, Texture2D.whiteTexture);
            GUI.color = TerminalTheme.Rgb(82, 94, 99, 0.92f);
            GUI.DrawTexture(new Rect(x, y, width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(x, y + height - 1f, width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(x, y, 1f, height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(x + width - 1f, y, 1f, height), Texture2D.whiteTexture);

            float fillWidth = Mathf.Clamp01(percent / 100f) * Mathf.Max(0f, width - 2f);
            if (fillWidth > 0.5f)
            {
                GUI.color = new Color(fillColor.r, fillColor.g, fillColor.b, 1f);
                GUI.DrawTexture(new Rect(x + 1f, y + 1f, fillWidth, height - 2f), Texture2D.whiteTexture);
                GUI.color = new Color(1f, 1f, 1f, 0.2f);
                GUI.DrawTexture(new Rect(x + 1f, y + 1f, fillWidth, Mathf.Max(1f, (height - 2f) * 0.36f)), Texture2D.whiteTexture);
            }
            GUI.color = previous;
        }

        /// <summary>
        /// Empty field strings are filled from the trade's current values. The text is then parsed
        /// and applied on every draw, with no apply button. Each parse gets the current trade value
        /// as its fallback.
        /// </summary>
        private void DrawExitPercentFields(float x, float y)
        {
            if (trade == null) return;
            if (string.IsNullOrEmpty(tpPercentText))
                tpPercentText = trade.defaultTakeProfitPercent.ToString("0.###", CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(slPercentText))
                slPercentText = trade.defaultStopLossPercent.ToString("0.###", CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(limitSlPercentText))
                limitSlPercentText = trade.limitStopLossPercent.ToString("0.###", CultureInfo.InvariantCulture);

            GUI.Label(new Rect(x, y, 164f, 18f), "DEFAULT EXITS, %", header);
            GUI.Label(new Rect(x, y + 28f, 24f, 20f), "TP", muted);
            tpPercentText = DrawTextField(new Rect(x + 28f, y + 21f, 50f, compactControlHeight), tpPercentText, 8);
            GUI.Label(new Rect(x + 88f, y + 28f, 24f, 20f), "SL", muted);
            slPercentText = DrawTextField(new Rect(x + 112f, y + 21f, 50f, compactControlHeight), slPercentText, 8);
            GUI.Label(new Rect(x + 170f, y + 28f, 42f, 20f), "L-SL", muted);
            limitSlPercentText = DrawTextField(new Rect(x + 210f, y + 21f, 50f, compactControlHeight), limitSlPercentText, 8);

            float parsedTp = ParsePercentOrDefault(tpPercentText, trade.defaultTakeProfitPercent);
            float parsedSl = ParsePercentOrDefault(slPercentText, trade.defaultStopLossPercent);
            // Take profit and stop loss are set together, and the limit stop loss is set
            // separately.
            trade.SetDefaultExitPercents(parsedTp, parsedSl);
            trade.SetLimitStopLossPercent(ParsePercentOrDefault(limitSlPercentText, trade.limitStopLossPercent));
        }

        /// <summary>
        /// Only the long setup lines can be switched on. Short setup lines are forced off on every
        /// draw.
        /// </summary>
        private void DrawSetupPreviewToggles(float x, float y)
        {
            if (tradeOverlay == null)
                tradeOverlay = FindObjectOfType<TradeOverlayRenderer>();
            if (tradeOverlay == null) return;

            GUI.Label(new Rect(x, y, 164f, 18f), "SETUP LINES", header);

            bool longEnabled = tradeOverlay.showLongSetupLines;

            DrawCheckbox(new Rect(x, y + 24f, 18f, 18f), ref longEnabled);
            GUI.Label(new Rect(x + 24f, y + 21f, 46f, 22f), "LONG", muted);
            tradeOverlay.showLongSetupLines = longEnabled;
            tradeOverlay.showShortSetupLines = false;
        }

        /// <summary>
        /// With the training stack enabled, only a fixed label is shown and no inputs. Otherwise
        /// APPLY appears only when the margin is a finite positive number and the leverage is a
        /// whole number from 1 to 20.
        /// </summary>
        private void DrawTradeOrderSettings(float x, float y, float width)
        {
            if (trade != null && trade.TrainingStackEnabled)
            {
                GUI.Label(new Rect(x, y, width, 60f), "Training Stack: up to 100 USDT × 2", label);
                return;
            }

            GUI.Label(new Rect(x, y, width, 22f), "ORDER SIZE & LEVERAGE", header);
            if (trade == null) return;

            if (string.IsNullOrEmpty(orderMarginText))
                orderMarginText = trade.defaultOrderMarginUsd.ToString("0.##", CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(leverageText))
                leverageText = trade.defaultLeverage.ToString(CultureInfo.InvariantCulture);

            float halfWidth = (width - 16f) * 0.5f;
            GUI.Label(new Rect(x, y + 30f, halfWidth, 20f), "Margin (USDT)", muted);
            GUI.Label(new Rect(x + halfWidth + 16f, y + 30f, halfWidth, 20f), "Leverage (1-20x)", muted);
            orderMarginText = DrawTextField(new Rect(x, y + 54f, halfWidth, compactControlHeight), orderMarginText, 9);
            leverageText = DrawTextField(new Rect(x + halfWidth + 16f, y + 54f, halfWidth, compactControlHeight), leverageText, 3);

            // Commas become dots, so "12,5" parses as 12.5 under the invariant culture.
            bool validMargin = float.TryParse(
                orderMarginText.Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out float parsedMargin) &&
                !float.IsNaN(parsedMargin) &&
                !float.IsInfinity(parsedMargin) &&
                parsedMargin > 0f;
            int parsedLeverage;
            bool validLeverage = int.TryParse(leverageText, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedLeverage) &&
                parsedLeverage >= 1 &&
                parsedLeverage <= 20;

            // Short-circuit evaluation means the button is not even drawn while either input is
            // invalid.
            if (validMargin && validLeverage && GUI.Button(new Rect(x, y + 76f, width, 24f), "APPLY", panel))
            {
                // The returned reason is not shown here. Success or refusal can only be seen
                // through the applied defaults below.
                trade.TryApplyOrderDefaults(parsedMargin, parsedLeverage, licenseClient, out string reason);
            }

            // Shows the applied defaults, not the typed text. A margin of 25 with leverage 10
            // shows 250.
            GUI.Label(new Rect(x, y + 94f, width, 22f), "Order total: " + (trade.defaultOrderMarginUsd * trade.defaultLeverage).ToString("0.##", CultureInfo.InvariantCulture) + " USDT", header);
            GUI.Label(new Rect(x, y + 116f, width, 18f), "Apply changes for new orders.", muted);
        }

        /// <summary>
        /// Compact version of the order inputs. The margin field switches to the alert style, with
        /// a red hint, when it is below the instrument's minimum. APPLY is always drawn here, and
        /// the leverage text is parsed as a number and rounded, so "7.6" becomes 8. No 1–20 range
        /// check is made before applying.
        /// </summary>
        private void DrawOrderDefaults(float x, float y)
        {
            if (trade != null && trade.TrainingStackEnabled)
            {
                GUI.Label(new Rect(x, y, 220f, 60f), "Training Stack: up to 100 USDT × 2", label);
                return;
            }

            if (trade == null) return;
            if (string.IsNullOrEmpty(orderMarginText))
                orderMarginText = trade.defaultOrderMarginUsd.ToString("0.##", CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(leverageText))
                leverageText = trade.defaultLeverage.ToString(CultureInfo.InvariantCulture);

            GUI.Label(new Rect(x, y, 164f, 18f), "ORDER", header);
            GUI.Label(new Rect(x, y + 28f, 34f, 20f), "USDT", muted);
            Rect marginRect = new Rect(x + 40f, y + 21f, 48f, compactControlHeight);
            // The check runs before the field is drawn, so it judges the text as it stood before
            // this frame's input.
            bool marginTooSmall = IsOrderMarginTooSmall(orderMarginText, leverageText, out string marginHint);
            orderMarginText = marginTooSmall
                ? TerminalTextInput.TextField(marginRect, orderMarginText, 9, alertField)
                : DrawTextField(marginRect, orderMarginText, 9);
            GUI.Label(new Rect(x + 96f, y + 28f, 18f, 20f), "x", muted);
            leverageText = DrawTextField(new Rect(x + 116f, y + 21f, 46f, compactControlHeight), leverageText, 3);

            if (marginTooSmall)
            {
                GUI.color = TerminalTheme.Red;
                GUI.Label(new Rect(x, y + 52f, 164f, 18f), marginHint, muted);
                GUI.color = Color.white;
            }

            float parsedMargin = ParsePercentOrDefault(orderMarginText, trade.defaultOrderMarginUsd);
            int parsedLeverage = Mathf.RoundToInt(ParsePercentOrDefault(leverageText, trade.defaultLeverage));
            if (GUI.Button(new Rect(x, y + 74f, 164f, 24f), "APPLY", panel))
            {
                trade.TryApplyOrderDefaults(parsedMargin, parsedLeverage, licenseClient, out string reason);
            }
        }

        /// <summary>
        /// Returns false whenever it cannot decide. That covers no price, no rules component, a
        /// rule not yet loaded (which starts an async load for the current network), and a minimum
        /// that cannot be computed.
        /// </summary>
        private bool IsOrderMarginTooSmall(string marginText, string leverageValueText, out string hint)
        {
            hint = string.Empty;
            if (simulator == null || simulator.LastPrice <= 0f) return false;
            BybitInstrumentRules rules = bybitPrivate != null ? bybitPrivate.instrumentRules : FindObjectOfType<BybitInstrumentRules>();
            if (rules == null) return false;

            string symbol = simulator.CurrentSymbol;
            bool isTestnet = bybitPrivate != null && bybitPrivate.UseTestnet;
            // A missing rule starts the load and reports "not too small" until a later call finds
            // the rule.
            if (!rules.TryGetRule(symbol, out BybitInstrumentRules.InstrumentRule rule))
            {
                rules.EnsureRuleAsync(symbol, isTestnet);
                return false;
            }

            float parsedMargin = ParsePercentOrDefault(marginText, trade != null ? trade.defaultOrderMarginUsd : 0f);
            int parsedLeverage = Mathf.RoundToInt(ParsePercentOrDefault(leverageValueText, trade != null ? trade.defaultLeverage : 1f));
            if (!rules.TryGetMinimumMarginUsd(symbol, simulator.LastPrice, parsedLeverage, out float minimumMargin, out hint)) return false;
            // Replaces any hint from TryGetMinimumMarginUsd with a plain minimum, such as "min 5
            // USDT".
            hint = "min " + minimumMargin.ToString("0.##", CultureInfo.InvariantCulture) + " USDT";
            // The 0.0001 tolerance absorbs float error. A margin of 4.99995 against a minimum of 5
            // gives 5.00005, which is not below 5, so no warning is shown.
            return parsedMargin + 0.0001f < minimumMargin;
        }
    }
}
