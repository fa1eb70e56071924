/*
 * Draws two parts of the IMGUI overlay: a home notes panel with chart-limit, policy and activity
 * metrics, and a trade history window with archive controls. Each repaint, the history window
 * draws its filter controls first. It then builds the filtered record list from
 * StatsHistorySource, totals its profit, and draws only the rows visible in the scroll view.
 * Archiving copies the live history to UserDataStore, clears it and drops the cached stats fields.
 * Loading an archive sets viewedArchiveRecords, resets the filters and caches, and leaves the live
 * history alone. A separate pair of methods builds the close-date performance list, sorted by
 * ClosedAt, from the same source using the performance period toolbar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Draws the notes text and three metric rows spaced 42 px apart, starting 96 px below the
        /// panel top.
        /// </summary>
        void DrawHomeInfoPanel(float x, float y, float w, float h)
        {
            GUI.Box(new Rect(x, y, w, h), GUIContent.none, panelStatic);
            GUI.Label(new Rect(x + 12f, y + 10f, w - 24f, 22f), "NOTES", header);
            GUI.color = TerminalTheme.Muted;
            GUI.Label(new Rect(x + 12f, y + 42f, w - 24f, 42f), "Esc closes the active chart. Shift+Space toggles Hold Chart. Empty slots open active candidates.", muted);
            GUI.color = Color.white;
            float py = y + 96f;
            DrawHomeMetric(x + 12f, py, w - 24f, "CHART LIMIT", maxOpenCharts.ToString(CultureInfo.InvariantCulture), TerminalTheme.Text);
            py += 42f;
            // The index is clamped, so an out-of-range chartLimitPolicy shows the nearest label
            // instead of throwing.
            DrawHomeMetric(x + 12f, py, w - 24f, "POLICY",
                chartLimitPolicyLabels[Mathf.Clamp(chartLimitPolicy, 0, chartLimitPolicyLabels.Length - 1)], TerminalTheme.Text);
            py += 42f;
            // Falls back to FindLegacySignalDetector when no detector is assigned; if neither
            // exists the metric shows "-". An activity of 12.345 shows as "12.3/h".
            SignalDetector signal = signalDetector != null ? signalDetector : FindLegacySignalDetector();
            DrawHomeMetric(x + 12f, py, w - 24f, "ACTIVITY",
                signal != null ? signal.MarketActivityPerHour.ToString("0.0", CultureInfo.InvariantCulture) + "/h" : "-",
                TerminalTheme.Blue);
        }

        /// <summary>
        /// The title column is min(88, 45% of w) wide and the value starts at min(96, 48% of w).
        /// For w = 300 the title gets 88 px and the value gets 196 px starting at 96.
        /// </summary>
        void DrawHomeMetric(float x, float y, float w, string title, string value, Color valueColor)
        {
            GUI.color = TerminalTheme.Rgb(10, 14, 16, 0.92f);
            GUI.Box(new Rect(x, y, w, 34f), GUIContent.none, darkPanelStatic);
            GUI.color = TerminalTheme.Muted;
            GUI.Label(new Rect(x + 9f, y + 8f, Mathf.Min(88f, w * 0.45f), 18f), title, muted);
            GUI.color = valueColor;
            GUI.Label(new Rect(x + Mathf.Min(96f, w * 0.48f), y + 7f, w - Mathf.Min(104f, w * 0.5f), 20f), value, header);
            // GUI.color is global IMGUI state, so it is reset here; otherwise the value colour
            // would tint whatever is drawn next.
            GUI.color = Color.white;
        }

        /// <summary>
        /// Does nothing unless the window is toggled on and a trade simulator exists. Filters are
        /// drawn before the list is built, so edits made in this repaint already affect the rows
        /// and totals shown.
        /// </summary>
        void DrawTradeHistoryWindow(float width, float height) 
        {
            if (!showTradeHistory || trade == null)
            {
                return;
            }
            float x = 12f;
            float y = 92f;
            // The window is capped at 1450 × 520 and shrinks with the screen, leaving 230 px at
            // the right and 190 px vertically.
            float w = Mathf.Min(1450f, width - 230f);
            float h = Mathf.Min(520f, height - 190f);
            GUI.Box(new Rect(x, y, w, h), GUIContent.none, darkPanelStatic);
            GUI.Label(new Rect(x + 12f, y + 8f, 220f, 22f), "TRADES HISTORY", header);
            DrawTradeArchiveActions(x + w - 312f, y + 8f, 232f);
            if (GUI.Button(new Rect(x + w - 72f, y + 8f, 54f, 24f), "CLOSE", tabInactive))
            {
                // Only clears the flag; the rest of the window still draws in this repaint and
                // disappears on the next.
                showTradeHistory = false;
            }
            DrawCoinTradesControls(x + w - 12f, y + 40f);
            float filterY = y + 90f;
            DrawTradeHistoryFilters(x + 12f, filterY, w - 24f);
            List<TradeStateSimulator.TradeRecord> filteredHistory = BuildFilteredTradeHistory();
            float totalPnl = CalculateTradeHistoryTotalPnl(filteredHistory);
            // The summary box is drawn inside the filter panel area, offset from filterY. Its
            // total count comes from CurrentModeHistoryCount, so the date and text filters never
            // reduce the second number.
            DrawTradeHistoryFilterSummary(
                x + 12f,
                filterY,
                w - 24f,
                trade.balanceUsd,
                filteredHistory.Count,
                CurrentModeHistoryCount(),
                totalPnl);
            // With coinTradesEnabled the rows come from coinTradeRows, which PrepareCoinTradeRows
            // builds from the filtered list; otherwise each filtered record is one row.
            PrepareCoinTradeRows(filteredHistory);
            int rowCount = coinTradesEnabled ? coinTradeRows.Count : filteredHistory.Count;
            filterY += 104f;
            DrawHistoryHeader(x + 12f, filterY, w - 24f);
            filterY += 26f;
            Rect scrollArea = new Rect(x + 12f, filterY, w - 24f, Mathf.Max(36f, y + h - 12f - filterY));
            // The content is at least 1220 px wide, so a narrower window scrolls horizontally. The
            // height is 24 px per row but never less than the visible area.
            Rect viewport = new Rect(0f, 0f, Mathf.Max(1220f, w - 44f), Mathf.Max(scrollArea.height, rowCount * 24f));
            historyScroll = GUI.BeginScrollView(scrollArea, historyScroll, viewport);
            // Only rows near the viewport are drawn. With scroll y = 240 and a 300 px area, the
            // first row is floor(10) - 1 = 9 and the last is min(rowCount, 9 + ceil(12.5) + 3) =
            // 25, so rows 9 to 24 are drawn. The extra rows cover partly visible edges.
            int firstVisibleRow = Mathf.Max(0, Mathf.FloorToInt(historyScroll.y / 24f) - 1);
            int lastVisibleRow = Mathf.Min(rowCount, firstVisibleRow + Mathf.CeilToInt(scrollArea.height / 24f) + 3);
            for (int i = firstVisibleRow; i < lastVisibleRow; i++)
            {
                if (coinTradesEnabled)
                {
                    DrawCoinTradeRow(0f, i * 24f, viewport.width, i);
                }
                else
                {
                    DrawHistoryRow(0f, i * 24f, viewport.width, filteredHistory[i]);
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Lays out two rows of controls in a 94 px panel. Row one holds the From checkbox and
        /// date, the period toolbar, the To checkbox and date, and the "By close" switch. Row two
        /// holds the two free-text filters.
        /// </summary>
        void DrawTradeHistoryFilters(float x, float y, float width)
        {
            // Fills blank date fields before they are drawn, so the text boxes never start empty.
            EnsureHistoryFilterDefaults();
            GUI.color = TerminalTheme.Rgb(26, 31, 38, 0.92f);
            GUI.Box(new Rect(x, y, width, 94f), GUIContent.none, panelStatic);
            GUI.color = Color.white;

            float row1 = y + 7f;
            DrawCheckbox(new Rect(x + 8f, row1 + 5f, 18f, 18f), ref historyFromEnabled);
            GUI.Label(new Rect(x + 30f, row1 + 6f, 28f, 18f), "From", muted);
            // The 10-character limit is exactly the length of the dd.MM.yyyy format that the
            // presets write.
            historyFromText = DrawTextField(new Rect(x + 62f, row1, 92f, 24f), historyFromText, 10);

            float periodX = x + 164f;
            // The toolbar takes the width left after the fixed controls (width - 570), clamped to
            // 210–270. A width of 800 gives 230, which puts the To controls at periodX + 242.
            float periodWidth = Mathf.Clamp(width - 570f, 210f, 270f);
            int newPeriod = GUI.Toolbar(new Rect(periodX, row1, periodWidth, 24f), Mathf.Clamp(historyPeriodIndex, 0, historyPeriodLabels.Length - 1), historyPeriodLabels, tabInactive);
            // A preset is applied only when the selection changes, so dates typed by hand
            // afterwards are not overwritten on later repaints.
            if (newPeriod != historyPeriodIndex)
            {
                historyPeriodIndex = newPeriod;
                ApplyHistoryPeriodPreset(historyPeriodIndex);
            }

            float toX = periodX + periodWidth + 12f;
            DrawCheckbox(new Rect(toX, row1 + 5f, 18f, 18f), ref historyToEnabled);
            GUI.Label(new Rect(toX + 22f, row1 + 6f, 18f, 18f), "To", muted);
            historyToText = DrawTextField(new Rect(toX + 44f, row1, 92f, 24f), historyToText, 10);

            float byCloseX = toX + 150f;
            // historyUseCloseDate makes BuildFilteredTradeHistory compare ClosedAt instead of
            // OpenedAt against the date range.
            DrawCheckbox(new Rect(byCloseX, row1 + 5f, 18f, 18f), ref historyUseCloseDate);
            GUI.Label(new Rect(byCloseX + 22f, row1 + 6f, 86f, 18f), "By close", muted);

            float row2 = row1 + 34f;
            GUI.Label(new Rect(x + 10f, row2 + 6f, 46f, 18f), "Filter", muted);
            historyFilterText = DrawTextField(new Rect(x + 60f, row2, Mathf.Min(170f, width * 0.2f), 24f), historyFilterText, 32);

            float filter2X = x + 250f;
            GUI.Label(new Rect(filter2X, row2 + 6f, 48f, 18f), "Filter2", muted);
            historyFilter2Text = DrawTextField(new Rect(filter2X + 54f, row2, Mathf.Min(170f, width * 0.2f), 24f), historyFilter2Text, 32);

            GUI.color = TerminalTheme.Muted;
            GUI.color = Color.white;
        }

        /// <summary>
        /// Gives the denominator of the "Shown N/M" summary. In archive view it is every archived
        /// record. Otherwise it counts source records whose IsReal matches historyModeIndex == 1,
        /// or every record when ProfitDaysSelected is true. This mirrors the mode check in
        /// BuildFilteredTradeHistory.
        /// </summary>
        int CurrentModeHistoryCount()
        {
            if (viewedArchiveRecords != null)
            {
                return viewedArchiveRecords.Count;
            }
            if (trade == null)
            {
                return 0;
            }
            int count = 0;
            for (int i = 0; i < StatsHistorySource.Count; i++)
            {
                if (licenseClient?.ProfitDaysSelected == true || StatsHistorySource[i].IsReal == (historyModeIndex == 1))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Plain sum of PnlUsd over the rows already filtered; an empty list gives 0, which the
        /// summary shows as "+0.00$".
        /// </summary>
        float CalculateTradeHistoryTotalPnl(List<TradeStateSimulator.TradeRecord> filteredHistory)
        {
            float total = 0f;
            for (int i = 0; i < filteredHistory.Count; i++)
            {
                total += filteredHistory[i].PnlUsd;
            }
            return total;
        }

        /// <summary>
        /// In archive view, only a return-to-live button and the archive browser button are
        /// offered. The early return keeps ARCHIVE+CLEAR from acting on an archive being viewed.
        /// </summary>
        void DrawTradeArchiveActions(float x, float y, float width)
        {
            if (viewedArchiveRecords != null)
            {
                if (GUI.Button(new Rect(x, y, 128f, 24f), "CURRENT STATS", tabInactive))
                {
                    // Clearing viewedArchiveRecords switches every history method back to live
                    // data. The performance extras, series count and expanded coin trades are
                    // reset with it, so no state built from the archive carries over.
                    viewedArchiveRecords = null;
                    viewedArchiveName = "";
                    performanceExtras = null;
                    extraSeriesCount = -1;
                    expandedCoinTrades.Clear();
                }
                if (GUI.Button(new Rect(x + 136f, y, Mathf.Max(82f, width - 136f), 24f), "ARCHIVES", tabInactive))
                {
                    showTradeArchiveWindow = true;
                }
                return;
            }
            // Disables the archive button when there is nothing to archive. GUI.enabled is
            // restored right after, so the ARCHIVES button and later widgets stay active.
            GUI.enabled = trade != null && StatsHistorySource.Count > 0;
            if (GUI.Button(new Rect(x, y, 128f, 24f), "ARCHIVE+CLEAR", tabInactive))
            {
                // The click only sets ArchiveConfirmBlocksInput; ArchiveAndClearTradeHistory is
                // not called from here.
                ArchiveConfirmBlocksInput = true;
            }
            GUI.enabled = true;
            if (GUI.Button(new Rect(x + 136f, y, Mathf.Max(82f, width - 136f), 24f), "ARCHIVES", tabInactive))
            {
                showTradeArchiveWindow = true;
            }
        }

        /// <summary>
        /// Returns without effect when there is no simulator or no history.
        /// </summary>
        void ArchiveAndClearTradeHistory()
        {
            if (trade == null || StatsHistorySource.Count == 0)
            {
                return;
            }
            // The records are copied into a new list, so clearing the live history afterwards
            // cannot change what was handed to ArchiveTradeRecords.
            List<TradeStateSimulator.TradeRecord> dumped =
                new List<TradeStateSimulator.TradeRecord>(StatsHistorySource);
            string archivePath = UserDataStore.Instance.ArchiveTradeRecords(dumped);
            // An empty or null path is treated as failure: history and caches are left exactly as
            // they were.
            if (!string.IsNullOrEmpty(archivePath))
            {
                // When ProfitDaysSelected is true the source history is not cleared, although the
                // cached state below is still reset.
                if (licenseClient?.ProfitDaysSelected != true)
                {
                    trade.ClearTradeHistory();
                }
                // Resets the processed count and the source frame, and drops the unified, grouped
                // and performance caches, so nothing derived from the archived history is kept.
                processedTradeHistoryCount = 0;
                statsSourceFrame = -1;
                unifiedStatsHistory = null;
                historyGroupedRows = null;
                performanceExtras = null;
                extraSeriesCount = -1;
                expandedCoinTrades.Clear();
                symbolSearchStatus = "TRADE HISTORY ARCHIVED " + Path.GetFileName(archivePath);
            }
        }

        /// <summary>
        /// A modal-looking browser. It dims the whole screen with a 72% dark overlay, then centres
        /// a window of at most 1120 × 560 that stays at least 28 px from the left and 44 px from
        /// the top.
        /// </summary>
        void DrawTradeArchiveWindow(float width, float height)
        {
            if (!showTradeArchiveWindow)
            {
                return;
            }
            float wndW = Mathf.Min(1120f, width - 80f);
            float wndH = Mathf.Min(560f, height - 90f);
            float x = Mathf.Max(28f, width * 0.5f - wndW * 0.5f);
            float y = Mathf.Max(44f, height * 0.5f - wndH * 0.5f);
            GUI.color = TerminalTheme.Rgb(4, 7, 9, 0.72f);
            GUI.DrawTexture(new Rect(0f, 0f, width, height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Box(new Rect(x, y, wndW, wndH), GUIContent.none, darkPanelStatic);
            GUI.Label(new Rect(x + 14f, y + 10f, 260f, 22f), "TRADE HISTORY ARCHIVES", header);
            if (GUI.Button(new Rect(x + wndW - 74f, y + 10f, 56f, 24f), "CLOSE", tabInactive))
            {
                showTradeArchiveWindow = false;
            }

            // The archive list is requested from UserDataStore on every draw of this window.
            List<UserDataStore.TradeArchiveSummary> archives =
                UserDataStore.Instance.ListTradeArchives();
            float rowY = y + 48f;
            GUI.color = TerminalTheme.Rgb(42, 48, 54, 0.95f);
            GUI.Box(new Rect(x + 14f, rowY, wndW - 28f, 24f), GUIContent.none, panelStatic);
            GUI.color = TerminalTheme.Text;
            DrawHistoryCell(x + 14f, rowY + 1f, 156f, "Dump", header);
            DrawHistoryCell(x + 170f, rowY + 1f, 170f, "Period", header);
            DrawHistoryCell(x + 340f, rowY + 1f, 86f, "Net", header);
            DrawHistoryCell(x + 426f, rowY + 1f, 76f, "Net %", header);
            DrawHistoryCell(x + 502f, rowY + 1f, 66f, "WR", header);
            DrawHistoryCell(x + 568f, rowY + 1f, 62f, "PF", header);
            DrawHistoryCell(x + 630f, rowY + 1f, 72f, "Trades", header);
            DrawHistoryCell(x + 702f, rowY + 1f, 92f, "Discipline", header);
            DrawHistoryCell(x + 794f, rowY + 1f, 70f, "Mode", header);
            DrawHistoryCell(x + 864f, rowY + 1f, 220f, "Actions", header);
            GUI.color = Color.white;

            Rect scrollArea = new Rect(x + 14f, rowY + 28f, wndW - 28f, Mathf.Max(60f, wndH - 92f));
            // Rows are 26 px high. The viewport is 18 px narrower than the scroll area and at
            // least as tall, so a short list does not scroll.
            Rect viewport = new Rect(0f, 0f, scrollArea.width - 18f, Mathf.Max(scrollArea.height, archives.Count * 26f));
            tradeArchiveScroll = GUI.BeginScrollView(scrollArea, tradeArchiveScroll, viewport);
            if (archives.Count == 0)
            {
                GUI.color = TerminalTheme.Muted;
                GUI.Label(new Rect(10f, 10f, viewport.width - 20f, 22f), "No saved trade history dumps yet.", muted);
                GUI.color = Color.white;
            }
            else
            {
                for (int i = 0; i < archives.Count; i++)
                {
                    DrawTradeArchiveRow(0f, i * 26f, viewport.width, archives[i]);
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Opens an archive for viewing. When no simulator exists the call is ignored. When the
        /// loaded list is empty, only a status message is set and the current view stays as it was.
        /// </summary>
        void LoadTradeArchive(string path)
        {
            if (trade == null)
            {
                return;
            }
            List<TradeStateSimulator.TradeRecord> loaded =
                UserDataStore.Instance.LoadTradeArchive(path);
            if (loaded.Count == 0)
            {
                symbolSearchStatus = "Archive is empty or unreadable; current history preserved.";
                return;
            }
            // From here on the history methods run in archive mode. The mode filter is skipped and
            // CurrentModeHistoryCount reports the archive size.
            viewedArchiveRecords = loaded;
            viewedArchiveName = Path.GetFileNameWithoutExtension(path);
            // Resets the period presets, date bounds, text filters and scroll so the whole archive
            // is visible on opening. The From/To text itself is kept, but is ignored while both
            // checkboxes are off.
            historyPeriodIndex = performancePeriodIndex = 0;
            historyFromEnabled = historyToEnabled = false;
            historyFilterText = historyFilter2Text = string.Empty;
            historyScroll = Vector2.zero;
            performanceExtras = null;
            extraSeriesCount = -1;
            expandedCoinTrades.Clear();
            showTradeArchiveWindow = false;
            symbolSearchStatus = "ARCHIVE VIEW | " + loaded.Count + " trades | current history preserved";
        }

        /// <summary>
        /// Shows text such as "Shown 12/40   Total +35.50$". The format puts "+" on zero and
        /// positive totals, which are drawn green, and "-" on negative totals, which are drawn red.
        /// </summary>
        void DrawTradeHistoryFilterSummary(float x, float y, float width, float balanceUsd, int shownCount, int totalCount, float totalPnl)
        {
            float summaryY = y + 41f;
            string filtered = "Shown " + shownCount.ToString(CultureInfo.InvariantCulture) + "/" +
                              totalCount.ToString(CultureInfo.InvariantCulture) + "   Total " +
                              totalPnl.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + "$";

            float summaryX = x + 490f;
            float summaryW = x + width - summaryX - 10f;
            // When fewer than 210 px remain right of x + 490, the box moves down to y + 70 and
            // left. For width 600: summaryW would be 100, so summaryX becomes x + max(280, 240) =
            // x + 280, giving a width of 310.
            if (summaryW < 210f)
            {
                summaryX = x + Mathf.Max(280f, width - 360f);
                summaryW = Mathf.Max(0f, x + width - summaryX - 10f);
                summaryY = y + 70f;
            }

            GUI.color = TerminalTheme.Rgb(8, 11, 14, 0.82f);
            GUI.Box(new Rect(summaryX, summaryY, summaryW, 24f), GUIContent.none, panelStatic);
            GUI.color = totalPnl >= 0f ? TerminalTheme.Green : TerminalTheme.Red;
            GUI.Label(new Rect(summaryX + 8f, summaryY + 2f, summaryW - 16f, 20f), filtered, header);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Only blank text is replaced, with one month ago for From and today for To. The enable
        /// checkboxes are left alone, so these defaults do not filter until a bound is switched on.
        /// </summary>
        void EnsureHistoryFilterDefaults()
        {
            if (string.IsNullOrWhiteSpace(historyFromText))
            {
                historyFromText = DateTime.Today.AddMonths(-1).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            }
            if (string.IsNullOrWhiteSpace(historyToText))
            {
                historyToText = DateTime.Today.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Index 0 turns both bounds off and keeps the texts. Other indexes turn both on and write
        /// dd.MM.yyyy texts. Index 2 uses yesterday for both bounds, 3 uses the last 7 days through
        /// today, and 4 uses the last month through today. Index 1, and any index above 4, gives
        /// today for both bounds.
        /// </summary>
        void ApplyHistoryPeriodPreset(int index)
        {
            DateTime today = DateTime.Today;
            if (index <= 0)
            {
                historyFromEnabled = false;
                historyToEnabled = false;
                return;
            }

            historyFromEnabled = true;
            historyToEnabled = true;

            DateTime from = today;
            DateTime to = today;
            if (index == 2)
            {
                from = today.AddDays(-1.0);
                to = from;
            }
            else if (index == 3)
            {
                from = today.AddDays(-7.0);
            }
            else if (index == 4)
            {
                from = today.AddMonths(-1);
            }

            historyFromText = from.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            historyToText = to.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds rows in the reverse of source order. A record must pass the mode check (live data
        /// only), the date bounds, both text filters and, when statsFilters is true, the exchange,
        /// account, symbol and result filters.
        /// </summary>
        List<TradeStateSimulator.TradeRecord> BuildFilteredTradeHistory(bool statsFilters = false)
        {
            List<TradeStateSimulator.TradeRecord> result =
                new List<TradeStateSimulator.TradeRecord>(trade != null ? StatsHistorySource.Count : 0);
            if (trade == null)
            {
                return result;
            }

            DateTime fromDate = DateTime.MinValue;
            DateTime toDate = DateTime.MaxValue;
            // A bound whose text does not parse is silently ignored rather than matching nothing.
            bool hasFrom = historyFromEnabled && TryParseHistoryDate(historyFromText, out fromDate);
            bool hasTo = historyToEnabled && TryParseHistoryDate(historyToText, out toDate);
            // The To day is made exclusive at the next midnight, so trades at any time on the
            // chosen day are kept. With To set to day D, the limit is 00:00 of D + 1.
            DateTime toExclusive = hasTo ? toDate.Date.AddDays(1.0) : DateTime.MaxValue;
            string filter = NormalizeFilter(historyFilterText);
            string filter2 = NormalizeFilter(historyFilter2Text);
            for (int i = StatsHistorySource.Count - 1; i >= 0; i--)
            {
                TradeStateSimulator.TradeRecord record = StatsHistorySource[i];
                if (viewedArchiveRecords == null)
                {
                    // In live view, records of the other mode (IsReal versus historyModeIndex ==
                    // 1) are skipped unless ProfitDaysSelected is true.
                    if (licenseClient?.ProfitDaysSelected != true && record.IsReal != (historyModeIndex == 1)) continue;
                }
                DateTime compareDate = HistoryLocalTime(historyUseCloseDate ? record.ClosedAt : record.OpenedAt);
                // The From bound uses .Date, so any time part of a parsed From text is dropped and
                // the whole day is included.
                if (hasFrom && compareDate < fromDate.Date) continue;
                if (hasTo && compareDate >= toExclusive) continue;
                if (!MatchesHistoryFilter(record, filter)) continue;
                if (!MatchesHistoryFilter(record, filter2)) continue;
                if (statsFilters)
                {
                    // The "All exchanges" and "All accounts" entries disable their filters. The
                    // exchange is matched ignoring case, while the account must match exactly.
                    if (!string.IsNullOrEmpty(statsHistoryExchange) && statsHistoryExchange != "All exchanges" &&
                        !string.Equals(HistoryExchange(record), statsHistoryExchange, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.IsNullOrEmpty(statsHistoryAccount) && statsHistoryAccount != "All accounts" &&
                        !string.Equals(StatsHistoryAccount(record), statsHistoryAccount, StringComparison.Ordinal)) continue;
                    // The symbol filter is a trimmed, case-insensitive substring match against the
                    // display form of the symbol.
                    if (!string.IsNullOrWhiteSpace(statsHistorySymbol) &&
                        Lynx.Trading.PaperInstrumentIdentity.Display(record.Symbol).IndexOf(statsHistorySymbol.Trim(),
                            StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // statsHistoryStatus 1 keeps only profits above zero, 2 only losses below
                    // zero, and 3 only trades whose PnlUsd is exactly zero. Any other value keeps
                    // all.
                    if (statsHistoryStatus == 1 && record.PnlUsd <= 0f) continue;
                    if (statsHistoryStatus == 2 && record.PnlUsd >= 0f) continue;
                    if (statsHistoryStatus == 3 && record.PnlUsd != 0f) continue;
                }
                result.Add(record);
            }
            return result;
        }

        /// <summary>
        /// Whitespace-only input becomes empty; anything else is trimmed and upper-cased with
        /// invariant rules.
        /// </summary>
        static string NormalizeFilter(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// An empty filter keeps every record. Otherwise the normalized text must occur in the
        /// symbol, the side (LONG/SHORT), the close reason, the exchange or the mode (REAL/EMU).
        /// </summary>
        static bool MatchesHistoryFilter(TradeStateSimulator.TradeRecord record, string filter)
        {
            if (string.IsNullOrEmpty(filter)) return true;
            return Lynx.Trading.PaperInstrumentIdentity.Display(record.Symbol).ToUpperInvariant().Contains(filter)
                || (record.IsLong ? "LONG" : "SHORT").Contains(filter)
                || (record.Reason ?? string.Empty).ToUpperInvariant().Contains(filter)
                || HistoryExchange(record).ToUpperInvariant().Contains(filter)
                || (record.IsReal ? "REAL" : "EMU").Contains(filter);
        }

        /// <summary>
        /// One saved dump under the archive window's columns, with OPEN to view it and DELETE to
        /// remove the file.
        /// </summary>
        void DrawTradeArchiveRow(float x, float y, float width, UserDataStore.TradeArchiveSummary archive)
        {
            Color netColor = archive.NetUsd >= 0f ? TerminalTheme.Green : TerminalTheme.Red;
            DrawHistoryCell(x, y + 2f, 156f, archive.Name, label);
            DrawHistoryCell(x + 156f, y + 2f, 170f, HistoryLocalTime(archive.From).ToString("dd.MM HH:mm") + " – " + HistoryLocalTime(archive.To).ToString("dd.MM HH:mm"), muted);
            DrawHistoryCell(x + 326f, y + 2f, 86f, archive.NetUsd.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture), netColor, label);
            DrawHistoryCell(x + 412f, y + 2f, 76f, archive.NetPercent.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture) + "%", netColor, label);
            DrawHistoryCell(x + 488f, y + 2f, 66f, archive.WinRate.ToString("0", CultureInfo.InvariantCulture) + "%", muted);
            DrawHistoryCell(x + 554f, y + 2f, 62f, archive.ProfitFactor.ToString("0.##", CultureInfo.InvariantCulture), muted);
            DrawHistoryCell(x + 616f, y + 2f, 72f, archive.TradeCount.ToString(CultureInfo.InvariantCulture), muted);
            DrawHistoryCell(x + 688f, y + 2f, 92f, archive.Discipline.ToString("0", CultureInfo.InvariantCulture), GetDisciplineColor(archive.Discipline), label);
            DrawHistoryCell(x + 780f, y + 2f, 70f, archive.Mode, muted);
            if (GUI.Button(new Rect(x + 856f, y + 2f, 100f, 22f), "OPEN", tabInactive)) LoadTradeArchive(archive.Path);
            if (GUI.Button(new Rect(x + 962f, y + 2f, 100f, 22f), "DELETE", tabInactive)) UserDataStore.Instance.DeleteTradeArchive(archive.Path);
        }

        /// <summary>
        /// Tries the dd.MM.yyyy format first, then the user's culture, then the invariant culture.
        /// The first success wins.
        /// </summary>
        static bool TryParseHistoryDate(string text, out DateTime date)
        {
            return DateTime.TryParseExact(text, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ||
                   DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out date) ||
                   DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        /// <summary>
        /// Only stores the selected index. BuildFilteredPerformanceHistory turns it into a range
        /// through TryGetPerformancePeriodRange, and no text fields are involved.
        /// </summary>
        void DrawPerformancePeriodFilter(float x, float y, float width)
        {
            float toolbarWidth = Mathf.Clamp(width, 230f, 322f);
            performancePeriodIndex = GUI.Toolbar(
                new Rect(x, y, toolbarWidth, 24f),
                Mathf.Clamp(performancePeriodIndex, 0, historyPeriodLabels.Length - 1),
                historyPeriodLabels,
                tabInactive);
        }

        /// <summary>
        /// Unlike the trade history list, this always filters by local close time, reads the
        /// separate performanceModeIndex, and returns records in ascending ClosedAt order.
        /// </summary>
        List<TradeStateSimulator.TradeRecord> BuildFilteredPerformanceHistory()
        {
            List<TradeStateSimulator.TradeRecord> result =
                new List<TradeStateSimulator.TradeRecord>(trade != null ? StatsHistorySource.Count : 0);
            if (trade == null)
            {
                return result;
            }

            DateTime fromDate;
            DateTime toExclusive;
            bool rangeEnabled = TryGetPerformancePeriodRange(performancePeriodIndex, out fromDate, out toExclusive);
            for (int i = 0; i < StatsHistorySource.Count; i++)
            {
                TradeStateSimulator.TradeRecord record = StatsHistorySource[i];
                if (viewedArchiveRecords == null)
                {
                    if (licenseClient?.ProfitDaysSelected != true && record.IsReal != (performanceModeIndex == 1)) continue;
                }
                DateTime closedAt = HistoryLocalTime(record.ClosedAt);
                // The range is half-open, so a trade closing exactly at toExclusive falls outside
                // it.
                if (rangeEnabled && (closedAt < fromDate || closedAt >= toExclusive)) continue;
                result.Add(record);
            }
            result.Sort((a, b) => a.ClosedAt.CompareTo(b.ClosedAt));
            return result;
        }

        /// <summary>
        /// Returns false, with an unbounded range, for index 0 or any index above 4. Index 1 is
        /// today. Index 2 is yesterday, ending at today's midnight. Index 3 covers 7 days back
        /// through the end of today, and index 4 one month back through the end of today.
        /// </summary>
        static bool TryGetPerformancePeriodRange(int index, out DateTime from, out DateTime toExclusive)
        {
            DateTime today = DateTime.Today;
            from = DateTime.MinValue;
            toExclusive = DateTime.MaxValue;
            if (index == 1)
            {
                from = today;
                toExclusive = today.AddDays(1.0);
                return true;
            }
            if (index == 2)
            {
                from = today.AddDays(-1.0);
                toExclusive = today;
                return true;
            }
            if (index == 3)
            {
                from = today.AddDays(-7.0);
                toExclusive = today.AddDays(1.0);
                return true;
            }
            if (index == 4)
            {
                from = today.AddMonths(-1);
                toExclusive = today.AddDays(1.0);
                return true;
            }
            return false;
        }
    }
}
