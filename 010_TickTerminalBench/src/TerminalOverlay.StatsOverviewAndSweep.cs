/*
 * Builds the statistics panel for closed trades and runs the stop-sweep detector panel.
 * DrawStatsOverview totals the filtered history and writes the shared stats fields, recomputing
 * the heavier PerformanceExtraMetrics at most once per second unless its inputs change.
 * DrawHistoryPeriodGroups and DrawStatsChart render cached or rebuilt series from the same
 * history. On the sweep side, EnsureSweep must run before anything touches sweep or sweepSettings.
 * UpdateSweep gathers trades, the mark price, the structural low and the bid book on a timer and
 * feeds them to the detector. Every returned event passes through SaveSweepEvent, and
 * DrawSweepSidebar shows the detector's current state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Lynx.Trading.Contracts;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Makes one pass over the filtered records, then draws a scrolling grid of metric tiles;
        /// the stats* fields it assigns are read elsewhere, so they are refreshed on every draw.
        /// </summary>
        void DrawStatsOverview(Rect r)
        {
            StatsHeading(r, 5, "PERFORMANCE OVERVIEW", "Select a metric to show its chart. Scroll for more.");
            DrawPerformancePeriodFilter(r.x + 14f, r.y + 59f, r.width - 28f);

            // With no trade engine the shared stats are reset to zero and a dash, so readers of
            // those fields never see figures from an earlier draw.
            if (trade == null)
            {
                statsCount = statsWins = 0;
                statsNet = statsWinRate = statsProfitFactor = 0f;
                statsPnlPercent = "—";
                GUI.Label(new Rect(r.x + 14f, r.y + 103f, r.width - 28f, 30f), "Trade engine is not ready.", muted);
                return;
            }

            List<TradeStateSimulator.TradeRecord> records = BuildFilteredPerformanceHistory();
            int count = records.Count;
            float grossProfit = 0f, grossLoss = 0f, net = 0f, fee = 0f, sumSq = 0f;
            float durationSum = 0f;
            int wins = 0, losses = 0;
            float disciplineSum = 0f, unsafeLoss = 0f;
            int scoredTrades = 0;
            float riskMax = 0f;
            float winProfit = 0f, lossNet = 0f;

            int index, metricIndex;
            for (index = 0; index < count; index++)
            {
                TradeStateSimulator.TradeRecord rec = records[index];
                net += rec.PnlUsd;
                sumSq += rec.PnlUsd * rec.PnlUsd;
                fee += rec.FeeUsd;
                // A close time earlier than the open time counts as zero seconds rather than
                // reducing the duration total.
                durationSum += Mathf.Max(0f,(float)(rec.ClosedAt-rec.OpenedAt).TotalSeconds);
                // Only trades carrying some tilt risk are scored. Discipline uses 100 minus the
                // entry risk, clamped to 0–100. Worst tilt takes the larger of entry and exit. For
                // example, entry 30 and exit 70 add 70 to disciplineSum and can raise riskMax to 70.
                if(rec.EntryTiltRisk>0f||rec.ExitTiltRisk>0f)
                {
                    float tradeRisk=Mathf.Max(rec.EntryTiltRisk,rec.ExitTiltRisk);
                    disciplineSum+=Mathf.Clamp(100f-rec.EntryTiltRisk,0f,100f);
                    scoredTrades++;
                    riskMax=Mathf.Max(riskMax,tradeRisk);
                    // A losing trade entered with tilt risk of 55 or more adds its loss as a
                    // positive amount to the TILT LOSS total.
                    if(rec.PnlUsd<0f&&rec.EntryTiltRisk>=55f) unsafeLoss+=-rec.PnlUsd;
                }

                // A trade with exactly zero PnL is counted in count but in neither wins nor
                // losses, so wins plus losses can be less than count and win rate falls.
                if (rec.PnlUsd > 0f)
                {
                    wins++;
                    grossProfit += rec.PnlUsd;
                    winProfit += rec.PnlUsd;
                }
                else if (rec.PnlUsd < 0f)
                {
                    losses++;
                    grossLoss += -rec.PnlUsd;
                    lossNet += rec.PnlUsd;
                }
            }

            // Used only for average duration, so an empty list divides 0 by 1 instead of by zero.
            float safeCount = Mathf.Max(1, count);
            // Gross profit 300 and gross loss 200 give 1.5. With no loss and any profit the value
            // is 999, which the tile prints as INF. With neither, it is 0.
            float profitFactor = grossLoss > 0.0001f ? grossProfit / grossLoss : (grossProfit > 0f ? 999f : 0f);
            float winRate = count > 0 ? (float)wins / count * 100f : 0f;
            float averageNet = count > 0 ? net / count : 0f;
            float averageWin = wins > 0 ? winProfit / wins : 0f;
            float averageLoss = losses > 0 ? lossNet / losses : 0f;
            // Win rate 60, average win 50 and average loss −30 give 0.6×50 + 0.4×(−30) = 18.
            float expectancy = count > 0 ? winRate * 0.01f * averageWin + (1f - winRate * 0.01f) * averageLoss : 0f;
            // Fees as a share of their sum with absolute net. Net −40 and fees 10 give 10 / 50 ×
            // 100 = 20%.
            float feeShare = Mathf.Abs(net) + fee > 0.0001f ? fee / (Mathf.Abs(net) + fee) * 100f : 0f;

            // The net total and sum of squared PnL found above are passed on, so this call must
            // come after the loop.
            CalculateStatEdgeMetrics(records, net, sumSq, out float statPlus, out float statMinus, out float projectedRuns);
            float averageDiscipline=scoredTrades>0?disciplineSum/scoredTrades:0f;

            statsCount = count;
            statsWins = wins;
            statsNet = net;
            statsWinRate = winRate;
            statsProfitFactor = profitFactor;

            // The extras are rebuilt when the record count, period or mode changes, or once a
            // second of unscaled time has passed. A filter change that keeps the same count shows
            // the old extras for up to a second.
            if (performanceExtras == null || extraCount != records.Count || extraPeriod != performancePeriodIndex || extraMode != performanceModeIndex || Time.unscaledTime >= nextExtraRefresh)
            {
                performanceExtras = PerformanceExtraMetrics.Calculate(records);
                extraCount = records.Count;
                extraPeriod = performancePeriodIndex;
                extraMode = performanceModeIndex;
                nextExtraRefresh = Time.unscaledTime + 1f;
            }
            PerformanceExtraMetrics extras = performanceExtras;
            var invariant = CultureInfo.InvariantCulture;
            // The third format section prints exactly zero as 0.00 with no sign; a missing value
            // shows a dash.
            statsPnlPercent = extras.PnlPercent == null
                ? "—"
                : extras.PnlPercent.Value.ToString("+0.00;-0.00;0.00", invariant) + "%";

            float metricsWidth = r.width - 46f;
            metricIndex = 0;
            // The content height is fixed at 324 regardless of how many tiles follow. metricIndex
            // is passed by reference through every StatsMetric call, so the order of these calls
            // is the order in which tiles get their index.
            performanceMetricsScroll = GUI.BeginScrollView(
                new Rect(r.x + 12f, r.y + 96f, r.width - 24f, r.height - 108f),
                performanceMetricsScroll,
                new Rect(0f, 0f, metricsWidth, 324f));

            StatsMetric(ref metricIndex, metricsWidth, "TRADES", count.ToString(CultureInfo.InvariantCulture), TerminalTheme.Text);
            StatsMetric(ref metricIndex, metricsWidth, "GROSS PROFIT", grossProfit.ToString("0.00", CultureInfo.InvariantCulture) + "$", TerminalTheme.Green);
            StatsMetric(ref metricIndex, metricsWidth, "NET", net.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + "$", net >= 0f ? TerminalTheme.Green : TerminalTheme.Red);
            StatsMetric(ref metricIndex, metricsWidth, "GROSS LOSS", grossLoss.ToString("0.00", CultureInfo.InvariantCulture) + "$", TerminalTheme.Red);
            StatsMetric(ref metricIndex, metricsWidth, "AVG NET", averageNet.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + "$", averageNet >= 0f ? TerminalTheme.Green : TerminalTheme.Red);
            StatsMetric(ref metricIndex, metricsWidth, "AVG WIN", averageWin.ToString("0.00", CultureInfo.InvariantCulture) + "$", TerminalTheme.Green);
            StatsMetric(ref metricIndex, metricsWidth, "EXPECTANCY", expectancy.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + "$", expectancy >= 0f ? TerminalTheme.Green : TerminalTheme.Red);
            StatsMetric(ref metricIndex, metricsWidth, "AVG LOSS", averageLoss.ToString("0.00", CultureInfo.InvariantCulture) + "$", TerminalTheme.Red);
            StatsMetric(ref metricIndex, metricsWidth, "AVG DURATION", FormatDuration(durationSum / safeCount), TerminalTheme.Text);
            StatsMetric(ref metricIndex, metricsWidth, "FEES", fee.ToString("0.####", CultureInfo.InvariantCulture) + "$", TerminalTheme.Amber);
            StatsMetric(ref metricIndex, metricsWidth, "WIN RATE", winRate.ToString("0.0", CultureInfo.InvariantCulture) + "%", winRate >= 50f ? TerminalTheme.Green : TerminalTheme.Amber);
            // The drawdown is turned into a percent of the deposit returned by PerformanceDeposit
            // before formatting.
            StatsMetric(ref metricIndex, metricsWidth, "MAX DD", FormatDepositPercent(PerformanceExtraMetrics.PercentOfBalance(extras.MaxDrawdown, PerformanceDeposit())), extras.MaxDrawdown > 0d ? TerminalTheme.Red : TerminalTheme.Muted);
            StatsMetric(ref metricIndex, metricsWidth, "AVG DISCIPLINE", scoredTrades > 0 ? averageDiscipline.ToString("0.0", CultureInfo.InvariantCulture) + "%" : "-", scoredTrades > 0 ? GetDisciplineColor(averageDiscipline) : TerminalTheme.Muted);
            StatsMetric(ref metricIndex, metricsWidth, "TILT LOSS", unsafeLoss.ToString("0.00", CultureInfo.InvariantCulture) + "$", unsafeLoss <= 0.0001f ? TerminalTheme.Green : TerminalTheme.Red);
            // The text comes from PnlPercent, but the colour is chosen by SummedPnlPercent.
            StatsMetric(ref metricIndex, metricsWidth, "PNL %", extras.PnlPercent == null ? "—" : extras.PnlPercent.Value.ToString("+0.00;-0.00;0.00", invariant) + (extras.PnlPercent == null ? string.Empty : "%"), extras.SummedPnlPercent >= 0d ? TerminalTheme.Green : TerminalTheme.Red);
            StatsMetric(ref metricIndex, metricsWidth, "PROFIT FACTOR", profitFactor >= 999f ? "INF" : profitFactor.ToString("0.00", CultureInfo.InvariantCulture), profitFactor >= 1.25f ? TerminalTheme.Green : TerminalTheme.Red);
            StatsMetric(ref metricIndex, metricsWidth, "L / (L+M)", extras.LimitPercent == null ? "—" : extras.LimitPercent.Value.ToString("0.0", invariant) + (extras.LimitPercent == null ? string.Empty : "%"), TerminalTheme.Text);
            StatsMetric(ref metricIndex, metricsWidth, "FEE SHARE", feeShare.ToString("0.0", CultureInfo.InvariantCulture) + "%", feeShare <= 20f ? TerminalTheme.Green : TerminalTheme.Amber);
            StatsMetric(ref metricIndex, metricsWidth, "WINS / LOSSES", wins.ToString(CultureInfo.InvariantCulture) + " / " + losses.ToString(CultureInfo.InvariantCulture), TerminalTheme.Text);
            // Live history in mode 0 shows the emulator deposit. An archive or any other mode
            // shows realised net instead, under a different label.
            StatsMetric(ref metricIndex, metricsWidth, viewedArchiveRecords == null && performanceModeIndex == 0 ? "EMU BALANCE" : "REALIZED PNL", FormatCompact(viewedArchiveRecords == null && performanceModeIndex == 0 ? (float)PerformanceDeposit() : net) + "$", TerminalTheme.Text);

            StatsMetric(ref metricIndex, metricsWidth, "STAT PLUS", statPlus.ToString("0.0", CultureInfo.InvariantCulture) + "%", statPlus >= 65f ? TerminalTheme.Green : (statPlus >= 52f ? TerminalTheme.Amber : TerminalTheme.Red));
            StatsMetric(ref metricIndex, metricsWidth, "STAT MINUS", statMinus.ToString("0.0", CultureInfo.InvariantCulture) + "%", statMinus <= 35f ? TerminalTheme.Green : (statMinus <= 48f ? TerminalTheme.Amber : TerminalTheme.Red));
            StatsMetric(ref metricIndex, metricsWidth, "30D PROJECTION", FormatDepositPercent(projectedRuns), projectedRuns >= 0f ? TerminalTheme.Green : TerminalTheme.Red);
            StatsMetric(ref metricIndex, metricsWidth, "WORST TILT", scoredTrades>0 ? riskMax.ToString("0.0", CultureInfo.InvariantCulture) + "%" : "-", scoredTrades>0?GetTiltRiskColor(riskMax):TerminalTheme.Muted);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Draws the per-period table. Grouping is cached under a key built from every filter
        /// input, the archive name and the record count.
        /// </summary>
        void DrawHistoryPeriodGroups(Rect r, IReadOnlyList<TradeStateSimulator.TradeRecord> records)
        {
            string key=historyGroupingIndex+"|"+historyModeIndex+"|"+historyPeriodIndex+"|"+historyFromEnabled+"|"+historyFromText+"|"+historyToEnabled+"|"+historyToText+"|"+historyUseCloseDate+"|"+historyFilterText+"|"+historyFilter2Text+"|"+viewedArchiveName+"|"+statsHistoryFilterKey+"|"+records.Count;
            // Groups are rebuilt when the key changes, or at least once per second, so edits that
            // keep the key unchanged still appear within a second.
            if(historyGroupedRows==null||historyGroupingKey!=key||Time.unscaledTime>=historyGroupingRefreshAt)
            {
                historyGroupedRows=StatsPeriodGroups.Build(records,historyGroupingIndex);
                historyGroupingKey=key;
                historyGroupingRefreshAt=Time.unscaledTime+1f;
            }
            // The table is never narrower than 900 so the five columns stay readable; a narrower
            // rect scrolls sideways.
            float tableWidth=Mathf.Max(900f,r.width-18f);
            const float rowHeight=27f;
            // Content height is one header row plus at least one row, leaving space for the
            // empty-state message.
            historyScroll=GUI.BeginScrollView(r,historyScroll,new Rect(0f,0f,tableWidth,rowHeight+Mathf.Max(1,historyGroupedRows.Count)*rowHeight));
            DrawSolidRect(new Rect(0f,0f,tableWidth,26f),new Color(.03f,.12f,.16f));
            // Six boundaries give five columns, and column i spans columns[i] to columns[i+1] of
            // the table width.
            float[] columns={0f,.24f,.38f,.55f,.78f,1f}; string[] titles={"Period","Trades","Win rate","Net PnL","Fees"};
            for(int i=0;i<titles.Length;i++) DrawHistoryCell(tableWidth*columns[i]+4f,3f,tableWidth*(columns[i+1]-columns[i])-5f,titles[i],muted);
            // Only visible rows are drawn, plus one spare row above and three below. Scroll 270
            // with row height 27 gives floor(243/27) − 1 = 8 as the first row.
            int firstVisible=Mathf.Max(0,Mathf.FloorToInt((historyScroll.y-rowHeight)/rowHeight)-1);
            int lastVisible=Mathf.Min(historyGroupedRows.Count,firstVisible+Mathf.CeilToInt(r.height/rowHeight)+3);
            for(int i=firstVisible;i<lastVisible;i++)
            {
                var row=historyGroupedRows[i]; float y=rowHeight+i*rowHeight;
                // Even rows get a darker band to make alternating stripes.
                if((i&1)==0) DrawSolidRect(new Rect(0f,y,tableWidth,rowHeight-1f),new Color(.035f,.085f,.11f));
                // Grouping 1 prints the start date and grouping 2 prints it with a W prefix. Any
                // other grouping prints month and year.
                string period=historyGroupingIndex==1?row.Start.ToString("dd.MM.yyyy",CultureInfo.InvariantCulture):
                    historyGroupingIndex==2?"W "+row.Start.ToString("dd.MM.yyyy",CultureInfo.InvariantCulture):row.Start.ToString("MM.yyyy",CultureInfo.InvariantCulture);
                string[] cells={period,row.Trades.ToString(CultureInfo.InvariantCulture),(100f*row.Wins/row.Trades).ToString("0.0",CultureInfo.InvariantCulture)+"%",
                    row.Net.ToString("+0.00;-0.00;0.00",CultureInfo.InvariantCulture)+"$",row.FeesKnown?row.Fees.ToString("0.00",CultureInfo.InvariantCulture)+"$":"—"};
                for(int column=0;column<cells.Length;column++) DrawHistoryCell(tableWidth*columns[column]+4f,y+3f,tableWidth*(columns[column+1]-columns[column])-5f,cells[column],
                    column==3? (row.Net>=0?TerminalTheme.Green:TerminalTheme.Red):TerminalTheme.Text,statsTableText);
            }
            if(historyGroupedRows.Count==0) GUI.Label(new Rect(8f,rowHeight+7f,tableWidth-16f,24f),"No trades match the current mode and filters.",muted);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Rebuilds the selected metric's series into performanceChartValues on every draw, then
        /// plots it scaled between its own minimum and maximum.
        /// </summary>
        void DrawStatsChart(Rect r)
        {
            float x0 = r.x, y0 = r.y, w = r.width, h = r.height;
            StatsHeading(r, 6, "PERFORMANCE CHART", "Same period as Performance Overview.");
            // The index is clamped only for the title lookup. The series builder and the checks
            // below use the raw index.
            string title = performanceChartLabels[Mathf.Clamp(performanceChartMetricIndex, 0, performanceChartLabels.Length - 1)];
            GUI.color = TerminalTheme.Blue;
            GUI.Label(new Rect(x0 + 14f, y0 + 59f, w - 28f, 22f), title, header);
            GUI.color = Color.white;

            Rect plot = new Rect(x0 + 14f, y0 + 87f, w - 28f, Mathf.Max(80f, h - 129f));
            DrawPerformanceChartGrid(plot);
            BuildPerformanceChartSeries(performanceChartMetricIndex, performanceChartValues);
            // Metrics 21 to 23 show a loading note while regretPending still holds entries, and
            // nothing is plotted until the queue empties.
            if(performanceChartMetricIndex>=21&&performanceChartMetricIndex<=23&&regretPending.Count>0)
            {GUI.Label(new Rect(plot.x+12f,plot.center.y-10f,plot.width-24f,22f),"Loading chart snapshots…",muted);return;}

            if (performanceChartValues.Count <= 0)
            {
                GUI.color = TerminalTheme.Muted;
                // For metrics 26 and 31, a non-finite deposit is reported as a missing balance
                // rather than as missing data.
                GUI.Label(new Rect(plot.x + 12f, plot.y + plot.height * 0.5f - 10f, plot.width - 24f, 22f), ((performanceChartMetricIndex==26||performanceChartMetricIndex==31)&&!double.IsFinite(PerformanceDeposit())?"Current balance unavailable.":"No data for this metric."), muted);
                GUI.color = Color.white;
                return;
            }

            float min = performanceChartValues[0], max = performanceChartValues[0];
            for (int i = 1; i < performanceChartValues.Count; i++)
            {
                float val = performanceChartValues[i];
                min = Mathf.Min(min, val);
                max = Mathf.Max(max, val);
            }
            // A flat series is widened by one unit each way so the scale has a nonzero span. All
            // values 5 become a range of 4 to 6, with the line drawn in the middle.
            if (Mathf.Abs(max - min) < 0.0001f) { min -= 1f; max += 1f; }

            // The colour depends on the metric and its latest value.
            Color lineColor = GetPerformanceChartColor(performanceChartMetricIndex, performanceChartValues[performanceChartValues.Count - 1]);
            // Segments join consecutive points. A single value draws no line but still gets its
            // labels.
            Vector2 previous = PerformanceChartPoint(plot, 0, performanceChartValues.Count, performanceChartValues[0], min, max);
            for (int i = 1; i < performanceChartValues.Count; i++)
            {
                Vector2 current = PerformanceChartPoint(plot, i, performanceChartValues.Count, performanceChartValues[i], min, max);
                DrawGuiLine(previous, current, lineColor, 2f);
                previous = current;
            }

            float latest = performanceChartValues[performanceChartValues.Count - 1];
            GUI.color = TerminalTheme.Muted;
            GUI.Label(new Rect(plot.x + 4f, plot.y + 3f, plot.width - 8f, 18f), FormatPerformanceChartValue(max), muted);
            GUI.Label(new Rect(plot.x + 4f, plot.yMax - 20f, plot.width - 8f, 18f), FormatPerformanceChartValue(min), muted);
            GUI.color = lineColor;
            GUI.Label(new Rect(x0 + 14f, y0 + h - 34f, w - 28f, 22f), "Current: " + FormatPerformanceChartValue(latest) + "    points: " + performanceChartValues.Count.ToString(CultureInfo.InvariantCulture), header);
            GUI.color = Color.white;
        }
        /// <summary>
        /// Settings live under the platform's persistent data folder, so they survive restarts.
        /// </summary>
        string SweepSettingsPath => System.IO.Path.Combine(Application.persistentDataPath, "TickTerminalBench", "user_data", "sweep_settings_v1.json");

        /// <summary>
        /// Creates the detector only once. Defaults are used unless the file exists, parses and
        /// passes Validate. Any read or parse failure keeps the defaults and stores the error in
        /// sweepMessage. Afterwards both sweep and sweepSettings are set.
        /// </summary>
        void EnsureSweep()
        {
            if (sweep != null) return;
            sweepSettings = new SweepSettings();
            try
            {
                if (System.IO.File.Exists(SweepSettingsPath))
                {
                    SweepSettings loaded = JsonUtility.FromJson<SweepSettings>(System.IO.File.ReadAllText(SweepSettingsPath));
                    if (loaded == null || loaded.Validate() != null) throw new System.IO.InvalidDataException("Invalid sweep settings");
                    sweepSettings = loaded;
                }
            }
            catch (Exception ex) { sweepMessage = "Settings not loaded: " + ex.Message; }
            sweep = new SweepDetector(sweepSettings);
        }
        /// <summary>
        /// Null events are ignored. The log path is resolved once, after the telemetry session is
        /// prepared.
        /// </summary>
        void SaveSweepEvent(SweepEvent e)
        {
            if (e == null) return;
            if (sweepLogPath == null)
            {
                TelemetrySessionManager.PrepareSession();
                sweepLogPath = System.IO.Path.Combine(TelemetrySessionManager.DiagnosticsDirectory, "sweep_events_v1.jsonl");
            }
            // The sidebar summary updates before the write attempt, so it still changes when the
            // write is dropped.
            sweepLastOutcome = e.Symbol + " · " + e.Outcome + " · " + e.SignatureCount + "/5" + (e.Qualified ? " · SWEEP" : " · candidate");
            // A full writer does not block the frame. The event is counted in sweepWritesDropped
            // and a throttled telemetry line is logged.
            if (!TelemetryAsyncWriter.TryEnqueue(sweepLogPath, JsonUtility.ToJson(e))) { sweepWritesDropped++; ChartTelemetry.LogThrottled("sweep_log_dropped", e.Symbol, "writer-full", 1f); }
        }
        /// <summary>
        /// Any open event is ended with the given reason and logged before the panel closes.
        /// </summary>
        void StopSweep(string reason)
        {
            if (sweep != null) SaveSweepEvent(sweep.Interrupt(ExchangeClock.UtcNowMs, reason));
            sweepPanelOpen = false;
        }
        /// <summary>
        /// Called repeatedly; it does real work only when the interval has elapsed and the context
        /// is active.
        /// </summary>
        void UpdateSweep()
        {
            EnsureSweep();
            bool activeContext = sweepSettings.Enabled && HasActiveChart() && !TrainingSession.Enabled && !simulator.IsTradeReplay;
            // The context is the symbol and its chart session id. When the detector is inactive it
            // is null, so turning off counts as a change.
            string context = activeContext ? simulator.CurrentSymbol + ":" + simulator.GetChartSessionId(simulator.CurrentSymbol) : null;
            if (context != sweepContext)
            {
                // Any context change, including becoming inactive, ends the current event.
                // Resetting nextSweep lets the next active call step at once.
                SaveSweepEvent(sweep.Interrupt(ExchangeClock.UtcNowMs, "CONTEXT CHANGED"));
                sweepContext = context;
                nextSweep = 0f;
            }
            if (!activeContext || Time.unscaledTime < nextSweep) return;
            // IntervalMs is in milliseconds; 250 means a step every 0.25 seconds.
            nextSweep = Time.unscaledTime + (float)(sweepSettings.IntervalMs / 1000.0);
            long started = System.Diagnostics.Stopwatch.GetTimestamp(), now = ExchangeClock.UtcNowMs;
            string symbol = simulator.CurrentSymbol;
            // The trade window starts BaselineSeconds plus 3 s plus 500 ms back. BaselineSeconds
            // 10 at now 1,000,000 gives 986,500.
            long baselineTime = now - (long)((sweepSettings.BaselineSeconds + 3.0) * 1000.0) - 500L;
            float markPrice, priceAge;
            // complete starts from clock readiness and a fresh mark price. Price age is in seconds
            // and is compared with the millisecond limit, and every later check is ANDed into it.
            bool complete = ExchangeClock.IsReady && simulator.TryGetTradableMarkPriceForSymbol(symbol, out markPrice, out _, out priceAge)
                && priceAge * 1000f <= sweepSettings.MaxDataGapMs;
            // A second lookup supplies the price passed to Step, whatever that call returns.
            simulator.TryGetTradableMarkPriceForSymbol(symbol, out float tradePrice, out _, out _);
            float localLow = 0f;
            // The structural low is queried with now in whole seconds and the lookback and
            // exclusion windows truncated to int.
            complete &= signalDetector != null && signalDetector.TryGetStructuralLow(symbol, now / 1000L, (int)sweepSettings.LowLookbackSeconds, (int)sweepSettings.LowExcludeSeconds, out localLow);
            sweepTrades.Clear();
            if (simulator.TryGetVisualIndexForSymbolTime(symbol, baselineTime, out float first) && simulator.TryGetVisualIndexForSymbolTime(symbol, now, out float last))
            {
                var ticks = simulator.BuildDumpDepthSnapshot(symbol, first, last, out bool deduplicationSkipped);
                complete &= !deduplicationSkipped;
                // Ticks after now are dropped, as are ticks with a non-positive, NaN or infinite
                // price or a negative, NaN or infinite size.
                for (int i = 0; i < ticks.Count; i++) { var tick = ticks[i]; if (tick.TimeMs <= now && tick.Price > 0f && !float.IsInfinity(tick.Price) && tick.Size >= 0f && !float.IsNaN(tick.Size) && !float.IsInfinity(tick.Size)) sweepTrades.Add(new DumpIndicatorsV3.Trade(tick.TimeMs, tick.Price, tick.Size, tick.IsBuy, tick.TradeId)); }
                // The snapshot is sorted by time so the coverage check below can read the earliest
                // trade at index 0.
                sweepTrades.Sort((a, b) => a.Time.CompareTo(b.Time));
                // Coverage counts as complete only if the earliest kept trade is within 750 ms
                // after the baseline start.
                complete &= sweepTrades.Count > 0 && sweepTrades[0].Time <= baselineTime + 750L;
            }
            else complete = false;
            // Book age is in seconds; a missing or stale book marks the input incomplete.
            ExecutionBook book = simulator.GetExecutionBook(symbol); complete &= book != null && book.Age * 1000f <= sweepSettings.MaxDataGapMs;
            // Step runs even on incomplete input, with the flag passed in. A missing book gives
            // empty bids, a zero timestamp and a zero sequence.
            SaveSweepEvent(sweep.Step(symbol, now, tradePrice, localLow, sweepTrades, book?.Bids ?? Array.Empty<BookLevel>(), book != null ? book.ExchangeMs : 0L, book != null ? book.Sequence : 0L, complete));
            // Stopwatch ticks are converted to milliseconds; steps of 5 ms or more log a throttled
            // timing line.
            double elapsedMs = (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            if (elapsedMs >= 5.0) { ChartTelemetry.LogThrottled("sweep_slow", symbol, "ms=" + elapsedMs.ToString("F2", CultureInfo.InvariantCulture), 1f); }
        }
        /// <summary>
        /// Draws the detector summary at a fixed 164-pixel width. Replay or disabled settings gray
        /// out every flag.
        /// </summary>
        void DrawSweepSidebar(float x, float y)
        {
            EnsureSweep();
            GUI.Label(new Rect(x, y, 164f, 20f), "SWEEP DETECTOR", header);
            bool replay = simulator != null && simulator.IsTradeReplay;
            bool enabled = sweepSettings.Enabled && !replay;
            SweepEvent current = enabled ? sweep.Current : null;
            string state = replay ? "REPLAY · OFF" : enabled ? sweep.State : "DISABLED";
            GUI.color = !enabled ? TerminalTheme.Muted : current != null && current.Qualified ? TerminalTheme.Green : TerminalTheme.Text;
            GUI.Label(new Rect(x, y + 22f, 164f, 20f), state, header);
            GUI.color = Color.white;
            string health = enabled ? sweep.Health : "Enable in settings";
            // Two long health texts are shortened for the sidebar; the full text stays available
            // as the tooltip.
            string healthShort = health == "DATA GAP / INCOMPLETE INPUT" ? "WAITING FOR DATA" : health.StartsWith("PARTIAL DEPTH") ? "PARTIAL BOOK" : health;
            GUI.Label(new Rect(x, y + 44f, 164f, 18f), new GUIContent(healthShort, health), muted);
            GUI.Label(new Rect(x, y + 65f, 164f, 18f), "Signatures   " + (current != null ? current.SignatureCount : 0) + " / 5", label);
            SweepSidebarFlag(x, y + 86f, "Liquidity Pull", enabled, current != null && current.LiquidityPull);
            SweepSidebarFlag(x, y + 106f, "Sell Burst", enabled, current != null && current.SellBurst);
            SweepSidebarFlag(x, y + 126f, "Low Break", enabled, current != null && current.LowBreak);
            SweepSidebarFlag(x, y + 146f, "Absorption", enabled, current != null && current.Absorption);
            SweepSidebarFlag(x, y + 166f, "Fast Reclaim", enabled, current != null && current.FastReclaim);
            // Low and distance show only when the detector is enabled and has a positive local
            // low.
            GUI.Label(new Rect(x, y + 190f, 164f, 18f), "Low  " + (enabled && sweep.LocalLow > 0d ? sweep.LocalLow.ToString("G7", CultureInfo.InvariantCulture) : "—"), muted);
            GUI.Label(new Rect(x, y + 210f, 164f, 18f), "Distance  " + (enabled && sweep.LocalLow > 0d ? sweep.Distance.ToString("0.000", CultureInfo.InvariantCulture) + "%" : "—"), muted);
            if (GUI.Button(new Rect(x, y + 236f, 164f, 24f), "Sweep details / settings", panel)) OpenSweepPanel();
        }
        /// <summary>
        /// Shows yes or no in green or muted colour, or a dash when the detector is not active.
        /// </summary>
        void SweepSidebarFlag(float x, float y, string title, bool active, bool value)
        {
            GUI.Label(new Rect(x, y, 120f, 18f), title, muted);
            GUI.color = active && value ? TerminalTheme.Green : TerminalTheme.Muted;
            GUI.Label(new Rect(x + 124f, y, 40f, 18f), active ? Yes(value) : "—", label);
            GUI.color = Color.white;
        }
        /// <summary>
        /// Copies the live settings into a draft through a JSON round trip, so editing the draft
        /// does not change sweepSettings.
        /// </summary>
        void OpenSweepPanel()
        {
            EnsureSweep();
            sweepDraft = JsonUtility.FromJson<SweepSettings>(JsonUtility.ToJson(sweepSettings));
            sweepFields.Clear();
            sweepPanelOpen = true;
        }
    }
}
