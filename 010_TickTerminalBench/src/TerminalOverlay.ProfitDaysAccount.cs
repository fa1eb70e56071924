/*
 * Holds the overlay's part that keeps a captured entry alive while account data catches up,
 * computes the performance denominator and cached extra metrics, screens detector hits against
 * feed capacity, and drives the funded challenge account. For that account, a startup tick reopens
 * the chart of the open position or working order, and a second tick fetches instrument rules
 * asynchronously and then submits one default TP/SL per position id. Hotkeys feed
 * RequestProfitDaysTrade, which may record a smart-stop price that the protection tick consumes
 * once. A feedback tick and the position table read the shared licenseClient.ProfitDaysState.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Lynx.Trading;
using Lynx.Trading.Contracts;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Returns true only when the captured input is actually kept. It returns false for null
        /// input, when CanRetainUnsent rejects it, or when the pending slot refuses the offer, and
        /// in those cases nothing is traced and no notice is shown.
        /// </summary>
        bool RetainUnsentContractInput(CapturedContractInput captured, TerminalExecutionLane lane, bool prepared)
        {
            // The second flag is true when the lane has no facts for the instrument, and the third
            // is true when PendingContractInputInvalid finds no reason to reject the input.
            if (captured == null || !PendingContractInput<CapturedContractInput>.CanRetainUnsent(
                prepared,
                !lane.TryGetFacts(captured.Instrument, out _),
                PendingContractInputInvalid(captured) == null,
                ContractInputNow,
                captured.Deadline)) return false;
            if (!pendingContractInput.Offer(captured, captured.Deadline)) return false;
            OrderCommandTrace.Note("input_wait", "intent=" + captured.Intent + " reason=readiness_revoked_before_prepare");
            ShowContractEntryNotice("Account data is updating. The original entry is waiting; no second click is needed.");
            return true;
        }

        /// <summary>
        /// Each filter that is left out widens the match, so a call with no arguments cancels every
        /// pending entry, while passing only a venue cancels just the entries captured for that
        /// venue.
        /// </summary>
        void CancelPendingContractInput(TradingContext? context = null, InstrumentKey? instrument = null, string venue = null)
            => pendingContractInput.Cancel(captured =>
                (!context.HasValue || captured.Context.Equals(context.Value)) &&
                (!instrument.HasValue || captured.Instrument.Equals(instrument.Value)) &&
                (venue == null || captured.Instrument.Venue.Exchange == venue),
                ShowContractEntryNotice,
                "Pending entry cancelled. No order was sent.");

        /// <summary>
        /// Non-finite input, including the NaN that PerformanceDeposit returns when it has no
        /// balance, shows as a dash. Otherwise the value uses two invariant decimals, so 3.456
        /// becomes "3.46%".
        /// </summary>
        static string FormatDepositPercent(double value) => double.IsFinite(value)
            ? value.ToString("0.00", CultureInfo.InvariantCulture) + "%"
            : "—";

        /// <summary>
        /// Yields the balance that drawdown percentages are divided by, or NaN when none applies.
        /// The challenge account is checked before the mode index, so its balance wins whenever it
        /// is selected.
        /// </summary>
        double PerformanceDeposit()
        {
            // While archived records are being viewed there is no live balance to divide by.
            if (viewedArchiveRecords != null || trade == null) return double.NaN;
            // A missing or unparsable tradingBalance string gives NaN rather than zero, so no
            // percentage is computed against an empty balance.
            if (licenseClient?.ProfitDaysSelected == true)
                return double.TryParse(licenseClient.ProfitDaysState?.tradingBalance, NumberStyles.Float | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out double pdBalance)
                    ? pdBalance
                    : double.NaN;
            // The selected mode decides which balance the denominator
            // uses — Training uses the simulated balance; other modes use the
            // private wallet balance unless the history holds real BINGX records.
            if (performanceModeIndex != 0)
                return !StatsHistorySource.Any(record => record.IsReal && record.ContractExchange == "BINGX")
                    ? (bybitPrivate != null && bybitPrivate.Wallet.Ready(Time.realtimeSinceStartupAsDouble)
                        ? bybitPrivate.Wallet.Balance
                        : double.NaN)
                    : double.NaN;
            // Mode index 0 uses the simulated balance, but only when the training stack is off or
            // has finished getting ready.
            return !trade.TrainingStackEnabled || trade.TrainingStackReady ? trade.balanceUsd : double.NaN;
        }

        /// <summary>
        /// Fills the time window that extra-metric series are built over. With no records and no
        /// preset period, both ends are the current time.
        /// </summary>
        void PerformanceObservation(List<TradeStateSimulator.TradeRecord> records, out DateTime from, out DateTime through)
        {
            // The upper bound starts at the current local time and can only be pulled earlier by a
            // preset period.
            through = DateTime.Now;
            // The user's preview range is an observation epoch, not an
            // execution interval.  Keep its selected window stable while orders
            // open/close so the live/aggregate path cannot collapse the balance/
            // PnL chronology into a single automatic point.
            from = records.Count > 0 ? records[0].OpenedAt : through;
            // A preset period replaces the start outright, and its end is used only when it is
            // earlier than the current time.
            if (TryGetPerformancePeriodRange(performancePeriodIndex, out var selectedFrom, out var selectedThrough))
            {
                from = selectedFrom;
                if (selectedThrough < through) through = selectedThrough;
            }
            else
            {
                // Records are not assumed to be sorted by open time, so the earliest OpenedAt is
                // found by scanning all of them.
                foreach (var record in records) if (record.OpenedAt < from) from = record.OpenedAt;
            }
        }

        /// <summary>
        /// Rebuilds the cached series when the metric, record count, period, mode or deposit
        /// changes, or at least once per second, and then appends the cache to output without
        /// clearing it.
        /// </summary>
        void BuildExtraSeries(int metric, List<TradeStateSimulator.TradeRecord> records, List<float> output)
        {
            double deposit = PerformanceDeposit();
            // deposit.Equals is used instead of != because NaN.Equals(NaN) is true, so a steady
            // NaN deposit does not force a rebuild on every frame.
            if (metric != extraSeriesMetric || records.Count != extraSeriesCount ||
                extraSeriesPeriod != performancePeriodIndex || extraSeriesMode != performanceModeIndex ||
                !deposit.Equals(extraSeriesDeposit) || Time.unscaledTime >= nextExtraSeries)
            {
                PerformanceObservation(records, out DateTime from, out DateTime through);
                PerformanceExtraMetrics.BuildSeries(records, metric, deposit, from, through, extraSeriesCache);
                extraSeriesMetric = metric; extraSeriesCount = records.Count;
                extraSeriesPeriod = performancePeriodIndex; extraSeriesMode = performanceModeIndex;
                // The one-second expiry picks up balance or record changes that leave the count
                // and other keys unchanged.
                extraSeriesDeposit = deposit; nextExtraSeries = Time.unscaledTime + 1f;
            }
            output.AddRange(extraSeriesCache);
        }

        /// <summary>
        /// The metrics cache is keyed only on count, period and mode, because Calculate does not
        /// take the deposit. MAX DD reads PerformanceDeposit again on each draw, so a balance
        /// change shows without waiting for a recalculation.
        /// </summary>
        void DrawPerformanceExtras(float left, float top, float col, List<TradeStateSimulator.TradeRecord> records)
        {
            if (performanceExtras == null || extraCount != records.Count ||
                extraPeriod != performancePeriodIndex || extraMode != performanceModeIndex ||
                Time.unscaledTime >= nextExtraRefresh)
            {
                performanceExtras = PerformanceExtraMetrics.Calculate(records);
                extraCount = records.Count; extraPeriod = performancePeriodIndex; extraMode = performanceModeIndex;
                nextExtraRefresh = Time.unscaledTime + 1f;
            }
            PerformanceExtraMetrics e = performanceExtras;
            CultureInfo inv = CultureInfo.InvariantCulture;
            // A missing value concatenates null with a dash, so the cell shows "—". The colour
            // follows SummedPnlPercent even when PnlPercent is absent.
            DrawPerformanceMetric(left, top, col, "PNL %",
                (e.PnlPercent.HasValue ? e.PnlPercent.Value.ToString("+0.00;-0.00;0.00", inv) : null) +
                (e.PnlPercent.HasValue ? "%" : "—"),
                e.SummedPnlPercent >= 0d ? TerminalTheme.Green : TerminalTheme.Red);
            // When the balance is NaN or the percentage is not finite, FormatDepositPercent shows
            // a dash. The colour is red only for a positive drawdown.
            DrawPerformanceMetric(left + col, top, col, "MAX DD",
                FormatDepositPercent(PerformanceExtraMetrics.PercentOfBalance(e.MaxDrawdown, PerformanceDeposit())),
                e.MaxDrawdown > 0d ? TerminalTheme.Red : TerminalTheme.Muted);
            DrawPerformanceMetric(left + 2f * col, top, col, "L / (L+M)",
                (e.LimitPercent.HasValue ? e.LimitPercent.Value.ToString("0.0", inv) : null) +
                (e.LimitPercent.HasValue ? "%" : "—"), TerminalTheme.Text);
            // These labels have empty text and GUIStyle.none and sit over the three metric cells,
            // so they only carry hover tooltips.
            GUI.Label(new Rect(left, top, col - 8f, 28f),
                new GUIContent("", "Sum of PnL percentages shown for individual closed trades in the selected period. Not a compounded return or account equity return."), GUIStyle.none);
            GUI.Label(new Rect(left + col, top, col - 8f, 28f),
                new GUIContent("", "Maximum realized drawdown / CURRENT balance of the selected mode. Includes initial losing streak; excludes unrealized drawdown."), GUIStyle.none);
            GUI.Label(new Rect(left + 2f * col, top, col - 8f, 28f),
                new GUIContent("", "Executed entry/exit legs of closed records: L=" + e.Limits +
                    ", M=" + e.Markets + ". Mixed/unknown excluded: " + e.Unknown +
                    ". Not a count of submitted or cancelled orders."), GUIStyle.none);
        }

        /// <summary>
        /// Reuses an existing calibration component or adds one. The predicate allows calibration
        /// only with the detector off, a simulator that has no symbols, and no open training or
        /// private exposure, and a null simulator makes it false.
        /// </summary>
        void ShowPerformanceTest()
        {
            var controller = GetComponent<FeedCalibrationController>();
            if (controller == null) controller = gameObject.AddComponent<FeedCalibrationController>();
            controller.Show(chart, () => !signalDetectorEnabled && simulator != null &&
                simulator.SymbolCount == 0 && (trade == null || !trade.HasAnyOpenExposure) &&
                (bybitPrivate == null || !bybitPrivate.HasCalibrationExposure));
        }

        /// <summary>Signals decide whether a candidate starts a monitored audit; the
        /// reserve-first hard gate admits only confirmed capacity headroom. Runtime
        /// pressure forces a step down, while idle recovery still requires the
        /// current profile to pass the ordinary load gate.</summary>
        bool AdmitCapacitySignal(SignalDetectHit hit)
        {
            // With the guard disabled, every hit is admitted without touching the calibration
            // registry.
            if (!FeedCapacityGuard.Enabled) return true;
            FeedCalibrationRegistry.Update(chart);
            // -1 marks a figure as unknown for the guard when no capacity snapshot exists yet.
            int evaluationCount = -1, macro = -1, hyper = -1, requiredSamples = -1;
            if (bybitFeed != null && bybitFeed.TryCapacitySnapshot(hit.Symbol, out evaluationCount, out macro, out hyper))
            {
                var load = FeedCapacityObserver.CandidateLoad(hit.Symbol);
                // Observed candidate load can raise the snapshot figures but never lower them.
                macro = Math.Max(macro, load.Item1);
                hyper = Math.Max(hyper, load.Item2);
                // For example, with evaluationCount 500, macro 20 and SampleSeconds 30,
                // ceil(20*30)=600, so 600 samples are required. A SampleSeconds value below 1
                // counts as 1, and the value is capped at int.MaxValue before the cast.
                requiredSamples = (int)Math.Min(int.MaxValue,
                    Math.Max(evaluationCount, Math.Ceiling(macro * Math.Max(1f, hit.SampleSeconds))));
            }
            else bybitFeed?.RequestHotSnapshotPrefetch(hit.Symbol);
            int retainedTrades = simulator != null ? simulator.GetCapacityRetainedTradeCount(hit.Symbol) : 0;
            // A tab may be admitted before its first depth snapshot has arrived.
            // Reserve its final slot and shared REST/cache budget now rather than
            // allowing several adjacent new symbols to pass an empty provider.
            int selectedTabs = (simulator?.SymbolCount ?? 0) + (FindSymbolTab(hit.Symbol) < 0 ? 1 : 0);
            // The overload flag is also raised while the feed still has history trades pending,
            // which forces the step-down path.
            string reason = FeedCapacityGuard.Evaluate(FeedCalibrationRegistry.Profile,
                macro, hyper, retainedTrades, requiredSamples, evaluationCount, selectedTabs,
                FeedCapacityObserver.RuntimeOverloaded || (bybitFeed?.PendingHistoryTradeCount ?? 0) > 0);
            // Record keeps the symbol, detector name and guard reason, and its return value is the
            // admission decision.
            return FeedCapacityGuard.Record(hit.Symbol, hit.DetectName, reason);
        }

        // Startup restoration needs actual position or working-order
        // authority, not the server activity summary, so no server default
        // instrument is ever returned.
        internal static string ProfitDaysStartupSymbol(ProfitDaysAttempt state) =>
            state?.position?.IsOpen == true ? state.position.symbol :
            state?.workingOrder?.IsWorking == true ? state.workingOrder.symbol : null;

        /// <summary>
        /// Runs until it succeeds once: missing dependencies return without setting the flag, so a
        /// later tick tries again.
        /// </summary>
        void TickProfitDaysStartupChart()
        {
            if (profitDaysStartupChartRestored || licenseClient?.ProfitDaysSelected != true ||
                licenseClient.ProfitDaysState == null || simulator == null || MarketRouter == null) return;
            string symbol = ProfitDaysStartupSymbol(licenseClient.ProfitDaysState);
            // Mark exact reconciliation even for a definitively flat startup; this
            // explicitly suppresses only the corresponding opening revision.
            if (string.IsNullOrWhiteSpace(symbol))
            {
                profitDaysStartupChartRestored = true;
                return;
            }
            // The chart is opened before the auto-fit and the feed check so that both act on the
            // restored symbol. The flag is set after these three calls, which stops later ticks
            // from reopening the chart.
            MarketRouter.Open(Lynx.Trading.LegacyBybitMarket.Instrument(symbol));
            ApplyOpenChartAutoFit(false);
            EnsureFeedForCurrentSymbol(true);
            profitDaysStartupChartRestored = true;
            ChartTelemetry.Log("pd_startup_chart_restored", symbol,
                "revision=" + licenseClient.ProfitDaysState.revision.ToString());
        }

        /// <summary>
        /// Sets up default TP/SL once per open position. explicitRetry skips both the 15-second
        /// rule-preparation throttle and the once-per-position guard.
        /// </summary>
        void TickProfitDaysDefaultProtection(bool explicitRetry = false)
        {
            var state = licenseClient?.ProfitDaysState;
            var position = state?.position;
            // Busy or not-ready account state skips the tick entirely, so nothing is submitted
            // while another request is in flight.
            if (licenseClient?.ProfitDaysSelected != true || !licenseClient.ProfitDaysReady || licenseClient.ProfitDaysBusy ||
                trade == null) return;
            // Chooses the symbol in this order: open position, then working order, then the active
            // chart, so rules can be prepared before a fill exists.
            string symbol = position?.IsOpen == true ? position.symbol :
                state?.workingOrder?.IsWorking == true ? state.workingOrder.symbol :
                simulator != null && simulator.HasActiveSymbol ? simulator.CurrentSymbol : null;
            if (string.IsNullOrEmpty(symbol)) return;
            BybitInstrumentRules rules = bybitPrivate?.instrumentRules;
            // Missing or stale rules end the tick. A preparation starts only on an explicit retry,
            // when the symbol changes, or 15 seconds after the last attempt.
            if (rules == null || !rules.TryGetRule(symbol, out BybitInstrumentRules.InstrumentRule rule) || !rules.IsFresh(symbol, bybitPrivate.UseTestnet))
            {
                // Rule preparation includes a bounded public REST read and
                // is never part of a user hotkey gesture.  The UI tick only
                // starts a non-blocking refresh for the active symbol.
                if (rules != null && (explicitRetry || profitDaysRulesPreparationSymbol != symbol || Time.unscaledTime >= profitDaysRulesNextPreparation))
                {
                    profitDaysRulesPreparationSymbol = symbol;
                    profitDaysRulesNextPreparation = Time.unscaledTime + 15f;
                    PrepareProfitDaysPublicRulesAsync(rules, symbol);
                }
                return;
            }
            // Acts only when a position is open and the current protection does not belong to that
            // position id.
            if (position?.IsOpen != true || state.protection?.positionId == position.positionId) return;
            // Only the original exchange fill gets an automatic default.
            // Once authority exists (the chart line and Ctrl+X/Z adjustments are
            // possible), a later reconnect/status refresh must never overwrite it.
            if (!explicitRetry && profitDaysProtectionAttempted.Contains(position.positionId)) return;
            // An unparsable entry price ends the tick quietly, and a later tick tries again.
            if (!decimal.TryParse(position.entryPrice, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal entry)) return;
            decimal tick = ProfitDaysPriceTick(rule.TickSize);
            // Entry must be above one tick, so that a stop below entry can still be a positive
            // price.
            if (tick <= 0m || entry <= tick) return;
            // TP is rounded up and the stop is rounded down, so rounding never moves either one
            // toward entry. For example, entry 100 with TP 2%, SL 1% and tick 0.01 gives 102.00
            // and 99.00.
            decimal takeProfit = decimal.Ceiling(entry * (1m + (decimal)trade.defaultTakeProfitPercent / 100m) / tick) * tick;
            // A smart stop is used only when it was captured for this same symbol. Otherwise the
            // default percentage stop applies.
            decimal stop = decimal.Floor((profitDaysSmartStopSymbol == position.symbol && profitDaysSmartStopPrice.HasValue
                ? profitDaysSmartStopPrice.Value
                : entry * (1m - (decimal)trade.defaultStopLossPercent / 100m)) / tick) * tick;
            // Rejects levels that would end up on the wrong side of entry, such as a large smart
            // stop or a percentage rounded away.
            if (takeProfit <= entry || stop <= 0m || stop >= entry) return;
            // The position id is recorded before submitting, so ticks that run while the
            // submission is outstanding do not send it again.
            profitDaysProtectionAttempted.Add(position.positionId);
            // The smart-stop capture is used up by this single protection attempt.
            profitDaysSmartStopPrice = null; profitDaysSmartStopSymbol = null;
            string requestId = Guid.NewGuid().ToString("N");
            ChartTelemetry.Log("pd_execution_trace", position.symbol, "requestId=" + requestId +
                " stage=protection_input result=" + (explicitRetry ? "user_retry" : "default_exit_setup"));
            licenseClient.SubmitProfitDaysProtectionAsync(position.symbol, position.positionId,
                takeProfit.ToString(CultureInfo.InvariantCulture), stop.ToString(CultureInfo.InvariantCulture),
                requestId, Stopwatch.GetTimestamp());
        }

        /// <summary>
        /// Only failure produces feedback. A successful load is picked up by a later protection
        /// tick through TryGetRule and IsFresh.
        /// </summary>
        async Task PrepareProfitDaysPublicRulesAsync(BybitInstrumentRules rules, string symbol)
        {
            if (!await rules.EnsureRuleAsync(symbol, bybitPrivate != null && bybitPrivate.UseTestnet))
                ShowBingXHotkeyNotice("PD: public instrument rules unavailable. Retry after restoring market data.");
        }

        /// <summary>
        /// Moves one leg of the current protection. Every id and symbol must match the live state,
        /// and the leg that is not moved is resent as its existing string.
        /// </summary>
        internal void RequestProfitDaysProtectionMove(bool takeProfit, decimal price, string positionId, string symbol)
        {
            var state = licenseClient?.ProfitDaysState;
            var position = state?.position;
            var protection = state?.protection;
            if (licenseClient?.ProfitDaysSelected != true || !licenseClient.ProfitDaysReady || licenseClient.ProfitDaysBusy ||
                position?.positionId != positionId || position.symbol != symbol ||
                protection?.positionId != positionId || price <= 0m) return;
            BybitInstrumentRules rules = bybitPrivate?.instrumentRules;
            if (rules == null || !rules.TryGetRule(symbol, out BybitInstrumentRules.InstrumentRule rule) || !rules.IsFresh(symbol, bybitPrivate.UseTestnet))
            {
                ShowBingXHotkeyNotice("Cannot move PD TP/SL without fresh instrument rules.");
                return;
            }
            decimal tick = ProfitDaysPriceTick(rule.TickSize);
            if (tick <= 0m) return;
            // TP is rounded up and SL down to the tick. For example, 101.237 with tick 0.01 gives
            // TP 101.24 or SL 101.23.
            decimal rounded = (takeProfit ? decimal.Ceiling(price / tick) : decimal.Floor(price / tick)) * tick;
            string nextTakeProfit = takeProfit ? rounded.ToString(CultureInfo.InvariantCulture) : protection.takeProfitPrice;
            string nextStopLoss = takeProfit ? protection.stopLossPrice : rounded.ToString(CultureInfo.InvariantCulture);
            licenseClient.SubmitProfitDaysProtectionAsync(symbol, positionId, nextTakeProfit, nextStopLoss,
                Guid.NewGuid().ToString("N"), Stopwatch.GetTimestamp());
        }

        /// <summary>
        /// Writes a trace for a blocked entry or close key press so it can be correlated later. The
        /// first pressed key in the list decides, and other actions end the scan untraced.
        /// </summary>
        void TraceBlockedProfitDaysHotkey(string reason)
        {
            if (licenseClient?.ProfitDaysSelected != true) return;
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            foreach (KeyCode key in new[] { KeyCode.D, KeyCode.A, KeyCode.X, KeyCode.F1 })
            {
                if (!Input.GetKeyDown(key)) continue;
                string action = TradingHotkeyAction(key, alt, ctrl, shift);
                if (action != "entry" && action != "smart-entry" && action != "close") break;

                // A blocked valid command has no correlated order/protection trace
                // until this point.  Generate its id only after an actual key event;
                // continuous key polling alone must not create trace rows.
                string requestId = Guid.NewGuid().ToString("N");
                ChartTelemetry.Log("pd_execution_trace", simulator?.CurrentSymbol, "requestId=" + requestId +
                    " stage=ui_input result=captured action=" + action + " elapsedMs=0");
                ChartTelemetry.Log("pd_execution_trace", simulator?.CurrentSymbol, "requestId=" + requestId +
                    " stage=context_validation result=" + reason +
                    " auth=" + licenseClient.AccountAuthenticated + " access=" + licenseClient.CanAccessTerminal +
                    " licenseReason=" + licenseClient.LastReason);

                // At most one blocked command is traced per frame.
                break;
            }
        }

        /// <summary>
        /// Returns true whenever the challenge account is selected, even when input is blocked, so
        /// the caller's other hotkey handling is skipped. It returns false only when the account is
        /// not selected.
        /// </summary>
        bool HandleProfitDaysHotkeys()
        {
            if (licenseClient?.ProfitDaysSelected != true) return false;
            // The same physical trading keys belong to chart navigation while
            // Training is selected; trading hotkeys must not mask that contract.
            if (ChartTradingInputBlocked || TrainingSession.Enabled) return true;
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // The first pressed key in this order wins, and the break below limits each frame to
            // one command.
            foreach (KeyCode key in new[] { KeyCode.C, KeyCode.X, KeyCode.Z, KeyCode.D, KeyCode.A,
                KeyCode.Alpha1, KeyCode.Alpha3, KeyCode.F1, KeyCode.F3, KeyCode.F5, KeyCode.F8, KeyCode.F10 })
            {
                if (!Input.GetKeyDown(key)) continue;
                string action = TradingHotkeyAction(key, alt, ctrl, shift);
                if (action == "entry" || action == "smart-entry")
                {
                    // Smart entry differs only in capturing a smart stop for the later default
                    // protection. The order itself is still a plain OPEN.
                    RequestProfitDaysTrade("OPEN", smartStop: action == "smart-entry");
                }
                else if (action == "close") RequestProfitDaysTrade("CLOSE");
                else if (action == "limit") RequestProfitDaysTrade("CLOSE_LIMIT");
                else if (action == "cancel") RequestProfitDaysTrade("CANCEL");
                else if (action != null) RequestProfitDaysTrade("UNSUPPORTED");
                break;
            }
            return true;
        }

        /// <summary>
        /// Each request gets an id and start timestamp for tracing. Validation runs in this order:
        /// unsupported action, readiness or busy state, then the active chart, and any failure
        /// traces a reason and sends nothing.
        /// </summary>
        void RequestProfitDaysTrade(string intent, decimal? limitPrice = null, bool smartStop = false)
        {
            if (licenseClient?.ProfitDaysSelected != true) return;
            string requestId = Guid.NewGuid().ToString("N");
            long started = Stopwatch.GetTimestamp();
            string symbol = simulator?.CurrentSymbol;
            ChartTelemetry.Log("pd_execution_trace", symbol, "requestId=" + requestId + " stage=ui_input intent=" + intent + " elapsedMs=0");
            if (intent == "UNSUPPORTED")
            {
                ShowBingXHotkeyNotice("This Profit Days action is not available in the current preview.");
                ChartTelemetry.Log("pd_execution_trace", symbol, "requestId=" + requestId + " stage=context_validation result=unsupported");
                return;
            }
            // CANCEL is still allowed while the account is busy, so a pending command can be
            // withdrawn.
            if (!licenseClient.ProfitDaysReady || (licenseClient.ProfitDaysBusy && intent != "CANCEL"))
            {
                ShowBingXHotkeyNotice(licenseClient.ProfitDaysNotice);
                ChartTelemetry.Log("pd_execution_trace", symbol, "requestId=" + requestId + " stage=context_validation result=unready_or_busy");
                return;
            }
            if (simulator?.HasActiveSymbol != true || string.IsNullOrWhiteSpace(simulator.CurrentSymbol))
            {
                ShowBingXHotkeyNotice("Select a chart before a Profit Days command.");
                ChartTelemetry.Log("pd_execution_trace", symbol, "requestId=" + requestId + " stage=context_validation result=no_chart");
                return;
            }
            if (intent.StartsWith("OPEN", StringComparison.Ordinal))
            {
                // Every OPEN clears any earlier smart stop, so a stale capture from another entry
                // cannot reach the default protection.
                profitDaysSmartStopPrice = null; profitDaysSmartStopSymbol = null;
                if (smartStop)
                {
                    // PD does not mutate BINGX SmartSL*; only the stop component
                    // of the default protection is taken from the smart plan.
                    ChartTabContext tabContext = simulator.GetTabContext(simulator.SelectedSymbolIndex);
                    SmartStopLossPlan plan;
                    try { plan = tabContext == null ? null : CaptureTabSmartStop(tabContext, true); }
                    catch (InvalidOperationException ex) { ShowBingXHotkeyNotice(ex.Message); ChartTelemetry.Log("pd_execution_trace", symbol, "requestId=" + requestId + " stage=smart_stop_validation result=unavailable"); return; }
                    // The smart plan is resolved against the limit price when one is given, and
                    // otherwise against the last tradable price.
                    decimal entry = limitPrice ?? (decimal)simulator.LastTradablePrice;
                    if (plan == null || entry <= 0m) { ShowBingXHotkeyNotice("Smart SL unavailable for this PD chart; no order sent."); return; }
                    try { profitDaysSmartStopPrice = plan.Resolve(true, entry, out _); }
                    catch (InvalidOperationException ex) { ShowBingXHotkeyNotice(ex.Message); return; }
                    // Storing the symbol lets the protection tick reject a capture made on a
                    // different chart.
                    profitDaysSmartStopSymbol = symbol;
                }
            }
            // CANCEL counts as raw limit, so it is sent with the LIMIT type but skips price
            // validation.
            bool rawLimit = intent == "OPEN_LIMIT" || intent == "CLOSE_LIMIT" || intent == "CANCEL";
            // OPEN_LIMIT maps to OPEN and CLOSE_LIMIT maps to CLOSE, while CANCEL and plain
            // intents keep their own text.
            string commandSide = intent.StartsWith("OPEN", StringComparison.Ordinal) ? "OPEN"
                : intent.StartsWith("CLOSE", StringComparison.Ordinal) ? "CLOSE" : intent;
            if (rawLimit && commandSide != "CANCEL" && limitPrice == null)
            {
                if (simulator.LastTradablePrice <= 0f) { ShowBingXHotkeyNotice("No tradable price for Profit Days LIMIT."); return; }
                // With no price given, a limit command uses the last tradable price, and a
                // non-positive price stops it.
                limitPrice = (decimal)simulator.LastTradablePrice;
            }
            // Validate raw user limits against fresh Bybit metadata and
            // submit instrument-tick decimals; never submit a locally displayed
            // price converted to float.
            if (rawLimit && commandSide != "CANCEL")
            {
                var rules = bybitPrivate?.instrumentRules;
                if (rules == null || !rules.TryGetRule(symbol, out var rule) || !rules.IsFresh(symbol, bybitPrivate.UseTestnet))
                {
                    ShowBingXHotkeyNotice("Profit Days LIMIT needs fresh Bybit instrument rules.");
                    return;
                }
                decimal tick = ProfitDaysPriceTick(rule.TickSize);
                if (tick <= 0m) { ShowBingXHotkeyNotice("Invalid Profit Days price tick."); return; }
                // Rounds to the nearest tick, with midpoints going away from zero. For example,
                // 101.235 with tick 0.01 gives 10123.5, which becomes 10124 and then 101.24.
                limitPrice = decimal.Round(limitPrice.Value / tick, 0, MidpointRounding.AwayFromZero) * tick;
            }
            // For MARKET, limitPrice is whatever the caller passed, which is null from every
            // hotkey path.
            licenseClient.SubmitProfitDaysOrderAsync(commandSide, rawLimit ? "LIMIT" : "MARKET", simulator.CurrentSymbol, limitPrice, requestId, started);
        }

        // Return an exact decimal tick; no rounded binary decimal display.
        internal static decimal ProfitDaysPriceTick(float tickSize) =>
            float.IsNaN(tickSize) || float.IsInfinity(tickSize) || tickSize <= 0f
                ? 0m : Convert.ToDecimal(tickSize);

        // The integrated Unity UI has no separate BINGX prototype surface.
        // Map owner-critical validation and authority loss onto the same bottom
        // notice; suppress routine status copy.
        internal static string ProfitDaysFeedbackMessage(bool ready, string protectionIssue, string commandIssue, string notice) =>
            !string.IsNullOrEmpty(protectionIssue) ? protectionIssue
            : !string.IsNullOrEmpty(commandIssue) ? commandIssue
            : ready || string.IsNullOrEmpty(notice) || notice == "Checking server context…" || notice == "Restoring server context…" ? null
            : notice;

        /// <summary>
        /// Pushes a notice only when the message changes. A null message is remembered as well, so
        /// the same text shows again if it returns after clearing.
        /// </summary>
        void TickProfitDaysFeedback()
        {
            string message = null;
            // Without terminal access the message stays null, which clears the remembered
            // feedback.
            if (licenseClient?.CanAccessTerminal == true)
            {
                // Owner-critical inactive/unknown states override both PD
                // and routine BINGX feedback for the complete frozen context.
                if (licenseClient.TradingContextFrozen ||
                    (!licenseClient.TradingContextReady && (licenseClient.SelectedTradingContext != null ||
                    (licenseClient.TradingContextNotice?.StartsWith("Trading context unavailable:", StringComparison.Ordinal) ?? false))))
                    message = licenseClient.TradingContextNotice;
                else if (licenseClient.ProfitDaysSelected)
                    message = ProfitDaysFeedbackMessage(
                        licenseClient.ProfitDaysReady && !licenseClient.ProfitDaysNeedsOutcomeReview,
                        licenseClient.ProfitDaysProtectionIssue,
                        licenseClient.ProfitDaysCommandIssue, licenseClient.ProfitDaysNotice);
            }
            // An ordinal comparison means any change in text, even in case, counts as a new
            // message.
            if (string.Equals(message, lastProfitDaysFeedback, StringComparison.Ordinal)) return;
            lastProfitDaysFeedback = message;
            if (!string.IsNullOrEmpty(message)) ShowBingXHotkeyNotice(message);
        }

        /// <summary>
        /// Draws an eight-column strip near the bottom edge. Any open position shows as LONG, and
        /// FLOATING is always a muted dash.
        /// </summary>
        void DrawProfitDaysPositionTable(float width, float height)
        {
            float pad = 10f, top = height - 70f, boxWidth = width - pad * 2f;
            GUI.Box(new Rect(pad, top, boxWidth, 58f), GUIContent.none, darkPanelStatic);
            var state = licenseClient.ProfitDaysState;
            var position = state?.position?.IsOpen == true ? state.position : null;
            float x = pad + 14f, y = top + 15f, width8 = (boxWidth - 28f) / 8f;
            DrawLabeledTableCell(x, y, width8, "PD BAL", state?.tradingBalance ?? "—", TerminalTheme.Text); x += width8;
            DrawLabeledTableCell(x, y, width8, "SIDE", position == null ? "NONE" : "LONG", position == null ? TerminalTheme.Muted : TerminalTheme.Green); x += width8;
            DrawLabeledTableCell(x, y, width8, "SYMBOL", position?.symbol ?? "—", TerminalTheme.Text); x += width8;
            DrawLabeledTableCell(x, y, width8, "QTY", position?.quantity ?? "—", TerminalTheme.Text); x += width8;
            DrawLabeledTableCell(x, y, width8, "ENTRY", position?.entryPrice ?? "—", TerminalTheme.Text); x += width8;
            DrawLabeledTableCell(x, y, width8, "REALIZED", state?.realizedPnl ?? "—", TerminalTheme.Text); x += width8;
            DrawLabeledTableCell(x, y, width8, "FLOATING", "—", TerminalTheme.Muted); x += width8;
            string status = LicenseClient.ProfitDaysDisplayState(state);
            // Unprotected, settling and pending-funding states are shown in amber, and all other
            // states use normal text.
            DrawLabeledTableCell(x, y, width8, "STATUS", status, status == "UNPROTECTED" || status == "SETTLING" || status == "PENDING_FUNDING" ? TerminalTheme.Amber : TerminalTheme.Text);
        }

        /// <summary>
        /// Queues a regret calculation once per key. Records with no snapshot path, a non-positive
        /// entry price or a negative visual index get an empty snapshot cached at once, so they are
        /// never queued.
        /// </summary>
        void QueueRegretMetric(string key, TradeStateSimulator.TradeRecord record)
        {
            if (trade == null || regretPending.Contains(key)) return;
            string snapshot = trade.TradeChartSnapshotPath(record);
            if (string.IsNullOrEmpty(snapshot) || record.EntryPrice <= 0f ||
                record.EntryVisualIndex < 0f || record.ExitVisualIndex < 0f)
            {
                regretMetricCache[key] = new RegretMetricSnapshot();
                return;
            }
            // The key is marked pending before enqueueing, so repeated calls made before the queue
            // is processed do not add duplicates.
            regretPending.Add(key);
            regretQueue.Enqueue((key, snapshot, record));
        }
    }
}
