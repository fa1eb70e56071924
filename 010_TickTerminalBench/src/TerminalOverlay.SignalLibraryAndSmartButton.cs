/*
 * Draws and drives part of the trading overlay's IMGUI screens: the signal detector library with
 * search, copy and delete, the global filter switches, and read-only summary and state cards for
 * the selected detector. It also loads, edits and persists the smart trade button settings, and
 * sends one button press down a single order path. It also supplies the sound panel's drawing
 * helpers: artwork from a sprite sheet, a cached peak waveform, toggles and sliders. The methods
 * share the partial class's fields (selection index, scroll positions, settings flags, cached
 * styles and textures), and they must run inside OnGUI because they call GUI functions directly.
 */
using System;
using Lynx.Cache.Streaming;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Control name given to the search text field, so the placeholder label can check whether
        /// the field has keyboard focus.
        /// </summary>
        const string SignalSearchFieldName = "SignalDashboardSearch";

        /// <summary>
        /// Lays out the header buttons, the search box and a scrolled list of detectors that match
        /// the search. Adding, copying or selecting a detector also resets the editor scroll so the
        /// editor opens at its top.
        /// </summary>
        void DrawSignalLibrary(Rect r)
        {
            SignalDashboardCard(r, "layers", "DETECT LIBRARY", "Manage signal detectors and presets.");
            // Three equal buttons with four 12 px gaps; for a 420 px card each button is (420 -
            // 48) / 3 = 124 px wide.
            float bw = (r.width - 48f)/3f;
            if (SignalDashboardButton(new Rect(r.x + 12f, r.y + 62f, bw, 34f), "plus", "ADD DETECT", false))
            {
                AddSignalDetect();
                signalSearch = "";
                signalEditorScroll = Vector2.zero;
            }
            if (SignalDashboardButton(new Rect(r.x + 24f + bw, r.y + 62f, bw, 34f), "save", "SAVE PRESET", false))
                TransferSignalPreset(true);
            if (SignalDashboardButton(new Rect(r.x + 36f + bw * 2f, r.y + 62f, bw, 34f), "folder", "LOAD PRESET", false))
                TransferSignalPreset(false);

            GUI.Label(new Rect(r.x + 14f, r.y + 115f, 100f, 25f), "DETECTS", header);
            SignalDashboardIcon(new Rect(r.x + 144f, r.y + 113f, 20f, 20f), "search", TerminalTheme.Blue);
            GUI.SetNextControlName(SignalSearchFieldName);
            signalSearch = TerminalTextInput.TextField(new Rect(r.x + 174f, r.y + 110f, r.width - 188f, 27f), signalSearch, 64);
            // The placeholder is drawn only while the search is empty and the field is unfocused,
            // so it disappears as soon as the user clicks into the box.
            if (string.IsNullOrEmpty(signalSearch) && GUI.GetNameOfFocusedControl() != SignalSearchFieldName)
                GUI.Label(new Rect(r.x + 183f, r.y + 115f, r.width - 206f, 22f), "Search detectors...", muted);
            var list = new Rect(r.x + 12f, r.y + 150f, r.width - 24f, r.height - 162f);
            float width = list.width - 18f;
            // Matches are counted before the scroll view opens, because its content height must be
            // known in advance: 5 matches at 52 px each give 260 px, and the height never drops
            // below the visible list.
            int count = 0;
            foreach (var candidate in signalDetects) if (SignalSearchMatches(candidate)) count++;
            signalsListScroll = GUI.BeginScrollView(list, signalsListScroll, new Rect(0, 0, width, Mathf.Max(list.height, count * 52f)));
            float y = 0f;
            for (int i = 0; i < signalDetects.Count; i++)
            {
                var config = signalDetects[i];
                if (!SignalSearchMatches(config)) continue;
                var row = new Rect(0, y, width, 44f);
                ConnectionCard(row);
                // The selection is compared with the index into the full list, not the filtered
                // row position, so a selected detector stays highlighted while the search hides
                // other rows.
                if (i == selectedSignalIndex)
                {
                    DrawSolidRect(row, TerminalTheme.Blue);
                    DrawSolidRect(new Rect(2f, y + 1f, width - 3f, 42f), new Color(0f, .1f, .17f));
                }
                // The row style is built once, on first draw, from the shared label style and then
                // reused every frame.
                if (signalRowStyle == null) signalRowStyle = new GUIStyle(label) { alignment = TextAnchor.MiddleLeft, padding = new RectOffset(8, 0, 0, 0) };
                if (GUI.Button(new Rect(56f, y + 2f, width - 210f, 40f), new GUIContent(config.DetectName, config.DetectName), signalRowStyle))
                {
                    selectedSignalIndex = i;
                    signalEditorScroll = Vector2.zero;
                }
                // The invisible hit area is drawn before its icon, so the icon paints on top while
                // the button still takes the click.
                if (GUI.Button(new Rect(10f, y + 7f, 40f, 28f), new GUIContent("", "Enable / disable " + config.DetectName), GUIStyle.none))
                    ToggleSignalDetectEnabled(config);
                SignalDashboardIcon(new Rect(10f, y + 7f, 40f, 28f), config.Enabled ? "toggle-on" : "toggle-off", config.Enabled ? TerminalTheme.Blue : TerminalTheme.Muted);
                ConnectionText(new Rect(width - 150f, y + 12f, 76f, 24f), config.Dirty || !config.Saved ? "UNSAVED" : "SAVED",
                    label, config.Dirty || !config.Saved ? TerminalTheme.Amber : TerminalTheme.Green);
                if (GUI.Button(new Rect(width - 68f, y + 6f, 30f, 32f), new GUIContent("", "Copy detector"), GUIStyle.none))
                {
                    // A JSON round-trip gives an independent copy, so editing the copy never
                    // changes the source. The copy starts disabled and unsaved, and it becomes the
                    // selection.
                    var copied = JsonUtility.FromJson<SignalDetectConfig>(JsonUtility.ToJson(config));
                    copied.DetectName = config.DetectName + " copy";
                    copied.Enabled = false;
                    MarkSignalDetectDirty(copied);
                    signalDetects.Add(copied); selectedSignalIndex = signalDetects.Count - 1; signalEditorScroll = Vector2.zero;
                    // The list was just changed, so the loop stops here instead of indexing into
                    // the altered collection. The delete button below stops for the same reason.
                    break;
                }
                SignalDashboardIcon(new Rect(width - 64f, y + 12f, 20f, 20f), "copy", TerminalTheme.Blue);
                if (GUI.Button(new Rect(width - 32f, y + 6f, 30f, 32f), new GUIContent("", "Delete detector"), GUIStyle.none)) { DeleteSignalDetect(config); break; }
                SignalDashboardIcon(new Rect(width - 28f, y + 12f, 20f, 20f), "trash-2", TerminalTheme.Blue);
                y += 52f;
            }
            if (count == 0)
                GUI.Label(new Rect(8f, 8f, width - 16f, 30f), signalDetects.Count == 0 ? "Add a detector to get started." : "No matching detectors.", muted);
            GUI.EndScrollView();
        }

        /// <summary>
        /// An empty or whitespace-only search matches every detector. Otherwise the match is a
        /// case-insensitive substring test, and a null name counts as an empty string.
        /// </summary>
        bool SignalSearchMatches(SignalDetectConfig candidate)
        {
            return string.IsNullOrWhiteSpace(signalSearch) ||
                (candidate.DetectName ?? "").IndexOf(signalSearch, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Read-only card that mirrors the global flags. Cards narrower than 340 px drop the 64 px
        /// icon and move the text to the left edge.
        /// </summary>
        void DrawSignalFilterSummary(Rect r)
        {
            ConnectionCard(r);
            bool compact = r.width < 340f;
            float textX = compact ? r.x + 16f : r.x + 84f;
            if (!compact) SignalDashboardIcon(new Rect(r.x + 10f, r.y + 16f, 64f, 64f), "filter", TerminalTheme.Blue);
            GUI.Label(new Rect(textX, r.y + 12f, r.width - (textX - r.x) - 12f, 20f), "GLOBAL FILTERS", muted);
            GUI.Label(new Rect(textX, r.y + 35f, r.width - (textX - r.x) - 12f, 20f),
                "Hot: Bybit " + (signalHotUniverseOnly ? "ON" : "OFF") + " / BingX " + (bingxHotUniverseOnly ? "ON" : "OFF"), muted);
            DrawSignalFilterState(textX, r.y + 54f, r.width - (textX - r.x) - 12f, "Restore on signal", restoreOnSignal);
            DrawSignalFilterState(textX, r.y + 73f, r.width - (textX - r.x) - 12f,
                "Record episodes (60s + 5m)", TrainingRecorder.AutoRecord);
        }

        /// <summary>
        /// Draws one status line: a green check when the flag is on, or a muted ring with " · OFF"
        /// added to the text when it is off.
        /// </summary>
        void DrawSignalFilterState(float x, float y, float width, string text, bool on)
        {
            SignalDashboardIcon(new Rect(x, y + 2f, 14f, 14f), on ? "circle-check" : "status-ring", on ? TerminalTheme.Green : TerminalTheme.Muted);
            GUI.Label(new Rect(x + 21f, y, width - 21f, 20f), text + (on ? "" : " · OFF"), muted);
        }

        /// <summary>
        /// Every switch is drawn first and then compared with its field. Each change is written
        /// back, and all changes except the recording switch are saved to disk.
        /// </summary>
        void DrawSignalGlobalCard(Rect r)
        {
            SignalDashboardCard(r, "globe", "GLOBAL SIGNAL RULES", "Apply global filters and signal handling rules.");
            bool gate = SignalDashboardSwitch(r.x, r.y + 62f, r.width, "Detect Global", signalDetectorEnabled);
            bool hot = SignalDashboardSwitch(r.x, r.y + 92f, r.width, "Hot Universe (Bybit)", signalHotUniverseOnly);
            bool restore = SignalDashboardSwitch(r.x, r.y + 122f, r.width, "Restore on signal", restoreOnSignal);
            bool autoRecord = SignalDashboardSwitch(r.x, r.y + 152f, r.width,
                                                    "Record episodes (60s + 5m)",
                                                    TrainingRecorder.AutoRecord);
            // The recording flag lives on TrainingRecorder and is assigned straight back to it; it
            // is not part of the detector save below.
            if (autoRecord != TrainingRecorder.AutoRecord) TrainingRecorder.AutoRecord = autoRecord;
            bool bingxGate = SignalDashboardSwitch(r.x, r.y + 182f, r.width, "BingX / native symbol filters", bingxSignalsEnabled);
            bool bingxHot = SignalDashboardSwitch(r.x, r.y + 212f, r.width, "Hot Universe (BingX)", bingxHotUniverseOnly);
            if (bingxHot != bingxHotUniverseOnly)
            {
                bingxHotUniverseOnly = bingxHot;
                SaveSignalDetectsToDisk();
            }
            // This label reads the BingX fields before this frame's BingX switch is applied, so a
            // toggle shows up in the text from the next repaint.
            GUI.Label(new Rect(r.x + 14f, r.y + 243f, r.width - 28f, 28f), !bingxSignalsEnabled ? "BingX scanner OFF" :
                bingxHotUniverseOnly ? bingxUniverseStatus : bingxSignalDetector == null ? "BingX scanner waiting" : bingxSignalDetector.Status, muted);
            if (bingxGate != bingxSignalsEnabled)
            {
                bingxSignalsEnabled = bingxGate;
                SaveSignalDetectsToDisk();
            }
            // The Bybit-side switches are saved together, and only these three reset the detector
            // universe revision to -1; the BingX switches leave it alone.
            if (gate != signalDetectorEnabled || hot != signalHotUniverseOnly || restore != restoreOnSignal)
            {
                signalDetectorEnabled = gate;
                signalHotUniverseOnly = hot;
                restoreOnSignal = restore;
                signalDetectorUniverseRevision = -1;
                SaveSignalDetectsToDisk();
            }
        }

        /// <summary>
        /// Draws a 46/54 split label and value with a divider underneath, then moves the shared
        /// cursor down 25 px for the next row.
        /// </summary>
        void SignalSummaryRow(Rect r, ref float y, string title, string value)
        {
            GUI.Label(new Rect(r.x + 14f, y, r.width * 0.46f - 14f, 22f), title, muted);
            GUI.Label(new Rect(r.x + r.width * 0.46f, y, r.width * 0.54f - 16f, 22f), value, label);
            DrawSolidRect(new Rect(r.x + 14f, y + 23f, r.width - 28f, 1f), new Color(.1f, .15f, .17f));
            y += 25f;
        }

        /// <summary>
        /// A dump event detector shows 5 rows (125 px) and a price drop detector shows 8 rows (200
        /// px), starting 62 px below the card top.
        /// </summary>
        void DrawSignalSummary(Rect r, SignalDetectConfig c)
        {
            SignalDashboardCard(r, "file-text", "SIGNAL SUMMARY", "Current settings for the selected detector.");
            if (c == null) return;
            float y = r.y + 62f;
            SignalSummaryRow(r, ref y, "Type", c.Kind == SignalDetectKind.DumpEvent ? "Dump Event" : "Price Drop");
            SignalSummaryRow(r, ref y, "Auto-close", c.AutoCloseSeconds + "s");
            if (c.Kind == SignalDetectKind.DumpEvent)
            {
                SignalSummaryRow(r, ref y, "Minimum depth", c.EventMinDepth + "%");
                SignalSummaryRow(r, ref y, "Maximum impulse", c.EventMaxSeconds + "s");
            }
            else
            {
                SignalSummaryRow(r, ref y, "Window / MA", c.DropsMaxTime + "s / " + c.DropsPriceMA + "s");
                SignalSummaryRow(r, ref y, "Minimum drop", c.DropsPriceDelta + "%");
                SignalSummaryRow(r, ref y, "Price low", c.DropsPriceLow + " min");
            }
            SignalSummaryRow(r, ref y, "Daily volume", c.MinDayVolume + "M USDT+");
            if (c.Kind != SignalDetectKind.DumpEvent)
            {
                SignalSummaryRow(r, ref y, "Scam risk", "<= " + c.ScamRiskMax + "%");
                SignalSummaryRow(r, ref y, "Dump quality", ">= " + c.DumpQualityMin + "%");
            }
        }

        /// <summary>
        /// For price drop detectors every drop field must parse as positive, volume as non-negative
        /// and both percents as optional percents, and an empty scam risk is read as "100". For
        /// dump events the result is replaced entirely: only the gate's own settings, the volume
        /// and the auto-close seconds are checked.
        /// </summary>
        bool SignalDashboardValid(SignalDetectConfig config)
        {
            bool common = TryParsePositive(config.DropsMaxTime) && TryParsePositive(config.DropsPriceMA) && TryParsePositive(config.DropsPriceDelta) &&
                TryParsePositive(config.DropsPriceLow) && TryParseNonNegative(config.MinDayVolume) &&
                TryParseOptionalPercent(string.IsNullOrWhiteSpace(config.ScamRiskMax) ? "100" : config.ScamRiskMax) && TryParseOptionalPercent(config.DumpQualityMin);
            if (config.Kind == SignalDetectKind.DumpEvent)
                common = DumpEventSignalGate.ReadSettings(config, out _, out _) && TryParseNonNegative(config.MinDayVolume) && TryParseNonNegative(config.AutoCloseSeconds);
            return common;
        }

        void DrawSignalRuntime(Rect r, SignalDetectConfig c)
        {
            SignalDashboardCard(r, "activity", "DETECTOR STATE", "Configuration and detector switches.");
            if (c == null) { GUI.Label(new Rect(r.x + 14f, r.y + 62f, r.width - 28f, 24f), "No detector selected", muted); return; }
            // States are checked in priority order: invalid numbers first, then unsaved edits,
            // then the enabled flag, so a disabled detector with a bad field shows CHECK NUMERIC
            // FIELDS.
            string state = !SignalDashboardValid(c) ? "CHECK NUMERIC FIELDS" : c.Dirty || !c.Saved ? "UNSAVED" :
                c.Enabled ? "DETECT ENABLED" : "DETECT DISABLED";
            GUI.Label(new Rect(r.x + 14f, r.y + 60f, r.width - 28f, 22f), state + "  /  GLOBAL " + (signalDetectorEnabled ? "ON" : "OFF"), header);
            GUI.Label(new Rect(r.x + 14f, r.y + 82f, r.width - 28f, 20f), globalSignalListMode == SignalListMode.Blacklist ? "GLOBAL BLACKLIST" : "GLOBAL WHITELIST", muted);
        }

        /// <summary>
        /// True only while the button's rect was recorded in this frame or the one before. The
        /// mouse y is flipped because Input measures from the bottom-left corner and GUI rects from
        /// the top-left.
        /// </summary>
        public static bool SmartTradeButtonPointerBlocked
            => Time.frameCount - smartTradeScreenFrame <= 1 &&
               smartTradeScreenRect.Contains(new Vector2(Input.mousePosition.x,
                   Screen.height - Input.mousePosition.y));

        /// <summary>
        /// Runs once per session and is guarded by the loaded flag. Missing keys fall back to
        /// enabled, market mode and 30 for both thresholds.
        /// </summary>
        void LoadSmartTradeButtonSettings()
        {
            if (smartTradePrefsLoaded) return;
            smartTradePrefsLoaded = true;
            smartTradeEnabled = PlayerPrefs.GetInt("SmartTradeButton.Enabled", 1) != 0;
            smartTradeLimit = PlayerPrefs.GetInt("SmartTradeButton.Limit", 0) != 0;
            float entry = PlayerPrefs.GetFloat("SmartTradeButton.AbsorbingThreshold", 30f);
            float exit = PlayerPrefs.GetFloat("SmartTradeButton.TakeProfitThreshold", 30f);
            // A corrupted PlayerPrefs file must never create an unbounded KPI gate.
            smartTradeEntryThreshold = SmartTradeButtonPolicy.ValidThreshold(entry) ? entry : 30f;
            smartTradeExitThreshold = SmartTradeButtonPolicy.ValidThreshold(exit) ? exit : 30f;
            // Invariant "0.##" formatting keeps a dot decimal separator, so 12.345 becomes "12.35"
            // and 30 becomes "30", and the text parses back the same way the settings card reads
            // it.
            smartTradeEntryText = smartTradeEntryThreshold.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            smartTradeExitText = smartTradeExitThreshold.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        void SaveSmartTradeButtonSettings()
        {
            PlayerPrefs.SetInt("SmartTradeButton.Enabled", smartTradeEnabled ? 1 : 0);
            PlayerPrefs.SetInt("SmartTradeButton.Limit", smartTradeLimit ? 1 : 0);
            PlayerPrefs.SetFloat("SmartTradeButton.AbsorbingThreshold", smartTradeEntryThreshold);
            PlayerPrefs.SetFloat("SmartTradeButton.TakeProfitThreshold", smartTradeExitThreshold);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// One press either closes the current position or opens a new one. When input is blocked,
        /// no symbol is active or no trade object exists, it does nothing.
        /// </summary>
        void ExecuteSmartTradeButton(bool hasPosition)
        {
            if (ChartTradingInputBlocked || simulator?.HasActiveSymbol != true || trade == null) return;
            if (licenseClient?.ProfitDaysSelected == true)
            {
                // When profit days are selected, the press becomes a named request chosen by the
                // two flags (for example, a position held in limit mode sends "CLOSE_LIMIT") and
                // no order is sent here.
                RequestProfitDaysTrade(hasPosition
                    ? (smartTradeLimit ? "CLOSE_LIMIT" : "CLOSE")
                    : (smartTradeLimit ? "OPEN_LIMIT" : "OPEN"));
                return;
            }
            var tab = simulator.GetTabContext(simulator.SelectedSymbolIndex);
            var action = SmartTradeButtonPolicy.Action(hasPosition, smartTradeLimit);
            // The trace lives until the method returns, so the note and the chosen execution path
            // below are recorded inside it.
            using var command = new OrderCommandTrace(action == SmartTradeAction.CloseMarket
                ? "close_market_smart_button"
                : action == SmartTradeAction.OpenLimit ? "A02_smart_button"
                : action == SmartTradeAction.OpenMarket ? "A01_smart_button"
                : "ClosePositionLimit_smart_button", simulator.CurrentSymbol);
            OrderCommandTrace.Note("smart_button_input",
                $"venue={tab.Instrument.Venue.Exchange} action={action}");
            // Closing follows a fixed order: live contract execution outside offline training,
            // then a real BingX account chart, then the local trade object in limit or market
            // mode.
            if (hasPosition)
            {
                if (TerminalExchangeSessions.ContractExecutionEnabled && !simulator.IsOfflineTraining)
                    RequestContractClose(smartTradeLimit ? "limit" : "close");
                else if (IsBingXAccountChart && trade.RealExecutionSelected)
                    RunBingXHotkey(tab, smartTradeLimit ? "limit" : "close");
                else if (smartTradeLimit) trade.ClosePositionLimit();
                else trade.ClosePosition();
                return;
            }
            // A limit entry takes the last tradable price. When that price is zero or below, a
            // notice is shown and no order is sent; a market entry never needs a price.
            var limitPrice = smartTradeLimit && simulator.LastTradablePrice > 0f ? (decimal?)simulator.LastTradablePrice : null;
            if (smartTradeLimit && limitPrice == null)
                ShowBingXHotkeyNotice("No tradable price for LIMIT entry.");
            else if ((TerminalExchangeSessions.ContractExecutionEnabled && !simulator.IsOfflineTraining) || (IsBingXAccountChart && trade.RealExecutionSelected))
                RequestChartEntry(limitPrice, false);
            else if (smartTradeLimit) trade.PlaceLimit((float)limitPrice.Value, true);
            else trade.OpenMarket(true);
        }

        /// <summary>
        /// Edits the enabled flag, the Market/Limit mode and two threshold fields, and saves only
        /// when something actually changed during this draw.
        /// </summary>
        void DrawSmartTradeButtonSettings(Rect rect)
        {
            LoadSmartTradeButtonSettings();
            DrawIndicatorCardSurface(rect, "SMART TRADE BUTTON",
                "Manual entry / exit in the canvas-to-book buffer. One Market / Limit mode applies to both actions.",
                smartTradeEnabled, "activity");
            var previousEnabled = smartTradeEnabled;
            var previousLimit = smartTradeLimit;
            float y = rect.yMax - 90f;
            if (DrawIndicatorCardToggle(new Rect(rect.x + 12f, y, 160f, 34f), smartTradeEnabled, "SMART TRADE BUTTON")) smartTradeEnabled = !smartTradeEnabled;
            float x = rect.x + 184f;
            // Each mode tab is half of the space left after the toggle, clamped to 70–108 px: a
            // 420 px card gives 108, and a 300 px card gives 48, which is raised to 70.
            float width = Mathf.Max(70f, Mathf.Min(108f, (rect.width - 204f) * 0.5f));
            if (GUI.Button(new Rect(x, y, width, 34f), "Market", smartTradeLimit ? tabInactive : tabActive)) smartTradeLimit = false;
            if (GUI.Button(new Rect(x + width + 4f, y, width, 34f), "Limit", smartTradeLimit ? tabActive : tabInactive)) smartTradeLimit = true;
            bool thresholdChanged = previousEnabled != smartTradeEnabled || previousLimit != smartTradeLimit;
            float textY = rect.yMax - 44f; float textW = (rect.width - 36f) * .5f;
            GUI.Label(new Rect(rect.x + 12f, textY + 5f, textW - 70f, 22f), "Entry · ABSORBING >", label);
            smartTradeEntryText = DrawTextField(new Rect(rect.x + 12f + textW - 66f, textY, 58f, 28f), smartTradeEntryText, 6);
            GUI.Label(new Rect(rect.x + 24f + textW, textY + 5f, textW - 70f, 22f), "Exit · TAKE PROFIT >", label);
            smartTradeExitText = DrawTextField(new Rect(rect.xMax - 70f, textY, 58f, 28f), smartTradeExitText, 6);
            // A comma is accepted as a decimal separator. Text that fails to parse or fails
            // ValidThreshold leaves the last valid threshold in force, and the warning line below
            // is shown.
            bool entryOk = float.TryParse(smartTradeEntryText.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float entry) &&
                SmartTradeButtonPolicy.ValidThreshold(entry);
            bool exitOk = float.TryParse(smartTradeExitText.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float exit) &&
                SmartTradeButtonPolicy.ValidThreshold(exit);
            if (entryOk && entry != smartTradeEntryThreshold) { smartTradeEntryThreshold = entry; thresholdChanged = true; }
            if (exitOk && exit != smartTradeExitThreshold) { smartTradeExitThreshold = exit; thresholdChanged = true; }
            if (thresholdChanged) SaveSmartTradeButtonSettings();
            if (!entryOk || !exitOk)
                ConnectionText(new Rect(rect.x + 12f, rect.yMax - 14f, rect.width - 24f, 14f),
                    "Enter 0–100. Last valid settings remain active.", muted, TerminalTheme.Amber);
        }

        /// <summary>
        /// Two stacked fills give a 1 px teal border around a dark card body.
        /// </summary>
        void SoundCard(Rect r)
        {
            DrawSolidRect(r, new Color(.075f, .23f, .3f));
            DrawSolidRect(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f), new Color(.024f, .06f, .081f));
        }

        /// <summary>
        /// The button sits inside the 1 px border so the cyan outline stays visible around the
        /// clickable area.
        /// </summary>
        bool SoundButton(Rect r, string title)
        {
            DrawSolidRect(r, SoundsCyan);
            DrawSolidRect(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f), new Color(.018f, .105f, .145f));
            return GUI.Button(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f), title, panel);
        }

        /// <summary>
        /// Builds a peak waveform once per clip, caches it in the shared array, and then draws one
        /// 2 px bar for each entry.
        /// </summary>
        void DrawSoundWave(Rect r, AudioClip clip)
        {
            if (clip != soundWaveClip)
            {
                // The cache is cleared whenever the clip reference changes, so an unloaded or
                // streaming clip draws as a flat line of minimum-height bars.
                soundWaveClip = clip; Array.Clear(soundWave, 0, soundWave.Length);
                if (clip != null && clip.loadState == AudioDataLoadState.Loaded && clip.loadType != AudioClipLoadType.Streaming)
                {
                    // Each bucket reads a window of up to 128 frames across all channels. The
                    // starting 0.001 maximum avoids dividing by zero when the clip is silent.
                    int n = Mathf.Min(128, clip.samples); float[] samples = new float[n * clip.channels]; float max = .001f;
                    for (int i = 0; i < soundWave.Length; i++)
                    {
                        // Window starts are spread evenly from the clip start to (samples - n), so
                        // the last window ends exactly at the clip end. The long cast keeps the
                        // multiplication of a large sample count from overflowing. If GetData
                        // fails, the remaining buckets keep their cleared zeros.
                        if (!clip.GetData(samples, (int)((long)(clip.samples - n) * i / (soundWave.Length - 1)))) break;
                        float peak = 0; foreach (float sample in samples) peak = Mathf.Max(peak, Mathf.Abs(sample));
                        soundWave[i] = peak; max = Mathf.Max(max, peak);
                    }
                    // Normalising by the loudest bucket makes the tallest bar fill the full rect
                    // height.
                    for (int i = 0; i < soundWave.Length; i++) soundWave[i] /= max;
                }
            }
            for (int i = 0; i < soundWave.Length; i++)
            {
                // Bars are at least 2 px tall, so silent stretches still show as a thin line.
                float h = Mathf.Max(2, soundWave[i] * r.height);
                DrawSolidRect(new Rect(r.x + i * r.width / soundWave.Length, r.center.y - h / 2, 2, h), SoundsCyan);
            }
        }

        /// <summary>
        /// Draws one region of the artwork sheet, scaled to fit the rect with its aspect ratio kept
        /// and centred in it. The sheet is loaded on first use.
        /// </summary>
        void SoundArtwork(Rect r, int index)
        {
            // The loaded flag is set even when the load returns null, so a missing sheet is tried
            // only once and artwork is then skipped.
            if (!soundsArtworkLoaded) { soundsArtworkLoaded = true; soundsArtwork = Resources.Load<Texture2D>("SoundsIcons/artwork-sheet"); }
            if (soundsArtwork == null) return;
            Rect a = SoundArtworkRegions[index];
            float scale = Mathf.Min(r.width / a.width, r.height / a.height);
            Rect target = new Rect(r.center.x - a.width * scale / 2, r.center.y - a.height * scale / 2, a.width * scale, a.height * scale);
            Color old = GUI.color; GUI.color = GUI.enabled ? Color.white : new Color(1, 1, 1, .4f);
            // Texture coordinates start at the bottom-left, so the region's top-down pixel y is
            // flipped: on a 512 px sheet, a 64 px region at y 0 maps to v = 1 - 64/512 = 0.875.
            GUI.DrawTextureWithTexCoords(target, soundsArtwork, new Rect(a.x / soundsArtwork.width, 1 - a.yMax / soundsArtwork.height,
                a.width / soundsArtwork.width, a.height / soundsArtwork.height)); GUI.color = old;
        }

        /// <summary>
        /// Indices 0–5 map to named events, and any other index falls through to CancelLimit.
        /// SetSoundSample uses the same mapping.
        /// </summary>
        string SoundSample(int i) => i == 0 ? soundSettings.Entry : i == 1 ? soundSettings.Win : i == 2 ? soundSettings.Lose :
            i == 3 ? soundSettings.Detect : i == 4 ? soundSettings.OpenChart : i == 5 ? soundSettings.PlaceLimit : soundSettings.CancelLimit;
        void SetSoundSample(int i, string sample) { if (i == 0) soundSettings.Entry = sample; else if (i == 1) soundSettings.Win = sample; else if (i == 2) soundSettings.Lose = sample;
            else if (i == 3) soundSettings.Detect = sample; else if (i == 4) soundSettings.OpenChart = sample; else if (i == 5) soundSettings.PlaceLimit = sample; else soundSettings.CancelLimit = sample; }
        /// <summary>
        /// Loads the chosen event into a draft. The JSON round-trip gives a deep copy, so draft
        /// edits leave the stored settings untouched until they are saved.
        /// </summary>
        void SelectSoundEvent(int i)
        {
            soundsSelected = i; soundsDraftSample = SoundSample(i);
            soundsDraft = JsonUtility.FromJson<TerminalAudioEvent>(JsonUtility.ToJson(soundSettings.Audio.Events[i]));
            soundsDraftDirty = false; soundsPicker = false;
        }
        /// <summary>
        /// Writes and applies the settings, then clears the pending-save timestamp so quitting does
        /// not save them a second time.
        /// </summary>
        void SaveSoundDashboard()
        {
            SaveSoundSettings(); ApplySoundSettings(); soundsGlobalSaveAt = 0;
        }
        /// <summary>
        /// Releases the keyboard guard and resets text input, then flushes any sound save still
        /// pending when the application closes.
        /// </summary>
        void OnApplicationQuit()
        {
            WindowsKeyboardMenuGuard.Release();
            TerminalTextInput.Reset();
            if (soundsGlobalSaveAt > 0) SaveSoundSettings();
        }
        /// <summary>
        /// Header layout: a 36 px icon at the left, the title and subtitle beside it, and a divider
        /// 68 px below the top.
        /// </summary>
        void SoundPanelHeading(Rect r, int icon, string title, string subtitle)
        {
            SoundCard(r); SoundArtwork(new Rect(r.x + 12, r.y + 10, 36, 36), icon);
            ConnectionText(new Rect(r.x + 58, r.y + 12, r.width - 70, 21), title, header, SoundsCyan);
            GUI.Label(new Rect(r.x + 58, r.y + 34, r.width - 72, 32), subtitle, connectionCopy);
            DrawSolidRect(new Rect(r.x + 14, r.y + 68, r.width - 28, 1), new Color(.1f, .18f, .22f));
        }
        /// <summary>
        /// Returns the flipped value when the button is clicked; otherwise it returns the value it
        /// was given. The detail text appears only when the row is wider than 380 px.
        /// </summary>
        bool SoundToggle(Rect r, string name, bool value, string detail)
        {
            GUI.Label(new Rect(r.x, r.y + 5f, r.width * .42f, 24f), name, label);
            Rect b = new Rect(r.x + r.width * .44f, r.y, 65f, 28f); Color old = GUI.color; GUI.color = value ? new Color(.05f, .9f, .85f) : TerminalTheme.Muted;
            if (GUI.Button(b, value ? "ON" : "OFF", panel)) value = !value; GUI.color = old;
            if (r.width > 380f) GUI.Label(new Rect(b.xMax + 10f, r.y + 4f, r.xMax - b.xMax - 10f, 36f), detail, connectionCopy);
            return value;
        }
        /// <summary>
        /// The label uses 40% of the width, the slider 40% starting at 43%, and the readout the
        /// last 15%.
        /// </summary>
        float SoundSlider(Rect r, string title, float value, float min, float max, string suffix)
        {
            GUI.Label(new Rect(r.x, r.y, r.width * .40f, 24f), title, label);
            // The custom track and thumb styles are built on first use, because GUI.skin can only
            // be read while GUI code is running.
            if (soundsSliderTrack == null) { soundsSliderTrack = new GUIStyle(GUI.skin.horizontalSlider); soundsSliderThumb = new GUIStyle(GUI.skin.horizontalSliderThumb);
                soundsSliderTrack.normal.background = Texture2D.whiteTexture; soundsSliderTrack.fixedHeight = 4f;
                soundsSliderThumb.normal.background = Texture2D.whiteTexture; soundsSliderThumb.fixedWidth = 9f; soundsSliderThumb.fixedHeight = 14f; }
            Color old = GUI.color; GUI.color = SoundsCyan;
            float next = GUI.HorizontalSlider(new Rect(r.x + r.width * .43f, r.y + 7f, r.width * .40f, 20f), value, min, max, soundsSliderTrack, soundsSliderThumb); GUI.color = old;
            // The readout is the new value times 100, rounded, so 0.756 with a "%" suffix shows
            // "76%" in the same frame as the drag.
            GUI.Label(new Rect(r.x + r.width * .85f, r.y, r.width * .15f, 24f), Mathf.RoundToInt(next * 100f) + suffix, muted);
            return next;
        }
    }
}
