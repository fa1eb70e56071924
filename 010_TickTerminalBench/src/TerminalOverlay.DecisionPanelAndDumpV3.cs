/*
 * Draws the ENTRY/EXIT decision panel, its diagnostics and settings dialogs, and the drop-name and
 * dump-depth labels on the chart. It also runs the per-frame dump indicator pipeline that feeds
 * these views. UpdateDumpIndicatorsV3 gathers the last 24 seconds of trades and a summary of the
 * order book, then evaluates dumpV3 and publishes the snapshot to the chart. It then calls
 * UpdateDecisions and starts a background outcome step, whose JSONL rows are written on a later
 * frame. Shared fields connect the parts: the show flags and decisionModalOpen link the panel
 * button to the dialogs, decisionDraft holds an edited copy of the settings until Save,
 * signalDumpSeeds carries drop events from signal hits to the next update, and a non-null
 * dumpDatasetTask blocks a second record step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Lynx.Cache.Streaming;
using Lynx.ChartData.Contracts;
using Lynx.Trading;
using Lynx.Trading.Persistence;
using Lynx.Trading.Execution;
using UnityEngine;

namespace TickTerminalBench
{
    [RequireComponent(typeof(ExchangeLatencyMonitor))]
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Picks one of two decision sources. For the BINGX venue it uses the entry or exit
        /// decision object, depending on whether the account holds a position. For every other
        /// venue it uses decisionSnapshot, and HasCurrentSymbolTrade decides the mode. Whenever the
        /// chosen source is not current, the panel shows WAIT and NEUTRAL in place of stale values.
        /// </summary>
        void DrawDecisionPanel(float x, float y)
        {
            bool bingx = simulator.CurrentInstrument.Venue.Exchange == "BINGX";
            // The account, freshness, generation and binding read here are passed to the exit
            // decision's IsCurrent check, so an exit decision computed against a different account
            // state is not shown.
            bool accountRead = ReadDecisionAccount(out var account, out var fresh,
                out var generation, out var binding);
            // On the BINGX venue, a failed account read counts as having no position, so the panel
            // falls back to entry mode.
            bool positional = bingx
                ? accountRead && account.Positions.Count > 0
                : HasCurrentSymbolTrade();
            // An empty Snapshot stands in when the chosen decision object is null, so the field
            // reads below never dereference null; valid is false in that case because both
            // branches test for null.
            DecisionIndicators.Snapshot current = !bingx
                ? decisionSnapshot
                : (positional ? bingxExitDecision?.Snapshot : bingxEntryDecision?.Snapshot)
                    ?? new DecisionIndicators.Snapshot();
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A non-BINGX snapshot is current only for the shown symbol and matching mode, and
            // only while it is under 1600 ms old. For example, with observedAt 10000, now 11599
            // passes, now 11600 fails, and a now earlier than observedAt also fails.
            bool valid = bingx
                ? (positional
                    ? bingxExitDecision != null && bingxExitDecision.HasPosition
                        && bingxExitDecision.IsCurrent(simulator.CurrentInstrument,
                            simulator.GetChartSessionId(simulator.CurrentInstrument),
                            now, account, fresh, generation, binding)
                    : bingxEntryDecision != null && bingxEntryDecision.IsCurrent(
                        simulator.CurrentInstrument,
                        simulator.GetChartSessionId(simulator.CurrentInstrument), now))
                : current.symbol == simulator.CurrentSymbol
                    && current.mode == (positional ? "POSITION" : "PRE_TRADE")
                    && now >= current.observedAt
                    && now - current.observedAt < 1600;
            string kind = positional ? "EXIT" : "ENTRY";
            string status = valid ? current.status : "WAIT";
            // Overwrites the diagnostics text, so opening Indicator details while the panel shows
            // WAIT explains why.
            if (bingx && !valid)
            {
                decisionDebugText =
                    "Waiting for the original BingX instrument/chart session. "
                    + "Previous decisions are not current.";
            }
            GUI.Label(new Rect(x, y, 164, 22), kind, header);
            GUI.color = DecisionColor(status);
            // The tooltip shows the mode's explanation for a valid snapshot and its reason for an
            // invalid one; when the source is not current, a fixed waiting text is shown instead.
            GUI.Label(new Rect(x, y + 25, 164, 24), new GUIContent(status,
                valid
                    ? (current.valid
                        ? (positional ? current.exitExplanation : current.entryExplanation)
                        : current.reason)
                    : "Waiting for current context"), header);
            GUI.color = Color.white;
            GUI.Label(new Rect(x, y + 53, 164, 20), positional
                ? "Position management" : "Entry opportunity", muted);
            GUI.Label(new Rect(x, y + 93, 164, 18), "REBOUND", header);
            GUI.Label(new Rect(x, y + 111, 164, 18), "CONFIDENCE", header);
            string confidenceStatus = valid ? current.confidenceStatus : "NEUTRAL";
            GUI.color = DecisionColor(confidenceStatus);
            GUI.Label(new Rect(x, y + 138, 164, 24), new GUIContent(confidenceStatus,
                valid ? current.confidenceExplanation : "Waiting for data"), header);
            GUI.color = Color.white;
            // Confidence is rounded to a whole number with invariant culture so the decimal format
            // does not depend on locale; a dash replaces it while the source is not current.
            GUI.Label(new Rect(x, y + 166, 164, 20),
                valid ? current.displayedConfidence.ToString("0", CultureInfo.InvariantCulture) + " / 100" : "—",
                muted);
            GUI.Label(new Rect(x, y + 188, 164, 18), new GUIContent(
                positional ? "Current rebound" : "Symbol history",
                valid ? current.confidenceExplanation : "Contextual score, not probability"),
                muted);
            // Sets the debug flag and the modal flag together; CloseDecisionDialogs is the single
            // place that clears both.
            if (GUI.Button(new Rect(x, y + 218, 164, 22), "Indicator details",
                tabInactive))
            {
                showDecisionDebug = true;
                decisionModalOpen = true;
            }
        }

        /// <summary>
        /// Clears both dialog flags and the shared modal flag, and zeroes the details rect so it no
        /// longer describes an open dialog.
        /// </summary>
        void CloseDecisionDialogs()
        {
            showDecisionDebug = false;
            showDecisionSettings = false;
            decisionModalOpen = false;
            decisionDetailsScreenRect = Rect.zero;
        }

        void DrawDecisionDialogs(float screenWidth, float screenHeight)
        {
            // Escape closes both dialogs. Clearing hotControl and keyboardControl drops any
            // control still holding the mouse or text focus, and Use stops later GUI code from
            // also acting on the key. The early return skips drawing for this event.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                CloseDecisionDialogs();
                GUIUtility.hotControl = 0;
                GUIUtility.keyboardControl = 0;
                Event.current.Use();
                return;
            }
            // The debug box is right-aligned against the screen width minus 186, but is never
            // placed left of x 10.
            float width = screenWidth - 186;
            // yInset is clamped to the range 12 to 198. For example, screen height 300 gives 40
            // and screen height 800 gives 198.
            float yInset = Mathf.Min(198, Mathf.Max(12, screenHeight - 260));
            // Reset on every call, so the rect is non-zero only while the debug dialog is actually
            // drawn this event.
            decisionDetailsScreenRect = Rect.zero;
            if (showDecisionDebug)
            {
                Rect r = new Rect(Mathf.Max(10, width - 460), yInset,
                    450, Mathf.Min(480, screenHeight - yInset - 24));
                // Stores the dialog's bounds in scaled screen units by multiplying each GUI-space
                // value by the GUI scale; for example, at scale 1.5 the 450-wide box becomes 675
                // wide.
                float scale = GetGuiScale();
                decisionDetailsScreenRect = new Rect(r.x * scale, r.y * scale,
                    r.width * scale, r.height * scale);
                GUI.Box(r, GUIContent.none, darkPanelStatic);
                GUI.Label(new Rect(r.x + 10, r.y + 8, 370, 22),
                    "INDICATOR DIAGNOSTICS", header);
                if (GUI.Button(new Rect(r.xMax - 34, r.y + 6, 26, 22),
                    "×", tabInactive))
                {
                    // Returning here, before BeginScrollView, keeps Begin and End calls paired; it
                    // also skips the settings dialog for this event.
                    CloseDecisionDialogs();
                    return;
                }
                Rect viewport = new Rect(r.x + 10, r.y + 36,
                    r.width - 20, r.height - 46);
                // The content area is a fixed 680 by 2600, whatever the text length, and is wider
                // than the viewport, so horizontal scrolling is available.
                decisionDebugScroll = GUI.BeginScrollView(viewport, decisionDebugScroll,
                    new Rect(0, 0, 680, 2600));
                GUI.Label(new Rect(0, 0, 680, 2600), decisionDebugText, label);
                GUI.EndScrollView();
            }
            DrawDecisionSettingsDialog(screenWidth, screenHeight);
        }

        /// <summary>
        /// The toggle saves Enabled at once, without the dialog, while the button opens the full
        /// settings dialog on a fresh draft copy.
        /// </summary>
        void DrawDecisionSettings(Rect inner)
        {
            DecisionSettings current = DecisionRuntime.Settings;
            bool enabled = GUI.Toggle(new Rect(inner.x, inner.y + 32, 350, 24),
                current.Enabled, "Context indicators: ENTRY / EXIT + Confidence");
            if (enabled != current.Enabled)
            {
                // The JSON round trip produces a separate object, so changing Enabled does not
                // modify DecisionRuntime.Settings itself. A failed save is reported through
                // decisionSettingsMessage, which the settings dialog displays.
                DecisionSettings changed = JsonUtility.FromJson<DecisionSettings>(
                    JsonUtility.ToJson(current));
                changed.Enabled = enabled;
                try { DecisionRuntime.Save(changed); }
                catch (Exception e) { decisionSettingsMessage = e.Message; }
            }
            if (GUI.Button(new Rect(inner.x + 355, inner.y + 32, 150, 24),
                "Indicator settings", tabInactive))
            {
                showDecisionSettings = true;
                decisionModalOpen = true;
                // Each opening starts from a copy of the live settings, so edits from an earlier
                // session that was closed without saving are discarded; decisionFieldText is also
                // cleared for the new draft.
                decisionDraft = JsonUtility.FromJson<DecisionSettings>(
                    JsonUtility.ToJson(current));
                decisionFieldText.Clear();
                decisionSettingsMessage = null;
            }
        }

        /// <summary>
        /// Centres a dialog at most 600 by 680 horizontally, 60 units from the top. Each field is
        /// edited by reference into decisionDraft through DecisionNumber and DecisionWeights.
        /// Nothing reaches DecisionRuntime until Save succeeds.
        /// </summary>
        void DrawDecisionSettingsDialog(float screenWidth, float screenHeight)
        {
            if (!showDecisionSettings) return;
            float width = Mathf.Min(600, screenWidth - 40);
            float height = Mathf.Min(680, screenHeight - 80);
            var r = new Rect((screenWidth - width) / 2, 60, width, height);
            GUI.Box(r, GUIContent.none, darkPanelStatic);
            GUI.Label(new Rect(r.x + 14, r.y + 10, width - 28, 24),
                "INDICATOR MODEL SETTINGS", header);
            GUI.Label(new Rect(r.x + 14, r.y + 38, width - 28, 38),
                "Costs are percent of notional. Reserve mode uses Fees + slippage reserve; "
                + "half is allocated to exit. Weights sum to 1.", muted);
            var viewport = new Rect(r.x + 14, r.y + 82, width - 28, height - 158);
            decisionSettingsScroll = GUI.BeginScrollView(viewport, decisionSettingsScroll,
                new Rect(0, 0, width - 50, 1640));
            float y = 0; float contentWidth = width - 52;
            // Cleared before the fields are drawn, so decisionFieldError reflects only the fields
            // drawn in this pass; the Save button below reads it after the scroll view ends.
            decisionFieldError = null;
            DecisionSettings draft = decisionDraft;
            draft.UseSizingCostReserve = GUI.Toggle(
                new Rect(0, y, contentWidth, 24), draft.UseSizingCostReserve,
                "Use combined Fees + slippage reserve from Trade Settings");
            y += 32;
            // In reserve mode the fee and slippage fields are hidden, but their draft values are
            // kept and saved unchanged.
            if (!draft.UseSizingCostReserve)
            {
                DecisionNumber(contentWidth, ref y, "Entry fee, %",
                    ref draft.EntryFee);
                DecisionNumber(contentWidth, ref y, "Exit fee, %",
                    ref draft.ExitFee);
                DecisionNumber(contentWidth, ref y, "Round-trip slippage, %",
                    ref draft.Slippage);
            }
            DecisionNumber(contentWidth, ref y, "Entry risk premium, %",
                ref draft.RiskPremium);
            DecisionNumber(contentWidth, ref y, "Holding risk premium, %",
                ref draft.HoldingRiskPremium);
            DecisionNumber(contentWidth, ref y, "Expected recovery fraction (0–1)",
                ref draft.RecoveryFraction);
            DecisionNumber(contentWidth, ref y, "Sufficient remaining edge, %",
                ref draft.HeadroomScale);
            DecisionNumber(contentWidth, ref y, "Confidence transition, seconds",
                ref draft.TransitionSeconds);
            DecisionNumber(contentWidth, ref y, "History prior sample count",
                ref draft.HistoryPriorSamples);
            DecisionNumber(contentWidth, ref y, "Previous success adjustment",
                ref draft.PreviousSuccessWeight);
            DecisionNumber(contentWidth, ref y, "Previous failure adjustment",
                ref draft.PreviousFailureWeight);
            DecisionNumber(contentWidth, ref y, "Outcome streak adjustment",
                ref draft.StreakWeight);
            DecisionNumber(contentWidth, ref y, "Previous outcome decay, hours",
                ref draft.HistoryAgeHours);
            DecisionNumber(contentWidth, ref y, "Virtual signal timeout, seconds",
                ref draft.VirtualMaxSeconds);
            DecisionWeights(contentWidth, ref y, "Entry",
                new[] { "Technical setup", "Remaining potential" }, draft.EntryWeights);
            DecisionWeights(contentWidth, ref y, "Energy",
                new[] { "Velocity", "Flow", "Acceleration", "Higher lows",
                    "Book support" }, draft.EnergyWeights);
            DecisionWeights(contentWidth, ref y, "Confidence",
                new[] { "Energy", "Structure", "Retained profit", "History" },
                draft.ConfidenceWeights);
            DecisionWeights(contentWidth, ref y, "Exit",
                new[] { "Potential used", "Edge loss", "Energy decay", "Risk",
                    "Profit giveback" }, draft.ExitWeights);
            GUI.Label(new Rect(0, y, contentWidth, 22), "Confidence status thresholds",
                header); y += 28;
            // Each threshold is written by reference into draft.ConfidenceThresholds at index i,
            // so the array must have at least four elements.
            for (int i = 0; i < 4; i++)
                DecisionNumber(contentWidth, ref y,
                    new[] { "Low starts at", "Neutral starts at", "High starts at", "Strong starts at" }[i],
                    ref draft.ConfidenceThresholds[i]);
            GUI.EndScrollView();
            GUI.Label(new Rect(r.x + 14, r.yMax - 70, width - 28, 30),
                decisionSettingsMessage ?? "", muted);
            if (GUI.Button(new Rect(r.x + 14, r.yMax - 34, 120, 24), "Save", tabInactive))
            {
                try
                {
                    // A field error is turned into an exception, so the catch below shows it as
                    // the message and nothing is saved.
                    if (decisionFieldError != null) throw new ArgumentException(decisionFieldError);
                    // Saves another copy of the draft, so further editing in the still-open dialog
                    // does not change the saved object.
                    DecisionRuntime.Save(JsonUtility.FromJson<DecisionSettings>(
                        JsonUtility.ToJson(decisionDraft)));
                    decisionSettingsMessage = "Saved";
                    // Runs only when Save did not throw, so a failed save leaves
                    // nextDecisionHistory unchanged.
                    nextDecisionHistory = 0;
                }
                catch (Exception e) { decisionSettingsMessage = e.Message; }
            }
            if (GUI.Button(new Rect(r.xMax - 134, r.yMax - 34, 120, 24), "Close", tabInactive))
                CloseDecisionDialogs();
        }

        /// <summary>
        /// Draws chart detection names only when the chart's labels belong to the current symbol.
        /// Outside training mode, a name whose drop label matches on both Id and SignalTime gets
        /// the drop text appended, and a marker is drawn at the drop's HighX.
        /// </summary>
        void DrawDetectNameLabels(float scale)
        {
            if (chart == null || simulator == null || Camera.main == null
                || chart.DetectLabelSymbol != simulator.CurrentSymbol) return;
            // The style is built once, on first use, and then reused on every later frame.
            if (detectNameStyle == null)
            {
                detectNameStyle = new GUIStyle(label)
                {
                    alignment = TextAnchor.MiddleRight,
                    fontSize = 12,
                    wordWrap = false,
                    clipping = TextClipping.Clip,
                    richText = false,
                    padding = new RectOffset(0, 2, 0, 0)
                };
                detectNameStyle.normal.textColor = TerminalTheme.Rgb(125, 228, 204, 1f);
            }
            Color previous = GUI.color;
            GUI.color = Color.white;
            foreach (TickChartRenderer.DetectNamePlacement placement in chart.DetectNameLabels)
            {
                Vector2 ul = WorldToGui(placement.Left, scale);
                Vector2 lr = WorldToGui(placement.Right, scale);
                string text = placement.Name;
                bool annotated = false;
                float markerX = 0f;
                if (!TrainingSession.Enabled)
                    foreach (TickChartRenderer.DropLevelPlacement drop in chart.DropLevelLabels)
                        if (drop.Id == placement.Id && drop.SignalTime == placement.SignalTime)
                        { text += " (" + drop.Text + ")"; markerX = WorldToGui(new Vector3(drop.HighX, placement.Right.y, 0f), scale).x; annotated = true; break; }
                float width = lr.x - ul.x;
                // Skips labels narrower than 12 units and those whose bottom edge is less than 22
                // units from the top of the screen.
                if (width < 12 || lr.y < 22) continue;
                // The label ends 2 units above lr.y when plain, and 10 units above when annotated.
                // An annotated label therefore spans lr.y-30 to lr.y-10, which leaves room for the
                // marker triangle, drawn from lr.y-9 to lr.y-2.
                var rect = new Rect(lr.x - width, lr.y - (annotated ? 30f : 22f), width, 20);
                Vector2 chartUl = WorldToGui(new Vector3(
                    chart.PriceRect.xMin, chart.PriceRect.yMax, 0), scale);
                // chartUl is the top-left corner of the price area, so labels whose top would rise
                // above the price area are skipped, not drawn over the header.
                if (rect.y < chartUl.y) continue;
                // The group clips text to the label width. Because the style is right-aligned, a
                // name longer than the width loses its left side.
                GUI.BeginGroup(rect);
                GUI.Label(new Rect(0, 0, width, 20), text, detectNameStyle);
                GUI.EndGroup();
                // The marker is drawn only when its x falls within the label's horizontal span.
                if (annotated && markerX >= ul.x && markerX <= lr.x) DrawDropHighMarker(markerX, lr.y);
            }
            GUI.color = previous;
        }

        /// <summary>
        /// Shows the live dump-depth estimate as text in the top-right of the dynamic area, with a
        /// tooltip that depends on whether event indicators are enabled. When an anchor exists, it
        /// also marks the anchor price with the drop marker.
        /// </summary>
        void DrawDynamicDumpDepth(float scale)
        {
            if (TrainingSession.Enabled || !DumpDepthSettings.Enabled
                || !chart.DynamicDumpVisible) return;
            Vector2 ul = WorldToGui(new Vector3(chart.PriceRect.xMin,
                chart.PriceRect.yMax, 0f), scale);
            Vector2 right = WorldToGui(new Vector3(chart.DynamicDumpRightX,
                chart.PriceRect.yMax, 0f), scale);
            DynamicDumpDepth.Estimate estimate = chart.DynamicDumpEstimate;
            // Depth is formatted with two decimals in invariant culture; with no estimate, the
            // label shows a dash and the tooltip shows the chart's status text.
            string text = estimate == null ? "Dump depth —"
                : "Dump ≈" + estimate.Depth.ToString("0.00", CultureInfo.InvariantCulture) + "%";
            string tooltip = estimate == null ? chart.DynamicDumpStatus
                : DumpIndicatorSettings.Enabled
                    ? "Event estimate · " + estimate.Kind
                        + ". Same start and Low as V3 indicators. Low updates with observed trades."
                    : "Live estimate · " + estimate.Kind
                        + ". Start and depth may change with new trades. Maximum impulse: 20 seconds.";
            GUI.Label(new Rect(right.x - 190, ul.y + 6, 180, 22), new GUIContent(text, tooltip),
                detectNameStyle);
            if (estimate == null) return;
            float anchorX = chart.DynamicDumpAnchorX;
            // float.MinValue marks a missing anchor position, and no marker is drawn then.
            if (anchorX == float.MinValue) return;
            Vector2 anchor = WorldToGui(new Vector3(anchorX,
                chart.PriceToY((float)estimate.Anchor.Price), 0f), scale);
            // The marker rect starts 12 units above anchor.y. The test anchor.y >= ul.y + 12
            // therefore keeps the triangle inside the price area, and the 6-unit margins keep it
            // inside horizontally.
            if (anchor.x >= ul.x + 6 && anchor.x <= right.x - 6 && anchor.y >= ul.y + 12)
            {
                DrawDropHighMarker(anchor.x, anchor.y - 3);
            }
        }

        /// <summary>
        /// The 11 by 7 texture is built once. Row 0, the bottom row in Unity texture coordinates,
        /// spans all 11 pixels, and the span shrinks with each row up to the single centre pixel at
        /// row 6, giving a triangle with its point up. The pixels are white, so GUI.color tints it,
        /// and point filtering keeps the edges hard. The drawn rect ends 2 units above top.
        /// </summary>
        void DrawDropHighMarker(float x, float top)
        {
            if (dropHighTriangle == null)
            {
                dropHighTriangle = new Texture2D(11, 7, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Point };
                for (int yy = 0; yy < 7; yy++)
                    for (int xx = 0; xx < 11; xx++)
                        dropHighTriangle.SetPixel(xx, yy,
                            Mathf.Abs(xx - 5) <= ((6 - yy) * 5f / 6f) ? Color.white : Color.clear);
                dropHighTriangle.Apply();
            }
            GUI.DrawTexture(new Rect(x - 5.5f, top - 9f, 11, 7), dropHighTriangle);
        }

        /// <summary>
        /// Keeps only the latest drop event per instrument, because a later hit overwrites the
        /// entry. When 500 entries accumulate, the whole map is cleared before the next one is
        /// added, which bounds its size. UpdateDumpIndicatorsV3 consumes an entry only for the
        /// instrument currently shown.
        /// </summary>
        void QueueDumpSeed(SignalDetectHit hit)
        {
            if (hit.DumpEvent == null) return;
            if (signalDumpSeeds.Count >= 500) signalDumpSeeds.Clear();
            signalDumpSeeds[hit.Instrument] = new DynamicDumpDepth.Estimate
            {
                Anchor = new DynamicDumpDepth.Sample(hit.DumpEvent.StartTime, hit.DumpEvent.StartPrice),
                Low = new DynamicDumpDepth.Sample(hit.DumpEvent.LowTime, hit.DumpEvent.LowPrice),
                Confirmed = hit.DumpEvent.Confirmed,
                Kind = hit.DumpEvent.Kind
            };
        }

        /// <summary>
        /// Runs once per frame. It first drains the previous background record step, then updates
        /// the decision runtime, then resets state when the instrument or chart session changes. At
        /// most once per refresh interval, it evaluates dumpV3 from recent trades and the book,
        /// publishes the snapshot, updates decisions and feeds the training recorder. At most once
        /// per second, it schedules a new background record step.
        /// </summary>
        void UpdateDumpIndicatorsV3()
        {
            // Results are read only once the task has completed, so this frame never waits on it.
            // A faulted task is logged with only its base exception's type name.
            if (dumpDatasetTask != null && dumpDatasetTask.IsCompleted)
            {
                if (dumpDatasetTask.IsFaulted)
                    ChartTelemetry.Log("dump_v3_dataset_failed", "-",
                        dumpDatasetTask.Exception.GetBaseException().GetType().Name);
                else foreach (ScopedDumpDataset.Row row in dumpDatasetTask.Result)
                    {
                        // The dataset path is created on the first row to be written, which is
                        // also when the telemetry session is prepared.
                        if (dumpDatasetPath == null)
                        {
                            TelemetrySessionManager.PrepareSession();
                            dumpDatasetPath = Path.Combine(
                                TelemetrySessionManager.DiagnosticsDirectory,
                                "dump_indicators_scoped_v2.jsonl");
                        }
                        // If the writer queue is full, the row is dropped and the drop is logged
                        // at most once per second; the row is not retried.
                        if (!TelemetryAsyncWriter.TryEnqueue(dumpDatasetPath,
                            JsonUtility.ToJson(row)))
                            ChartTelemetry.LogThrottled("dump_v3_dataset_dropped", "-",
                                "writer-full", 1f);
                        // Preserve v3 continuity: legacy series contains live
                        // Bybit evaluations only, not replay/simulator rows.
                        if (row.exchange == "BYBIT"
                            && !TelemetryAsyncWriter.TryEnqueue(Path.Combine(
                                TelemetrySessionManager.DiagnosticsDirectory,
                                "dump_indicators_v3.jsonl"),
                                JsonUtility.ToJson(row.data)))
                            ChartTelemetry.LogThrottled("dump_v3_dataset_dropped", "-",
                                "writer-full", 1f);
                    }
                // Clearing the task lets a new record step be scheduled later in this call or on a
                // later frame.
                dumpDatasetTask = null;
            }
            // The decision runtime is pumped, and receives the trade defaults, on every frame,
            // even when the indicators below are disabled.
            DecisionRuntime.Pump();
            if (trade != null)
            {
                DecisionRuntime.TakeProfit = trade.defaultTakeProfitPercent;
                DecisionRuntime.StopLoss = trade.defaultStopLossPercent;
            }
            bool enabled = (DumpIndicatorSettings.Enabled || DecisionRuntime.Settings.Enabled) && simulator != null
                && HasActiveChart() && !TrainingSession.Enabled && !simulator.IsTradeReplay;
            InstrumentKey instrument = enabled ? simulator.CurrentInstrument : default;
            // The context key combines instrument and chart session, and becomes empty when
            // disabled. Any change resets the evaluator and its snapshot, marks the next record as
            // censored, and zeroes nextDumpV3 so the next evaluation runs at once.
            string context = enabled ? instrument + ":" + simulator.GetChartSessionId(instrument) : "";
            if (context != dumpV3Context)
            {
                dumpV3Context = context;
                dumpV3.Reset();
                dumpV3Snapshot = new DumpIndicatorsV3.Snapshot();
                dumpCensor = "chart-or-session-changed";
                nextDumpV3 = 0;
                if (chart != null) chart.IndicatorDump = null;
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A seed is removed as soon as it is read. It is applied only once the current time
            // has reached its Confirmed value and its anchor is at most 24000 ms old. For example,
            // with an anchor at 100000, now 123000 applies it and now 125000 discards it. While
            // disabled, seeds stay queued.
            if (enabled && signalDumpSeeds.TryGetValue(instrument, out var seed))
            {
                signalDumpSeeds.Remove(instrument);
                if (now >= seed.Confirmed && now - seed.Anchor.Time <= 24000L)
                {
                    dumpV3.SeedBoundary(simulator.CurrentSymbol, seed);
                    nextDumpV3 = 0;
                }
            }
            // When disabled, a pending censor reason is recorded once, with no trades and a null
            // snapshot. This happens only if no record step is running; otherwise the attempt
            // repeats on a later frame.
            if (!enabled)
            {
                if (dumpDatasetTask == null && dumpCensor != null)
                {
                    ScheduleDumpRecord(Array.Empty<DumpIndicatorsV3.Trade>(), now, null, dumpCensor);
                    dumpCensor = null;
                }
                return;
            }
            if (Time.unscaledTime < nextDumpV3) return;
            nextDumpV3 = Time.unscaledTime + 0.2f;
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            string symbol = simulator.CurrentSymbol;
            dumpV3Trades.Clear();
            bool tooWide = false;
            dumpV3TradesComplete = false;
            dumpV3TradesObservedAt = now;
            // Maps the last 24000 ms to chart indices. If either mapping fails, the trade list
            // stays empty and the window is marked incomplete.
            if (simulator.TryGetVisualIndexForSymbolTime(instrument, now - 24000L, out float from)
                && simulator.TryGetVisualIndexForSymbolTime(instrument, now, out float to))
            {
                MarketTickRenderSnapshot snapshot = simulator.BuildDumpDepthSnapshot(
                    instrument, from, to, out tooWide);
                dumpV3TradesComplete = !tooWide;
                for (int i = 0; i < snapshot.Count; i++)
                {
                    MarketTick tick = snapshot[i];
                    // Keeps only ticks that are not in the future, have a positive price and a
                    // non-negative size, and have a finite notional.
                    if (tick.TimeMs <= now && tick.Price > 0f && tick.Size >= 0f
                        && DecisionSettings.Finite((double)tick.Price * tick.Size))
                        dumpV3Trades.Add(new DumpIndicatorsV3.Trade(
                            tick.TimeMs, tick.Price, tick.Size, tick.IsBuy, tick.TradeId));
                }
                // Sorting by time and then by ordinal trade Id gives a deterministic order when
                // timestamps are equal.
                dumpV3Trades.Sort((a, b) =>
                {
                    int c = a.Time.CompareTo(b.Time);
                    return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
                });
            }
            // When the snapshot hit its trade limit, the evaluator is reset, not fed a partial
            // window, and the record is censored as trade-limit.
            if (tooWide)
            {
                dumpV3.Reset();
                dumpV3Snapshot = new DumpIndicatorsV3.Snapshot { reason = "TRADE LIMIT" };
                dumpCensor = "trade-limit";
            }
            else
            {
                ExecutionBook book = simulator.GetExecutionBook(instrument);
                double bidDepth = 0; double askDepth = 0; double spread = 0;
                // The book is used only when it is at most 1.5 old. The code then reads the first
                // bid and ask level, so a usable book needs at least one level on each side.
                bool bookValid = book != null && book.Age <= 1.5f;
                if (bookValid)
                {
                    // Depth sums price times size within 1% of mid, and spread is in basis points.
                    // For example, bid 99.9 and ask 100.1 give mid 100, which counts bids from 99
                    // and asks up to 101, and a spread of 0.2 / 100 × 10000 = 20.
                    double mid = (book.Bids[0].Price + book.Asks[0].Price) * 0.5;
                    foreach (BookLevel level in book.Bids)
                        if (level.Price >= mid * 0.99) bidDepth += level.Price * level.Size;
                    foreach (BookLevel level in book.Asks)
                        if (level.Price <= mid * 1.01) askDepth += level.Price * level.Size;
                    spread = (book.Asks[0].Price - book.Bids[0].Price) / mid * 10000.0;
                }
                // The book is passed as the bid share of total depth in percent; for example, bid
                // depth 300 and ask depth 100 give 75, and no depth at all gives a neutral 50. The
                // scam metric flag is set only on a legacy chart whose cached metric has data for
                // this same symbol.
                dumpV3Snapshot = dumpV3.Evaluate(symbol, dumpV3Trades, now,
                    new DumpIndicatorsV3.Book(bookValid,
                        bidDepth + askDepth > 0 ? bidDepth / (bidDepth + askDepth) * 100.0 : 50.0,
                        spread),
                    cachedScamMetric.ScamProbabilityPercent,
                    simulator.IsLegacyBybitChart && cachedScamMetric.HasData
                        && cachedScamMetricSymbol == symbol);
                // History metadata is attached only when the evaluator reports that history is
                // available, labelled with its source as symbol or market fallback.
                if (dumpV3Snapshot.historyAvailable)
                {
                    dumpV3Snapshot.historySource = cachedScamMetric.IsFallback
                        ? "market-fallback" : "symbol";
                    dumpV3Snapshot.historySamples = cachedScamMetric.DumpCount;
                }
                if (!dumpV3Snapshot.valid && dumpV3Snapshot.reason == "WAITING FOR TRADES")
                    dumpCensor = "stale-trades";
            }
            // The snapshot is stamped with the instrument and session it was computed for, before
            // being published to the chart and used by UpdateDecisions.
            dumpV3Snapshot.Instrument = instrument;
            dumpV3Snapshot.ChartSessionId = simulator.GetChartSessionId(instrument);
            if (chart != null) chart.IndicatorDump = dumpV3Snapshot;
            UpdateDecisions(now, tooWide);
            // An invalid snapshot is reported to the training recorder with state WAIT and its
            // last flag set, with dumpQuality as the value.
            if (dumpV3Snapshot.Instrument.Equals(instrument)
                && dumpV3Snapshot.ChartSessionId == simulator.GetChartSessionId(instrument))
                TrainingRecorder.ObserveIndicator(instrument, MakeTrainingIndicator(instrument,
                    dumpV3Snapshot.ChartSessionId, now, dumpV3Snapshot.observedAt,
                    "DUMP V3", (float)dumpV3Snapshot.dumpQuality,
                    dumpV3Snapshot.valid ? dumpV3Snapshot.state : "WAIT",
                    "LIVE", !dumpV3Snapshot.valid));
            // A record is scheduled at most once per second and only while no record step is
            // pending. An incomplete trade window is censored as incomplete-trades unless another
            // censor reason is already set, and any reason is cleared once used.
            if (dumpDatasetTask == null && Time.unscaledTime >= nextDumpRecord)
            {
                nextDumpRecord = Time.unscaledTime + 1f;
                // Freeze digest inputs; the task runs after this frame.
                ScheduleDumpRecord(dumpV3Trades.ToArray(), now, dumpV3Snapshot, dumpCensor
                    ?? (dumpV3TradesComplete ? null : "incomplete-trades"));
                dumpCensor = null;
            }
            // Converts Stopwatch ticks to milliseconds, and logs evaluations of 5 ms or more at
            // most once per second per symbol.
            double elapsed = (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0
                / System.Diagnostics.Stopwatch.Frequency;
            if (elapsed >= 5.0) ChartTelemetry.LogThrottled("dump_v3_slow", symbol,
                "ms=" + elapsed.ToString("F2", CultureInfo.InvariantCulture), 1f);
        }

        /// <summary>
        /// Reads the cached metrics on the calling thread and copies the instrument and session
        /// into locals, so the background closure does not see later field changes. A null snapshot
        /// reuses the last recorded instrument and session. Callers start this only while
        /// dumpDatasetTask is null, and its rows are drained at the start of a later
        /// UpdateDumpIndicatorsV3.
        /// </summary>
        void ScheduleDumpRecord(DumpIndicatorsV3.Trade[] trades, long now,
            DumpIndicatorsV3.Snapshot snapshot, string censor)
        {
            double rebound = cachedReboundMetric.ScorePercent;
            double quality = cachedDumpQualityV2Metric.ScorePercent;
            if (snapshot != null)
            {
                dumpDatasetInstrument = snapshot.Instrument;
                dumpDatasetSession = snapshot.ChartSessionId;
            }
            InstrumentKey instrument = dumpDatasetInstrument;
            int session = dumpDatasetSession;
            dumpDatasetTask = System.Threading.Tasks.Task.Run(() =>
                dumpOutcomes.Step(instrument, session, trades, now, snapshot, rebound,
                    quality, censor));
        }
    }
}
