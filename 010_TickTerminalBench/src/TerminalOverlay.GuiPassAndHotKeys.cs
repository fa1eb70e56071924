/*
 * Runs the terminal's immediate-mode GUI each frame and turns keyboard input into trading
 * commands. OnGUI wraps DrawTerminalGui, which draws at most one blocking screen (welcome,
 * testing, sign-in, a modal) and returns early, or else draws the chart widgets, tool windows and
 * authorization modal in a fixed back-to-front order. HandleGlobalHotKeys reads keys directly from
 * Input, honours only Esc while UiModalBlocksInput is true, and routes F-keys, Alt and Ctrl
 * combinations to the shared trade object. StartupFrameReady becomes true once a drawing pass
 * finishes, so code that waits for the first visible frame can poll it.
 */
using System.Diagnostics;
using System.Globalization;
using Lynx.Trading;
using Lynx.Trading.Application;
using Lynx.Trading.Persistence;
using UnityEngine;
using Event = UnityEngine.Event;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>True only after a completed OnGUI layout/repaint pass.</summary>
        public static bool StartupFrameReady { get; private set; }

        /// <summary>
        /// Unity runs SubsystemRegistration methods when play mode starts, so the static flag is
        /// cleared for every session even when the editor keeps statics alive between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStartupFrame()
        {
            StartupFrameReady = false;
        }

        /// <summary>
        /// The trading canvas is shown only while a chart is open; a missing canvas is skipped, so
        /// the call is harmless before the canvas exists.
        /// </summary>
        void UpdateCanvasModes()
        {
            bool showTrading = HasActiveChart();
            if (tradingCanvas != null) tradingCanvas.SetVisible(showTrading);
        }

        /// <summary>
        /// Terminal trading hotkeys. While a modal dialog is open only Esc is
        /// honoured, and it closes the modal.
        /// </summary>
        void HandleGlobalHotKeys()
        {
            // The modifier flags and the hotkey name are used only to label the trace; the else-if
            // chain keeps only the first match, so F1 together with F3 is traced as "F1".
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            string hotkey = null;
            if (Input.GetKeyDown(KeyCode.F1)) hotkey = "F1";
            else if (Input.GetKeyDown(KeyCode.F3)) hotkey = "F3";
            else if (Input.GetKeyDown(KeyCode.F5)) hotkey = "F5";
            else if (Input.GetKeyDown(KeyCode.F8)) hotkey = "F8";
            else if (Input.GetKeyDown(KeyCode.F10)) hotkey = "F10";
            else if (alt && Input.GetKeyDown(KeyCode.X)) hotkey = "Alt+X";
            else if (alt && Input.GetKeyDown(KeyCode.Z)) hotkey = "Alt+Z";
            else if (ctrl && Input.GetKeyDown(KeyCode.C)) hotkey = "Ctrl+C";
            // A using statement accepts a null resource and then skips Dispose, so a trace scope
            // is opened only on frames where one of the listed keys went down.
            using (hotkey == null ? null : new OrderCommandTrace(
                "hotkey=" + hotkey, simulator?.CurrentSymbol))
            {
                if (hotkey != null)
                {
                    // The state note is written before any early return, so the trace also records
                    // hotkeys that the modal or text-edit checks below swallow.
                    OrderCommandTrace.Note("hotkey_state",
                        "modal=" + UiModalBlocksInput + " hasPosition=" + (trade != null && trade.HasPosition) +
                        " hasChart=" + HasActiveChart());
                }

                // While a modal blocks input, Esc clears every modal flag and closes
                // MarketActivityWindow in one step, and the method returns whatever was pressed,
                // so no trading hotkey can act behind a dialog.
                if (UiModalBlocksInput)
                {
                    if (Input.GetKeyDown(KeyCode.Escape))
                    {
                        TestingModal = false;
                        TrainingStackModal = false;
                        LicenseUpgradeBlocksInput = false;
                        ArchiveConfirmBlocksInput = false;
                        MarketActivityWindow.Close();
                    }
                    return;
                }
                // Profit Days screen: Esc closes the symbol even while a field
                // is being edited.
                if (licenseClient?.ProfitDaysSelected == true && Input.GetKeyDown(KeyCode.Escape))
                {
                    // This branch sits before the text-edit check on purpose: resetting
                    // TerminalTextInput and setting keyboardControl to 0 drops focus from the
                    // field, so Esc is not typed into it.
                    ChartTelemetry.Log("pd_chart_close_hotkey", simulator?.CurrentSymbol,
                        "editing=" + TerminalTextInput.Editing);
                    CloseActiveChartByHotKey();
                    TerminalTextInput.Reset();
                    GUIUtility.keyboardControl = 0;
                    return;
                }
                // Shortcuts never fire while a text field is being edited.
                if (TerminalTextInput.Editing)
                {
                    // Returning here also stops Esc, Shift+Space and Alt+click below, which keeps
                    // keystrokes meant for a field from acting on the chart.
                    return;
                }
                // Esc closes the active symbol.
                if (Input.GetKeyDown(KeyCode.Escape)) CloseActiveChartByHotKey();
                // Esc, Shift+Space and Alt+click are handled before the licence check, so they
                // still work when new trading commands are barred.
                bool shiftPending = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                // Shift+Space freezes/unfreezes the rendered chart so levels and
                // crosshairs can be measured while ticks keep streaming in.
                if (shiftPending && Input.GetKeyDown(KeyCode.Space)) SetHoldChart(!holdChart, "hotkey");
                // Alt+click (without Shift or Ctrl) toggles the manual dump at the pointer.
                bool altPending = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                // Both Ctrl keys are checked so that Alt+Ctrl+click and Alt+Shift+click do not
                // toggle the dump.
                if (altPending && !shiftPending && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl)
                    && Input.GetMouseButtonDown(0)) ToggleManualDumpAtPointer();
                // When the licence bars new trading commands, every order-related hotkey below is
                // skipped, including closing and cancelling.
                if (licenseClient != null && !licenseClient.NewTradingCommandsAllowed)
                {
                    return;
                }
                // Each of these handlers returns true when it has taken the key, and the generic
                // F-key and Alt handlers below then do not run on that frame.
                if (HandleProfitDaysHotkeys()) return;
                if (HandleContractHotkeys()) return;
                if (HandleBingXHotkeys()) return;
                // F1 and Alt+X are two ways to call ClosePosition; with no open position the key
                // does nothing.
                if (Input.GetKeyDown(KeyCode.F1) || (altPending && Input.GetKeyDown(KeyCode.X)))
                {
                    if (trade != null && trade.HasPosition) trade.ClosePosition();
                }
                if (Input.GetKeyDown(KeyCode.F3) || (altPending && Input.GetKeyDown(KeyCode.Z)))
                {
                    // F3 and Alt+Z call ClosePositionLimit, again only while a position is open.
                    if (trade != null && trade.HasPosition)
                    {
                        trade.ClosePositionLimit();
                    }
                }
                // F5 closes half the position through CloseHalfPositionLimit; F8 and F10 pass true
                // and false to EnablePresetExit. None of the three act without a position.
                if (trade != null && trade.HasPosition)
                {
                    if (Input.GetKeyDown(KeyCode.F5)) trade.CloseHalfPositionLimit();
                    if (Input.GetKeyDown(KeyCode.F8)) trade.EnablePresetExit(true);
                    if (Input.GetKeyDown(KeyCode.F10)) trade.EnablePresetExit(false);
                }
                // Ctrl+C calls CancelAllLimits(false) even without an open position, but it needs
                // an open chart.
                if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                    && Input.GetKeyDown(KeyCode.C) && trade != null && HasActiveChart())
                {
                    trade.CancelAllLimits(false);
                }

                // On an empty workspace, Enter starts an Active-mode slot lookup, but only when no
                // symbol or slot lookup is already running and the search box is blank; this
                // avoids a second lookup and leaves Enter in a typed search alone.
                if (!HasActiveChart() && !symbolLookupInFlight && !slotLookupInFlight && string.IsNullOrWhiteSpace(symbolSearch))
                {
                    if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                    {
                        ChartTelemetry.Log("empty_workspace_enter_open", string.Empty, "mode=ACTIVE");
                        StartSlotSymbolLookup(SlotPickMode.Active);
                    }
                }
            }
        }

        /// <summary>OnGUI fires once per Repaint/Layout/input event. While a
        /// chart is open, pointer events over the retained A02 panel are
        /// ignored by the legacy widgets while the panel draws on top.</summary>
        void OnGUI()
        {
            // BeginGuiPass and EndGuiPass enclose every event the pass handles; EndGuiPass sits in
            // the finally block so the pair stays balanced even if drawing throws.
            TerminalTextInput.BeginGuiPass();
            Event currentEvent = Event.current;
            EventType eventType = currentEvent.type;
            // The A02Presentation panel acts on a depth chart: it is drawn and takes pointer events
            // only while a chart is open, the venue menu is closed and no modal blocks input, so
            // the workspace and the venue menu under it keep their clicks.
            bool showA02 = A02Presentation != null && A02Presentation.isActiveAndEnabled
                && !UiModalBlocksInput && HasActiveChart() && !searchVenueMenuOpen;
            // Only pointer events over the shown panel are hidden; Layout, Repaint and keyboard
            // events always reach the legacy widgets.
            bool suppressA02Retained = showA02
                && (eventType == EventType.MouseDown || eventType == EventType.MouseUp
                    || eventType == EventType.MouseDrag || eventType == EventType.ScrollWheel)
                && A02Presentation.PointerOverPanel(Input.mousePosition);
            try
            {
                if (suppressA02Retained)
                {
                    // Setting the type to Ignore makes IMGUI controls skip the click or scroll, so
                    // a button under the panel cannot fire.
                    currentEvent.type = EventType.Ignore;
                }
                DrawTerminalGui();
                DrawUnresolvedOrderBanner();
                DrawApplicationVersion();
                DrawBingXHotkeyNotice();
            }
            finally
            {
                if (suppressA02Retained)
                {
                    // The real event type is restored before DrawProductGui, so the panel itself
                    // still receives the click it sits under.
                    currentEvent.type = eventType;
                }
                if (showA02)
                {
                    // Drawn in the finally block and after everything else, the panel appears on
                    // top of the legacy GUI and is still drawn if an earlier draw throws.
                    A02Presentation.DrawProductGui();
                }
                TerminalTextInput.EndGuiPass();
            }
        }

        /// <summary>Permanent application version badge in the bottom-left,
        /// drawn only on Repaint so it never doubles OnGUI cost/input. The
        /// string comes from BuildIdentity.Label and is cached once.</summary>
        void DrawApplicationVersion()
        {
            // Layout and input events return at once; the style and the text are created together
            // on the first Repaint and reused after that.
            if (Event.current.type != EventType.Repaint) return;
            if (versionLabelStyle == null)
            {
                versionLabelStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 11, fontStyle = FontStyle.Normal,
                    alignment = TextAnchor.LowerLeft, clipping = TextClipping.Clip,
                    wordWrap = false,
                    padding = new RectOffset(0, 0, 0, 0)
                };
                versionLabelStyle.normal.textColor = new Color(0.55f, 0.55f, 0.55f, 1f);
                versionLabelText = "v" + BuildIdentity.Current().Label;
            }
            // The matrix, colour and enabled flag are saved and restored so a modal that set
            // GUI.enabled to false cannot grey out the badge, and the badge does not leak its
            // white colour to later draws.
            Matrix4x4 previousVersionMatrix = GUI.matrix;
            Color previousVersionColor = GUI.color;
            bool previousVersionEnabled = GUI.enabled;
            try
            {
                // Width and height are divided by the scale because the matrix multiplies them
                // back. For a 1080 px screen at scale 1.5 the label top is 720 - 22 = 698, and its
                // 14-unit height ends 8 units above the bottom edge.
                float scale = GetGuiScale();
                GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
                GUI.color = Color.white;
                GUI.enabled = true;
                // Bottom-left, 8 px margin.
                GUI.Label(new Rect(8f, Mathf.Max(0f, Screen.height / scale - 22f),
                    Mathf.Max(0f, Screen.width / scale - 16f), 14f),
                    versionLabelText, versionLabelStyle);
            }
            finally
            {
                GUI.matrix = previousVersionMatrix;
                GUI.color = previousVersionColor;
                GUI.enabled = previousVersionEnabled;
            }
        }

        /// <summary>Order state needs attention no matter which tab, account
        /// scope, or PD mode is active. Pure view over poll-maintained state;
        /// a click opens the owning symbol.</summary>
        void DrawUnresolvedOrderBanner()
        {
            // No banner is shown without a trade object or terminal access, or while a modal
            // blocks input; this keeps it from covering dialogs.
            if (trade == null || licenseClient == null || !licenseClient.CanAccessTerminal
                || UiModalBlocksInput)
            {
                return;
            }
            // An unconfirmed cancellation outranks the generic background notice.
            string symbol = trade.BackgroundOrderSymbol;
            // Precedence: the trade's background notice is the default, a pending cancellation on
            // bybitPrivate replaces it, and the order scan below runs only when both leave the
            // notice empty.
            string notice = trade.BackgroundOrderNotice;
            if (bybitPrivate != null && bybitPrivate.HasPendingCancellation)
            {
                symbol = bybitPrivate.PendingCancellationSymbol;
                notice = "CANCELLATION NOT CONFIRMED | " + symbol
                    + " | retrying; order may still execute";
            }
            if (string.IsNullOrEmpty(notice) && bybitPrivate?.orderState != null)
            {
                // The scan stops at the first order that is both an unresolved entry and in
                // unknown status, so with several such orders only the first one in list order
                // gets a banner.
                foreach (var order in bybitPrivate.orderState.Orders)
                {
                    if (TradeStateSimulator.IsUnresolvedEntry(order)
                        && BybitPrivateClient.OrderStatusUnknown(order))
                    {
                        symbol = order.Symbol;
                        notice = "ORDER NOT CONFIRMED | " + symbol
                            + " | entry may still execute; checking Bybit";
                        break;
                    }
                }
            }
            // An empty notice means nothing needs attention, and the method returns before it
            // touches GUI state.
            if (string.IsNullOrEmpty(notice)) return;
            Matrix4x4 previousMatrix = GUI.matrix;
            Color previousColor = GUI.color;
            try
            {
                // The button starts 74 units down and is 220 units narrower than the logical
                // screen width. At 1920 px and scale 1 it is 1700 wide; Mathf.Max keeps the width
                // at 0 on very narrow screens.
                float scale = GetGuiScale();
                GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
                GUI.color = new Color(1f, 0.65f, 0.2f);
                if (GUI.Button(new Rect(8f, 74f, Mathf.Max(0f, Screen.width / scale - 220f), 26f),
                    notice + " | OPEN CHART")
                    && !string.IsNullOrEmpty(symbol))
                {
                    // GUI.Button is evaluated first, so the button is drawn even when the symbol
                    // is empty; a click opens the chart only when a symbol is known.
                    OpenSlotSymbol(symbol, true, "ORDER CHECK ");
                }
            }
            finally
            {
                GUI.matrix = previousMatrix;
                GUI.color = previousColor;
            }
        }

        void DrawTerminalGui()
        {
            // Statistics mode and styles are set up before any early return, so every screen below
            // draws with current styles.
            SyncStatisticsMode();
            EnsureStyles();
            if (licenseClient?.CanOpenWorkspace == true)
            {
                loginWindow.SetCompact(false);
            }

            if (updateManager == null)
            {
                // The update manager is fetched or added on the first pass that reaches here, so
                // it exists even while only the sign-in screen is shown.
                updateManager = GetComponent<TerminalUpdateManager>();
                if (updateManager == null) updateManager = gameObject.AddComponent<TerminalUpdateManager>();
            }

            float scale = GetGuiScale();
            // All drawing below works in logical units: at scale 2 a 1920 by 1080 screen gives
            // screenW 960 and screenH 540.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            float screenW = Screen.width / scale;
            float screenH = Screen.height / scale;

            TickWelcome();
            // The welcome flow replaces everything else; it marks the startup frame ready on any
            // event type, not only on Repaint.
            if (WelcomeBlocksInput) { DrawWelcomeFlow(screenW, screenH); StartupFrameReady = true; return; }

            if (TestingModal)
            {
                DrawTestingDialog(screenW, screenH);
                return;
            }

            // Without a workspace licence the terminal shows the sign-in modal. A signed-in user
            // with a known testing program first sees that program read-only, until the button
            // sets testingReadOnlyDismissed and later passes fall through to the modal.
            if (licenseClient == null || !licenseClient.CanOpenWorkspace)
            {
                if (licenseClient != null && licenseClient.HasAuthSession)
                {
                    TickTestingProgram(false);
                    if (testingProgram.KnownProgram && !testingReadOnlyDismissed)
                    {
                        loginWindow.SetCompact(false);
                        DrawTestingProgram(new Rect(20f, 20f, screenW - 40f, screenH - 80f));
                        if (GUI.Button(new Rect(20f, screenH - 48f, 200f, 28f), "License / sign in", tabInactive))
                        {
                            testingReadOnlyDismissed = true;
                        }
                        return;
                    }
                }
                DrawAuthorizationModal(screenW, screenH);
                // On this path the startup flag waits for a Repaint with a license client, so
                // readiness means the sign-in screen has actually been painted.
                if (licenseClient != null && Event.current.type == EventType.Repaint)
                {
                    StartupFrameReady = true;
                }
                return;
            }

            // The checks below run in a fixed priority order and each returns, so only the first
            // open one is drawn. Each sets GUI.enabled to true because a pass on a previous frame
            // may have left it false.
            if (TrainingStackModal) { DrawTrainingStackPayment(screenW, screenH); return; }
            if (ArchiveConfirmBlocksInput)
            {
                GUI.enabled = true;
                DrawArchiveConfirm(screenW, screenH);
                UpdateWindowTitleStatus();
                return;
            }
            if (LicenseUpgradeBlocksInput)
            {
                GUI.enabled = true;   // must stay clickable while licence upgrades block the chart
                DrawOrderLicenseUpgrade(screenW, screenH);
                UpdateWindowTitleStatus();
                return;
            }
            if (MarketActivityWindow.BlocksInput)
            {
                MarketActivityWindow.Draw(screenW, screenH);
                UpdateWindowTitleStatus();
                return;
            }
            if (sweepPanelOpen)
            {
                GUI.enabled = true;   // Sweep panel stays clickable
                DrawSweepPanel(screenW, screenH);
                UpdateWindowTitleStatus();
                return;
            }
            if (decisionModalOpen)
            {
                GUI.enabled = true;
                DrawDecisionDialogs(screenW, screenH);
                UpdateWindowTitleStatus();
                return;
            }
            // Ctrl+wheel and the auto-fit hotkey are read here, before the widgets, so the chart
            // can consume the wheel event before any scroll view sees it.
            if (!UiModalBlocksInput)
            {
                HandleGuiAutoFitHotKey();
                HandleGuiPriceGridScroll();
            }

            bool previousEnabled = GUI.enabled;       // save the caller's state, not blanket-assume enabled
            GUI.enabled = previousEnabled && !UiModalBlocksInput;
            EventType eventTypeGui = Event.current.type;
            // Layout and Repaint still pass through so IMGUI sees the same controls in both and
            // the chart keeps painting behind a modal; other events become Ignore until they are
            // restored below.
            bool suppressGui = UiModalBlocksInput
                && Event.current.type != EventType.Layout && Event.current.type != EventType.Repaint;
            if (suppressGui) Event.current.type = EventType.Ignore;
            // One timestamp is passed along through TraceUiPhase, so each label times everything
            // since the previous call: "DrawRightPercentScale" also includes DrawMotionBookLabels,
            // and "DrawDetectNameLabels" also includes DrawManualDump.
            long uiMark = Stopwatch.GetTimestamp();
            HandleSearchVenueMenuInput();
            HandleTradingContractMenuInput();
            DrawTopBar(screenW);
            TraceUiPhase(ref uiMark, "DrawTopBar");
            DrawWorkspaceHomePanel(screenW, screenH);
            TraceUiPhase(ref uiMark, "DrawWorkspaceHomePanel");
            bool hasActiveChart = HasActiveChart();
            // Scales, labels, exit buttons and order feedback depend on an open chart; the top
            // bar, home panel and empty-slot menu draw either way.
            if (hasActiveChart)
            {
                DrawHoldChartBanner(scale);
                TraceUiPhase(ref uiMark, "DrawHoldChartBanner");
                DrawPositionTable(screenW, screenH);
                TraceUiPhase(ref uiMark, "DrawPositionTable");
                DrawTradingIndicatorsPanel(screenW);
                TraceUiPhase(ref uiMark, "DrawTradingIndicatorsPanel");
                DrawPriceScale(scale);
                TraceUiPhase(ref uiMark, "DrawPriceScale");
                DrawRightPercentScale(scale);
                DrawMotionBookLabels(scale);
                TraceUiPhase(ref uiMark, "DrawRightPercentScale");
                DrawPriceScaleBox(scale);
                TraceUiPhase(ref uiMark, "DrawPriceScaleBox");
                DrawSymbolHeader(scale);
                TraceUiPhase(ref uiMark, "DrawSymbolHeader");
                DrawFastExitButtons(scale);
                TraceUiPhase(ref uiMark, "DrawFastExitButtons");
                DrawAutoScaleControl(scale);
                TraceUiPhase(ref uiMark, "DrawAutoScaleControl");
                DrawTimeline(scale);
                TraceUiPhase(ref uiMark, "DrawTimeline");
                DrawVolumeScale(scale);
                TraceUiPhase(ref uiMark, "DrawVolumeScale");
                DrawDetectNameLabels(scale);
                DrawManualDump(scale);
                TraceUiPhase(ref uiMark, "DrawDetectNameLabels");
                DrawGapReasonLabels(scale);
                TraceUiPhase(ref uiMark, "DrawGapReasonLabels");
                DrawCrosshairLabels(scale);
                TraceUiPhase(ref uiMark, "DrawCrosshairLabels");
                DrawTradeRayLabels(scale);
                TraceUiPhase(ref uiMark, "DrawTradeRayLabels");
                DrawSetupPreviewLabels(scale);
                TraceUiPhase(ref uiMark, "DrawSetupPreviewLabels");
                DrawOrderFeedback(scale);
                TraceUiPhase(ref uiMark, "DrawOrderFeedback");
            }
            DrawEmptySlotMenu(screenW);
            TraceUiPhase(ref uiMark, "DrawEmptySlotMenu");
            DrawFeedQualityDetails(screenW);
            TraceUiPhase(ref uiMark, "DrawFeedQualityDetails");
            // Chart-bound tool windows are skipped with no open chart; the API, pipeline-health,
            // archive, legend and close-tab windows below draw either way.
            if (hasActiveChart)
            {
                DrawHotKeysWindow(screenW, screenH);
                TraceUiPhase(ref uiMark, "DrawHotKeysWindow");
                DrawSignalsWindow(screenW, screenH);
                TraceUiPhase(ref uiMark, "DrawSignalsWindow");
                DrawDetectListWindow(screenW, screenH);
                TraceUiPhase(ref uiMark, "DrawDetectListWindow");
                DrawTradeHistoryWindow(screenW, screenH);
                TraceUiPhase(ref uiMark, "DrawTradeHistoryWindow");
                DrawPerformanceDashboardWindow(screenW, screenH);
                TraceUiPhase(ref uiMark, "DrawPerformanceDashboardWindow");
                DrawExitOptionsWindow(screenW, screenH);
                TraceUiPhase(ref uiMark, "DrawExitOptionsWindow");
                DrawMarketDataSettingsWindow(screenW, screenH);
                TraceUiPhase(ref uiMark, "DrawMarketDataSettingsWindow");
                DrawSoundSettingsWindow(screenW, screenH);
                TraceUiPhase(ref uiMark, "DrawSoundSettingsWindow");
            }
            DrawBybitApiWindow(screenW, screenH);
            TraceUiPhase(ref uiMark, "DrawBybitApiWindow");
            DrawPipelineHealthWindow(screenW, screenH);
            TraceUiPhase(ref uiMark, "DrawPipelineHealthWindow");
            DrawTradeArchiveWindow(screenW, screenH);
            TraceUiPhase(ref uiMark, "DrawTradeArchiveWindow");
            DrawLegendWindows(screenW, screenH);
            TraceUiPhase(ref uiMark, "DrawLegendWindows");
            DrawCloseTabConfirmWindow(screenW, screenH);
            TraceUiPhase(ref uiMark, "DrawCloseTabConfirmWindow");
            // The event type and the caller's enabled state are restored before
            // MarketActivityWindow and the authorization modal, so those two receive real input.
            if (suppressGui) Event.current.type = eventTypeGui;
            GUI.enabled = previousEnabled;
            MarketActivityWindow.Draw(screenW, screenH);
            // Venue popups draw after the chart widgets so they sit on top.
            if (!UiModalBlocksInput)
            {
                DrawSearchVenueMenu();
                DrawTradingContractMenu();
            }
            // The authorization modal is drawn last among the IMGUI items and so sits above the
            // chart and every tool window.
            DrawAuthorizationModal(screenW, screenH);
            TraceUiPhase(ref uiMark, "DrawAuthorizationModal");
            UpdateWindowTitleStatus();
            TraceUiPhase(ref uiMark, "UpdateWindowTitleStatus");
            // On this path readiness waits for a Repaint, so the first frame counts only after the
            // full workspace has been painted once.
            if (Event.current.type == EventType.Repaint)
            {
                StartupFrameReady = true;
            }
        }
        /// <summary>Phases of 25 ms or more are UI spikes: log the phase and
        /// the OnGUI event (throttled).</summary>
        static void TraceUiPhase(ref long start, string phase)
        {
            // The elapsed ticks are turned into milliseconds through Stopwatch.Frequency. At
            // 10,000,000 ticks per second, a gap of 300,000 ticks is 30 ms and is logged; 200,000
            // ticks is 20 ms and is not.
            long now = Stopwatch.GetTimestamp();
            double ms = (now - start) * 1000.0 / Stopwatch.Frequency;
            // The mark is reset whether or not the phase is logged, so the next call times only
            // its own phase.
            start = now;
            if (ms >= 25)
            {
                ChartTelemetry.LogThrottled("ui_slow_phase", phase,
                    "phase=" + phase + " event=" + Event.current.type +
                    " ms=" + ms.ToString("F2", CultureInfo.InvariantCulture), 1f);
            }
        }

        void CloseActiveChartByHotKey()
        {
            // With no simulator or no active symbol there is no tab to close, so Esc does nothing.
            if (simulator == null || !simulator.HasActiveSymbol) return;
            // The index and symbol are read before CloseSymbolTab, which acts on that index.
            int index = simulator.SelectedSymbolIndex;
            string symbol = simulator.CurrentSymbol;
            if (trade != null)
            {
                trade.HasOpenExposureForSymbol(symbol);
            }
            CloseSymbolTab(index);
        }

        void HandleGuiPriceGridScroll()
        {
            // Ctrl+wheel adjusts the chart's price grid.
            Event ev = Event.current;
            // Only a scroll event with Ctrl held changes the price grid; a plain wheel event is
            // left for other widgets.
            if (chart == null || ev == null || ev.type != EventType.ScrollWheel || !ev.control) return;
            // The vertical delta is negated before it is passed on, so the chart sees the opposite
            // sign of IMGUI's wheel delta.
            chart.ApplyPriceGridWheel(-ev.delta.y);
            // Use() marks the event as consumed, so later controls in the same pass do not also
            // scroll on it.
            ev.Use();
        }
    }
}
