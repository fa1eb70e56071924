/*
 * Keeps the overlay's chart tabs and price-drop signal settings in step with trading and detector
 * activity during Unity's IMGUI pass. A running cursor over the trade history turns newly closed
 * trades into per-tab notices, or into a release of the held chart. Signal tabs carry timed blink
 * entries and auto-close deadlines keyed by normalized symbols, and detect hits become drop lines
 * on the matching chart. Tab captions, styles and glows read these dictionaries and the universe
 * maps at draw time, and drop expired blinks as they go. Coin allow and block lists are
 * comma-separated strings that are parsed, deduplicated, sorted and re-joined on every edit, and
 * rules, lists and tab pins are persisted after each change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Lynx.Trading;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Reads only the trade history entries added since the last call, with
        /// processedTradeHistoryCount as a cursor, so each closed trade yields at most one notice.
        /// Records with a contract scope are matched against every open tab; records without one
        /// are keyed by plain symbol.
        /// </summary>
        private void ApplyClosedTradeTabNotices()
        {
            if (trade == null || simulator == null)
            {
                return;
            }

            // If the history shrank, the cursor is pulled back to the new count so the loop below
            // cannot index past the end. Example: cursor 10 and history now 3 gives cursor 3, so
            // this call reads nothing.
            if (processedTradeHistoryCount > trade.TradeHistory.Count)
            {
                processedTradeHistoryCount = trade.TradeHistory.Count;
            }

            for (int i = processedTradeHistoryCount; i < trade.TradeHistory.Count; i++)
            {
                var record = trade.TradeHistory[i];
                // A scoped record can match several tabs, and each match is handled on its own;
                // the continue after the tab loop keeps scoped records out of the symbol-keyed
                // path below.
                if (!string.IsNullOrEmpty(record.ContractScope))
                {
                    for (int tabIndex = 0; tabIndex < simulator.SymbolCount; tabIndex++)
                    {
                        ChartTabContext tab = simulator.GetTabContext(tabIndex);
                        if (!ContractDealIdentity.Matches(record.ContractScope, tab))
                        {
                            continue;
                        }

                        // The selected tab is already on screen, so it gets no notice; a held
                        // chart may be released instead, if ShouldReleaseHoldAfterTrade accepts
                        // this record.
                        if (tabIndex == simulator.SelectedSymbolIndex)
                        {
                            if (holdChart && ShouldReleaseHoldAfterTrade(
                                    record,
                                    simulator.CurrentSymbol,
                                    trade.RealExecutionSelected))
                            {
                                SetHoldChart(false, "profitable_trade_closed");
                            }
                        }
                        else
                        {
                            // Keyed by the scope string, so a later close for the same scope
                            // replaces the earlier notice instead of stacking.
                            closedTradeTabNotices[record.ContractScope] =
                                new ClosedTradeTabNotice(record.Reason, record.PnlUsd);
                        }
                    }

                    continue;
                }

                // For unscoped records, the hold check runs before the symbol test, so the
                // record's symbol alone does not decide a release; ShouldReleaseHoldAfterTrade
                // gets the current symbol to judge that.
                if (holdChart && ShouldReleaseHoldAfterTrade(
                        record,
                        simulator.CurrentSymbol,
                        trade.RealTradingEnabled))
                {
                    SetHoldChart(false, "profitable_trade_closed");
                }

                // The symbol being viewed gets no notice; any other symbol gets one keyed by
                // symbol, and its latest close wins.
                if (record.Symbol == simulator.CurrentSymbol)
                {
                    continue;
                }

                closedTradeTabNotices[record.Symbol] = new ClosedTradeTabNotice(record.Reason, record.PnlUsd);
            }

            // Moves the cursor to the full count so the next call starts after these records.
            processedTradeHistoryCount = trade.TradeHistory.Count;
        }

        /// <summary>
        /// The reason is upper-cased, and only TP or SL are kept; null, empty or any other reason
        /// shows as CLS. Example: reason "tp" and PnL 12.5 give "TP: " followed by
        /// FormatSignedMoney's text for 12.5.
        /// </summary>
        private string BuildClosedTradeTabText(ClosedTradeTabNotice notice)
        {
            string reason = string.IsNullOrEmpty(notice.Reason) ? "CLS" : notice.Reason.ToUpperInvariant();
            if (reason != "TP" && reason != "SL")
            {
                reason = "CLS";
            }

            return reason + ": " + FormatSignedMoney(notice.PnlUsd);
        }

        /// <summary>
        /// The label sits above the input, which is offset by labelHeight plus 2 px. The edited
        /// text is returned, so the caller has to store it back on every frame or the edit is lost.
        /// </summary>
        private string DrawSignalTextField(float x, float y, float width, string title, string value, string tooltip)
        {
            GUI.Label(new Rect(x, y, width, labelHeight), new GUIContent(title, tooltip), muted);
            return DrawTextField(new Rect(x, y + labelHeight + 2f, width, controlHeight), value, 64);
        }

        /// <summary>
        /// Uses the same label and box geometry as DrawSignalTextField, but the value is drawn as a
        /// plain label inside a tinted box and nothing can be edited. GUI.color is reset to white
        /// at the end so later controls are not tinted.
        /// </summary>
        private void DrawSignalStaticField(float x, float y, float width, string title, string value, string tooltip)
        {
            GUI.Label(new Rect(x, y, width, labelHeight), new GUIContent(title, tooltip), muted);
            GUI.color = TerminalTheme.Rgb(28, 34, 38, 0.96f);
            GUI.Box(new Rect(x, y + labelHeight + 2f, width, controlHeight), GUIContent.none, panelStatic);
            GUI.color = TerminalTheme.Text;
            GUI.Label(new Rect(x + 8f, y + labelHeight + 8f, width - 16f, labelHeight), value, label);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Uses the same label layout as the text field with a height chosen by the caller;
        /// TextArea gets 512 and the textAreaField style, and its result must be assigned back by
        /// the caller.
        /// </summary>
        private string DrawSignalTextArea(float x, float y, float width, float height, string title, string value, string tooltip)
        {
            GUI.Label(new Rect(x, y, width, labelHeight), new GUIContent(title, tooltip), muted);
            return TerminalTextInput.TextArea(new Rect(x, y + labelHeight + 2f, width, height), value, 512, textAreaField);
        }

        /// <summary>
        /// Returns the new toggle state; the height is fixed at 24 px and only the width can vary,
        /// defaulting to 128.
        /// </summary>
        private bool DrawSignalToggle(float x, float y, string title, bool value, string tooltip, float width = 128f)
        {
            return GUI.Toggle(new Rect(x, y, width, 24f), value, new GUIContent(title, tooltip), label);
        }

        /// <summary>
        /// Draws a one-line status: green when SignalDashboardValid accepts the config, red
        /// otherwise. A valid config shows the global list mode (BlacklistKeepAll reads as
        /// blacklist, any other mode as whitelist), the config's own enabled flag and the detector
        /// switch.
        /// </summary>
        private void DrawSignalValidation(float x, float y, float width, SignalDetectConfig config)
        {
            bool valid = SignalDashboardValid(config);
            GUI.color = valid ? TerminalTheme.Green : TerminalTheme.Red;
            string listName = globalSignalListMode == SignalListMode.BlacklistKeepAll
                ? "GLOBAL BLACKLIST"
                : "GLOBAL WHITELIST";
            string text = valid
                ? "READY  " + listName + "  detect " + (config.Enabled ? "ENABLED" : "DISABLED") + "  detector " + (signalDetectorEnabled ? "ON" : "OFF")
                : "CHECK NUMERIC FIELDS";
            GUI.Label(new Rect(x, y, width, 22f), text, header);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Reads GUI.tooltip, which IMGUI fills from controls already drawn in this pass, so
        /// calling this last both sees the hovered control and paints the box on top.
        /// </summary>
        private void DrawTooltip(float width, float height)
        {
            string text = GUI.tooltip;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            Vector2 size = label.CalcSize(new GUIContent(text));
            // Width is the text width plus 22 px of padding, capped at 430; height is at least 34.
            // Example: text 200 by 16 px gives a 222 by 34 box.
            float w = Mathf.Min(430f, size.x + 22f);
            float h = Mathf.Max(34f, Mathf.Ceil(size.y) + 18f);
            Vector2 point = Event.current.mousePosition + new Vector2(16f, 18f);
            // The box is offset (16, 18) from the cursor and then pulled left or up so it ends 10
            // px inside the given area; Min only pulls back, so near the left or top edge it stays
            // at the cursor offset.
            point.x = Mathf.Min(point.x, width - w - 10f);
            point.y = Mathf.Min(point.y, height - h - 10f);
            GUI.color = TerminalTheme.Rgb(8, 11, 13, 0.96f);
            GUI.Box(new Rect(point.x, point.y, w, h), GUIContent.none, panelStatic);
            GUI.color = TerminalTheme.Text;
            GUI.Label(new Rect(point.x + 10f, point.y + 7f, w - 20f, h - 12f), text, muted);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Lookup is lazy: a found detector is kept, and while FindLegacySignalDetector returns
        /// null the search repeats on every call.
        /// </summary>
        private void EnsureSignalDetector()
        {
            if (signalDetector != null)
            {
                return;
            }

            signalDetector = FindLegacySignalDetector();
        }

        private void SyncSignalDetectorHotUniverseFilter()
        {
            if (signalDetector == null)
            {
                return;
            }

            // The push happens only when the universe revision or the hot-only toggle has changed
            // since the last push, which keeps this cheap when called every frame; the remembered
            // values are updated after the push.
            if (signalDetectorUniverseRevision == symbolUniverseRevision &&
                lastSignalHotUniverseOnly == signalHotUniverseOnly)
            {
                return;
            }

            signalDetector.ConfigureHotUniverseFilter(signalHotUniverseOnly, symbolUniverse);
            signalDetectorUniverseRevision = symbolUniverseRevision;
            lastSignalHotUniverseOnly = signalHotUniverseOnly;
        }

        /// <summary>
        /// Takes the hits the detectors appended since the last frame. The list keeps its newest
        /// 2000 (the trimmed count is remembered). Each new hit seeds the dump indicators, starts
        /// its virtual decision outcome and training capture, restores a minimized window when its
        /// detect asks to, and, unless the detect opens no charts or the chart is held, opens its
        /// chart with the capacity observer's prediction, drop line, blinking tab, auto close and
        /// sound.
        /// </summary>
        private void ApplyNewSignalHits()
        {
            const int MaxKeptHits = 2000;
            if (signalDetectHits.Count > MaxKeptHits)
            {
                int trimmed = signalDetectHits.Count - MaxKeptHits;
                signalDetectHits.RemoveRange(0, trimmed);
                observedSignalTrimCount += trimmed;
                processedSignalHitCount = Math.Max(0, processedSignalHitCount - trimmed);
            }
            if (processedSignalHitCount > signalDetectHits.Count) processedSignalHitCount = signalDetectHits.Count;
            while (processedSignalHitCount < signalDetectHits.Count)
            {
                SignalDetectHit hit = signalDetectHits[processedSignalHitCount++];
                QueueDumpSeed(hit);
                DecisionRuntime.Track(hit);
                TrainingRecorder.RecordDetection(hit.Instrument, hit.DetectName, DetectHitTimeMs(hit), hit.SampleSeconds, hit.SampleStartPrice, hit.SampleEndPrice);
                if (hit.RestoreOnSignal) SignalWindowActivation.RestoreIfMinimized(hit.Symbol);
                if (hit.NoCharts || simulator == null || holdChart) continue;
                string capacityId = FeedCapacityObserver.Detect(hit.Symbol, hit.DetectName, simulator.GetCapacityRetainedTradeCount(hit.Symbol));
                if (hit.Instrument.Venue.Equals(LegacyBybitMarket.Venue))
                {
                    if (!OpenSlotSymbol(hit.Symbol, true, "SIGNAL ")) continue;
                }
                else
                {
                    if (simulator.SymbolCount >= Mathf.Clamp(maxOpenCharts, 1, 24) && FindSymbolTab(PaperInstrumentIdentity.Key(hit.Instrument)) < 0) continue;
                    MarketRouter.Open(hit.Instrument);
                    EnsureFeedForCurrentSymbol(true);
                }
                FeedCapacityObserver.Opened(capacityId, hit.Symbol, simulator.GetChartSessionId(hit.Symbol));
                AddDetectLineForHit(hit);
                SetSignalTabBlink(hit.Symbol, hit.PriceDeltaPercent);
                ScheduleSignalTabAutoClose(hit.Symbol, hit.AutoCloseSeconds);
                PlayDetectChartOpenSound();
            }
        }

        /// <summary>
        /// Turns a detect hit into a drop line on the chart of the hit's instrument. Sample prices
        /// from the hit are used when positive; otherwise the start is back-computed from the last
        /// price and percent move, and the end falls back to the last price.
        /// </summary>
        private void AddDetectLineForHit(SignalDetectHit hit)
        {
            if (simulator == null || string.IsNullOrEmpty(hit.Symbol))
            {
                return;
            }

            float startPrice = hit.SampleStartPrice > 0f ? hit.SampleStartPrice : EstimateDetectStartPrice(hit);
            float endPrice = hit.SampleEndPrice > 0f ? hit.SampleEndPrice : hit.LastPrice;
            // A nonpositive price leaves no usable line, so nothing is added.
            if (startPrice <= 0f || endPrice <= 0f)
            {
                return;
            }

            int id = BuildDetectLineId(hit);
            // The sample window is at least 1 second; the line gets both the frame time and the
            // hit's own millisecond time from DetectHitTimeMs.
            simulator.AddDetectLineForInstrument(
                hit.Instrument,
                id,
                hit.DetectName,
                Mathf.Max(1f, hit.SampleSeconds),
                startPrice,
                endPrice,
                Time.time,
                DetectHitTimeMs(hit),
                hit.MeasureDropHeight);
        }

        /// <summary>
        /// The hit's time in Unix milliseconds; a time without a zone counts as local.
        /// </summary>
        private static long DetectHitTimeMs(SignalDetectHit hit)
        {
            return new DateTimeOffset(hit.Time.Kind == DateTimeKind.Utc ? hit.Time : hit.Time.ToUniversalTime()).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// One line id per fired detect: instrument, detect name and hit time together, so a
        /// repeated hit replaces its own line and other detects never collide with it.
        /// </summary>
        private static int BuildDetectLineId(SignalDetectHit hit)
        {
            unchecked
            {
                int id = StringComparer.Ordinal.GetHashCode(PaperInstrumentIdentity.Key(hit.Instrument) ?? string.Empty);
                id = id * 31 + StringComparer.Ordinal.GetHashCode(hit.DetectName ?? string.Empty);
                return id * 31 + DetectHitTimeMs(hit).GetHashCode();
            }
        }

        /// <summary>
        /// Reverses the percentage move: start = last / (1 + delta / 100). Example: last 95 and
        /// delta -5 give a multiplier of 0.95 and a start of 100. A multiplier of 0.001 or less (a
        /// move of -99.9% or more) returns the last price instead of dividing; a last price of zero
        /// or below returns 0, which the caller treats as unusable.
        /// </summary>
        private static float EstimateDetectStartPrice(SignalDetectHit hit)
        {
            if (hit.LastPrice <= 0f)
            {
                return 0f;
            }

            float multiplier = 1f + hit.PriceDeltaPercent / 100f;
            if (multiplier <= 0.001f)
            {
                return hit.LastPrice;
            }

            return hit.LastPrice / multiplier;
        }

        /// <summary>
        /// Does nothing when either the source or the clip is missing; otherwise it loads unloaded
        /// audio data first and plays through TerminalAudio with 0.42 and the tag OpenChart.
        /// </summary>
        private void PlayDetectChartOpenSound()
        {
            if (uiAudioSource != null && detectChartOpenClip != null)
            {
                PrepareClip(detectChartOpenClip);
                TerminalAudio.Play(uiAudioSource, detectChartOpenClip, 0.42f, "OpenChart", false);
            }
        }

        private void PlayStartupJingle()
        {
            // Runs once per overlay instance: the flag is set before any check, so a skipped
            // jingle is never retried.
            if (startupJinglePlayed)
            {
                return;
            }

            startupJinglePlayed = true;

            string[] commandArgs = Environment.GetCommandLineArgs();
            // The presence of the launcher argument is logged as already started, and the jingle
            // is skipped.
            if (Array.IndexOf(commandArgs, "--lynx-startup-audio-played") >= 0)
            {
                ChartTelemetry.Log("startup_jingle_launcher", string.Empty, "already_started=true");
                return;
            }

            if (uiAudioSource == null || startupJingleClip == null)
            {
                // Telemetry records only whether the clip is assigned, so a missing audio source
                // with a clip present logs clip=True.
                ChartTelemetry.Log("startup_jingle_skipped", string.Empty, "clip=" + (startupJingleClip != null).ToString(CultureInfo.InvariantCulture));
                return;
            }

            TerminalAudio.Play(uiAudioSource, startupJingleClip, 0.55f, "Startup", false);
            ChartTelemetry.Log("startup_jingle_played", string.Empty, "clip=LynxStartupJingle");
        }

        /// <summary>
        /// Starts loading audio data only for clips still in the Unloaded state; clips that are
        /// loading or loaded are left alone.
        /// </summary>
        private static void PrepareClip(AudioClip clip)
        {
            if (clip != null && clip.loadState == AudioDataLoadState.Unloaded)
            {
                clip.LoadAudioData();
            }
        }

        /// <summary>
        /// Starts or restarts a 180-second blink keyed by the normalized symbol; a repeat call
        /// replaces the drop percent and pushes the expiry out again.
        /// </summary>
        private void SetSignalTabBlink(string symbol, float dropPercent)
        {
            string normalized = NormalizeSymbol(symbol);
            signalTabBlinks[normalized] = new SignalTabBlink(dropPercent, Time.unscaledTime + 180f);
        }

        /// <summary>
        /// Fits the chart view to a trading setup. The renderer is found lazily, and when
        /// RestoreExistingTabView returns true that restored view stands unless force is set; the
        /// restore call still runs when force is set.
        /// </summary>
        private void ApplyOpenChartAutoFit(bool force = false)
        {
            if (chart == null)
            {
                chart = UnityEngine.Object.FindObjectOfType<TickChartRenderer>();
            }

            if (chart == null)
            {
                return;
            }
            if (chart.RestoreExistingTabView() && !force)
            {
                return;
            }

            // Priority: the first active trade's entry, take-profit and stop-loss prices; then the
            // trade component's default percents; with no trade component, fixed 0.25 and 0.15.
            if (trade != null)
            {
                IReadOnlyList<TradeStateSimulator.PaperTrade> active = trade.ActiveTrades;
                if (active != null && active.Count > 0)
                {
                    TradeStateSimulator.PaperTrade first = active[0];
                    chart.ApplyTradingSetupAutoFit(first.EntryPrice, first.TakeProfitPrice, first.StopLossPrice);
                    return;
                }

                chart.ApplyTradingSetupAutoFit(trade.defaultTakeProfitPercent, trade.defaultStopLossPercent);
                return;
            }

            chart.ApplyTradingSetupAutoFit(0.25f, 0.15f);
        }

        /// <summary>
        /// While a blink is live, the caption alternates between the symbol and the drop percent by
        /// blink phase. Example: a stored drop of 3.456 shows as "-3.46%", because the format
        /// string adds the minus sign itself.
        /// </summary>
        private string GetSignalTabText(string symbol, bool blinkPhase)
        {
            string normalized = NormalizeSymbol(symbol);
            if (!signalTabBlinks.TryGetValue(normalized, out SignalTabBlink blink))
            {
                return FormatTabSymbol(symbol);
            }

            // Expired blinks are removed here when read, so the dictionary prunes itself only for
            // tabs that get drawn.
            if (Time.unscaledTime > blink.ExpiresAt)
            {
                signalTabBlinks.Remove(normalized);
                return FormatTabSymbol(symbol);
            }

            if (!blinkPhase)
            {
                return blink.DropPercent.ToString("-0.##", CultureInfo.InvariantCulture) + "%";
            }

            return FormatTabSymbol(symbol);
        }

        /// <summary>
        /// The universe code comes from the instrument when one is given and from the symbol map
        /// otherwise; each branch falls back to tabCoin and then tabInactive when the specific
        /// style is null.
        /// </summary>
        private GUIStyle GetTabStyle(string symbol, bool active, InstrumentKey? instrument = null)
        {
            string universe = instrument.HasValue ? TabUniverseCode(instrument.Value) : GetUniverseCode(symbol);
            if (universe == "TU")
            {
                return tabTradeUniverse ?? tabCoin ?? tabInactive;
            }

            if (universe == "WU")
            {
                return tabWatchUniverse ?? tabCoin ?? tabInactive;
            }

            return tabCoin ?? tabInactive;
        }

        /// <summary>
        /// Builds a glow from four nested translucent rectangles, from the outermost (12 px out,
        /// alpha 0.10) to the innermost (1 px, 0.38), then a solid 3 px bottom bar and 2 px top and
        /// side edges at 0.72.
        /// </summary>
        private void DrawActiveTabGlow(Rect rect, string symbol, InstrumentKey instrument)
        {
            Color glow = GetUniverseGlowColor(symbol, instrument);
            DrawSolidRect(new Rect(rect.x - 12f, rect.y - 8f, rect.width + 24f, rect.height + 16f), new Color(glow.r, glow.g, glow.b, 0.10f));
            DrawSolidRect(new Rect(rect.x - 8f, rect.y - 6f, rect.width + 16f, rect.height + 12f), new Color(glow.r, glow.g, glow.b, 0.16f));
            DrawSolidRect(new Rect(rect.x - 4f, rect.y - 3f, rect.width + 8f, rect.height + 6f), new Color(glow.r, glow.g, glow.b, 0.28f));
            DrawSolidRect(new Rect(rect.x - 1f, rect.y - 1f, rect.width + 2f, rect.height + 2f), new Color(glow.r, glow.g, glow.b, 0.38f));
            DrawSolidRect(new Rect(rect.x, rect.yMax - 3f, rect.width, 3f), new Color(glow.r, glow.g, glow.b, 1.0f));
            DrawSolidRect(new Rect(rect.x, rect.y, rect.width, 2f), new Color(glow.r, glow.g, glow.b, 0.72f));
            DrawSolidRect(new Rect(rect.x, rect.y, 2f, rect.height), new Color(glow.r, glow.g, glow.b, 0.72f));
            DrawSolidRect(new Rect(rect.xMax - 2f, rect.y, 2f, rect.height), new Color(glow.r, glow.g, glow.b, 0.72f));
        }

        /// <summary>
        /// The colour follows TabUniverseCode alone: TU bright cyan, WU dark teal, anything else
        /// grey.
        /// </summary>
        private Color GetUniverseGlowColor(string symbol, InstrumentKey instrument)
        {
            string universe = TabUniverseCode(instrument);
            if (universe == "TU")
            {
                return TerminalTheme.Rgb(0, 232, 255, 1f);
            }

            if (universe == "WU")
            {
                return TerminalTheme.Rgb(0, 128, 136, 1f);
            }

            return TerminalTheme.Rgb(160, 174, 180, 1f);
        }

        /// <summary>
        /// For the first exchange code tested, the instrument key is looked up in bingxUniverseMap,
        /// falling back to DU when the map is null or has no entry. The second exchange code goes
        /// through the symbol-based map, and every other venue is DU.
        /// </summary>
        internal string TabUniverseCode(InstrumentKey instrument)
        {
            if (instrument.Venue.Exchange == "BINGX")
            {
                return bingxUniverseMap != null &&
                    bingxUniverseMap.TryGetValue(instrument, out string code)
                        ? code
                        : "DU";
            }
            return instrument.Venue.Exchange != "BYBIT"
                ? "DU"
                : GetUniverseCode(instrument.Symbol);
        }

        /// <summary>
        /// Null, blank and unknown symbols all map to DU; lookups use the trimmed upper-case form.
        /// </summary>
        private string GetUniverseCode(string symbol)
        {
            string normalized = NormalizeSymbol(symbol);
            if (string.IsNullOrEmpty(normalized) || !symbolUniverse.TryGetValue(normalized, out string code))
            {
                return "DU";
            }

            return code;
        }

        /// <summary>
        /// Drops a trailing USDT and any dashes before it, so "btc-usdt" becomes "BTC"; symbols
        /// without that suffix are only normalized.
        /// </summary>
        private static string FormatTabSymbol(string symbol)
        {
            string normalized = NormalizeSymbol(symbol);
            if (!normalized.EndsWith("USDT", StringComparison.Ordinal))
            {
                return normalized;
            }

            return normalized.Substring(0, normalized.Length - 4).TrimEnd('-');
        }

        /// <summary>
        /// Uses the same expiry rule as GetSignalTabText: live entries count as unread, and expired
        /// ones are removed on the spot. At exactly ExpiresAt the entry still counts, matching the
        /// strict greater-than test there.
        /// </summary>
        private bool HasUnreadSignalTab(string symbol)
        {
            string normalized = NormalizeSymbol(symbol);
            if (!signalTabBlinks.TryGetValue(normalized, out SignalTabBlink blink))
            {
                return false;
            }

            if (Time.unscaledTime <= blink.ExpiresAt)
            {
                return true;
            }

            signalTabBlinks.Remove(normalized);
            return false;
        }

        private void ClearSignalTabBlink(string symbol)
        {
            signalTabBlinks.Remove(NormalizeSymbol(symbol));
        }

        /// <summary>
        /// The phase flips every 1 / 1.6 = 0.625 s of unscaled time, so tabs keep blinking while
        /// the time scale is zero.
        /// </summary>
        private static bool IsTabBlinkPhase()
        {
            return Mathf.FloorToInt(Time.unscaledTime * 1.6f) % 2 == 0;
        }

        /// <summary>
        /// This is the key form for every symbol dictionary and set here; null becomes an empty
        /// string, so callers can test the result with IsNullOrEmpty.
        /// </summary>
        private static string NormalizeSymbol(string symbol)
        {
            return (symbol ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Filter-list form: slashes, dashes, underscores and spaces are removed, and USDT is added
        /// if missing. Example: "eth/usdt" becomes "ETHUSDT" and " sol " becomes "SOLUSDT"; empty
        /// input stays empty, so no bare USDT entry appears.
        /// </summary>
        private static string NormalizeFilterSymbol(string symbol)
        {
            string raw = NormalizeSymbol(symbol).Replace("/", string.Empty)
                .Replace("-", string.Empty)
                .Replace("_", string.Empty)
                .Replace(" ", string.Empty);

            if (!string.IsNullOrEmpty(raw) && !raw.EndsWith("USDT", StringComparison.Ordinal))
            {
                raw += "USDT";
            }

            return raw;
        }

        /// <summary>
        /// Splits on commas, normalizes each piece, drops empties and duplicates, and sorts
        /// ordinally. Example: "eth, BTC,eth-usdt," gives [BTCUSDT, ETHUSDT].
        /// </summary>
        private static List<string> ParseCoinList(string list)
        {
            var symbols = new List<string>(64);
            if (string.IsNullOrWhiteSpace(list))
            {
                return symbols;
            }

            string[] parts = list.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string symbol = NormalizeFilterSymbol(parts[i]);
                if (string.IsNullOrEmpty(symbol) || symbols.Contains(symbol))
                {
                    continue;
                }

                symbols.Add(symbol);
            }

            symbols.Sort(StringComparer.Ordinal);
            return symbols;
        }

        /// <summary>
        /// Inverse of ParseCoinList: joins with ", ", and null or empty gives an empty string, so
        /// parse then format always yields the canonical text.
        /// </summary>
        private static string FormatCoinList(List<string> symbols)
        {
            return symbols == null || symbols.Count == 0 ? string.Empty : string.Join(", ", symbols.ToArray());
        }

        /// <summary>
        /// Union of two comma lists in canonical form; the order of the inputs does not matter
        /// because the result is sorted again.
        /// </summary>
        private static string MergeCoinLists(string current, string added)
        {
            List<string> merged = ParseCoinList(current);
            List<string> addedSymbols = ParseCoinList(added);
            for (int i = 0; i < addedSymbols.Count; i++)
            {
                if (!merged.Contains(addedSymbols[i]))
                {
                    merged.Add(addedSymbols[i]);
                }
            }

            merged.Sort(StringComparer.Ordinal);
            return FormatCoinList(merged);
        }

        /// <summary>
        /// A coin lives in at most one global list: it is removed from both, added to the chosen
        /// one, both strings are rewritten in canonical form, and everything is saved. Moving a
        /// coin from the white list to the black list therefore takes a single call.
        /// </summary>
        private void AddCoinToList(string symbol, bool blackList)
        {
            string normalized = NormalizeFilterSymbol(symbol);
            if (string.IsNullOrEmpty(normalized))
            {
                return;
            }

            List<string> black = ParseCoinList(globalSignalBlackList);
            List<string> white = ParseCoinList(globalSignalWhiteList);
            black.Remove(normalized);
            white.Remove(normalized);

            if (blackList)
            {
                black.Add(normalized);
                black.Sort(StringComparer.Ordinal);
            }
            else
            {
                white.Add(normalized);
                white.Sort(StringComparer.Ordinal);
            }

            globalSignalBlackList = FormatCoinList(black);
            globalSignalWhiteList = FormatCoinList(white);
            SaveSignalDetectsToDisk();
        }

        /// <summary>
        /// Removes the coin from both lists and saves even when it was in neither, which also
        /// rewrites both lists in canonical form.
        /// </summary>
        private void RemoveCoinFromGlobalLists(string symbol)
        {
            string normalized = NormalizeFilterSymbol(symbol);
            if (string.IsNullOrEmpty(normalized))
            {
                return;
            }

            List<string> black = ParseCoinList(globalSignalBlackList);
            List<string> white = ParseCoinList(globalSignalWhiteList);
            black.Remove(normalized);
            white.Remove(normalized);
            globalSignalBlackList = FormatCoinList(black);
            globalSignalWhiteList = FormatCoinList(white);
            SaveSignalDetectsToDisk();
        }

        /// <summary>
        /// One-shot step that waits until both simulator and trade exist. Moving the cursor to the
        /// current history count means trades closed before startup never create tab notices.
        /// </summary>
        private void ApplyStartupSymbolSelection()
        {
            if (startupSymbolApplied || simulator == null || trade == null)
            {
                return;
            }

            startupSymbolApplied = true;
            processedTradeHistoryCount = trade.TradeHistory.Count;
            // Startup shows workspace stats; no chart is opened automatically.
            workspaceTab = 0;
            ChartTelemetry.Log("startup_workspace_stats", string.Empty, "automaticChartOpen=false");
        }

        private void TogglePinnedTab(string symbol)
        {
            string normalized = NormalizeSymbol(symbol);
            if (string.IsNullOrEmpty(normalized))
            {
                return;
            }

            // HashSet.Add returns false when the symbol is already present, so a second call
            // removes it; each toggle is persisted at once along with the chart limits.
            if (!pinnedTabs.Add(normalized))
            {
                pinnedTabs.Remove(normalized);
            }

            SaveTabState();
        }

        /// <summary>
        /// Sets or replaces the deadline; empty symbols, nonpositive durations and pinned tabs are
        /// ignored. Pinning later does not remove the entry, which is why ApplyAutoCloseTabs checks
        /// pins again.
        /// </summary>
        private void ScheduleSignalTabAutoClose(string symbol, float seconds)
        {
            string normalized = NormalizeSymbol(symbol);
            if (string.IsNullOrEmpty(normalized) || seconds <= 0f || pinnedTabs.Contains(normalized))
            {
                return;
            }

            autoCloseTabTimes[normalized] = Time.unscaledTime + seconds;
        }

        /// <summary>
        /// Sweeps the deadlines. Entries for the held current chart, entries not yet due, pinned
        /// tabs and symbols with open exposure are skipped and stay for a later pass. Due symbols
        /// are collected first because removing from autoCloseTabTimes inside the foreach would
        /// throw.
        /// </summary>
        private void ApplyAutoCloseTabs()
        {
            if (simulator == null || autoCloseTabTimes.Count == 0)
            {
                return;
            }

            List<string> expired = null;
            foreach (KeyValuePair<string, float> item in autoCloseTabTimes)
            {
                string symbol = item.Key;
                if (holdChart && symbol == simulator.CurrentSymbol)
                {
                    continue;
                }
                if (Time.unscaledTime < item.Value || pinnedTabs.Contains(symbol))
                {
                    continue;
                }

                if (trade != null && trade.HasOpenExposureForSymbol(symbol))
                {
                    continue;
                }

                if (expired == null)
                {
                    expired = new List<string>();
                }

                expired.Add(symbol);
            }

            if (expired == null)
            {
                return;
            }

            // Each due entry is removed even if its tab is gone or is the only one left, so the
            // last open tab is never auto-closed and is not tried again.
            for (int i = 0; i < expired.Count; i++)
            {
                string symbol = expired[i];
                autoCloseTabTimes.Remove(symbol);
                int index = FindSymbolTab(symbol);
                if (index >= 0 && simulator.SymbolCount > 1)
                {
                    CloseSymbolTab(index);
                }
            }
        }


        /// <summary>
        /// Linear scan; it matches only when the simulator stores symbols in the same trimmed
        /// upper-case form, and returns -1 with no simulator or no match.
        /// </summary>
        private int FindSymbolTab(string symbol)
        {
            string normalized = NormalizeSymbol(symbol);
            for (int index = 0; simulator != null && index < simulator.SymbolCount; index++)
            {
                if (simulator.GetSymbol(index) == normalized)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Decides whether a signal may open a chart for the symbol: an open tab or a count below
        /// the limit (maxOpenCharts clamped to 1..24) gives true. Policy 0 refuses at the limit;
        /// any other policy closes the lowest-index eligible tab and rechecks. Example: limit 7, 7
        /// open, policy 1: one tab closes, 6 &lt; 7, true.
        /// </summary>
        private bool EnsureSignalChartSlot(string symbol)
        {
            if (simulator == null)
            {
                return false;
            }

            if (FindSymbolTab(symbol) >= 0)
            {
                return true;
            }

            int limit = Mathf.Clamp(maxOpenCharts, 1, 24);
            if (simulator.SymbolCount < limit)
            {
                return true;
            }

            if (chartLimitPolicy == 0)
            {
                return false;
            }

            int closeableIndex = FindFifoCloseableTab();
            if (closeableIndex < 0)
            {
                return false;
            }

            string removed = simulator.GetSymbol(closeableIndex);
            CloseSymbolTab(closeableIndex);
            symbolSearchStatus = "FIFO CLOSED " + removed;
            return simulator.SymbolCount < limit;
        }

        /// <summary>
        /// Eligible tabs are not selected, not pinned and have no open exposure; with one tab or
        /// fewer there is never a candidate, so the only tab is never closed.
        /// </summary>
        private int FindFifoCloseableTab()
        {
            if (simulator == null || simulator.SymbolCount <= 1)
            {
                return -1;
            }

            for (int index = 0; index < simulator.SymbolCount; index++)
            {
                if (index == simulator.SelectedSymbolIndex)
                {
                    continue;
                }

                string symbol = simulator.GetSymbol(index);
                if (pinnedTabs.Contains(symbol))
                {
                    continue;
                }

                if (trade != null && trade.HasOpenExposureForSymbol(symbol))
                {
                    continue;
                }

                return index;
            }

            return -1;
        }

        /// <summary>
        /// The new rule starts from a default config named "Drop N", with N the count plus one, and
        /// becomes selected; nothing is written to disk here, and names can repeat after deletions.
        /// </summary>
        private void AddSignalDetect()
        {
            SignalDetectConfig config = new SignalDetectConfig();
            config.DetectName = "Drop " + (signalDetects.Count + 1).ToString(CultureInfo.InvariantCulture);
            signalDetects.Add(config);
            selectedSignalIndex = signalDetects.Count - 1;
        }

        /// <summary>
        /// Keeps the selection at the same position, clamped to the new range: deleting index 4 of
        /// 5 selects 3, and an empty list resets it to 0.
        /// </summary>
        private void DeleteSignalDetect(SignalDetectConfig config)
        {
            int index = signalDetects.IndexOf(config);
            if (index < 0)
            {
                return;
            }

            signalDetects.RemoveAt(index);
            selectedSignalIndex = signalDetects.Count > 0 ? Mathf.Clamp(index, 0, signalDetects.Count - 1) : 0;
            SaveSignalDetectsToDisk();
        }

        /// <summary>
        /// Counts only rules that are enabled, saved and not dirty, so rules with unsaved edits do
        /// not count as live.
        /// </summary>
        private int CountEnabledSignalDetects()
        {
            int count = 0;
            for (int i = 0; i < signalDetects.Count; i++)
            {
                if (signalDetects[i].Enabled && signalDetects[i].Saved && !signalDetects[i].Dirty)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Flipping the flag counts as a save: SaveSignalDetect stamps the edit time and clears
        /// dirty, which also accepts any pending edits on that rule, and then the whole set is
        /// persisted.
        /// </summary>
        private void ToggleSignalDetectEnabled(SignalDetectConfig config)
        {
            config.Enabled = !config.Enabled;
            SaveSignalDetect(config);
            SaveSignalDetectsToDisk();
        }

        /// <summary>
        /// Any edit moves the rule into the dirty, unsaved state, which keeps it out of
        /// CountEnabledSignalDetects until SaveSignalDetect runs.
        /// </summary>
        private static void MarkSignalDetectDirty(SignalDetectConfig config)
        {
            config.Dirty = true;
            config.Saved = false;
        }

        /// <summary>
        /// Stamps local time in a sortable format using the invariant culture and changes memory
        /// only; disk writes happen in SaveSignalDetectsToDisk.
        /// </summary>
        private static void SaveSignalDetect(SignalDetectConfig config)
        {
            config.LastEditDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            config.Dirty = false;
            config.Saved = true;
        }

        /// <summary>
        /// Serializes the detector switches, list settings and the whole rule list, dirty rules
        /// included, into one pretty-printed JSON. It writes that JSON first to the user data store
        /// and then to the file at GetSignalConfigPath, creating the directory first. Failures do
        /// not throw; the exception type is shown in symbolSearchStatus, and if the store write
        /// throws the file is not written.
        /// </summary>
        private void SaveSignalDetectsToDisk()
        {
            try
            {
                string path = GetSignalConfigPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                SignalDetectConfigStore store = new SignalDetectConfigStore();
                store.DetectorEnabled = signalDetectorEnabled;
                store.BingXEnabled = bingxSignalsEnabled;
                store.BingXHotUniverseOnly = bingxHotUniverseOnly;
                store.Detects = signalDetects;
                store.GlobalListMode = globalSignalListMode;
                store.GlobalBlackList = globalSignalBlackList;
                store.GlobalWhiteList = globalSignalWhiteList;
                store.HotUniverseOnly = signalHotUniverseOnly;
                store.RestoreOnSignal = restoreOnSignal;
                store.RestoreSettingVersion = 1;
                string json = JsonUtility.ToJson(store, true);
                UserDataStore.Instance.WriteSettingAtomic("signal_detects_json", json);
                AtomicUserFile.Write(path, json);
            }
            catch (Exception ex)
            {
                symbolSearchStatus = "SIGNALS SAVE ERROR " + ex.GetType().Name;
            }
        }


        /// <summary>
        /// Clamps the limits to the same ranges LoadTabState accepts and copies the pinned set;
        /// failures show in symbolSearchStatus instead of throwing.
        /// </summary>
        private void SaveTabState()
        {
            try
            {
                TabStateStore store = new TabStateStore();
                store.MaxOpenCharts = Mathf.Clamp(maxOpenCharts, 1, 24);
                store.ChartLimitPolicy = Mathf.Clamp(chartLimitPolicy, 0, 1);
                foreach (string symbol in pinnedTabs)
                {
                    store.PinnedSymbols.Add(symbol);
                }
                UserDataStore.Instance.SetSetting("tab_state_json", JsonUtility.ToJson(store));
            }
            catch (Exception ex)
            {
                symbolSearchStatus = "TAB STATE SAVE ERROR " + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Empty or missing JSON, or a store without a pinned list, leaves the current state
        /// untouched. Otherwise the pinned set is cleared and replaced, a limit of zero or below
        /// falls back to 7 before clamping to 1..24, and the limit's text mirror is kept in step.
        /// </summary>
        private void LoadTabState()
        {
            try
            {
                string json = UserDataStore.Instance.GetSetting("tab_state_json", string.Empty);
                if (string.IsNullOrEmpty(json))
                {
                    return;
                }

                TabStateStore store = JsonUtility.FromJson<TabStateStore>(json);
                if (store == null || store.PinnedSymbols == null)
                {
                    return;
                }

                pinnedTabs.Clear();
                maxOpenCharts = Mathf.Clamp(store.MaxOpenCharts <= 0 ? 7 : store.MaxOpenCharts, 1, 24);
                maxOpenChartsText = maxOpenCharts.ToString(CultureInfo.InvariantCulture);
                chartLimitPolicy = Mathf.Clamp(store.ChartLimitPolicy, 0, 1);
                for (int i = 0; i < store.PinnedSymbols.Count; i++)
                {
                    // Stored symbols are normalized again and blank ones dropped, so hand-edited
                    // settings still match the keys used elsewhere.
                    string symbol = NormalizeSymbol(store.PinnedSymbols[i]);
                    if (!string.IsNullOrEmpty(symbol))
                    {
                        pinnedTabs.Add(symbol);
                    }
                }
            }
            catch (Exception ex)
            {
                symbolSearchStatus = "TAB STATE LOAD ERROR " + ex.GetType().Name;
            }
        }
    }
}
