/*
 * Renders the performance dashboard in two forms, a centred floating window and an embedded
 * scrollable panel, plus a line chart of one selected metric. Both dashboard forms take the
 * filtered closed trades from BuildFilteredPerformanceHistory and sum them in one pass. They
 * derive ratios such as win rate, profit factor, expectancy and fee share, then pass the same list
 * and sums to CalculateStatEdgeMetrics. That call gives a normal-distribution confidence that the
 * mean trade is positive, plus a 30-day projection. The chart refills the shared
 * performanceChartValues list on each call and scales it between its own minimum and maximum.
 * Missed entry and exit gains come from per-trade tick files, served from regretMetricCache or
 * computed by CalculateRegretMetrics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TickTerminalBench.BingX;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Draws the floating dashboard. Every statistic is recomputed from the filtered trade list
        /// on each call, so nothing here is kept between frames.
        /// </summary>
        void DrawPerformanceDashboardWindow(float width, float height)
        {
            // Returns before any drawing when the dashboard is hidden or the engine is absent,
            // since the balance tile and CalculateStatEdgeMetrics both read trade.
            if (!showPerformanceDashboard || trade == null)
                return;

            var windowWidth = 700f;
            var windowHeight = 354f;
            // Centres the window but keeps it at least 18 px from the left and 210 px clear on the
            // right; Max(18, ...) keeps the upper bound valid on narrow screens. Example: width
            // 1280 gives centre 290 and upper bound 370, so x = 290; width 900 gives centre 100
            // and upper bound 18, so x = 18.
            var x = Mathf.Clamp(width * 0.5f - windowWidth * 0.5f, 18f, Mathf.Max(18f, width - windowWidth - 210f));
            var y = 86f;
            GUI.Box(new Rect(x, y, windowWidth, windowHeight), GUIContent.none, darkPanelStatic);
            GUI.Label(new Rect(x + 16f, y + 10f, 180f, 22f), "PERFORMANCE", header);
            // Clearing the flag only hides the window from the next call; the rest of this call
            // still draws the dashboard once more.
            if (GUI.Button(new Rect(x + windowWidth - 72f, y + 10f, 54f, 24f), "CLOSE", tabInactive))
                showPerformanceDashboard = false;
            DrawPerformancePeriodFilter(x + 18f, y + 40f, Mathf.Min(322f, windowWidth - 36f));

            // Every tile below, including the StatEdge tiles and the extras, comes from this one
            // list, so the period filter drawn above changes all of them together.
            var trades = BuildFilteredPerformanceHistory();
            var total = trades.Count;
            var grossProfit = 0f;
            var grossLoss = 0f;
            var net = 0f;
            var fees = 0f;
            var pnlSquareSum = 0f;
            var wins = 0;
            var losses = 0;
            var winSum = 0f;
            var lossSum = 0f;
            var disciplineSum = 0f;
            var disciplineCount = 0;
            var worstTiltRisk = 0f;
            var tiltLoss = 0f;
            var totalHoldSeconds = 0f;
            // Single pass that collects every sum the tiles need, so the list is walked once per
            // call apart from CalculateStatEdgeMetrics and the extras.
            for (var tradeIndex = 0; tradeIndex < total; tradeIndex++)
            {
                var tradeRecord = trades[tradeIndex];
                net += tradeRecord.PnlUsd;
                pnlSquareSum += tradeRecord.PnlUsd * tradeRecord.PnlUsd;
                fees += tradeRecord.FeeUsd;
                // Hold time is clamped at zero, so a record whose close precedes its open adds
                // nothing rather than reducing the total.
                totalHoldSeconds += Mathf.Max(0f, (float)(tradeRecord.ClosedAt - tradeRecord.OpenedAt).TotalSeconds);
                // Only trades with a tilt reading feed the discipline tiles; a trade with both
                // risks at zero is skipped here but still counts in every other sum.
                if (tradeRecord.EntryTiltRisk > 0f || tradeRecord.ExitTiltRisk > 0f)
                {
                    var tradeRisk = Mathf.Max(tradeRecord.EntryTiltRisk, tradeRecord.ExitTiltRisk);
                    // Discipline uses the entry risk alone, as 100 minus that risk clamped to
                    // 0..100, while worst tilt uses the larger of entry and exit risk. Example:
                    // entry 30 and exit 70 adds 70 to the discipline sum and can raise worst tilt
                    // to 70.
                    disciplineSum += Mathf.Clamp(100f - tradeRecord.EntryTiltRisk, 0f, 100f);
                    disciplineCount++;
                    worstTiltRisk = Mathf.Max(worstTiltRisk, tradeRisk);
                    // Tilt loss sums only losing trades whose entry risk is 55 or more, stored as
                    // a positive dollar amount.
                    if (tradeRecord.PnlUsd < 0f && tradeRecord.EntryTiltRisk >= 55f)
                        tiltLoss += -tradeRecord.PnlUsd;
                }
                // A trade with PnL of exactly zero is neither a win nor a loss, so wins plus
                // losses can be less than total while win rate still divides by total.
                if (tradeRecord.PnlUsd > 0f)
                {
                    wins++;
                    grossProfit += tradeRecord.PnlUsd;
                    winSum += tradeRecord.PnlUsd;
                }
                else if (tradeRecord.PnlUsd < 0f)
                {
                    losses++;
                    grossLoss += -tradeRecord.PnlUsd;
                    lossSum += tradeRecord.PnlUsd;
                }
            }

            // Divisor for average duration, kept at least 1 so an empty list gives zero instead of
            // dividing by zero.
            var closed = Mathf.Max(1, total);
            // Profit factor is gross profit over gross loss. With no real loss it becomes the
            // sentinel 999, shown as INF, when there is any profit, and 0 otherwise. Example: 120
            // profit and 40 loss gives 3.00.
            var profitFactor = grossLoss > 0.0001f ? grossProfit / grossLoss : grossProfit > 0f ? 999f : 0f;
            var winRate = total > 0 ? (float)wins / total * 100f : 0f;
            var averageNet = total > 0 ? net / total : 0f;
            var averageWin = wins > 0 ? winSum / wins : 0f;
            var averageLoss = losses > 0 ? lossSum / losses : 0f;
            // Weights average win by the win fraction and average loss by the remainder, so
            // breakeven trades fall into the loss weight. Example: 3 wins averaging 10 and 1 loss
            // of -4 out of 4 trades gives 0.75*10 + 0.25*(-4) = 6.5.
            var expectancy = total > 0 ? (winRate * 0.01f) * averageWin + (1f - winRate * 0.01f) * averageLoss : 0f;
            // Fees as a share of net magnitude plus fees. Example: net 80 and fees 20 gives 20
            // percent; it is 0 when both are effectively zero.
            var feeShare = Mathf.Abs(net) + fees > 0.0001f ? fees / (Mathf.Abs(net) + fees) * 100f : 0f;
            // Passes the sums from this loop, so the StatEdge routine takes mean and variance from
            // them instead of re-reading each PnL.
            CalculateStatEdgeMetrics(trades, net, pnlSquareSum, out var statPlus, out var statMinus, out var projection30dPercent);
            var averageDiscipline = disciplineCount > 0 ? disciplineSum / disciplineCount : 0f;

            var rowX = x + 18f;
            var tileY = y + 72f;
            var tileWidth = 214f;
            var tileH = 34f;
            // Tiles go three to a row at offsets of 0, 1 and 2 tile widths, with tileY advanced by
            // tileH after each row. The colour argument carries each metric's threshold.
            DrawPerformanceMetric(rowX, tileY, tileWidth, "TRADES", total.ToString(CultureInfo.InvariantCulture), TerminalTheme.Text);
            DrawPerformanceMetric(rowX + tileWidth, tileY, tileWidth, "WIN RATE", winRate.ToString("0.0", CultureInfo.InvariantCulture) + "%", winRate >= 50f ? TerminalTheme.Green : TerminalTheme.Amber);
            DrawPerformanceMetric(rowX + tileWidth * 2f, tileY, tileWidth, "PROFIT FACTOR", profitFactor >= 999f ? "INF" : profitFactor.ToString("0.00", CultureInfo.InvariantCulture), profitFactor >= 1.25f ? TerminalTheme.Green : TerminalTheme.Red);
            tileY += tileH;
            DrawPerformanceMetric(rowX, tileY, tileWidth, "NET", net.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + "$", net >= 0f ? TerminalTheme.Green : TerminalTheme.Red);
            DrawPerformanceMetric(rowX + tileWidth, tileY, tileWidth, "GROSS PROFIT", grossProfit.ToString("0.00", CultureInfo.InvariantCulture) + "$", TerminalTheme.Green);
            DrawPerformanceMetric(rowX + tileWidth * 2f, tileY, tileWidth, "GROSS LOSS", grossLoss.ToString("0.00", CultureInfo.InvariantCulture) + "$", TerminalTheme.Red);
            tileY += tileH;
            DrawPerformanceMetric(rowX, tileY, tileWidth, "AVG NET", averageNet.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + "$", averageNet >= 0f ? TerminalTheme.Green : TerminalTheme.Red);
            DrawPerformanceMetric(rowX + tileWidth, tileY, tileWidth, "AVG WIN", averageWin.ToString("0.00", CultureInfo.InvariantCulture) + "$", TerminalTheme.Green);
            DrawPerformanceMetric(rowX + tileWidth * 2f, tileY, tileWidth, "AVG LOSS", averageLoss.ToString("0.00", CultureInfo.InvariantCulture) + "$", TerminalTheme.Red);
            tileY += tileH;
            DrawPerformanceMetric(rowX, tileY, tileWidth, "EXPECTANCY", expectancy.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + "$", expectancy >= 0f ? TerminalTheme.Green : TerminalTheme.Red);
            DrawPerformanceMetric(rowX + tileWidth, tileY, tileWidth, "FEES", FormatKnownFee(fees) + "$", TerminalTheme.Amber);
            DrawPerformanceMetric(rowX + tileWidth * 2f, tileY, tileWidth, "FEE SHARE", feeShare.ToString("0.0", CultureInfo.InvariantCulture) + "%", feeShare <= 20f ? TerminalTheme.Green : TerminalTheme.Amber);
            tileY += tileH;
            DrawPerformanceMetric(rowX, tileY, tileWidth, "AVG DURATION", FormatDuration(totalHoldSeconds / closed), TerminalTheme.Text);
            DrawPerformanceMetric(rowX + tileWidth, tileY, tileWidth, "WINS / LOSSES", wins.ToString(CultureInfo.InvariantCulture) + " / " + losses.ToString(CultureInfo.InvariantCulture), TerminalTheme.Text);
            // Mode 0 shows the engine's current balance; any other mode shows realized net of the
            // filtered trades.
            DrawPerformanceMetric(rowX + tileWidth * 2f, tileY, tileWidth, performanceModeIndex == 0 ? "EMU BALANCE" : "REALIZED PNL", FormatCompact(performanceModeIndex == 0 ? trade.balanceUsd : net) + "$", TerminalTheme.Text);
            tileY += tileH;
            DrawPerformanceMetric(rowX, tileY, tileWidth, "STAT PLUS", statPlus.ToString("0.0", CultureInfo.InvariantCulture) + "%", statPlus >= 65f ? TerminalTheme.Green : statPlus >= 52f ? TerminalTheme.Amber : TerminalTheme.Red);
            DrawPerformanceMetric(rowX + tileWidth, tileY, tileWidth, "STAT MINUS", statMinus.ToString("0.0", CultureInfo.InvariantCulture) + "%", statMinus <= 35f ? TerminalTheme.Green : statMinus <= 48f ? TerminalTheme.Amber : TerminalTheme.Red);
            DrawPerformanceMetric(rowX + tileWidth * 2f, tileY, tileWidth, "30D PROJECTION", FormatDepositPercent(projection30dPercent), projection30dPercent >= 0f ? TerminalTheme.Green : TerminalTheme.Red);
            tileY += tileH;
            // Discipline and worst tilt show a muted dash when no trade had a tilt reading, so a
            // zero is not shown as if it were measured.
            DrawPerformanceMetric(rowX, tileY, tileWidth, "AVG DISCIPLINE", disciplineCount > 0 ? averageDiscipline.ToString("0.0", CultureInfo.InvariantCulture) + "%" : "-", disciplineCount > 0 ? GetDisciplineColor(averageDiscipline) : TerminalTheme.Muted);
            DrawPerformanceMetric(rowX + tileWidth, tileY, tileWidth, "WORST TILT", disciplineCount > 0 ? worstTiltRisk.ToString("0.0", CultureInfo.InvariantCulture) + "%" : "-", disciplineCount > 0 ? GetTiltRiskColor(worstTiltRisk) : TerminalTheme.Muted);
            DrawPerformanceMetric(rowX + tileWidth * 2f, tileY, tileWidth, "TILT LOSS", tiltLoss.ToString("0.00", CultureInfo.InvariantCulture) + "$", tiltLoss <= 0.0001f ? TerminalTheme.Green : TerminalTheme.Red);
            // Extras start one row below the last tile row and receive the same filtered list.
            DrawPerformanceExtras(rowX, tileY + tileH, tileWidth, trades);
        }

        /// <summary>
        /// Draws the same statistics as the floating window inside a caller-given rectangle, with
        /// the tiles in a scroll view so a short panel can still reach every row. The accumulation
        /// and derivation steps repeat those of the floating version, so a change to one metric
        /// must be made in both.
        /// </summary>
        void DrawPerformanceDashboardEmbedded(float x, float y, float w, float h)
        {
            GUI.Box(new Rect(x, y, w, h), GUIContent.none, panelStatic);
            GUI.Label(new Rect(x + 16f, y + 10f, 180f, 22f), "PERFORMANCE", header);
            // Unlike the floating window, a missing engine shows a message instead of drawing
            // nothing.
            if (trade == null)
            {
                GUI.color = TerminalTheme.Muted;
                GUI.Label(new Rect(x + 16f, y + 48f, w - 32f, 22f), "Trade engine is not ready.", muted);
                GUI.color = Color.white;
                return;
            }
            DrawPerformancePeriodFilter(x + 16f, y + 36f, Mathf.Min(322f, w - 32f));

            var trades = BuildFilteredPerformanceHistory();
            var total = trades.Count;
            var grossProfit = 0f;
            var grossLoss = 0f;
            var net = 0f;
            var fees = 0f;
            var pnlSquareSum = 0f;
            var wins = 0;
            var losses = 0;
            var winSum = 0f;
            var lossSum = 0f;
            var disciplineSum = 0f;
            var disciplineCount = 0;
            var worstTiltRisk = 0f;
            var tiltLoss = 0f;
            var totalHoldSeconds = 0f;
            // Same single pass as the floating window: net, squares, fees and hold time for every
            // trade, tilt figures for trades with a reading, and win and loss totals by PnL sign.
            for (var tradeIndex = 0; tradeIndex < total; tradeIndex++)
            {
                var tradeRecord = trades[tradeIndex];
                net += tradeRecord.PnlUsd;
                pnlSquareSum += tradeRecord.PnlUsd * tradeRecord.PnlUsd;
                fees += tradeRecord.FeeUsd;
                totalHoldSeconds += Mathf.Max(0f, (float)(tradeRecord.ClosedAt - tradeRecord.OpenedAt).TotalSeconds);
                if (tradeRecord.EntryTiltRisk > 0f || tradeRecord.ExitTiltRisk > 0f)
                {
                    var tradeRisk = Mathf.Max(tradeRecord.EntryTiltRisk, tradeRecord.ExitTiltRisk);
                    disciplineSum += Mathf.Clamp(100f - tradeRecord.EntryTiltRisk, 0f, 100f);
                    disciplineCount++;
                    worstTiltRisk = Mathf.Max(worstTiltRisk, tradeRisk);
                    if (tradeRecord.PnlUsd < 0f && tradeRecord.EntryTiltRisk >= 55f)
                        tiltLoss += -tradeRecord.PnlUsd;
                }
                if (tradeRecord.PnlUsd > 0f)
                {
                    wins++;
                    grossProfit += tradeRecord.PnlUsd;
                    winSum += tradeRecord.PnlUsd;
                }
                else if (tradeRecord.PnlUsd < 0f)
                {
                    losses++;
                    grossLoss += -tradeRecord.PnlUsd;
                    lossSum += tradeRecord.PnlUsd;
                }
            }

            var closed = Mathf.Max(1, total);
            var profitFactor = grossLoss > 0.0001f ? grossProfit / grossLoss : grossProfit > 0f ? 999f : 0f;
            var winRate = total > 0 ? (float)wins / total * 100f : 0f;
            var averageNet = total > 0 ? net / total : 0f;
            var averageWin = wins > 0 ? winSum / wins : 0f;
            var averageLoss = losses > 0 ? lossSum / losses : 0f;
            var expectancy = total > 0 ? (winRate * 0.01f) * averageWin + (1f - winRate * 0.01f) * averageLoss : 0f;
            var feeShare = Mathf.Abs(net) + fees > 0.0001f ? fees / (Mathf.Abs(net) + fees) * 100f : 0f;
            CalculateStatEdgeMetrics(trades, net, pnlSquareSum, out var statPlus, out var statMinus, out var projection30dPercent);
            var averageDiscipline = disciplineCount > 0 ? disciplineSum / disciplineCount : 0f;
            // The content rect has a fixed height of 272, and the visible height never drops below
            // 40. BeginScrollView must be matched by the EndScrollView at the end of this method,
            // so no early return can sit between them.
            performanceMetricsScroll = GUI.BeginScrollView(
                new Rect(x + 18f, y + 72f, w - 36f, Mathf.Max(40f, h - 80f)),
                performanceMetricsScroll,
                new Rect(0f, 0f, w - 54f, 272f));

            // Inside the scroll view, coordinates are local to the content rect, so the tiles
            // start at 0,0.
            var rowX = 0f;
            var tileY = 0f;
            // Tiles shrink to a third of the content width when the panel cannot fit three 214 px
            // tiles. Example: w = 500 gives (500 - 54) / 3 ≈ 148.7.
            var tileWidth = Mathf.Min(214f, (w - 54f) / 3f);
            var tileH = 34f;
            DrawPerformanceMetric(rowX, tileY, tileWidth, "TRADES", total.ToString(CultureInfo.InvariantCulture), TerminalTheme.Text);
            DrawPerformanceMetric(rowX + tileWidth, tileY, tileWidth, "WIN RATE", winRate.ToString("0.0", CultureInfo.InvariantCulture) + "%", winRate >= 50f ? TerminalTheme.Green : TerminalTheme.Amber);
            DrawPerformanceMetric(rowX + tileWidth * 2f, tileY, tileWidth, "PROFIT FACTOR", profitFactor >= 999f ? "INF" : profitFactor.ToString("0.00", CultureInfo.InvariantCulture), profitFactor >= 1.25f ? TerminalTheme.Green : TerminalTheme.Red);
            tileY += tileH;
            DrawPerformanceMetric(rowX, tileY, tileWidth, "NET", net.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + "$", net >= 0f ? TerminalTheme.Green : TerminalTheme.Red);
            DrawPerformanceMetric(rowX + tileWidth, tileY, tileWidth, "GROSS PROFIT", grossProfit.ToString("0.00", CultureInfo.InvariantCulture) + "$", TerminalTheme.Green);
            DrawPerformanceMetric(rowX + tileWidth * 2f, tileY, tileWidth, "GROSS LOSS", grossLoss.ToString("0.00", CultureInfo.InvariantCulture) + "$", TerminalTheme.Red);
            tileY += tileH;
            DrawPerformanceMetric(rowX, tileY, tileWidth, "AVG NET", averageNet.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + "$", averageNet >= 0f ? TerminalTheme.Green : TerminalTheme.Red);
            DrawPerformanceMetric(rowX + tileWidth, tileY, tileWidth, "AVG WIN", averageWin.ToString("0.00", CultureInfo.InvariantCulture) + "$", TerminalTheme.Green);
            DrawPerformanceMetric(rowX + tileWidth * 2f, tileY, tileWidth, "AVG LOSS", averageLoss.ToString("0.00", CultureInfo.InvariantCulture) + "$", TerminalTheme.Red);
            tileY += tileH;
            DrawPerformanceMetric(rowX, tileY, tileWidth, "EXPECTANCY", expectancy.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + "$", expectancy >= 0f ? TerminalTheme.Green : TerminalTheme.Red);
            DrawPerformanceMetric(rowX + tileWidth, tileY, tileWidth, "FEES", FormatKnownFee(fees) + "$", TerminalTheme.Amber);
            DrawPerformanceMetric(rowX + tileWidth * 2f, tileY, tileWidth, "FEE SHARE", feeShare.ToString("0.0", CultureInfo.InvariantCulture) + "%", feeShare <= 20f ? TerminalTheme.Green : TerminalTheme.Amber);
            tileY += tileH;
            DrawPerformanceMetric(rowX, tileY, tileWidth, "AVG DURATION", FormatDuration(totalHoldSeconds / closed), TerminalTheme.Text);
            DrawPerformanceMetric(rowX + tileWidth, tileY, tileWidth, "WINS / LOSSES", wins.ToString(CultureInfo.InvariantCulture) + " / " + losses.ToString(CultureInfo.InvariantCulture), TerminalTheme.Text);
            DrawPerformanceMetric(rowX + tileWidth * 2f, tileY, tileWidth, performanceModeIndex == 0 ? "EMU BALANCE" : "REALIZED PNL", FormatCompact(performanceModeIndex == 0 ? trade.balanceUsd : net) + "$", TerminalTheme.Text);
            tileY += tileH;
            DrawPerformanceMetric(rowX, tileY, tileWidth, "STAT PLUS", statPlus.ToString("0.0", CultureInfo.InvariantCulture) + "%", statPlus >= 65f ? TerminalTheme.Green : statPlus >= 52f ? TerminalTheme.Amber : TerminalTheme.Red);
            DrawPerformanceMetric(rowX + tileWidth, tileY, tileWidth, "STAT MINUS", statMinus.ToString("0.0", CultureInfo.InvariantCulture) + "%", statMinus <= 35f ? TerminalTheme.Green : statMinus <= 48f ? TerminalTheme.Amber : TerminalTheme.Red);
            DrawPerformanceMetric(rowX + tileWidth * 2f, tileY, tileWidth, "30D PROJECTION", FormatDepositPercent(projection30dPercent), projection30dPercent >= 0f ? TerminalTheme.Green : TerminalTheme.Red);
            tileY += tileH;
            DrawPerformanceMetric(rowX, tileY, tileWidth, "AVG DISCIPLINE", disciplineCount > 0 ? averageDiscipline.ToString("0.0", CultureInfo.InvariantCulture) + "%" : "-", disciplineCount > 0 ? GetDisciplineColor(averageDiscipline) : TerminalTheme.Muted);
            DrawPerformanceMetric(rowX + tileWidth, tileY, tileWidth, "WORST TILT", disciplineCount > 0 ? worstTiltRisk.ToString("0.0", CultureInfo.InvariantCulture) + "%" : "-", disciplineCount > 0 ? GetTiltRiskColor(worstTiltRisk) : TerminalTheme.Muted);
            DrawPerformanceMetric(rowX + tileWidth * 2f, tileY, tileWidth, "TILT LOSS", tiltLoss.ToString("0.00", CultureInfo.InvariantCulture) + "$", tiltLoss <= 0.0001f ? TerminalTheme.Green : TerminalTheme.Red);
            // Extras are drawn inside the scroll view, below the last row of tiles.
            DrawPerformanceExtras(rowX, tileY + tileH, tileWidth, trades);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Draws the chart for performanceChartMetricIndex: grid first, then the rebuilt series as
        /// a polyline scaled to its own range, then labels for the maximum, minimum and current
        /// value.
        /// </summary>
        private void DrawPerformanceMiniChart(float x, float y, float w, float h)
        {
            GUI.Box(new Rect(x, y, w, h), GUIContent.none, panelStatic);
            GUI.Label(new Rect(x + 14f, y + 10f, w - 28f, 20f), "PERFORMANCE CHART", header);
            // The index is clamped only for the label lookup; the unclamped index still goes to
            // BuildPerformanceChartSeries and GetPerformanceChartColor.
            var label = performanceChartLabels[Mathf.Clamp(performanceChartMetricIndex, 0, performanceChartLabels.Length - 1)];
            GUI.color = TerminalTheme.Blue;
            GUI.Label(new Rect(x + 14f, y + 36f, w - 28f, 22f), label, header);
            GUI.color = Color.white;

            var rect = new Rect(x + 14f, y + 68f, w - 28f, Mathf.Max(80f, h - 110f));
            DrawPerformanceChartGrid(rect);
            // Refills the shared performanceChartValues list in place on each call, so the chart
            // follows the current filter and data.
            BuildPerformanceChartSeries(performanceChartMetricIndex, performanceChartValues);

            // Metrics 21 to 23 show a loading message while any regret computation is pending
            // instead of a partial series; the grid has already been drawn.
            if (performanceChartMetricIndex >= 21 && performanceChartMetricIndex <= 23 && regretPending.Count > 0)
            {
                GUI.Label(new Rect(rect.x + 12f, rect.center.y - 10f, rect.width - 24f, 22f), "Loading chart snapshots…", muted);
                return;
            }
            if (performanceChartValues.Count <= 0)
            {
                GUI.color = TerminalTheme.Muted;
                // For metrics 26 and 31 an empty series is reported as a missing balance when
                // PerformanceDeposit returns NaN or infinity; otherwise the generic message is
                // shown.
                GUI.Label(new Rect(rect.x + 12f, rect.y + rect.height * 0.5f - 10f, rect.width - 24f, 22f),
                    (performanceChartMetricIndex == 26 || performanceChartMetricIndex == 31) && !double.IsFinite(PerformanceDeposit())
                        ? "Current balance unavailable."
                        : "No data for this metric.",
                    muted);
                GUI.color = Color.white;
                return;
            }

            // The vertical range comes from the data itself, so the line always spans the full
            // height of the rect.
            var minValue = performanceChartValues[0];
            var maxValue = performanceChartValues[0];
            for (var valueIndex = 1; valueIndex < performanceChartValues.Count; valueIndex++)
            {
                var chartValue = performanceChartValues[valueIndex];
                minValue = Mathf.Min(minValue, chartValue);
                maxValue = Mathf.Max(maxValue, chartValue);
            }
            // A flat series is widened by 1 on each side so the range is never zero. Example: all
            // values at 5 plot between 4 and 6.
            if (Mathf.Abs(maxValue - minValue) < 0.0001f)
            {
                minValue -= 1f;
                maxValue += 1f;
            }

            // The colour is chosen from the last value, so the whole line changes colour with the
            // current reading.
            var color = GetPerformanceChartColor(performanceChartMetricIndex, performanceChartValues[performanceChartValues.Count - 1]);
            // Each point gets x from its index among Count values and y from its value within
            // minValue..maxValue. Neighbours are joined with 2 px segments, so a single value
            // draws no line but still gets labels.
            var previous = PerformanceChartPoint(rect, 0, performanceChartValues.Count, performanceChartValues[0], minValue, maxValue);
            for (var valueIndex = 1; valueIndex < performanceChartValues.Count; valueIndex++)
            {
                var point = PerformanceChartPoint(rect, valueIndex, performanceChartValues.Count, performanceChartValues[valueIndex], minValue, maxValue);
                DrawGuiLine(previous, point, color, 2f);
                previous = point;
            }

            var current = performanceChartValues[performanceChartValues.Count - 1];
            GUI.color = TerminalTheme.Muted;
            // Top-left shows the maximum and bottom-left the minimum, after any widening of a flat
            // series.
            GUI.Label(new Rect(rect.x + 4f, rect.y + 3f, rect.width - 8f, 18f), FormatPerformanceChartValue(maxValue), muted);
            GUI.Label(new Rect(rect.x + 4f, rect.yMax - 20f, rect.width - 8f, 18f), FormatPerformanceChartValue(minValue), muted);
            GUI.color = color;
            GUI.Label(new Rect(x + 14f, y + h - 34f, w - 28f, 22f), "Current: " + FormatPerformanceChartValue(current) + "    points: " + performanceChartValues.Count.ToString(CultureInfo.InvariantCulture), header);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Fills the plot area with a near-black background, then draws five evenly spaced 1 px
        /// lines each way, edges included, forming a 4 by 4 grid.
        /// </summary>
        private void DrawPerformanceChartGrid(Rect rect)
        {
            GUI.color = TerminalTheme.Rgb(8, 12, 14, 0.96f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = TerminalTheme.Rgb(51, 60, 66, 0.55f);
            for (var lineIndex = 0; lineIndex <= 4; lineIndex++)
            {
                var yLine = rect.y + rect.height * lineIndex / 4f;
                GUI.DrawTexture(new Rect(rect.x, yLine, rect.width, 1f), Texture2D.whiteTexture);
            }
            for (var lineIndex = 0; lineIndex <= 4; lineIndex++)
            {
                var xLine = rect.x + rect.width * lineIndex / 4f;
                GUI.DrawTexture(new Rect(xLine, rect.y, 1f, rect.height), Texture2D.whiteTexture);
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// The trade's record key plus its close time, so a record rewritten with a new close
        /// gets measured again.
        /// </summary>
        private static string BuildRegretMetricKey(TradeStateSimulator.TradeRecord record)
            => TradeStateSimulator.BuildTradeRecordKey(record) + "|" + record.ClosedAt.Ticks.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns the cached regret snapshot for a trade. On a miss it queues the trade and
        /// returns a default snapshot, so callers see defaults until a later call finds the key in
        /// regretMetricCache.
        /// </summary>
        private RegretMetricSnapshot GetRegretMetrics(TradeStateSimulator.TradeRecord record)
        {
            var key = BuildRegretMetricKey(record);
            if (regretMetricCache.TryGetValue(key, out var metrics))
                return metrics;
            QueueRegretMetric(key, record);
            return default;
        }

        /// <summary>
        /// Measures, from the tick file at path, how much better the entry and exit could have been
        /// within the trade's visual index range, and what share of the best possible move the
        /// trade captured. It reads and parses the whole file on each call.
        /// </summary>
        private static RegretMetricSnapshot CalculateRegretMetrics(TradeStateSimulator.TradeRecord record, string path)
        {
            // A missing entry price, a negative index or a missing file yields default, which
            // differs from the explicit false snapshot returned when no tick falls in range.
            if (record.EntryPrice <= 0f || record.EntryVisualIndex < 0f || record.ExitVisualIndex < 0f || string.IsNullOrEmpty(path) || !File.Exists(path))
                return default;
            var tickData = JsonUtility.FromJson<RegretTicks>(File.ReadAllText(path));
            if (tickData?.Ticks == null || tickData.Ticks.Count == 0)
                return default;
            // Ordering the two indices lets the range be scanned even when the exit index is below
            // the entry index; both bounds are inclusive.
            var start = Mathf.Min(record.EntryVisualIndex, record.ExitVisualIndex);
            var end = Mathf.Max(record.EntryVisualIndex, record.ExitVisualIndex);
            // bestEntry starts at the real entry and moves to the best possible entry: the lowest
            // price for a long, the highest for a short. bestExit starts at the exit, or at the
            // entry if the exit is not positive, and moves the other way.
            var bestEntry = record.EntryPrice;
            var bestExit = record.ExitPrice > 0f ? record.ExitPrice : record.EntryPrice;
            var hasRange = false;
            for (var tickIndex = 0; tickIndex < tickData.Ticks.Count; tickIndex++)
            {
                var tick = tickData.Ticks[tickIndex];
                // Ticks outside the range or with non-positive prices are ignored.
                if (tick.VisualIndex < start || tick.VisualIndex > end || tick.Price <= 0f)
                    continue;
                hasRange = true;
                if (record.IsLong)
                {
                    bestEntry = Mathf.Min(bestEntry, tick.Price);
                    bestExit = Mathf.Max(bestExit, tick.Price);
                }
                else
                {
                    bestEntry = Mathf.Max(bestEntry, tick.Price);
                    bestExit = Mathf.Min(bestExit, tick.Price);
                }
            }
            if (!hasRange)
                return new RegretMetricSnapshot(false, 0f, 0f, 0f);
            // Leverage below 1 is treated as 1, so regret is never scaled down or negated.
            var leverage = Mathf.Max(1, record.Leverage);
            // Both regrets are price moves as a percent of entry, multiplied by leverage and
            // floored at 0. Example for a long with entry 100, exit 105, leverage 10, range low 98
            // and high 110: entryRegret = (100-98)/100*100*10 = 20 and exitRegret =
            // (110-105)/100*100*10 = 50.
            var entryRegret = record.IsLong
                ? Mathf.Max(0f, (record.EntryPrice - bestEntry) / record.EntryPrice * 100f * leverage)
                : Mathf.Max(0f, (bestEntry - record.EntryPrice) / record.EntryPrice * 100f * leverage);
            var exitRegret = record.IsLong
                ? Mathf.Max(0f, (bestExit - record.ExitPrice) / record.EntryPrice * 100f * leverage)
                : Mathf.Max(0f, (record.ExitPrice - bestExit) / record.EntryPrice * 100f * leverage);
            // realizedMove is the move in the trade's favour and possibleProfit the move from
            // best entry to best exit. In the example above these are 5 and 12, so harvest is
            // about 41.7 percent. Harvest is clamped to -100..100 and is 0 when the possible move
            // is not positive.
            var realizedMove = record.IsLong ? record.ExitPrice - record.EntryPrice : record.EntryPrice - record.ExitPrice;
            var possibleProfit = record.IsLong ? bestExit - bestEntry : bestEntry - bestExit;
            var harvestPercent = possibleProfit > 0.000001f ? Mathf.Clamp(realizedMove / possibleProfit * 100f, -100f, 100f) : 0f;
            return new RegretMetricSnapshot(true, entryRegret, exitRegret, harvestPercent);
        }

        /// <summary>
        /// Overload covering the whole list. A null list passes an end index of -1, which the main
        /// overload treats as zero trades.
        /// </summary>
        private void CalculateStatEdgeMetrics(
            List<TradeStateSimulator.TradeRecord> records,
            float net,
            float pnlSquareSum,
            out float statPlus,
            out float statMinus,
            out float projection30dPercent) => CalculateStatEdgeMetrics(records, net, pnlSquareSum, 0, records != null ? records.Count - 1 : -1, out statPlus, out statMinus, out projection30dPercent);

        /// <summary>
        /// Computes the StatEdge values and the 30-day projection from sums the caller already took
        /// over records from startIndex to endIndex; the PnL values themselves are not re-read for
        /// mean and variance.
        /// </summary>
        private void CalculateStatEdgeMetrics(
            List<TradeStateSimulator.TradeRecord> records,
            float net,
            float pnlSquareSum,
            int startIndex,
            int endIndex,
            out float statPlus,
            out float statMinus,
            out float projection30dPercent)
        {
            // Inferential StatEdge:
            // StatPlus  = Φ(mean trade PnL U * sqrt(n) / sample sigma U)
            // StatMinus = 100 - StatPlus
            // They are computed over the same filtered trades as the dashboard and stay in 0..100.
            statPlus = 50f;
            statMinus = 50f;
            projection30dPercent = 0f;
            // The count comes from the index span, not records.Count, so the caller's net and
            // pnlSquareSum must cover exactly that span.
            var total = records != null ? endIndex - startIndex + 1 : 0;
            // With no trades or no engine, the outputs keep their neutral defaults of 50, 50 and
            // 0.
            if (total <= 0 || trade == null)
                return;
            // A single trade has no sample variance, so it keeps 50/50, but the projection below
            // is still computed.
            if (total >= 2)
            {
                var mean = net / total;
                // Sample variance from running sums, (sum of squares - net²/n) / (n-1), floored at
                // 0 to absorb float rounding. Example: PnLs 10, -5, 20 and 5 give net 30 and
                // squares 550, so variance is (550-225)/3 ≈ 108.33 and sigma ≈ 10.41.
                var variance = Mathf.Max(0f, (pnlSquareSum - net * net / total) / Mathf.Max(1, total - 1));
                var sigma = Mathf.Sqrt(variance);
                if (sigma > 0.000001f)
                {
                    // z is the mean over the standard error, clamped to ±6. In the example, 7.5 /
                    // (10.41/2) ≈ 1.44, which gives statPlus ≈ 92.5.
                    var z = Mathf.Clamp(mean / (sigma / Mathf.Sqrt(total)), -6f, 6f);
                    statPlus = NormalCdf(z) * 100f;
                    statMinus = (1f - NormalCdf(z)) * 100f;
                }
                else if (mean > 0f)
                {
                    // Zero spread with a nonzero mean, for example identical PnLs, gives a fixed
                    // 99/1 split instead of dividing by zero; a zero mean keeps 50/50.
                    statPlus = 99f;
                    statMinus = 1f;
                }
                else if (mean < 0f)
                {
                    statPlus = 1f;
                    statMinus = 99f;
                }
            }

            // The first and last observation times and the deposit from PerformanceDeposit go to
            // Project30Days together with net; its double result is cast to float.
            PerformanceObservation(records, out var first, out var last);
            projection30dPercent = (float)PerformanceExtraMetrics.Project30Days(net, PerformanceDeposit(), first, last);
        }

        /// <summary>
        /// Standard normal cumulative distribution through the error function, Φ(x) = 0.5·(1 +
        /// erf(x/√2)), so Φ(0) = 0.5 and large positive x approaches 1.
        /// </summary>
        private static float NormalCdf(float x)
        {
            return 0.5f * (1f + ErfApprox(x / Mathf.Sqrt(2f)));
        }

        /// <summary>
        /// Polynomial approximation of the error function in t = 1/(1 + p·|x|), multiplied by
        /// exp(-x²). Because erf is odd, it works on |x| and restores the sign at the end, giving
        /// values near 0 at x = 0 and tending to ±1 for large |x|.
        /// </summary>
        private static float ErfApprox(float x)
        {
            var sign = x < 0f ? -1f : 1f;
            x = Mathf.Abs(x);
            var t = 1f / (1f + 0.3275911f * x);
            var y = 1f - (((((1.0614054f * t - 1.4531521f) * t) + 1.4214138f) * t - 0.28449672f) * t + 0.2548296f) * t * Mathf.Exp(-x * x);
            return sign * y;
        }
    }
}
