/*
 * Draws the terminal's workspace panels with Unity IMGUI: signal detector switches, the detect
 * list, filtered trade history, data, exit, connection, account and sound settings, and a
 * performance summary. Every method both draws its controls and applies edits in the same call, so
 * toggles and text buffers are read back into partial-class fields or pushed into the trade object
 * as they are drawn. State is shared across the partial class: the trade object, per-field text
 * buffers, scroll positions and the exchange clients. Long lists are drawn inside scroll views at
 * a fixed 24px row height, and the history view draws only the rows near the visible window.
 * Settings panels fill empty text buffers from the trade object first, then parse the buffers back
 * into it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Globalization;
using Lynx.ChartData.Canonical;
using Lynx.ChartData.Contracts;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.Bybit;
using Lynx.TradingAdapters.BingX;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;
namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Puts three preset buttons in one 28px row, then four checkbox rows 34px apart beneath
        /// it, with the rows no wider than 580px.
        /// </summary>
        private void DrawSignalGlobalControls(float x, float y, float width)
        {
            if (GUI.Button(new Rect(x, y, 142f, 28f), "+ ADD SIGNAL", tabInactive))
            {
                AddSignalDetect();
            }
            if (GUI.Button(new Rect(x + 152f, y, 136f, 28f), new GUIContent("SAVE PRESET", "Export all signals and global filters to a file."), tabInactive))
            {
                TransferSignalPreset(save: true);
            }
            if (GUI.Button(new Rect(x + 298f, y, 136f, 28f), new GUIContent("LOAD PRESET", "Replace signals from a file. Current settings are backed up automatically."), tabInactive))
            {
                TransferSignalPreset(save: false);
            }
            var panelWidth = Mathf.Min(width, 580f);
            var nextEnabled = DrawSignalCheckRow(x, y + 34f, panelWidth, "Detector enabled", signalDetectorEnabled);
            var nextHotOnly = DrawSignalCheckRow(x, y + 68f, panelWidth, "Hot Universe Only", signalHotUniverseOnly);
            var nextRestore = DrawSignalCheckRow(x, y + 102f, panelWidth, "Restore on signal", restoreOnSignal);
            // The recording flag lives on TrainingRecorder, not in this class, so it is applied on
            // its own and is not part of the save below.
            var nextRecord = DrawSignalCheckRow(x, y + 136f, panelWidth, "Record episodes (60s + 5m)", TrainingRecorder.AutoRecord);
            if (nextRecord != TrainingRecorder.AutoRecord) TrainingRecorder.AutoRecord = nextRecord;
            // Only a change to one of the three detector flags stores them, sets
            // signalDetectorUniverseRevision to -1 and saves the detect list to disk, so an
            // unchanged frame does no disk write.
            if (nextEnabled != signalDetectorEnabled ||
                nextHotOnly != signalHotUniverseOnly ||
                nextRestore != restoreOnSignal)
            {
                signalDetectorEnabled = nextEnabled;
                signalHotUniverseOnly = nextHotOnly;
                restoreOnSignal = nextRestore;
                signalDetectorUniverseRevision = -1;
                SaveSignalDetectsToDisk();
            }
        }
        void DrawWorkspaceSignalsContent(Rect inner)
        {
            // IMGUI paints in call order, so the tooltip is drawn after the dashboard to appear on
            // top of it.
            DrawSignalsDashboard(inner);
            DrawTooltip(Screen.width, Screen.height);
        }
        void DrawWorkspaceDetectsContent(Rect inner, float tableOffset = 42f)
        {
            GUI.Label(new Rect(inner.x, inner.y, 220f, 22f), "DETECT LIST", header);
            float lineOffset = inner.y + tableOffset;
            float footWidth = Mathf.Min(inner.width, 1450f);
            // Below 680px of usable width the table columns would not fit, so the compact list
            // takes the whole height and the table path is skipped.
            if (footWidth < 680f)
            {
                DrawCompactDetectList(inner.x, lineOffset, footWidth, Mathf.Max(36f, inner.height - tableOffset));
                return;
            }
            DrawDetectListHeader(inner.x, lineOffset, footWidth);
            var viewport = new Rect(inner.x, lineOffset + 28f, footWidth, Mathf.Max(36f, inner.height - tableOffset - 32f));
            // Content is at least as tall as the viewport, so an empty or short list still fills
            // the scroll area.
            var contentHeight = Mathf.Max(viewport.height, signalDetectHits.Count * 24f);
            var content = new Rect(0f, 0f, footWidth - 18f, contentHeight);
            detectListScroll = GUI.BeginScrollView(viewport, detectListScroll, content);
            // Walks the hits from last to first so the last element lands in row 0: with 3 hits,
            // i=2 draws at y=0 and i=0 draws at y=48.
            for (var i = signalDetectHits.Count - 1; i >= 0; i--)
            {
                var row = signalDetectHits.Count - 1 - i;
                DrawDetectListRow(0f, row * 24f, content.width, signalDetectHits[i]);
            }
            GUI.EndScrollView();
        }
        void DrawWorkspaceHistoryContent(Rect inner)
        {
            // Order matters here: filters are drawn before the list is built from them, the totals
            // are taken from that same list, and the coin rows are prepared from it before the row
            // count is chosen.
            GUI.Label(new Rect(inner.x, inner.y, 220f, 22f), "TRADES HISTORY", header);
            DrawTradeArchiveActions(inner.x + inner.width - 252f, inner.y - 2f, 252f);
            float footWidth = Mathf.Min(inner.width, 1450f);
            DrawCoinTradesControls(inner.x + footWidth, inner.y + 32f);
            var filterY = inner.y + 82f;
            DrawTradeHistoryFilters(inner.x, filterY, footWidth);
            var baseList = BuildFilteredTradeHistory(false);
            int modeHistoryCount = CurrentModeHistoryCount();
            float filteredPnl = CalculateTradeHistoryTotalPnl(baseList);
            // With no trade object the balance shows as 0.
            DrawTradeHistoryFilterSummary(inner.x, filterY, footWidth, trade != null ? trade.balanceUsd : 0f, baseList.Count, modeHistoryCount, filteredPnl);
            PrepareCoinTradeRows(baseList);
            // In coin mode the rows come from coinTradeRows, so the row count and the draw call
            // below both switch on coinTradesEnabled.
            int viewCount = coinTradesEnabled ? coinTradeRows.Count : baseList.Count;
            float historyTop = filterY + 104f;
            DrawHistoryHeader(inner.x, historyTop, footWidth);
            Rect viewport = new Rect(inner.x, historyTop + 28f, footWidth, Mathf.Max(36f, inner.y + inner.height - historyTop - 28f));
            var contentHeight = Mathf.Max(viewport.height, viewCount * 24f);
            // Content is at least 1220px wide, so a narrower panel gets horizontal scrolling
            // instead of squeezed columns.
            Rect content = new Rect(0, 0, Mathf.Max(1220f, footWidth - 18f), contentHeight);
            historyScroll = GUI.BeginScrollView(viewport, historyScroll, content);
            // Only the rows near the scroll window are drawn, with one extra row above and three
            // below. Example: scroll y=240 and viewport height 300 give first=9, visibleRows=16
            // and last=min(viewCount, 25).
            int first = Mathf.Max(0, Mathf.FloorToInt(historyScroll.y / 24f) - 1);
            int visibleRows = Mathf.CeilToInt(viewport.height / 24f) + 3;
            int last = Mathf.Min(viewCount, first + visibleRows);
            for (int i = first; i < last; i++)
            {
                if (coinTradesEnabled)
                    DrawCoinTradeRow(0, i * 24f, content.width, i);
                else
                    DrawHistoryRow(0, i * 24f, content.width, baseList[i]);
            }
            GUI.EndScrollView();
        }
        void DrawWorkspacePerformanceContent(Rect inner)
        {
            // The embedded dashboard is capped at 700x354 whatever the panel size.
            DrawPerformanceDashboardEmbedded(inner.x, inner.y, Mathf.Min(700f, inner.width), Mathf.Min(354f, inner.height));
        }
        void DrawWorkspaceSettingsContent(Rect inner)
        {
            DrawTradeSettingsDashboard(inner);
        }
        void DrawWorkspaceApiContent(Rect inner)
        {
            DrawConnectionsDashboard(inner);
        }
        void DrawWorkspaceSoundsContent(Rect inner)
        {
            DrawSoundsDashboard(inner);
        }
        void DrawWorkspaceDataSettings(float x, float y, float w, float h)
        {
            GUI.Box(new Rect(x, y, w, h), GUIContent.none, panelStatic);
            GUI.Label(new Rect(x + 12f, y + 10f, w - 24f, 22f), "DATA SETTINGS", header);
            // The checkbox edits a local copy, and the result is written back to
            // showSpotTradeMarkers on every pass.
            var spotMarkerEnabled = showSpotTradeMarkers;
            DrawCheckbox(new Rect(x + 14f, y + 48f, 18f, 18f), ref spotMarkerEnabled);
            GUI.Label(new Rect(x + 40f, y + 44f, 180f, 24f), "SHOW SPOT TRADES", muted);
            showSpotTradeMarkers = spotMarkerEnabled;
            GUI.Label(new Rect(x + 14f, y + 86f, 78f, 20f), "SPOT PAIR", muted);
            spotTradeSymbolText = DrawTextField(new Rect(x + 96f, y + 78f, 128f, compactControlHeight), spotTradeSymbolText, 18);
            // The spot pair text only affects market data when APPLY is pressed; typing alone
            // changes nothing.
            if (GUI.Button(new Rect(x + 236f, y + 78f, 78f, 28f), "APPLY", panel))
                ApplyMarketDataSettings();
            maxOpenChartsText = DrawSignalTextField(x + 14f, y + 122f, 100f, "MaxCharts", maxOpenChartsText, "Maximum open chart slots.");
            // Text that does not parse as an invariant-culture integer keeps the previous
            // maxOpenCharts. Parsed values are clamped to 1..24, so "30" becomes 24 and "0"
            // becomes 1.
            if (int.TryParse(maxOpenChartsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedCharts))
                maxOpenCharts = Mathf.Clamp(parsedCharts, 1, 24);
            // The stored policy is clamped into the range from Block (0) to FIFO (1) before it is
            // handed to the toolbar, so an out-of-range stored value still selects a valid tab.
            // The toolbar's result replaces it.
            chartLimitPolicy = GUI.Toolbar(
                new Rect(x + 132f, y + 144f, 120f, 26f),
                Mathf.Clamp(chartLimitPolicy, 0, 1),
                chartLimitPolicyLabels,
                tabInactive);
            // Data settings are written only when SAVE is pressed. The chart limit and policy
            // above take effect in memory at once.
            if (GUI.Button(new Rect(x + 268f, y + 142f, 78f, 28f), "SAVE", panel))
                SaveRuntimeModeSettings();
        }
        void DrawWorkspaceExitSettings(float x, float y, float w, float h)
        {
            GUI.Box(new Rect(x, y, w, h), GUIContent.none, panelStatic);
            GUI.Label(new Rect(x + 12f, y + 10f, w - 24f, 22f), "EXIT OPTIONS", header);
            // With no trade object only the empty panel and its title are drawn.
            if (trade == null) return;
            // An empty buffer is refilled from the trade's current value, percents with up to
            // three decimals and second counts with one. A field the user clears therefore shows
            // the live value again on the next pass.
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

            float row = y + 48f;
            GUI.Label(new Rect(x + 14f, y + 48f, 34f, 20f), "TP", muted);
            tpPercentText = DrawTextField(new Rect(x + 50f, y + 42f, 78f, compactControlHeight), tpPercentText, 8);
            GUI.Label(new Rect(x + 146f, y + 48f, 34f, 20f), "SL", muted);
            slPercentText = DrawTextField(new Rect(x + 180f, y + 42f, 78f, compactControlHeight), slPercentText, 8);
            GUI.Label(new Rect(x + 274f, y + 48f, 54f, 20f), "L-SL", muted);
            limitSlPercentText = DrawTextField(new Rect(x + 330f, y + 42f, 70f, compactControlHeight), limitSlPercentText, 8);
            row += 46f;

            // Smart SL always edits the trade's own flag, on every account type.
            bool smartOn = trade.smartStopLossEnabled;
            DrawCheckbox(new Rect(x + 14f, row + 2f, 18f, 18f), ref smartOn);
            GUI.Label(new Rect(x + 40f, row, 180f, 20f), "Smart SL", header);
            row += 28f;
            GUI.Label(new Rect(x + 14f, row + 7f, 82f, 20f), "Lookback", muted);
            smartSlLookbackText = DrawTextField(new Rect(x + 102f, row, 70f, compactControlHeight), smartSlLookbackText, 8);
            GUI.Label(new Rect(x + 188f, row + 7f, 64f, 20f), "Buffer", muted);
            smartSlBufferText = DrawTextField(new Rect(x + 256f, row, 62f, compactControlHeight), smartSlBufferText, 8);
            GUI.Label(new Rect(x + 330f, row + 7f, 48f, 20f), "Max", muted);
            smartSlMaxRiskText = DrawTextField(new Rect(x + 376f, row, Mathf.Max(34f, w - 390f), compactControlHeight), smartSlMaxRiskText, 8);
            row += 46f;

            // On a BingX account chart the Trailing and TP Decay checkboxes edit the entry-time
            // flags BingXEntryTrailing and BingXEntryDecay, and the labels change to say they
            // apply to new entries.
            bool trailingOn = IsBingXAccountChart
                ? BingXEntryTrailing
                : trade.trailingStopEnabled;
            DrawCheckbox(new Rect(x + 14f, row + 2f, 18f, 18f), ref trailingOn);
            GUI.Label(new Rect(x + 40f, row, 180f, 20f), IsBingXAccountChart ? "Trailing on new entry" : "Trailing Stop", header);
            row += 28f;
            GUI.Label(new Rect(x + 14f, row + 7f, 86f, 20f), "Activation", muted);
            trailingActivationText = DrawTextField(new Rect(x + 104f, row, 72f, compactControlHeight), trailingActivationText, 8);
            GUI.Label(new Rect(x + 196f, row + 7f, 76f, 20f), "Distance", muted);
            trailingDistanceText = DrawTextField(new Rect(x + 276f, row, 72f, compactControlHeight), trailingDistanceText, 8);
            row += 46f;

            bool tpDecayOn = IsBingXAccountChart
                ? BingXEntryDecay
                : trade.tpDecayEnabled;
            DrawCheckbox(new Rect(x + 14f, row + 2f, 18f, 18f), ref tpDecayOn);
            GUI.Label(new Rect(x + 40f, row, 180f, 20f), IsBingXAccountChart ? "TP decay on new entry" : "TP Decay", header);
            row += 28f;
            GUI.Label(new Rect(x + 14f, row + 7f, 60f, 20f), "After", muted);
            tpDecayAfterText = DrawTextField(new Rect(x + 78f, row, 64f, compactControlHeight), tpDecayAfterText, 8);
            GUI.Label(new Rect(x + 158f, row + 7f, 54f, 20f), "To TP", muted);
            tpDecayToText = DrawTextField(new Rect(x + 218f, row, 64f, compactControlHeight), tpDecayToText, 8);
            GUI.Label(new Rect(x + 298f, row + 7f, 66f, 20f), "Duration", muted);
            tpDecayDurationText = DrawTextField(new Rect(x + 366f, row, Mathf.Max(44f, w - 380f), compactControlHeight), tpDecayDurationText, 8);
            row += 48f;

            // Every pass parses all buffers and pushes them into the trade, passing the trade's
            // current value as the fallback for each field. No separate save step is needed.
            trade.SetDefaultExitPercents(ParsePercentOrDefault(tpPercentText, trade.defaultTakeProfitPercent), ParsePercentOrDefault(slPercentText, trade.defaultStopLossPercent));
            trade.SetLimitStopLossPercent(ParsePercentOrDefault(limitSlPercentText, trade.limitStopLossPercent));
            if (IsBingXAccountChart)
            {
                BingXEntryTrailing = trailingOn;
                BingXEntryDecay = tpDecayOn;
            }
            // On a BingX account chart the trade's own trailing and decay flags are passed back
            // unchanged, so only the entry-time flags set above change. The activation, distance
            // and decay numbers still come from the text fields on every account type.
            trade.SetExitManagement(
                IsBingXAccountChart ? trade.trailingStopEnabled : trailingOn,
                ParsePercentOrDefault(trailingActivationText, trade.trailingStopActivationPercent),
                ParsePercentOrDefault(trailingDistanceText, trade.trailingStopDistancePercent),
                IsBingXAccountChart ? trade.tpDecayEnabled : tpDecayOn,
                ParsePercentOrDefault(tpDecayAfterText, trade.tpDecayAfterSeconds),
                ParsePercentOrDefault(tpDecayToText, trade.tpDecayToPercent),
                ParsePercentOrDefault(tpDecayDurationText, trade.tpDecayDurationSeconds));
            trade.SetSmartStopLoss(
                smartOn,
                ParsePercentOrDefault(smartSlLookbackText, trade.smartStopLossLookbackSeconds),
                ParsePercentOrDefault(smartSlBufferText, trade.smartStopLossBufferPercent),
                ParsePercentOrDefault(smartSlMaxRiskText, trade.smartStopLossMaxRiskPercent));
        }
        /// <summary>
        /// &amp;&amp; binds tighter than ||. BingX is used for a BingX account chart, or when
        /// searchBingX is set and the simulator is missing or reports no active symbol.
        /// </summary>
        bool TradingModeUsesBingX => IsBingXAccountChart ||
                                     simulator?.HasActiveSymbol != true && searchBingX;
        /// <summary>
        /// A trade object decides on its own through RealExecutionSelected. Without one, real mode
        /// means either exchange client reports trading enabled, and a missing client counts as not
        /// enabled.
        /// </summary>
        bool SelectedTradingModeEnabled => trade != null
            ? trade.RealExecutionSelected
            : bybitPrivate?.TradingEnabled == true || BingxRoot?.BingXTradingEnabled == true;

        void SwitchConnectionTradingMode(int connectionId)
        {
            ToggleExecutionMode();
        }

        /// <summary>
        /// Turns one venue's real trading on or off: 0 is Bybit, 1 is BingX. Enabling goes through
        /// the verified enable flow for that venue alone.
        /// </summary>
        void SetConnectionTrading(int connectionId, bool enabled)
        {
            if (enabled) _ = EnableRealTradingAsync(false, connectionId);
            else DisableConnectionTrading(false, connectionId);
        }

        /// <summary>
        /// Switches real trading off on every venue (or the selected one) that has it on. A manual
        /// call also records the choice, so remembered trading does not switch it back on. The
        /// connection notice tells what happened.
        /// </summary>
        void DisableConnectionTrading(bool automatic, int? selectedVenue = null)
        {
            var notices = new System.Collections.Generic.List<string>();
            if ((!selectedVenue.HasValue || selectedVenue == 0) && bybitPrivate != null && bybitPrivate.TradingEnabled)
            {
                if (!automatic && bybitPrivate.HasCredentials) RememberTradingChoice(BybitTradingPreferenceContext(), false);
                bool disabled = bybitPrivate.TrySetTradingMode(false, out string error);
                if (disabled) bybitEnableLive = false;
                notices.Add(disabled ? "Bybit: trading disabled" : "Bybit: " + error);
            }
            var root = BingxRoot;
            if ((!selectedVenue.HasValue || selectedVenue == 1) && root != null && root.BingXContext.HasValue && root.BingXTradingEnabled)
            {
                var context = root.BingXContext.Value;
                if (!automatic) RememberTradingChoice(context, false);
                notices.Add(root.TrySetBingXTrading(context, false, out string error) ? "BingX: trading disabled" : "BingX: " + error);
            }
            connectionActionNotice = notices.Count == 0 ? "Real trading is already off." : string.Join(" · ", notices);
            SyncStatisticsMode();
        }

        void DrawTradingModeToggle(Rect rect)
        {
            // Draws a button with empty content over the whole rect so any click toggles the mode,
            // then paints a switch over it. The knob sits 19px into the 36px track in real mode
            // and 2px in emulation, green or red to match.
            var real = SelectedTradingModeEnabled;
            var previousColor = GUI.color;
            GUI.color = real ? TerminalTheme.Green : TerminalTheme.Red;
            if (GUI.Button(rect, new GUIContent(string.Empty, "Switch between emulation and exchange trading"), tabInactive))
                SwitchConnectionTradingMode(0);
            // The tint is restored so it does not spread to the controls drawn after this one.
            GUI.color = previousColor;
            var track = new Rect(rect.x + 10f, rect.center.y - 9f, 36f, 18f);
            DrawSolidRect(track, real ? TerminalTheme.Green : TerminalTheme.Red);
            DrawSolidRect(new Rect(track.x + (real ? 19f : 2f), track.y + 2f, 15f, 14f), TerminalTheme.Text);
            GUI.Label(new Rect(rect.x + 55f, rect.y + 4f, rect.width - 60f, 24f), real ? "Real Mode" : "Emulation Mode", label);
            // The notice is drawn under the toggle, 224px to the left of it and wider than the
            // toggle.
            if (!string.IsNullOrEmpty(tradingModeNotice))
                GUI.Label(new Rect(rect.x - 224f, rect.y + 31f, 480f, 18f), tradingModeNotice, muted);
        }
        void DrawWorkspaceApiSettings(float x, float y, float w, float h)
        {
            GUI.Box(new Rect(x, y, w, h), GUIContent.none, panelStatic);
            GUI.Label(new Rect(x + 12f, y + 10f, w - 24f, 22f), "CONNECTIONS", header);
            // The diagnostics preference is read from the store only once. Any stored value other
            // than "0" counts as enabled.
            if (!qualityPreferenceLoaded)
            {
                qualityPreference = UserDataStore.Instance.GetSetting("quality_telemetry_enabled", "") != "0";
                qualityPreferenceLoaded = true;
            }
            var previousQualityPreference = qualityPreference;
            DrawCheckbox(new Rect(x + w - 292f, y + 12f, 18f, 18f), ref qualityPreference);
            GUI.Label(new Rect(x + w - 266f, y + 10f, 254f, 22f), "Remote diagnostics (restart)", muted);
            // The store is written only when the checkbox changes, as "1" or "0". The label notes
            // that the change applies after a restart.
            if (qualityPreference != previousQualityPreference)
                UserDataStore.Instance.SetSetting("quality_telemetry_enabled", qualityPreference ? "1" : "0");
            InitializeBybitApiFields();
            DrawLicenseSettings(x + 14f, y + 44f, w - 28f);
            float connectionY = y + 292f;
            // The exchange picker returns true when it has taken over the panel, and nothing below
            // is drawn in that case.
            if (DrawExchangeConnectionPicker(x, connectionY, w))
                return;
            // With the BingX card selected, the Bybit form is not drawn at all.
            if (showBingxConnection)
            {
                DrawBingxConnectionCard(new Rect(x + 14f, connectionY + 24f, w - 28f, 254f));
                return;
            }

            GUI.Label(new Rect(x + 14f, connectionY, w - 28f, 20f), "BYBIT", header);
            GUI.Label(new Rect(x + 14f, connectionY + 42f, 86f, 20f), "API Key", muted);
            bybitApiKeyText = DrawTextField(new Rect(x + 104f, connectionY + 34f, w - 126f, compactControlHeight), bybitApiKeyText, 128);
            GUI.Label(new Rect(x + 14f, connectionY + 82f, 86f, 20f), "API Secret", muted);
            bybitApiSecretText = DrawPasswordField(new Rect(x + 104f, connectionY + 74f, w - 126f, compactControlHeight), bybitApiSecretText, 160);
            DrawCheckbox(new Rect(x + 14f, connectionY + 120f, 18f, 18f), ref bybitUseTestnet);
            GUI.Label(new Rect(x + 42f, connectionY + 116f, 120f, 22f), "Testnet", muted);
            // SAVE and TEST are disabled while Bybit trading is enabled, so credentials cannot be
            // changed or tested while it is on.
            GUI.enabled = bybitPrivate == null || !bybitPrivate.TradingEnabled;
            if (GUI.Button(new Rect(x + 14f, connectionY + 162f, 100f, 30f), "SAVE", panel))
            {
                // Saving also clears bybitEnableLive. With no Bybit client, only that flag
                // changes.
                bybitPrivate?.Configure(bybitApiKeyText, bybitApiSecretText, bybitUseTestnet, false);
                bybitEnableLive = false;
            }
            // TEST is also disabled while a test is running, so a second test cannot start until
            // the first finishes. Its label shows TESTING during that time.
            GUI.enabled = !bybitApiTestInFlight && (bybitPrivate == null || !bybitPrivate.TradingEnabled);
            if (GUI.Button(new Rect(x + 126f, connectionY + 162f, 100f, 30f), bybitApiTestInFlight ? "TESTING" : "TEST", panel))
                TestBybitApiConnection();
            // GUI.enabled is global IMGUI state, so it is reset before the mode toggle and metrics
            // are drawn.
            GUI.enabled = true;

            DrawTradingModeToggle(new Rect(x + 238f, connectionY + 162f, 232f, 30f));
            DrawHomeMetric(
                x + 14f,
                connectionY + 212f,
                w - 28f,
                "STATUS",
                bybitPrivate != null ? bybitPrivate.Status : "-",
                bybitPrivate != null && bybitPrivate.TradingEnabled ? TerminalTheme.Red : TerminalTheme.Muted);
            // The reference feed shows blue when fresh, amber while connecting, and muted when
            // idle or absent.
            var binanceRefColor = binanceReferenceFeed != null && binanceReferenceFeed.IsFresh
                ? TerminalTheme.Blue
                : binanceReferenceFeed != null && binanceReferenceFeed.IsConnecting
                    ? TerminalTheme.Amber
                    : TerminalTheme.Muted;
            DrawHomeMetric(x + 14f, connectionY + 248f, w - 28f, "BINANCE REF", binanceReferenceFeed != null ? binanceReferenceFeed.Status : "OFF", binanceRefColor);
        }

        void DrawLicenseSettings(float x, float y, float w)
        {
            GUI.Label(new Rect(x, y, w, 30f), "Lynx Account", header);
            GUI.Label(new Rect(x, y + 40f, w, 30f), licenseClient?.AuthEmail ?? "Sign in to your account", label);
            if (GUI.Button(new Rect(x, y + 85f, w, 34f), "Getting Started", panel))
                OpenGettingStarted();

            // This panel only shows the account and a help button. Sign-in itself happens in the
            // authorization modal.
            GUI.Label(new Rect(x, y + 135f, w, 60f), "Account access is managed by Lynx. Trading permissions are provided by the server.", muted);
        }

        /// <summary>
        /// Shows the sign-in screen only when a license client exists and it cannot yet open the
        /// workspace. Both skip cases go through a throttled log.
        /// </summary>
        void DrawAuthorizationModal(float width, float height)
        {
            if (licenseClient == null)
            {
                LogAuthModalSkipped("no_license_client");
                return;
            }
            if (licenseClient.CanOpenWorkspace)
            {
                LogAuthModalSkipped("authorized");
                return;
            }
            // The visible event is logged once, since authModalVisibleLogged is never cleared
            // here. It records the client's status, reason, session flag and market-data flag.
            if (!authModalVisibleLogged)
            {
                authModalVisibleLogged = true;
                ChartTelemetry.Log(
                    "auth_modal_visible",
                    string.Empty,
                    "status=" + licenseClient.Status +
                    " reason=" + licenseClient.LastReason +
                    " hasSession=" + licenseClient.HasAuthSession.ToString(CultureInfo.InvariantCulture) +
                    " canUseMarketData=" + licenseClient.CanUseMarketData.ToString(CultureInfo.InvariantCulture));
            }
            // The service URL and license key are refilled from the client whenever blank. The
            // email is copied only once, so the user's edits are not overwritten on later passes.
            if (string.IsNullOrWhiteSpace(authServiceUrlText)) authServiceUrlText = licenseClient.AuthServiceUrl;
            if (!loginFieldsInitialized)
            {
                authEmailText = licenseClient.AuthEmail;
                loginFieldsInitialized = true;
            }
            if (string.IsNullOrWhiteSpace(licenseKeyText)) licenseKeyText = licenseClient.LicenseKey;
            DrawEmailLoginScreen(width, height);
        }

        void LogAuthModalSkipped(string reason)
        {
            // Skip logs are limited to one every 2 seconds of real time. The limit is shared by
            // all reasons, so a second reason within that window is dropped.
            if (Time.realtimeSinceStartup < nextAuthModalSkipLogTime) return;
            nextAuthModalSkipLogTime = Time.realtimeSinceStartup + 2f;
            ChartTelemetry.Log("auth_modal_skipped", string.Empty, "reason=" + reason);
        }
        void DrawWorkspaceSoundSettings(float x, float y, float w, float h)
        {
            // The sample list is refreshed each time the panel is drawn, before the rows that use
            // it.
            RefreshAvailableSoundSamples();
            GUI.Box(new Rect(x, y, w, h), GUIContent.none, panelStatic);
            GUI.Label(new Rect(x + 12f, y + 10f, w - 24f, 22f), "SOUNDS", header);
            // The muted tint is set only for the hint line and reset to white before the sound
            // rows.
            GUI.color = TerminalTheme.Muted;
            GUI.Label(new Rect(x + 14f, y + 38f, w - 28f, 24f), "Samples from Sounds/NewSounds. Changes apply immediately.", muted);
            GUI.color = Color.white;
            DrawSevenSoundRows(x + 14f, y + 72f, w - 28f);
        }
        void DrawWorkspaceHotkeysContent(Rect inner)
        {
            DrawHotkeysDashboard(inner);
        }

        /// <summary>
        /// Draws one 28px row with a 3px accent strip on the left and the drop and time columns
        /// fixed to the right edge. The detect text gets the width between them, at least 80px.
        /// </summary>
        void DrawSetupStackRow(float x, float y, float w, string symbol, string detect, string drop, string time, Color accent)
        {
            GUI.color = TerminalTheme.Rgb(14, 19, 22, 0.92f);
            GUI.Box(new Rect(x, y, w, 28f), GUIContent.none, darkPanelStatic);
            GUI.color = accent;
            GUI.Box(new Rect(x, y, 3f, 28f), GUIContent.none, panelStatic);
            GUI.Label(new Rect(x + 10f, y + 5f, 82f, 18f), symbol, header);
            GUI.color = TerminalTheme.Text;
            GUI.Label(new Rect(x + 96f, y + 5f, Mathf.Max(80f, w - 230f), 18f), detect, label);
            GUI.color = TerminalTheme.Red;
            GUI.Label(new Rect(x + w - 132f, y + 5f, 56f, 18f), drop, header);
            GUI.color = TerminalTheme.Muted;
            GUI.Label(new Rect(x + w - 72f, y + 5f, 62f, 18f), time, muted);
            // Resetting to white keeps the last column's tint off later controls.
            GUI.color = Color.white;
        }

        /// <summary>
        /// Totals PnL and fees over the whole trade history, ignoring the history filters, and
        /// counts entries with positive PnL as wins. Example: 4 trades with 3 above zero give
        /// 75.0%, shown green; 1 of 3 gives 33.3%, shown amber.
        /// </summary>
        void DrawHomePerformancePanel(float x, float y, float w, float h)
        {
            GUI.Box(new Rect(x, y, w, h), GUIContent.none, panelStatic);
            GUI.Label(new Rect(x + 12f, y + 10f, w - 24f, 22f), "PERFORMANCE", header);
            var n = trade != null ? trade.TradeHistory.Count : 0;
            float pnl = 0f;
            float fees = 0f;
            int winLegs = 0;
            // The loop bound is 0 when trade is null, so the body never reads from a missing
            // trade.
            for (int i = 0; i < (trade != null ? trade.TradeHistory.Count : 0); i++)
            {
                var row = trade.TradeHistory[i];
                pnl += row.PnlUsd;
                fees += row.FeeUsd;
                if (row.PnlUsd > 0f) winLegs++;
            }
            // With no trades the win rate is 0, which shows amber.
            var win = n > 0 ? winLegs / (float)n * 100f : 0f;
            // The format always shows a sign: 12.5 prints "+12.50$" and -3 prints "-3.00$". Zero
            // prints "+0.00$" and is coloured green.
            DrawHomeMetric(x + 12f, y + 46f, w - 24f, "NET", pnl.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + "$", pnl >= 0f ? TerminalTheme.Green : TerminalTheme.Red);
            DrawHomeMetric(x + 12f, y + 88f, w - 24f, "TRADES", n.ToString(CultureInfo.InvariantCulture), TerminalTheme.Text);
            DrawHomeMetric(x + 12f, y + 130f, w - 24f, "WIN RATE", win.ToString("0.0", CultureInfo.InvariantCulture) + "%", win >= 50f ? TerminalTheme.Green : TerminalTheme.Amber);
            DrawHomeMetric(x + 12f, y + 172f, w - 24f, "FEES", FormatKnownFee(fees) + "$", TerminalTheme.Amber);
            // Both buttons only change workspaceTab. The tab content itself is drawn elsewhere.
            if (GUI.Button(new Rect(x + 12f, y + h - 40f, 128f, 28f), "DASHBOARD", tabInactive))
                workspaceTab = 4;
            if (GUI.Button(new Rect(x + 148f, y + h - 40f, 112f, 28f), "HISTORY", tabInactive))
                workspaceTab = 2;
        }
    }
}
