/*
 * Connects keyboard hotkeys and chart entry requests to order commands and reports each outcome as
 * a timed on-screen notice. Requests are routed one of three ways: the ProfitDays command path,
 * the contract execution path, or the BingxRoot account path. Each request first passes
 * input-focus, license and instrument checks. Once a frame, SyncBingXSignals keeps the signal
 * detector, the hot-symbol universe and the queue of signal-opened charts awaiting closure in
 * step. It calls SyncBingXUniverse, which may start the throttled async RefreshBingXUniverse.
 * Fields shared across frames carry the state: bingxUniversePending, nextBingXUniverse,
 * bingxSignalCloses and the notice text with its expiry. The rest draws IMGUI labels for book
 * motion bands and writes line pixels into a row-major Color32 buffer for the dynamics texture.
 */
using Lynx.Trading;
using Lynx.Trading.Persistence;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TickTerminalBench.BingX;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Parses a yyyy-MM-dd day as UTC into Unix milliseconds: the first millisecond of the day
        /// for a start bound, the last one for an end bound. For the first day of the Unix epoch,
        /// the start bound gives 0 and the end bound gives 86,400,000 − 1 = 86,399,999. Blank text
        /// returns true and leaves value untouched, so an empty field means no bound. The last
        /// representable day is refused as an end bound because AddDays(1) would step past
        /// DateTime.MaxValue and throw. Days before the epoch return false, but value has already
        /// been overwritten with the negative number.
        /// </summary>
        static bool HistoryDate(string text, bool end, ref long value)
        {
            if (string.IsNullOrWhiteSpace(text)) return true;
            System.DateTime date;
            if (!System.DateTime.TryParseExact(text, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal |
                System.Globalization.DateTimeStyles.AdjustToUniversal, out date)) return false;
            if (end && date.Year == 9999 && date.Month == 12 && date.Day == 31)
            {
                return false;
            }
            value = new System.DateTimeOffset(end ? date.AddDays(1) : date)
                .ToUnixTimeMilliseconds() - (end ? 1L : 0L);
            return value >= 0;
        }

        /// <summary>
        /// Pure mapping from a key and its modifier state to an action name, with null meaning no
        /// action. Shift, or Alt and Control together, always yields null. With Control held, only
        /// C maps (to "cancel"). With Alt held, letters and digits map to the entry, close and
        /// chase family. Unmodified function keys map to exit and maintenance actions. For example,
        /// Alt+X gives "close", plain X gives null and F1 also gives "close".
        /// </summary>
        internal static string TradingHotkeyAction(KeyCode key, bool alt, bool control, bool shift)
        {
            if (shift || (alt && control)) return null;
            if (control)
            {
                return key == KeyCode.C ? "cancel" : null;
            }
            if (alt)
            {
                if (key == KeyCode.D) return "entry";
                if (key == KeyCode.A) return "smart-entry";
                if (key == KeyCode.X) return "close";
                if (key == KeyCode.Z) return "limit";
                if (key == KeyCode.Alpha1) return "smart-chase";
                if (key == KeyCode.Alpha3) return "chase";
                return null;
            }
            switch (key)
            {
                case KeyCode.F1: return "close";
                case KeyCode.F3: return "limit";
                case KeyCode.F5: return "half";
                case KeyCode.F8: return "trailing";
                case KeyCode.F10: return "decay";
                default: return null;
            }
        }

        /// <summary>
        /// Returns false only when the chart is not a BingX account chart or emulation is on, so
        /// other handlers can process the keys. Every other path returns true and consumes input
        /// even when nothing fires. The first frame after the selected tab changes only records the
        /// new tab id, so a key still down from switching tabs cannot trade on the newly focused
        /// chart.
        /// </summary>
        bool HandleBingXHotkeys()
        {
            if (!IsBingXAccountChart || (trade?.EmulationEnabled ?? false))
            {
                bingxHotkeyTabId = 0;
                return false;
            }
            ChartTabContext tab = simulator.GetTabContext(simulator.SelectedSymbolIndex);
            if (tab == null) return true;
            bool focusChanged = bingxHotkeyTabId != tab.Id;
            bingxHotkeyTabId = tab.Id;
            if (focusChanged || TerminalTextInput.Editing || UiModalBlocksInput ||
                FeedQualityPointerBlocked || !Application.isFocused ||
                TrainingSession.Enabled) return true;
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // Only keys in this array are polled. A key pressed this frame still needs a non-null
            // action from TradingHotkeyAction, and the break sends at most one command per frame.
            foreach (KeyCode key in new[] { KeyCode.X, KeyCode.Z, KeyCode.C,
                KeyCode.F1, KeyCode.F3, KeyCode.F5, KeyCode.F8, KeyCode.F10 })
            {
                if (!Input.GetKeyDown(key)) continue;
                string action = TradingHotkeyAction(key, alt, control, shift);
                if (action == null) continue;
                RunBingXHotkey(tab, action);
                break;
            }
            return true;
        }

        /// <summary>
        /// True from the moment RequestChartEntry passes its checks on the BingxRoot path; a second
        /// request is refused while it stays set.
        /// </summary>
        internal bool ChartEntryPending => chartEntryInFlight;

        /// <summary>
        /// A missing licenseClient does not block. A license that forbids new commands does, as do
        /// text editing, modal UI, the feed-quality pointer block and an unfocused application
        /// window.
        /// </summary>
        internal bool ChartTradingInputBlocked =>
            (licenseClient != null && !licenseClient.NewTradingCommandsAllowed) ||
            TerminalTextInput.Editing || UiModalBlocksInput ||
            FeedQualityPointerBlocked || !Application.isFocused;

        /// <summary>
        /// Chooses one execution route in strict order and shows a notice for the first check that
        /// fails. ProfitDays mode maps the request to a command string, and a chase request there
        /// always becomes "UNSUPPORTED". Contract execution then takes precedence over everything
        /// below. Only the BingxRoot path checks the in-flight flag, the active symbol, real
        /// execution and the instrument venue.
        /// </summary>
        public void RequestChartEntry(decimal? limitPrice, bool smartStop, bool chase = false,
            A02LatencyTelemetry latency = null)
        {
            if (licenseClient?.ProfitDaysSelected ?? false)
            {
                RequestProfitDaysTrade(chase ? "UNSUPPORTED"
                    : limitPrice.HasValue ? "OPEN_LIMIT" : "OPEN", limitPrice, smartStop);
                return;
            }
            if (TerminalExchangeSessions.ContractExecutionEnabled)
            {
                PlaceContractEntry(chase, limitPrice, smartStop, null);
                return;
            }
            if (chartEntryInFlight)
            {
                ShowBingXHotkeyNotice("Wait for the current entry check to finish.");
                return;
            }
            if ((simulator?.HasActiveSymbol != true) || trade == null)
            {
                ShowBingXHotkeyNotice("Select an instrument chart first.");
                return;
            }
            ChartTabContext tab = simulator.GetTabContext(simulator.SelectedSymbolIndex);
            if (!trade.RealExecutionSelected)
            {
                ShowBingXHotkeyNotice("Use the internal executor in Emulation Mode.");
                return;
            }
            if (tab.Instrument.Venue.Exchange != "BINGX")
            {
                ShowBingXHotkeyNotice("No real adapter for this instrument route.");
                return;
            }
            // Setting the flag before HandleSubmitPressed starts means a repeated key press during
            // the check lands on the "wait" notice above rather than sending a duplicate entry.
            chartEntryInFlight = true;
            HandleSubmitPressed(tab, chase, limitPrice, smartStop, latency);
        }

        /// <summary>
        /// Observes an entry task from an async void method, so every exception is caught here;
        /// none can escape to Unity's synchronization context. Accepted results stay silent. Any
        /// other outcome is shown with its message.
        /// </summary>
        async void ObserveChartEntryCompletion(Task<TradingCommandResult> completion,
            string symbol)
        {
            try
            {
                TradingCommandResult result = await completion;
                if (result.Outcome != TradingCommandOutcome.Confirmed)
                {
                    ShowBingXHotkeyNotice("BingX " + symbol + ": " +
                        result.Outcome + " · " + result.Message);
                }
            }
            catch (System.Exception)
            {
                // A thrown task leaves the order's fate unknown, so the notice advises checking
                // the account instead of resubmitting.
                ShowBingXHotkeyNotice("BingX " + symbol +
                    ": review the original order outcome; do not resend.");
            }
        }

        /// <summary>
        /// Runs one hotkey action end to end. In ProfitDays mode it only maps the action to a
        /// command string. Otherwise it prepares the tab's account binding, branches by action
        /// (cancel, dynamic exit, chase, generic hotkey) and reports the result as a notice. The
        /// method is async void, so each await is wrapped and failures become notices instead of
        /// escaping.
        /// </summary>
        async void RunBingXHotkey(ChartTabContext tab, string action)
        {
            if (licenseClient?.ProfitDaysSelected ?? false)
            {
                string command = action == "close" ? "CLOSE"
                    : action == "limit" ? "CLOSE_LIMIT"
                    : action == "cancel" ? "CANCEL"
                    : action == "entry" || action == "smart-entry" ? "OPEN"
                    : "UNSUPPORTED";
                RequestProfitDaysTrade(command, null, action == "smart-entry");
                return;
            }
            // Close and limit-exit actions get an OrderCommandTrace named after the client-side
            // command. The finally block disposes it whichever way the method exits.
            OrderCommandTrace exitTrace = (action == "limit" || action == "close")
                ? new OrderCommandTrace(
                    action == "close" ? "close_market_client" : "exit_limit_client",
                    tab.Instrument.Symbol)
                : null;
            try
            {
                if (action == "unsupported")
                {
                    ShowBingXHotkeyNotice("BingX: Chase is not connected.");
                    return;
                }
                if (trade == null || BingxRoot == null) return;
                if (action == "cancel")
                {
                    ShowBingXHotkeyNotice("BingX: cancelling limits...");
                    try
                    {
                        // The cancel preview is cleared only after the cancel call returns. A
                        // thrown call keeps the preview and reports either the validation message
                        // or the generic advice not to resend.
                        TradingCommandResult canceled = await BingxRoot.CancelAccountFromHotkeyAsync(tab);
                        tabAccountCancelPreview = null;
                        ShowBingXHotkeyNotice("BingX " + canceled.Outcome + " · " + canceled.Message);
                    }
                    catch (System.InvalidOperationException error)
                    {
                        ShowBingXHotkeyNotice(error.Message);
                    }
                    catch (System.Exception)
                    {
                        ShowBingXHotkeyNotice("BingX: review cancellation on the original account; do not resend.");
                    }
                    return;
                }
                try
                {
                    if (action == "entry" || action == "smart-entry" ||
                        action == "limit" || action == "close")
                    {
                        // Entries and close orders do not need a funds refresh.
                        // Bind cached cells only.
                        BingxRoot.BindCachedMarketTab(tab);
                    }
                    else
                    {
                        // Maintenance actions resolve the tab account.
                        await BingxRoot.ResolveTabAccountAsync(tab);
                    }
                }
                catch (System.InvalidOperationException error)
                {
                    ShowBingXHotkeyNotice(error.Message);
                    return;
                }
                // Trailing and decay exits need a tab account that reads as fresh and holds at
                // least one position. PositionTargetSelection then picks the position for the
                // tab's selected side under the current hedge mode, and the boolean tells
                // EnableBingXDynamicExit which mode to use.
                if (action == "trailing" || action == "decay")
                {
                    if (!BingxRoot.TryReadTabAccount(
                            tab, out TabAccountView account, out bool fresh) || !fresh ||
                        account.Positions.Count == 0)
                    {
                        ShowBingXHotkeyNotice("Select one fresh original BingX position.");
                        return;
                    }
                    try
                    {
                        EnableBingXDynamicExit(tab,
                            PositionTargetSelection.Select(account.Positions,
                                tab.SelectedPositionSide, BingxRoot.BingXHedgeMode),
                            action == "trailing", false);
                    }
                    catch (System.InvalidOperationException error)
                    {
                        ShowBingXHotkeyNotice(error.Message);
                    }
                    return;
                }
                ShowBingXHotkeyNotice("BingX " + tab.Instrument.Symbol +
                                      ": checking " + action + "...");
                try
                {
                    SmartStopLossPlan smartStop = null;
                    // The captured smart stop is only for the smart variants. The second argument
                    // is false only for a short side in hedge mode and true in every other case,
                    // including one-way mode.
                    if (action == "smart-entry" || action == "smart-chase")
                    {
                        smartStop = CaptureTabSmartStop(tab,
                            !(BingxRoot.BingXHedgeMode &&
                              tab.SelectedPositionSide == PositionSide.Short));
                    }
                    // Chase actions first build a preview and then submit it; the result line uses
                    // BingxRoot.BingXChaseNotice rather than the command message. The chase uses
                    // limitStopLossPercent, while other entries below pass defaultStopLossPercent.
                    if (action == "chase" || action == "smart-chase")
                    {
                        BingXEntryPreview preview = await BingxRoot.PrepareTabChaseAsync(
                            tab, (decimal)trade.defaultOrderMarginUsd,
                            trade.defaultLeverage, (decimal)trade.limitStopLossPercent,
                            (decimal)trade.defaultTakeProfitPercent, trade.chaseSettings,
                            smartStop, BingXEntryPreset);
                        TradingCommandResult result = await BingxRoot.SubmitTabEntryAsync(
                            tab, preview, null);
                        ShowBingXHotkeyNotice(result.Outcome + " · " +
                                              BingxRoot.BingXChaseNotice);
                        return;
                    }
                    TradingCommandResult completion =
                        await BingxRoot.ExecuteTabHotkeyAsync(
                            tab, action,
                            (decimal)trade.defaultOrderMarginUsd,
                            trade.defaultLeverage,
                            (decimal)trade.defaultStopLossPercent,
                            (decimal)trade.defaultTakeProfitPercent,
                            smartStop, BingXEntryPreset);
                    if (action == "cancel")
                    {
                        tabAccountCancelPreview = null;
                    }
                    ShowBingXHotkeyNotice("BingX " + completion.Intent.Instrument.Symbol + ": " +
                        completion.Outcome + " · " + completion.Message);
                }
                catch (System.Exception error)
                {
                    // Validation and argument exceptions show their own message. Any other
                    // exception may have happened after the request was sent, so a generic review
                    // instruction is shown instead.
                    ShowBingXHotkeyNotice("BingX " + tab.Instrument.Symbol + ": " +
                        (error is System.InvalidOperationException ||
                         error is System.ArgumentException
                            ? error.Message : "Command stopped; review original account."));
                }
            }
            finally
            {
                exitTrace?.Dispose();
            }
        }

        /// <summary>
        /// Replaces any current notice. It stays visible for 30 seconds of unscaled time, so
        /// pausing or slowing Time.timeScale does not stretch it.
        /// </summary>
        void ShowBingXHotkeyNotice(string message)
        {
            bingxHotkeyNotice = message;
            bingxHotkeyNoticeUntil = Time.unscaledTime + 30f;
        }

        /// <summary>
        /// Draws two independent layers. The first is a banner along the top edge of the chart,
        /// shown outside ProfitDays mode. It carries either the latest entry state for the current
        /// symbol, in the buy colour, or a readiness warning in amber, and the entry state wins
        /// when both exist. The second is the bottom notice box, shown while bingxHotkeyNotice is
        /// unexpired.
        /// </summary>
        void DrawBingXHotkeyNotice()
        {
            var root = BingxRoot;
            if (licenseClient?.ProfitDaysSelected != true && chart != null && Camera.main != null &&
                simulator?.HasActiveSymbol == true)
            {
                bool bingx = simulator.CurrentInstrument.Venue.Exchange == "BINGX";
                // The stored entry state appears only for the symbol it was recorded for and only
                // while the notice window is still open, so it disappears together with the
                // notice.
                string currentEntryState = bingx &&
                    marketEntrySymbol == simulator.CurrentInstrument.Symbol &&
                    Time.unscaledTime <= bingxHotkeyNoticeUntil
                        ? marketEntryState : null;
                string bingxReadinessWarning = bingx && root != null &&
                    root.BingXMarketWarningInstrument.Equals(simulator.CurrentInstrument)
                    ? root.BingXMarketReadinessWarning : null;
                // On legacy charts without contract execution, the banner is fed from bybitPrivate
                // instead. Its last market feedback counts only if it matches the current symbol
                // and wallet generation and is at most 30 seconds old. The matching order by link
                // id then supplies the state.
                if (!bingx && simulator.IsLegacyBybitChart &&
                    !TerminalExchangeSessions.ContractExecutionEnabled &&
                    trade?.RealTradingEnabled == true && bybitPrivate != null)
                {
                    if (bybitPrivate.LastMarketFeedbackSymbol ==
                            simulator.CurrentInstrument.Symbol &&
                        bybitPrivate.LastMarketFeedbackGeneration ==
                            bybitPrivate.Wallet.Generation &&
                        UnityEngine.Time.realtimeSinceStartupAsDouble -
                            bybitPrivate.LastMarketFeedbackAt <= 30d &&
                        bybitPrivate.orderState != null)
                    {
                        foreach (var order in bybitPrivate.orderState.Orders)
                        {
                            if (order.OrderLinkId != bybitPrivate.LastMarketFeedbackId ||
                                order.Symbol != simulator.CurrentInstrument.Symbol) continue;
                            currentEntryState = MarketEntryFeedback.Bybit(order);
                            break;
                        }
                    }
                    // A failed entry-preparation check replaces any readiness warning with the
                    // adapter's reason, but an order state found above still takes priority in the
                    // banner.
                    if (!bybitPrivate.IsEntryPrepared(
                            simulator.CurrentInstrument.Symbol,
                            trade.defaultLeverage, out string bybitWarning))
                    {
                        bingxReadinessWarning =
                            bybitWarning + ". Bybit may reject entry; check exchange settings.";
                    }
                }
                string warning = currentEntryState ?? bingxReadinessWarning;
                if (!string.IsNullOrEmpty(warning))
                {
                    float scale = 1f;
                    Vector2 a = WorldToGui(new Vector3(chart.chartRect.xMin, chart.chartRect.yMax, 0), scale);
                    Vector2 b = WorldToGui(new Vector3(chart.chartRect.xMax, chart.chartRect.yMax, 0), scale);
                    GUIStyle style = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleLeft, fontSize = 12 };
                    style.normal.textColor = currentEntryState != null ? TerminalTheme.BuyTick : TerminalTheme.Amber;
                    // The banner spans the chart's top edge minus 8 px of margin on each side, but
                    // is never narrower than 180 GUI px.
                    GUI.Box(new Rect(a.x + 8, a.y + 8, Mathf.Max(180, b.x - a.x - 16), 24), warning, style);
                }
            }
            if (string.IsNullOrEmpty(bingxHotkeyNotice) || Time.unscaledTime > bingxHotkeyNoticeUntil) return;
            GUI.Box(BingXHotkeyNoticeRect(Screen.width, Screen.height, GetGuiScale()),
                bingxHotkeyNotice, new GUIStyle(GUI.skin.box) { wordWrap = true });
        }

        /// <summary>
        /// Places the notice near the bottom-left of the screen in GUI units after dividing by the
        /// GUI scale. For a 1920×1080 screen at scale 1.5 the GUI area is 1280×720, giving x 16, y
        /// 640, width min(1248, 900) = 900 and height 64. On tiny screens the width clamps to 0 and
        /// the height to the available height, so the rectangle never has negative size.
        /// </summary>
        internal static Rect BingXHotkeyNoticeRect(float width, float height, float scale)
        {
            float guiWidth = width / scale;
            float guiHeight = height / scale;
            return new Rect(Mathf.Min(16, guiWidth),
                Mathf.Max(0, guiHeight - 80),
                Mathf.Max(0, Mathf.Min(guiWidth - 32, 900)),
                Mathf.Min(64, guiHeight));
        }

        /// <summary>
        /// Returns the first SignalDetector in the scene that is not on the BingX source, or null
        /// when every detector is on it. If several qualify, the choice depends on the order
        /// FindObjectsOfType returns.
        /// </summary>
        static SignalDetector FindLegacySignalDetector()
        {
            foreach (var detector in UnityEngine.Object.FindObjectsOfType<SignalDetector>())
            {
                if (!detector.BingXSource) return detector;
            }
            return null;
        }

        void SyncBingXSignals()
        {
            // When a capacity request is pending but any gate it relied on has been turned off,
            // bingxOpenRevision is advanced.
            if (bingxCapacityPending && (!bingxSignalsEnabled || !signalDetectorEnabled ||
                !FeedCapacityGuard.Enabled || TrainingSession.Enabled))
            {
                bingxOpenRevision++;
            }
            // During training, or without a simulator, the universe is still synced but the
            // detector is configured as disabled, and no signal chart is closed.
            if (TrainingSession.Enabled || simulator == null)
            {
                SyncBingXUniverse();
                bingxSignalDetector?.Configure(signalDetects, signalDetectHits, false);
                return;
            }
            // The detector is created once, on first need, and reused afterwards. Its Admission
            // delegate sends every hit through FeedCapacityGuard against the session live limit.
            if (bingxSignalsEnabled && bingxSignalDetector == null)
            {
                bingxSignalDetector = gameObject.AddComponent<SignalDetector>();
                bingxSignalDetector.UseBingXSource();
                bingxSignalDetector.Admission = hit =>
                    FeedCapacityGuard.Admit(hit, BingXPublicFeed.Venue, TerminalState.SessionLiveLimit);
                bingxSignalDetector.ConfigureAlertSamples(new[] { soundSettings.Detect });
            }
            SyncBingXUniverse();
            bingxSignalDetector?.Configure(signalDetects, signalDetectHits,
                bingxSignalsEnabled && signalDetectorEnabled,
                globalSignalListMode, globalSignalBlackList, globalSignalWhiteList);
            // Iterates over a copy because entries are removed from bingxSignalCloses inside the
            // loop, which would invalidate an enumerator over the dictionary itself. Each entry
            // maps a tab id to the instrument and the unscaled time after which the chart may
            // close.
            foreach (var pending in new List<KeyValuePair<long, (InstrumentKey Item1, double Item2)>>(bingxSignalCloses))
            {
                int index = simulator.FindInstrumentTab(pending.Value.Item1);
                ChartTabContext tab = simulator.GetTabContext(index);
                // A missing tab, or one whose id differs from the queued id, means the chart was
                // closed or its slot reused, so the stale entry is dropped without removing
                // anything.
                if (tab == null || tab.Id != pending.Key)
                {
                    bingxSignalCloses.Remove(pending.Key);
                    continue;
                }
                // Closure is postponed, not cancelled, while the tab is trading, before its
                // deadline, while it is the selected chart or while holdChart is set.
                if (tab.Trading.HasValue || Time.unscaledTimeAsDouble < pending.Value.Item2 ||
                    index == simulator.SelectedSymbolIndex || holdChart)
                {
                    continue;
                }
                if (BingxRoot?.BingXContext.HasValue == true)
                {
                    // The latest authenticated snapshot, not a speculative late
                    // fill, decides whether removing the view would uncover a trade.
                    if (!BingxRoot.BingXContext.Value.Accepts(pending.Value.Item1) ||
                        BingxRoot.BingXCommandInFlight)
                    {
                        continue;
                    }
                    // A snapshot older than 20 seconds, or one not reported fresh, postpones
                    // closure. An unreadable account never counts as empty.
                    if (!BingxRoot.Accounts.TryRead(BingxRoot.BingXContext.Value,
                            maxAgeSeconds: 20, out TradingAccountSnapshot snapshot, out bool fresh) || !fresh)
                    {
                        continue;
                    }
                    TabAccountView view = new TabAccountView(snapshot.Context,
                        pending.Value.Item1, snapshot, true, true);
                    if (view.Positions.Count > 0 || view.Orders.Count > 0) continue;
                }
                // Without a BingX context the chart is removed as soon as the timing checks pass.
                // With a context, the snapshot must show no positions and no orders for the
                // instrument.
                simulator.RemoveSymbol(index);
                bingxSignalCloses.Remove(pending.Key);
            }
        }

        /// <summary>
        /// Asks CacheStreamHistorySource for hot slot candidates at the current UTC time. When no
        /// exclusion set is passed, every instrument already open in a tab is excluded, so open
        /// charts are never offered again.
        /// </summary>
        List<InstrumentKey> BingXSlotCandidates(ISet<InstrumentKey> excluded = null)
        {
            if (excluded == null)
            {
                excluded = new HashSet<InstrumentKey>();
                if (simulator != null)
                {
                    for (int index = 0; index < simulator.SymbolCount; index++)
                    {
                        excluded.Add(simulator.GetTabContext(index).Instrument);
                    }
                }
            }
            return CacheStreamHistorySource.HotSlotCandidates(bingxUniverse, bingxSlotActivity,
                BingXPublicFeed.Venue, excluded,
                System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        /// <summary>
        /// Caches the candidate list once per frame, so ranking several slots in one GUI pass does
        /// not rebuild it. A negative or too-large rank returns an empty string.
        /// </summary>
        string PickBingXSlotCandidateByRank(int rank)
        {
            if (bingxSlotPreviewFrame != Time.frameCount)
            {
                bingxSlotPreview = BingXSlotCandidates();
                bingxSlotPreviewFrame = Time.frameCount;
            }
            if (rank < 0 || rank >= bingxSlotPreview.Count) return string.Empty;
            return bingxSlotPreview[rank].Symbol;
        }

        void SyncBingXUniverse()
        {
            // The universe is fetched only if symbol search or hot-only signal filtering needs it.
            // bingxUniversePending and the 15-second nextBingXUniverse stamp keep at most one
            // request in flight and limit how often one starts.
            bool needed = searchBingX || (bingxSignalsEnabled && bingxHotUniverseOnly);
            if (needed && !bingxUniversePending && Time.unscaledTime >= nextBingXUniverse)
            {
                RefreshBingXUniverse();
            }
            long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A universe that is not fresh at this moment is passed on as null, so the detector
            // never filters on an outdated map.
            Dictionary<InstrumentKey, string> eligible = bingxUniverse?.IsFresh(now) == true
                ? bingxUniverseMap : null;
            bingxSignalDetector?.ConfigureInstrumentUniverse(bingxHotUniverseOnly, eligible);
            if (!bingxHotUniverseOnly)
            {
                bingxUniverseStatus = "Hot Universe OFF";
                return;
            }
            // Counts only map entries tagged "TU" or "WU"; entries with other tags are present in
            // the map but left out of the shown count.
            int hotCount = 0;
            if (eligible != null)
            {
                foreach (var item in eligible)
                {
                    if (item.Value == "TU" || item.Value == "WU") hotCount++;
                }
            }
            // A recorded fetch error takes priority in the status over the stale state and the
            // count.
            bingxUniverseStatus = bingxUniverseError ??
                (eligible == null ? "Hot Universe waiting / stale"
                 : "Hot Universe: " + hotCount + " eligible");
        }

        /// <summary>
        /// Sets the pending flag and the next-allowed time before the first await, so
        /// SyncBingXUniverse cannot start a second fetch while this one runs.
        /// destroyCancellationToken cancels both reads if the component is destroyed.
        /// </summary>
        async Task RefreshBingXUniverse()
        {
            bingxUniversePending = true;
            nextBingXUniverse = Time.unscaledTime + 15f;
            try
            {
                CacheStreamHistorySource.SignalUniverse universe =
                    await MarketRouter.BingX.ReadSignalUniverseAsync(destroyCancellationToken);
                // Unity overloads the null comparison on destroyed objects, so this check stops a
                // finished read from writing into a destroyed or disabled overlay. The map is read
                // before the universe is stored.
                if (this != null && isActiveAndEnabled)
                {
                    bingxUniverseMap = universe.Read(
                        System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    bingxUniverse = universe;
                    bingxUniverseError = null;
                }
                try
                {
                    bingxSlotActivity = await MarketRouter.BingX.ReadSlotActivityAsync(destroyCancellationToken);
                }
                catch (System.Exception)
                {
                    // The universe still filters without activity data.
                    bingxSlotActivity = null;
                }
            }
            catch (CacheStreamHistorySource.SymbolServiceException error)
            {
                // A stale set is never substituted.
                bingxUniverse = null;
                // A 404 status gets its own message; every other service status gets the generic
                // unavailable text.
                bingxUniverseError = (int)error.Status == 404
                    ? "Hot Universe: server update required" : "Hot Universe unavailable";
            }
            catch (System.Exception)
            {
                // Any failure clears the universe, so the next sync treats the eligible set as
                // missing.
                bingxUniverse = null;
                bingxUniverseError = "Hot Universe unavailable";
            }
            finally
            {
                bingxUniversePending = false;
            }
        }

        /// <summary>
        /// Labels the order-book motion panel: a header with an explanatory tooltip, then a waiting
        /// line until the motion data is ready. After that come six band rows. Rows 0–2 are
        /// prefixed B and rows 3–5 A, each with a name from MotionBandLabels indexed by row modulo
        /// 3 and with its value in compact form.
        /// </summary>
        void DrawMotionBookLabels(float scale)
        {
            if (depth == null || !depth.showMotionBook || chart == null || Camera.main == null) return;
            BookDepthMotion motion = depth.motion;
            Vector2 anchor = WorldToGui(new Vector3(depth.LiquidityLeftX, chart.PriceRect.yMax, 0), scale);
            GUI.Label(new Rect(anchor.x, anchor.y + 3, 180, 18),
                new GUIContent("BOOK · USDT", "Observed book depth. Bright: added volume. " +
                    "Outline: removed volume over ~1.2 s. Moving price can move " +
                    "orders between bands; changes do not identify cancellations."), muted);
            if (!motion.Ready)
            {
                GUI.Label(new Rect(anchor.x, anchor.y + 24, 180, 20), "Waiting for live book", muted);
                return;
            }
            for (int row = 0; row < 6; row++)
            {
                Rect world = depth.MotionRow(row);
                Vector2 top = WorldToGui(new Vector3(world.x, world.yMax, 0), scale);
                Vector2 bottom = WorldToGui(new Vector3(world.xMax, world.y, 0), scale);
                float width = Mathf.Max(30, bottom.x - top.x);
                // Rows shorter than 34 GUI px are skipped because the name and value labels, each
                // 18 px high, would overlap. Each label is at least 30 px wide.
                if (bottom.y - top.y < 34) continue;
                // A row marked incomplete gets a trailing asterisk and a tooltip saying only
                // received levels were counted.
                GUI.Label(new Rect(top.x + 3, ((top.y + bottom.y) * 0.5f) - 18, width - 6, 18),
                    new GUIContent((row < 3 ? "B " : "A ") + MotionBandLabels[row % 3] +
                        (motion.Complete[row] ? "" : " *"),
                        motion.Complete[row] ? "Band covered by visible book" :
                            "Partial depth: only received levels are counted."), muted);
                GUI.Label(new Rect(top.x + 3, (top.y + bottom.y) * 0.5f, width - 6, 18),
                    FormatCompact((float)motion.Values[row]), label);
            }
        }

        /// <summary>
        /// Releases the dynamics texture and resets its pixel buffer, timestamp and screen
        /// rectangle. Destroy is used in play mode and DestroyImmediate in edit mode, where
        /// deferred destruction does not run.
        /// </summary>
        void ClearBookDynamicsTexture()
        {
            if (dynamicsTexture != null)
            {
                if (Application.isPlaying) Destroy(dynamicsTexture);
                else DestroyImmediate(dynamicsTexture);
            }
            dynamicsTexture = null;
            dynamicsPixels = null;
            dynamicsTextureTime = 0;
            bookDynamicsScreenRect = default;
        }

        /// <summary>
        /// Bresenham line from (x0, y0) to (x1, y1) into the row-major dynamicsPixels buffer,
        /// working in all directions. Points outside the w×h area are skipped, but the walk
        /// continues to the end. From (0,0) to (3,1): dx 3, dy −1, err 2. It plots (0,0) and (1,0),
        /// then err reaches 0 and the next step moves both axes to (2,1). It ends at (3,1).
        /// </summary>
        void PlotDynamicsLine(int x0, int y0, int x1, int y1, Color32 color, int w, int h)
        {
            int dx = Mathf.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
            int dy = -Mathf.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;
            while (true)
            {
                if (x0 >= 0 && x0 < w && y0 >= 0 && y0 < h)
                {
                    dynamicsPixels[(y0 * w) + x0] = color;
                    // One extra pixel keeps the 1px line readable.
                    if (y0 + 1 < h) dynamicsPixels[((y0 + 1) * w) + x0] = color;
                }
                if (x0 == x1 && y0 == y1) break;
                // Doubling err lets each step test the x and y thresholds with integers alone;
                // when both tests pass, the step is diagonal.
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        }
    }
}
