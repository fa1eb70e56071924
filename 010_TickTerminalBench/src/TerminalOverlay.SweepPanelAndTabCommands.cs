/*
 * Draws the sweep detector panel and runs the overlay's per-tab trading commands against BingxRoot
 * for the selected chart tab. The panel shows live detector readings. It edits a draft copy of the
 * settings. On save it validates the draft, writes it to disk and rebuilds the detector. The
 * trading methods read the entry, exit, protection and price texts typed into the panel. They keep
 * at most one checked entry preview and one account-cancel plan in fields. An entry is sent only
 * after CheckTabEntry has produced a preview. Each async handler catches its own failures and
 * writes the outcome into tabEntryCheckText, but only while the account panel still shows the same
 * tab.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using Lynx.Trading;
using TickTerminalBench.BingX;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        void DrawSweepPanel(float screenWidth, float screenHeight) {
            // Escape is handled before anything is drawn. Clearing hotControl and keyboardControl
            // releases a focused settings text field, so the panel does not reopen with a stale
            // edit focus. Using the event stops other controls from reacting to the same key.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) {
                sweepPanelOpen = false;
                GUIUtility.hotControl = 0;
                GUIUtility.keyboardControl = 0;
                Event.current.Use();
                return;
            }
            // The panel is capped at 850x700 and kept inside screen margins. For example, a
            // 1280x720 screen gives width 850, height min(700, 680) = 680, and a top-left corner
            // at (215, 20).
            float width = Mathf.Min(850f, screenWidth - 32f), height = Mathf.Min(700f, screenHeight - 40f);
            Rect panel = new Rect((screenWidth - width) * 0.5f, (screenHeight - height) * 0.5f, width, height);
            GUI.Box(panel, GUIContent.none, darkPanelStatic);
            GUI.Label(new Rect(panel.x + 16, panel.y + 12, width - 100, 24), "SWEEP DETECTOR · V1", header);
            if (GUI.Button(new Rect(panel.xMax - 75, panel.y + 10, 60, 26), "CLOSE", tabInactive)) sweepPanelOpen = false;
            float x = panel.x + 16, y = panel.y + 52, half = width * 0.45f;
            SweepEvent incident = sweep.Current;
            // With no current incident, every signature flag reads NO and the count reads 0, so
            // the rows stay readable between events.
            string[] rows = { "Scope: active Bybit chart", sweepSettings.Enabled ? sweep.Health : "DISABLED", "State: " + sweep.State,
                "Local Low: " + sweep.LocalLow.ToString("G8", CultureInfo.InvariantCulture), "Distance: " + sweep.Distance.ToString("0.000", CultureInfo.InvariantCulture) + "%",
                "Liquidity Pull: " + Yes(incident != null && incident.LiquidityPull), "Sell Burst: " + Yes(incident != null && incident.SellBurst),
                "Low Break: " + Yes(incident != null && incident.LowBreak), "Absorption: " + Yes(incident != null && incident.Absorption),
                "Fast Reclaim: " + Yes(incident != null && incident.FastReclaim), "Signatures: " + (incident != null ? incident.SignatureCount : 0) + " / 5",
                "Last: " + sweepLastOutcome, "Log drops: " + sweepWritesDropped };
            foreach (string row in rows) { GUI.Label(new Rect(x, y, half - 20, 28), row, muted); y += 29f; }
            GUI.Label(new Rect(x, y + 8, half - 20, 70), "Observational signals only.\nNo order or ENTRY / EXIT changes.\nVolumes: quote; times: milliseconds.", muted);
            Rect scroll = new Rect(panel.x + width * 0.45f, panel.y + 50, width * 0.55f - 16, height - 145);
            // The settings editor is built by reflection over the public fields of SweepSettings.
            // Bool fields become the enable toggle, and every other field is read as a double.
            FieldInfo[] fields = typeof(SweepSettings).GetFields();
            // The content height of fields.Length * 29 matches the 29-pixel row step below, so the
            // scroll range covers exactly one row per field.
            sweepScroll = GUI.BeginScrollView(scroll, sweepScroll, new Rect(0, 0, scroll.width - 20, fields.Length * 29f));
            y = 0f;
            foreach (FieldInfo field in fields) {
                if (field.FieldType == typeof(bool)) sweepDraft.Enabled = GUI.Toggle(new Rect(0, y, scroll.width - 24, 25), sweepDraft.Enabled, "Enable detector");
                else {
                    GUI.Label(new Rect(0, y, scroll.width - 134, 24), field.Name, muted);
                    // sweepFields keeps the typed text per field name, so partial input such as
                    // "0." survives between frames. The text is seeded from the draft value only
                    // when no text is stored yet.
                    if (!sweepFields.TryGetValue(field.Name, out var draftText))
                        draftText = ((double)field.GetValue(sweepDraft)).ToString(CultureInfo.InvariantCulture);
                    sweepFields[field.Name] = TerminalTextInput.TextField(new Rect(scroll.width - 134, y, 108, 24), draftText);
                }
                y += 29f;
            }
            GUI.EndScrollView();
            // Failure text from a save, or "Saved", replaces the default hint until the next save.
            GUI.Label(new Rect(panel.x + 16, panel.yMax - 76f, width - 32, 38), sweepMessage ?? "Settings are saved locally. Events → diagnostics/live/<session>/sweep_events_v1.jsonl", muted);
            if (GUI.Button(new Rect(panel.xMax - 150, panel.yMax - 34, 134, 25), "SAVE SETTINGS", tabInactive)) {
                try {
                    // Parsing writes each double into the draft as it goes. If a later field
                    // fails, earlier fields stay changed in the draft, but nothing is validated,
                    // written or applied.
                    foreach (FieldInfo field in fields) if (field.FieldType == typeof(double)) {
                        if (!double.TryParse(sweepFields[field.Name], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                            throw new ArgumentException(field.Name + ": invalid number");
                        field.SetValue(sweepDraft, parsed);
                    }
                    // Validate returns null when the draft is acceptable; any other string becomes
                    // the message shown under the editor.
                    string error = sweepDraft.Validate();
                    if (error != null) throw new ArgumentException(error);
                    Directory.CreateDirectory(Path.GetDirectoryName(SweepSettingsPath));
                    AtomicUserFile.Write(SweepSettingsPath, JsonUtility.ToJson(sweepDraft, true));
                    // The running detector is interrupted and its closing event is recorded before
                    // it is replaced. The file has already been written by this point, so a
                    // failure in earlier steps leaves both the file and the detector untouched.
                    SaveSweepEvent(sweep.Interrupt(ExchangeClock.UtcNowMs, "SETTINGS CHANGED"));
                    // The JSON round trip makes the active settings a separate object from
                    // sweepDraft. Later edits in the panel therefore cannot change the settings
                    // the new detector runs with.
                    sweepSettings = JsonUtility.FromJson<SweepSettings>(JsonUtility.ToJson(sweepDraft));
                    // V1 rebuild is deliberate and explicit: saved rule/budget changes
                    // cannot bleed between two detector config objects.
                    sweep = new SweepDetector(sweepSettings);
                    nextSweep = 0f; sweepMessage = "Saved";
                } catch (Exception ex) { sweepMessage = ex.Message; }
            }
        }

        static string Yes(bool value) { return value ? "YES" : "NO"; }

        /// <summary>
        /// The title and the value share one tooltip. GUI.color is restored after the value is
        /// drawn so later controls are not tinted.
        /// </summary>
        void DrawSymbolHistoryRow(float x, float y, string title, string value, Color color, string tooltip)
        {
            GUI.Label(new Rect(x, y, 52f, 20f), new GUIContent(title, tooltip), muted);
            Color prev = GUI.color; GUI.color = color;
            GUI.Label(new Rect(x + 56f, y, 108f, 20f), new GUIContent(value, tooltip), header);
            GUI.color = prev;
        }

        /// <summary>
        /// The match is an exact, case-sensitive comparison of the current instrument's exchange
        /// name with "BINGX".
        /// </summary>
        bool IsBingXAccountChart {
            get {
                return simulator != null && simulator.CurrentInstrument.Venue.Exchange == "BINGX";
            }
        }
        /// <summary>
        /// Trading is allowed only when the selected tab's trading binding equals the root BingX
        /// context and the root trading flag is on. A tab bound to a different context reads as
        /// disabled.
        /// </summary>
        bool BingXTabTradingEnabled()
        {
            var tab = simulator?.GetTabContext(simulator.SelectedSymbolIndex);
            return tab != null && tab.Trading.HasValue && BingxRoot != null
                && BingxRoot.BingXContext.HasValue
                && tab.Trading.Value.Equals(BingxRoot.BingXContext.Value)
                && BingxRoot.BingXTradingEnabled;
        }
        void DrawBingXTopBarAccount(float x, float y)
        {
            var tab = simulator.GetTabContext(simulator.SelectedSymbolIndex);
            string account = "Bind account in DATA / ACCOUNT";
            // Only the first balance in the snapshot is shown. A read that is not fresh is prefixed
            // "STALE · ", and BalanceHidden masks the amount even when a balance exists.
            if (BingxRoot != null && BingxRoot.TryReadTabAccount(tab, out var view, out var fresh))
            {
                var balance = view.Snapshot.Balances.Count > 0 ? view.Snapshot.Balances[0] : null;
                account = (fresh ? "" : "STALE · ")
                    + (BalanceHidden ? "••••" : balance == null
                        ? "Balance unavailable"
                        : AccountNumber(balance.Wallet) + " " + balance.Asset);
            }
            DrawSolidRect(new Rect(x, y, 412f, 36f), TerminalTheme.Rgb(14, 23, 28));
            GUI.Label(new Rect(x + 8f, y, 260f, 15f),
                "BINGX ACCOUNT · " + (tab == null || !tab.Trading.HasValue ? "UNBOUND" : tab.Trading.Value.Connection.Venue.Environment.ToString()),
                topBarCaption);
            GUI.Label(new Rect(x + 8f, y + 16f, 280f, 20f), account, topBarCaption);
            GUI.Label(new Rect(x + 294f, y, 110f, 15f), "ENTRY DEFAULTS", topBarCaption);
            // The margin uses the format 0.##, so 25.5 margin at 10 leverage reads "25.5 x 10".
            GUI.Label(new Rect(x + 294f, y + 16f, 110f, 20f), trade == null ? "—"
                : FormattableString.Invariant($"{trade.defaultOrderMarginUsd:0.##} x {trade.defaultLeverage}"), topBarCaption);
        }
        /// <summary>
        /// Every input the entry check depends on is joined into one pipe-separated string.
        /// CheckTabEntry compares the string taken before its await with one taken after, so a
        /// preview built from changed settings is rejected. The accepted stamp is stored alongside
        /// the preview in tabEntrySettings.
        /// </summary>
        string EntrySettingsStamp()
        {
            return trade == null ? ""
                : string.Join("|", new[]{ trade.defaultOrderMarginUsd.ToString(CultureInfo.InvariantCulture),
                    trade.defaultLeverage.ToString(CultureInfo.InvariantCulture), trade.defaultStopLossPercent.ToString(CultureInfo.InvariantCulture),
                    trade.defaultTakeProfitPercent.ToString(CultureInfo.InvariantCulture), trade.smartStopLossEnabled.ToString(), trade.smartStopLossLookbackSeconds.ToString(CultureInfo.InvariantCulture),
                    trade.smartStopLossBufferPercent.ToString(CultureInfo.InvariantCulture), trade.smartStopLossMaxRiskPercent.ToString(CultureInfo.InvariantCulture), trade.limitStopLossPercent.ToString(CultureInfo.InvariantCulture),
                    tabEntryLimit.ToString(), tabEntryLimitPrice, BingXEntryPresetStamp,
                    trade.chaseSettings.OffsetPercent.ToString(CultureInfo.InvariantCulture), trade.chaseSettings.MaxRisePercent.ToString(CultureInfo.InvariantCulture), trade.chaseSettings.TimeoutSeconds.ToString(CultureInfo.InvariantCulture)});
        }
        /// <summary>
        /// The default stop-loss percent is passed as the last argument alongside the smart-stop
        /// lookback, buffer and max-risk values.
        /// </summary>
        SmartStopLossPlan CaptureTabSmartStop(ChartTabContext tab, bool isLong)
            => simulator.CaptureSmartStopLoss(tab.Instrument, isLong,
                trade.smartStopLossLookbackSeconds, trade.smartStopLossBufferPercent,
                trade.smartStopLossMaxRiskPercent, trade.defaultStopLossPercent);
        /// <summary>
        /// The preview is taken and cleared before awaiting, so a second click finds null instead
        /// of resending the same checked entry. InvalidOperationException messages are shown as
        /// they are; any other failure gets a fixed text because the outcome is unknown.
        /// </summary>
        async void SendTabEntry(ChartTabContext tab)
        {
            var preview = tabEntryPreview;
            tabEntryPreview = null;
            try { await BingxRoot.SubmitTabEntryAsync(tab, preview); }
            catch (Exception ex) { if (accountPanelTabId == tab.Id) tabEntryCheckText = ex is InvalidOperationException ? ex.Message : "Entry dispatch failed. Review the original account."; }
        }
        async void CloseTabPosition(ChartTabContext tab, AccountPosition position)
        {
            tabEntryPreview = null;
            try { await BingxRoot.CloseTabPositionAsync(tab, position); }
            catch (Exception ex) { if (accountPanelTabId == tab.Id) tabEntryCheckText = ex is InvalidOperationException ? ex.Message : "Close outcome requires account review."; }
        }
        async void MoveTabLimit(ChartTabContext tab, AccountOrder order)
        {
            tabEntryPreview = null;
            // The comma is turned into a dot and only a decimal point is allowed, so "1,5" parses
            // as 1.5. A sign or thousands separator fails to parse, and zero is rejected.
            if (!decimal.TryParse(tabMovePrice.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal price) || price <= 0m) { tabEntryCheckText = "Enter a positive replacement limit price."; return; }
            try { await BingxRoot.MoveTabLimitAsync(tab, order, price); }
            catch (Exception ex) { if (accountPanelTabId == tab.Id) tabEntryCheckText = ex is InvalidOperationException || ex is ArgumentException ? ex.Message : "Replacement outcome requires account review."; }
        }
        async void SendTabProtection(ChartTabContext tab, AccountPosition position, bool stop)
        {
            tabEntryPreview = null;
            if (!decimal.TryParse(tabProtectionPrice.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal price) || price <= 0m) { tabEntryCheckText = "Enter a positive protection trigger price."; return; }
            try { await BingxRoot.SetTabProtectionAsync(tab, position, stop, price); }
            catch (Exception ex) { if (accountPanelTabId == tab.Id) tabEntryCheckText = ex is InvalidOperationException || ex is ArgumentException ? ex.Message : "Protection outcome requires account review."; }
        }
        async void SendTabExit(ChartTabContext tab, AccountPosition position, bool limit, bool half)
        {
            tabEntryPreview = null;
            decimal quantity = 0m, price = 0m;
            // The quantity is parsed only for a non-half exit, and zero is accepted. The price is
            // checked only for a limit exit. For example, half with market passes quantity 0 and
            // price 0 without reading either text.
            if ((!half && (!decimal.TryParse(tabExitQuantity.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out quantity)
                    || quantity < 0m)) || (limit && (!decimal.TryParse(tabExitPrice.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out price)
                    || price <= 0m))) { tabEntryCheckText = "Enter quantity (0 = full position) and a positive limit price."; return; }
            try { await BingxRoot.ExitTabPositionAsync(tab, position, limit, quantity, price, half); }
            catch (Exception ex) { if (accountPanelTabId == tab.Id) tabEntryCheckText = ex is InvalidOperationException || ex is ArgumentException ? ex.Message : "Exit outcome requires account review."; }
        }
        async void RunTabBatch(ChartTabContext tab, bool closePositions)
        {
            tabEntryPreview = null;
            try {
                // In hedge mode the tab's selected side narrows the batch; in one-way mode null is
                // passed.
                await BingxRoot.CancelTabEntriesAsync(tab, closePositions,
                    BingxRoot.BingXHedgeMode ? tab.SelectedPositionSide : null);
            }
            catch (Exception ex) { if (accountPanelTabId == tab.Id) tabEntryCheckText = ex is InvalidOperationException ? ex.Message : "Batch stopped; review original account."; }
        }
        async void CancelTabOrder(ChartTabContext tab, AccountOrder order)
        {
            tabEntryPreview = null;
            try { await BingxRoot.CancelTabOrderAsync(tab, order); }
            catch (Exception ex) { if (accountPanelTabId == tab.Id) tabEntryCheckText = ex is InvalidOperationException ? ex.Message : "Cancellation outcome requires account review."; }
        }
        void SelectBingXTarget(ChartTabContext tab, PositionSide side)
        {
            // Changing sides drops both the entry preview and the cancel plan, because each was
            // prepared for the previous side.
            tab.SelectPositionSide(side); tabEntryPreview = null; tabAccountCancelPreview = null;
            tabEntryCheckText = "Command target: " + side + ". Check entry again after changing sides.";
        }

        async void SetTabLeverage(ChartTabContext tab)
        {
            // On the contract-execution path the command goes to SendContractLeverage and the busy
            // flag is not used. With no side selected, the position key defaults to Long.
            if (TerminalExchangeSessions.ContractExecutionEnabled)
            {
                if (trade == null || BingxRoot == null
                    || !BingxRoot.TryGetContractLane(tab, out var lane, out var unavailable))
                { tabEntryCheckText = "Account execution unavailable."; return; }
                SendContractLeverage(tab, lane, new PositionKey(lane.Context, tab.Instrument,
                    tab.SelectedPositionSide ?? PositionSide.Long), trade.defaultLeverage);
                return;
            }
            // On this path the busy flag blocks a second leverage or entry check while one is
            // running, and finally always clears it.
            if (tabEntryCheckBusy || trade == null) return;
            tabEntryPreview = null; tabEntryCheckBusy = true; tabEntryCheckText = "Setting exchange leverage; no order...";
            try {
                // In hedge mode a side must be selected; the throw is caught below and its message
                // shown. In one-way mode Long is always used.
                var side = BingxRoot.BingXHedgeMode ? tab.SelectedPositionSide
                    ?? throw new InvalidOperationException("Select LONG or SHORT for leverage.") : PositionSide.Long;
                var result = await BingxRoot.SetTabLeverageAsync(tab, trade.defaultLeverage, side);
                if (accountPanelTabId == tab.Id) tabEntryCheckText = result.Outcome + " · " + result.Message;
            } catch (Exception ex) { if (accountPanelTabId == tab.Id) tabEntryCheckText = ex is InvalidOperationException || ex is ArgumentException ? ex.Message : "Leverage outcome requires account review."; }
            finally { tabEntryCheckBusy = false; }
        }
        async void RunTabAllOrders(ChartTabContext tab, bool closePositions)
        {
            tabEntryPreview = null;
            try { await BingxRoot.CancelTabAllOrdersAsync(tab, closePositions); }
            catch (Exception ex) { if (accountPanelTabId == tab.Id) tabEntryCheckText = ex is InvalidOperationException || ex is ArgumentException ? ex.Message : "All-orders batch stopped; review original account."; }
        }
        /// <summary>
        /// Runs synchronously. The returned plan is kept for SendAccountCancel, and any failure
        /// clears it so a stale plan cannot be sent.
        /// </summary>
        void CheckAccountCancel(ChartTabContext tab)
        {
            try { tabAccountCancelPreview = BingxRoot.PrepareAccountCancel(tab); tabEntryCheckText = "Cancel account scope: " + tabAccountCancelPreview.Label + " · " + tabAccountCancelPreview.OrderCount + " orders. ALL includes SL/TP; positions stay open."; }
            catch (Exception ex) { tabAccountCancelPreview = null; tabEntryCheckText = ex is InvalidOperationException || ex is ArgumentException ? ex.Message : "Cannot check original cancel scope."; }
        }
        async void SendAccountCancel(ChartTabContext tab)
        {
            // The plan is taken and cleared before awaiting, so each checked cancel can be
            // submitted only once.
            var plan = tabAccountCancelPreview; tabAccountCancelPreview = null;
            try { await BingxRoot.SubmitAccountCancelAsync(tab, plan); }
            catch (Exception ex) { if (accountPanelTabId == tab.Id) tabEntryCheckText = ex is InvalidOperationException ? ex.Message : "Account cancel stopped; inspect original account."; }
        }
        async void CheckTabEntry(ChartTabContext tab, bool isLong)
        {
            if (tabEntryCheckBusy || trade == null) return;
            // In hedge mode the entry direction also selects the command side. That clears the
            // previews and sets a side message, which the check then overwrites.
            if (BingxRoot.BingXHedgeMode) SelectBingXTarget(tab, isLong ? PositionSide.Long : PositionSide.Short);
            tabEntryPreview = null;
            decimal? limitPrice = null;
            if (tabEntryLimit)
            {
                if (!decimal.TryParse(tabEntryLimitPrice.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal parsed) || parsed <= 0m)
                { tabEntryCheckText = "Enter a positive limit price."; return; }
                limitPrice = parsed;
            }
            tabEntryChase = false; // standalone CHASE is removed; ordinary/smart LIMIT never chases.
            // The stamp and the binding are captured before the await. The result is accepted only
            // if both are unchanged afterwards and the same tab is still shown. For example,
            // raising leverage from 10 to 20 during the check changes the stamp and yields
            // "Settings changed".
            var settings = EntrySettingsStamp(); tabEntryCheckBusy = true;
            tabEntryCheckText = "Checking account, size and leverage..."; var binding = tab.Trading;
            try {
                var plan = trade.smartStopLossEnabled ? CaptureTabSmartStop(tab, isLong) : null;
                // A limit entry without smart stop uses limitStopLossPercent; every other case
                // uses defaultStopLossPercent. The smart-stop plan is null when smart stop is off.
                var preview = await BingxRoot.PrepareTabEntryAsync(tab, isLong,
                    (decimal)trade.defaultOrderMarginUsd, trade.defaultLeverage,
                    (decimal)(tabEntryLimit && !trade.smartStopLossEnabled ? trade.limitStopLossPercent
                        : trade.defaultStopLossPercent),
                    (decimal)trade.defaultTakeProfitPercent, limitPrice, plan, BingXEntryPreset,
                    null, false);
                // Equals compares the nullable trading bindings, so a tab that was rebound or
                // unbound during the await fails this test.
                if (accountPanelTabId == tab.Id && tab.Trading.Equals(binding) && settings == EntrySettingsStamp())
                {
                    tabEntryPreview = preview; tabEntrySettings = settings;
                    tabEntryCheckText = (limitPrice.HasValue ? "LIMIT @ " + AccountNumber(limitPrice) + " · " : "MARKET · ")
                        + (isLong ? "LONG " : "SHORT ") + AccountNumber(preview.Command.Quantity)
                        + " · " + preview.Command.ExpectedLeverage + "x · SL " + AccountNumber(preview.Command.StopLoss)
                        + " · TP " + AccountNumber(preview.Command.TakeProfit)
                        + " · " + preview.StopSource + (BingXEntryTrailing ? " · TRAIL on fill" : "") + (BingXEntryDecay ? " · DECAY on fill" : "")
                        + "\nChecked only; no order sent. Review, then send within 30s.";
                }
                else if (accountPanelTabId == tab.Id) tabEntryCheckText = "Settings changed; check this entry again.";
            }
            catch (Exception ex) { if (accountPanelTabId == tab.Id && tab.Trading.Equals(binding)) { tabEntryCheckText = ex is InvalidOperationException || ex is ArgumentException ? ex.Message : "Entry check failed."; ShowBingXHotkeyNotice("BingX " + tab.Instrument.Symbol + ": " + tabEntryCheckText); } }
            finally { tabEntryCheckBusy = false; }
        }
    }
}
