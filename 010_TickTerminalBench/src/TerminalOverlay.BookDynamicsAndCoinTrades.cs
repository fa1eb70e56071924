/*
 * Draws and feeds a small overlay panel that charts recent trade flow against order-book pressure,
 * and also renders the chase-entry settings, the grouped coin-trade history rows and the exchange
 * API connection form. UpdateBookDynamics samples flow and book pressure into bookDynamics on a
 * throttle, and DrawBookDynamics lays out the panel and calls PaintDynamicsTexture to redraw the
 * plot only when a newer sample exists. DrawCoinTradesControls persists the grouping toggle and
 * window in PlayerPrefs and invalidates coinTradesCacheHash, which makes PrepareCoinTradeRows
 * rebuild the groups that DrawCoinTradeRow then draws row by row. The settings and connection
 * methods edit text buffers every GUI pass and push parsed values into trade, bybitPrivate or the
 * credential vault.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TickTerminalBench.BingX;
using UnityEngine;

namespace TickTerminalBench
{
public sealed partial class TerminalOverlay : MonoBehaviour
{
    /// <summary>
    /// Rasterises the last 15 seconds of samples into a reusable texture, with time on the x axis
    /// and values from -100 to +100 on the y axis; the pixel work runs only when the newest sample
    /// time differs from the one last painted.
    /// </summary>
    private void PaintDynamicsTexture(Rect plot)
    {
        int width = Mathf.CeilToInt(plot.width);
        int height = Mathf.CeilToInt(plot.height);
        // The texture and its pixel buffer are rebuilt together whenever the plot size changes, so
        // dynamicsPixels always has exactly width*height entries.
        if (dynamicsTexture == null || dynamicsTexture.width != width || dynamicsTexture.height != height)
        {
            ClearBookDynamicsTexture();
            dynamicsTexture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            dynamicsTexture.filterMode = FilterMode.Bilinear; dynamicsTexture.wrapMode = TextureWrapMode.Clamp;
            dynamicsPixels = new Color32[width * height];
        }
        long current = bookDynamics.Current.Time;
        // Setting dynamicsTextureTime to 0 elsewhere forces this branch on the next repaint.
        if (dynamicsTextureTime != current)
        {
            dynamicsTextureTime = current;
            // The buffer is cleared on every redraw, so lines from earlier frames never linger.
            Array.Clear(dynamicsPixels, 0, dynamicsPixels.Length);
            for (int i = 1; i < bookDynamics.Count; i++)
            {
                BookDynamics.Point a = bookDynamics[i - 1], b = bookDynamics[i];
                // Times are Unix milliseconds, so segments starting more than 15000 ms before the
                // newest sample are off the plot, and a gap of more than 400 ms between neighbours
                // is left blank rather than bridged.
                if (a.Time < current - 15000 || b.Time - a.Time > 400) continue;
                // Example: with width 301, a point 7500 ms older than current maps to (1 - 0.5) *
                // 300 = 150, the middle column, and the newest point maps to the last column, 300.
                int x0 = Mathf.RoundToInt((1f - (current - a.Time) / 15000f) * (width - 1));
                int x1 = Mathf.RoundToInt((1f - (current - b.Time) / 15000f) * (width - 1));
                // Values are mapped from -100..100 onto rows 0..height-1; with height 101, Flow 0
                // lands on row 50 and Flow +100 on row 100. Each line needs both endpoints valid.
                if (a.FlowValid && b.FlowValid) PlotDynamicsLine(x0, Mathf.RoundToInt((float)(a.Flow + 100) / 200f * (height - 1)), x1, Mathf.RoundToInt((float)(b.Flow + 100) / 200f * (height - 1)), FlowLine, width, height);
                if (a.BookValid && b.BookValid) PlotDynamicsLine(x0, Mathf.RoundToInt((float)(a.Book + 100) / 200f * (height - 1)), x1, Mathf.RoundToInt((float)(b.Book + 100) / 200f * (height - 1)), BookLine, width, height);
            }
            dynamicsTexture.SetPixels32(dynamicsPixels);
            // Keeping the texture readable lets the same texture be refilled with SetPixels32 on
            // later redraws.
            dynamicsTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        }
        GUI.DrawTexture(plot, dynamicsTexture);
    }

    /// <summary>
    /// Appends one flow and book-pressure sample per throttle interval while the panel can show
    /// live data, and clears the history whenever the symbol or chart session changes.
    /// </summary>
    private void UpdateBookDynamics()
    {
        // The panel stays inactive during training sessions and trade replay, which leaves context
        // null below.
        bool visible = BookDynamicsVisible && simulator != null && HasActiveChart() && !TrainingSession.Enabled && !simulator.IsTradeReplay;
        // The context string combines symbol and chart session id, so switching either one counts
        // as a new series.
        string context = visible ? simulator.CurrentSymbol + ":" + simulator.GetChartSessionId(simulator.CurrentSymbol) : null;
        if (context != dynamicsContext)
        {
            // Resetting the texture time and the throttle makes the new series sample and repaint
            // at once.
            dynamicsContext = context;
            bookDynamics.Reset();
            dynamicsTextureTime = 0;
            nextBookDynamics = 0f;
            bookDynamicsScreenRect = new Rect();
        }
        if (!visible || Time.unscaledTime < nextBookDynamics) return;
        // One sample is taken at most every 0.2 s of unscaled time.
        nextBookDynamics = Time.unscaledTime + 0.2f;

        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string symbol = simulator.CurrentSymbol;
        float mark; long markTime; float markAge;
        // A mark price older than 1.5 seconds counts as missing, which marks the sample incomplete
        // and disables book pressure.
        bool markValid = simulator.TryGetTradableMarkPriceForSymbol(symbol, out mark, out markTime, out markAge) && markAge <= 1.5f;
        bool complete = false; double flow = 0;
        // The cached dumpV3 trades are reused only for the same context and only if observed 0 to
        // 49 ms ago; for example, observed at now-30 is reused, while now-60 or a future timestamp
        // falls through to rebuilding.
        if (dumpV3Context == context && now >= dumpV3TradesObservedAt && now - dumpV3TradesObservedAt < 50)
        {
            complete = markValid && dumpV3TradesComplete;
            flow = BookDynamics.Flow(dumpV3Trades, now);
        }
        else
        {
            float from, to;
            // Otherwise the trades of the last 1000 ms are rebuilt from the chart's visual index
            // range; if either time has no index, flow stays 0 and the sample is stored as
            // incomplete.
            if (simulator.TryGetVisualIndexForSymbolTime(symbol, now - 1000, out from) && simulator.TryGetVisualIndexForSymbolTime(symbol, now, out to))
            {
                bool incomplete;
                // dynamicsTrades is a reused list, so it is cleared before being refilled.
                MarketTickRenderSnapshot dynamicsSnapshot = simulator.BuildDumpDepthSnapshot(symbol, from, to, out incomplete); dynamicsTrades.Clear();
                for (int i = 0; i < dynamicsSnapshot.Count; i++)
                {
                    MarketTick trade = dynamicsSnapshot[i];
                    dynamicsTrades.Add(new DumpIndicatorsV3.Trade(trade.TimeMs, trade.Price, trade.Size, trade.IsBuy, trade.TradeId));
                }
                complete = markValid && !incomplete;
                flow = BookDynamics.Flow(dynamicsTrades, now);
            }
        }
        ExecutionBook book = simulator.GetExecutionBook(symbol);
        // Book pressure needs both a fresh mark and a book updated within the last 1.5 seconds;
        // otherwise 0 is stored with bookValid false.
        bool bookValid = markValid && book != null && book.Age <= 1.5f;
        double pressure = bookValid ? BookDynamics.Book(book.Bids, book.Asks, mark) : 0;
        bookDynamics.Add(context, now, flow, pressure, complete, bookValid);
    }

    /// <summary>
    /// Lays out the panel in the empty strip between the chart's output edge and the depth ladder,
    /// at the bottom of the price area, and records its screen rectangle.
    /// </summary>
    private void DrawBookDynamics(float width)
    {
        // The screen rectangle is cleared first, so any early return leaves it empty.
        bookDynamicsScreenRect = new Rect();
        if (!BookDynamicsVisible || simulator == null || simulator.IsTradeReplay || chart == null || depth == null || Camera.main == null) return;
        float scale = GetGuiScale();
        // World positions are converted to GUI units, so all layout below is unscaled and only the
        // stored screen rectangle is multiplied by the scale.
        Vector2 origin = WorldToGui(new Vector3(chart.OutputX, chart.PriceRect.yMin, 0f), scale);
        Vector2 liquidityLeft = WorldToGui(new Vector3(depth.LiquidityLeftX, chart.PriceRect.yMin, 0f), scale);
        Vector2 top = WorldToGui(new Vector3(chart.OutputX, chart.PriceRect.yMax, 0f), scale);
        float panelWidth = liquidityLeft.x - origin.x - 8f;
        if (panelWidth < 100f) return;
        // The panel takes 30 percent of the price area height, capped at 260; for example, a 600
        // unit tall area gives 180, while one under about 467 units gives less than 140 and hides
        // the panel.
        float height = Mathf.Min(260f, (origin.y - top.y) * 0.30f);
        if (height < 140f) return;
        Rect area = new Rect(origin.x + 4f, origin.y - height - 6f, panelWidth, height);
        bookDynamicsScreenRect = new Rect(area.x * scale, area.y * scale, area.width * scale, area.height * scale);
        GUI.Box(area, GUIContent.none, darkPanelStatic);
        GUI.Label(new Rect(area.x + 8f, area.y + 5f, area.width - 16f, 20f), "BOOK DYNAMICS", header);
        BookDynamics.Point current = bookDynamics.Current;
        // Readouts count as fresh only if the latest sample is under 1600 ms old; otherwise they
        // show a dash and the status line reads waiting.
        bool fresh = bookDynamics.Count > 0 && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - current.Time < 1600;
        GUI.color = FlowLine;
        // The format rounds and always signs non-zero values, so 12.4 shows as +12, -3.6 as -4 and
        // 0 as 0.
        GUI.Label(new Rect(area.x + 8f, area.y + 28f, (area.width - 16f) * 0.5f, 18f), "FLOW " + (fresh && current.FlowValid ? current.Flow.ToString("+0;-0;0") : "—"), label);
        GUI.color = BookLine;
        GUI.Label(new Rect(area.x + area.width * 0.5f, area.y + 28f, area.width * 0.5f - 8f, 18f), "BOOK " + (fresh && current.BookValid ? current.Book.ToString("+0;-0;0") : "—"), label);
        GUI.color = Color.white;
        Rect plot = new Rect(area.x + 8f, area.y + 53f, area.width - 16f, area.height - 86f);
        DrawGuiLine(new Vector2(plot.x, plot.center.y), new Vector2(plot.xMax, plot.center.y), new Color(0.6f, 0.65f, 0.7f, 0.65f), 1f);
        // Pixel work happens only on the Repaint event, because IMGUI runs this method several
        // times per frame for layout and input.
        if (Event.current.type == EventType.Repaint && bookDynamics.Count > 1) PaintDynamicsTexture(plot);
        GUI.Label(new Rect(plot.x, plot.center.y - 14f, 16f, 14f), "0", muted);
        GUI.Label(new Rect(area.x + 8f, area.yMax - 25f, area.width - 16f, 20f), fresh ? bookDynamics.Status : "WAITING FOR DATA", muted);
    }

    /// <summary>
    /// Draws the chase-entry settings, whose rows and help text depend on the execution mode, and
    /// pushes the typed values into trade.chaseSettings on every pass where all three parse.
    /// </summary>
    private void DrawChaseSettings(ref float row, float width)
    {
        DrawTradeSettingsSection(ref row, width, "CHASE ENTRY | ALT+1 / ALT+3");
        // The text buffers are seeded from saved settings only while null, so text the user is
        // still editing is not overwritten each frame.
        if (chaseOffsetText == null) chaseOffsetText = trade.chaseSettings.OffsetPercent.ToString("0.##", CultureInfo.InvariantCulture);
        if (chaseRiseText == null) chaseRiseText = trade.chaseSettings.MaxRisePercent.ToString("0.##", CultureInfo.InvariantCulture);
        if (chaseTimeoutText == null) chaseTimeoutText = trade.chaseSettings.TimeoutSeconds.ToString("0.#", CultureInfo.InvariantCulture);

        bool contractExecution = TerminalExchangeSessions.ContractExecutionEnabled;
        // The execution label picks one of three modes: common contract execution, the exchange
        // account chart, or the default chase.
        DrawTradeSettingsValue(ref row, width, "Execution", contractExecution ? "Common Chase / terminal must stay open" : IsBingXAccountChart ? "BingX managed GTC LIMIT / terminal must stay open" : "Bybit Chase / maker only");

        if (contractExecution)
        {
            string policyLabel = trade.chaseSettings.CommonPolicy == CommonChaseOrderPolicy.MakerOnly
                ? "Maker only"
                : "GTC limit / maker not guaranteed";
            if (GUI.Button(new Rect(12f, row + 3f, width - 24f, 28f), policyLabel, tabInactive))
            {
                // Clicking flips between the two policies and saves at once; the offset, rise and
                // timeout fields are saved separately below.
                trade.chaseSettings.CommonPolicy = trade.chaseSettings.CommonPolicy == CommonChaseOrderPolicy.MakerOnly
                    ? CommonChaseOrderPolicy.GtcLimitReal
                    : CommonChaseOrderPolicy.MakerOnly;
                trade.SaveCommonSettings();
            }
            row += 36f;
            chaseOffsetText = DrawSignalSettingRow(ref row, width, "Distance below Bid1, %", chaseOffsetText,
                "0 = best bid. First fill stops the remainder. Maker only requires exchange support.",
                120f);
            chaseRiseText = DrawSignalSettingRow(ref row, width, "Maximum chase rise, %", chaseRiseText,
                "Price ceiling captured from the initial bid; quantity sized at the ceiling. Above it, hold until deadline.",
                120f);
            chaseTimeoutText = DrawSignalSettingRow(ref row, width, "Cancel after, seconds", chaseTimeoutText,
                "Original timeout stays fixed during repricing. Cancellation waits for actual exchange evidence; no market fallback.",
                120f);
        }
        else
        {
            chaseOffsetText = DrawSignalSettingRow(ref row, width, "Distance below Bid1, %", chaseOffsetText,
                IsBingXAccountChart
                    ? "0 = best bid. REST cadence; not post-only. First fill stops the remainder."
                    : "0 = best bid. Range 0-1%, step 0.01%. Bybit reprices once per second.",
                120f);
            chaseRiseText = DrawSignalSettingRow(ref row, width, "Maximum chase rise, %", chaseRiseText,
                IsBingXAccountChart
                    ? "Limit-price ceiling from initial Bid1; quantity sized at ceiling. Above it, hold until deadline."
                    : "Relative to Bid1 when the key is pressed. Range 0.01-1%. This is an exchange chase stop threshold, not a guaranteed execution price cap.",
                120f);
            chaseTimeoutText = DrawSignalSettingRow(ref row, width, "Cancel after, seconds", chaseTimeoutText,
                "2-30 seconds from submission. The terminal sends a strategy stop; exchange/network delay may extend this time. No market fallback.",
                120f);
        }
        // Commas are replaced with dots so 0,15 and 0.15 both parse; if any of the three fields
        // fails to parse, nothing is applied and the last valid settings stay in effect.
        if (float.TryParse(chaseOffsetText.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedOffset) &&
            float.TryParse(chaseRiseText.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedRise) &&
            float.TryParse(chaseTimeoutText.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedTimeout))
        {
            // Only the offset is rounded to two decimals here, so 0.126 becomes 0.13; rise and
            // timeout pass through as typed.
            trade.SetChaseSettings(Mathf.Round(parsedOffset * 100f) / 100f, parsedRise, parsedTimeout);
        }
        DrawTradeSettingsValue(ref row, width, "Alt+1 / Alt+3", "Smart stop / standard limit stop");
        // The reset button has a different look and position on the trade dashboard, but both
        // versions do the same thing.
        if (tradeDashboardDrawing ? TradeIconButton(new Rect(12f, row + 3f, width - 24f, 32f), "refresh-ccw", "RESET CHASE")
            : GUI.Button(new Rect(width * 0.5f, row + 3f, 128f, 28f), "RESET CHASE", tabInactive))
        {
            trade.SetChaseSettings(0f, 0.15f, 5f);
            // The text buffers are rewritten too, or the next pass would parse the old text and
            // undo the reset.
            chaseOffsetText = "0"; chaseRiseText = "0.15"; chaseTimeoutText = "5";
        }
        row += 38f;
    }

    /// <summary>
    /// Draws the grouping toggle and the minutes field, and persists changes to PlayerPrefs.
    /// </summary>
    private void DrawCoinTradesControls(float right, float y)
    {
        // Preferences are read once, on the first draw; a stored minutes value below 1 is raised
        // to 1.
        if (!coinTradesPrefsLoaded)
        {
            coinTradesPrefsLoaded = true;
            coinTradesEnabled = PlayerPrefs.GetInt("CoinTradesEnabled", 0) != 0;
            coinTradesMinutes = Math.Max(1, PlayerPrefs.GetInt("CoinTradesMinutes", 15));
            coinTradesMinutesText = coinTradesMinutes.ToString(CultureInfo.InvariantCulture);
        }
        bool enabled = GUI.Toggle(new Rect(right - 220f, y, 112f, 24f), coinTradesEnabled, new GUIContent("CoinTrades", "Consecutive trades of one coin. Another coin or trading mode breaks the series, even if hidden by filters."));
        string edited = TerminalTextInput.TextField(new Rect(right - 104f, y, 56f, 24f), coinTradesMinutesText, 6);
        GUI.Label(new Rect(right - 42f, y + 3f, 38f, 20f), "min", muted);
        // NumberStyles.None rejects signs, spaces and decimals, so 15 is accepted while -5, 1.5
        // and 0 show the error label.
        bool valid = int.TryParse(edited, NumberStyles.None, CultureInfo.InvariantCulture, out int minutes) && minutes > 0;
        if (!valid) { GUI.color = TerminalTheme.Red; GUI.Label(new Rect(right - 104f, y + 25f, 100f, 18f), "Integer > 0", muted); GUI.color = Color.white; }
        // The edited text is kept even when invalid so typing can continue, but coinTradesMinutes
        // keeps its last valid value.
        coinTradesMinutesText = edited;
        if (enabled != coinTradesEnabled || (valid && minutes != coinTradesMinutes))
        {
            coinTradesEnabled = enabled; if (valid) coinTradesMinutes = minutes;
            PlayerPrefs.SetInt("CoinTradesEnabled", enabled ? 1 : 0);
            PlayerPrefs.SetInt("CoinTradesMinutes", coinTradesMinutes);
            // Setting the cache hash to long.MinValue forces PrepareCoinTradeRows to rebuild the
            // groups, and the history scroll returns to the top.
            PlayerPrefs.Save(); historyScroll = Vector2.zero; coinTradesCacheHash = long.MinValue;
        }
    }

    /// <summary>
    /// Chains the seed with each record's id, symbol, close time and P&amp;L, and the count, so
    /// any added, removed or changed record gives another value.
    /// </summary>
    private static long CoinTradesHash(IReadOnlyList<TradeStateSimulator.TradeRecord> records, long seed)
    {
        unchecked
        {
            long hash = seed * 31 + (records?.Count ?? 0);
            if (records == null) return hash;
            foreach (TradeStateSimulator.TradeRecord record in records)
                hash = ((hash * 31 + record.Id) * 31 + StringComparer.Ordinal.GetHashCode(record.Symbol ?? string.Empty)) * 31
                    + record.ClosedAt.Ticks * 17 + BitConverter.SingleToInt32Bits(record.PnlUsd);
            return hash;
        }
    }

    /// <summary>
    /// Builds coinTradeRows, the flat list DrawCoinTradeRow indexes: one header entry per group
    /// with trade index -1, followed by that group's trades when it is expanded.
    /// </summary>
    private void PrepareCoinTradeRows(List<TradeStateSimulator.TradeRecord> filtered)
    {
        if (!coinTradesEnabled) return;
        IReadOnlyList<TradeStateSimulator.TradeRecord> source = StatsHistorySource;
        // The hash chains the full history source, seeded with the window minutes, with the
        // filtered list, so a change to any of them triggers a rebuild.
        long hash = CoinTradesHash(filtered, CoinTradesHash(source, coinTradesMinutes));
        // Groups are built from both lists, and a rebuild clears every expanded group.
        if (hash != coinTradesCacheHash) { coinTradeGroups = CoinTrades.Build(source, filtered, coinTradesMinutes); coinTradesCacheHash = hash; expandedCoinTrades.Clear(); }
        coinTradeRows.Clear();
        foreach (CoinTrades.Group group in coinTradeGroups)
        {
            coinTradeRows.Add((group, -1));
            // A single-trade group never expands, and expanded trades are listed from the highest
            // index down.
            if (group.Trades.Count > 1 && expandedCoinTrades.Contains(CoinTradeKey(group)))
                for (int i = group.Trades.Count - 1; i >= 0; i--) coinTradeRows.Add((group, i));
        }
    }

    /// <summary>
    /// A group is identified by its first trade's symbol and id plus the group start ticks, which
    /// ties expansion state to that series.
    /// </summary>
    private static string CoinTradeKey(CoinTrades.Group group) => group.Trades[0].Symbol + ":" + group.Trades[0].Id + ":" + group.Start.Ticks;

    /// <summary>
    /// Draws one entry of coinTradeRows: a child trade, a single-trade group as an ordinary history
    /// row, or a summary header for a multi-trade group.
    /// </summary>
    private void DrawCoinTradeRow(float x, float y, float width, int index)
    {
        (CoinTrades.Group group, int tradeIndex) = coinTradeRows[index];
        if (tradeIndex >= 0) { DrawHistoryRow(x, y, width, group.Trades[tradeIndex]); return; }
        if (group.Trades.Count == 1) { DrawHistoryRow(x, y, width, group.Trades[0]); return; }
        TradeStateSimulator.TradeRecord first = group.Trades[0];
        GUI.color = TerminalTheme.Rgb(23, 40, 45, 0.95f); GUI.Box(new Rect(x, y, width, 23f), GUIContent.none, panelStatic); GUI.color = Color.white;
        string key = CoinTradeKey(group); bool expanded = expandedCoinTrades.Contains(key);
        if (GUI.Button(StatsHistoryRect(x, y + 1f, 46f, 21f), (expanded ? "−" : "+") + group.Trades.Count.ToString(CultureInfo.InvariantCulture), tabInactive))
        { if (expanded) expandedCoinTrades.Remove(key); else expandedCoinTrades.Add(key); }
        DrawHistoryCell(x + 138f, y + 1f, 82f, FormatTabSymbol(first.Symbol), label);
        // The exchange cell shows the first trade's exchange, or Mixed as soon as any trade in the
        // group differs.
        string exchange = HistoryExchange(first); foreach (TradeStateSimulator.TradeRecord trade in group.Trades) if (HistoryExchange(trade) != exchange) { exchange = "Mixed"; break; }
        // Per-trade fields that have no meaningful total are shown as dashes.
        DrawHistoryCell(x + 48f, y + 1f, 90f, exchange, label); DrawHistoryCell(x + 220f, y + 1f, 76f, "—", muted); DrawHistoryCell(x + 296f, y + 1f, 76f, "—", muted);
        DrawHistoryCell(x + 372f, y + 1f, 86f, FormatCompact((float)group.Notional) + "$", muted); DrawHistoryCell(x + 458f, y + 1f, 54f, "—", muted);
        Color pnlColor = group.Pnl >= 0.0 ? TerminalTheme.Green : TerminalTheme.Red;
        DrawHistoryCell(x + 512f, y + 1f, 78f, group.Pnl.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture), pnlColor, label);
        // Return is total PnL over summed margin; for example, PnL 5 on margin 200 shows +2.5%,
        // and zero margin shows a dash.
        GUI.color = pnlColor; GUI.Label(StatsHistoryRect(x + 590f, y + 1f, 78f, 22f), new GUIContent(group.Margin > 0.0 ? (100.0 * group.Pnl / group.Margin).ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture) + "%" : "—", "Total net PnL / sum of trade margins; not a compounded return."), label); GUI.color = Color.white;
        DrawHistoryCell(x + 668f, y + 1f, 72f, group.Fees.ToString("0.####", CultureInfo.InvariantCulture), TerminalTheme.Amber, label);
        DrawHistoryCell(x + 740f, y + 1f, 88f, "COIN ×" + group.Trades.Count.ToString(CultureInfo.InvariantCulture), muted);
        GUI.Label(StatsHistoryRect(x + 828f, y + 1f, 142f, 22f), new GUIContent(HistoryLocalTime(group.End).ToString("MM-dd HH:mm:ss"), "Series: " + HistoryLocalTime(group.Start).ToString("MM-dd HH:mm:ss") + " → " + HistoryLocalTime(group.End).ToString("MM-dd HH:mm:ss")), muted);
        DrawHistoryCell(x + 1194f, y + 1f, 142f, HistoryLocalTime(group.Start).ToString("MM-dd HH:mm:ss"), muted);
        DrawHistoryCell(x + 1336f, y + 1f, 88f, FormatDuration(Mathf.Max(0f, (float)(group.End - group.Start).TotalSeconds)), muted);
        DrawHistoryCell(x + 970f, y + 1f, 70f, "—", muted); DrawHistoryCell(x + 1040f, y + 1f, 84f, "—", muted);
        // This button and the count button at the row's start toggle the same expansion key.
        if (GUI.Button(StatsHistoryRect(x + 1130f, y + 3f, 58f, 18f), expanded ? "HIDE" : "TRADES", panel)) { if (expanded) expandedCoinTrades.Remove(key); else expandedCoinTrades.Add(key); }
    }

    /// <summary>
    /// Draws the key, secret, test-environment and action controls for one connection row inside a
    /// scroll view, with row Id 1 following one exchange flow and every other Id the other.
    /// </summary>
    private void DrawConnectionApi(Rect area, ConnectionDisplay row)
    {
        // Row Id 0 has its key fields initialised before they are drawn.
        if (row.Id == 0) InitializeBybitApiFields();
        // The caller's GUI.enabled is saved here and restored at the end, so the disabling done
        // below does not spread to later controls.
        bool enabled = GUI.enabled;
        bool available = enabled && ExchangeDevelopment.CanUse(row.Exchange);
        GUI.enabled = available;
        float innerWidth = Mathf.Max(180f, area.width - 18f);
        connectionApiScroll = GUI.BeginScrollView(area, connectionApiScroll, new Rect(0f, 0f, innerWidth, 440f));
        GUI.Label(new Rect(0f, 0f, innerWidth, 22f), "API Key", connectionsMutedStyle);
        // For row Id 1, credentials can be edited only while no profile is configured; for the
        // other row, only while there is no private client or trading on it is off.
        bool configureAllowed = row.Id == 1 ? !row.Configured : bybitPrivate == null || !bybitPrivate.TradingEnabled;
        bool inFlight = row.Id == 1 ? bingxConnectInFlight : bybitApiTestInFlight;
        GUI.enabled = available && configureAllowed && !inFlight;
        if (row.Id == 1)
        {
            // A configured profile shows fixed placeholder text, not the saved key, and the
            // field's return value is discarded so the placeholder never becomes input.
            if (row.Configured) DrawPasswordField(new Rect(0f, 26f, innerWidth, 32f), "saved-profile-key", 128);
            else bingxApiKeyText = DrawPasswordField(new Rect(0f, 26f, innerWidth, 32f), bingxApiKeyText, 128);
        }
        else bybitApiKeyText = DrawPasswordField(new Rect(0f, 26f, innerWidth, 32f), bybitApiKeyText, 128);
        GUI.Label(new Rect(0f, 68f, innerWidth, 22f), "API Secret", connectionsMutedStyle);
        if (row.Id == 1)
        {
            if (row.Configured) DrawPasswordField(new Rect(0f, 94f, innerWidth, 32f), "saved-profile-secret", 160);
            else bingxSecretText = DrawPasswordField(new Rect(0f, 94f, innerWidth, 32f), bingxSecretText, 160);
        }
        else bybitApiSecretText = ConnectionSecret(new Rect(0f, 94f, innerWidth, 32f), bybitApiSecretText, 160, ref showConnectionSecret);
        // While a profile is configured, the environment checkbox is reset to the saved
        // environment on every pass.
        if (row.Id == 1 && row.Configured) bingxUseVst = row.Test;
        GUI.Label(new Rect(28f, 146f, innerWidth - 28f, 24f), row.Id == 1 ? "VST · virtual funds" : "Testnet", connectionsCopyStyle);
        if (row.Id == 1) DrawCheckbox(new Rect(0f, 146f, 18f, 18f), ref bingxUseVst);
        else DrawCheckbox(new Rect(0f, 146f, 18f, 18f), ref bybitUseTestnet);
        GUI.enabled = available;
        if (row.Id == 1)
        {
            var terminalRoot = BingxRoot;
            // Connect and refresh are blocked while a connect is running or the root is already
            // refreshing.
            GUI.enabled = available && !bingxConnectInFlight && terminalRoot?.BingXRefreshing != true;
            if (GUI.Button(new Rect(0f, 184f, innerWidth, 32f), row.Configured ? "Refresh" : "Connect / Test", panel)) ConnectBingX();
            GUI.enabled = available && row.Configured && !bingxConnectInFlight && terminalRoot?.BingXRefreshing != true;
            if (GUI.Button(new Rect(0f, 226f, innerWidth, 32f), row.Test ? "Use Mainnet / read only" : "Use VST / read only", panel)) ChangeBingXEnvironment(!row.Test);
            GUI.enabled = available && row.Configured && !bingxConnectInFlight;
            if (GUI.Button(new Rect(0f, 268f, innerWidth, 32f), "Remove", panel))
            {
                // The saved credentials are deleted only after the live connection detaches; if
                // detaching fails, its message is shown and the profile stays.
                if (terminalRoot.TryDetachBingX(out string detachMessage))
                {
                    // If deletion throws, only the exception type name is shown.
                    try { new BingXCredentialVault(null).Delete(); bingxApiKeyText = string.Empty; bingxSecretText = string.Empty; bingxUiStatus = "BingX profile removed."; }
                    catch (Exception exception) { bingxUiStatus = "Connection closed, but saved profile removal failed: " + exception.GetType().Name; }
                }
                else bingxUiStatus = detachMessage;
            }
            GUI.enabled = available;
            // Status priority is the profile warning first, then the local UI status, then the
            // root's status, then the default text.
            GUI.Label(new Rect(0f, 314f, innerWidth, 120f), string.IsNullOrEmpty(bingxProfileWarning) ? (string.IsNullOrEmpty(bingxUiStatus) ? terminalRoot?.BingXProfileStatus ?? "Profile protected for this Windows account." : bingxUiStatus) : bingxProfileWarning, connectionsCopyStyle);
        }
        else
        {
            GUI.enabled = available && configureAllowed && !inFlight && bybitPrivate != null;
            // Saving always passes false as the last argument and clears bybitEnableLive.
            if (GUI.Button(new Rect(0f, 184f, innerWidth, 32f), "Save Changes", panel)) { bybitPrivate.Configure(bybitApiKeyText, bybitApiSecretText, bybitUseTestnet, false); bybitEnableLive = false; }
            GUI.enabled = available && !bybitApiTestInFlight;
            if (GUI.Button(new Rect(0f, 226f, innerWidth, 32f), bybitApiTestInFlight ? "TESTING..." : "Test Connection", panel)) TestBybitApiConnection();
            GUI.enabled = available;
            GUI.Label(new Rect(0f, 274f, innerWidth, 120f), bybitPrivate?.Status ?? "Not configured", connectionsCopyStyle);
        }
        GUI.enabled = available;
        GUI.EndScrollView();
        GUI.enabled = enabled;
    }

    /// <summary>
    /// Creates the connections styles once, copied from the base styles with only the text colour
    /// changed; the guard checks only the first style because all five are assigned together.
    /// </summary>
    private void EnsureConnectionsConsoleStyles()
    {
        if (connectionsTextStyle != null) return;
        connectionsTextStyle = new GUIStyle(label) { normal = { textColor = Color.white } };
        connectionsMutedStyle = new GUIStyle(muted) { normal = { textColor = new Color(0.58f, 0.73f, 0.83f) } };
        connectionsCopyStyle = new GUIStyle(connectionCopy) { normal = { textColor = new Color(0.72f, 0.84f, 0.91f) } };
        connectionsValueStyle = new GUIStyle(connectionValue) { normal = { textColor = Color.white } };
        connectionsTitleStyle = new GUIStyle(connectionTitle) { normal = { textColor = new Color(0.85f, 0.96f, 1f) } };
    }

}
}
