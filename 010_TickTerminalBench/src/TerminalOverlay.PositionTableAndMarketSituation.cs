#if UNITY_STANDALONE_WIN || UNITY_WSA || UNITY_EDITOR
using Lynx.ChartData.Canonical;
using Lynx.ChartData.Contracts;
using Lynx.Cache.Streaming;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.BingX;
using Lynx.TradingAdapters.Native;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        private void DrawPositionTable(float width, float height)
        {
            if (licenseClient?.ProfitDaysSelected == true)
            {
                DrawProfitDaysPositionTable(width, height);
                return;
            }
            if (TerminalExchangeSessions.ContractExecutionEnabled && !TrainingSession.Enabled && !simulator.IsOfflineTraining)
            {
                DrawAccountPositionTable(width, height);
                return;
            }
            if (IsBingXAccountChart && !simulator.IsOfflineTraining)
            {
                if (trade?.RealExecutionSelected == true)
                {
                    DrawAccountPositionTable(width, height);
                    return;
                }
            }
            if (trade == null)
                return;

            float x = 10f;
            float y = height - 70f;
            float panelWidth = width - 20f;
            GUI.Box(new Rect(x, y, panelWidth, 58f), GUIContent.none, darkPanelStatic);

            float rowY = y + 15f;
            float cellX = x + 14f;
            float cellWidth = (panelWidth - 28f) / 11f;
            Color pnlColor = trade.UnrealizedPnl >= 0f ? TerminalTheme.Green : TerminalTheme.Red;

            DrawLabeledTableCell(cellX, rowY, cellWidth, "BAL", AccountBalanceText(false, true), TerminalTheme.Text);
            cellX += cellWidth;
            DrawLabeledTableCell(cellX, rowY, cellWidth, "EQ", AccountBalanceText(true, true), TerminalTheme.Text);
            cellX += cellWidth;
            string sideText = !trade.HasPosition ? "NONE" : trade.ActiveTrades.Count > 1 ? "MULTI" : trade.IsLong ? "LONG" : "SHORT";
            Color sideColor = !trade.HasPosition ? TerminalTheme.Muted : trade.ActiveTrades.Count > 1 ? TerminalTheme.Amber : trade.IsLong ? TerminalTheme.Green : TerminalTheme.Red;
            DrawLabeledTableCell(cellX, rowY, cellWidth, "SIDE", sideText, sideColor);
            cellX += cellWidth;
            DrawLabeledTableCell(cellX, rowY, cellWidth, "VOL", FormatCompact(trade.NotionalUsd), TerminalTheme.Text);
            cellX += cellWidth;
            DrawLabeledTableCell(cellX, rowY, cellWidth, "ENTRY", FormatTradePrice(trade.EntryPrice), TerminalTheme.Text);
            cellX += cellWidth;
            DrawLabeledTableCell(cellX, rowY, cellWidth, "TP", FormatTradePrice(trade.TakeProfitPrice), TerminalTheme.Green);
            cellX += cellWidth;
            DrawLabeledTableCell(cellX, rowY, cellWidth, "SL", FormatTradePrice(trade.StopLossPrice), TerminalTheme.Red);
            cellX += cellWidth;
            DrawLabeledTableCell(cellX, rowY, cellWidth, "PNL", $"{trade.UnrealizedPnl:+0.00;-0.00}", pnlColor);
            cellX += cellWidth;
            DrawLabeledTableCell(cellX, rowY, cellWidth, "PNL %", $"{trade.UnrealizedPnlPercent:+0.000;-0.000}%", pnlColor);
            cellX += cellWidth;
            DrawLabeledTableCell(cellX, rowY, cellWidth, "R", $"{trade.RMultiple:+0.00;-0.00}", trade.RMultiple >= 0f ? TerminalTheme.Green : TerminalTheme.Red);
            cellX += cellWidth;
            DrawLabeledTableCell(cellX, rowY, cellWidth, "LMT", (trade.PendingLimits.Count + trade.RealLimitOrders.Count) + "/" + trade.ActiveTrades.Count, TerminalTheme.Amber);
        }

        private void DrawStatus(float width)
        {
            GUI.color = simulator.Paused ? TerminalTheme.Amber : TerminalTheme.Green;
            GUI.Label(new Rect(width - 660f, 52f, 640f, 24f), BuildTechnicalStatus(), header);
            GUI.color = Color.white;
        }

        private string BuildTechnicalStatus()
        {
            long totalMemory = GC.GetTotalMemory(false);
            long deltaGc = totalMemory - lastGc;
            lastGc = totalMemory;
            builder.Clear();
            builder.Append("FPS ").Append(fps.ToString("0"));
            builder.Append("  frame ").Append(frameMs.ToString("0.00")).Append(" ms");
            builder.Append("  ticks ").Append(simulator.TotalTicksGenerated.ToString("n0"));
            if (bybitFeed != null && (bybitFeed.IsConnected || bybitFeed.IsConnecting || bybitFeed.PendingTradeCount > 0))
            {
                builder.Append("  trades rx/rend/q ")
                    .Append(bybitFeed.TradesReceivedPerSecond.ToString(CultureInfo.InvariantCulture)).Append("/")
                    .Append(bybitFeed.TradesRenderedPerSecond.ToString(CultureInfo.InvariantCulture)).Append("/")
                    .Append(bybitFeed.PendingTradeCount.ToString(CultureInfo.InvariantCulture));
                builder.Append("  cache/rest ")
                    .Append(bybitFeed.CachedTradeCount.ToString("n0")).Append("/")
                    .Append(bybitFeed.RestoredTradeCount.ToString("n0"));
            }
            if (dataCache != null && dataCache.SymbolCount > 0)
            {
                builder.Append("  cache sym ").Append(dataCache.SymbolCount.ToString(CultureInfo.InvariantCulture));
            }
            if (realOrderState != null && realOrderState.ActiveOrderCount > 0)
            {
                builder.Append("  real orders ").Append(realOrderState.ActiveOrderCount.ToString(CultureInfo.InvariantCulture));
            }
            if (privateWebSocket != null && (privateWebSocket.IsConnected || privateWebSocket.IsConnecting))
            {
                builder.Append("  pws ").Append(privateWebSocket.IsConnected ? "live" : "conn");
            }
            if (chart != null)
            {
                builder.Append("  window ").Append(chart.TimeWindowMinutes.ToString(CultureInfo.InvariantCulture)).Append("m");
            }
            builder.Append("  GC ").Append((totalMemory / 1048576f).ToString("0.0")).Append(" MB");
            builder.Append("  dGC ").Append((deltaGc / 1024f).ToString("0.0")).Append(" KB");
            builder.Append(simulator.Paused ? "  PAUSED" : "  LIVE");
            return builder.ToString();
        }

        private void UpdateWindowTitleStatus()
        {
            if (Time.unscaledTime < nextWindowTitleUpdateTime) return;
            nextWindowTitleUpdateTime = Time.unscaledTime + 1f;

            ExchangeLatencyMonitor latencyMonitor = GetComponent<ExchangeLatencyMonitor>();
            if (latencyMonitor == null)
                latencyMonitor = gameObject.AddComponent<ExchangeLatencyMonitor>();
            float ping = latencyMonitor != null ? latencyMonitor.RoundTripMs : -1f;
            string title = "Lynx | FPS " + fps.ToString("0", CultureInfo.InvariantCulture) +
                " | Frame " + frameMs.ToString("0.00", CultureInfo.InvariantCulture) +
                " ms | Ping Bybit HTTP " + (ping >= 0f ? ping.ToString("0", CultureInfo.InvariantCulture) + " ms" : "—");
            if (title == lastWindowTitle)
                return;
            lastWindowTitle = title;
            // The window calls are user32's; outside the Windows player there is no window to title.
            if (Application.platform != RuntimePlatform.WindowsPlayer) return;
            IntPtr windowHandle = GetActiveWindow();
            if (windowHandle != IntPtr.Zero)
            {
                SetWindowText(windowHandle, title);
            }
        }

        private void DrawOrderFeedback(float scale)
        {
            if (trade == null || chart == null || Camera.main == null || string.IsNullOrEmpty(trade.OrderFeedback))
                return;

            Vector2 anchor = WorldToGui(new Vector3(chart.chartRect.xMin, chart.chartRect.yMax, 0f), scale);
            Vector2 right = WorldToGui(new Vector3(chart.chartRect.xMax, chart.chartRect.yMax, 0f), scale);
            if (orderFeedbackStyle == null)
            {
                orderFeedbackStyle = new GUIStyle(label)
                {
                    wordWrap = true,
                    fontSize = 13,
                    alignment = TextAnchor.MiddleLeft,
                    padding = new RectOffset(12, 12, 6, 6)
                };
                orderFeedbackStyle.normal.textColor = TerminalTheme.Amber;
            }
            float width = Mathf.Max(180f, Mathf.Min(760f, right.x - anchor.x - 24f));
            float height = Mathf.Max(46f, orderFeedbackStyle.CalcHeight(new GUIContent(trade.OrderFeedback), width));
            Rect box = new Rect(anchor.x + 12f, anchor.y + 110f, width, height);
            Color previous = GUI.color;
            GUI.color = TerminalTheme.Rgb(35, 26, 16, 1f);
            GUI.DrawTexture(box, Texture2D.whiteTexture);
            GUI.color = previous;
            GUI.Label(box, trade.OrderFeedback, orderFeedbackStyle);
        }


        private void SetHoldChart(bool enabled, string reason)
        {
            holdChart = enabled;
            if (chart != null)
            {
                chart.TopStatusInsetGui = enabled ? 24f : 0f;
            }
            ChartTelemetry.Log("hold_chart", simulator != null ? simulator.CurrentSymbol : string.Empty,
                "enabled=" + enabled.ToString(CultureInfo.InvariantCulture) + " reason=" + reason);
        }

        internal static bool ShouldReleaseHoldAfterTrade(TradeStateSimulator.TradeRecord record, string symbol, bool real)
        {
            return record.IsReal == real &&
                   string.Equals(record.Symbol, symbol, StringComparison.OrdinalIgnoreCase) &&
                   record.PnlUsd > 0f;
        }

        private void DrawHoldChartBanner(float scale)
        {
            if (!holdChart || chart == null || Camera.main == null)
            {
                return;
            }

            Rect rect = chart.chartRect;
            Vector2 anchor = WorldToGui(new Vector3(rect.xMin, rect.yMax, 0f), scale);
            Vector2 right = WorldToGui(new Vector3(rect.xMax, rect.yMax, 0f), scale);
            Rect banner = new Rect(anchor.x, anchor.y - 24f, right.x - anchor.x, 24f);
            Color previous = GUI.color;
            GUI.color = TerminalTheme.Rgb(238, 146, 44, 1f);
            GUI.DrawTexture(banner, Texture2D.whiteTexture);
            GUI.color = previous;
            if (holdChartBannerStyle == null)
            {
                holdChartBannerStyle = new GUIStyle(label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 12,
                    fontStyle = FontStyle.Bold
                };
                holdChartBannerStyle.normal.textColor = TerminalTheme.Rgb(25, 20, 14, 1f);
            }
            GUI.Label(banner, "HOLD CHART" + "  ·  " + "Shift + Space" + " — Release", holdChartBannerStyle);
        }

        

        private void DrawSymbolHeader(float scale)
        {
            if (chart == null || simulator == null || Camera.main == null)
                return;

            Rect rect = chart.PriceRect;
            Vector2 pos = WorldToGui(new Vector3(rect.xMin, rect.yMax, 0f), scale);
            string symbol = simulator.CurrentSymbol + "  LAST " + FormatPrice(simulator.LastPrice);
            string session = "HIGH " + FormatPrice(simulator.SessionHigh) + "  LOW " + FormatPrice(simulator.SessionLow);
            DrawTag(new Rect(pos.x + 92f, pos.y + 34f, 250f, 22f), symbol, TerminalTheme.Text);
            DrawTag(new Rect(pos.x + 92f, pos.y + 58f, 250f, 22f), session, TerminalTheme.Muted);
            if (chart.LastColdLayerPrimitives + chart.LastWarmLayerPrimitives > 0)
            {
                DrawTag(new Rect(pos.x + 92f, pos.y + 82f, 320f, 20f), "HISTORY: OHLC RANGES · GAPS MAY REMAIN", TerminalTheme.Muted);
            }
        }
        private void DrawMarketSituation(float scale)
        {
            if (chart == null || simulator == null || Camera.main == null)
                return;

            MarketSituation situation = CalculateMarketSituation();
            Rect rect = chart.PriceRect;
            Vector2 anchor = WorldToGui(new Vector3(chart.OutputX, (rect.yMin + rect.yMax) * 0.5f, 0f), scale);
            Vector2 right = WorldToGui(new Vector3(rect.xMax, rect.yMax, 0f), scale);
            string statusName = FormatSituationName(situation.Status);
            float textWidth = situationTextStyle != null
                ? situationTextStyle.CalcSize(new GUIContent(statusName)).x
                : 76f;
            float width = Mathf.Clamp(48f + textWidth, 76f, Mathf.Max(76f, right.x - anchor.x - 18f));
            float height = 22f;
            float x = anchor.x + 10f;
            float y = anchor.y - height * 0.5f;
            Color orcColor = situation.Orc3Pct >= 12f
                ? TerminalTheme.Green
                : situation.Orc3Pct <= -12f
                    ? TerminalTheme.Red
                    : TerminalTheme.Amber;
            Rect tagRect = new Rect(x, y, width, height);
            if (Event.current.type == EventType.MouseDown &&
                Event.current.button == 0 &&
                tagRect.Contains(Event.current.mousePosition))
            {
                showSituationLegend = true;
                Event.current.Use();
            }
            DrawSituationTag(tagRect, situation.Status, orcColor);
        }

        private void DrawAutoScaleControl(float scale)
        {
            if (chart == null || Camera.main == null)
                return;

            Rect rect = chart.PriceRect;
            Vector2 right = WorldToGui(new Vector3(rect.xMax, rect.yMax, 0f), scale);
            Rect buttonRect = new Rect(right.x - 98f, right.y + 8f, 88f, 24f);
            if (GUI.Button(buttonRect, "AUTO FIT", tabInactive))
                ApplyOpenChartAutoFit(true);
        }

        /// <summary>
        /// The smart trade button in the buffer between the chart's live edge and the book. It opens
        /// a trade when the chart has none and closes it otherwise, in the chosen Market or Limit
        /// mode, and lights up while the KPI passes its threshold (ABSORBING rebound before entry,
        /// TAKE PROFIT exit pressure with a position). A press counts on release over the button,
        /// for the same tab, binding, mode and position it went down on. Returns true when the
        /// button replaces the fast-exit buttons.
        /// </summary>
        private bool DrawSmartTradeButton(float scale)
        {
            LoadSmartTradeButtonSettings();
            if (!smartTradeEnabled || chart == null || depth == null || trade == null || simulator?.HasActiveSymbol != true || Camera.main == null)
                return false;
            Rect priceRect = chart.PriceRect;
            float worldRight = depth.LiquidityLeftX > chart.OutputX ? depth.LiquidityLeftX : priceRect.xMax;
            if (worldRight <= chart.OutputX) return false;
            Vector2 topLeft = WorldToGui(new Vector3(chart.OutputX, priceRect.yMax, 0f), scale);
            Vector2 bottomRight = WorldToGui(new Vector3(worldRight, priceRect.yMin, 0f), scale);
            float width = Mathf.Min(140f, bottomRight.x - topLeft.x - 8f);
            if (width < 60f) return false;
            Rect button = new Rect(topLeft.x + (bottomRight.x - topLeft.x - width) * .5f, (topLeft.y + bottomRight.y) * .5f - 30f, width, 60f);
            float guiScale = GetGuiScale();
            smartTradeScreenRect = new Rect(button.x * guiScale, button.y * guiScale, button.width * guiScale, button.height * guiScale);
            smartTradeScreenFrame = Time.frameCount;

            bool hasPosition = HasCurrentSymbolTrade();
            var tab = simulator.GetTabContext(simulator.SelectedSymbolIndex);
            var exit = GetCachedExitPressureMetric();
            bool highlight = hasPosition
                ? SmartTradeButtonPolicy.Highlight(true, exit.HasData, exit.Status, exit.PressurePercent, smartTradeExitThreshold)
                : SmartTradeButtonPolicy.Highlight(false, cachedReboundMetric.HasData, cachedReboundMetric.Status, cachedReboundMetric.ScorePercent, smartTradeEntryThreshold);
            bool flashing = Time.unscaledTime < smartTradeClickUntil && smartTradeClickTab == tab.Id;
            var action = SmartTradeButtonPolicy.Action(hasPosition, smartTradeLimit);

            Event current = Event.current;
            if (current.type == EventType.MouseDown && current.button == 0 && button.Contains(current.mousePosition))
            {
                smartTradePressedTab = tab.Id; smartTradePressedRevision = tab.TradingRevision;
                smartTradePressedLimit = smartTradeLimit; smartTradePressedPosition = hasPosition;
                current.Use();
            }
            else if (current.type == EventType.MouseUp && current.button == 0 && smartTradePressedTab != 0)
            {
                bool same = button.Contains(current.mousePosition) && smartTradePressedTab == tab.Id && smartTradePressedRevision == tab.TradingRevision
                    && smartTradePressedLimit == smartTradeLimit && smartTradePressedPosition == hasPosition;
                smartTradePressedTab = 0;
                if (same)
                {
                    smartTradeClickUntil = Time.unscaledTime + 0.6f; smartTradeClickTab = tab.Id; smartTradeClickAt = DateTime.Now;
                    ExecuteSmartTradeButton(hasPosition);
                    current.Use();
                }
            }

            if (smartTradeCaption == null)
            {
                smartTradeCaption = new GUIStyle(header) { alignment = TextAnchor.MiddleCenter };
                smartTradeSymbol = new GUIStyle(muted) { alignment = TextAnchor.MiddleCenter };
            }
            Color fill = action == SmartTradeAction.OpenMarket || action == SmartTradeAction.OpenLimit ? TerminalTheme.Green : TerminalTheme.Red;
            DrawSolidRect(button, TerminalTheme.Rgb(9, 13, 15, 0.92f));
            DrawSolidRect(new Rect(button.x, button.y, button.width, 3f), highlight || flashing ? fill : TerminalTheme.Muted);
            GUI.color = highlight || flashing ? fill : TerminalTheme.Text;
            string caption = action == SmartTradeAction.OpenMarket ? "BUY MARKET" : action == SmartTradeAction.OpenLimit ? "BUY LIMIT"
                : action == SmartTradeAction.CloseMarket ? "CLOSE MARKET" : "CLOSE LIMIT";
            GUI.Label(new Rect(button.x, button.y + 8f, button.width, 24f), caption, smartTradeCaption);
            GUI.color = TerminalTheme.Muted;
            GUI.Label(new Rect(button.x, button.y + 32f, button.width, 20f), FormatTabSymbol(simulator.CurrentSymbol), smartTradeSymbol);
            GUI.color = Color.white;
            return true;
        }

        private void DrawFastExitButtons(float scale)
        {
            if (DrawSmartTradeButton(scale)) return;

            if (chart == null || depth == null || trade == null || Camera.main == null || !HasCurrentSymbolTrade())
                return;

            Rect rect = chart.PriceRect;
            float left = chart.OutputX;
            float right = depth.LiquidityLeftX > chart.OutputX ? depth.LiquidityLeftX : rect.xMax;
            if (right <= left)
                return;

            Vector2 topLeft = WorldToGui(new Vector3(left, rect.yMax, 0f), scale);
            Vector2 topRight = WorldToGui(new Vector3(right, rect.yMax, 0f), scale);
            float levelY = Mathf.Lerp(rect.yMin, rect.yMax, 0.58f);
            Vector2 levelGui = WorldToGui(new Vector3((left + right) * 0.5f, levelY, 0f), scale);
            float buttonWidth = Mathf.Clamp(Mathf.Abs(topRight.x - topLeft.x) * 0.42f, 50f, 66f);
            float buttonHeight = 21f;
            float buttonX = Mathf.Max(topLeft.x, topRight.x) - buttonWidth - 7f;
            float buttonY = levelGui.y - buttonHeight - 3f;

            if (GUI.Button(new Rect(buttonX, buttonY, buttonWidth, buttonHeight), "LIMIT", tabInactive))
            {
                if (licenseClient?.ProfitDaysSelected == true)
                    RequestProfitDaysTrade("CLOSE_LIMIT", null, false);
                else trade.ClosePositionLimit();
            }

            if (GUI.Button(new Rect(buttonX, buttonY + buttonHeight + 5f, buttonWidth, buttonHeight), "MARKET", tabActive))
            {
                if (licenseClient?.ProfitDaysSelected == true)
                    RequestProfitDaysTrade("CLOSE", null, false);
                else trade.ClosePosition();
            }
        }

        private MarketSituation CalculateMarketSituation()
        {
            if (simulator == null || simulator.Bids == null || simulator.Asks == null || simulator.Bids.Length == 0 || simulator.Asks.Length == 0)
                return new MarketSituation(0f, 0f, 0f, 0f, 0f, 0f, "SITUATION: WAITING FOR BOOK");

            float bestBid = simulator.Bids[0].Price;
            float bestAsk = simulator.Asks[0].Price;
            float mid = bestBid > 0f && bestAsk > 0f
                ? (bestBid + bestAsk) * 0.5f
                : simulator.LastPrice;
            if (mid <= 0f)
                return new MarketSituation(0f, 0f, 0f, 0f, 0f, 0f, "SITUATION: NO PRICE");

            float orc15 = CalculateOrcAtDepth(mid, 1.5f);
            float orc3 = CalculateOrcAtDepth(mid, 3f);
            float orc5 = CalculateOrcAtDepth(mid, 5f);
            float orc8 = CalculateOrcAtDepth(mid, 8f);
            float spreadPct = bestBid > 0f && bestAsk > 0f
                ? (bestAsk - bestBid) / mid * 100f
                : 0f;
            float flowDeltaPct = CalculateRecentFlowDeltaPct();
            string status = BuildSituationStatus(orc3, flowDeltaPct, spreadPct);
            return new MarketSituation(orc15, orc3, orc5, orc8, spreadPct, flowDeltaPct, status);
        }

        private float CalculateOrcAtDepth(float midPrice, float depthPercent)
        {
            float bidDepth = SumQuoteDepth(simulator.Bids, midPrice, depthPercent, true);
            float askDepth = SumQuoteDepth(simulator.Asks, midPrice, depthPercent, false);
            float total = bidDepth + askDepth;
            if (total <= 0f)
                return 0f;
            return (bidDepth - askDepth) / total * 100f;
        }

        private static float SumQuoteDepth(BookLevel[] levels, float midPrice, float depthPercent, bool bids)
        {
            if (levels == null || midPrice <= 0f)
                return 0f;

            float minPrice = midPrice * (1f - depthPercent * 0.01f);
            float maxPrice = midPrice * (1f + depthPercent * 0.01f);
            float sum = 0f;
            for (int i = 0; i < levels.Length; i++)
            {
                float price = levels[i].Price;
                float size = levels[i].Size;
                if (price <= 0f || size <= 0f)
                    continue;
                bool inRange = bids
                    ? price >= minPrice && price <= midPrice
                    : price <= maxPrice && price >= midPrice;
                if (inRange)
                    sum += price * size;
            }
            return sum;
        }

        private float CalculateRecentFlowDeltaPct()
        {
            MarketAggregate aggregate;
            if (simulator == null || !simulator.TryGetActiveTwoSecondAggregate(out aggregate))
                return 0f;

            float total = aggregate.BuyVolume + aggregate.SellVolume;
            if (total <= 0f)
                return 0f;
            return (aggregate.BuyVolume - aggregate.SellVolume) / total * 100f;
        }

        private static string BuildSituationStatus(float orc3, float flow, float spread)
        {
            if (spread > 0.08f)
                return "SITUATION: WIDE SPREAD";
            if (orc3 <= -25f && flow <= -15f)
                return "SITUATION: SELLERS PRESS";
            if (orc3 >= 25f && flow >= 15f)
                return "SITUATION: BUYERS PRESS";
            if (orc3 <= -18f)
                return "SITUATION: ASK WALL / SELL PRESSURE";
            if (orc3 >= 18f)
                return "SITUATION: BID WALL / BUY SUPPORT";
            if (Mathf.Abs(flow) >= 35f)
                return flow > 0f ? "SITUATION: BUY FLOW BURST" : "SITUATION: SELL FLOW BURST";
            return "SITUATION: BALANCED";
        }

        private static SituationVisual GetSituationVisual(string status)
        {
            string value = status ?? string.Empty;
            if (value.Contains("WAITING") || value.Contains("NO PRICE"))
                return new SituationVisual("○", TerminalTheme.Muted, false, false);
            if (value.Contains("WIDE SPREAD"))
                return new SituationVisual("↔", TerminalTheme.Amber, false, true);
            if (value.Contains("SELLERS PRESS"))
                return new SituationVisual("▼▼", TerminalTheme.Red, true, false);
            if (value.Contains("BUYERS PRESS"))
                return new SituationVisual("▲▲", TerminalTheme.Green, true, false);
            if (value.Contains("ASK WALL"))
                return new SituationVisual("▼", TerminalTheme.Rgb(248, 95, 118, 1f), false, false);
            if (value.Contains("BID WALL"))
                return new SituationVisual("▲", TerminalTheme.Rgb(96, 232, 165, 1f), false, false);
            if (value.Contains("BUY FLOW BURST"))
                return new SituationVisual("●▲", TerminalTheme.Rgb(86, 202, 255, 1f), true, false);
            if (value.Contains("SELL FLOW BURST"))
                return new SituationVisual("●▼", TerminalTheme.Rgb(255, 118, 96, 1f), true, false);
            return new SituationVisual("◆", TerminalTheme.Rgb(190, 202, 208, 1f), false, false);
        }

        private static string FormatSituationName(string status)
        {
            string value = status ?? string.Empty;
            if (value.StartsWith("SITUATION:", StringComparison.OrdinalIgnoreCase))
                value = value.Substring("SITUATION:".Length);
            return value.Trim();
        }

        private static Color GetOrcColor(float percent)
        {
            switch (ActivityScale.Level(percent))
            {
                case 0: return TerminalTheme.Blue;
                case 1: return TerminalTheme.BuyTick;
                case 2: return TerminalTheme.Green;
                case 3: return TerminalTheme.Orange;
                default: return TerminalTheme.Red;
            }
        }

        private static Color GetScamRiskColor(float percent)
        {
            if (percent >= 82f) return TerminalTheme.Red;
            if (percent >= 64f) return TerminalTheme.Orange;
            if (percent >= 46f) return TerminalTheme.Amber;
            if (percent >= 28f) return TerminalTheme.Blue;
            return TerminalTheme.Rgb(114, 224, 186, 1f);
        }

        private static Color GetDumpQualityV2Color(float percent, string status)
        {
            if (status == "BAD") return TerminalTheme.Red;
            if (status == "A+") return TerminalTheme.Green;
            if (percent >= 62f) return TerminalTheme.Rgb(114, 224, 186, 1f);
            if (percent >= 44f) return TerminalTheme.Blue;
            if (percent >= 28f) return TerminalTheme.Amber;
            return TerminalTheme.Muted;
        }

        private static Color GetReboundColor(string status, float score)
        {
            if (status == "TRADABLE") return TerminalTheme.Green;
            if (status == "ABSORBING") return TerminalTheme.Blue;
            if (status == "REBOUNDING") return TerminalTheme.Amber;
            if (status == "RISKY") return TerminalTheme.Red;
            return score >= 38f ? TerminalTheme.Amber : TerminalTheme.Muted;
        }

        private static Color GetReboundQualityV2Color(string status, float score)
        {
            if (status == "STRONG") return TerminalTheme.Green;
            if (status == "GOOD") return TerminalTheme.Rgb(114, 224, 186, 1f);
            if (status == "FADE") return TerminalTheme.Orange;
            if (status == "FAIL") return TerminalTheme.Red;
            return score >= 42f ? TerminalTheme.Blue : TerminalTheme.Muted;
        }

        private static Color GetExitPressureColor(string status, float pressure)
        {
            if (status == "DANGER REVERSAL") return TerminalTheme.Red;
            if (status == "EXIT NOW") return TerminalTheme.Orange;
            if (status == "TAKE PROFIT") return TerminalTheme.Amber;
            if (status == "TRIM") return TerminalTheme.Blue;
            return pressure >= 25f ? TerminalTheme.Blue : TerminalTheme.Green;
        }

        private void DrawPriceScale(float scale)
        {
            if (chart == null || Camera.main == null || chart.VisibleMaxPrice <= chart.VisibleMinPrice)
                return;

            Color previous = GUI.color;
            GUI.color = TerminalTheme.Text;
            for (int i = 0; i <= 8; i++)
            {
                float ratio = i / 8f;
                float price = Mathf.Lerp(chart.VisibleMinPrice, chart.VisibleMaxPrice, ratio);
                Rect rect = chart.PriceRect;
                float worldY = Mathf.Lerp(rect.yMin, rect.yMax, ratio);
                Vector3 screen = Camera.main.WorldToScreenPoint(new Vector3(rect.xMin, worldY, 0f));
                float guiX = screen.x / scale;
                float guiY = (Screen.height - screen.y) / scale;
                GUI.Label(new Rect(guiX + 8f, guiY - 9f, 74f, 18f), FormatPrice(price), muted);
            }
            GUI.color = previous;
        }

        private void DrawRightPercentScale(float scale)
        {
            if (chart == null || simulator == null || Camera.main == null || chart.VisibleMaxPrice <= chart.VisibleMinPrice || simulator.LastPrice <= 0f)
                return;

            if (depth == null)
                depth = UnityEngine.Object.FindObjectOfType<DepthRenderer>();

            float right = depth != null && depth.LiquidityRightX > depth.LiquidityLeftX
                ? depth.LiquidityLeftX
                : chart.PriceRect.xMax;
            Rect rect = chart.PriceRect;
            float left = chart.OutputX;
            float rightEdge = Mathf.Max(left, right);
            if (rightEdge <= left)
                rightEdge = rect.xMax;
            Vector2 a = WorldToGui(new Vector3(left, rect.yMax, 0f), scale);
            Vector2 b = WorldToGui(new Vector3(rightEdge, rect.yMin, 0f), scale);
            float minX = Mathf.Min(a.x, b.x);
            float maxX = Mathf.Max(a.x, b.x);
            float minY = Mathf.Min(a.y, b.y);
            float maxY = Mathf.Max(a.y, b.y);

            Color previous = GUI.color;
            List<PricePercentScaleModel.StaticGridLine> lines = PricePercentScaleModel.BuildStaticGrid(simulator.LastPrice, chart.VisibleMinPrice, chart.VisibleMaxPrice, 1f, 1, 240);
            const float majorHeight = 1.3f;
            const float minorHeight = 1f;
            if (Mathf.Max(0f, maxX - minX) > 4f)
            {
                for (int v = 1; v <= 3; v++)
                {
                    float vx = Mathf.Lerp(minX, maxX, v / 4f);
                    DrawSolidRect(new Rect(vx - 0.5f, minY, 1f, maxY - minY), TerminalTheme.Rgb(130, 144, 148, 0.16f));
                }
            }
            for (int i = 0; i < lines.Count; i++)
            {
                PricePercentScaleModel.StaticGridLine line = lines[i];
                float worldY = Mathf.Lerp(rect.yMin, rect.yMax, line.Position01);
                Vector2 point = WorldToGui(new Vector3(rightEdge, worldY, 0f), scale);
                bool major = line.IsMajor;
                Color color = major
                    ? TerminalTheme.Rgb(210, 218, 220, 0.34f)
                    : TerminalTheme.Rgb(130, 144, 148, 0.2f);
                float height = major ? majorHeight : minorHeight;
                float lineMinX = major ? minX : Mathf.Lerp(minX, maxX, 0.36f);
                DrawSolidRect(new Rect(lineMinX, point.y - height * 0.5f, maxX - lineMinX, height), color);
            }
            GUI.color = previous;
        }
    }
}
#endif
