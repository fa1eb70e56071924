/*
 * Draws the overlay's IMGUI pieces and loads saved signal-detector settings. LoadSignalDetects
 * reads JSON from the user settings, or from a file on first use, and copies it into the overlay's
 * fields. It also moves per-detector coin lists into global lists, fills blank thresholds and
 * saves back to disk when anything changed. The drawing helpers share lazily built GUIStyles from
 * EnsureStyles, which must run before any of them. Each helper tints through GUI.color and resets
 * it to white afterwards. Chart overlays map world points to GUI space through the main camera,
 * and the static formatters turn numbers into labels.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Lynx.TradingV2;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Replaces the detector list and its global flags with the stored configuration. If the
        /// store is missing or has no detector list, current state is left as it is.
        /// </summary>
        private void LoadSignalDetects()
        {
            try
            {
                // The user setting takes priority. The file is read only when the setting is
                // empty, and its text is copied into the setting so later loads skip the file.
                string json = UserDataStore.Instance.GetSetting("signal_detects_json", string.Empty);
                string path = GetSignalConfigPath();
                if (string.IsNullOrEmpty(json) && File.Exists(path))
                {
                    json = File.ReadAllText(path);
                    UserDataStore.Instance.SetSetting("signal_detects_json", json);
                }
                // legacyMigrated is reported by the loader and later forces a save, so a converted
                // format is written back in its new shape.
                SignalDetectConfigStore store = DefaultSignalSettings.Load(json, out bool legacyMigrated);
                if (store == null || store.Detects == null)
                {
                    return;
                }

                // Clearing first means the stored list fully replaces the old one rather than
                // being appended to it.
                signalDetects.Clear();
                signalDetects.AddRange(store.Detects);
                signalDetectorEnabled = store.DetectorEnabled;
                bingxSignalsEnabled = store.BingXEnabled;
                bingxHotUniverseOnly = store.BingXHotUniverseOnly;
                globalSignalListMode = store.GlobalListMode;
                globalSignalBlackList = store.GlobalBlackList ?? string.Empty;
                globalSignalWhiteList = store.GlobalWhiteList ?? string.Empty;
                signalHotUniverseOnly = store.HotUniverseOnly;
                restoreOnSignal = store.RestoreOnSignal;
                // A version of zero marks stores where restore was kept per detector. If any such
                // detector had it on, the global flag is turned on too, and it is never turned off
                // here.
                if (store.RestoreSettingVersion == 0)
                {
                    restoreOnSignal |= store.Detects.Exists(item => item != null && item.RestoreOnSignal);
                }
                // Reset to -1 after each load.
                signalDetectorUniverseRevision = -1;
                // Global lists are rebuilt from detectors only when both are blank. Once either
                // holds coins, per-detector lists are ignored on later loads.
                bool migrateLegacyGlobalLists = string.IsNullOrWhiteSpace(globalSignalBlackList) &&
                                                string.IsNullOrWhiteSpace(globalSignalWhiteList);
                for (int i = 0; i < signalDetects.Count; i++)
                {
                    if (migrateLegacyGlobalLists)
                    {
                        // A detector in white-list mode with coins switches the global mode to
                        // white list and merges its coins. A white-list detector whose white list
                        // is blank falls through, and its black list is merged instead.
                        if (signalDetects[i].ListMode == SignalListMode.WhiteList &&
                            !string.IsNullOrWhiteSpace(signalDetects[i].WhiteList))
                        {
                            globalSignalListMode = SignalListMode.WhiteList;
                            globalSignalWhiteList = MergeCoinLists(globalSignalWhiteList, signalDetects[i].WhiteList);
                        }
                        else if (!string.IsNullOrWhiteSpace(signalDetects[i].BlackList))
                        {
                            globalSignalBlackList = MergeCoinLists(globalSignalBlackList, signalDetects[i].BlackList);
                        }
                    }

                    // When the maximum is blank, the old minimum becomes the maximum and the
                    // minimum is cleared. For example, Min "40" and Max "" become Max "40" and Min
                    // "". When both are blank, Max becomes "100".
                    if (string.IsNullOrWhiteSpace(signalDetects[i].ScamRiskMax))
                    {
                        signalDetects[i].ScamRiskMax = string.IsNullOrWhiteSpace(signalDetects[i].ScamRiskMin)
                            ? "100"
                            : signalDetects[i].ScamRiskMin;
                        signalDetects[i].ScamRiskMin = string.Empty;
                    }
                    // A blank auto-close gets the default of 180 seconds.
                    if (string.IsNullOrWhiteSpace(signalDetects[i].AutoCloseSeconds))
                    {
                        signalDetects[i].AutoCloseSeconds = "180";
                    }
                    // Loaded detectors are marked as matching disk, so the editor shows no unsaved
                    // changes right after loading.
                    signalDetects[i].Saved = true;
                    signalDetects[i].Dirty = false;
                }
                // Keeps the selection inside the list. With an empty list, Mathf.Clamp(x, 0, -1)
                // returns -1, so the selection then points at no detector.
                selectedSignalIndex = Mathf.Clamp(selectedSignalIndex, 0, signalDetects.Count - 1);
                // Writes back only when the loader migrated something or the list migration left
                // coins in a global list. This keeps an untouched configuration from being
                // rewritten on every load.
                if (legacyMigrated || (migrateLegacyGlobalLists &&
                                       (!string.IsNullOrWhiteSpace(globalSignalBlackList) ||
                                        !string.IsNullOrWhiteSpace(globalSignalWhiteList))))
                {
                    SaveSignalDetectsToDisk();
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the load and only its type name shows in the search status
                // line. Fields assigned before the throw keep their new values.
                symbolSearchStatus = $"SIGNALS LOAD ERROR {ex.GetType().Name}";
            }
        }

        /// <summary>
        /// Builds the path once and caches it in signalConfigPath.
        /// </summary>
        private string GetSignalConfigPath()
        {
            if (string.IsNullOrEmpty(signalConfigPath))
            {
                signalConfigPath = Path.Combine(Application.persistentDataPath, "TickTerminalBench", "signal_detects.json");
            }
            return signalConfigPath;
        }

        /// <summary>
        /// True for a positive number. A comma is treated as the decimal point, so "1,5" reads as
        /// 1.5. Null, blank or unparsable text gives false.
        /// </summary>
        private static bool TryParsePositive(string text)
        {
            return float.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out float value) && value > 0f;
        }

        /// <summary>
        /// Same parsing as TryParsePositive, but zero is accepted. For example, "0" gives true and
        /// "-0.1" gives false.
        /// </summary>
        private static bool TryParseNonNegative(string text)
        {
            return float.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out float value) && value >= 0f;
        }

        /// <summary>
        /// Blank text counts as valid, meaning the percent is not set. Otherwise the value must lie
        /// from 0 through 100: "100" passes and "100.5" fails.
        /// </summary>
        private static bool TryParseOptionalPercent(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }

            return float.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out float value) &&
                   value >= 0f &&
                   value <= 100f;
        }

        /// <summary>
        /// Column positions come only from the x offsets, not from call order. Exchange sits at
        /// 48–138, and In/out (970–1040) falls between Exit time (828–970) and Tilt (1040–1124).
        /// The header ends at 1424, after Duration. Row drawing must use the same offsets to stay
        /// aligned.
        /// </summary>
        private void DrawHistoryHeader(float x, float y, float width)
        {
            GUI.color = TerminalTheme.Rgb(42, 48, 54, 0.95f);
            GUI.Box(new Rect(x, y, width, 24f), GUIContent.none, panelStatic);
            GUI.color = TerminalTheme.Text;
            DrawHistoryCell(x, y + 1f, 48f, "ID", header);
            DrawHistoryCell(x + 138f, y + 1f, 82f, "Coin", header);
            DrawHistoryCell(x + 220f, y + 1f, 76f, "Entry", header);
            DrawHistoryCell(x + 296f, y + 1f, 76f, "Exit", header);
            DrawHistoryCell(x + 372f, y + 1f, 86f, "Vol", header);
            DrawHistoryCell(x + 458f, y + 1f, 54f, "Lev", header);
            DrawHistoryCell(x + 512f, y + 1f, 78f, "PnL", header);
            DrawHistoryCell(x + 590f, y + 1f, 78f, "PnL %", header);
            DrawHistoryCell(x + 668f, y + 1f, 72f, "Fee", header);
            DrawHistoryCell(x + 740f, y + 1f, 88f, "Reason", header);
            DrawHistoryCell(x + 828f, y + 1f, 142f, "Exit time", header);
            DrawHistoryCell(x + 1040f, y + 1f, 84f, "Tilt", header);
            DrawHistoryCell(x + 1124f, y + 1f, 70f, "Chart", header);
            DrawHistoryCell(x + 970f, y + 1f, 70f, "In/out", header);
            DrawHistoryCell(x + 48f, y + 1f, 90f, "Exchange", header);
            DrawHistoryCell(x + 1194f, y + 1f, 142f, "Entry time", header);
            DrawHistoryCell(x + 1336f, y + 1f, 88f, "Duration", header);
            GUI.color = Color.white;
        }

        /// <summary>
        /// One closed trade under DrawHistoryHeader's columns. In/out shows the entry and exit
        /// order kinds; CHART replays the trade's saved chart when one exists.
        /// </summary>
        private void DrawHistoryRow(float x, float y, float width, TradeStateSimulator.TradeRecord record)
        {
            GUI.color = TerminalTheme.Rgb(18, 22, 25, 0.9f); GUI.Box(new Rect(x, y, width, 23f), GUIContent.none, panelStatic); GUI.color = Color.white;
            Color pnlColor = record.PnlUsd >= 0f ? TerminalTheme.Green : TerminalTheme.Red;
            DrawHistoryCell(x, y + 1f, 48f, record.Id.ToString(CultureInfo.InvariantCulture), muted);
            DrawHistoryCell(x + 48f, y + 1f, 90f, HistoryExchange(record), label);
            DrawHistoryCell(x + 138f, y + 1f, 82f, FormatTabSymbol(record.Symbol), record.IsLong ? TerminalTheme.Green : TerminalTheme.Red, label);
            DrawHistoryCell(x + 220f, y + 1f, 76f, FormatPrice(record.EntryPrice), muted);
            DrawHistoryCell(x + 296f, y + 1f, 76f, FormatPrice(record.ExitPrice), muted);
            DrawHistoryCell(x + 372f, y + 1f, 86f, FormatCompact(record.NotionalUsd) + "$", muted);
            DrawHistoryCell(x + 458f, y + 1f, 54f, record.Leverage.ToString(CultureInfo.InvariantCulture) + "x", muted);
            DrawHistoryCell(x + 512f, y + 1f, 78f, record.PnlUsd.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture), pnlColor, label);
            DrawHistoryCell(x + 590f, y + 1f, 78f, record.PnlPercent.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture) + "%", pnlColor, label);
            DrawHistoryCell(x + 668f, y + 1f, 72f, record.FeeUsd.ToString("0.####", CultureInfo.InvariantCulture), TerminalTheme.Amber, label);
            DrawHistoryCell(x + 740f, y + 1f, 88f, record.Reason ?? string.Empty, muted);
            DrawHistoryCell(x + 828f, y + 1f, 142f, HistoryLocalTime(record.ClosedAt).ToString("MM-dd HH:mm:ss"), muted);
            DrawHistoryCell(x + 970f, y + 1f, 70f, (record.EntryOrderKind ?? "—") + "/" + (record.ExitOrderKind ?? "—"), muted);
            DrawHistoryCell(x + 1040f, y + 1f, 84f, record.EntryTiltRisk.ToString("0", CultureInfo.InvariantCulture) + "→" + record.ExitTiltRisk.ToString("0", CultureInfo.InvariantCulture), GetTiltRiskColor(record.ExitTiltRisk), label);
            bool hasChart = trade != null && trade.HasTradeChartSnapshot(record);
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && hasChart;
            if (GUI.Button(StatsHistoryRect(x + 1130f, y + 3f, 58f, 18f), "CHART", panel)) trade.TryOpenTradeChartSnapshot(record);
            GUI.enabled = enabled;
            DrawHistoryCell(x + 1194f, y + 1f, 142f, HistoryLocalTime(record.OpenedAt).ToString("MM-dd HH:mm:ss"), muted);
            DrawHistoryCell(x + 1336f, y + 1f, 88f, FormatDuration(Mathf.Max(0f, (float)(record.ClosedAt - record.OpenedAt).TotalSeconds)), muted);
        }

        /// <summary>
        /// Rounds each metric to a whole number. For example, (12.6, 3, 88.2) gives "R13 S3 Q88".
        /// </summary>
        private static string FormatMetricTriplet(float rebound, float scam, float quality)
        {
            return $"R{rebound.ToString("0", CultureInfo.InvariantCulture)} S{scam.ToString("0", CultureInfo.InvariantCulture)} Q{quality.ToString("0", CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// Shows "-" only when both tilts are zero or below. If just one is set, both still print,
        /// so (0, 5) gives "0/5".
        /// </summary>
        private static string FormatTiltPair(float entryTilt, float exitTilt)
        {
            if (entryTilt <= 0f && exitTilt <= 0f)
            {
                return "-";
            }
            return $"{entryTilt.ToString("0", CultureInfo.InvariantCulture)}/{exitTilt.ToString("0", CultureInfo.InvariantCulture)}";
        }
        /// <summary>
        /// Does nothing without a trade simulator. Otherwise the live feed is disconnected before
        /// the snapshot attempt, so a failed snapshot still leaves the feed disconnected.
        /// </summary>
        private void OpenTradeReplay(TradeStateSimulator.TradeRecord record)
        {
            if (trade == null)
            {
                return;
            }
            bybitFeed?.Disconnect();
            // Only on success are the history panel hidden and the chart focused between the entry
            // and exit indices and prices. The tab state is then saved so the replay view
            // persists.
            if (trade.TryOpenTradeChartSnapshot(record, out MarketSimulator.ChartReplaySnapshot snapshot))
            {
                showTradeHistory = false;
                chart?.FocusReplayRange(snapshot.EntryVisualIndex, snapshot.ExitVisualIndex, snapshot.EntryPrice, snapshot.ExitPrice);
                SaveTabState();
            }
        }

        /// <summary>
        /// Tints with the style's own text colour. The label is inset 6 px on the left and narrowed
        /// by 8 px, leaving 2 px before the next column.
        /// </summary>
        private void DrawHistoryCell(float x, float y, float width, string text, GUIStyle style)
        {
            GUI.color = style.normal.textColor;
            GUI.Label(StatsHistoryRect(x + 6f, y, width - 8f, 22f), text, style);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Same layout as the other overload, but with a caller-chosen tint, for example for profit
        /// or loss colouring.
        /// </summary>
        private void DrawHistoryCell(float x, float y, float width, string text, Color color, GUIStyle style)
        {
            GUI.color = color;
            GUI.Label(StatsHistoryRect(x + 6f, y, width - 8f, 22f), text, style);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws two axis labels beside the volume area, at half and full of the largest bucket.
        /// When a last price exists, base volume is converted to dollars.
        /// </summary>
        private void DrawVolumeScale(float scale)
        {
            if (chart == null || Camera.main == null)
            {
                return;
            }
            if (volume == null)
            {
                // The renderer is looked up once and cached. If it is never found, the maximum
                // stays 0 and nothing is drawn.
                volume = FindObjectOfType<VolumeRenderer>();
            }
            float maxBucketVolume = volume != null ? volume.LastMaxBucketVolume : 0f;
            if (maxBucketVolume <= 0.001f)
            {
                return;
            }
            var rect = chart.VolumeRect;
            // For example, a max bucket of 2000 at price 3.5 gives 7000. The labels then read
            // "3.5k$" at t = 0.5 and "7k$" at t = 1.
            float maxDisplayedVolume = simulator != null && simulator.LastPrice > 0f
                ? maxBucketVolume * simulator.LastPrice
                : maxBucketVolume;
            for (int i = 1; i <= 2; i++)
            {
                float t = i / 2f;
                // The labels sit just right of the volume rect, at 46% and 92% of its height.
                Vector2 gui = WorldToGui(new Vector3(rect.xMax + 0.12f, rect.yMin + rect.height * 0.92f * t, 0f), scale);
                GUI.color = TerminalTheme.Text;
                GUI.Label(new Rect(gui.x + 4f, gui.y - 9f, 72f, 18f), FormatCompact(maxDisplayedVolume * t) + "$", muted);
                GUI.color = Color.white;
            }
        }

        /// <summary>
        /// Labels the chart's bottom edge with how many seconds ago each point lies. The right end
        /// is always "0.0s".
        /// </summary>
        private void DrawTimeline(float scale)
        {
            if (chart == null || simulator == null || Camera.main == null)
            {
                return;
            }
            if (chart.VisualEndIndex - chart.VisualStartIndex <= 0.001f)
            {
                return;
            }

            const float secondsOnTimelineStep = 2f;
            // Clamped to at least 1 so the division below can never divide by zero.
            float ticksPerSecond = Mathf.Max(1f, chart.VisualTicksPerSecond);
            Rect rect = chart.chartRect;
            float y = rect.yMin;
            Color old = GUI.color;
            GUI.color = TerminalTheme.Muted;
            // With the constant 2, labels fall on steps 0, 2, …, 30, which gives 16 evenly spaced
            // labels between the chart's left edge and OutputX.
            int tickStep = Mathf.Max(1, Mathf.CeilToInt(secondsOnTimelineStep));
            for (int step = 0; step <= 30; step += tickStep)
            {
                float t = step / 30f;
                Vector2 pos = WorldToGui(new Vector3(Mathf.Lerp(rect.xMin, chart.OutputX, t), y, 0f), scale);
                // For example, with a visible index range of 0–3000 at 100 ticks per second, the
                // left label shows 3000 ticks ago, which is "30.0s".
                float visualIndex = Mathf.Lerp(chart.VisualStartIndex, chart.VisualEndIndex, t);
                float ticksAgo = Mathf.Max(0f, chart.VisualEndIndex - visualIndex);
                float secondsAgo = ticksAgo / ticksPerSecond;
                GUI.Label(new Rect(pos.x - 22f, pos.y + 6f, 44f, 18f), FormatSeconds(secondsAgo), muted);
            }
            GUI.color = old;
        }

        /// <summary>
        /// Draws a 12 px square swatch in the given colour, or grey when off, with the caption 20
        /// px to its right. The caption is muted when off.
        /// </summary>
        private void DrawToggleRow(float x, float y, string text, bool enabled, Color color)
        {
            GUI.color = enabled ? color : TerminalTheme.Rgb(62, 67, 70, 1f);
            GUI.Box(new Rect(x, y + 4f, 12f, 12f), GUIContent.none, panelStatic);
            GUI.color = enabled ? TerminalTheme.Text : TerminalTheme.Muted;
            GUI.Label(new Rect(x + 20f, y, 130f, 20f), text, label);
            GUI.color = Color.white;
        }

        private void DrawTableHeader(float x, float y, float width, string title)
        {
            GUI.color = TerminalTheme.Muted;
            GUI.Label(new Rect(x + 8f, y, width - 16f, 16f), title, muted);
            GUI.color = Color.white;
        }

        /// <summary>
        /// The box is 6 px narrower than the slot, which leaves a gap between neighbouring cells.
        /// The text is inset 8 px on both sides.
        /// </summary>
        private void DrawTableCell(float x, float y, float width, string value, Color color)
        {
            GUI.color = TerminalTheme.Rgb(38, 45, 48, 0.92f);
            GUI.Box(new Rect(x, y, width - 6f, 28f), GUIContent.none, panelStatic);
            GUI.color = color;
            GUI.Label(new Rect(x + 8f, y + 2f, width - 16f, 22f), value, label);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws a dark backing box with the text inset 6 px on each side.
        /// </summary>
        private void DrawTag(Rect rect, string text, Color color)
        {
            GUI.color = TerminalTheme.Rgb(10, 13, 15, 0.86f);
            GUI.Box(rect, GUIContent.none, panelStatic);
            GUI.color = color;
            GUI.Label(new Rect(rect.x + 6f, rect.y, rect.width - 12f, rect.height), text, label);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws a situation badge with an animated icon block and its formatted name. Pulse and
        /// breathe come from the looked-up visual.
        /// </summary>
        private void DrawSituationTag(Rect rect, string text, Color textColor)
        {
            SituationVisual visual = GetSituationVisual(text);
            // Pulse swings from 0 to 1 at 5.2 radians per second of unscaled time, so it keeps
            // animating while time is paused. Breathe uses 2.3. When a flag is off, that term
            // stays 0.
            float pulse = visual.Pulse ? 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5.2f) : 0f;
            float breathe = visual.Breathe ? 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.3f) : 0f;
            // The stronger of the two drives the alphas. Breathe is capped at 0.65, so the icon
            // background ranges 0.14–0.30 and the bar 0.34–0.62.
            float emphasis = Mathf.Max(pulse, breathe * 0.65f);
            float iconScale = 1f + pulse * 0.12f;
            Color iconColor = Color.Lerp(visual.Color, Color.white, pulse * 0.18f);
            Color iconBackground = new Color(visual.Color.r, visual.Color.g, visual.Color.b, 0.14f + emphasis * 0.16f);
            Color bar = new Color(visual.Color.r, visual.Color.g, visual.Color.b, 0.34f + emphasis * 0.28f);
            GUI.color = TerminalTheme.Rgb(10, 13, 15, 0.88f);
            GUI.Box(rect, GUIContent.none, panelStatic);

            Rect iconRect = new Rect(rect.x + 6f, rect.y + 3f, 30f, rect.height - 6f);
            GUI.color = iconBackground;
            GUI.Box(iconRect, GUIContent.none, panelStatic);
            GUI.color = bar;
            GUI.Box(new Rect(iconRect.x, iconRect.y, 2f, iconRect.height), GUIContent.none, panelStatic);
            // The label rect is 6 px wider than the icon block on each side, so the glyph is not
            // cut off. At full pulse, iconScale 1.12 adds 1.2 px of height and moves it up 0.6 px.
            Rect drawnIconRect = new Rect(
                iconRect.x - 6f,
                iconRect.y - (iconScale - 1f) * 5f - 2f,
                iconRect.width + 12f,
                iconRect.height + (iconScale - 1f) * 10f + 4f);
            GUI.color = iconColor;
            GUI.Label(drawnIconRect, visual.Icon, situationIconStyle);

            GUI.color = textColor;
            // The name starts at 42 px, past the 6 px margin and the 30 px icon block.
            GUI.Label(new Rect(rect.x + 42f, rect.y, rect.width - 46f, rect.height), FormatSituationName(text), situationTextStyle);
            GUI.color = Color.white;
        }

        /// <summary>
        /// The tag's right edge sits at rightX and it grows leftwards. Its width is the measured
        /// text plus 14. For example, text 50 px wide gives a 64 px tag starting at rightX - 64.
        /// </summary>
        private void DrawTagLeftAligned(float rightX, float y, string text, Color color)
        {
            float width = Mathf.Ceil(label.CalcSize(new GUIContent(text)).x) + 14f;
            DrawTag(new Rect(rightX - width, y, width, 22f), text, color);
        }

        /// <summary>
        /// Returns the size of the book level whose price is closest to the given price, searching
        /// bids before asks. An empty book gives 0.
        /// </summary>
        private float GetNearestBookVolume(float price)
        {
            float bestDistance = float.MaxValue;
            float bestSize = 0f;
            FindNearestBookVolume(simulator.Bids, price, ref bestDistance, ref bestSize);
            FindNearestBookVolume(simulator.Asks, price, ref bestDistance, ref bestSize);
            return bestSize;
        }

        /// <summary>
        /// Skips levels with a non-positive price or size. Because the test is a strict less-than,
        /// a tie keeps the earlier level, so a bid wins over an equally distant ask.
        /// </summary>
        private static void FindNearestBookVolume(BookLevel[] levels, float price, ref float bestDistance, ref float bestSize)
        {
            if (levels == null)
            {
                return;
            }
            for (int i = 0; i < levels.Length; i++)
            {
                if (levels[i].Price <= 0f || levels[i].Size <= 0f)
                {
                    continue;
                }
                float distance = Mathf.Abs(levels[i].Price - price);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestSize = levels[i].Size;
                }
            }
        }

        /// <summary>
        /// The title takes a fixed 52 px slot with a colon appended, and the value starts at 58 px.
        /// Titles longer than that are clipped by the muted style.
        /// </summary>
        private void DrawLabeledTableCell(float x, float y, float width, string title, string value, Color valueColor)
        {
            GUI.color = TerminalTheme.Rgb(38, 45, 48, 0.92f);
            GUI.Box(new Rect(x, y, width - 6f, 28f), GUIContent.none, panelStatic);
            GUI.color = TerminalTheme.Muted;
            GUI.Label(new Rect(x + 8f, y + 2f, 52f, 22f), title + ":", muted);
            GUI.color = valueColor;
            GUI.Label(new Rect(x + 58f, y + 2f, width - 70f, 22f), value, label);
            GUI.color = Color.white;
        }

        /// <summary>
        /// The screen origin is bottom-left and the GUI origin is top-left, so y is flipped before
        /// dividing by the GUI scale. For example, screen y 1000 on a 1080-high screen at scale 2
        /// gives GUI y 40.
        /// </summary>
        private static Vector2 WorldToGui(Vector3 world, float scale)
        {
            Vector3 screen = Camera.main.WorldToScreenPoint(world);
            return new Vector2(screen.x / scale, (Screen.height - screen.y) / scale);
        }

        private static float GetGuiScale()
        {
            return TerminalUiScale.Current;
        }

        /// <summary>
        /// Height of one field: the caption line, the input and an 8 px gap. labelHeight and
        /// controlHeight are set by EnsureStyles, so this is valid only after it has run.
        /// </summary>
        private float SignalFieldRowHeight()
        {
            return labelHeight + controlHeight + 8f;
        }

        private string DrawTextField(Rect rect, string value, int maxLength)
        {
            // Enforces a minimum height so the text input is never shorter than the style's line
            // height allows. The password field does the same.
            rect.height = Mathf.Max(rect.height, controlHeight);
            return TerminalTextInput.TextField(rect, value, maxLength, searchField);
        }

        private string DrawPasswordField(Rect rect, string value, int maxLength)
        {
            rect.height = Mathf.Max(rect.height, controlHeight);
            return TerminalTextInput.PasswordField(rect, value, '*', maxLength, searchField);
        }

        /// <summary>
        /// Builds all styles once. The label field being non-null marks them as built. GUI.skin is
        /// used, so the first call must come from inside OnGUI.
        /// </summary>
        private void EnsureStyles()
        {
            if (label != null)
            {
                return;
            }
            label = new GUIStyle(GUI.skin.label) { normal = { textColor = TerminalTheme.Text }, fontSize = 12, clipping = TextClipping.Clip };
            // Derived styles copy their parent and then override fields, so changes to label also
            // reach muted, header and the situation styles.
            muted = new GUIStyle(label) { normal = { textColor = TerminalTheme.Muted }, fontSize = 11 };
            header = new GUIStyle(label) { normal = { textColor = TerminalTheme.Text }, fontSize = 12, fontStyle = FontStyle.Bold };
            topBarCaption = new GUIStyle(label)
            {
                fontSize = 10,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(),
                margin = new RectOffset(),
                normal = { textColor = TerminalTheme.Rgb(157, 175, 183, 1f) },
                wordWrap = false
            };
            topBarHeading = new GUIStyle(topBarCaption)
            {
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                normal = { textColor = Color.white }
            };
            topBarValue = new GUIStyle(topBarHeading)
            {
                fontSize = 13
            };
            situationIconStyle = new GUIStyle(label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                clipping = TextClipping.Overflow
            };
            situationTextStyle = new GUIStyle(header)
            {
                fontSize = 6,
                clipping = TextClipping.Overflow
            };
            panel = new GUIStyle(GUI.skin.box) { normal = { background = Solid(TerminalTheme.Panel), textColor = TerminalTheme.Text }, hover = { background = Solid(TerminalTheme.Rgb(29, 36, 39, 1f)), textColor = Color.white }, active = { background = Solid(TerminalTheme.Rgb(39, 49, 53, 1f)), textColor = Color.white }, focused = { background = Solid(TerminalTheme.Rgb(29, 36, 39, 1f)), textColor = Color.white }, padding = new RectOffset(8, 8, 0, 0), alignment = TextAnchor.MiddleCenter, fontSize = 12, clipping = TextClipping.Clip };
            darkPanel = new GUIStyle(panel) { normal = { background = Solid(TerminalTheme.PanelDark), textColor = TerminalTheme.Text }, hover = { background = Solid(TerminalTheme.Rgb(18, 23, 25, 1f)), textColor = Color.white }, active = { background = Solid(TerminalTheme.Rgb(26, 32, 35, 1f)), textColor = Color.white }, focused = { background = Solid(TerminalTheme.Rgb(18, 23, 25, 1f)), textColor = Color.white } };
            // The static variants copy the normal background and text colour into hover, active
            // and focused, so boxes drawn with them do not react to the mouse.
            panelStatic = new GUIStyle(panel) {
                hover = { background = panel.normal.background, textColor = panel.normal.textColor },
                active = { background = panel.normal.background, textColor = panel.normal.textColor },
                focused = { background = panel.normal.background, textColor = panel.normal.textColor }
            };
            darkPanelStatic = new GUIStyle(darkPanel) {
                hover = { background = darkPanel.normal.background, textColor = darkPanel.normal.textColor },
                active = { background = darkPanel.normal.background, textColor = darkPanel.normal.textColor },
                focused = { background = darkPanel.normal.background, textColor = darkPanel.normal.textColor }
            };
            tabActive = new GUIStyle(GUI.skin.button) { normal = { background = Solid(TerminalTheme.Rgb(58, 78, 80, 1f)), textColor = Color.white }, hover = { background = Solid(TerminalTheme.Rgb(70, 92, 94, 1f)), textColor = Color.white }, active = { background = Solid(TerminalTheme.Rgb(84, 108, 110, 1f)), textColor = Color.white }, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 0, 0), fontSize = 12, fontStyle = FontStyle.Bold, clipping = TextClipping.Clip, fixedHeight = 0f };
            tabInactive = new GUIStyle(tabActive) { normal = { background = Solid(TerminalTheme.Rgb(24, 29, 32, 1f)), textColor = Color.white }, hover = { background = Solid(TerminalTheme.Rgb(34, 40, 43, 1f)), textColor = Color.white }, active = { background = Solid(TerminalTheme.Rgb(42, 50, 54, 1f)), textColor = Color.white }, fontStyle = FontStyle.Normal };
            tabCoin = new GUIStyle(tabActive) { normal = { background = Solid(TerminalTheme.Rgb(36, 47, 50, 1f)), textColor = Color.white }, hover = { background = Solid(TerminalTheme.Rgb(48, 62, 66, 1f)), textColor = Color.white }, active = { background = Solid(TerminalTheme.Rgb(60, 76, 80, 1f)), textColor = Color.white }, fontStyle = FontStyle.Bold };
            tabTradeUniverse = new GUIStyle(tabActive) { normal = { background = Solid(TerminalTheme.Rgb(0, 92, 112, 1f)), textColor = Color.white }, hover = { background = Solid(TerminalTheme.Rgb(0, 126, 152, 1f)), textColor = Color.white }, active = { background = Solid(TerminalTheme.Rgb(0, 160, 190, 1f)), textColor = Color.white }, fontStyle = FontStyle.Bold };
            tabWatchUniverse = new GUIStyle(tabActive) { normal = { background = Solid(TerminalTheme.Rgb(0, 58, 64, 1f)), textColor = Color.white }, hover = { background = Solid(TerminalTheme.Rgb(0, 82, 90, 1f)), textColor = Color.white }, active = { background = Solid(TerminalTheme.Rgb(0, 112, 122, 1f)), textColor = Color.white }, fontStyle = FontStyle.Bold };
            tabEmpty = new GUIStyle(tabActive) { normal = { background = Solid(TerminalTheme.Rgb(11, 15, 17, 1f)), textColor = TerminalTheme.Rgb(92, 102, 108, 0.82f) }, hover = { background = Solid(TerminalTheme.Rgb(22, 28, 31, 1f)), textColor = TerminalTheme.Rgb(154, 166, 172, 1f) }, active = { background = Solid(TerminalTheme.Rgb(30, 38, 42, 1f)), textColor = Color.white }, fontStyle = FontStyle.Normal };
            searchField = new GUIStyle(GUI.skin.textField) { normal = { background = Solid(TerminalTheme.Rgb(12, 16, 18, 1f)), textColor = Color.white }, focused = { background = Solid(TerminalTheme.Rgb(18, 25, 28, 1f)), textColor = Color.white }, hover = { background = Solid(TerminalTheme.Rgb(18, 25, 28, 1f)), textColor = Color.white }, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(10, 8, 0, 0), fontSize = 12, fontStyle = FontStyle.Bold, clipping = TextClipping.Clip, fixedHeight = 0f };
            alertField = new GUIStyle(searchField) { normal = { background = Solid(TerminalTheme.Rgb(72, 18, 24, 1f)), textColor = Color.white }, focused = { background = Solid(TerminalTheme.Rgb(96, 24, 32, 1f)), textColor = Color.white }, hover = { background = Solid(TerminalTheme.Rgb(96, 24, 32, 1f)), textColor = Color.white } };
            textAreaField = new GUIStyle(searchField)
            {
                alignment = TextAnchor.UpperLeft,
                padding = new RectOffset(10, 8, 2, 2),
                wordWrap = true,
                fontStyle = FontStyle.Normal
            };
            buyButton = new GUIStyle(GUI.skin.button) { normal = { background = Solid(TerminalTheme.Green), textColor = Color.white }, hover = { background = Solid(TerminalTheme.Rgb(76, 224, 154, 1f)), textColor = Color.white }, active = { background = Solid(TerminalTheme.Rgb(45, 184, 119, 1f)), textColor = Color.white }, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 0, 0), fontSize = 13, fontStyle = FontStyle.Bold, clipping = TextClipping.Clip, fixedHeight = 0f };
            sellButton = new GUIStyle(buyButton) { normal = { background = Solid(TerminalTheme.Red), textColor = Color.white }, hover = { background = Solid(TerminalTheme.Rgb(248, 99, 120, 1f)), textColor = Color.white }, active = { background = Solid(TerminalTheme.Rgb(196, 55, 76, 1f)), textColor = Color.white } };
            // The heights are derived from font line heights. For example, with a line height of
            // 15, labelHeight is 19 and controlHeight is 23. compactControlHeight never drops
            // below 28.
            labelHeight = Mathf.Ceil(Mathf.Max(label.lineHeight, muted.lineHeight)) + 4f;
            controlHeight = Mathf.Ceil(Mathf.Max(searchField.lineHeight, header.lineHeight)) + 8f;
            compactControlHeight = Mathf.Max(28f, controlHeight);
        }

        /// <summary>
        /// Each call creates a new 1×1 texture of one colour to use as a style background.
        /// HideAndDontSave keeps it out of the hierarchy and out of scene unloads. Since
        /// EnsureStyles builds once, the number created stays bounded.
        /// </summary>
        private static Texture2D Solid(Color color)
        {
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Precision falls as the magnitude rises, judged on the absolute value so negatives match
        /// positives. For example, 1234.56 gives "1234.6", 12.345 gives "12.35" and 0.0123 gives
        /// "0.01230".
        /// </summary>
        private static string FormatPrice(float price)
        {
            float abs = Mathf.Abs(price);
            if (abs >= 1000f)
            {
                return price.ToString("0.0");
            }
            if (abs >= 10f)
            {
                return price.ToString("0.00");
            }
            if (abs >= 1f)
            {
                return price.ToString("0.000");
            }
            return price.ToString("0.00000");
        }

        /// <summary>
        /// Zero or negative prices mean there is no price, shown as "-".
        /// </summary>
        private static string FormatTradePrice(float price)
        {
            return price > 0f ? FormatPrice(price) : "-";
        }

        /// <summary>
        /// Values below 1 keep one decimal (0.5 gives "0.5%"), while others are rounded whole (5.4
        /// gives "5%").
        /// </summary>
        private static string FormatPercentPreset(float value)
        {
            return value < 1f
                ? value.ToString("0.0") + "%"
                : value.ToString("0") + "%";
        }

        /// <summary>
        /// Uses the same comma-tolerant parsing as the validators, but with no range check. Null,
        /// blank or unparsable text returns the fallback.
        /// </summary>
        private static float ParsePercentOrDefault(string text, float fallback)
        {
            return float.TryParse((text ?? string.Empty).Trim().Replace(',', '.'),
                       NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                ? value
                : fallback;
        }

        /// <summary>
        /// Scales by the largest matching suffix, tested on the absolute value, with up to two
        /// decimals. For example, 1500000 gives "1.5M", -2500 gives "-2.5k" and 999 gives "999".
        /// </summary>
        private static string FormatCompact(float value)
        {
            float abs = Mathf.Abs(value);
            if (abs >= 1000000000f)
            {
                return (value / 1000000000f).ToString("0.##") + "B";
            }
            if (abs >= 1000000f)
            {
                return (value / 1000000f).ToString("0.##") + "M";
            }
            if (abs >= 1000f)
            {
                return (value / 1000f).ToString("0.##") + "k";
            }
            return value.ToString("0.##");
        }

        /// <summary>
        /// NaN or infinity means the fee is not known. Other values keep up to four decimals, so
        /// 0.00012345 gives "0.0001".
        /// </summary>
        internal static string FormatKnownFee(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value)
                ? value.ToString("0.####", CultureInfo.InvariantCulture)
                : "Unknown";
        }

        /// <summary>
        /// Always shows a sign and two decimals. Zero falls in the first section, so it prints
        /// "+0.00$".
        /// </summary>
        private static string FormatSignedMoney(float value)
        {
            return value.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + "$";
        }

        /// <summary>
        /// From 100 seconds up, values are whole ("125s"). Below that, one decimal is kept
        /// ("12.3s").
        /// </summary>
        private static string FormatSeconds(float seconds)
        {
            if (seconds >= 100f)
            {
                return seconds.ToString("0") + "s";
            }
            return seconds.ToString("0.0") + "s";
        }
    }
}
