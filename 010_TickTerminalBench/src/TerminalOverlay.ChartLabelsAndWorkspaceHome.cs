/*
 * Draws the IMGUI overlay for a chart. Chart world positions are mapped to GUI points through
 * WorldToGui with the current scale, and tags are placed for the price-grid editor, the crosshair
 * readouts, gap reasons, trade levels and setup previews. When no symbol is active, a workspace
 * home panel with notices and a tab toolbar is drawn instead, and a closable pipeline health
 * window lists monitor resources with sample timelines. All methods read shared state from chart,
 * simulator, trade, depth and licenseClient, and tinted draws reset GUI.color to white afterwards.
 * Trade tags come from one of three sources in priority order: ProfitDays state, account levels
 * for real execution, then paper trades.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Places an editable percent field at a fixed offset from the top-left of the price rect.
        /// It returns early without a chart or main camera, because both are needed before any
        /// point is converted.
        /// </summary>
        void DrawPriceScaleBox(float scale)
        {
            if (chart == null || Camera.main == null) return;

            Rect pr = chart.PriceRect;
            Vector2 inputTopLeft = WorldToGui(new Vector3(pr.xMin, pr.yMax, 0f), scale);
            float x = inputTopLeft.x + 92f;
            float y = inputTopLeft.y + 8f;
            // The text is refreshed from the chart only while this field is unfocused. Otherwise a
            // half-typed entry such as "0." would be overwritten every frame by the formatted
            // float.
            if (GUI.GetNameOfFocusedControl() != "PriceGridPercent") {
                priceGridPercentText = chart.priceGridPercent.ToString("0.###", CultureInfo.InvariantCulture);
            }
            // The name must be set right before the field is drawn, so the focus check above
            // matches this control.
            GUI.SetNextControlName("PriceGridPercent");
            string edited = DrawTextField(new Rect(x, y, 72f, 24f), priceGridPercentText, 7);
            if (edited != priceGridPercentText) {
                priceGridPercentText = edited;
                // Commas become dots, so "0,5" parses as 0.5 under the invariant culture. Null
                // text becomes empty and fails to parse. Text that does not parse stays in the
                // field, and the chart keeps its previous percent.
                if (float.TryParse((priceGridPercentText ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float typedPercent)) {
                    chart.SetPriceGridPercent(typedPercent);
                }
            }
            GUI.color = TerminalTheme.Muted;
            GUI.Label(new Rect(x + 76f, y + 2f, 22f, 20f), "%", muted);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Runs only while the mouse is over the chart. It draws a price tag at the left edge of
        /// the hovered row, a time tag under the cursor column, and volume and percent tags beside
        /// the liquidity column.
        /// </summary>
        void DrawCrosshairLabels(float scale)
        {
            if (chart == null || simulator == null || Camera.main == null || !chart.ContainsScreenPoint(Input.mousePosition)) return;

            Vector2 world = chart.ScreenToChartWorld(Input.mousePosition);
            Rect rect = chart.chartRect;
            float hoveredPrice = chart.ScreenToPrice(Input.mousePosition);

            Vector2 left = WorldToGui(new Vector3(rect.xMin, world.y, 0f), scale);
            Vector2 right = WorldToGui(new Vector3(rect.xMax, world.y, 0f), scale);
            Vector2 bottom = WorldToGui(new Vector3(world.x, rect.yMin, 0f), scale);

            DrawTag(new Rect(left.x + 8f, left.y - 11f, 86f, 22f), FormatPrice(hoveredPrice), TerminalTheme.Text);
            // The time shown is the wall clock at draw time, not the time of the hovered bar.
            DrawTag(new Rect(bottom.x - 34f, bottom.y - 28f, 68f, 22f), DateTime.Now.ToString("HH:mm:ss"), TerminalTheme.Text);

            float hoveredVolume = GetNearestBookVolume(hoveredPrice);
            // Percent from the last price. Example: last 100 and hovered 101 give +1.000. A last
            // price of zero or less shows 0, which avoids a division by zero.
            float hoveredPercent = simulator.LastPrice > 0f ? (hoveredPrice - simulator.LastPrice) / simulator.LastPrice * 100f : 0f;
            // The tags are anchored at the left edge of the liquidity column only when depth
            // exists and the column has positive width. Otherwise they sit at the chart's right
            // edge.
            Vector2 volumeLeft = WorldToGui(new Vector3(depth != null && depth.LiquidityRightX > depth.LiquidityLeftX ? depth.LiquidityLeftX : rect.xMax, world.y, 0f), scale);
            DrawTagLeftAligned(volumeLeft.x, right.y - 33f, FormatCompact(hoveredVolume), TerminalTheme.Amber);
            // In the two-section format, zero uses the first section, so it shows "+0.000%" in
            // green.
            DrawTagLeftAligned(volumeLeft.x, right.y + 10f, hoveredPercent.ToString("+0.000;-0.000") + "%", hoveredPercent >= 0f ? TerminalTheme.Green : TerminalTheme.Red);
        }

        /// <summary>
        /// Each visible gap is clipped to the visual index window, its centre is found, and that
        /// centre is mapped to a world X between the chart's left edge and OutputX.
        /// </summary>
        void DrawGapReasonLabels(float scale)
        {
            if (chart == null || Camera.main == null || chart.VisibleGapLabels == null || chart.VisibleGapLabels.Count == 0) return;
            Rect r = chart.PriceRect;
            // Every gap label shares one row, placed 52% of the way from the price rect's yMin to
            // its yMax.
            float y = Mathf.Lerp(r.yMin, r.yMax, .52f);
            for (int i = 0; i < chart.VisibleGapLabels.Count; i++) {
                var label = chart.VisibleGapLabels[i];
                float start = Mathf.Max(label.VisualStart, chart.VisualStartIndex);
                float end = Mathf.Min(label.VisualEnd, chart.VisualEndIndex);
                // Gaps lying wholly outside the window, or clipped to zero length, are skipped.
                if (end <= start) continue;
                float center = (start + end) * .5f;
                // Example: window 100..200 and gap 140..160 give centre 150 and normalized 0.5, so
                // the label sits midway between the chart's left edge and OutputX.
                float normalized = Mathf.InverseLerp(chart.VisualStartIndex, chart.VisualEndIndex, center);
                float worldX = Mathf.Lerp(chart.chartRect.xMin, chart.OutputX, normalized);
                Vector2 gui = WorldToGui(new Vector3(worldX, y, 0f), scale);
                string text = string.IsNullOrWhiteSpace(label.Reason) ? "NO TICKS" : label.Reason;
                // this.label is the GUIStyle field, not the local gap entry. The box width is the
                // text width plus 16, kept between 82 and 180.
                float boxW = Mathf.Clamp(Mathf.Ceil(this.label.CalcSize(new GUIContent(text)).x) + 16f, 82f, 180f);
                // Never draw over the OUTPUT/liquidity column: the closed-gap label belongs
                // to the historical axis only, so its right edge must stop before X.
                float minX = WorldToGui(new Vector3(chart.chartRect.xMin, y, 0f), scale).x + 4f;
                float maxX = WorldToGui(new Vector3(chart.OutputX, y, 0f), scale).x - boxW - 4f;
                // If the axis is narrower than the box, maxX falls below minX. Max(minX, maxX)
                // then pins the box to minX instead of giving the clamp an inverted range.
                float x = Mathf.Clamp(gui.x - boxW * .5f, minX, Mathf.Max(minX, maxX));
                // i % 3 * 24 staggers consecutive labels across three rows 24 px apart, so
                // neighbouring gaps do not stack on one line. The fourth label returns to the
                // first row.
                DrawTag(new Rect(x, gui.y - 11f + i % 3 * 24f, boxW, 22f), text, TerminalTheme.Amber);
            }
        }

        /// <summary>
        /// The three sources exclude one another: each branch that applies returns, so only one
        /// kind of level tag is drawn per frame.
        /// </summary>
        void DrawTradeRayLabels(float scale)
        {
            if (licenseClient?.ProfitDaysSelected == true) {
                var profitDaysAttempt = licenseClient.ProfitDaysState;
                var profitDaysPosition = profitDaysAttempt?.position;
                // The entry tag is drawn only for an open position on the symbol the simulator is
                // currently showing.
                if (profitDaysPosition?.IsOpen == true &&
                    profitDaysPosition.symbol == simulator?.CurrentSymbol) {
                    // Keep the native chart aligned with the actual "Open Position" row:
                    // the filled price, not the last quote, is the deal entry.
                    DrawProfitDaysLevelTag(profitDaysPosition.entryPrice, "ENTRY",
                        TerminalTheme.Rgb(170, 78, 112), scale);
                    var protection = profitDaysAttempt.protection;
                    // TP and SL are drawn only when the protection belongs to the same position
                    // id, so levels left over from another position are not shown.
                    if (protection?.positionId == profitDaysPosition.positionId) {
                        DrawProfitDaysLevelTag(protection.takeProfitPrice, "TP", TerminalTheme.Green, scale);
                        DrawProfitDaysLevelTag(protection.stopLossPrice, "SL", TerminalTheme.Red, scale);
                    }
                }
                var profitDaysOrder = profitDaysAttempt?.workingOrder;
                if (profitDaysOrder?.IsWorking == true &&
                    profitDaysOrder.symbol == simulator?.CurrentSymbol) {
                    // The working order's state string is used as the caption.
                    DrawProfitDaysLevelTag(profitDaysOrder.limitPrice, profitDaysOrder.state, TerminalTheme.Amber, scale);
                }
                // This returns even when nothing was drawn, so paper-trade tags never appear while
                // ProfitDays is selected.
                return;
            }
            // Real execution on a chart that is neither legacy nor offline training hands all
            // level tags to DrawAccountLevelLabels.
            if (simulator != null && !simulator.IsLegacyBybitChart && !simulator.IsOfflineTraining && trade?.RealExecutionSelected == true) {
                DrawAccountLevelLabels(scale);
                return;
            }

            if (chart == null || trade == null || depth == null || Camera.main == null || !trade.HasPosition) {
                return;
            }

            // Only trades on the current trading symbol are drawn. TP and SL show the P&L at that
            // target, and the entry shows the live P&L.
            for (int i = 0; i < trade.ActiveTrades.Count; i++) {
                TradeStateSimulator.PaperTrade paperTrade = trade.ActiveTrades[i];
                if (!trade.IsCurrentTradingSymbol(paperTrade.Symbol)) continue;
                DrawTradeLineTag(paperTrade, paperTrade.TakeProfitPrice, scale, TerminalTheme.Green, true);
                DrawTradeLineTag(paperTrade, paperTrade.StopLossPrice, scale, TerminalTheme.Red, true);
                DrawTradeLineTag(paperTrade, paperTrade.EntryPrice, scale, TerminalTheme.Rgb(170, 78, 112), false);
            }
        }

        /// <summary>
        /// The raw string is parsed with the invariant culture. A failed parse, a missing chart or
        /// depth, or a price out of view draws nothing. The caption shows the raw text unchanged,
        /// not reformatted.
        /// </summary>
        void DrawProfitDaysLevelTag(string raw, string caption, Color color, float scale)
        {
            if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float price) ||
                chart == null || depth == null || !chart.IsPriceInView(price)) {
                return;
            }
            // The tag's right edge sits 6 px left of the liquidity column, and the tag rises just
            // above the price line.
            Vector2 guiPoint = WorldToGui(new Vector3(depth.LiquidityLeftX, chart.PriceToY(price), 0f), scale);
            DrawTag(new Rect(guiPoint.x - 176f, guiPoint.y - 27f, 170f, 22f),
                "PD " + caption + " " + raw, color);
        }

        /// <summary>
        /// Chart and depth are dereferenced without checks here; the caller has already ruled out
        /// null for both.
        /// </summary>
        void DrawTradeLineTag(TradeStateSimulator.PaperTrade paperTrade, float price, float scale, Color color, bool showTargetPnl)
        {
            if (!chart.IsPriceInView(price)) return;
            float direction = paperTrade.IsLong ? 1f : -1f;
            // Example: a long with entry 100, size 2 and TP 105 gives (105 - 100) * 2 * 1 = 10.
            // For a short, the direction is -1, so a target below entry yields a positive P&L.
            float tagPnl = showTargetPnl ? (price - paperTrade.EntryPrice) * paperTrade.PositionSize * direction : paperTrade.UnrealizedPnl;
            float nominalPercent = showTargetPnl ? TradeStateSimulator.CalculateNominalPriceMovePercent(paperTrade.IsLong, paperTrade.EntryPrice, price) : paperTrade.UnrealizedPnlPercent;
            Vector2 tagPoint = WorldToGui(new Vector3(depth.LiquidityLeftX, chart.PriceToY(price), 0f), scale);
            string labelText = TradeLevelText(paperTrade.NotionalUsd, tagPnl, nominalPercent,
                paperTrade.Id.ToString(CultureInfo.InvariantCulture), showTargetPnl);
            // Active mode flags are shown in a second tag just below the entry line. Target lines
            // never get it.
            if (!showTargetPnl) {
                string mode = (paperTrade.TrailingHotKey ? "TRAIL " : "") +
                              (paperTrade.DecayHotKey ? "DECAY " : "") +
                              (paperTrade.HalfCloseQty > 0f ? "50% LIMIT" : "");
                if (mode.Length > 0) DrawTag(new Rect(tagPoint.x - 176f, tagPoint.y + 1f, 170f, 22f), mode, TerminalTheme.Amber);
            }
            // A stale paper valuation replaces the entry line's P&L text with "PNL STALE [id]" and
            // forces amber.
            if (!showTargetPnl && TradeStateSimulator.IsPaperValuationStale(paperTrade)) {
                labelText = "PNL STALE [" + paperTrade.Id.ToString(CultureInfo.InvariantCulture) + "]";
                color = TerminalTheme.Amber;
            }
            DrawTag(new Rect(tagPoint.x - 176f, tagPoint.y - 27f, 170f, 22f),
                labelText, color);
        }

        /// <summary>
        /// Shows TP/SL targets for a trade not yet opened, and only while flat. It needs the
        /// liquidity column to lie right of OutputX, because the badges are placed between the two.
        /// </summary>
        void DrawSetupPreviewLabels(float scale)
        {
            if (simulator != null && !simulator.IsLegacyBybitChart && !simulator.IsOfflineTraining && trade?.RealExecutionSelected == true) {
                return;
            }
            if (chart == null || trade == null || tradeOverlay == null || depth == null || Camera.main == null ||
                trade.HasPosition || simulator == null || simulator.LastPrice <= 0f || depth.LiquidityLeftX <= chart.OutputX ||
                (!tradeOverlay.showLongSetupLines && !tradeOverlay.showShortSetupLines)) {
                return;
            }

            float entry = simulator.LastPrice;
            // Both percents are floored at a tiny positive value, so a zero or negative default
            // never flips a target to the wrong side of entry.
            float tpPercent = Mathf.Max(.000001f, trade.defaultTakeProfitPercent);
            float slPercent = Mathf.Max(.000001f, trade.defaultStopLossPercent);

            if (tradeOverlay.showLongSetupLines) {
                DrawSetupPreviewLabel(entry * (1f + tpPercent * .01f), "TP +" + tpPercent.ToString("0.###", CultureInfo.InvariantCulture) + "%", TerminalTheme.Green, scale);
                // The stop multiplier is floored at .0001, so a stop of 100% or more still gives a
                // positive price. Example: 150% gives 1 - 1.5 = -0.5, which is floored to entry *
                // .0001.
                DrawSetupPreviewLabel(entry * Mathf.Max(.0001f, 1f - slPercent * .01f), "SL -" + slPercent.ToString("0.###", CultureInfo.InvariantCulture) + "%", TerminalTheme.Red, scale);
            }
            if (tradeOverlay.showShortSetupLines) {
                DrawSetupPreviewLabel(entry * Mathf.Max(.0001f, 1f - tpPercent * .01f), "TP -" + tpPercent.ToString("0.###", CultureInfo.InvariantCulture) + "%", TerminalTheme.Green, scale);
                DrawSetupPreviewLabel(entry * (1f + slPercent * .01f), "SL +" + slPercent.ToString("0.###", CultureInfo.InvariantCulture) + "%", TerminalTheme.Red, scale);
            }
        }

        /// <summary>
        /// The badge's world X is 8% of the gap back from the liquidity column toward OutputX.
        /// Example: OutputX 10 and liquidity 20 give 19.2.
        /// </summary>
        void DrawSetupPreviewLabel(float price, string text, Color color, float scale)
        {
            float range = depth.LiquidityLeftX - chart.OutputX;
            float worldX = depth.LiquidityLeftX - range * .08f;
            Vector2 point = WorldToGui(new Vector3(worldX, chart.PriceToY(price), 0f), scale);
            float w = Mathf.Ceil(label.CalcSize(new GUIContent(text)).x) + 14f;

            // Literal environment: a setup target may be outside the paintable area.
            // CLAMP the badge for visibility and label it with a direction arrow — never
            // skip it, and never refit the view or move simulator.LastPrice.
            Rect bounds = chart.PriceRect;
            Vector2 topPoint = WorldToGui(new Vector3(worldX, bounds.yMin, 0f), scale);
            Vector2 bottomPoint = WorldToGui(new Vector3(worldX, bounds.yMax, 0f), scale);
            // Min and Max cover either vertical orientation of the GUI mapping. The 5 px top
            // margin and the 25 px bottom margin keep the 20 px badge inside the price rect.
            float minY = Mathf.Min(topPoint.y, bottomPoint.y) + 5f;
            float maxY = Mathf.Max(topPoint.y, bottomPoint.y) - 25f;
            float y = Mathf.Clamp(point.y - 25f, minY, maxY);
            Rect badge = new Rect(point.x - w - 4f, y, w, 20f);
            DrawTag(badge, text, color);
            // A badge clamped from beyond the visible price range gets an arrow pointing toward
            // where the real level lies.
            if (price > chart.VisibleMaxPrice || price < chart.VisibleMinPrice) {
                string arrow = price > chart.VisibleMaxPrice ? "▲" : "▼";
                GUI.color = new Color(color.r, color.g, color.b, 0.95f);
                GUI.Label(new Rect(badge.xMax + 2f, badge.y - 1f, 16f, 20f), arrow, header);
                GUI.color = Color.white;
            }
        }

        /// <summary>
        /// Drawn only when no symbol is active. The panel leaves room for the launcher dock and
        /// never shrinks below 620 by 430.
        /// </summary>
        void DrawWorkspaceHomePanel(float width, float height)
        {
            if (HasActiveChart()) return;
            const float left = 14f;
            const float top = 58f;
            const float launcherDockWidth = 206f;
            float panelWidth = Mathf.Max(620f, width - launcherDockWidth - 28f);
            float panelHeight = Mathf.Max(430f, height - 118f);
            GUI.color = TerminalTheme.Rgb(6, 10, 12, .94f);
            GUI.Box(new Rect(left, top, panelWidth, panelHeight), GUIContent.none, darkPanelStatic);
            GUI.color = Color.white;
            // Panels narrower than 800 use a shorter title in a narrower label.
            GUI.Label(new Rect(left + 18f, top + 10f, panelWidth < 800f ? 190f : 280f, 24f), panelWidth < 800f ? "WORKSPACE" : "TERMINAL WORKSPACE", header);
            updateManager.DrawWorkspaceEntry(new Rect(left + (panelWidth - 184f) * .5f, top + 8f, 184f, 32f), tabInactive);
            // Below 1150 wide, the UI scale setting moves onto its own row, which pushes the
            // controls start from 54 to 90 px below the top.
            bool compactControls = panelWidth < 1150f;
            DrawUiScaleSetting(new Rect(compactControls ? left + 18f : left + panelWidth - 388f, compactControls ? top + 46f : top + 8f, Mathf.Min(370f, panelWidth - 36f), 28f));

            float controlsTop = top + (compactControls ? 90f : 54f);
            // Each notice shown takes 34 px, pushing the toolbar and content down. The content
            // height later subtracts this used space.
            if (!string.IsNullOrEmpty(updateManager.ActionNotice)) {
                var notice = new GUIStyle(label) { alignment = TextAnchor.MiddleCenter, wordWrap = true, fontSize = 11 };
                notice.normal.textColor = TerminalTheme.Amber;
                GUI.Label(new Rect(left + 18f, controlsTop, panelWidth - 36f, 30f), updateManager.ActionNotice, notice);
                controlsTop += 34f;
            }
            if (trade != null && !string.IsNullOrEmpty(trade.PendingAccountingNotice)) {
                // The wide button opens the pending symbol's chart, with its detail as the
                // tooltip. The narrow button retries the pending accounting.
                if (GUI.Button(new Rect(left + 18f, controlsTop, panelWidth - 118f, 30f), new GUIContent(trade.PendingAccountingNotice, trade.PendingAccountingDetail), tabInactive)) OpenSlotSymbol(trade.PendingAccountingSymbol, true, "RESULT SYNC ");
                if (GUI.Button(new Rect(left + panelWidth - 96f, controlsTop, 78f, 30f), new GUIContent("RETRY", trade.PendingAccountingDetail), tabInactive)) trade.RetryPendingAccounting();
                controlsTop += 34f;
            }
            if (trade != null && !string.IsNullOrEmpty(trade.BackgroundOrderNotice)) {
                if (GUI.Button(new Rect(left + 18f, controlsTop, panelWidth - 36f, 30f), new GUIContent(trade.BackgroundOrderNotice, "Open the chart. Closing a tab does not confirm cancellation."), tabInactive)) OpenSlotSymbol(trade.BackgroundOrderSymbol, true, "ORDER CHECK ");
                controlsTop += 34f;
            }
            // The stored tab is clamped before it is passed to the toolbar, so an out-of-range
            // value cannot break it. The toolbar's result is then stored back.
            workspaceTab = GUI.Toolbar(new Rect(left + 18f, controlsTop, panelWidth - 36f, 30f), Mathf.Clamp(workspaceTab, 0, workspaceTabLabels.Length - 1), workspaceTabLabels, tabInactive);
            // The content box fills the height that remains below the toolbar, with 50 px reserved
            // for the gap and the bottom margin.
            Rect content = new Rect(left + 18f, controlsTop + 42f, panelWidth - 36f, panelHeight - (controlsTop - top) - 50f);
            GUI.Box(content, GUIContent.none, panelStatic);
            DrawWorkspaceTabContent(content);
        }

        /// <summary>
        /// Tab triggers auto-fit only when pressed with no modifiers, a chart active, GUI enabled,
        /// and no control holding keyboard focus or hot control, so Tab still moves between text
        /// fields. It is also ignored while the hotkey list is shown. Use() consumes the event so
        /// later handlers do not act on it.
        /// </summary>
        void HandleGuiAutoFitHotKey()
        {
            Event current = Event.current;
            if (current == null || current.type != EventType.KeyDown || current.keyCode != KeyCode.Tab ||
                current.alt || current.control || current.shift || current.command ||
                !HasActiveChart() || !GUI.enabled || GUIUtility.keyboardControl != 0 ||
                GUIUtility.hotControl != 0 || showHotKeys) {
                return;
            }
            ApplyOpenChartAutoFit(true);
            current.Use();
        }

        bool HasActiveChart()
        {
            return simulator != null && simulator.HasActiveSymbol;
        }

        /// <summary>
        /// Tabs 0 to 5 map to fixed content, and any other index falls through to hotkeys. The
        /// elapsed time is traced under the clamped tab label.
        /// </summary>
        void DrawWorkspaceTabContent(Rect content)
        {
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            float m = 14f;
            Rect inner = new Rect(content.x + m, content.y + m, content.width - m * 2f, content.height - m * 2f);
            switch (Mathf.Clamp(workspaceTab, 0, workspaceTabLabels.Length - 1)) {
                case WorkspaceHomeTab: DrawWorkspaceHomeContent(inner); break;
                case WorkspaceSignalsTab: DrawWorkspaceSignalsContent(inner); break;
                case WorkspaceSettingsTab: DrawWorkspaceSettingsContent(inner); break;
                case WorkspaceIndicatorsTab: DrawWorkspaceIndicatorsContent(inner); break;
                case WorkspaceConnectionsTab: DrawWorkspaceApiContent(inner); break;
                case WorkspaceSoundsTab: DrawWorkspaceSoundsContent(inner); break;
                default: DrawWorkspaceHotkeysContent(inner); break;
            }
            TraceUiPhase(ref t0, "Workspace/" + workspaceTabLabels[Mathf.Clamp(workspaceTab, 0, workspaceTabLabels.Length - 1)]);
        }

        void DrawWorkspaceHomeContent(Rect inner)
        {
            DrawStatsDashboard(inner);
        }

        /// <summary>
        /// The panel is capped at 1040 by 660 and centred horizontally. On a chart that is neither
        /// legacy nor offline training, health and round-trip time come from MarketRouter for the
        /// current instrument. Otherwise cacheHealthMonitor is evaluated at the current real time.
        /// A negative millisecond value is shown as a dash.
        /// </summary>
        void DrawPipelineHealthWindow(float width, float height)
        {
            if (!showPipelineHealth) return;
            float panelW = Mathf.Min(1040f, width - 80f);
            float panelH = Mathf.Min(660f, height - 100f);
            float x = (width - panelW) * .5f;
            float y = 72f;
            GUI.Box(new Rect(x, y, panelW, panelH), GUIContent.none, darkPanelStatic);
            GUI.Label(new Rect(x + 16f, y + 10f, 280f, 22f), "CHART PIPELINE HEALTH", header);
            bool hasBingXChart = simulator != null && !simulator.IsLegacyBybitChart && !simulator.IsOfflineTraining;
            CacheHealthView cache = hasBingXChart
                ? MarketRouter.BingX.CacheHealth(simulator.CurrentInstrument)
                : cacheHealthMonitor.Evaluate(Time.realtimeSinceStartupAsDouble);
            long cacheMs = hasBingXChart ? MarketRouter.BingX.ArchiveRoundTripMs(simulator.CurrentInstrument) : cacheHealthMonitor.RoundTripMs;
            GUI.Label(new Rect(x + 16f, y + 34f, panelW - 32f, 18f), cache.Title + " · " + cache.Detail + " · HTTP " + (cacheMs >= 0 ? cacheMs.ToString() + "ms" : "—"), label);
            GUI.Label(new Rect(x + 16f, y + 55f, panelW - 32f, 18f), "Source: " + (hasBingXChart ? MarketRouter.BingX.HistoryCacheUrl : cacheServiceUrl), muted);
            GUI.Label(new Rect(x + 16f, y + 76f, panelW - 32f, 18f), "CACHE OK confirms service and feed operation. Full history is not verified by this API. Click CLOSE to return.", muted);
            if (GUI.Button(new Rect(x + panelW - 72f, y + 10f, 54f, 24f), "CLOSE", tabInactive)) showPipelineHealth = false;
            DrawPipelineHealthContent(new Rect(x + 16f, y + 105f, panelW - 32f, panelH - 121f));
        }

        void DrawPipelineHealthContent(Rect inner)
        {
            // The monitor is looked up lazily. Once found it is kept, but FindObjectOfType runs
            // again on every draw while none exists.
            if (pipelineHealth == null) pipelineHealth = UnityEngine.Object.FindObjectOfType<ChartPipelineHealthMonitor>();
            GUI.Label(new Rect(inner.x, inner.y, inner.width, 22f), "12 critical resources for chart data accuracy and smooth rendering", header);
            if (pipelineHealth == null) {
                GUI.Label(new Rect(inner.x, inner.y + 32f, inner.width, 22f), "Health monitor is not attached.", muted);
                return;
            }
            IReadOnlyList<ChartPipelineHealthMonitor.ResourceState> resources = pipelineHealth.Resources;
            float rowH = 43f;
            Rect scrollPortView = new Rect(inner.x, inner.y + 34f, inner.width, inner.height - 34f);
            // The content is at least 820 wide, so the fixed columns up to x 696 keep their room
            // and a horizontal scroll appears instead. Its height fits every row at 43 px: 12 rows
            // need 524.
            Rect scrollContent = new Rect(0f, 0f, Mathf.Max(scrollPortView.width - 18f, 820f), Mathf.Max(scrollPortView.height, resources.Count * rowH + 8f));
            pipelineHealthScroll = GUI.BeginScrollView(scrollPortView, pipelineHealthScroll, scrollContent);
            // Each row is drawn 4 px shorter than its slot, leaving a visible gap between rows.
            for (int r = 0; r < resources.Count; r++) DrawPipelineHealthRow(resources[r], 0f, r * rowH, scrollContent.width, rowH - 4f);
            GUI.EndScrollView();
        }

        void DrawPipelineHealthRow(ChartPipelineHealthMonitor.ResourceState resource, float x, float y, float w, float h)
        {
            // Three states: not OK is a red BLOCKER, OK with severity above zero is an amber
            // PRESSURE, and anything else is a green OK.
            bool warning = resource.IsOk && resource.Severity > 0;
            Color rowBg = !resource.IsOk
                ? TerminalTheme.Rgb(32, 10, 13, .94f)
                : warning ? TerminalTheme.Rgb(25, 18, 5, .92f) : TerminalTheme.Rgb(8, 20, 15, .92f);
            DrawSolidRect(new Rect(x, y, w, h), rowBg);
            Color accent = !resource.IsOk ? TerminalTheme.Red : warning ? TerminalTheme.Amber : TerminalTheme.Green;
            DrawSolidRect(new Rect(x, y, 3f, h), accent);
            GUI.color = accent;
            string status = !resource.IsOk ? "BLOCKER" : warning ? "PRESSURE" : "OK";
            GUI.Label(new Rect(x + 10f, y + 4f, 118f, 18f), status, header);
            GUI.color = TerminalTheme.Text;
            GUI.Label(new Rect(x + 130f, y + 4f, 150f, 18f), resource.Name, header);
            GUI.color = TerminalTheme.Muted;
            GUI.Label(new Rect(x + 130f, y + 22f, 246f, 16f), resource.Description, muted);
            GUI.color = TerminalTheme.Text;
            GUI.Label(new Rect(x + 386f, y + 4f, 210f, 18f), resource.Value, muted);
            GUI.color = resource.IsOk ? (warning ? TerminalTheme.Amber : TerminalTheme.Muted) : TerminalTheme.Amber;
            GUI.Label(new Rect(x + 386f, y + 22f, 300f, 16f), resource.Reason, muted);
            GUI.color = Color.white;
            float historyX = x + 696f;
            // The timeline starts at x 696 and is always at least 80 wide, even if that runs past
            // the row.
            float historyW = Mathf.Max(80f, w - historyX - 8f);
            DrawPipelineHealthTimeline(resource, new Rect(historyX, y + 9f, historyW, 20f));
        }

        /// <summary>
        /// Draws at most the last 300 history samples across the rect, as green or red cells at
        /// least 1 px wide, over a dark background.
        /// </summary>
        void DrawPipelineHealthTimeline(ChartPipelineHealthMonitor.ResourceState resource, Rect rect)
        {
            DrawSolidRect(rect, TerminalTheme.Rgb(2, 4, 5, .95f));
            int count = resource.HistoryCount;
            if (count <= 0) return;
            const int timelineSamples = 300;
            float cell = Mathf.Max(1f, rect.width / timelineSamples);
            // Example: 500 samples give first = 200, so indices 200..499 are drawn.
            int first = Mathf.Max(0, count - timelineSamples);
            for (int i = first; i < count; i++) {
                bool isOk;
                // A sample that cannot be read is skipped, and its slot shows the background.
                if (!resource.TryGetHistorySample(i, out isOk)) continue;
                // Always keep the undersampled first/last cell boundary inside this rectangle.
                float normalizedX = count <= 1 ? 0f : (float)(i - first) / Mathf.Max(1, count - first - 1);
                float x = rect.x + normalizedX * Mathf.Max(0f, rect.width - cell);
                Color sample = isOk ? TerminalTheme.Rgb(49, 202, 128, .92f) : TerminalTheme.Rgb(235, 69, 82, .96f);
                DrawSolidRect(new Rect(x, rect.y, cell, rect.height), sample);
            }
        }

        /// <summary>
        /// Tints the white texture and then restores the previous GUI.color, so a caller's tint
        /// survives the call.
        /// </summary>
        void DrawSolidRect(Rect rect, Color color)
        {
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }

        /// <summary>
        /// Hands off to the signal or trade dashboard switch while either is drawing. Otherwise the
        /// checkbox and the ON/OFF button both toggle the value. GUI.changed is set whenever the
        /// value differs from its input, so callers that watch GUI.changed see either toggle.
        /// </summary>
        bool DrawSignalCheckRow(float x, float y, float width, string title, bool value)
        {
            if (signalDashboardDrawing) return SignalDashboardSwitch(x, y, width, title, value);
            if (tradeDashboardDrawing) return TradeSwitch(x, y, width, title, value);
            DrawSolidRect(new Rect(x, y + 35f, width, 1f), TerminalTheme.Rgb(40, 48, 52));
            float valueX = x + width * .5f;
            GUI.Label(new Rect(x + 8f, y + 7f, valueX - x - 12f, 24f), title, label);
            bool old = value;
            DrawCheckbox(new Rect(valueX, y + 8f, 18f, 18f), ref value);
            if (GUI.Button(new Rect(valueX + 28f, y + 3f, 64f, 28f), value ? "ON" : "OFF", value ? tabActive : tabInactive)) value = !value;
            if (value != old) GUI.changed = true;
            return value;
        }
        /// <summary>
        /// The row uses coordinates local to the caller's area and advances row by 38 px on this
        /// path. A null value is shown as empty. The field width is the preferred width, capped by
        /// the space right of the midpoint.
        /// </summary>
        string DrawSignalSettingRow(ref float row, float width, string title, string value, string hint = null, float preferredFieldWidth = 120f)
        {
            if (tradeDashboardDrawing || signalDashboardDrawing) return TradeField(ref row, width, title, value, hint);
            float valueX = width * .5f;
            GUI.Label(new Rect(8f, row + 7f, valueX - 16f, 24f), new GUIContent(title, hint), label);
            float fieldWidth = Mathf.Min(preferredFieldWidth, width - valueX - 8f);
            string edited = DrawTextField(new Rect(valueX, row + 3f, fieldWidth, 28f), value ?? string.Empty, 64);
            DrawSolidRect(new Rect(0f, row + 35f, width, 1f), TerminalTheme.Rgb(40, 48, 52));
            row += 38f;
            return edited;
        }

    }
}
