/*
 * Draws the trade-history statistics page with IMGUI. Each GUI pass rebuilds the whole page.
 * DrawStatsHistory draws the heading, the view selectors and the filter card, then builds the
 * filtered trade list and passes it to the summary strip and to either the period-grouping view or
 * the paged table. Filters, tabs and the pager share page, scroll and grouping fields. Whenever
 * the view or filter inputs change, they reset the page index, the scroll offset and the cached
 * grouped rows. The table only draws the rows that intersect the scroll viewport, and it
 * temporarily swaps the shared muted style and stretch factor while doing so.
 */
using System;
using System.Collections.Generic;
using Lynx.Trading;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        void DrawStatsHistory(Rect r)
        {
            // The subtitle depends on viewedArchiveRecords: null means the live history, and
            // anything else means an archived set.
            StatsHeading(r, TerminalMaterialIconAtlas.Icon.TradesHistory, "TRADES HISTORY",
                viewedArchiveRecords == null
                    ? "All exchanges | current trading mode | confirmed account history."
                    : "Archived trades | REAL + EMU as recorded | Current history preserved.");

            // Below 1270 px the view selector drops to a second header row, so the filter card
            // starts 103 px down instead of 58.
            var compactHeader = r.width < 1270f;
            var y = r.y + (compactHeader ? 103 : 58);
            // The selector is at most 548 px wide and is centred in the wide layout; for example,
            // a width of 1600 gives x = r.x + 526.
            DrawStatsHistoryViewSelector(new Rect(compactHeader ? r.x + 12f : r.x + (r.width - 548) * .5f,
                r.y + (compactHeader ? 57 : 11), Mathf.Min(548, r.width - 24), 36));
            // The archive actions are anchored 348 px from the right edge: a 26 px icon, then 220
            // px of actions starting 29 px further right, with EXPORT sitting 86 px from the edge.
            var archiveActionsX = r.xMax - 348;

            StatsIcon(new Rect(archiveActionsX, r.y + 13, 26, 26), TerminalMaterialIconAtlas.Icon.Database);
            DrawTradeArchiveActions(archiveActionsX + 29, r.y + 14, 220);
            // Export rebuilds the list at click time, so it uses the filter values stored before
            // this pass's filter controls run.
            if (GUI.Button(new Rect(r.xMax - 86, r.y + 14, 74, 24), "EXPORT", tabInactive))
            {
                ExportStatsHistory(BuildFilteredTradeHistory(true));
            }

            // Filters are drawn before the list is built, so an edit made in this pass already
            // shows in the summary and the table.
            DrawStatsHistoryFilters(new Rect(r.x + 12, y, r.width - 24, 72));
            var filtered = BuildFilteredTradeHistory(true);
            DrawStatsHistorySummary(new Rect(r.x + 12, y + 76, r.width - 24, 48), filtered);
            DrawStatsHistoryCompactTabs(new Rect(r.x + 12, y + 130,
                Mathf.Min(354, r.width - 24), 24));
            var tableY = y + 158;
            // The table is at least 66 px tall and leaves 34 px at the bottom for the pager row.
            var tableRect = new Rect(r.x + 12, tableY, r.width - 24, Mathf.Max(66, r.yMax - tableY - 34));
            // Any grouping other than 0 (days, weeks or months) hands the filtered list to the
            // period view and skips the trade table and pager entirely.
            if (historyGroupingIndex != 0)
            {
                DrawHistoryPeriodGroups(tableRect, filtered);
                return;
            }

            // Coin-series detail rows are generated after filtering/sorting. A one-trade
            // coin is deliberately not grouped, because there is no per-trade detail.
            if (trade != null) PrepareCoinTradeRows(filtered);
            // In coin mode the count is coinTradeRows, which includes series header rows and
            // expanded child rows, rather than the raw trade count; it is 0 when trade is null.
            var displayRows = trade == null ? 0 : coinTradesEnabled ? coinTradeRows.Count : filtered.Count;
            // There is always at least one page, so the clamp below has a valid range; for
            // example, 45 rows at 20 per page gives 3 pages.
            var pageCount = Mathf.Max(1, Mathf.CeilToInt(displayRows / (float)statsHistoryPageSize));
            // Clamping keeps the current page valid when the filters shrink the row count.
            statsHistoryPage = Mathf.Clamp(statsHistoryPage, 0, pageCount - 1);
            var firstRow = statsHistoryPage * statsHistoryPageSize;
            // With 45 rows, 20 per page and page index 2, firstRow is 40 and visibleRows is 5;
            // with 0 rows both are 0.
            var visibleRows = Mathf.Min(statsHistoryPageSize, displayRows - firstRow);
            const float tableWidth = 1424;
            // The columns are laid out for a 1424 px table; a wider panel stretches the table, and
            // a narrower one scrolls horizontally.
            var stretchedWidth = Mathf.Max(tableWidth, tableRect.width - 18);
            // Content height is a 26 px header plus 24 px per row, but never less than the
            // viewport minus 18 px for the scrollbar.
            historyScroll = GUI.BeginScrollView(tableRect, historyScroll,
                new Rect(0, 0, stretchedWidth, Mathf.Max(tableRect.height - 18, 26 + visibleRows * 24)));
            var oldMuted = muted;
            muted = statsTableText;            // without another style allocation in the row loop
            // This stretch factor applies while this pass draws the table and is reset to 1 after
            // the loop.
            statsHistoryStretch = stretchedWidth / tableWidth;
            DrawStatsHistoryTableHeader(stretchedWidth);
            // Only rows near the viewport are drawn, with one spare row above; for example,
            // scroll.y = 500 gives floor(474/24) - 1 = 18.
            var firstVisibleRow = Mathf.Max(0, Mathf.FloorToInt((historyScroll.y - 26) / 24) - 1);
            // Three spare rows are added below the visible height, capped at the page's row count;
            // if the first visible row is past the end, the loop draws nothing.
            var lastVisibleRow = Mathf.Min(visibleRows, firstVisibleRow + Mathf.CeilToInt(tableRect.height / 24) + 3);
            for (var i = firstVisibleRow; i < lastVisibleRow; ++i)
            {
                // Both row paths are offset by firstRow, so the row index is relative to the page
                // while the data index is absolute.
                if (coinTradesEnabled)
                    DrawStatsCoinTradeRow(26 + i * 24, stretchedWidth, firstRow + i);
                else
                    DrawStatsHistoryTableRow(26 + i * 24, stretchedWidth, filtered[firstRow + i]);
            }
            // The empty message is drawn inside the scroll view, just below the header row.
            if (displayRows == 0)
            {
                GUI.Label(new Rect(12, 38, stretchedWidth - 24, 28),
                    "No trades match the current mode and filters.", muted);
            }
            // Restoring muted and the stretch factor before EndScrollView keeps the swap from
            // leaking into the pager and other panels.
            muted = oldMuted;
            statsHistoryStretch = 1f;
            GUI.EndScrollView();
            DrawStatsHistoryPager(new Rect(r.x + 12, r.yMax - 30, r.width - 24, 24), displayRows, pageCount);
        }

        // The grouped page has a much shorter real history; reusing its scroll offset
        // after clicking an aggregate would otherwise appear as an empty table.
        void SetStatsHistoryGrouping(int grouping)
        {
            // The compact toolbar calls this every pass with the current index, and this early
            // return stops it from resetting scroll and page on every frame.
            if (grouping == historyGroupingIndex) return;
            historyGroupingIndex = grouping;
            historyScroll = Vector2.zero;
            // Clearing the cached grouped rows forces the new grouping to be rebuilt from scratch.
            historyGroupedRows = null;
            statsHistoryPage = 0;
        }

        // An explicit, cyan single-row tab makes the page unambiguous at common 16:9
        // widths.
        void DrawStatsHistoryViewSelector(Rect rect)
        {
            var names = new[] { "Trades", "By Days", "By Weeks", "By Months" };
            // The tab style is created once on first use and reused on every later pass.
            if (statsHistoryTabText == null)
                statsHistoryTabText = new(label) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
            // A 1 px cyan border is made by filling the full rect and then filling a dark inset 1
            // px smaller.
            DrawSolidRect(rect, TerminalTheme.Rgb(0, 142, 181, .75f));
            DrawSolidRect(new(rect.x + 1, rect.y + 1, rect.width - 2, rect.height - 2),
                TerminalTheme.Rgb(4, 19, 27, 1f));
            // Four equal cells, each inset by 2 px; for example, a 548 px selector gives 137 px
            // cells.
            var cell = rect.width / names.Length;
            for (var i = 0; i < names.Length; ++i)
            {
                var option = new Rect(rect.x + i * cell + 2, rect.y + 2, cell - 4, rect.height - 4);
                // The selected cell gets a lighter fill with a 2 px cyan underline along its
                // bottom edge.
                if (i == historyGroupingIndex)
                {
                    DrawSolidRect(option, TerminalTheme.Rgb(0, 145, 185, 1f));
                    DrawSolidRect(new(option.x + 1, option.y + 1, option.width - 2, option.height - 3),
                        TerminalTheme.Rgb(5, 54, 72, 1f));
                    DrawSolidRect(new(option.x + 2, option.yMax - 2, option.width - 4, 2),
                        StatsCyan);
                }
                // An invisible button handles the click, and the label is drawn after it so the
                // text sits above the highlight.
                if (GUI.Button(option, GUIContent.none, GUIStyle.none)) SetStatsHistoryGrouping(i);
                ConnectionText(option, names[i], statsHistoryTabText,
                    i == historyGroupingIndex ? Color.white : TerminalTheme.Text);
            }
        }

        void DrawStatsHistoryCompactTabs(Rect rect)
        {
            // GUI.Toolbar returns the current index unless a segment was clicked this pass.
            var grouping = GUI.Toolbar(rect, historyGroupingIndex,
                new[] { "Trades", "Daily", "Weekly", "Monthly" }, tabInactive);
            SetStatsHistoryGrouping(grouping);
        }

        void DrawStatsHistoryFilters(Rect rect)
        {
            EnsureHistoryFilterDefaults();
            StatsCard(rect);
            const float gap = 8, outerPadding = 10;
            var innerWidth = rect.width - outerPadding * 2;
            var coinToggleWidth = 220f;
            // The date section takes 18% of the inner width, clamped to 190–240 px.
            var dateWidth = Mathf.Clamp(innerWidth * .18f, 190, 240);
            // The remaining width (at least 480 px) is split 22/22/31/25 between exchange,
            // account, symbol and status; for example, 1000 px gives 220, 220, 310 and 250.
            var variableWidth = Mathf.Max(480, innerWidth - dateWidth - coinToggleWidth - gap * 5);
            var exchangeWidth = variableWidth * .22f;
            var accountWidth = variableWidth * .22f;
            var symbolWidth = variableWidth * .31f;
            var statusWidth = variableWidth - exchangeWidth - accountWidth - symbolWidth;
            var x = rect.x + outerPadding;
            float top = rect.y + 7, field = rect.y + 31;
            GUI.Label(new Rect(x + 2, top, 95, 18), "Date range", muted);
            // The date filter counts as active when either bound is enabled.
            var usingDateRange = historyFromEnabled || historyToEnabled;
            var dateModeLabel = !usingDateRange ? "All dates"
                : historyUseCloseDate ? "Exit ✓" : "Entry ✓";
            // Each click moves to the next mode. The last branch sets historyUseCloseDate back to
            // true, so from All dates the cycle goes Exit ✓, then Entry ✓, then back to All dates.
            if (GUI.Button(new Rect(x + dateWidth - 76, top, 74, 18), dateModeLabel, muted))
            {
                if (!usingDateRange) { historyFromEnabled = historyToEnabled = true; }
                else if (historyUseCloseDate) { historyUseCloseDate = false; }
                else { historyFromEnabled = historyToEnabled = false; historyUseCloseDate = true; }
            }
            // Both date fields share the section width minus 24 px reserved for the arrow.
            var dateFieldWidth = (dateWidth - 24) * .5f;
            var nextFromText = DrawTextField(new Rect(x + 2, field, dateFieldWidth, 27),
                historyFromText, 10);
            GUI.Label(new Rect(x + dateFieldWidth + 4, field + 4, 17, 20), "→", muted);
            var nextToText = DrawTextField(new Rect(x + dateFieldWidth + 22, field, dateFieldWidth, 27),
                historyToText, 10);
            // Editing either date text switches on both bounds, so typing a date takes effect
            // without pressing the mode button.
            if (nextFromText != historyFromText || nextToText != historyToText)
                historyFromEnabled = historyToEnabled = true;
            historyFromText = nextFromText;
            historyToText = nextToText;
            x += dateWidth + gap;

            GUI.Label(new Rect(x + 2, top, exchangeWidth - 4, 18), "Exchange", muted);
            var exchangeFilters = new List<string> { "All exchanges" };
            var accountFilters = new List<string> { "All accounts" };
            // The exchange and account option lists are rebuilt from the full source each pass and
            // deduplicated with a linear Contains.
            foreach (var record in StatsHistorySource)
            {
                var exchange = HistoryExchange(record);
                if (!exchangeFilters.Contains(exchange)) exchangeFilters.Add(exchange);
                var account = StatsHistoryAccount(record);
                if (!accountFilters.Contains(account)) accountFilters.Add(account);
            }
            // Sorting from index 1 keeps the "All …" entry first; when it is the only entry, the
            // sorted range is empty.
            exchangeFilters.Sort(1, exchangeFilters.Count - 1, StringComparer.OrdinalIgnoreCase);
            accountFilters.Sort(1, accountFilters.Count - 1, StringComparer.OrdinalIgnoreCase);
            // An empty stored selection is shown as the "All exchanges" option.
            var selectedExchange = string.IsNullOrEmpty(statsHistoryExchange)
                ? "All exchanges" : statsHistoryExchange;
            statsHistoryExchange = DrawStatsHistorySelect("exchange",
                new Rect(x, field, exchangeWidth, 27), selectedExchange, exchangeFilters);
            x += exchangeWidth + gap;
            GUI.Label(new Rect(x + 2, top, accountWidth - 4, 18), "Account", muted);
            var selectedAccount = string.IsNullOrEmpty(statsHistoryAccount)
                ? "All accounts" : statsHistoryAccount;
            statsHistoryAccount = DrawStatsHistorySelect("account",
                new Rect(x, field, accountWidth, 27), selectedAccount, accountFilters);
            x += accountWidth + gap;

            GUI.Label(new Rect(x + 2, top, symbolWidth - 4, 18), "Symbol", muted);
            statsHistorySymbol = DrawTextField(new Rect(x, field, symbolWidth, 27), statsHistorySymbol, 32);
            x += symbolWidth + gap;
            GUI.Label(new Rect(x + 2, top, statusWidth - 4, 18), "Status", muted);
            var statusFilters = new List<string> { "All trades", "Wins", "Losses", "Breakeven" };
            // The stored index is clamped to 0–3 to pick a label, and IndexOf maps the returned
            // label back to an index in that range.
            var selectedStatus = statusFilters[Mathf.Clamp(statsHistoryStatus, 0, 3)];
            var nextStatus = DrawStatsHistorySelect("status",
                new Rect(x, field, statusWidth, 27), selectedStatus, statusFilters);
            statsHistoryStatus = statusFilters.IndexOf(nextStatus);
            x += statusWidth + gap;
            DrawCoinTradesControls(x + coinToggleWidth, field + 1);
            // The key joins every filter input, including the coin toggle. Any change resets the
            // page, scroll and grouped cache so the user never lands on a stale, empty page.
            var key = statsHistoryExchange + "|" + statsHistoryAccount + "|" + statsHistorySymbol + "|" +
                      statsHistoryStatus + "|" + historyFromEnabled + "|" + historyToEnabled + "|" +
                      historyFromText + "|" + historyToText + "|" + historyUseCloseDate + "|" +
                      coinTradesEnabled;
            if (statsHistoryFilterKey != key)
            {
                statsHistoryFilterKey = key;
                statsHistoryPage = 0;
                historyScroll = Vector2.zero;
                historyGroupedRows = null;
            }
        }

        // This deliberately avoids Unity's platform popup window. The options render on
        // top of the report itself.
        string DrawStatsHistorySelect(string id, Rect rect, string selected,
            List<string> options)
        {
            // If the stored choice is no longer among the options, for example an exchange that
            // has left the history, it falls back to the first "All …" entry.
            if (!options.Contains(selected)) selected = options[0];
            if (GUI.Button(rect, selected + "  ▾", tabInactive))
            {
                // The ids allow only one dropdown to be open at a time; clicking the open one
                // again closes it, and opening a list starts it scrolled to the top.
                statsHistoryOpenSelect = statsHistoryOpenSelect == id ? "" : id;
                statsHistorySelectScroll = Vector2.zero;
            }
            if (statsHistoryOpenSelect != id) return selected;
            // Each option is 25 px plus a 4 px frame, capped at 186 px; longer lists scroll inside
            // the frame.
            var listHeight = Mathf.Min(186, options.Count * 25 + 4);
            var list = new Rect(rect.x, rect.yMax + 2, rect.width, listHeight);
            var oldDepth = GUI.depth;
            // A lower GUI.depth draws this OnGUI output above other scripts' GUI; the old depth is
            // restored once the list is done.
            GUI.depth = -50;
            DrawSolidRect(list, TerminalTheme.Rgb(0, 164, 205, 1f));
            DrawSolidRect(new(list.x + 1, list.y + 1, list.width - 2, list.height - 2),
                TerminalTheme.Rgb(3, 17, 25, 1f));
            statsHistorySelectScroll = GUI.BeginScrollView(new(list.x + 2, list.y + 2,
                list.width - 4, list.height - 4), statsHistorySelectScroll,
                new(0, 0, list.width - 22, options.Count * 25));
            for (var i = 0; i < options.Count; ++i)
            {
                // Choosing an option closes the list and returns the new value in the same pass,
                // so the caller stores it immediately.
                if (GUI.Button(new Rect(0, i * 25, list.width - 24, 24), options[i],
                        options[i] == selected ? tabActive : tabInactive))
                {
                    selected = options[i];
                    statsHistoryOpenSelect = "";
                }
            }
            GUI.EndScrollView();
            GUI.depth = oldDepth;
            return selected;
        }

        static string StatsHistoryAccount(TradeStateSimulator.TradeRecord record)
        {
            // Native fills carry their exact account id inside the restored contract scope.
            var scope = record.ContractScope;
            // A scope of the form "account-history|…|id" yields its third segment, such as "main"
            // from "account-history|x|main", but only when that segment is not blank.
            if (!string.IsNullOrEmpty(scope) &&
                scope.StartsWith("account-history|", StringComparison.Ordinal))
            {
                var parts = scope.Split('|');
                if (parts.Length > 2 && !string.IsNullOrWhiteSpace(parts[2])) return parts[2];
            }
            // Records without a usable scope fall back to "Profit Days" for that exchange and to
            // "Unattributed" otherwise.
            return record.ContractExchange == "Profit Days"
                ? "Profit Days" : "Unattributed";
        }

        void DrawStatsHistorySummary(Rect rect, IReadOnlyList<TradeStateSimulator.TradeRecord> records)
        {
            StatsCard(rect);
            var wins = 0; var net = 0f; var seconds = 0d; var feeTotal = 0d; var feesComplete = true;
            foreach (var record in records)
            {
                // Non-finite PnL is left out of the net total and the win count, but the record
                // still counts in the denominator; for example, 4 trades with one NaN and two wins
                // gives 50.0%.
                if (float.IsFinite(record.PnlUsd))
                {
                    net += record.PnlUsd;
                    if (record.PnlUsd > 0) ++wins;
                }
                // Negative durations are clamped to 0 so they cannot pull the average down.
                seconds += Math.Max(0, (record.ClosedAt - record.OpenedAt).TotalSeconds);
                // A single non-finite fee makes the fee total show "—" instead of a partial sum.
                if (float.IsFinite(record.FeeUsd)) feeTotal += record.FeeUsd; else feesComplete = false;
            }
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            var labels = new[] { "TRADES", "NET PNL", "WIN RATE", "AVG DURATION", "TOTAL FEES" };
            // The three-section format forces a sign on non-zero values, so 3 becomes "+3.00" and
            // 0 stays "0.00".
            var values = new[] {
                records.Count.ToString(invariant), net.ToString("+0.00;-0.00;0.00", invariant) + " USDT",
                (records.Count > 0 ? wins * 100f / records.Count : 0).ToString("0.0", invariant) + "%",
                records.Count > 0 ? FormatDuration((float)(seconds / records.Count)) : "—",
                feesComplete ? feeTotal.ToString("0.####", invariant) + " USDT" : "—"
            };
            var colors = new[] { TerminalTheme.Text, net >= 0 ? TerminalTheme.Green : TerminalTheme.Red, StatsCyan,
                TerminalTheme.Text, TerminalTheme.Text };
            // Five equal cells, each after the first separated by a 1 px divider line.
            var cell = rect.width / labels.Length;
            for (var i = 0; i < labels.Length; ++i)
            {
                if (i > 0) DrawSolidRect(new(rect.x + i * cell, rect.y + 7, 1, rect.height - 14),
                    TerminalTheme.Rgb(29, 71, 86, 1f));
                GUI.Label(new(rect.x + i * cell + 12, rect.y + 4, cell - 20, 17), labels[i], muted);
                ConnectionText(new(rect.x + i * cell + 12, rect.y + 22, cell - 20, 22), values[i], header, colors[i]);
            }
        }

        /// <summary>
        /// Writes the filtered trades, in the data store's tab-separated row layout, to
        /// exports/trades_&lt;local time&gt;.tsv under the terminal's storage root and reports the
        /// file or the failure under the pager.
        /// </summary>
        void ExportStatsHistory(List<TradeStateSimulator.TradeRecord> records)
        {
            try
            {
                string directory = System.IO.Path.Combine(TrainingSession.StorageRoot, "exports");
                System.IO.Directory.CreateDirectory(directory);
                string path = System.IO.Path.Combine(directory, "trades_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".tsv");
                var lines = new List<string>(records.Count + 1) { UserDataStore.TradeHeader() };
                foreach (var record in records) lines.Add(UserDataStore.FormatTradeRecord(record));
                System.IO.File.WriteAllLines(path, lines);
                statsHistoryExportMessage = "Exported " + records.Count + " trades to " + path;
            }
            catch (Exception exception)
            {
                statsHistoryExportMessage = "Export failed: " + exception.Message;
            }
        }

        void DrawStatsHistoryTableHeader(float width)
        {
            DrawSolidRect(new(0, 0, width, 25), TerminalTheme.Rgb(4, 32, 45, 1f));
            var labels = new[] { "ID", "Exchange", "Coin", "Side", "Entry", "Exit", "Vol USDT",
                "Lev", "PnL", "PnL %", "Fees", "Reason", "Entry time", "Exit time", "Duration", "Tilt", "Chart" };
            // StatsTradeColumns holds column boundaries, so it needs one more entry than the 17
            // labels; each cell's width is the gap to the next boundary.
            for (var i = 0; i < labels.Length; ++i)
                DrawHistoryCell(StatsTradeColumns[i], 1, StatsTradeColumns[i + 1] - StatsTradeColumns[i], labels[i], muted);
        }

        /// <summary>
        /// One closed trade in the stats table, cell for cell under DrawStatsHistoryTableHeader;
        /// Chart replays the trade's saved chart when one exists.
        /// </summary>
        void DrawStatsHistoryTableRow(float y, float width, TradeStateSimulator.TradeRecord record)
        {
            DrawSolidRect(new Rect(0, y, width, 23), TerminalTheme.Rgb(6, 24, 33, 1f));
            var pnlColor = record.PnlUsd >= 0 ? TerminalTheme.Green : TerminalTheme.Red;
            var cells = new[]
            {
                record.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), HistoryExchange(record),
                PaperInstrumentIdentity.Display(record.Symbol), record.IsLong ? "LONG" : "SHORT",
                FormatPrice(record.EntryPrice), FormatPrice(record.ExitPrice), FormatCompact(record.NotionalUsd),
                record.Leverage.ToString(System.Globalization.CultureInfo.InvariantCulture) + "x",
                record.PnlUsd.ToString("+0.00;-0.00;0.00", System.Globalization.CultureInfo.InvariantCulture),
                record.PnlPercent.ToString("+0.##;-0.##;0", System.Globalization.CultureInfo.InvariantCulture) + "%",
                record.FeeUsd.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture), record.Reason ?? string.Empty,
                HistoryLocalTime(record.OpenedAt).ToString("dd.MM.yyyy HH:mm:ss"), HistoryLocalTime(record.ClosedAt).ToString("dd.MM.yyyy HH:mm:ss"),
                FormatDuration(Mathf.Max(0, (float)(record.ClosedAt - record.OpenedAt).TotalSeconds)),
                record.ExitTiltRisk.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            };
            for (var i = 0; i < cells.Length; ++i)
            {
                var color = i == 3 ? (record.IsLong ? TerminalTheme.Green : TerminalTheme.Red) : i == 8 || i == 9 ? pnlColor : i == 10 ? TerminalTheme.Amber : TerminalTheme.Text;
                DrawHistoryCell(StatsTradeColumns[i], y + 1, StatsTradeColumns[i + 1] - StatsTradeColumns[i], cells[i], color, label);
            }
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && trade != null && trade.HasTradeChartSnapshot(record);
            if (GUI.Button(StatsHistoryRect(StatsTradeColumns[16] + 2, y + 2, StatsTradeColumns[17] - StatsTradeColumns[16] - 6, 19), "Chart", panel))
                trade.TryOpenTradeChartSnapshot(record);
            GUI.enabled = enabled;
        }

        void DrawStatsCoinTradeRow(float y, float width, int index)
        {
            // A row with a non-negative TradeIndex is an expanded child trade drawn as a plain
            // row; otherwise it is the series header.
            var row = coinTradeRows[index];
            var group = row.Group;
            if (row.TradeIndex >= 0) { DrawStatsHistoryTableRow(y, width, group.Trades[row.TradeIndex]); return; }
            // A one-trade series is drawn as a normal trade row with no expand control.
            if (group.Trades.Count == 1) { DrawStatsHistoryTableRow(y, width, group.Trades[0]); return; }

            var firstTrade = group.Trades[0];
            DrawSolidRect(new Rect(0, y, width, 23), TerminalTheme.Rgb(9, 40, 49, 1f));
            var key = CoinTradeKey(group);
            // Expansion is tracked by the series key, and both the "+n" button and the Trades
            // button toggle it. The row list changes on the next PrepareCoinTradeRows.
            var expanded = expandedCoinTrades.Contains(key);
            if (GUI.Button(StatsHistoryRect(2, y + 2, 48, 19), (expanded ? "−" : "+") + group.Trades.Count, tabInactive))
            {
                if (expanded) expandedCoinTrades.Remove(key); else expandedCoinTrades.Add(key);
            }
            var exchange = HistoryExchange(firstTrade);
            // The exchange cell reads "Mixed" as soon as any trade in the series is on a different
            // exchange.
            foreach (var item in group.Trades) if (HistoryExchange(item) != exchange) { exchange = "Mixed"; break; }
            var pnlColor = group.Pnl >= 0 ? TerminalTheme.Green : TerminalTheme.Red;
            DrawHistoryCell(55, y + 1, 83, exchange, label);
            DrawHistoryCell(138, y + 1, 100, PaperInstrumentIdentity.Display(firstTrade.Symbol), label);
            DrawHistoryCell(238, y + 1, 236, "COIN SERIES ×" + group.Trades.Count, StatsCyan, label);
            DrawHistoryCell(474, y + 1, 81, FormatCompact((float)group.Notional), muted);
            DrawHistoryCell(608, y + 1, 87, group.Pnl.ToString("+0.00;-0.00;0.00", System.Globalization.CultureInfo.InvariantCulture), pnlColor, label);
            // PnL % is relative to the series margin, so PnL 5 on margin 200 shows +2.5%; a margin
            // that is not positive shows "—".
            DrawHistoryCell(695, y + 1, 74, group.Margin > 0 ? (100 * group.Pnl / group.Margin).ToString("+0.##;-0.##;0", System.Globalization.CultureInfo.InvariantCulture) + "%" : "—", pnlColor, label);
            DrawHistoryCell(769, y + 1, 71, group.Fees.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture), muted);
            DrawHistoryCell(930, y + 1, 138, HistoryLocalTime(group.Start).ToString("dd.MM.yyyy HH:mm:ss"), muted);
            DrawHistoryCell(1068, y + 1, 138, HistoryLocalTime(group.End).ToString("dd.MM.yyyy HH:mm:ss"), muted);
            // The series duration runs from group start to end and is clamped so it is never
            // negative.
            DrawHistoryCell(1206, y + 1, 89, FormatDuration(Mathf.Max(0, (float)(group.End - group.Start).TotalSeconds)), muted);
            if (GUI.Button(StatsHistoryRect(1362, y + 2, 56, 19), expanded ? "Hide" : "Trades", panel))
            {
                if (expanded) expandedCoinTrades.Remove(key); else expandedCoinTrades.Add(key);
            }
        }

        void DrawStatsHistoryPager(Rect rect, int count, int pageCount)
        {
            // For example, page index 1 at 20 rows per page with 45 rows shows "Showing 21–40 of
            // 45"; with no rows it shows 0–0.
            var first = count == 0 ? 0 : statsHistoryPage * statsHistoryPageSize + 1;
            var last = Mathf.Min(count, (statsHistoryPage + 1) * statsHistoryPageSize);
            GUI.Label(new Rect(rect.x, rect.y + 2, 252, 20), "Showing " + first + "–" + last + " of " + count +
                (coinTradesEnabled ? " rows" : " trades"), muted);
            if (!string.IsNullOrEmpty(statsHistoryExportMessage))
                GUI.Label(new Rect(rect.x + 260, rect.y + 2, Mathf.Max(70, rect.width - 615), 20), statsHistoryExportMessage, muted);
            var right = rect.xMax;
            // Paging resets the scroll offset so the new page opens at its first row.
            if (GUI.Button(new(right - 298, rect.y, 24, 22), "‹", tabInactive))
            { statsHistoryPage = Mathf.Max(0, statsHistoryPage - 1); historyScroll = Vector2.zero; }
            GUI.Label(new(right - 266, rect.y + 1, 92, 20), (statsHistoryPage + 1) + " / " + pageCount, label);
            if (GUI.Button(new(right - 179, rect.y, 24, 22), "›", tabInactive))
            { statsHistoryPage = Mathf.Min(pageCount - 1, statsHistoryPage + 1); historyScroll = Vector2.zero; }
            GUI.Label(new(right - 148, rect.y + 2, 83, 20), "Rows per page", muted);
            // The page size cycles 10 → 20 → 50 → 10, and any other value falls back to 10; the
            // page and scroll reset so the view starts at the top.
            if (GUI.Button(new(right - 66, rect.y, 66, 22), statsHistoryPageSize + " ▾", tabInactive))
            { statsHistoryPageSize = statsHistoryPageSize == 10 ? 20 : statsHistoryPageSize == 20 ? 50 : 10; statsHistoryPage = 0; historyScroll = Vector2.zero; }
        }

        /// <summary>
        /// Non-finite values become empty CSV cells, and finite ones use invariant formatting so
        /// the decimal separator is always a dot.
        /// </summary>
        static string StatsCsvNumber(float value) =>
            float.IsFinite(value) ? value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
    }
}
