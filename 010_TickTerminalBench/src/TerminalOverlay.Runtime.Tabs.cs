/*
 * Draws the terminal's 46-pixel top bar in one immediate-mode GUI pass, laying it out from both
 * ends toward the middle. The pipeline-health panel, venue picker and symbol search fill the left
 * side. The orc panel, launcher, signals toggle, trading control and account panel are placed from
 * the right edge inward, and chart tabs plus candidate empty slots fill whatever space lies
 * between. Clicks are handled inline while drawing: a tab select runs a fixed, telemetry-profiled
 * sequence, and pin, close and empty-slot opens end the GUI pass early. Helper methods render each
 * right-side widget, and several of them report problems through the shared symbolSearchStatus
 * text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using TickTerminalBench.BingX;
using Lynx.Trading;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay
    {
        /// <summary>
        /// Lays out the right-side widgets by subtracting from width: at width 1500, orcWidth is
        /// 220, launcher 112, signals 108 and trading 152, so orcX = 1268, launcherX = 1144,
        /// signalsX = 1024 and tradingX = 1024 - 152 - 300 - 12 = 560 when not training. The left
        /// side grows from x = 12 toward tradingX, and tabs get only the gap that is left.
        /// </summary>
        private void DrawTopBar(float width)
        {
            GUI.Box(new Rect(0f, 0f, width, 46f), GUIContent.none, darkPanelStatic);
            // compact only matters at 1600 or wider, where it chooses between the 268 and 344 orc
            // widths; below 1600 the narrow width of 220 wins.
            bool compact = width < 1900f;
            float titleWidth = width < 1450f ? 136f : 148f;
            bool narrowTopBar = width < 1600f;
            float orcWidth = narrowTopBar ? 220f : (compact ? 268f : 344f);
            bool training = (BingxRoot?.PaperExecutionSelected == true) || (trade != null && trade.TrainingStackEnabled);
            float launcherWidth = narrowTopBar ? 112f : 138f;
            float signalsWidth = narrowTopBar ? 108f : 130f;
            float tradingWidth = width < 1450f ? 104f : (narrowTopBar ? 152f : 190f);
            float orcX = width - orcWidth - 12f;
            float launcherX = orcX - launcherWidth - 12f;
            float signalsX = launcherX - signalsWidth - 12f;
            // The 412 or 300 reserve must equal panelWidth in DrawTopBarAccount, whose training
            // test matches this one; if the two drift apart, the account panel overlaps the tabs
            // or leaves a gap.
            float tradingX = signalsX - tradingWidth - (training ? 412f : 300f) - 12f;

            DrawRuntimeModeControls(12f, 5f, titleWidth);
            float xPos = titleWidth + 24f;
            DrawSearchVenue(xPos, width < 1450f ? 104f : 116f);
            // This advance is 8 pixels wider than the venue control drawn above, and that becomes
            // the gap before the search box.
            xPos += width < 1450f ? 112f : 124f;

            float symbolBoxWidth = width < 1450f ? 140f : 160f;
            // The search field should be a command strip, not a passive text
            // display; the bright rim keeps it visible against the dense top bar.
            Rect searchRect = new Rect(xPos, 7f, symbolBoxWidth, 30f);
            // Two stacked rects make a 1-pixel rim: the outer fill shows only where the inset dark
            // fill does not cover it.
            DrawSolidRect(searchRect, TerminalTheme.Rgb(45, 64, 71, 1f));
            DrawSolidRect(new Rect(xPos + 1f, 8f, symbolBoxWidth - 2f, 28f), TerminalTheme.Rgb(10, 18, 22, 1f));
            if (topBarSearchIcon == null)
                topBarSearchIcon = Resources.Load<Texture2D>("SignalsIcons/search");
            if (topBarSearchIcon != null)
                GUI.DrawTexture(new Rect(xPos + 9f, 13f, 18f, 18f), topBarSearchIcon, ScaleMode.ScaleToFit);

            // Focus is read before the field is drawn, so the check sees the name set by the
            // previous pass.
            bool searchFieldFocused = GUI.GetNameOfFocusedControl() == "SymbolSearch";
            // Evaluated before DrawTextField runs, so the KeyDown is inspected before the field
            // handles the event; the trailing non-empty check makes Enter on an empty box do
            // nothing even when it is focused.
            bool searchEnterPressed = searchFieldFocused
                && Event.current.type == EventType.KeyDown
                && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)
                && !string.IsNullOrEmpty(symbolSearch);
            GUI.SetNextControlName("SymbolSearch");
            // Upper-casing every frame keeps the typed text and the lookup key in one case, so the
            // lookup and the empty-text placeholder test both see the normalized value.
            symbolSearch = DrawTextField(new Rect(xPos + 32f, 8f, symbolBoxWidth - 34f, 28f), symbolSearch, 16).ToUpperInvariant();
            // An empty-text label over the whole box only carries symbolSearchStatus as a hover
            // tooltip.
            GUI.Label(searchRect, new GUIContent(string.Empty, symbolSearchStatus), topBarCaption);
            if (string.IsNullOrEmpty(symbolSearch))
            {
                GUI.Label(
                    new Rect(xPos + 38f, 15f, symbolBoxWidth - 42f, 18f),
                    "Search symbol...",
                    muted
                );
            }

            if (searchEnterPressed)
            {
                ChartTelemetry.Log(
                    "chart_open_search_enter",
                    symbolSearch,
                    "focused=" + searchFieldFocused.ToString(CultureInfo.InvariantCulture)
                );
                StartSymbolLookup(symbolSearch, true);
                // Consuming the event stops later controls in this pass from acting on the same
                // Enter press.
                Event.current.Use();
            }

            xPos += symbolBoxWidth + 10f;

            // Max keeps tabsRight from falling left of xPos when the right-side widgets crowd the
            // bar, which leaves a zero-width tab area rather than a negative one.
            float tabsRight = Mathf.Max(xPos, tradingX - 12f);
            int visibleSlotCount = Mathf.Clamp(maxOpenCharts, 1, 24);
            const float slotSpacing = 6f;
            // Continuing the width-1500 example: xPos is 466 and tabsRight is 548, so with 8 slots
            // the raw width is (82 - 42) / 8 = 5, which is clamped up to 54; the first tab ends at
            // 520 and fits, the second would end at 580 and breaks the loop.
            float slotWidth = Mathf.Clamp((tabsRight - xPos - slotSpacing * Mathf.Max(0, visibleSlotCount - 1)) / visibleSlotCount, 54f, 104f);
            // Symbols beyond the visible slot count stay open in the simulator but get no tab.
            int openTabCount = Mathf.Min(simulator.SymbolCount, visibleSlotCount);

            for (int i = 0; i < openTabCount; i++)
            {
                string sym = simulator.GetSymbol(i);
                Rect tabRect = new Rect(xPos, 8f, slotWidth, 30f);
                // The hit area is 13 pixels taller than the button, so pin and close clicks also
                // land just below the tab face.
                Rect backliftRect = new Rect(xPos, 8f, slotWidth, 43f);
                if (tabRect.xMax > tabsRight)
                    break;

                bool isSelected = i == simulator.SelectedSymbolIndex;
                bool tabPinned = pinnedTabs.Contains(sym);
                // With emulation on outside offline training, trades are keyed by the paper
                // instrument identity instead of the bare symbol, so lookups must use the same
                // key.
                string tabTradingContext = ((trade?.EmulationEnabled == true) && !simulator.IsOfflineTraining)
                    ? PaperInstrumentIdentity.Key(simulator.GetTabContext(i).Instrument)
                    : sym;
                ChartTabContext tabContext = simulator.GetTabContext(i);
                bool contractMode = TerminalExchangeSessions.ContractExecutionEnabled
                    && trade?.RealExecutionSelected == true
                    && !simulator.IsOfflineTraining;
                bool hasTabTrade = trade != null && (contractMode
                    ? trade.HasContractTradeForTab(tabContext)
                    : trade.HasOpenTradesForSymbol(tabTradingContext));
                float tabUnrealCents = hasTabTrade && trade != null
                    ? (contractMode ? trade.ContractUnrealizedForTab(tabContext)
                        : trade.GetUnrealizedPnlForSymbol(tabTradingContext))
                    : 0f;
                bool tabPhase = IsTabBlinkPhase();
                bool hasSignalUnread = HasUnreadSignalTab(sym);
                string closedTabIdentityKey = contractMode
                    && tabContext?.Trading is { } liveTradingTarget
                        ? ContractDealIdentity.Scope(liveTradingTarget, tabContext.Instrument)
                        : sym;
                bool hasClosedTabNotice = closedTradeTabNotices.TryGetValue(
                    closedTabIdentityKey,
                    out ClosedTradeTabNotice closedTabNotice
                );

                string tabSymbol = FormatTabSymbol(sym);
                // Text priority: a closed-trade notice wins, then an open trade alternating
                // between symbol and signed PnL on the blink phase, then a pinned tab with a
                // leading asterisk, and last the signal-driven text.
                string tabText = hasClosedTabNotice
                    ? BuildClosedTradeTabText(closedTabNotice)
                    : hasTabTrade
                        ? (tabPhase ? tabSymbol : (FormatSignedMoney(tabUnrealCents)))
                    : tabPinned
                        ? "*" + tabSymbol
                        : GetSignalTabText(sym, tabPhase);

                Event tabEvent = Event.current;
                // Double left-click toggles the pin; ExitGUI ends the pass at once, so nothing
                // below draws against the changed pin set.
                if (tabEvent.type == EventType.MouseDown && tabEvent.button == 0 && tabEvent.clickCount >= 2 && backliftRect.Contains(tabEvent.mousePosition))
                {
                    TogglePinnedTab(sym);
                    tabEvent.Use();
                    GUIUtility.ExitGUI();
                }
                else if (tabEvent.type == EventType.MouseDown && tabEvent.button == 1 && backliftRect.Contains(tabEvent.mousePosition))
                {
                    if (trade != null && trade.HasOpenExposureForSymbol(sym))
                        CloseSymbolTab(i);
                    else
                        CloseSymbolTab(i);

                    tabEvent.Use();
                    GUIUtility.ExitGUI();
                }

                Color oldColor = GUI.color;
                // Tint priority matches the text priority except that an unread signal outranks an
                // open trade: closed notice green or red by realized PnL, then orange for unread,
                // then green or red by unrealized PnL.
                if (hasClosedTabNotice)
                    GUI.color = closedTabNotice.PnlUsd >= 0f ? TerminalTheme.Green : TerminalTheme.Red;
                else if (hasSignalUnread)
                    GUI.color = TerminalTheme.Orange;
                else if (hasTabTrade)
                    GUI.color = tabUnrealCents >= 0f ? TerminalTheme.Green : TerminalTheme.Red;

                if (isSelected)
                    DrawActiveTabGlow(tabRect, sym, tabContext.Instrument);
                bool tabPressed = GUI.Button(tabRect,
                    tabText,
                    GetTabStyle(sym, isSelected, tabContext.Instrument));
                // The tint is restored before the badge so the badge keeps its own colors; a badge
                // click counts as selecting the tab.
                GUI.color = oldColor;
                if (DrawTabExchangeBadge(tabRect, simulator.GetTabContext(i), isSelected))
                    tabPressed = true;

                if (tabPressed)
                {
                    // Selection runs in a fixed order: pending blink, auto-close timer and closed
                    // notice are cleared first, then the symbol is selected, the chart refitted,
                    // the trade state reset and the feed ensured, with telemetry stages logged
                    // between steps.
                    float selectStarted = Time.realtimeSinceStartup;
                    int selectProfile = ChartTelemetry.StartOpenProfile("tab_select", sym, "index=" + i.ToString(CultureInfo.InvariantCulture));
                    ClearSignalTabBlink(sym);
                    autoCloseTabTimes.Remove(sym);
                    closedTradeTabNotices.Remove(closedTabIdentityKey);
                    ChartTelemetry.StageOpenProfile(selectProfile, "select_symbol_start", sym, "");
                    simulator.SelectSymbol(i);
                    ChartTelemetry.StageOpenProfile(selectProfile, "select_symbol_done", sym, "");
                    ChartTelemetry.Log("chart_select_tab", sym, "index=" + i.ToString(CultureInfo.InvariantCulture) + " selectMs=" + ChartTelemetry.Ms(selectStarted));
                    ApplyOpenChartAutoFit(false);
                    ChartTelemetry.StageOpenProfile(selectProfile, "autofit_done", sym, "");
                    if (trade != null) trade.ResetTrade(true);
                    ChartTelemetry.StageOpenProfile(selectProfile, "trade_reset_done", sym, "");
                    EnsureFeedForCurrentSymbol(false, selectProfile, false);
                    ChartTelemetry.Log("chart_select_tab_done", sym, "totalMs=" + ChartTelemetry.Ms(selectStarted));
                    // Only a symbol with cached data finishes the open profile here.
                    if (simulator.HasCachedExternalData(sym))
                    {
                        ChartTelemetry.FinishOpenProfile(selectProfile, sym, "cached_tab_ready", "totalMs=" + ChartTelemetry.Ms(selectStarted));
                    }
                }

                GUI.color = oldColor;
                xPos += slotWidth + slotSpacing;
            }

            // Empty slots start where open tabs ended and use the same width and right-edge guard.
            for (int i = openTabCount; i < visibleSlotCount; i++)
            {
                Rect tabRect = new Rect(xPos, 8f, slotWidth, 30f);
                if (tabRect.xMax > tabsRight)
                    break;

                GUI.color = Color.white;
                Event evt = Event.current;

                // A double click imports the highest-ranked unused candidate directly.
                int emptySlotRank = i - openTabCount;
                // Expired locks are cleared before resolving, so a stale pending open cannot pin a
                // slot's preview.
                ClearExpiredEmptySlotPreviewLock();
                string slotCandidate = searchBingX
                    ? PickBingXSlotCandidateByRank(emptySlotRank)
                    : PickActiveSlotCandidateByRank(emptySlotRank);

                // A pending open keeps its slot's preview symbol until the chart lands.
                slotCandidate = EmptySlotPreviewPolicy.ResolvePreviewSymbol(
                    i,
                    slotCandidate,
                    lockedEmptySlotPreviewIndex,
                    lockedEmptySlotPreviewSymbol);

                bool hovered = tabRect.Contains(evt.mousePosition);
                // A candidate symbol is shown only while hovered; otherwise the slot reads "NO
                // COIN" even when a candidate exists.
                string emptySlotText = hovered && !string.IsNullOrEmpty(slotCandidate)
                    ? FormatTabSymbol(slotCandidate)
                    : "NO COIN";
                // hotReady, age and ageMs stay false and zero when searchBingX is set, there is no
                // candidate, or bybitFeed is null.
                bool hotReady = false;
                int age = 0;
                long ageMs = 0L;
                if (!searchBingX && !string.IsNullOrEmpty(slotCandidate) && bybitFeed != null)
                    hotReady = bybitFeed.HasFreshHotSnapshot(slotCandidate, out age, out ageMs);

                // Hovering a slot outside searchBingX mode starts a prefetch for its candidate, so
                // a later click can open from warm data.
                if (hovered && !searchBingX)
                    RequestHoveredEmptySlotPrefetch(i, slotCandidate, hotReady, age, ageMs);

                if (evt.type == EventType.MouseDown && evt.button == 0 && evt.clickCount >= 2 && tabRect.Contains(evt.mousePosition))
                {
                    ChartTelemetry.Log(
                        "empty_slot_double_open",
                        string.Empty,
                        "slot=" + i.ToString(CultureInfo.InvariantCulture) + " mode=ACTIVE");
                    // The preview is locked before the lookup starts, so the slot keeps showing
                    // this candidate until the chart arrives.
                    LockEmptySlotPreview(i, slotCandidate, "double-click");
                    StartSlotSymbolLookup(SlotPickMode.Active);
                    evt.Use();
                    GUIUtility.ExitGUI();
                }

                Color oldEmptyColor = GUI.color;
                if (hovered && !string.IsNullOrEmpty(slotCandidate))
                {
                    GUI.color = hotReady
                        ? new Color(1f, 1f, 1f, hovered ? 0.95f : 0.78f)
                        : new Color(1f, 1f, 1f, hovered ? 0.72f : 0.48f);
                }

                // A hovered candidate is styled as a real tab; in searchBingX mode an instrument
                // key on the BingX linear venue is built for it, and otherwise no instrument is
                // passed. The fallback style is tabEmpty, or tabInactive when tabEmpty is null.
                bool clickedEmpty = GUI.Button(
                    tabRect,
                    emptySlotText,
                    hovered && !string.IsNullOrEmpty(slotCandidate)
                        ? GetTabStyle(slotCandidate, false, searchBingX ? new InstrumentKey(BingXPublicFeed.Venue, "LINEAR", slotCandidate) : (InstrumentKey?)null)
                        : (tabEmpty ?? tabInactive)
                );

                if (clickedEmpty)
                {
                    ChartTelemetry.Log(
                        "empty_slot_click_open",
                        slotCandidate ?? string.Empty,
                        "slot=" + i.ToString(CultureInfo.InvariantCulture) + " mode=ACTIVE hotReady=" + hotReady.ToString(CultureInfo.InvariantCulture)
                    );
                    // Setting -1 closes any open empty-slot menu, since DrawEmptySlotMenu draws
                    // nothing while the index is negative.
                    openSlotMenuIndex = -1;
                    LockEmptySlotPreview(i, slotCandidate, "click");
                    StartSlotSymbolLookup(SlotPickMode.Active);
                }
                GUI.color = oldEmptyColor;
                xPos += slotWidth + slotSpacing;
            }

            bool contractMediaActive = SelectedTradingModeEnabled;
            // The trading control gets 4 pixels less than its reserved width, and the account
            // panel starts right after that reserve.
            DrawTradingContractTopBar(new Rect(tradingX, 8f, tradingWidth - 4f, 30f), contractMediaActive);
            DrawTopBarAccount(tradingX + tradingWidth, 5f);
            DrawSignalsTopBar(new Rect(signalsX, 8f, signalsWidth, 30f));
            DrawLauncherTopBar(new Rect(launcherX, 8f, launcherWidth, 30f));
            DrawOrcTopBar(orcX, 5f, orcWidth);

            // The status text is drawn in the leftover gap only when that gap is wider than 110
            // pixels; otherwise it is still reachable through the search box tooltip.
            if (!string.IsNullOrEmpty(symbolSearchStatus) && tradingX - xPos > 110f)
            {
                GUI.Label(
                    new Rect(xPos + 8f, 15f, tradingX - xPos - 20f, 18f),
                    symbolSearchStatus,
                    topBarCaption
                );
            }
        }

        /// <summary>
        /// Paints layers in order, each over the last: a faint accent halo 2 pixels outside, a drop
        /// shadow shifted 2 pixels down, a solid accent fill that ends up as the border, the face
        /// inset by 2 pixels, a top highlight line, a bottom shade and a right accent edge.
        /// </summary>
        private void DrawTopBarActionSurface(Rect rect, Color accent, Color face)
        {
            DrawSolidRect(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f),
                new Color(accent.r, accent.g, accent.b, 0.10f));
            DrawSolidRect(new Rect(rect.x, rect.y + 2f, rect.width, rect.height),
                TerminalTheme.Rgb(1, 8, 12, 0.80f));
            DrawSolidRect(rect, accent);
            DrawSolidRect(new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f,
                rect.height - 4f), face);
            DrawSolidRect(new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f,
                1f), new Color(accent.r, accent.g, accent.b, 0.38f));
            DrawSolidRect(new Rect(rect.x + 2f, rect.yMax - 4f,
                rect.width - 4f, 2f),
                TerminalTheme.Rgb(1, 8, 12, 0.75f));
            DrawSolidRect(new Rect(rect.xMax - 2f, rect.y + 2f, 2f,
                rect.height - 4f), accent);
        }

        private void DrawSignalsTopBar(Rect rect)
        {
            // The style and icon are created on first use and then reused; the same lazy pattern
            // appears in DrawLauncherTopBar, which shares topBarActionStyle.
            if (topBarActionStyle == null)
                topBarActionStyle = new GUIStyle(topBarHeading) { alignment = TextAnchor.MiddleCenter, fontSize = 11 };
            if (topBarSignalIcon == null)
                topBarSignalIcon = Resources.Load<Texture2D>("SignalsIcons/radar");

            Color accent = signalDetectorEnabled
                ? TerminalTheme.Green : TerminalTheme.Rgb(80, 115, 130, 1f);
            DrawTopBarActionSurface(rect, accent, signalDetectorEnabled
                ? TerminalTheme.Rgb(3, 37, 28, 1f) : TerminalTheme.Rgb(10, 19, 25, 1f));
            if (topBarSignalIcon != null)
            {
                GUI.color = signalDetectorEnabled ? TerminalTheme.Green : TerminalTheme.Muted;
                GUI.DrawTexture(new Rect(rect.x + 9f, rect.y + 7f, 16f, 16f),
                    topBarSignalIcon, ScaleMode.ScaleToFit);
                GUI.color = Color.white;
            }
            GUI.color = signalDetectorEnabled ? TerminalTheme.Green : TerminalTheme.Text;
            GUI.Label(new Rect(rect.x + 27f, rect.y + 1f, rect.width - 30f, rect.height - 2f),
                signalDetectorEnabled ? "SIGNALS ON" : "SIGNALS OFF", topBarActionStyle);
            GUI.color = Color.white;
            // The invisible button is drawn last over the whole rect, so a click anywhere on the
            // icon or label toggles the detector, and the tooltip depends on the current state.
            if (GUI.Button(rect, new GUIContent(string.Empty,
                    signalDetectorEnabled ? "Click to disable all signals." : "Click to enable the detector. Individual signal settings are preserved."),
                    GUIStyle.none))
            {
                signalDetectorEnabled = !signalDetectorEnabled;
                // The revision is reset to -1 along with the toggle.
                signalDetectorUniverseRevision = -1;
                // The detector is reconfigured with the unchanged per-signal settings and lists,
                // so only the enabled flag changes, and the result is then saved to disk.
                signalDetector?.Configure(signalDetects, signalDetectHits,
                    signalDetectorEnabled, globalSignalListMode,
                    globalSignalBlackList, globalSignalWhiteList);
                SaveSignalDetectsToDisk();
            }
        }

        private void DrawLauncherTopBar(Rect rect)
        {
            if (topBarActionStyle == null)
                topBarActionStyle = new GUIStyle(topBarHeading) { alignment = TextAnchor.MiddleCenter, fontSize = 11 };
            if (topBarLauncherIcon == null)
                topBarLauncherIcon = Resources.Load<Texture2D>("SignalsIcons/layers");
            DrawTopBarActionSurface(rect, TerminalTheme.Rgb(0, 166, 215, 1f),
                TerminalTheme.Rgb(8, 22, 32, 1f));
            if (topBarLauncherIcon != null)
                GUI.DrawTexture(new Rect(rect.x + 9f, rect.y + 7f, 16f, 16f),
                    topBarLauncherIcon, ScaleMode.ScaleToFit);
            GUI.Label(new Rect(rect.x + 26f, rect.y + 1f, rect.width - 29f, rect.height - 2f),
                "Open Launcher", topBarActionStyle);
            // Both failure paths report through symbolSearchStatus, which DrawTopBar shows as the
            // search box tooltip and, when there is room, as a status label.
            if (GUI.Button(rect, new GUIContent(string.Empty, "Open Lynx Launcher."), GUIStyle.none))
            {
                try
                {
                    if (!OpenLynxLauncher())
                        symbolSearchStatus = "LYNX LAUNCHER NOT INSTALLED";
                }
                catch (Exception exception)
                {
                    // Only the exception type name is logged, not its message.
                    Debug.LogWarning("Launcher start failed: " + exception.GetType().Name);
                    symbolSearchStatus = "LYNX LAUNCHER COULD NOT START";
                }
            }
        }

        /// <summary>
        /// Draws the account panel at the width that DrawTopBar reserved: balance on the left,
        /// margin, leverage and order size after the divider at 128, and in training a limit column
        /// after a second divider at 296.
        /// </summary>
        private void DrawTopBarAccount(float x, float y)
        {
            // The selected chart's account is resolved before any balance or leverage is read, so
            // the panel reflects the active chart.
            ResolveSelectedChartAccount();
            bool paperSelected = BingxRoot?.PaperExecutionSelected == true;
            bool training = paperSelected || trade?.TrainingStackEnabled == true;
            float panelWidth = training ? 412f : 300f;
            DrawSolidRect(new Rect(x, y, panelWidth, 36f), TerminalTheme.Rgb(14, 23, 28, 1f));
            DrawSolidRect(new Rect(x, y + 3f, 2f, 30f), TerminalTheme.BuyTick);
            DrawSolidRect(new Rect(x + 128f, y + 6f, 1f, 24f),
                TerminalTheme.Rgb(42, 61, 69, 1f));
            GUI.color = Color.white;
            bool pdCapital = licenseClient?.ProfitDaysSelected == true;
            string modeLabel = pdCapital ? "PD BALANCE"
                : (SelectedTradingModeEnabled ? "PORTFOLIO" : "EMULATION");
            if (trade != null && trade.TrainingStackEnabled)
            {
                if (GUI.Button(new Rect(x + 12f, y + 1f, 70f, 14f), "ADD STACK", topBarCaption))
                    OpenTrainingStackPayment();
            }
            else
            {
                GUI.Label(new Rect(x + 12f, y + 2f, 70f, 13f), modeLabel, topBarCaption);
            }
            if (GUI.Button(new Rect(x + 83f, y + 1f, 42f, 14f),
                new GUIContent(BalanceHidden ? "SHOW" : "HIDE", BalanceHidden ? "Show balance" : "Hide balance"), topBarCaption))
                ToggleBalanceVisibility();
            // With PD capital, the balance comes from the license state and shows a dash until
            // that state exists.
            string balanceText = pdCapital
                ? (licenseClient.ProfitDaysState == null
                    ? "—" : licenseClient.ProfitDaysState.tradingBalance + " USDT")
                : AccountBalanceText(false, false);
            // The display shortens the " · PARTIAL" marker to an asterisk, while the tooltip keeps
            // the full text.
            GUI.Label(new Rect(x + 12f, y + 15f, 110f, 20f), new GUIContent(balanceText.Replace(" · PARTIAL", "*"), balanceText + ". Portfolio total across fresh Mainnet accounts; * means some account data is unavailable. Entry uses the routed account's margin."), topBarValue);
            // Leverage falls back to 0 when the paper session has none or trade is null, which
            // then makes the order notional below read 0.
            decimal leverage = pdCapital
                ? (decimal)licenseClient.ProfitDaysLeverage
                : (decimal)(paperSelected ? (BingxRoot.PaperSessionLeverage ?? 0m) : (trade?.defaultLeverage ?? 0));
            // For a margin of 25 and leverage 10 this caption reads "25x10"; PD capital shows
            // "FIXED" in place of the margin.
            GUI.Label(new Rect(x + 140f, y + 2f, 146f, 13f),
                trade != null ? ((pdCapital ? "FIXED" : trade.defaultOrderMarginUsd.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)) + "x" + leverage.ToString()) : "--",
                topBarCaption);
            if (trade != null)
            {
                GUI.color = TerminalTheme.BuyTick;
                // Order size is margin times leverage, 25 × 10 = 250 USDT in the same example; PD
                // capital shows the license notional instead.
                GUI.Label(new Rect(x + 140f, y + 15f, 146f, 20f), "Order " + (pdCapital ? licenseClient.ProfitDaysOrderNotional : ((decimal)trade.defaultOrderMarginUsd * leverage).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)) + " USDT", topBarValue);
                GUI.color = Color.white;
                // The hover tooltip always uses margin times leverage, even in PD capital mode.
                GUI.Label(new Rect(x + 130f, y, 166f, 36f), new GUIContent(string.Empty, "Order notional: " + ((decimal)trade.defaultOrderMarginUsd * leverage).ToString("N2", System.Globalization.CultureInfo.InvariantCulture) + " USDT"), topBarCaption);
            }
            if (!training) return;
            DrawSolidRect(new Rect(x + 296f, y + 6f, 1f, 24f),
                TerminalTheme.Rgb(42, 61, 69, 1f));
            GUI.Label(new Rect(x + 308f, y + 2f, 98f, 13f),
                paperSelected ? "SIMULATION LIMIT" : "STACK LIMIT", topBarCaption);
            // Precedence: outside trading mode the stack or emulation text is used; in trading
            // mode the license decides, and stays "--" until validated; a paper session overrides
            // both with its risk ceiling, or "START SESSION" when none is set.
            string limit = "--";
            if (!SelectedTradingModeEnabled)
                limit = (trade != null && trade.TrainingStackEnabled) ? "200 USDT" : "NO CAP · EMU";
            else if (licenseClient != null && licenseClient.IsValidated)
                limit = !licenseClient.CanUseRealTrading ? "NOT AVAILABLE"
                    : (licenseClient.UnlimitedTrading || licenseClient.MaxOrderNotionalUsd <= 0f
                        ? "UNLIMITED"
                        : licenseClient.MaxOrderNotionalUsd.ToString("0.##", CultureInfo.InvariantCulture)
                            + " USDT");
            if (paperSelected)
            {
                decimal? ceiling = BingxRoot.PaperSessionRiskCeiling;
                limit = ceiling?.ToString("0.##", CultureInfo.InvariantCulture) ?? "START SESSION";
            }
            GUI.Label(new Rect(x + 308f, y + 17f, 98f, 17f),
                new GUIContent(limit, "Maximum order notional allowed by your current license."),
                topBarCaption);
        }

        private void DrawRuntimeModeControls(float x, float y, float width)
        {
            // The BingX path is taken only when a simulator exists and is neither a legacy Bybit
            // chart nor in offline training; everything else reads the local cache monitor.
            bool bingx = simulator != null && !simulator.IsLegacyBybitChart && !simulator.IsOfflineTraining;
            GUI.color = TerminalTheme.Rgb(9, 13, 15, 0.82f);
            GUI.Box(new Rect(x, y, width, 36f), GUIContent.none, darkPanelStatic);
            GUI.color = Color.white;
            var bingxHealth = bingx
                ? MarketRouter.BingX.CacheHealth(simulator.CurrentInstrument)
                : cacheHealthMonitor.Evaluate(Time.realtimeSinceStartupAsDouble);
            // On the non-BingX path the Bybit feed may replace the health result with its prefetch
            // health.
            if (!bingx && bybitFeed != null)
                bingxHealth = bybitFeed.GetPrefetchHealth(bingxHealth);
            // Severity 0 is green and 2 is red; any other value is amber.
            GUI.color = bingxHealth.Severity == 0 ? TerminalTheme.Green : (bingxHealth.Severity == 2 ? TerminalTheme.Red : TerminalTheme.Amber);
            // A negative symbol count is left off the title.
            string pipelineTitle = bingxHealth.Title + (!bingx && cacheHealthMonitor.SymbolCount >= 0 ? " (" + cacheHealthMonitor.SymbolCount.ToString(CultureInfo.InvariantCulture) + ")" : "");
            GUI.Label(new Rect(x + 8f, y + 2f, width - 16f, 16f), pipelineTitle, topBarHeading);
            GUI.color = Color.white;

            long roundTrip = bingx ? MarketRouter.BingX.ArchiveRoundTripMs(simulator.CurrentInstrument) : cacheHealthMonitor.RoundTripMs;
            string cacheLocation = IsLocalCacheServiceUrl(bingx ? MarketRouter.BingX.HistoryCacheUrl : cacheServiceUrl) ? "LOCAL" : "REMOTE";
            // A negative round trip is shown as "HTTP —" rather than a time.
            string pipelineTooltip = pipelineTitle + " | " + bingxHealth.Detail + " | " + cacheLocation + " | " + (roundTrip >= 0L ? ("HTTP " + roundTrip.ToString() + "ms") : "HTTP —");
            GUI.Label(new Rect(x + 8f, y + 19f, width - 16f, 15f), new GUIContent(bingxHealth.Detail, pipelineTooltip), topBarCaption);
            // An empty label over the whole panel gives it a single tooltip without changing what
            // is drawn.
            GUI.Label(new Rect(x, y, width, 36f), new GUIContent(string.Empty, pipelineTooltip), topBarCaption);
            // A left mouse-down anywhere in the panel opens the pipeline health view and consumes
            // the event.
            if (Event.current.type == EventType.MouseDown && Event.current.button == 0)
            {
                Vector2 point = Event.current.mousePosition;
                Rect pipelineRect = new Rect(x, y, width, 36f);
                if (pipelineRect.Contains(point))
                {
                    showPipelineHealth = true;
                    Event.current.Use();
                }
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// Any state other than Ready, Warming or Degraded, including one added to the enum later,
        /// falls to red.
        /// </summary>
        private static Color GetTerminalReadinessColor(TerminalReadinessState state)
        {
            switch (state)
            {
                case TerminalReadinessState.Ready:
                    return TerminalTheme.Green;
                case TerminalReadinessState.Warming:
                    return TerminalTheme.Amber;
                case TerminalReadinessState.Degraded:
                    return TerminalTheme.Orange;
                default:
                    return TerminalTheme.Red;
            }
        }

        private void DrawEmptySlotMenu(float rightLimit)
        {
            // A negative index means no menu is open; callers close it by writing -1.
            if (openSlotMenuIndex < 0) return;

            Event evt = Event.current;
            Rect menuRect = openSlotMenuRect;
            // The menu is shifted left to stay within rightLimit, but never past x = 0.
            if (menuRect.xMax > rightLimit)
                menuRect.x = Mathf.Max(0f, rightLimit - menuRect.width);

            GUI.color = TerminalTheme.Rgb(15, 19, 22, 0.98f);
            GUI.Box(menuRect, GUIContent.none, darkPanelStatic);
            GUI.color = Color.white;

            for (int i = 0; i < 1 && i < emptySlotModeLabels.Length; i++)
            {
                Rect itemRect = new Rect(
                    menuRect.x + 4f,
                    menuRect.y + 4f + i * 24f,
                    menuRect.width - 8f,
                    22f
                );

                if (GUI.Button(itemRect, emptySlotModeLabels[i], tabInactive))
                {
                    ChartTelemetry.Log(
                        "empty_slot_menu_pick",
                        string.Empty,
                        "slot=" + openSlotMenuIndex.ToString(CultureInfo.InvariantCulture) + " mode=" + emptySlotModeLabels[i]
                    );
                    // The loop index is cast directly to SlotPickMode, so label order must match
                    // the enum order.
                    StartSlotSymbolLookup((SlotPickMode)i);
                    openSlotMenuIndex = -1;
                    evt.Use();
                    GUIUtility.ExitGUI();
                }
            }

            // A mouse-down outside the menu closes it without consuming the event, so the click
            // still reaches what lies underneath.
            if (evt.type == EventType.MouseDown && !menuRect.Contains(evt.mousePosition))
                openSlotMenuIndex = -1;
        }
    }
}
