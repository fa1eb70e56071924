/*
 * Draws the overlay windows of this MonoBehaviour and runs the actions behind their buttons: the
 * Bybit API key window, the email sign-in and licence checks, the signal detect editor, the list
 * of fired detects and the close-tab confirmation modal. Each Draw method returns at once unless
 * its show flag or pending close index is set, so all of them can be called on every GUI pass. The
 * async void handlers use in-flight flags to block a second call while one is running, and the
 * draw code reads those flags to disable or relabel buttons. Closing a tab first asks the trade
 * layer for a blocker, then removes the symbol from the simulator, drops per-symbol state and may
 * switch or disconnect the feed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Lynx.ChartData.Contracts;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// The window is pinned to the right side: x = width - 198 - 520 - 12, so on a 1920 px
        /// screen it starts at 1190 and its right edge sits 210 px in from the screen edge.
        /// </summary>
        private void DrawBybitApiWindow(float width, float height)
        {
            if (!showApiWindow)
            {
                return;
            }

            // The client is looked up in the scene only while the cached reference is null, so the
            // scene scan does not repeat once a client is found.
            if (bybitPrivate == null)
            {
                bybitPrivate = FindObjectOfType<BybitPrivateClient>();
            }

            // With no client in the scene the window draws nothing, even though showApiWindow
            // stays true.
            if (bybitPrivate == null)
            {
                return;
            }

            // Copies the stored settings into the editable fields only once, so later frames do
            // not overwrite what the user is typing.
            InitializeBybitApiFields();
            float x = width - 198f - 520f - 12f;
            float winW = 520f, winH = 390f;
            float y = 92f;
            GUI.Box(new Rect(x, y, winW, winH), GUIContent.none, darkPanelStatic);

            GUI.Label(new Rect(x + 14f, y + 10f, 220f, 22f), "BYBIT API", header);
            if (GUI.Button(new Rect(x + winW - 72f, y + 10f, 54f, 24f), "CLOSE", tabInactive))
            {
                showApiWindow = false;
            }

            GUI.Label(new Rect(x + 16f, y + 46f, 90f, 20f), "API Key", muted);
            bybitApiKeyText = DrawTextField(new Rect(x + 112f, y + 40f, winW - 130f, compactControlHeight), bybitApiKeyText, 128);

            GUI.Label(new Rect(x + 16f, y + 86f, 90f, 20f), "Secret", muted);
            bybitApiSecretText = DrawPasswordField(new Rect(x + 112f, y + 80f, winW - 130f, compactControlHeight), bybitApiSecretText, 160);

            bybitUseTestnet = GUI.Toggle(new Rect(x + 16f, y + 122f, 150f, 24f), bybitUseTestnet, "Testnet", label);
            GUI.color = bybitUseTestnet ? TerminalTheme.Green : TerminalTheme.Red;
            GUI.Label(new Rect(x + 174f, y + 124f, 220f, 20f), bybitUseTestnet ? "orders go to api-testnet.bybit.com" : "MAINNET: real funds risk", muted);
            GUI.color = Color.white;
            GUI.color = TerminalTheme.Amber;
            GUI.Label(new Rect(x + 16f, y + 154f, winW - 32f, 36f), "Keys are stored locally in the Unity user data folder. Use IP-restricted keys and minimum permissions.", muted);
            GUI.color = Color.white;

            // SAVE is greyed out while trading is enabled, so keys cannot be reconfigured under a
            // live session; saving also clears bybitEnableLive.
            GUI.enabled = !bybitPrivate.TradingEnabled;
            if (GUI.Button(new Rect(x + 16f, y + 204f, 112f, 30f), "SAVE", panel))
            {
                bybitPrivate.Configure(bybitApiKeyText, bybitApiSecretText, bybitUseTestnet, false);
                bybitEnableLive = false;
            }

            // TEST is disabled while a test is running or trading is enabled, and its label
            // switches to TESTING for the duration of the test.
            GUI.enabled = !bybitApiTestInFlight && !bybitPrivate.TradingEnabled;
            if (GUI.Button(new Rect(x + 140f, y + 204f, 112f, 30f), bybitApiTestInFlight ? "TESTING" : "TEST", panel))
            {
                TestBybitApiConnection();
            }
            // Re-enables the GUI before the mode toggle and status rows, so they are not drawn
            // greyed out.
            GUI.enabled = true;

            DrawTradingModeToggle(new Rect(x + 264f, y + 204f, 236f, 30f));
            GUI.Label(new Rect(x + 16f, y + 252f, 86f, 20f), "Status", muted);
            // Colour priority: red whenever trading is enabled, otherwise green when connected and
            // amber when not.
            GUI.color = bybitPrivate.TradingEnabled ? TerminalTheme.Red : bybitPrivate.IsConnected ? TerminalTheme.Green : TerminalTheme.Amber;
            GUI.Label(new Rect(x + 112f, y + 252f, winW - 130f, 22f), bybitPrivate.Status, header);
            GUI.color = Color.white;

            GUI.Label(new Rect(x + 16f, y + 282f, 86f, 20f), "Mode", muted);
            GUI.color = bybitPrivate.TradingEnabled ? TerminalTheme.Green : TerminalTheme.Red;
            GUI.Label(new Rect(x + 112f, y + 282f, 150f, 22f), bybitPrivate.ModeLabel, header);
            GUI.color = Color.white;

            GUI.Label(new Rect(x + 278f, y + 282f, 86f, 20f), "License", muted);
            // Green only when a licence client exists and allows real trading; with no licence
            // client the label reads OFF in red.
            GUI.color = licenseClient != null && licenseClient.CanUseRealTrading ? TerminalTheme.Green : TerminalTheme.Red;
            GUI.Label(new Rect(x + 348f, y + 282f, winW - 364f, 22f), licenseClient != null ? licenseClient.Status : "OFF", header);
            GUI.color = Color.white;

            GUI.Label(new Rect(x + 16f, y + 312f, 86f, 20f), "Private WS", muted);
            string privateWsStatus = privateWebSocket != null ? privateWebSocket.Status : "PRIVATE WS OFF";
            GUI.color = (privateWebSocket != null && privateWebSocket.IsConnected) ? TerminalTheme.Green : TerminalTheme.Amber;
            GUI.Label(new Rect(x + 112f, y + 312f, winW - 130f, 22f), privateWsStatus, header);
            GUI.color = Color.white;

            GUI.Label(new Rect(x + 16f, y + 348f, winW - 32f, 28f), "A02: leave legacy mode Emulation; authorize + ARM in A02 SETUP.", muted);
            GUI.Label(new Rect(x + 16f, y + 342f, 86f, 20f), "Response", muted);
            GUI.Label(new Rect(x + 112f, y + 336f, winW - 130f, 42f), bybitPrivate.LastResponse, muted);
        }

        /// <summary>
        /// Runs once: after the flag is set, later calls return at once. The licence fields are
        /// copied only if licenseClient exists at that moment; if it is null then, later calls do
        /// not fill them either.
        /// </summary>
        private void InitializeBybitApiFields()
        {
            if (bybitApiInitialized || bybitPrivate == null)
            {
                return;
            }

            bybitApiInitialized = true;
            bybitApiKeyText = bybitPrivate.ApiKey;
            bybitApiSecretText = bybitPrivate.ApiSecret;
            bybitUseTestnet = bybitPrivate.UseTestnet;
            bybitEnableLive = bybitPrivate.TradingEnabled;
            if (licenseClient != null)
            {
                authServiceUrlText = licenseClient.AuthServiceUrl;
                authEmailText = licenseClient.AuthEmail;
                licenseKeyText = licenseClient.LicenseKey;
            }
        }

        /// <summary>
        /// Applies the current URL and key text before validating, so the check uses what is in the
        /// fields. The license state is enforced only after the await returns.
        /// </summary>
        private async void CheckLicense()
        {
            if (licenseClient == null || licenseCheckInFlight)
            {
                return;
            }

            licenseCheckInFlight = true;
            licenseClient.Configure(authServiceUrlText, licenseKeyText);
            await licenseClient.ValidateAsync();
            EnforceLicenseState();
            licenseCheckInFlight = false;
        }

        private async void StartEmailAuth()
        {
            // Checks both local email flags and the client's own in-flight state, so a code
            // request and a confirmation never overlap.
            if (licenseClient == null || authEmailStartInFlight || authEmailConfirmInFlight || licenseClient.IsAuthInFlight)
            {
                return;
            }

            authEmailStartInFlight = true;
            // Clears any earlier dev code before the request, so a stale code is not shown next to
            // a new result.
            authDevCodeText = string.Empty;
            try
            {
                LicenseClient.EmailStartResult result = await licenseClient.StartEmailLoginAsync(authServiceUrlText, authEmailText);
                // The email returned by the service replaces the typed one only when it is not
                // blank.
                authEmailText = string.IsNullOrWhiteSpace(result.Email) ? authEmailText : result.Email;
                ApplyLoginCodeDelivery(result.Ok, authEmailText);
                // For example, Ok with Delivery "email" gives "CODE SENT / EMAIL"; a blank
                // Delivery gives plain "CODE SENT"; a failure appends result.Reason.
                authFlowStatusText = result.Ok
                    ? "CODE SENT" + (string.IsNullOrWhiteSpace(result.Delivery) ? string.Empty : " / " + result.Delivery.ToUpperInvariant())
                    : "CODE REQUEST FAILED / " + result.Reason;
                authDevCodeText = result.DevCode;
            }
            finally
            {
                // The finally block releases the flag even if the request throws, so the start
                // button does not stay locked.
                authEmailStartInFlight = false;
            }
        }

        /// <summary>
        /// When accountOnly is true, an empty string is sent in place of the licence key text.
        /// </summary>
        private async void ConfirmEmailAuth(bool accountOnly = false)
        {
            if (licenseClient == null || authEmailConfirmInFlight || authEmailStartInFlight || licenseClient.IsAuthInFlight)
            {
                return;
            }

            authEmailConfirmInFlight = true;
            try
            {
                bool success = await licenseClient.ConfirmEmailCodeAsync(
                    authServiceUrlText,
                    authEmailText,
                    authCodeText,
                    accountOnly ? string.Empty : licenseKeyText);
                authFlowStatusText = success ? W("Signed in", "Вход выполнен") + (licenseClient.CanOpenWorkspace || string.IsNullOrEmpty(licenseClient.LastReason) ? string.Empty : " · " + licenseClient.LastReason) : W("Unable to sign in. Check your code or request a new one.", "Не удалось войти. Проверьте код или запросите новый.");
                // License state is enforced after every attempt, whether it succeeded or failed.
                // Only on success are the code fields and the loginCodeSent flag cleared.
                EnforceLicenseState();
                if (success)
                {
                    authCodeText = string.Empty;
                    authDevCodeText = string.Empty;
                    loginCodeSent = false;
                }
            }
            finally
            {
                authEmailConfirmInFlight = false;
            }
        }

        private async void TestBybitApiConnection()
        {
            if (bybitPrivate == null || bybitApiTestInFlight)
            {
                return;
            }

            bybitApiTestInFlight = true;
            // Testing applies the typed keys through the same Configure call as SAVE and clears
            // bybitEnableLive, so a test also replaces the stored settings.
            bybitPrivate.Configure(bybitApiKeyText, bybitApiSecretText, bybitUseTestnet, false);
            bybitEnableLive = false;
            await bybitPrivate.TestConnectionAsync();
            bybitApiTestInFlight = false;
        }

        private void DrawSignalsWindow(float width, float height)
        {
            if (!showSignals)
            {
                return;
            }

            // The window is capped at 980 x 650 and otherwise leaves 230 px of width and 150 px of
            // height; for example, a 1100 x 700 screen gives 870 x 550.
            float winW = Mathf.Min(980f, width - 230f);
            float winH = Mathf.Min(650f, height - 150f);
            float x = 12f;
            float y = 82f;
            GUI.Box(new Rect(x, y, winW, winH), GUIContent.none, darkPanelStatic);

            GUI.Label(new Rect(x + 14f, y + 10f, 180f, 22f), "SIGNALS", header);
            DrawSignalGlobalControls(x + 14f, y + 36f, winW - 28f);
            if (GUI.Button(new Rect(x + winW - 80f, y + 10f, 60f, 24f), "CLOSE", tabInactive))
            {
                showSignals = false;
            }

            float listX = x + 14f;
            float listY = y + 176f;
            float listW = 258f;
            float listH = winH - 196f;
            GUI.Box(new Rect(listX, listY, listW, listH), GUIContent.none, panelStatic);
            GUI.Label(new Rect(listX + 10f, listY + 8f, listW - 20f, 18f), "DETECTS", header);

            Rect outer = new Rect(listX + 8f, listY + 34f, listW - 16f, listH - 46f);
            // Rows use a 34 px pitch (30 px row plus a gap). The content height never drops below
            // the visible height, so 20 detects need 680 px of scroll content.
            Rect view = new Rect(0f, 0f, outer.width - 18f, Mathf.Max(outer.height, signalDetects.Count * 34f));
            signalsListScroll = GUI.BeginScrollView(outer, signalsListScroll, view);
            for (int i = 0; i < signalDetects.Count; i++)
            {
                DrawSignalDetectRow(0f, i * 34f, view.width, i);
            }
            GUI.EndScrollView();

            if (signalDetects.Count > 0)
            {
                // The selection is clamped because detects can be deleted; an index of 5 with 3
                // detects left becomes 2.
                selectedSignalIndex = Mathf.Clamp(selectedSignalIndex, 0, signalDetects.Count - 1);
                DrawSignalEditor(x + 292f, y + 176f, winW - 306f, winH - 196f, signalDetects[selectedSignalIndex]);
            }
            else
            {
                GUI.color = TerminalTheme.Muted;
                GUI.Label(new Rect(x + 292f, y + 184f, winW - 306f, 24f), "No detects. Press ADD to create a signal.", muted);
                GUI.color = Color.white;
            }

            // The tooltip is drawn last, so it appears on top of the window.
            DrawTooltip(width, height);
        }

        private void DrawSignalDetectRow(float x, float y, float width, int index)
        {
            SignalDetectConfig config = signalDetects[index];
            Rect row = new Rect(x, y, width, 30f);
            Rect toggle = new Rect(x + 6f, y + 5f, 42f, 20f);
            bool selected = index == selectedSignalIndex;

            GUI.Box(row, GUIContent.none, selected ? tabActive : tabInactive);
            Event current = Event.current;
            // A left click anywhere in the row except the ON/OFF button selects the row. Using the
            // event stops it from reaching other controls, and excluding the toggle rect lets a
            // toggle click switch Enabled without changing the selection.
            if (current.type == EventType.MouseDown && current.button == 0 && row.Contains(current.mousePosition) && !toggle.Contains(current.mousePosition))
            {
                selectedSignalIndex = index;
                current.Use();
            }

            if (GUI.Button(toggle, config.Enabled ? "ON" : "OFF", config.Enabled ? tabActive : tabInactive))
            {
                ToggleSignalDetectEnabled(config);
            }

            // The small square is green when the detect is enabled and dark grey when it is not.
            GUI.color = config.Enabled ? TerminalTheme.Green : TerminalTheme.Rgb(58, 65, 68, 1f);
            GUI.Box(new Rect(x + 56f, y + 10f, 10f, 10f), GUIContent.none, panelStatic);
            GUI.color = config.Dirty ? TerminalTheme.Amber : TerminalTheme.Green;
            string state = config.Dirty ? "UNSAVED" : "SAVED";
            GUI.Label(new Rect(x + width - 70f, y + 2f, 64f, 22f), state, muted);
            GUI.color = config.Enabled ? TerminalTheme.Text : TerminalTheme.Muted;
            GUI.Label(new Rect(x + 74f, y + 2f, width - 148f, 22f), config.DetectName, label);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws either the dashboard card layout or the plain panel, depending on
        /// signalDashboardDrawing; in the plain layout the width is capped at 620 px.
        /// </summary>
        private void DrawSignalEditor(float x, float y, float width, float height, SignalDetectConfig config)
        {
            if (!signalDashboardDrawing)
            {
                width = Mathf.Min(width, 620f);
            }
            if (signalDashboardDrawing)
            {
                SignalDashboardCard(new Rect(x, y, width, height), "settings", "DETECT SETTINGS", "Configure the selected detector.");
            }
            else
            {
                GUI.Box(new Rect(x, y, width, height), GUIContent.none, panelStatic);
            }
            if (!signalDashboardDrawing)
            {
                GUI.Label(new Rect(x + 12f, y + 10f, 150f, 22f), "DETECT SETTINGS", header);
            }
            GUI.color = config.Dirty ? TerminalTheme.Amber : TerminalTheme.Green;
            GUI.Label(new Rect(x + width - 112f, y + 10f, 100f, 22f), config.Dirty ? "UNSAVED" : "SAVED", header);
            GUI.color = Color.white;

            // Saves the outer GUI.changed, so the editor can track its own edits from false and
            // merge the outer value back at the end.
            bool changed = GUI.changed;
            if (signalDashboardDrawing ? SignalDashboardButton(new Rect(x + 178f, y + 60f, 120f, 32f), "trash-2", "DELETE", true)
                : GUI.Button(new Rect(x + 12f, y + 38f, 112f, 26f), "DELETE", tabInactive))
            {
                // After a delete the method returns before drawing any fields of the removed
                // config. GUI.changed is restored so the delete does not count as an edit.
                DeleteSignalDetect(config);
                GUI.changed = changed;
                return;
            }

            if (signalDashboardDrawing ? SignalDashboardButton(new Rect(x + 14f, y + 60f, 150f, 32f), "save", "SAVE DETECT", false)
                : GUI.Button(new Rect(x + 132f, y + 38f, 112f, 26f), "SAVE DETECT", config.Dirty ? tabActive : tabInactive))
            {
                // The detect's own save runs before the whole set is written to disk.
                SaveSignalDetect(config);
                SaveSignalDetectsToDisk();
            }

            // Reset here so that only field edits below this line set GUI.changed.
            GUI.changed = false;

            bool oldEnabled = config.Enabled;
            SignalDetectKind oldKind = config.Kind;
            string oldEventMinDepth = config.EventMinDepth;
            string oldEventMaxSeconds = config.EventMaxSeconds;
            string oldDetectName = config.DetectName;
            bool oldNoCharts = config.NoCharts;
            bool oldMeasureDropHeight = config.MeasureDropHeight;
            string oldAutoCloseSeconds = config.AutoCloseSeconds;
            string oldDropsMaxTime = config.DropsMaxTime;
            string oldDropsPriceMA = config.DropsPriceMA;
            string oldDropsPriceDelta = config.DropsPriceDelta;
            string oldDropsPriceLow = config.DropsPriceLow;
            string oldMinDayVolume = config.MinDayVolume;
            // When only ScamRiskMin has a value, it is moved into ScamRiskMax and the min is
            // cleared; for example, Max "" and Min "40" become Max "40" and Min "". This runs
            // before the snapshot, so the move alone does not mark the detect dirty.
            if (string.IsNullOrWhiteSpace(config.ScamRiskMax) && !string.IsNullOrWhiteSpace(config.ScamRiskMin))
            {
                config.ScamRiskMax = config.ScamRiskMin;
                config.ScamRiskMin = string.Empty;
            }
            string oldScamRiskMax = config.ScamRiskMax;
            string oldDumpQualityMin = config.DumpQualityMin;
            // The scroll area starts below the buttons (102 px in the dashboard layout, 76 px
            // otherwise) and is never shorter than 40 px.
            Rect scrollArea = new Rect(x + 12f, y + (signalDashboardDrawing ? 102f : 76f), width - 24f, Mathf.Max(40f, height - (signalDashboardDrawing ? 114f : 88f)));
            float rowWidth = scrollArea.width - 20f;
            // The content height is fixed per layout: 350 px for a dashboard dump event, 420 px
            // for a dashboard price drop, and 620 px in the plain layout.
            signalEditorScroll = GUI.BeginScrollView(
                scrollArea,
                signalEditorScroll,
                new Rect(0f, 0f, rowWidth, signalDashboardDrawing ? (config.Kind == SignalDetectKind.DumpEvent ? 350f : 420f) : 620f));

            float editorY = 0f;
            config.DetectName = DrawSignalSettingRow(ref editorY, rowWidth, "Detect name", config.DetectName, "Profile name.", 240f);
            GUI.Label(new Rect(8f, editorY + 6f, rowWidth * 0.48f, 24f), "Last edited", muted);
            GUI.Label(new Rect(rowWidth * 0.5f, editorY + 6f, rowWidth * 0.5f, 24f), config.LastEditDate, label);
            // Row pitch is 30 px in the dashboard layout and 38 px in the plain one; the same step
            // repeats below.
            editorY += signalDashboardDrawing ? 30f : 38f;

            GUI.Label(new Rect(8f, editorY + 6f, rowWidth * 0.48f, 24f), "Signal type", muted);
            if (GUI.Button(new Rect(rowWidth * 0.5f, editorY, rowWidth * 0.5f, 28f), config.Kind == SignalDetectKind.DumpEvent ? "Dump Event" : "Price Drop", tabInactive))
            {
                // The button flips between the two kinds and sets GUI.changed explicitly, so the
                // comparison after the scroll view runs.
                config.Kind = config.Kind == SignalDetectKind.DumpEvent ? SignalDetectKind.PriceDrop : SignalDetectKind.DumpEvent;
                GUI.changed = true;
            }

            editorY += signalDashboardDrawing ? 30f : 38f;
            config.Enabled = DrawSignalCheckRow(0f, editorY, rowWidth, "Enabled", config.Enabled);
            editorY += signalDashboardDrawing ? 30f : 38f;
            config.NoCharts = DrawSignalCheckRow(0f, editorY, rowWidth, "No charts", config.NoCharts);
            editorY += signalDashboardDrawing ? 30f : 38f;

            config.AutoCloseSeconds = DrawSignalSettingRow(ref editorY, rowWidth, "Auto-close, seconds", config.AutoCloseSeconds, "0 disables automatic tab closing.", 120f);
            // Only the selected kind's fields are drawn. The other kind's values stay in the
            // config unchanged.
            if (config.Kind == SignalDetectKind.DumpEvent)
            {
                config.EventMinDepth = DrawSignalSettingRow(ref editorY, rowWidth, "Minimum depth, %", config.EventMinDepth, "0.3–100%. From the detected start to the subsequent Low.", 120f);
                config.EventMaxSeconds = DrawSignalSettingRow(ref editorY, rowWidth, "Maximum impulse, seconds", config.EventMaxSeconds, "1–20 seconds. Market-wide scanner samples prices about once per second.", 120f);
                config.MinDayVolume = DrawSignalSettingRow(ref editorY, rowWidth, "Daily volume, M USDT", config.MinDayVolume, "Minimum daily turnover.", 120f);
                GUI.Label(new Rect(8f, editorY, rowWidth - 16f, 44f), "Reversal / acceleration · ticker scan ~1s\nOne alert per impulse; no Confirmation/Entry filter.", muted);
                editorY += 48f;
            }
            else
            {
                config.DropsMaxTime = DrawSignalSettingRow(ref editorY, rowWidth, "Analysis window, seconds", config.DropsMaxTime, "Rolling analysis window.", 120f);
                config.DropsPriceMA = DrawSignalSettingRow(ref editorY, rowWidth, "Price MA, seconds", config.DropsPriceMA, "Price averaging interval.", 120f);
                config.DropsPriceDelta = DrawSignalSettingRow(ref editorY, rowWidth, "Minimum drop, %", config.DropsPriceDelta, "Minimum price decline to trigger.", 120f);
                config.DropsPriceLow = DrawSignalSettingRow(ref editorY, rowWidth, "Price low, minutes", config.DropsPriceLow, "Required age of the price low.", 120f);
                config.MinDayVolume = DrawSignalSettingRow(ref editorY, rowWidth, "Daily volume, M USDT", config.MinDayVolume, "Minimum daily turnover.", 120f);
                config.ScamRiskMax = DrawSignalSettingRow(ref editorY, rowWidth, "Maximum scam risk, %", config.ScamRiskMax, "100 disables this filter.", 120f);
                config.DumpQualityMin = DrawSignalSettingRow(ref editorY, rowWidth, "Minimum dump quality, %", config.DumpQualityMin, "0 disables this filter.", 120f);
            }
            if (!signalDashboardDrawing) DrawSignalValidation(8f, editorY + 8f, rowWidth - 16f, config);

            GUI.EndScrollView();
            if (GUI.changed)
            {
                // SoundKind is clamped to the sound list; for example, 7 with four sounds becomes
                // 3.
                config.SoundKind = Mathf.Clamp(config.SoundKind, 0, signalSoundKinds.Length - 1);
                // Enabled and SoundKind are not part of this comparison. MeasureDropHeight is
                // compared even though it is not drawn here.
                bool contentChanged = config.Kind != oldKind ||
                    config.EventMinDepth != oldEventMinDepth ||
                    config.EventMaxSeconds != oldEventMaxSeconds ||
                    config.DetectName != oldDetectName ||
                    config.NoCharts != oldNoCharts ||
                    config.MeasureDropHeight != oldMeasureDropHeight ||
                    config.AutoCloseSeconds != oldAutoCloseSeconds ||
                    config.DropsMaxTime != oldDropsMaxTime ||
                    config.DropsPriceMA != oldDropsPriceMA ||
                    config.DropsPriceDelta != oldDropsPriceDelta ||
                    config.DropsPriceLow != oldDropsPriceLow ||
                    config.MinDayVolume != oldMinDayVolume ||
                    config.ScamRiskMax != oldScamRiskMax ||
                    config.DumpQualityMin != oldDumpQualityMin;
                if (contentChanged)
                {
                    MarkSignalDetectDirty(config);
                }
                // Flipping only Enabled saves at once, both to the detect and to disk. If Enabled
                // changes together with content, the detect is only marked dirty like any other
                // edit.
                if (config.Enabled != oldEnabled && !contentChanged)
                {
                    SaveSignalDetect(config);
                    SaveSignalDetectsToDisk();
                }
            }
            // Merges back the outer changed state, so callers still see their own earlier edits.
            GUI.changed = changed || GUI.changed;
        }

        private void DrawDetectListWindow(float width, float height)
        {
            if (!showDetectList)
            {
                return;
            }

            // The list window is capped at 880 x 470, with a 22 px left margin.
            float winW = Mathf.Min(880f, width - 230f);
            float margin = 22f;
            float winH = Mathf.Min(470f, height - 170f);
            float x = margin;
            float y = 112f;
            GUI.Box(new Rect(x, y, winW, winH), GUIContent.none, darkPanelStatic);

            GUI.Label(new Rect(x + 14f, y + 10f, 190f, 22f), "DETECT LIST", header);
            GUI.Label(new Rect(x + 136f, y + 12f, 280f, 18f), signalDetectHits.Count.ToString(CultureInfo.InvariantCulture) + " fired detects", muted);
            if (GUI.Button(new Rect(x + winW - 80f, y + 10f, 60f, 24f), "CLOSE", tabInactive))
            {
                showDetectList = false;
            }

            float tableX = x + 12f;
            float tableY = y + 46f;
            float tableW = winW - 24f;
            DrawDetectListHeader(tableX, tableY, tableW);
            tableY += 26f;

            Rect outer = new Rect(tableX, tableY, tableW, winH - 88f);
            // Each hit row takes 24 px; the content height is never shorter than the visible area.
            Rect view = new Rect(0f, 0f, tableW - 18f, Mathf.Max(outer.height, signalDetectHits.Count * 24f));
            detectListScroll = GUI.BeginScrollView(outer, detectListScroll, view);
            if (signalDetectHits.Count == 0)
            {
                GUI.color = TerminalTheme.Muted;
                GUI.Label(new Rect(10f, 10f, view.width - 20f, 22f), "No fired detects yet. The table is ready for scanner events.", muted);
                GUI.color = Color.white;
            }
            else
            {
                int row = 0;
                // Walks the hits from the end back to the start, so the last-added hit is drawn at
                // the top.
                for (int i = signalDetectHits.Count - 1; i >= 0; i--)
                {
                    DrawDetectListRow(0f, row * 24f, view.width, signalDetectHits[i]);
                    row++;
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Column x offsets add up: each column starts where the previous one ends (for example 82
        /// + 126 = 208). The State column takes the remaining width minus 6 px.
        /// </summary>
        private void DrawDetectListHeader(float x, float y, float width)
        {
            GUI.color = TerminalTheme.Rgb(42, 48, 54, 0.95f);
            GUI.Box(new Rect(x, y, width, 24f), GUIContent.none, panelStatic);
            GUI.color = TerminalTheme.Text;
            DrawHistoryCell(x, y + 1f, 82f, "Time", header);
            DrawHistoryCell(x + 82f, y + 1f, 126f, "Detect", header);
            DrawHistoryCell(x + 208f, y + 1f, 82f, "Coin", header);
            DrawHistoryCell(x + 290f, y + 1f, 92f, "Drop %", header);
            DrawHistoryCell(x + 382f, y + 1f, 90f, "Low min", header);
            DrawHistoryCell(x + 472f, y + 1f, 110f, "Day Vol", header);
            DrawHistoryCell(x + 582f, y + 1f, 94f, "Price", header);
            DrawHistoryCell(x + 676f, y + 1f, width - 682f, "State", header);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Cells of one fired detect, in DrawDetectListHeader's columns: NO CHARTS for a detect
        /// that opens none, otherwise whether its chart is open now.
        /// </summary>
        private string[] DetectListCells(SignalDetectHit hit)
        {
            return new[]
            {
                hit.Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture), hit.DetectName ?? string.Empty, FormatTabSymbol(hit.Symbol),
                hit.PriceDeltaPercent.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture) + "%",
                hit.LowMinutes.ToString("0.#", CultureInfo.InvariantCulture), hit.DayVolumeMln.ToString("0.#", CultureInfo.InvariantCulture) + "M",
                FormatPrice(hit.LastPrice), hit.NoCharts ? "NO CHARTS" : FindSymbolTab(hit.Symbol) >= 0 ? "CHART OPEN" : "CLOSED"
            };
        }

        private void DrawDetectListRow(float x, float y, float width, SignalDetectHit hit)
        {
            string[] cells = DetectListCells(hit);
            float[] left = { 0f, 82f, 208f, 290f, 382f, 472f, 582f, 676f, width };
            for (int i = 0; i < cells.Length; i++)
                DrawHistoryCell(x + left[i], y + 1f, left[i + 1] - left[i] - (i == cells.Length - 1 ? 6f : 0f), cells[i],
                    i == 3 ? (hit.PriceDeltaPercent < 0f ? TerminalTheme.Red : TerminalTheme.Green) : TerminalTheme.Text, label);
        }

        /// <summary>
        /// The detect list for narrow panels: the same eight cells in CompactDetectColumns'
        /// shares of the width, newest first, without a header row.
        /// </summary>
        private void DrawCompactDetectList(float x, float y, float width, float height)
        {
            Rect outer = new Rect(x, y, width, height);
            Rect view = new Rect(0f, 0f, width - 18f, Mathf.Max(height, signalDetectHits.Count * 24f));
            detectListScroll = GUI.BeginScrollView(outer, detectListScroll, view);
            for (int i = signalDetectHits.Count - 1, row = 0; i >= 0; i--, row++)
            {
                string[] cells = DetectListCells(signalDetectHits[i]);
                float cellX = 0f;
                for (int c = 0; c < cells.Length; c++)
                {
                    float cellWidth = view.width * CompactDetectColumns[c];
                    DrawHistoryCell(cellX, row * 24f + 1f, cellWidth, cells[c], muted);
                    cellX += cellWidth;
                }
            }
            GUI.EndScrollView();
        }

        private void DrawCloseTabConfirmWindow(float width, float height)
        {
            // The modal shows only while a valid index and a non-empty symbol are both pending.
            if (pendingCloseSymbolIndex < 0 || string.IsNullOrEmpty(pendingCloseSymbol))
            {
                return;
            }

            float modalW = 360f;
            float modalH = 150f;
            float modalX = (width - modalW) * 0.5f;
            float modalY = 92f;

            // A translucent full-screen box is drawn first, dimming everything behind the modal.
            GUI.color = TerminalTheme.Rgb(5, 7, 9, 0.72f);
            GUI.Box(new Rect(0f, 0f, width, height), GUIContent.none, panelStatic);
            GUI.color = Color.white;
            GUI.Box(new Rect(modalX, modalY, modalW, modalH), GUIContent.none, darkPanelStatic);

            GUI.Label(new Rect(modalX + 16f, modalY + 14f, modalW - 32f, 22f), "CLOSE TAB?", header);
            GUI.Label(new Rect(modalX + 16f, modalY + 46f, modalW - 32f, 42f), pendingCloseSymbol + " has open orders or trades.", label);

            if (GUI.Button(new Rect(modalX + 16f, modalY + modalH - 44f, 132f, 28f), "CANCEL", tabInactive))
            {
                ClearCloseTabConfirm();
            }

            if (GUI.Button(new Rect(modalX + modalW - 148f, modalY + modalH - 44f, 132f, 28f), "CLOSE TAB", tabActive))
            {
                // The index is copied first because ClearCloseTabConfirm resets it to -1.
                int index = pendingCloseSymbolIndex;
                ClearCloseTabConfirm();
                CloseSymbolTab(index);
                // Exits the rest of this GUI pass, since the tab list changed in the middle of
                // drawing.
                GUIUtility.ExitGUI();
            }
        }

        private void CloseSymbolTab(int index)
        {
            if (simulator == null)
            {
                return;
            }

            float started = Time.realtimeSinceStartup;
            string symbol = simulator.GetSymbol(index);
            // With emulation on and not in offline training, the blocker and paper-limit key comes
            // from PaperInstrumentIdentity for the tab's instrument; otherwise the plain symbol is
            // used.
            string instrumentId = trade?.EmulationEnabled == true && !simulator.IsOfflineTraining
                ? Lynx.Trading.PaperInstrumentIdentity.Key(simulator.GetTabContext(index).Instrument) : symbol;
            // Whether this is the active tab is captured before removal, because removing a tab
            // can change which tab is selected.
            bool wasActiveTab = index == simulator.SelectedSymbolIndex;
            // An open position or pending order blocks the close: the status line explains why,
            // the trade layer is notified, and nothing is removed.
            if (trade != null && trade.HasChartCloseBlocker(instrumentId))
            {
                symbolSearchStatus = "CHART LOCKED | " + symbol + " has a position or pending order";
                trade.NotifyChartCloseBlocked(symbol);
                ChartTelemetry.Log("chart_close_blocked_exposure", symbol, "position/order/submission");
                return;
            }
            // If the simulator refuses the removal, none of the cleanup below runs.
            if (!simulator.RemoveSymbol(index))
            {
                return;
            }
            if (wasActiveTab)
            {
                SetHoldChart(false, "chart_closed");
            }
            // Drops every per-symbol record for the closed tab (notices, blinks, auto-close
            // timers, pins), then saves the tab state without it.
            trade?.NotifyUncertainChartClosed(symbol);
            trade?.CancelPaperLimitsForSymbol(instrumentId, "chart_closed");
            bybitFeed?.ReleaseChartSymbol(symbol);
            closedTradeTabNotices.Remove(symbol);
            signalTabBlinks.Remove(symbol);
            autoCloseTabTimes.Remove(symbol);
            pinnedTabs.Remove(symbol);
            SaveTabState();

            if (trade != null)
            {
                trade.ResetTrade(true);
            }

            // With no tab left, the feed is disconnected only when nothing else still needs market
            // data, and any pending confirmation is cleared.
            if (!simulator.HasActiveSymbol)
            {
                if (!simulator.HasMarketDataDemand)
                {
                    bybitFeed?.Disconnect();
                }

                ClearCloseTabConfirm();
                ChartTelemetry.Log("chart_close_last", symbol, "totalMs=" + ChartTelemetry.Ms(started));
                return;
            }

            if (wasActiveTab)
            {
                ApplyOpenChartAutoFit(false);
            }

            // When the active tab was closed and the feed is live, connecting, or an external feed
            // is in use, the feed reconnects for the newly current symbol.
            if (wasActiveTab && bybitFeed != null && (bybitFeed.IsConnected || bybitFeed.IsConnecting || simulator.UseExternalFeed))
            {
                ChartTelemetry.Log("chart_close_hub_switch_request", simulator.CurrentSymbol, "removed=" + symbol);
                bybitFeed.ConnectAsync(false);
            }
            ChartTelemetry.Log("chart_close", symbol, "removedActive=" + wasActiveTab.ToString(CultureInfo.InvariantCulture) + "totalMs=" + ChartTelemetry.Ms(started));
        }

        /// <summary>
        /// Resetting both values makes DrawCloseTabConfirmWindow return without drawing the modal.
        /// </summary>
        private void ClearCloseTabConfirm()
        {
            pendingCloseSymbolIndex = -1;
            pendingCloseSymbol = string.Empty;
        }
    }
}
