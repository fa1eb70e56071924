/*
 * Parses exchange ticker and universe JSON with light string scanning, debounces typed symbol
 * searches into lookups, and draws the right-hand sidebar columns with their feed-quality
 * diagnostics. Parsing works from the outside in: an object or array is cut out by bracket
 * balancing, then flat entries are matched by regex and read field by field. The drawing methods
 * are meant to run from the IMGUI pass. Each one lays out controls at fixed coordinates from the
 * right edge and toggles shared show-flags that other panels read. The details and rail methods
 * record their screen-pixel rectangles, which FeedQualityPointerBlocked later tests against the
 * mouse to stop clicks from reaching the chart underneath.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Lynx.Trading.Application;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Builds tickers from the flat objects inside result.list, in source order, and skips any
        /// entry that has no symbol or whose lastPrice does not parse.
        /// </summary>
        private static List<SlotTicker> ParseSlotTickers(string json)
        {
            var entries = new List<SlotTicker>(1024);
            // The pattern only matches objects with no nested braces, so an entry that holds a
            // nested object is not matched as a whole.
            var matches = Regex.Matches(
                ExtractJsonArray(ExtractJsonObject(json, "\"result\""), "\"list\""),
                @"\{[^{}]*\}");
            foreach (Match match in matches)
            {
                string entry = match.Value;
                string symbol = ExtractJsonStringValue(entry, "symbol");
                if (string.IsNullOrEmpty(symbol) ||
                    !TryParseFloatValue(ExtractJsonStringValue(entry, "lastPrice"), out float lastPrice))
                    continue;

                // A failed TryParse leaves 0, so a missing turnover, change, high or low counts as
                // zero rather than dropping the entry.
                TryParseFloatValue(ExtractJsonStringValue(entry, "turnover24h"), out float turnover);
                TryParseFloatValue(ExtractJsonStringValue(entry, "price24hPcnt"), out float change);
                TryParseFloatValue(ExtractJsonStringValue(entry, "highPrice24h"), out float high);
                TryParseFloatValue(ExtractJsonStringValue(entry, "lowPrice24h"), out float low);
                // Range is the 24h high-low spread as a percent of the low, for example high 110
                // and low 100 give 10. Without a usable low and high it falls back to the absolute
                // change, so 0.025 becomes 2.5.
                float range = low > 0 && high > low
                    ? (high - low) / low * 100f
                    : Mathf.Abs(change * 100f);
                // The change is stored scaled by 100, so a fraction of 0.025 is kept as 2.5.
                entries.Add(new SlotTicker(symbol, lastPrice, turnover,
                    change * 100f, range));
            }
            return entries;
        }

        /// <summary>
        /// Turns commas into dots and parses with the invariant culture, so "1,5" and "1.5" both
        /// give 1.5. Null or blank text returns false with value 0.
        /// </summary>
        private static bool TryParseFloatValue(string text, out float value)
        {
            return float.TryParse((text ?? string.Empty).Trim().Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Finds the first ordinal occurrence of the key and returns the balanced object that
        /// starts at the next opening brace, or empty when the key is absent.
        /// </summary>
        private static string ExtractJsonObject(string json, string key)
        {
            int keyIndex = (json ?? string.Empty).IndexOf(key,
                StringComparison.Ordinal);
            if (keyIndex < 0) return string.Empty;
            int start = json.IndexOf('{', keyIndex);
            return ExtractJsonBalanced(json, start, '{', '}');
        }

        /// <summary>
        /// Same as ExtractJsonObject but balances square brackets, so it returns the first array at
        /// or after the key.
        /// </summary>
        private static string ExtractJsonArray(string json, string key)
        {
            int keyIndex = (json ?? string.Empty).IndexOf(key,
                StringComparison.Ordinal);
            if (keyIndex < 0) return string.Empty;
            int start = json.IndexOf('[', keyIndex);
            return ExtractJsonBalanced(json, start, '[', ']');
        }

        /// <summary>
        /// Scans from start, counting only the given bracket pair outside string literals, and
        /// returns the text up to the bracket that brings depth back to zero. For example, {"a":{}}
        /// returns all of itself. Unbalanced input, a null or empty string, or a negative start
        /// gives an empty string.
        /// </summary>
        private static string ExtractJsonBalanced(string json, int start,
            char open, char close)
        {
            if (string.IsNullOrEmpty(json) || start < 0) return string.Empty;
            int depth = 0;
            bool quoted = false;
            for (int i = start; i < json.Length; i++)
            {
                char c = json[i];
                // A quote preceded by a backslash does not toggle quoting, so brackets inside
                // strings such as "a{b" are not counted.
                if (c == '"' && (i == 0 || json[i - 1] != '\\')) quoted = !quoted;
                if (quoted) continue;
                if (c == open) depth++;
                else if (c == close)
                {
                    depth--;
                    if (depth == 0) return json.Substring(start, i - start + 1);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the first quoted string value for the key. Unquoted numbers or booleans and
        /// missing keys give an empty string, and an escaped quote inside the value ends the match
        /// early.
        /// </summary>
        private static string ExtractJsonStringValue(string json, string key)
        {
            Match match = Regex.Match(json ?? string.Empty,
                "\\\"" + Regex.Escape(key) + "\\\"\\s*:\\s*\\\"(?<v>[^\\\"]*)\\\"");
            return match.Success ? match.Groups["v"].Value : string.Empty;
        }

        /// <summary>
        /// Maps each normalized symbol under bySymbol to TU, WU or DU. Any other value is ignored,
        /// a later duplicate overwrites an earlier one, and a symbol that normalizes to empty is
        /// skipped.
        /// </summary>
        private static Dictionary<string, string> ParseUniverseMap(string json)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Match item in Regex.Matches(ExtractJsonObject(json, "\"bySymbol\""),
                "\\\"(?<symbol>[^\\\"]+)\\\"\\s*:\\s*\\\"(?<universe>TU|WU|DU)\\\""))
            {
                string symbol = NormalizeSymbol(item.Groups["symbol"].Value);
                string universe = item.Groups["universe"].Value.ToUpperInvariant();
                if (!string.IsNullOrEmpty(symbol)) map[symbol] = universe;
            }
            return map;
        }

        /// <summary>
        /// Reads the first unquoted integer after the key. It returns false when the key is missing
        /// or the digits overflow int.
        /// </summary>
        private static bool TryExtractJsonIntValue(string json, string key, out int value)
        {
            Match match = Regex.Match(json ?? string.Empty,
                "\\\"" + Regex.Escape(key) + "\\\"\\s*:\\s*(?<v>-?\\d+)");
            return int.TryParse(match.Success ? match.Groups["v"].Value : string.Empty,
                NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Accepts only plain decimals such as -12.5. Exponent forms do not match the pattern, so
        /// only their leading digits are captured.
        /// </summary>
        private static bool TryExtractJsonFloatValue(string json, string key, out float value)
        {
            Match match = Regex.Match(json ?? string.Empty,
                "\\\"" + Regex.Escape(key) + "\\\"\\s*:\\s*(?<v>-?\\d+(?:\\.\\d+)?)");
            return float.TryParse(match.Success ? match.Groups["v"].Value : string.Empty,
                NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Debounces typed searches into a lookup. Typing "BT" at time 10 schedules 10.45; the next
        /// frames return until that time; then StartSymbolLookup runs once. The same query is not
        /// looked up again until the text changes or drops below two characters.
        /// </summary>
        private void UpdateAutoSymbolLookup()
        {
            // The flag named searchBingX makes automatic lookup do nothing.
            if (searchBingX) return;
            if (symbolLookupInFlight || string.IsNullOrEmpty(symbolSearch) || simulator == null)
            {
                // Stores the raw text, not the trimmed upper-case query, so a later comparison
                // with the normalized query can restart the 0.45 s wait.
                previousSymbolSearch = symbolSearch;
                return;
            }

            string query = symbolSearch.Trim().ToUpperInvariant();
            // Queries of one character never look anything up, and clearing lastAutoSymbolLookup
            // lets the same query run again after the user retypes it.
            if (query.Length < 2)
            {
                previousSymbolSearch = query;
                lastAutoSymbolLookup = string.Empty;
                return;
            }

            // A changed query restarts the wait, so a lookup starts only after 0.45 s of unscaled
            // time with no further edits.
            if (query != previousSymbolSearch)
            {
                previousSymbolSearch = query;
                nextAutoSymbolLookupTime = Time.unscaledTime + 0.45f;
                return;
            }

            if (query == lastAutoSymbolLookup) return;
            if (Time.unscaledTime < nextAutoSymbolLookupTime) return;

            lastAutoSymbolLookup = query;
            StartSymbolLookup(query, false);
        }

/// <summary>
/// Draws the trading column 198 units in from the right edge. Most buttons only flip show-flags, so
/// the matching windows open and close on later frames.
/// </summary>
private void DrawFastOrders(float width)
        {
            float right = width - 198f;
            GUI.Box(new Rect(right, 58, 188f, 812), GUIContent.none, darkPanelStatic);
            GUI.Label(new Rect(right + 12, 64, 164f, 28), "TRADING", header);
            if (GUI.Button(new Rect(right + 12, 98, 164f, 30), "HOTKEYS", panel))
                showHotKeys = !showHotKeys;
            if (GUI.Button(new Rect(right + 12, 134, 164f, 28), "BYBIT API", panel))
                showApiWindow = !showApiWindow;
            if (GUI.Button(new Rect(right + 12, 170, 164f, 28), "CANCEL ALL", panel))
            {
                // Only the CANCEL ALL button acts directly, and it does nothing when no trade
                // controller is set.
                if (trade != null) trade.CancelAllAndClose(false);
            }
            DrawExitPercentFields(right + 12, 214);
            DrawSetupPreviewToggles(right + 12, 260);
            DrawOrderDefaults(right + 12, 306);

            if (GUI.Button(new Rect(right + 12, 370, 164f, 28), "EXITS", panel))
                showExitOptions = !showExitOptions;
            if (GUI.Button(new Rect(right + 12, 404, 164f, 28), "TRADES HISTORY", panel))
                showTradeHistory = !showTradeHistory;
            if (GUI.Button(new Rect(right + 12, 438, 164f, 28), "PERFORMANCE", panel))
                showPerformanceDashboard = !showPerformanceDashboard;
            // The label reads ON only when detection is enabled and at least one detect is
            // enabled, while the highlight style follows the enabled flag alone.
            string sigLabel = signalDetectorEnabled && CountEnabledSignalDetects() > 0 ? "SIGNALS ON" : "SIGNALS OFF";
            if (GUI.Button(new Rect(right + 12, 472, 164f, 28), sigLabel, signalDetectorEnabled ? tabActive : panel))
                showSignals = !showSignals;
            if (GUI.Button(new Rect(right + 12, 506, 164f, 28), "DETECT LIST " + signalDetectHits.Count.ToString(CultureInfo.InvariantCulture), panel))
                showDetectList = !showDetectList;
            if (GUI.Button(new Rect(right + 12, 540, 104f, 28), "TRADE SETTINGS", panel))
                showMarketDataSettings = !showMarketDataSettings;
            if (GUI.Button(new Rect(right + 120, 540, 56, 28), "SOUNDS", panel))
                showSoundSettings = !showSoundSettings;

            // Looks the feed up lazily and repeats the scene search every frame while none exists.
            if (bybitFeed == null) bybitFeed = FindObjectOfType<BybitPublicFeed>();
            if (bybitFeed != null)
            {
                GUI.color = bybitFeed.IsConnected ? TerminalTheme.Green : TerminalTheme.Amber;
                GUI.Label(new Rect(right + 12, 574, 164f, 22), bybitFeed.Status, header);
                GUI.color = bybitFeed.EnableSpotTradeMarkers ? TerminalTheme.Blue : TerminalTheme.Muted;
                GUI.Label(new Rect(right + 12, 596, 164f, 18), bybitFeed.SpotStatus, muted);
                GUI.color = Color.white;
            }
            if (bybitPrivate != null)
            {
                // Red while live trading is enabled takes priority over green for a connected
                // account; otherwise the label is muted.
                GUI.color = bybitPrivate.TradingEnabled ? TerminalTheme.Red
                    : bybitPrivate.IsConnected ? TerminalTheme.Green : TerminalTheme.Muted;
                GUI.Label(new Rect(right + 12, 614, 164f, 18), bybitPrivate.ModeLabel, muted);
                GUI.color = Color.white;
            }
            DrawBinanceReferenceLamp(right + 12, 634, 164f);

            // An open position for the current symbol swaps the rebound panel for the
            // exit-pressure panel in the same slot.
            bool panelHasTrade = HasCurrentSymbolTrade();
            if (panelHasTrade) DrawExitPressurePanel(right + 12, 662);
            else DrawReboundPanel(right + 12, 662);

            DrawScamRiskPanel(right + 12, 746);
            DrawQualitySlotPanel(right + 12, 830);
            DrawGapHealthPanel(right + 12, 914);
            DrawTiltRiskPanel(right + 12, 998);
        }

        /// <summary>
        /// Draws the indicators rail. Its height grows with the sweep section, which gets whatever
        /// vertical room is left, up to 264 units.
        /// </summary>
        private void DrawTradingIndicatorsPanel(float width)
        {
            float right = width - 198f;
            const float historyActionsHeight = 48f;
            // With a screen height of 1080 and GUI scale 1, 1080 - 32 - 716 - 48 = 284, clamped to
            // 264. At scale 1.25 only 68 is left, and at zero the sweep section is skipped.
            float maxSweepHeight = Mathf.Clamp(
                Screen.height / GetGuiScale() - 32f - 716f - historyActionsHeight,
                0f,
                264f);
            float height = 706f + maxSweepHeight;
            GUI.Box(new Rect(right, 58, 188f, height), GUIContent.none, darkPanelStatic);
            float guiScale = GetGuiScale();
            // Stored in screen pixels, not GUI units, because FeedQualityPointerBlocked compares
            // it with the raw mouse position.
            indicatorsRailScreenRect = new Rect(right * guiScale, 58f * guiScale, 188f * guiScale, height * guiScale);
            if (bybitFeed == null) bybitFeed = FindObjectOfType<BybitPublicFeed>();

            DrawFeedQuality(right + 12, 66);
            DrawSidebarFeedMetrics(right + 12, 170);
            DrawBinanceReferenceLamp(right + 12, 214, 164f);

            // Classic indicators take precedence over the decision panel, which shows only when
            // enabled and outside trade replay.
            if (ClassicIndicatorsVisible)
            {
                bool panelHasTrade = HasCurrentSymbolTrade();
                if (panelHasTrade) DrawExitPressurePanel(right + 12, 246);
                else DrawReboundPanel(right + 12, 246);

                if (SellPressureVisible)
                    DrawScamRiskPanel(right + 12, 330);
                DrawQualitySlotPanel(right + 12, 414);
            }
            else if (DecisionRuntime.Settings.Enabled && !simulator.IsTradeReplay)
            {
                DrawDecisionPanel(right + 12, 246);
            }
            if (GapsVisible)
                DrawGapHealthPanel(right + 12, 498);
            if (TiltVisible)
                DrawTiltRiskPanel(right + 12, 582);

            DrawSymbolHistorySummary(right + 12, 666);
            if (maxSweepHeight > 0f)
            {
                // The content area is fixed at 164 by 264, so the scroll bar is needed only when
                // the viewport is shorter than that.
                sweepSidebarScroll = GUI.BeginScrollView(
                    new Rect(right + 4, 764, 184f, maxSweepHeight),
                    sweepSidebarScroll,
                    new Rect(0, 0, 164f, 264f),
                    false,
                    false,
                    GUIStyle.none,
                    GUI.skin.verticalScrollbar);
                DrawSweepSidebar(0f, 0f);
                GUI.EndScrollView();
            }
            DrawBookDynamics(width);

        }

        #region Feed Quality

        /// <summary>
        /// True when the mouse is over any recorded sidebar or details rectangle, or when training
        /// blocks the pointer. The Y axis is flipped because Input uses a bottom-left origin and
        /// the stored rectangles use a top-left one.
        /// </summary>
        public static bool FeedQualityPointerBlocked
        {
            get
            {
                Vector2 mouse = new Vector2(
                    Input.mousePosition.x,
                    Screen.height - Input.mousePosition.y);
                return TrainingPointerBlocked ||
                    indicatorsRailScreenRect.Contains(mouse) ||
                    feedQualityDetailsScreenRect.Contains(mouse) ||
                    decisionDetailsScreenRect.Contains(mouse) ||
                    bookDynamicsScreenRect.Contains(mouse);
            }
        }

        /// <summary>
        /// Builds a FeedQuality snapshot from the mark price, the entry quote, the chart's last
        /// rendered trade and the feed queue.
        /// </summary>
        private FeedQuality CurrentFeedQuality()
        {
            string symbol = simulator != null ? simulator.CurrentSymbol : string.Empty;
            // The age starts at infinity, so it reads N/A when nothing supplies a value.
            long exchangeMs = 0L; float snapshotAge = float.PositiveInfinity;
            simulator?.TryGetTradableMarkPriceForSymbol(symbol, out _, out exchangeMs, out snapshotAge);
            // When a trade controller exists, the entry-quote call overwrites the age taken from
            // the mark price. Otherwise the mark-price age stays.
            bool hasQuote = trade != null && trade.TryGetEntryQuote(out _, out snapshotAge);
            // The rendered trade time is used only when the chart last drew the current symbol, so
            // a stale chart of another symbol reports 0.
            bool valid = chart != null && NormalizeSymbol(chart.LastRenderedSymbol) == NormalizeSymbol(symbol);
            return new FeedQuality(hasQuote, snapshotAge, exchangeMs,
                valid ? chart.LastRenderedTradeTimeMs : 0L,
                bybitFeed != null && bybitFeed.IsConnected,
                chart != null && chart.IsFollowingLive,
                bybitFeed != null ? bybitFeed.PendingTradeCount : 0);
        }

        /// <summary>
        /// Shows ages under a second in milliseconds and longer ones in seconds: 0.25 gives "250
        /// ms" and 2.34 gives "2.3 s". Infinity and NaN give N/A.
        /// </summary>
        private static string FeedAgeText(float seconds)
        {
            if (float.IsInfinity(seconds) || float.IsNaN(seconds)) return "N/A";
            return seconds < 1f
                ? (seconds * 1000f).ToString("0", CultureInfo.InvariantCulture) + " ms"
                : seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s";
        }

        /// <summary>
        /// Two muted lines under the feed lamp: how long ago the last tradable trade arrived, and
        /// the chart's visual tick rate.
        /// </summary>
        private void DrawSidebarFeedMetrics(float x, float y)
        {
            if (simulator == null) return;
            float age = simulator.LastTradablePriceAgeSeconds;
            GUI.Label(new Rect(x, y, 164f, 18f), "Last trade " + (float.IsInfinity(age) ? "-" : age.ToString("0.0", CultureInfo.InvariantCulture) + "s ago"), muted);
            GUI.Label(new Rect(x, y + 20f, 164f, 18f), "Visual rate " + simulator.VisualTicksPerSecond.ToString("0", CultureInfo.InvariantCulture) + "/s", muted);
        }

        /// <summary>
        /// Closed trades of the current symbol in the current mode (real or emulation): count, win
        /// rate and net P&amp;L, recounted once a second or when the symbol or mode changes.
        /// </summary>
        private void DrawSymbolHistorySummary(float x, float y)
        {
            if (trade == null || simulator == null) return;
            string symbol = NormalizeSymbol(simulator.CurrentSymbol);
            bool real = trade.RealTradingEnabled;
            if (symbol != summarySymbol || real != summaryReal || Time.unscaledTime >= nextSymbolHistoryRefresh)
            {
                int count = 0, wins = 0;
                float pnl = 0f;
                foreach (var record in trade.TradeHistory)
                {
                    if (record.IsReal != real || NormalizeSymbol(record.Symbol) != symbol) continue;
                    count++;
                    if (record.PnlUsd > 0f) wins++;
                    pnl += record.PnlUsd;
                }
                summarySymbol = symbol;
                summaryReal = real;
                summaryTradesText = count.ToString(CultureInfo.InvariantCulture);
                summaryWinText = count == 0 ? "-" : (wins * 100f / count).ToString("0", CultureInfo.InvariantCulture) + "%";
                summaryPnlText = count == 0 ? "-" : pnl.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture) + " USDT";
                summaryPnlColor = count == 0 ? TerminalTheme.Muted : pnl < 0f ? TerminalTheme.Red : TerminalTheme.Green;
                nextSymbolHistoryRefresh = Time.unscaledTime + 1f;
            }
            GUI.Label(new Rect(x, y, 164f, 18f), real ? "SYMBOL HISTORY · REAL" : "SYMBOL HISTORY · EMU", header);
            DrawSymbolHistoryRow(x, y + 20f, "Trades", summaryTradesText, TerminalTheme.Text, "Closed trades on this symbol in the current mode");
            DrawSymbolHistoryRow(x, y + 40f, "Win", summaryWinText, TerminalTheme.Text, "Share of those trades closed in profit");
            DrawSymbolHistoryRow(x, y + 60f, "PnL", summaryPnlText, summaryPnlColor, "Net result of those trades after fees");
        }

        private void DrawFeedQuality(float x, float y)
        {
            // Charts that are neither legacy nor offline training get a short data/account stub
            // with a reconnect button instead of the lamp.
            if (simulator != null && !simulator.IsLegacyBybitChart && !simulator.IsOfflineTraining)
            {
                if (GUI.Button(new Rect(x, y, 164f, 24f), "DATA / ACCOUNT  >", panel))
                    showFeedQualityDetails = !showFeedQualityDetails;
                GUI.Label(new Rect(x, y + 32f, 164f, 40f), "History coverage unverified\nClick for full status", muted);
                if (GUI.Button(new Rect(x, y + 80f, 164f, 22f), "Reconnect public feed", panel))
                    MarketRouter.BingX.Reconnect(simulator.CurrentInstrument);
                return;
            }

            Color lampColor = feedQualityLamp.IsRed ? TerminalTheme.Red : TerminalTheme.Green;
            if (GUI.Button(new Rect(x, y, 164f, 24), "FEED QUALITY  >", panel))
                showFeedQualityDetails = !showFeedQualityDetails;

            // Builds the lamp texture once and reuses it. The alpha is 15.5 minus the distance
            // from the center, clamped to 0..1, so pixels within 14.5 units are opaque and the
            // edge fades over one pixel into a round dot that GUI.color then tints.
            if (feedQualityLampTexture == null)
            {
                feedQualityLampTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                Color[] pixels = new Color[32 * 32];
                for (int row = 0; row < 32; row++)
                    for (int column = 0; column < 32; column++)
                        pixels[row * 32 + column] = new Color(1f, 1f, 1f, Mathf.Clamp01(15.5f - Vector2.Distance(new Vector2(column, row), new Vector2(15.5f, 15.5f))));
                feedQualityLampTexture.SetPixels(pixels);
                feedQualityLampTexture.Apply();
            }
            GUI.color = lampColor;
            GUI.DrawTexture(new Rect(x, y + 35, 18f, 18f), feedQualityLampTexture);
            GUI.Label(new Rect(x + 26, y + 32, 138f, 24f), feedQualityLamp.IsRed ? "FEED RISK" : "STABLE", header);
            GUI.color = Color.white;
            GUI.Label(new Rect(x, y + 62, 164f, 17f), feedQualityLamp.IsRed
                ? "Sustained feed issue"
                : "No sustained feed risk", muted);
            GUI.Label(new Rect(x, y + 80, 164f, 17f), "Click for diagnostics", muted);
        }

        /// <summary>
        /// Draws one of three detail windows. Contract protection wins when contract execution is
        /// on outside training, then the status window for non-legacy charts, and otherwise the
        /// legacy diagnostics list.
        /// </summary>
        private void DrawFeedQualityDetails(float width)
        {
            // Cleared every frame so a closed window stops blocking pointer input.
            feedQualityDetailsScreenRect = default;
            if (!showFeedQualityDetails || !HasActiveChart()) return;
            if (TerminalExchangeSessions.ContractExecutionEnabled &&
                !TrainingSession.Enabled && !simulator.IsOfflineTraining)
            {
                DrawContractProtectionDetails(width);
                return;
            }
            if (!simulator.IsLegacyBybitChart && !simulator.IsOfflineTraining)
            {
                float detailX = Mathf.Max(8f, width - 690f);
                string bingxStatus = MarketRouter.BingX.Status(simulator.CurrentInstrument)
                    .Replace("; ", "\n");
                GUIStyle bingxText = new GUIStyle(muted)
                {
                    wordWrap = true
                };
                // The status text is measured at the 416-unit content width and the visible part
                // is capped at 140, so longer text scrolls. A text height of 200 gives a window
                // 140 + 374 = 514 units tall.
                float textHeight = bingxText.CalcHeight(new GUIContent(bingxStatus), 416f);
                float visibleHeight = Mathf.Min(textHeight, 140f);
                var detailsRect = new Rect(detailX, 66, 460,
                    visibleHeight + 374f);
                float guiScale = GetGuiScale();
                feedQualityDetailsScreenRect = new Rect(detailsRect.x * guiScale,
                    detailsRect.y * guiScale, detailsRect.width * guiScale,
                    detailsRect.height * guiScale);
                GUI.Box(detailsRect,
                    GUIContent.none, darkPanelStatic);
                GUI.Label(new Rect(detailX + 12, 76, 390, 24),
                    "BINGX DATA / " + simulator.CurrentInstrument.Symbol, header);
                if (GUI.Button(new Rect(detailX + 422, 74, 26, 24), "X", panel))
                    showFeedQualityDetails = false;
                bingxDetailsScroll = GUI.BeginScrollView(
                    new Rect(detailX + 12, 110, 436, visibleHeight), bingxDetailsScroll,
                    new Rect(0, 0, 416, textHeight));
                GUI.Label(new Rect(0, 0, 416, textHeight), bingxStatus, bingxText);
                GUI.EndScrollView();
                GUI.Label(new Rect(detailX + 12, 112 + visibleHeight, 436, 40),
                    "Saved observations only. Exchange completeness is unverified.",
                    bingxText);
                DrawTabAccount(new Rect(detailX + 12, 156 + visibleHeight, 436, 270));
                return;
            }
            // The legacy window is fixed at 340 by 405, placed 550 units in from the right but
            // never less than 8 units from the left edge.
            float x = Mathf.Max(8f, width - 550f);
            var panelRect = new Rect(x, 66, 340, 405);
            float guiScaleLegacy = GetGuiScale();
            feedQualityDetailsScreenRect = new Rect(panelRect.x * guiScaleLegacy,
                panelRect.y * guiScaleLegacy, panelRect.width * guiScaleLegacy,
                panelRect.height * guiScaleLegacy);
            GUI.Box(panelRect, GUIContent.none, darkPanelStatic);
            GUI.Label(new Rect(x + 12, 76, 272, 24), "FEED QUALITY В· BYBIT", header);
            if (GUI.Button(new Rect(x + 302, 74, 26, 24), "X", panel)) showFeedQualityDetails = false;

            FeedQuality quality = CurrentFeedQuality();
            GUI.Label(new Rect(x + 12, 110, 316, 22),
                "Now: " + (trade != null && trade.UsesExecutionBook ? trade.ExecutionBlockReason : quality.Reason),
                label);
            GUI.Label(new Rect(x + 12, 140, 316, 20),
                "Execution book age: " + FeedAgeText(quality.PriceAgeSeconds), muted);
            GUI.Label(new Rect(x + 12, 163, 316, 20),
                "Entry gate: " + (quality.CanUsePrice ? "OPEN" : "BLOCKED") +
                " В· book max 1.5 s", muted);
            GoCacheV2Client transport = bybitFeed != null ? bybitFeed.GoTransport : null;
            bool sameSymbol = bybitFeed != null && simulator != null &&
                NormalizeSymbol(bybitFeed.SubscribedSymbol) ==
                NormalizeSymbol(simulator.CurrentSymbol);
            // With no transport all timestamps are 0, and each latency line then falls back to
            // N/A.
            var timing = transport?.LatestTiming ?? (0L, 0L, 0L);
            long exchangeMs = timing.exchange;
            long receivedMs = timing.app;
            long publishedMs = timing.local;
            // This flag is true only when the cache URL is an absolute loopback address. When it
            // is false, both latency lines report the remote clock as unknown.
            bool loopbackCache = bybitFeed != null &&
                Uri.TryCreate(bybitFeed.goCacheV2Url, UriKind.Absolute, out Uri cacheUri) &&
                cacheUri.IsLoopback;
            string exchangeLatency = "N/A (clock not calibrated)";
            if (sameSymbol && exchangeMs > 0L && receivedMs > 0L && ExchangeClock.IsReady && loopbackCache)
            {
                // The receive time is corrected by the local clock offset. Received 1000050, local
                // ahead 20 and exchange 1000000 give 30 ms. A result below minus the uncertainty
                // is reported as a mismatch, and smaller negatives show as 0.
                double earliest = receivedMs - ExchangeClock.LocalAheadMs - exchangeMs;
                exchangeLatency = earliest < -ExchangeClock.UncertaintyMs
                    ? "Clock mismatch"
                    : Math.Max(0d, earliest).ToString("0") + " В±" +
                      ExchangeClock.UncertaintyMs.ToString("0") + " ms";
            }
            else if (!loopbackCache) exchangeLatency = "N/A (remote clock unknown)";
            // The cache hop uses only the cache's own timestamps, so no clock correction is
            // applied. A hop of exactly 0 is shown as under 1 ms.
            long cacheHop = publishedMs - receivedMs;
            string cacheLatency = !sameSymbol || receivedMs <= 0L || publishedMs <= 0L
                ? "N/A"
                : !loopbackCache
                    ? "N/A (remote clock unknown)"
                : cacheHop < 0L
                    ? "Clock mismatch"
                    : cacheHop == 0L
                        ? "<1 ms (local cache)"
                        : cacheHop.ToString() + " ms";
            GUI.Label(new Rect(x + 12, 193, 316, 20),
                "Trade в†’ cache: " + exchangeLatency, muted);
            GUI.Label(new Rect(x + 12, 216, 316, 20),
                "Cache в†’ terminal: " + cacheLatency, muted);
            // The last trade age comes from the mark-price age, not from the entry-quote age used
            // in the quality snapshot above.
            simulator.TryGetTradableMarkPriceForSymbol(
                simulator.CurrentSymbol, out _, out _,
                out float currentPriceAge);
            GUI.Label(new Rect(x + 12, 239, 316, 20),
                "Last trade age: " + (ExchangeClock.IsReady
                    ? FeedAgeText(currentPriceAge)
                    : "N/A (clock unknown)"), muted);
            GUI.Label(new Rect(x + 12, 262, 316, 20),
                "Last trade-stream packet: " + FeedAgeText(
                    transport?.LastPacketAgeSeconds ?? float.PositiveInfinity), muted);
            GUI.Label(new Rect(x + 12, 285, 316, 20),
                "Queue: ingress " + (transport?.PendingTrades ?? 0) +
                " В· apply " + (bybitFeed?.PendingTradeCount ?? 0), muted);
            GUI.Label(new Rect(x + 12, 308, 316, 20),
                "Chart lag: " + (chart != null && !chart.IsFollowingLive
                    ? "HISTORY VIEW"
                    : quality.RenderLagMs < 0
                        ? "N/A"
                        : quality.RenderLagMs.ToString() + " ms"), muted);
            GUI.Label(new Rect(x + 12, 331, 316, 20),
                !ExchangeClock.IsReady
                    ? "Exchange clock: calibrating / unavailable"
                    : "Local clock ahead: " + ExchangeClock.LocalAheadMs.ToString("+0;-0;0") +
                      " В±" + ExchangeClock.UncertaintyMs.ToString("0") + " ms", muted);
            GUI.Label(new Rect(x + 12, 354, 316, 38),
                "Buy: ask depth В· Sell: bid depth.\nBook age includes clock uncertainty.", muted);
            ExecutionBook book = simulator.GetExecutionBook(simulator.CurrentSymbol);
            // Best bid and ask are shown only when the book exists and is at most 1.5 s old, the
            // same limit quoted on the entry-gate line.
            if (book != null && book.Age <= 1.5f)
                GUI.Label(new Rect(x + 12, 386, 316, 20),
                    "Bid " + FormatPrice(book.Bids[0].Price) + "  В·  Ask " +
                    FormatPrice(book.Asks[0].Price), label);
            GUI.Label(new Rect(x + 12, 405, 316, 40),
                bybitFeed != null ? bybitFeed.Status : "No feed", muted);
        }

        /// <summary>
        /// In profit-days mode, the licensed position decides: it must exist and be on the current
        /// symbol. Otherwise the local trade controller's position state is used.
        /// </summary>
        private bool HasCurrentSymbolTrade()
        {
            if (licenseClient != null && licenseClient.ProfitDaysSelected)
                return licenseClient.ProfitDaysHasPosition &&
                    licenseClient.ProfitDaysState.position.symbol == simulator?.CurrentSymbol;
            return trade != null && trade.HasPosition;
        }

        /// <summary>
        /// Draws the reference lamp as a 10-unit square at 34% alpha with a solid 6-unit square
        /// centered inside. The status text is tinted the same, and GUI.color is reset afterwards
        /// so later controls are not tinted.
        /// </summary>
        private void DrawBinanceReferenceLamp(float x, float y, float width)
        {
            string text = ResolveBinanceReferenceLampText(out Color color);
            DrawSolidRect(new Rect(x, y + 4, 10f, 10f), new Color(color.r, color.g, color.b, 0.34f));
            DrawSolidRect(new Rect(x + 2, y + 6, 6f, 6f), color);
            GUI.color = color;
            GUI.Label(new Rect(x + 16f, y, width - 16f, 18f), text, muted);
            GUI.color = Color.white;
        }

        #endregion
    }
}
