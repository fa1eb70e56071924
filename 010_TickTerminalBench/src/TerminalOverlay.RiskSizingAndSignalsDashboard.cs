/*
 * Drives three parts of the terminal overlay: a background queue that builds regret snapshots one
 * at a time, the risk-based sizing section, and the signals dashboard with preset save and load.
 * Sizing follows one of two paths. On a BingX account chart with real execution selected, it calls
 * the bound account root and keeps its own preview, busy flag and notice. Otherwise it delegates
 * to the trade controller. A BingX preview can be applied only while its settings stamp matches
 * the current settings. Preset loading backs up the current settings before replacing in-memory
 * detector state and reconfiguring the detector.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Lynx.ChartData;
using Lynx.Trading;
using Lynx.TradingAdapters.BingX;
using Lynx.TradingAdapters.Bybit;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Called repeatedly and handles at most one job per call. While a snapshot task runs, it
        /// returns early. Once the task completes, it caches the metric under the key captured at
        /// start, clears the pending mark and logs any error, then starts the next queued job. The
        /// key lives in regretWorkKey rather than in the task, so only one task may be in flight at
        /// a time.
        /// </summary>
        void PumpRegretMetrics()
        {
            if (regretWork != null)
            {
                if (!regretWork.IsCompleted) return;
                // Result is read only after IsCompleted is true, so this line does not block the
                // UI thread waiting on the task.
                var completed = regretWork.Result;
                // The metric is cached even when an error is reported, so the key leaves the
                // pending set and this method does not requeue it.
                regretMetricCache[regretWorkKey] = completed.metric;
                regretPending.Remove(regretWorkKey);
                if (completed.error != null) ChartTelemetry.Log("regret_snapshot_failed", "-", completed.error);
                regretWork = null;
            }
            if (regretQueue.Count == 0) return;
            var job = regretQueue.Dequeue();
            regretWorkKey = job.key;
            // The snapshot file is read and scanned inside the lambda, off the UI thread; a read
            // failure comes back as the error.
            regretWork = Task.Run<(RegretMetricSnapshot metric, string error)>(() =>
            {
                try { return (CalculateRegretMetrics(job.record, job.snapshot), null); }
                catch (Exception exception) { return (default(RegretMetricSnapshot), exception.GetType().Name + " " + exception.Message); }
            });
        }
        /// <summary>
        /// Forgets the running task without waiting for it. Because regretWork becomes null,
        /// PumpRegretMetrics never reads that task's result, and its output is discarded.
        /// </summary>
        void ClearRegretWork()
        {
            regretQueue.Clear();
            regretPending.Clear();
            regretWork = null;
            regretWorkKey = null;
        }
        /// <summary>
        /// Sizing assumes the widest stop that might apply: the larger of the default and limit
        /// stop percents, plus the smart-stop maximum risk only when smart stop is on. Example:
        /// default 1.5, limit 2 and smart on at 3 gives 3; with smart off it gives 2.
        /// </summary>
        double SizingStopDistance() => Math.Max(Math.Max(trade.defaultStopLossPercent, trade.limitStopLossPercent),
            trade.smartStopLossEnabled ? trade.smartStopLossMaxRiskPercent : 0f);
        bool UsesNativeBingXSizing => IsBingXAccountChart && trade?.RealExecutionSelected == true;
        bool SizingBusy => trade.SizingBusy || bingxSizingBusy;
        /// <summary>
        /// Fingerprints every input that affects BingX sizing: the risk settings as JSON, the stop
        /// values in round-trip invariant format, and the smart-stop flag. Editing any of them
        /// makes the saved preview stamp differ, which disables APPLY until Calculate runs again.
        /// </summary>
        string BingXSizingStamp() => JsonUtility.ToJson(trade.riskSizingSettings) + "|" +
            string.Join("|", trade.defaultStopLossPercent.ToString("R", CultureInfo.InvariantCulture),
                trade.limitStopLossPercent.ToString("R", CultureInfo.InvariantCulture), trade.smartStopLossEnabled,
                trade.smartStopLossMaxRiskPercent.ToString("R", CultureInfo.InvariantCulture));
        /// <summary>
        /// Apply is allowed only if no sizing is running, the native BingX path is active, the
        /// preview was built from the current settings, and the account root accepts that preview
        /// for the selected tab with the current settings and stop.
        /// </summary>
        bool CanApplyBingXSizing()
        {
            var tab = simulator?.GetTabContext(simulator.SelectedSymbolIndex);
            return !SizingBusy && UsesNativeBingXSizing && bingxSizingPreviewStamp == BingXSizingStamp() &&
                BingxRoot != null && BingxRoot.CanApplyTabSizing(tab, bingxSizingPreview, trade.riskSizingSettings, SizingStopDistance());
        }
        /// <summary>
        /// Draws one number row and returns whether its text parses. The text buffer is seeded from
        /// the value only while it is null, so half-typed input stays on screen. The bound value
        /// changes only on a finite parse, and commas become dots, so "0,25" gives 0.25. A false
        /// return lets the caller disable the buttons while keeping the last good value.
        /// </summary>
        bool SizingNumberRow(ref float row, float width, string title, string hint, ref string text, ref float value)
        {
            text ??= value.ToString("0.###", CultureInfo.InvariantCulture);
            text = DrawSignalSettingRow(ref row, width, title, text, hint);
            bool ok = float.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) && RiskSizing.Finite(parsed);
            if (ok) value = parsed;
            return ok;
        }
        /// <summary>
        /// Runs Calculate when apply is false and Apply when it is true. On the BingX path, the
        /// tab, stamp, settings and stop are captured before awaiting, so the stored preview is
        /// tied to the inputs that produced it. Either path ends by rewriting the order-entry texts
        /// from the account defaults.
        /// </summary>
        async Task RunRiskSizing(bool apply)
        {
            if (UsesNativeBingXSizing)
            {
                if (SizingBusy) return;
                var tab = simulator.GetTabContext(simulator.SelectedSymbolIndex);
                var stamp = BingXSizingStamp();
                var settings = trade.riskSizingSettings;
                var stop = SizingStopDistance();
                // The busy flag is set before the first await, so a second click while this call
                // is pending returns at the guard above.
                bingxSizingBusy = true;
                bingxSizingNotice = "Checking the bound BingX account...";
                try
                {
                    var preview = apply
                        ? await BingxRoot.ApplyTabSizingAsync(tab, bingxSizingPreview, settings, stop,
                            (margin, leverage) => trade.SetAccountOrderDefaults(margin, leverage),
                            () => simulator?.GetTabContext(simulator.SelectedSymbolIndex)?.Instrument.Venue.Exchange == "BINGX")
                        : await BingxRoot.CalculateTabSizingAsync(tab, settings, stop);
                    // The selection may have changed during the await. The result is kept only if
                    // the selected tab is still on BingX; otherwise the preview is dropped and the
                    // user is asked to recalculate.
                    if (simulator?.GetTabContext(simulator.SelectedSymbolIndex)?.Instrument.Venue.Exchange == "BINGX")
                    {
                        bingxSizingPreview = preview; bingxSizingPreviewStamp = stamp;
                        bingxSizingNotice = apply
                            ? "Applied to entry defaults. Use Set exchange leverage, then check the entry. No order sent."
                            : preview.Result.Valid ? "Calculated for the bound account. Review, then APPLY SIZE + LEVERAGE." : preview.Result.Message;
                        if (apply) tabEntryPreview = null;
                    }
                    else
                    {
                        bingxSizingPreview = null;
                        bingxSizingNotice = "Chart or sizing settings changed. Calculate again.";
                    }
                }
                catch (Exception error)
                {
                    bingxSizingPreview = null;
                    // Messages from InvalidOperationException and ArgumentException are shown as
                    // they are; any other failure gets a generic message.
                    bingxSizingNotice = error is InvalidOperationException or ArgumentException
                        ? error.Message : "BingX sizing failed. Refresh the bound account.";
                }
                finally { bingxSizingBusy = false; }
            }
            else await trade.CalculateSizingAsync(apply);
            // After an apply, pending draft margin and leverage edits and their notice are
            // discarded, so the applied defaults take over.
            if (apply) { orderDraftMargin = orderDraftLeverage = null; orderApplyNotice = null; }
            // The order-entry fields are separate user inputs. Keep them aligned with the account defaults actually applied.
            orderMarginText = trade.defaultOrderMarginUsd.ToString("0.##", CultureInfo.InvariantCulture);
            leverageText = trade.defaultLeverage.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Skipped when the training stack is on. Edits write straight into
        /// trade.riskSizingSettings, which are saved on every pass where all inputs parse and
        /// validate. Both buttons stay disabled while any input is invalid or a calculation is
        /// running.
        /// </summary>
        void DrawRiskSizingSettings(ref float row, float width)
        {
            if (trade.TrainingStackEnabled) return;
            var s = trade.riskSizingSettings;
            DrawTradeSettingsSection(ref row, width, "RISK-BASED SIZING");
            // The incoming GUI.enabled is kept so every control here can be disabled during sizing
            // and the state restored afterwards. Without the restore, controls drawn after this
            // section would inherit the disabled state.
            bool originalEnabled = GUI.enabled;
            GUI.enabled = originalEnabled && !SizingBusy;
            GUI.Label(new Rect(8f, row + 7f, width * .5f - 16f, 24f), "Method", label);
            int method = GUI.SelectionGrid(new Rect(width * .5f, row, width * .5f - 8f, 30f), s.UseKelly ? 1 : 0, new[] { "Classic 1%", "Kelly" }, 2, panel);
            s.UseKelly = method == 1;
            row += 38f;
            bool inputsValid = true;
            // The Kelly fraction row is drawn, and counted toward validity, only when Kelly is the
            // chosen method.
            if (s.UseKelly) inputsValid &= SizingNumberRow(ref row, width, "Kelly fraction", "0.25 = quarter Kelly; 1 = full Kelly. Requires 30 completed positions with at least 5 wins and 5 losses.", ref sizingFractionText, ref s.KellyFraction);
            inputsValid &= SizingNumberRow(ref row, width, "Risk cap, % of equity", "Maximum planned loss including the cost reserve. Classic never exceeds 1%.", ref sizingCapText, ref s.RiskCapPercent);
            inputsValid &= SizingNumberRow(ref row, width, "Margin budget, %", "Maximum share of the account allocated as margin for one new order.", ref sizingMarginText, ref s.MarginBudgetPercent);
            // Leverage is edited through a float copy because the setting is an integer. It is
            // stored only when it is whole and between 1 and 20, so 2.5 or 25 marks the inputs
            // invalid and keeps the old value.
            float leverage = s.MaxLeverage; inputsValid &= SizingNumberRow(ref row, width, "Maximum leverage", "The calculation chooses the lowest leverage that fits the margin budget. 1–20.", ref sizingLeverageText, ref leverage);
            if (leverage != Mathf.Floor(leverage) || leverage < 1f || leverage > 20f) inputsValid = false; else s.MaxLeverage = (int)leverage;
            inputsValid &= SizingNumberRow(ref row, width, "Fees + slippage reserve, %", "Estimated round-trip costs, as a percentage of notional. Applied to emulator returns for Kelly.", ref sizingCostsText, ref s.CostReservePercent);
            string validationError = RiskSizing.Validate(s); inputsValid &= validationError == null;
            if (inputsValid) trade.SaveRiskSizingSettings();
            GUI.enabled = originalEnabled && inputsValid && !SizingBusy;
            if (GUI.Button(new Rect(8f, row, width * .5f - 16f, 30f), SizingBusy ? "CALCULATING..." : "CALCULATE", panel)) _ = RunRiskSizing(false);
            // On the native path, Apply needs a current BingX preview; elsewhere it relies on the
            // controller's CanApplySizing.
            GUI.enabled = originalEnabled && inputsValid && (UsesNativeBingXSizing ? CanApplyBingXSizing() : trade.CanApplySizing);
            if (GUI.Button(new Rect(width * .5f, row, width * .5f - 8f, 30f), "APPLY SIZE + LEVERAGE", panel)) _ = RunRiskSizing(true);
            GUI.enabled = originalEnabled; row += 40f;
            var tabForSizing = UsesNativeBingXSizing ? simulator.GetTabContext(simulator.SelectedSymbolIndex) : null;
            // A BingX preview is shown only if it matches the tab's current bound trading context
            // and instrument. After switching charts, the stored preview is hidden rather than
            // shown against the wrong instrument.
            bool bingxPreviewForTab = tabForSizing != null && tabForSizing.Trading.HasValue && bingxSizingPreview != null &&
                bingxSizingPreview.Context.Equals(tabForSizing.Trading.Value) && bingxSizingPreview.Instrument.Equals(tabForSizing.Instrument);
            var preview = UsesNativeBingXSizing ? (bingxPreviewForTab ? bingxSizingPreview.Result : null) : trade.SizingPreview;
            // The ?? chain sits inside the valid branch: the path's notice comes first, then the
            // preview message, then a hint. Invalid input shows the validation error or a generic
            // prompt.
            string status = inputsValid ? (UsesNativeBingXSizing ? bingxSizingNotice : trade.SizingNotice) ?? preview?.Message ??
                "Calculate, review, then apply. Existing orders are not changed." : validationError ?? "Enter valid numeric settings.";
            var statusStyle = new GUIStyle(muted) { wordWrap = true };
            // Status height follows the wrapped text but never drops below 38, and the rows below
            // shift down by that amount.
            float statusHeight = Mathf.Max(38f, statusStyle.CalcHeight(new GUIContent(status), width - 16f));
            GUI.Label(new Rect(8f, row, width - 16f, statusHeight), status, statusStyle); row += statusHeight + 8f;
            if (preview?.Valid == true)
                DrawTradeSettingsValue(ref row, width, "Proposed margin / leverage",
                    preview.Margin.ToString("0.##", CultureInfo.InvariantCulture) + " USDT / " + preview.Leverage + "x");
            DrawTradeSettingsValue(ref row, width, "Account source", !UsesNativeBingXSizing ? (trade.RealTradingEnabled ? "Bybit · current account" : "Emulator balance") :
                tabForSizing?.Trading == null ? "BingX · bind account first" : "BingX · bound account · " + tabForSizing.Trading.Value.Connection.Venue.Environment);
            DrawTradeSettingsValue(ref row, width, "Calculation scope", "One new order · flat account");
            if (preview != null)
            {
                DrawTradeSettingsValue(ref row, width, "Equity, USDT", preview.Equity.ToString("0.##", CultureInfo.InvariantCulture));
                DrawTradeSettingsValue(ref row, width, "Widest configured SL, %", preview.StopPercent.ToString("0.###", CultureInfo.InvariantCulture));
                DrawTradeSettingsValue(ref row, width, "Sample (last 100 positions)", preview.Samples + " · wins " + preview.Wins + " / losses " + preview.Losses);
                if (preview.Valid)
                {
                    DrawTradeSettingsValue(ref row, width, "Planned loss, USDT", preview.PlannedLoss.ToString("0.##", CultureInfo.InvariantCulture) + " · " +
                        preview.RiskPercent.ToString("0.###", CultureInfo.InvariantCulture) + "%");
                    DrawTradeSettingsValue(ref row, width, "Proposed notional, USDT", preview.Notional.ToString("0.##", CultureInfo.InvariantCulture));
                }
            }
        }
        /// <summary>
        /// Snapshots the live detector settings. Detects is a new list, so later adding or removing
        /// detectors does not change the snapshot. RestoreSettingVersion is always written as 1.
        /// </summary>
        SignalDetectConfigStore CaptureSignalSettings() => new()
        {
            DetectorEnabled = signalDetectorEnabled,
            BingXEnabled = bingxSignalsEnabled,
            BingXHotUniverseOnly = bingxHotUniverseOnly,
            Detects = new(signalDetects),
            GlobalListMode = globalSignalListMode, GlobalBlackList = globalSignalBlackList,
            GlobalWhiteList = globalSignalWhiteList, HotUniverseOnly = signalHotUniverseOnly,
            RestoreOnSignal = restoreOnSignal, RestoreSettingVersion = 1
        };
        /// <summary>
        /// Saves the current settings to a chosen file, or loads one. The busy flag blocks
        /// overlapping runs, every failure ends in an error notice, and the flag is always cleared.
        /// On load, the file is read and decoded first, then the backup and the stored setting are
        /// written. Only after those succeed is in-memory state replaced, so an unreadable file
        /// leaves the current detectors untouched.
        /// </summary>
        async Task TransferSignalPreset(bool save)
        {
            if (signalPresetBusy) return;
            signalPresetBusy = true;
            signalPresetError = false;
            try
            {
                string directory = Path.Combine(TrainingSession.StorageRoot, "signal_presets");
                Directory.CreateDirectory(directory);
                // The current settings are encoded before the dialog opens. On save this text is
                // written as the preset; on load it becomes the backup.
                string previous = SignalPresetFile.Encode(CaptureSignalSettings(), save);
                string path = await SignalPresetDialog.Choose(save, directory);
                if (string.IsNullOrEmpty(path)) { signalPresetNotice = "Cancelled."; return; }
                if (save)
                {
                    await Task.Run(() => AtomicUserFile.Write(path, previous));
                    signalPresetNotice = "Preset saved: " + Path.GetFileName(path);
                    return;
                }
                string text = await Task.Run(() => SignalPresetFile.ReadBounded(path));
                var settings = SignalPresetFile.Decode(text);
                string json = JsonUtility.ToJson(settings, true);
                // Backup names combine local time with a random GUID, so two imports within the
                // same second do not overwrite each other.
                string backup = Path.Combine(directory, "backups", "Before-import-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".lynx-signals.json");
                UserDataStore userStore = UserDataStore.Instance; userStore.EnsureInitialized();
                // The backup and the stored setting are written in one background task. If either
                // write throws, the outer catch reports it before any in-memory state has changed.
                await Task.Run(() => { AtomicUserFile.Write(backup, previous); userStore.WriteSettingAtomic("signal_detects_json", json); });
                signalDetects.Clear(); signalDetects.AddRange(settings.Detects);
                signalDetectorEnabled = settings.DetectorEnabled; bingxSignalsEnabled = settings.BingXEnabled;
                bingxHotUniverseOnly = settings.BingXHotUniverseOnly;
                signalHotUniverseOnly = settings.HotUniverseOnly; restoreOnSignal = settings.RestoreOnSignal;
                // Missing black and white lists from the file become empty strings.
                globalSignalListMode = settings.GlobalListMode; globalSignalBlackList = settings.GlobalBlackList ?? ""; globalSignalWhiteList = settings.GlobalWhiteList ?? "";
                // The selection and both scroll positions are reset, because the loaded list may
                // be shorter than the old one.
                selectedSignalIndex = 0; signalsListScroll = Vector2.zero; signalEditorScroll = Vector2.zero; signalDetectorUniverseRevision = -1;
                signalDetector?.Configure(signalDetects, signalDetectHits, signalDetectorEnabled, globalSignalListMode, globalSignalBlackList, globalSignalWhiteList);
                string mirror = GetSignalConfigPath();
                // This write has its own catch. The settings are already loaded and backed up by
                // then, so a failure here changes only the notice.
                try { await Task.Run(() => AtomicUserFile.Write(mirror, json)); }
                catch { signalPresetNotice = "Preset loaded; legacy mirror unavailable. Backup saved."; return; }
                signalPresetNotice = "Loaded " + settings.Detects.Count + " signals. Previous preset backed up.";
            }
            catch (Exception ex) { signalPresetError = true; signalPresetNotice = "Preset error: " + ex.Message; }
            finally { signalPresetBusy = false; }
        }
        /// <summary>
        /// Draws a named icon. The artwork sheet is loaded on the first call only; the loaded flag
        /// is set even if the load returns null. A sheet region is drawn untinted. "status-ring"
        /// uses the sheet only in green, so other colours fall through to a tinted standalone
        /// texture. Standalone textures are cached per name, including null results, so a missing
        /// icon is looked up once and then skipped.
        /// </summary>
        void SignalDashboardIcon(Rect r, string name, Color color)
        {
            if (!signalArtworkLoaded)
            {
                signalArtwork = Resources.Load<Texture2D>("SignalsIcons/artwork-sheet");
                signalArtworkLoaded = true;
            }
            if (signalArtwork != null && SignalArtworkRegions.TryGetValue(name, out var src))
            {
                if (name != "status-ring" || color == TerminalTheme.Green)
                {
                    var previousColour = GUI.color; GUI.color = Color.white;
                    // Regions are given from the top of the sheet, while UV coordinates start at
                    // the bottom, so Y is flipped and normalised. Example: on a 1024-high sheet, a
                    // region at y 0 with height 64 starts at v = 1 - 64/1024 = 0.9375.
                    GUI.DrawTextureWithTexCoords(r, signalArtwork,
                        new Rect(src.x / signalArtwork.width, 1f - (src.y + src.height) / signalArtwork.height, src.width / signalArtwork.width, src.height / signalArtwork.height), true);
                    GUI.color = previousColour; return;
                }
            }
            if (!signalDashboardIcons.TryGetValue(name, out var texture))
            {
                texture = Resources.Load<Texture2D>("SignalsIcons/" + name);
                signalDashboardIcons[name] = texture;
            }
            if (texture == null) return;
            var old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(r, texture, ScaleMode.ScaleToFit, true);
            GUI.color = old;
        }
        /// <summary>
        /// Draws a custom button: a 1-pixel coloured frame with an inner fill that lightens on
        /// hover. An invisible GUI.Button covering the whole rect supplies the click, and the icon
        /// and centred label are drawn over it.
        /// </summary>
        bool SignalDashboardButton(Rect r, string icon, string text, bool danger = false)
        {
            var colour = danger ? TerminalTheme.Red : TerminalTheme.Blue;
            bool hot = r.Contains(Event.current.mousePosition);
            DrawSolidRect(r, colour);
            DrawSolidRect(new Rect(r.x + 1, r.y + 1, r.width - 2, r.height - 2), hot ? new Color(.01f, .13f, .21f) : new Color(0, .07f, .12f));
            bool pressed = GUI.Button(r, GUIContent.none, GUIStyle.none);
            SignalDashboardIcon(new(r.x + 7, r.center.y - 13, 26, 26), icon, colour);
            signalActionStyle ??= new GUIStyle(label) { alignment = TextAnchor.MiddleCenter };
            GUI.Label(new(r.x + 35, r.y + 1, r.width - 42, r.height - 2), text, signalActionStyle);
            return pressed;
        }
        void SignalDashboardCard(Rect r, string icon, string title, string detail)
        {
            ConnectionCard(r);
            SignalDashboardIcon(new(r.x + 9, r.y + 7, 40, 40), icon, TerminalTheme.Blue);
            GUI.Label(new(r.x + 56, r.y + 10, r.width - 70, 22), title, header);
            GUI.Label(new(r.x + 56, r.y + 32, r.width - 70, 22), detail, muted);
        }
        /// <summary>
        /// Draws a toggle as an icon. Clicking the invisible 90x26 area flips the value and sets
        /// GUI.changed, so enclosing change checks notice it. The empty GUIContent carries the
        /// title as a tooltip. The caller must store the returned value.
        /// </summary>
        bool SignalDashboardSwitch(float x, float y, float width, string title, bool value)
        {
            GUI.Label(new(x + 12, y + 4, width * .63f - 16, 24), title, label);
            SignalDashboardIcon(new(x + width * .61f, y + 5, 16, 16), "info-circle", TerminalTheme.Blue);
            GUI.Label(new(x + width * .61f, y + 5, 16, 16), new GUIContent("", title), GUIStyle.none);
            var r = new Rect(x + width * .67f, y, 90, 26);
            if (GUI.Button(r, new GUIContent("", title), GUIStyle.none)) { value = !value; GUI.changed = true; }
            SignalDashboardIcon(new(r.x, r.y, 40, 26), value ? "toggle-on" : "toggle-off", value ? TerminalTheme.Blue : TerminalTheme.Muted);
            GUI.Label(new(r.x + 46, r.y + 4, 40, 22), value ? "ON" : "OFF", muted);
            return value;
        }
        /// <summary>
        /// Layout switches at a width of 340. Wide cards get a 64-pixel icon on the left with text
        /// indented 84; narrow cards get a 34-pixel icon at the top right with text indented 16.
        /// </summary>
        void SignalSummaryCard(Rect r, string icon, string title, string value, string detail, Color color)
        {
            ConnectionCard(r);
            float left = r.width >= 340 ? 84 : 16;
            SignalDashboardIcon(r.width >= 340 ? new Rect(r.x + 10, r.y + 16, 64, 64) : new Rect(r.xMax - 46, r.y + 8, 34, 34), icon, color);
            GUI.Label(new(r.x + left, r.y + 12, r.width - left - 12, 20), title, muted);
            ConnectionText(new(r.x + left, r.y + 36, r.width - left - 12, 28), value, connectionValue, color);
            GUI.Label(new(r.x + left, r.y + 72, r.width - left - 12, 30), detail, muted);
        }
        /// <summary>
        /// Lays the dashboard out inside one scroll view. At a content width of 1380 or more, the
        /// library, the editor and the right-hand column sit side by side; below that they stack.
        /// Example: a bounds width of 1500 gives content 1448, which is wide, with columns (1448 -
        /// 28) / 3 ≈ 473.3.
        /// </summary>
        void DrawSignalsDashboard(Rect bounds)
        {
            EnsureConnectionStyles();
            ConnectionCard(bounds);
            var content = bounds.width - 52;
            bool wide = content >= 1380;
            float gap = 14, centerW = wide ? (content - gap * 2) / 3 : content;
            // When narrow, the summary cards occupy two rows at 70 and 184, each 96 high, so the
            // columns start at 304 instead of 178.
            float y = wide ? 178 : 304, columnHeight = 590;
            float contentHeight = wide ? y + columnHeight + 88 : y + columnHeight * 2 + 720;
            if (!string.IsNullOrEmpty(signalPresetNotice))
                contentHeight += Mathf.Max(34f, connectionCopy.CalcHeight(new GUIContent(signalPresetNotice), content - 24f) + 16f) + 10f;
            signalDashboardScroll = GUI.BeginScrollView(new Rect(bounds.x + 16, bounds.y + 12, bounds.width - 32, bounds.height - 24),
                signalDashboardScroll, new Rect(0, 0, content, contentHeight));
            GUI.Label(new Rect(4, 0, content - 8, 34), "SIGNALS", connectionTitle);
            GUI.Label(new Rect(4, 37, content - 8, 24), "Manage signal detectors, presets, and global detection rules.", label);
            // The index is clamped on every pass because the detector list can shrink through
            // deletes or preset loads.
            selectedSignalIndex = signalDetects.Count == 0 ? 0 : Mathf.Clamp(selectedSignalIndex, 0, signalDetects.Count - 1);
            var selected = signalDetects.Count == 0 ? null : signalDetects[selectedSignalIndex];
            int metricColumns = wide ? 4 : 2;
            float metricW = (content - gap * (metricColumns - 1)) / metricColumns;
            bool unsaved = false;
            // Any detector that is dirty or has never been saved turns the configuration card to
            // "Unsaved changes".
            foreach (var d in signalDetects) unsaved |= d.Dirty || !d.Saved;
            SignalSummaryCard(new(0, 70, metricW, 96), "radar", "ACTIVE DETECTS", CountEnabledSignalDetects() + " / " + signalDetects.Count, "Enabled and saved", TerminalTheme.Blue);
            DrawSignalFilterSummary(new(metricW + gap, 70, metricW, 96));
            SignalSummaryCard(new(wide ? (metricW + gap) * 2 : 0, wide ? 70f : 184f, metricW, 96), "trend-up",
                "SELECTED TYPE", selected == null ? "No selection" : selected.Kind == SignalDetectKind.DumpEvent ? "Dump Event" : "Price Drop", "Settings for the selected detector", TerminalTheme.Blue);
            SignalSummaryCard(new(wide ? (metricW + gap) * 3 : metricW + gap, wide ? 70f : 184f, metricW, 96), "status-ring",
                "CONFIGURATION", unsaved ? "Unsaved changes" : "Saved", signalDetectorEnabled ? "Global detector ON" : "Global detector OFF", unsaved ? TerminalTheme.Amber : TerminalTheme.Green);
            if (!string.IsNullOrEmpty(signalPresetNotice))
            {
                float noticeH = Mathf.Max(34f, connectionCopy.CalcHeight(new GUIContent(signalPresetNotice), content - 24f) + 16f);
                ConnectionCard(new Rect(0, y, content, noticeH));
                ConnectionText(new Rect(12, y + 8, content - 24, noticeH - 12), signalPresetNotice, connectionCopy, signalPresetError ? TerminalTheme.Red : TerminalTheme.Green);
                y += noticeH + 10; contentHeight += noticeH + 10;
            }
            DrawSignalLibrary(new Rect(0, y, centerW, columnHeight));
            // The selection is read again after the library draws, since the library can change
            // the list or the selected index during this pass.
            selected = signalDetects.Count == 0 ? null : signalDetects[Mathf.Clamp(selectedSignalIndex, 0, signalDetects.Count - 1)];
            // The flag stays set while the editor and right-hand cards draw. The finally block
            // clears it and closes the scroll view even if drawing throws, which keeps
            // BeginScrollView and EndScrollView paired.
            signalDashboardDrawing = true;
            try
            {
                float editorX = wide ? centerW + gap : 0, editorY = wide ? y : y + columnHeight + gap;
                if (selected != null) DrawSignalEditor(editorX, editorY, centerW, columnHeight, selected);
                else SignalDashboardCard(new Rect(editorX, editorY, centerW, columnHeight), "settings", "DETECT SETTINGS", "Select or add a detector.");
                float rightX = wide ? (centerW + gap) * 2 : 0, rightY = wide ? y : editorY + columnHeight + gap;
                DrawSignalGlobalCard(new Rect(rightX, rightY, centerW, 284));
                rightY += 296;
                DrawSignalSummary(new Rect(rightX, rightY, centerW, 270), selected);
                rightY += 282;
                DrawSignalRuntime(new Rect(rightX, rightY, centerW, 106), selected);
            }
            finally { signalDashboardDrawing = false; GUI.EndScrollView(); }
        }
    }
}
