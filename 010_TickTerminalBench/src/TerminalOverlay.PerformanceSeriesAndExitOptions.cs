/*
 * Turns the filtered closed-trade history into a chart series for one selected metric, picks
 * colors and text formats for that metric, and draws the clickable metric rows, the legend help
 * windows and the exit-options settings window with Unity's immediate-mode GUI.
 * BuildPerformanceChartSeries walks the records once, keeping running totals, and at sampled
 * indices passes them to GetPerformanceChartSample, which returns the single value for the metric
 * index; PerformanceChartPoint then maps such a value into a chart rectangle. The shared field
 * performanceChartMetricIndex holds the selected metric: DrawPerformanceMetric sets it when a
 * matching row is clicked, and FormatPerformanceChartValue reads it. DrawExitOptionsWindow keeps
 * text buffers that are seeded from trade only while empty, and it writes parsed values back to
 * trade on every draw. These drawing methods must run during GUI event processing, and each resets
 * GUI.color to white after tinting.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using Lynx.Trading.Application;
using Lynx.TradingV2;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Fills output with cumulative points for metricIndex, so the point for trade i summarizes
        /// the first i+1 filtered records rather than that trade alone.
        /// </summary>
        private void BuildPerformanceChartSeries(int metricIndex, List<float> output)
        {
            // Clearing comes before every early return, so a missing trade or an empty history
            // leaves an empty series instead of the previous metric's points.
            output.Clear();
            if (trade == null) return;
            var records = BuildFilteredPerformanceHistory();

            // Metric 26 and every index from 30 up are built by BuildExtraSeries, so the
            // running-total loop below never produces them.
            if (metricIndex == 26 || metricIndex >= 30)
            {
                BuildExtraSeries(metricIndex, records, output);
                return;
            }

            int count = records.Count;
            if (count <= 0) return;

            float net = 0f;
            float sumNetSq = 0f;
            float fees = 0f;
            float avgDurationSum = 0f;
            float grossProfit = 0f;
            float grossLoss = 0f;
            float winSum = 0f;
            float lossSum = 0f;
            float entryRebound = 0f;
            float entryScam = 0f;
            float entryQuality = 0f;
            float exitRebound = 0f;
            float exitScam = 0f;
            float exitQuality = 0f;
            float entryRegret = 0f;
            float exitRegret = 0f;
            float regretEffectiveness = 0f;
            float disciplineSum = 0f;
            float worstTilt = 0f;
            float tiltLoss = 0f;
            int disciplineCount = 0;
            int signalCount = 0;
            int regretCount = 0;
            int wins = 0;
            int losses = 0;
            // A non-positive starting balance falls back to 1000; startBalance only feeds metric
            // 14, which charts balance as startBalance + net.
            float startBalance = trade.startingBalanceUsd > 0f ? trade.startingBalanceUsd : 1000f;
            const int maxPoints = 240;
            // Thins the series to about 240 samples: 600 records give step = ceil(2.5) = 3, which
            // samples i = 0, 3, …, 597 plus the forced last index 599, for 201 points. With 240 or
            // fewer records the step is 1 and every trade becomes a point.
            int step = Mathf.Max(1, Mathf.CeilToInt(count / (float)maxPoints));
            for (int i = 0; i < count; i++)
            {
                TradeStateSimulator.TradeRecord r = records[i];
                net += r.PnlUsd;
                sumNetSq += r.PnlUsd * r.PnlUsd;
                fees += r.FeeUsd;
                avgDurationSum += Mathf.Max(0f, (float)(r.ClosedAt - r.OpenedAt).TotalSeconds);
                // Only records with at least one nonzero entry or exit signal value count toward
                // signalCount, so trades with no signal data don't pull the averages for metrics
                // 15–20 toward zero.
                if (r.EntryDumpRebound > 0f || r.EntryScamRisk > 0f || r.EntryDumpQualityV2 > 0f || r.ExitDumpRebound > 0f || r.ExitScamRisk > 0f || r.ExitDumpQualityV2 > 0f)
                {
                    signalCount++;
                    entryRebound += r.EntryDumpRebound;
                    entryScam += r.EntryScamRisk;
                    entryQuality += r.EntryDumpQualityV2;
                    exitRebound += r.ExitDumpRebound;
                    exitScam += r.ExitScamRisk;
                    exitQuality += r.ExitDumpQualityV2;
                }
                // Regret data is only looked up while charting metrics 21–23; other metrics get a
                // default snapshot, so the per-record lookup is skipped when its result would go
                // unused.
                RegretMetricSnapshot regretMetrics = metricIndex >= 21 && metricIndex <= 23 ? GetRegretMetrics(r) : default;
                if (regretMetrics.HasData)
                {
                    regretCount++;
                    entryRegret += regretMetrics.EntryRegretPercent;
                    exitRegret += regretMetrics.ExitRegretPercent;
                    regretEffectiveness += regretMetrics.EffectivenessPercent;
                }
                // Discipline comes from entry tilt alone, while worst tilt takes the larger of
                // entry and exit: entry 30 and exit 60 add 70 to disciplineSum and raise worstTilt
                // to 60. A losing trade adds its loss to tiltLoss only when its entry tilt is at
                // least 55.
                if (r.EntryTiltRisk > 0f || r.ExitTiltRisk > 0f)
                {
                    float tilt = Mathf.Max(r.EntryTiltRisk, r.ExitTiltRisk);
                    disciplineSum += Mathf.Clamp(100f - r.EntryTiltRisk, 0f, 100f);
                    disciplineCount++;
                    worstTilt = Mathf.Max(worstTilt, tilt);
                    if (r.PnlUsd < 0f && r.EntryTiltRisk >= 55f) tiltLoss += -r.PnlUsd;
                }
                // A zero-PnL trade counts as neither win nor loss, but it still counts in n, so it
                // lowers the win rate. grossLoss stores losses as a positive amount, while lossSum
                // keeps them negative for the average loss.
                if (r.PnlUsd > 0f) { wins++; grossProfit += r.PnlUsd; winSum += r.PnlUsd; }
                else if (r.PnlUsd < 0f) { losses++; grossLoss += -r.PnlUsd; lossSum += r.PnlUsd; }

                // The last record is always sampled, so the final point matches the totals over
                // the whole filtered history even when count is not a multiple of step.
                if (i % step == 0 || i == count - 1)
                {
                    int n = i + 1;
                    float winRate = wins / (float)n * 100f;
                    float avgNet = net / n;
                    float avgWin = wins > 0 ? winSum / wins : 0f;
                    float avgLoss = losses > 0 ? lossSum / losses : 0f;
                    // With no measurable loss, the profit factor becomes the sentinel 999 if there
                    // was any profit, or 0 if there was none.
                    float pf = grossLoss > 0.0001f ? grossProfit / grossLoss : grossProfit > 0f ? 999f : 0f;
                    // Weights average win and average loss by the win rate: a 60% win rate, avgWin
                    // 10 and avgLoss -5 give 0.6·10 + 0.4·(-5) = 4. Break-even trades fall into
                    // the 0.4 weight even though avgLoss averages only the losing trades.
                    float expectancy = winRate * 0.01f * avgWin + (1f - winRate * 0.01f) * avgLoss;
                    // Fees as a share of |net| plus fees: net -20 and fees 5 give 5 / 25 = 20%.
                    // When both are near zero the share is 0 and no division happens.
                    float feeShare = Mathf.Abs(net) + fees > 0.0001f ? fees / (Mathf.Abs(net) + fees) * 100f : 0f;
                    // Each denominator is floored at 1; its sum is then still 0, so an empty group
                    // averages to 0 instead of dividing by zero.
                    float signalDenominator = Mathf.Max(1, signalCount);
                    float regretDenominator = Mathf.Max(1, regretCount);
                    float disciplineDenominator = Mathf.Max(1, disciplineCount);
                    // The statistic-edge values are computed for the records from 0 to i, using
                    // the running net and sum of squared PnL at this sample, so every plotted
                    // point matches its own prefix of trades.
                    CalculateStatEdgeMetrics(records, net, sumNetSq, 0, i, out float statPlus, out float statMinus, out float projection);
                    output.Add(GetPerformanceChartSample(metricIndex, n, startBalance, net, grossProfit, grossLoss, avgNet, avgWin, avgLoss, expectancy, fees, feeShare, avgDurationSum / n, wins, pf, entryRebound / signalDenominator, entryScam / signalDenominator, entryQuality / signalDenominator, exitRebound / signalDenominator, exitScam / signalDenominator, exitQuality / signalDenominator, entryRegret / regretDenominator, exitRegret / regretDenominator, regretEffectiveness / regretDenominator, statPlus, statMinus, projection, disciplineCount > 0 ? disciplineSum / disciplineDenominator : 0f, worstTilt, tiltLoss));
                }
            }
        }

        /// <summary>
        /// Pure lookup from metric index to one precomputed value. Clamping to 0–29 sends negative
        /// indices to trade count and every index from 29 up to tiltLoss.
        /// </summary>
        private static float GetPerformanceChartSample(int metricIndex, int tradeCount, float startBalance, float net, float grossProfit, float grossLoss, float avgNet, float avgWin, float avgLoss, float expectancy, float fees, float feeShare, float avgDuration, int wins, float profitFactor, float entryRebound, float entryScam, float entryQuality, float exitRebound, float exitScam, float exitQuality, float entryRegret, float exitRegret, float regretEffectiveness, float statPlus, float statMinus, float projection30dPercent, float avgDiscipline, float worstTilt, float tiltLoss)
        {
            switch (Mathf.Clamp(metricIndex, 0, 29))
            {
                case 0: return tradeCount;
                case 1: return tradeCount > 0 ? wins / (float)tradeCount * 100f : 0f;
                // Capping at 10 makes the no-loss sentinel 999 plot as 10, which
                // FormatPerformanceChartValue shows as "10+".
                case 2: return Mathf.Min(profitFactor, 10f);
                case 3: return net;
                case 4: return grossProfit;
                case 5: return grossLoss;
                case 6: return avgNet;
                case 7: return avgWin;
                case 8: return avgLoss;
                case 9: return expectancy;
                case 10: return fees;
                case 11: return feeShare;
                case 12: return avgDuration;
                case 13: return wins;
                case 14: return startBalance + net;
                case 15: return entryRebound;
                case 16: return entryScam;
                case 17: return entryQuality;
                case 18: return exitRebound;
                case 19: return exitScam;
                case 20: return exitQuality;
                case 21: return entryRegret;
                case 22: return exitRegret;
                case 23: return regretEffectiveness;
                case 24: return statPlus;
                case 25: return statMinus;
                case 26: return projection30dPercent;
                case 27: return avgDiscipline;
                case 28: return worstTilt;
                default: return tiltLoss;
            }
        }

        /// <summary>
        /// Spreads points evenly across the rect, and a single point sits at the horizontal center:
        /// width 300 at x 0 with count 4 puts index 2 at x = 200. Values map bottom-to-top with 6
        /// px of padding. InverseLerp clamps, so values outside min..max stick to an edge, and when
        /// min equals max every point lands on the bottom line.
        /// </summary>
        private static Vector2 PerformanceChartPoint(Rect rect, int index, int count, float value, float min, float max)
        {
            float x = count <= 1 ? rect.x + rect.width * 0.5f : rect.x + rect.width * index / (count - 1f);
            float t = Mathf.InverseLerp(min, max, value);
            float y = Mathf.Lerp(rect.yMax - 6f, rect.y + 6f, t);
            return new Vector2(x, y);
        }

        /// <summary>
        /// Clamps by the label count, so cases 30 and 31 are only reachable when
        /// performanceChartLabels has at least 32 entries.
        /// </summary>
        private Color GetPerformanceChartColor(int metricIndex, float current)
        {
            switch (Mathf.Clamp(metricIndex, 0, performanceChartLabels.Length - 1))
            {
                case 3:
                case 6:
                case 8:
                case 9:
                    return current >= 0f ? TerminalTheme.Green : TerminalTheme.Red;
                case 5:
                case 10:
                    return TerminalTheme.Amber;
                case 16:
                case 19:
                    return GetScamRiskColor(current);
                case 17:
                case 20:
                    return GetDumpQualityV2Color(current, string.Empty);
                case 21:
                case 22:
                    return GetRegretColor(current, true);
                case 23:
                    return GetRegretColor(current, false);
                case 24:
                    // Higher statPlus reads better: 65 or more is green, 52 up to 65 is amber, and
                    // anything below 52 is red.
                    return current >= 65f ? TerminalTheme.Green : current >= 52f ? TerminalTheme.Amber : TerminalTheme.Red;
                case 25:
                    // statMinus is the reverse scale, where lower is better: 35 or less is green,
                    // up to 48 is amber, and anything above 48 is red.
                    return current <= 35f ? TerminalTheme.Green : current <= 48f ? TerminalTheme.Amber : TerminalTheme.Red;
                case 26:
                case 30:
                    return current >= 0f ? TerminalTheme.Green : TerminalTheme.Red;
                case 27:
                    return GetDisciplineColor(current);
                case 28:
                    return GetTiltRiskColor(current);
                case 29:
                case 31:
                    // Any tilt loss above the 0.0001 tolerance turns red; only an effectively zero
                    // loss stays green.
                    return current > 0.0001f ? TerminalTheme.Red : TerminalTheme.Green;
                default:
                    return TerminalTheme.Green;
            }
        }

        /// <summary>
        /// Discipline bands: 70 and above is green, 45 up to 70 is amber, and anything lower is
        /// red.
        /// </summary>
        private static Color GetDisciplineColor(float value)
        {
            if (value >= 70f) return TerminalTheme.Green;
            if (value >= 45f) return TerminalTheme.Amber;
            return TerminalTheme.Red;
        }

        /// <summary>
        /// With lowerIsBetter, entry and exit regret percents are green up to 1.5 and amber up to
        /// 5; otherwise effectiveness is green from 70 and amber from 35. Values outside these
        /// bands are red.
        /// </summary>
        private static Color GetRegretColor(float value, bool lowerIsBetter)
        {
            if (lowerIsBetter)
            {
                if (value <= 1.5f) return TerminalTheme.Green;
                if (value <= 5f) return TerminalTheme.Amber;
                return TerminalTheme.Red;
            }
            if (value >= 70f) return TerminalTheme.Green;
            if (value >= 35f) return TerminalTheme.Amber;
            return TerminalTheme.Red;
        }

        /// <summary>
        /// Formats by the currently selected metric rather than by a parameter, so it is only
        /// correct for values of the charted metric. NaN and infinities become a dash.
        /// </summary>
        private string FormatPerformanceChartValue(float value)
        {
            int metric = Mathf.Clamp(performanceChartMetricIndex, 0, performanceChartLabels.Length - 1);
            if (!float.IsFinite(value))
                return "—";
            // Percent metrics get one decimal place; operator precedence groups the && range, so
            // indices 15–28 are included.
            if (metric >= 30 || metric == 1 || metric == 11 || metric >= 15 && metric <= 28)
                return value.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            if (metric == 0 || metric == 13)
                return value.ToString("0", CultureInfo.InvariantCulture);
            if (metric == 2)
                return value >= 10f ? "10+" : value.ToString("0.00", CultureInfo.InvariantCulture);
            if (metric == 12)
                return FormatDuration(value);
            // Money values get an explicit sign and up to two decimals: 12.5 becomes "+12.5$", -3
            // becomes "-3$", and 0 becomes "0$".
            return value.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture) + "$";
        }

        /// <summary>
        /// Draws a segment by rotating GUI.matrix about start and stretching a white texture along
        /// the x axis. From (0,0) to (3,4) this gives length 5 at about 53°. Restoring the matrix
        /// afterwards keeps later GUI calls from being drawn rotated, and segments of 0.1 px or
        /// less are skipped.
        /// </summary>
        private void DrawGuiLine(Vector2 start, Vector2 end, Color color, float thickness)
        {
            Vector2 delta = end - start;
            float length = delta.magnitude;
            if (length <= 0.1f) return;
            Matrix4x4 previous = GUI.matrix;
            GUI.color = color;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, start);
            GUI.DrawTexture(new Rect(start.x, start.y - thickness * 0.5f, length, thickness), Texture2D.whiteTexture);
            GUI.matrix = previous;
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws the row background before the invisible button, so the click area covers the whole
        /// tinted row. A row only becomes clickable, and can only show as selected, when its title
        /// matches a chart label.
        /// </summary>
        private void DrawPerformanceMetric(float x, float y, float width, string title, string value, Color color)
        {
            Rect row = new Rect(x, y, width - 8f, 28f);
            int metricIndex = GetPerformanceMetricIndex(title);
            bool selected = metricIndex >= 0 && metricIndex == performanceChartMetricIndex;
            GUI.color = selected ? TerminalTheme.Rgb(18, 42, 48, 0.98f) : TerminalTheme.Rgb(12, 16, 18, 0.94f);
            GUI.DrawTexture(row, Texture2D.whiteTexture);
            if (metricIndex >= 0 && GUI.Button(row, GUIContent.none, GUIStyle.none))
                performanceChartMetricIndex = metricIndex;

            // The selected row is marked with a 3 px blue bar on its left edge on top of the
            // lighter background.
            if (selected)
            {
                GUI.color = TerminalTheme.Blue;
                GUI.DrawTexture(new Rect(row.x, row.y, 3f, row.height), Texture2D.whiteTexture);
            }
            GUI.color = TerminalTheme.Muted;
            GUI.Label(new Rect(x + 8, y + 5, 92, 18), title, muted);
            GUI.color = color;
            GUI.Label(new Rect(x + 104, y + 5, width - 118, 18), value, header);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Case-insensitive linear search over the chart labels; the first match wins, and -1 means
        /// the row is not chartable.
        /// </summary>
        private int GetPerformanceMetricIndex(string title)
        {
            for (int i = 0; i < performanceChartLabels.Length; i++)
                if (string.Equals(performanceChartLabels[i], title, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        /// <summary>
        /// Under a minute shows whole seconds and longer durations show minutes with one decimal:
        /// 45 gives "45s" and 150 gives "2.5m". A value of 59.6 rounds to "60s" because it is still
        /// below 60.
        /// </summary>
        private static string FormatDuration(float seconds)
        {
            if (seconds < 60f)
                return seconds.ToString("0", CultureInfo.InvariantCulture) + "s";
            return (seconds / 60f).ToString("0.0", CultureInfo.InvariantCulture) + "m";
        }

        /// <summary>
        /// Each legend has its own visibility flag, so several windows can be open at once. The
        /// trading-status window is shifted 210 px left of center.
        /// </summary>
        private void DrawLegendWindows(float width, float height)
        {
            if (showSituationLegend)
                DrawLegendWindow(width, height, "TRADING STATUS", BuildSituationLegendText(), ref showSituationLegend, -210f);
            if (showReboundLegend)
                DrawLegendWindow(width, height, "DUMP REBOUND", BuildReboundLegendText(), ref showReboundLegend, 0f);
            if (showExitPressureLegend)
                DrawLegendWindow(width, height, "EXIT PRESSURE", BuildExitPressureLegendText(), ref showExitPressureLegend, 0f);
        }

        /// <summary>
        /// The window is centered and then clamped inside screen margins; Mathf.Max keeps each
        /// upper bound at or above the lower one, so on a small screen the window sticks to the 18
        /// px or 58 px margin. At width 1200 with offset -210, x is 600 - 210 - 210 = 180.
        /// </summary>
        private void DrawLegendWindow(float width, float height, string title, string body, ref bool visible, float xOffset)
        {
            float windowWidth = 420f;
            // The height is chosen by title string, so the two longer legends only get their 440
            // px window while these titles stay exactly as passed in by DrawLegendWindows.
            float windowHeight = title == "DUMP REBOUND" || title == "EXIT PRESSURE" ? 440f : 284f;
            float x = Mathf.Clamp(width * 0.5f - windowWidth * 0.5f + xOffset, 18f, Mathf.Max(18f, width - windowWidth - 18f));
            float y = Mathf.Clamp(height * 0.5f - windowHeight * 0.5f, 58f, Mathf.Max(58f, height - windowHeight - 92f));
            GUI.Box(new Rect(x, y, windowWidth, windowHeight), GUIContent.none, darkPanelStatic);
            GUI.Label(new Rect(x + 16, y + 12, windowWidth - 72, 22), title, header);
            // The close button clears the caller's flag through ref, so the window is no longer
            // drawn from the next GUI pass on.
            if (GUI.Button(new Rect(x + windowWidth - 50, y + 10, 34, 24), "X", panel))
                visible = false;
            GUI.color = TerminalTheme.Text;
            GUI.Label(new Rect(x + 16, y + 46, windowWidth - 32, windowHeight - 62), body, textAreaField);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Returns fixed help text for the TRADING STATUS legend window; nothing in this code
        /// parses the thresholds written in it.
        /// </summary>
        private string BuildSituationLegendText()
        {
            return "Status is calculated for the active chart only.\n\nInputs:\n- spread between best bid and best ask\n- ORC 3%: bid quote vs ask quote inside +/-3% book depth\n- FLOW: buy/sell volume delta in the active 2-second bucket\n\nStatuses:\nв—‹ WAITING / NO PRICE: market data is incomplete.\nв†” WIDE SPREAD: spread > 0.08%.\nв–јв–ј SELLERS PRESS: ORC <= -25% and FLOW <= -15%.\nв–Ів–І BUYERS PRESS: ORC >= 25% and FLOW >= 15%.\nв–ј ASK WALL / SELL PRESSURE: ORC <= -18%.\nв–І BID WALL / BUY SUPPORT: ORC >= 18%.\nв—Џв–І / в—Џв–ј FLOW BURST: abs(FLOW) >= 35%.\nв—† BALANCED: no strong condition is active.";
        }

        private string BuildOrcLegendText()
        {
            return "Market Activity estimates how many potential signal detections per hour the current saved and enabled signal settings would produce across the scanned USDT futures market.\n\nIt uses the same filters as the signal detector: max analysis time, price MA window, drop percent, Low lookback, minimum day volume, Scam Risk max, Dump Quality min, black/white list mode, and enabled/saved state.\n\nA potential detection is counted separately from real chart-opening signals and does not play sound. The same detect+symbol pair is rate-limited by the normal 60-second cooldown so one stuck symbol cannot add a new activity event every second.\n\nScale:\n0% = 0 potential detections per hour.\n100% = 60 or more potential detections per hour.\n\nStatuses:\nIdle: 0-2/h.\nLight: 3-11/h.\nActive: 12-29/h.\nBusy: 30-59/h.\nExtreme: 60+/h.";
        }

        /// <summary>
        /// Returns fixed help text shown in the DUMP REBOUND legend window.
        /// </summary>
        private string BuildReboundLegendText()
        {
            return "DUMP REBOUND estimates whether the active symbol is forming a tradable pullback after a fast drop.\n\nInputs: 120s price drop, 24s low retests, buy/sell flow after the low, buy/sell flow before the low, current book support inside 1%, and bounce depth from the low.\n\nFORMING: no clean dump yet, or price has dropped but confirmation is incomplete. Action: do nothing; keep watching the low, spread, and first buyer response.\n\nABSORBING: the low is being retested and sellers are not pushing through. Action: look for precise entry; SL should be tight below the defended low.\n\nREBOUNDING: the first buyback has started, but confirmation is not strong enough yet. Action: wait for continuation, better flow, or a cleaner retest.\n\nTRADABLE: bounce has volume/support confirmation. Action: entry is allowed if risk/reward and spread are acceptable; manage TP quickly.\n\nRISKY: weak bounce, sell pressure still dominant, or deep dump with poor book support. Action: avoid first entry; wait for second low test or skip.";
        }

        /// <summary>
        /// Returns fixed help text shown in the EXIT PRESSURE legend window.
        /// </summary>
        private string BuildExitPressureLegendText()
        {
            return "EXIT PRESSURE is shown only while the active symbol has an open trade. High value means the current bounce is losing quality.\n\nInputs: progress toward TP, recent adverse buy/sell flow, decay of favorable flow, book pressure inside 1%, thin push without volume, failed continuation, and TP proximity.\n\nHOLD: bounce is still healthy. Action: keep the trade; no forced action.\n\nTRIM: momentum is softening. Action: consider partial close or tighter SL.\n\nTAKE PROFIT: exit zone is active. Action: planned profit taking is reasonable, especially near TP or resistance.\n\nEXIT NOW: reversal pressure is high. Action: close actively or reduce almost fully; do not wait for perfect TP.\n\nDANGER REVERSAL: strong adverse flow and book pressure. Action: exit immediately unless there is a separate manual reason to hold.";
        }

        /// <summary>
        /// Draws nothing while the window is hidden or there is no trade. Each text buffer is
        /// seeded from trade only while it is empty, so partial typing survives between frames;
        /// clearing a field reloads the current trade value on the next draw. "0.###" writes 1.25
        /// as "1.25" and 0.3333 as "0.333".
        /// </summary>
        private void DrawExitOptionsWindow(float width, float height)
        {
            if (!showExitOptions || trade == null) return;
            if (string.IsNullOrEmpty(tpPercentText)) tpPercentText = trade.defaultTakeProfitPercent.ToString("0.###", CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(slPercentText)) slPercentText = trade.defaultStopLossPercent.ToString("0.###", CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(limitSlPercentText)) limitSlPercentText = trade.limitStopLossPercent.ToString("0.###", CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(trailingActivationText)) trailingActivationText = trade.trailingStopActivationPercent.ToString("0.###", CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(trailingDistanceText)) trailingDistanceText = trade.trailingStopDistancePercent.ToString("0.###", CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(tpDecayAfterText)) tpDecayAfterText = trade.tpDecayAfterSeconds.ToString("0.#", CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(tpDecayToText)) tpDecayToText = trade.tpDecayToPercent.ToString("0.###", CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(tpDecayDurationText)) tpDecayDurationText = trade.tpDecayDurationSeconds.ToString("0.#", CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(smartSlLookbackText)) smartSlLookbackText = trade.smartStopLossLookbackSeconds.ToString("0.#", CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(smartSlBufferText)) smartSlBufferText = trade.smartStopLossBufferPercent.ToString("0.###", CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(smartSlMaxRiskText)) smartSlMaxRiskText = trade.smartStopLossMaxRiskPercent.ToString("0.###", CultureInfo.InvariantCulture);

            float windowWidth = 430f;
            float windowHeight = 462f;
            // Anchors the window to the right side, with its right edge 210 px from the screen's
            // right edge.
            float x = width - 198f - windowWidth - 12f;
            float y = 92f;
            GUI.Box(new Rect(x, y, windowWidth, windowHeight), GUIContent.none, darkPanelStatic);
            GUI.Label(new Rect(x + 16, y + 12, 240, 22), "EXIT OPTIONS", header);
            if (GUI.Button(new Rect(x + windowWidth - 72, y + 10, 54, 24), "CLOSE", tabInactive))
                showExitOptions = false;

            float row = y + 50f;
            GUI.Label(new Rect(x + 16, row, 180, 20), "DEFAULT TP / SL, %", header);
            row += 26f;
            GUI.Label(new Rect(x + 16, row + 7, 34, 20), "TP", muted);
            tpPercentText = DrawTextField(new Rect(x + 52, row, 78, compactControlHeight), tpPercentText, 8);
            GUI.Label(new Rect(x + 150, row + 7, 34, 20), "SL", muted);
            slPercentText = DrawTextField(new Rect(x + 184, row, 78, compactControlHeight), slPercentText, 8);
            GUI.Label(new Rect(x + 282, row + 7, 48, 20), "L-SL", muted);
            limitSlPercentText = DrawTextField(new Rect(x + 330, row, 78, compactControlHeight), limitSlPercentText, 8);

            row += 48f;
            // The checkbox edits a local copy, and that copy only reaches trade through
            // SetSmartStopLoss at the end of this method.
            bool smartSlEnabled = trade.smartStopLossEnabled;
            DrawCheckbox(new Rect(x + 16, row + 2, 18, 18), ref smartSlEnabled);
            GUI.Label(new Rect(x + 42, row, 220, 20), "Smart SL", header);
            row += 30f;
            GUI.Label(new Rect(x + 16, row + 7, 82, 20), "Lookback, s", muted);
            smartSlLookbackText = DrawTextField(new Rect(x + 104, row, 70, compactControlHeight), smartSlLookbackText, 8);
            GUI.Label(new Rect(x + 190, row + 7, 64, 20), "Buffer %", muted);
            smartSlBufferText = DrawTextField(new Rect(x + 260, row, 62, compactControlHeight), smartSlBufferText, 8);
            GUI.Label(new Rect(x + 334, row + 7, 58, 20), "Max %", muted);
            smartSlMaxRiskText = DrawTextField(new Rect(x + 380, row, 34, compactControlHeight), smartSlMaxRiskText, 8);

            row += 48f;
            // When the account-chart flag is set, the checkbox reads and edits the entry-trailing
            // property instead of trade's own trailing flag, and its label changes to describe new
            // entries.
            bool trailingEnabled = IsBingXAccountChart ? BingXEntryTrailing : trade.trailingStopEnabled;
            DrawCheckbox(new Rect(x + 16, row + 2, 18, 18), ref trailingEnabled);
            GUI.Label(new Rect(x + 42, row, 220, 20), IsBingXAccountChart ? "Trailing on new entry" : "Trailing Stop", header);
            row += 30f;
            GUI.Label(new Rect(x + 16, row + 7, 92, 20), "Activation %", muted);
            trailingActivationText = DrawTextField(new Rect(x + 114, row, 78, compactControlHeight), trailingActivationText, 8);
            GUI.Label(new Rect(x + 212, row + 7, 82, 20), "Distance %", muted);
            trailingDistanceText = DrawTextField(new Rect(x + 300, row, 78, compactControlHeight), trailingDistanceText, 8);

            row += 48f;
            // Follows the same pattern as trailing: on the account chart the checkbox edits the
            // entry-decay property, not trade's decay flag.
            bool decayEnabled = IsBingXAccountChart ? BingXEntryDecay : trade.tpDecayEnabled;
            DrawCheckbox(new Rect(x + 16, row + 2, 18, 18), ref decayEnabled);
            GUI.Label(new Rect(x + 42, row, 220, 20), IsBingXAccountChart ? "TP decay on new entry" : "TP Decay", header);
            row += 30f;
            GUI.Label(new Rect(x + 16, row + 7, 74, 20), "After, s", muted);
            tpDecayAfterText = DrawTextField(new Rect(x + 92, row, 70, compactControlHeight), tpDecayAfterText, 8);
            GUI.Label(new Rect(x + 178, row + 7, 62, 20), "To TP %", muted);
            tpDecayToText = DrawTextField(new Rect(x + 244, row, 70, compactControlHeight), tpDecayToText, 8);
            row += 40f;
            GUI.Label(new Rect(x + 16, row + 7, 86, 20), "Duration, s", muted);
            tpDecayDurationText = DrawTextField(new Rect(x + 108, row, 82, compactControlHeight), tpDecayDurationText, 8);

            row += 48f;
            string exitHint = "Trailing moves SL after price goes in profit. TP Decay gradually moves TP closer after delay.";
            GUI.color = TerminalTheme.Muted;
            GUI.Label(new Rect(x + 16, row, windowWidth - 32, 44), exitHint, textAreaField);
            GUI.color = Color.white;

            // Parsing and applying run on every draw, with no separate save step. Each parse gets
            // the current trade value as its fallback, so a field that cannot be used leaves that
            // setting where it was.
            float parsedTp = ParsePercentOrDefault(tpPercentText, trade.defaultTakeProfitPercent);
            float parsedSl = ParsePercentOrDefault(slPercentText, trade.defaultStopLossPercent);
            trade.SetDefaultExitPercents(parsedTp, parsedSl);
            trade.SetLimitStopLossPercent(ParsePercentOrDefault(limitSlPercentText, trade.limitStopLossPercent));

            // On the account chart the checkbox results are stored in the entry properties only;
            // the call below passes trade's own enabled flags back unchanged while still applying
            // the numeric trailing and decay values.
            if (IsBingXAccountChart)
            {
                BingXEntryTrailing = trailingEnabled;
                BingXEntryDecay = decayEnabled;
            }

            trade.SetExitManagement(
                IsBingXAccountChart ? trade.trailingStopEnabled : trailingEnabled,
                ParsePercentOrDefault(trailingActivationText, trade.trailingStopActivationPercent),
                ParsePercentOrDefault(trailingDistanceText, trade.trailingStopDistancePercent),
                IsBingXAccountChart ? trade.tpDecayEnabled : decayEnabled,
                ParsePercentOrDefault(tpDecayAfterText, trade.tpDecayAfterSeconds),
                ParsePercentOrDefault(tpDecayToText, trade.tpDecayToPercent),
                ParsePercentOrDefault(tpDecayDurationText, trade.tpDecayDurationSeconds));
            // Lookback seconds go through the same percent parser as the buffer and max-risk
            // values, again with the current trade setting as fallback.
            trade.SetSmartStopLoss(smartSlEnabled, ParsePercentOrDefault(smartSlLookbackText, trade.smartStopLossLookbackSeconds), ParsePercentOrDefault(smartSlBufferText, trade.smartStopLossBufferPercent), ParsePercentOrDefault(smartSlMaxRiskText, trade.smartStopLossMaxRiskPercent));
        }

        /// <summary>
        /// Draws nothing in dashboard mode; otherwise it draws a header and advances row by 38, the
        /// same height as a value row.
        /// </summary>
        private void DrawTradeSettingsSection(ref float row, float width, string text)
        {
            if (tradeDashboardDrawing) return;
            GUI.Label(new Rect(8, row + 8, width - 16, 24), text, header);
            row += 38f;
        }

        /// <summary>
        /// In dashboard mode the row is drawn by TradeValue. Otherwise the title fills the left
        /// half and the value the right half, with the value also set as the tooltip, then a 1 px
        /// separator is drawn at row + 35 and row advances by 38.
        /// </summary>
        private void DrawTradeSettingsValue(ref float row, float width, string title, string value)
        {
            if (tradeDashboardDrawing)
            {
                TradeValue(ref row, width, title, value);
                return;
            }
            GUI.Label(new Rect(8, row + 7, width * .5f - 16, 24), title, label);
            GUI.Label(new Rect(width * .5f, row + 7, width * .5f - 8, 24), new GUIContent(value, value), muted);
            DrawSolidRect(new Rect(0, row + 35, width, 1), TerminalTheme.Rgb(40, 48, 52, 1f));
            row += 38f;
        }
    }
}
