/*
 * Keeps the terminal's trading state for one Unity component, covering both simulated (paper)
 * positions and live Bybit positions. Each frame, or each training tick, UpdateTradeState
 * refreshes the visible trade lists. It then either syncs and reconciles real positions from the
 * exchange, or fills paper limits and checks every paper trade against a fresh mark for
 * take-profit and stop-loss exits. Risk sizing computes margin and leverage from account equity,
 * the widest configured stop and trade history, then applies them through the order-default
 * properties. A training-stack mode swaps in a verified practice balance and fixes margin and
 * leverage while it is active.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Lynx.ChartData;
using Lynx.ChartData.Contracts;
using Lynx.Trading.Application;
using T = Lynx.Trading.Contracts;

namespace TickTerminalBench
{
    public sealed partial class TradeStateSimulator : MonoBehaviour
    {
        /// <summary>
        /// Runs in two stages: a preview call (apply false) stores SizingPreview and a fingerprint.
        /// A later call with apply true recomputes and writes defaults only if the new margin and
        /// leverage match that preview. Every failure path ends with SizingNotice holding a message
        /// and SizingBusy cleared.
        /// </summary>
        public async System.Threading.Tasks.Task CalculateSizingAsync(bool apply = false)
        {
            // Re-entrant calls are dropped rather than queued, so a second click while a check is
            // awaiting does nothing.
            if (SizingBusy)
                return;
            if (apply && !CanApplySizing)
            {
                SizingNotice = "Recalculate before applying.";
                return;
            }
            // The previous preview is captured before it is cleared, because the apply step below
            // compares the fresh result against it.
            RiskSizingResult oldPreview = SizingPreview;
            SizingBusy = true;
            SizingNotice = "Checking account...";
            SizingPreview = null;
            // The fingerprint is taken before any await so that a mode or settings change during
            // the network checks can be detected afterwards.
            string fingerprint = SizingFingerprint();
            bool real = RealTradingEnabled;
            try
            {
                if (TerminalUpdateManager.InstallationRequested)
                    throw new System.InvalidOperationException("Update restart in progress.");
                if (HasAnyOpenExposure)
                    throw new System.InvalidOperationException("Close positions and cancel pending orders before sizing.");
                // A ToJson/FromJson round trip makes a separate copy, so capping MaxLeverage to
                // the instrument rule below never changes the saved settings.
                RiskSizingSettings settings = JsonUtility.FromJson<RiskSizingSettings>(JsonUtility.ToJson(riskSizingSettings));
                // A non-null result from Validate is treated as the error text and surfaced
                // through the catch block.
                string validationError = RiskSizing.Validate(settings);
                if (validationError != null) throw new System.InvalidOperationException(validationError);

                // Paper mode sizes against the local balance for both equity and available margin;
                // the real branch replaces both with exchange values.
                double equity = balanceUsd, available = balanceUsd;
                // Sizing assumes the widest stop the terminal may use: market or limit stop, and
                // the smart-stop maximum when that feature is on.
                double stop = System.Math.Max(defaultStopLossPercent, limitStopLossPercent);
                if (smartStopLossEnabled) stop = System.Math.Max(stop, smartStopLossMaxRiskPercent);
                string symbol = CurrentSymbol();
                float price = 0f;
                if (real)
                {
                    if (bybitPrivate == null || !bybitPrivate.IsConnected)
                        throw new System.InvalidOperationException("Real account is connecting. Check Connections and retry.");
                    SizingNotice = "Checking real positions and pending orders...";
                    var flatRequest = bybitPrivate.IsFlatForUpdateAsync();
                    // The flat check is raced against a 10 second delay. Either a timeout or a
                    // false result aborts sizing, so unverified exposure never passes.
                    bool timedOut = await System.Threading.Tasks.Task.WhenAny(flatRequest, System.Threading.Tasks.Task.Delay(10000)) != flatRequest;
                    if (timedOut || !await flatRequest)
                        throw new System.InvalidOperationException("Real account has exposure or could not be checked.");
                    SizingNotice = "Loading real account equity and available margin...";
                    var balance = await bybitPrivate.ReadSizingBalanceAsync();
                    equity = balance.Item1; available = balance.Item2;
                    if (!string.IsNullOrEmpty(symbol))
                    {
                        SizingNotice = "Checking " + symbol + " order limits...";
                        BybitInstrumentRules rules = bybitPrivate.instrumentRules;
                        // Rules are fetched through AwaitSizingStep so a hung request fails after
                        // 10 seconds with a stage-named message instead of blocking SizingBusy.
                        if (rules == null || !await AwaitSizingStep(rules.EnsureRuleAsync(symbol, bybitPrivate.UseTestnet), "Instrument rules"))
                            throw new System.InvalidOperationException("Instrument rules unavailable.");
                        if (!rules.TryGetRule(symbol, out BybitInstrumentRules.InstrumentRule rule))
                            throw new System.InvalidOperationException("Instrument rules unavailable.");
                        // Leverage is capped by the instrument's maximum: with settings 25 and
                        // rule 10, sizing proceeds with 10.
                        settings.MaxLeverage = System.Math.Min(settings.MaxLeverage, rule.MaxLeverage);
                        SizingNotice = "Loading " + symbol + " sizing price...";
                        price = await bybitPrivate.ReadSizingPriceAsync(symbol);
                        // Adds 200 × tick / price to a value held in percent, which widens the
                        // stop by two ticks. For example, tick 0.1 at price 50000 adds 0.0004
                        // percent.
                        stop += 200.0 * rule.TickSize / price;
                    }
                }
                // Checked again after all awaits. Toggling mode, editing settings or opening a
                // position meanwhile would otherwise yield a result computed for a different
                // state.
                if (fingerprint != SizingFingerprint() || HasAnyOpenExposure)
                    throw new System.InvalidOperationException("Mode, settings or positions changed. Recalculate.");
                string accountTag = real ? SizingAccountTag() : string.Empty;
                // Real mode only samples real trades whose stored account tag equals the current
                // account's tag. Paper mode uses the whole history.
                TradeRecord[] sample = real
                    ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(tradeHistory, t =>
                        t.IsReal && dataStore != null && dataStore.GetSetting(SizingRecordKey(t), "") == accountTag))
                    : tradeHistory.ToArray();
                RiskSizingResult result = RiskSizing.Calculate(settings, equity, available, stop, sample, real);
                // Replaces the generic invalid message with one explaining the 30-sample threshold
                // for real Kelly sizing.
                if (real && settings.UseKelly && !result.Valid && result.Samples < 30)
                    result.Message = "Kelly needs 30 account-tagged positions. Legacy or other-account records are excluded.";
                if (real && result.Valid && !string.IsNullOrEmpty(symbol))
                {
                    BybitInstrumentRules rules = bybitPrivate.instrumentRules;
                    // Quantity is notional divided by the sizing price, rounded by the instrument
                    // rules. It must pass ValidateOrder with the flag both true and false, and
                    // failing either marks the result invalid.
                    float qty = rules.NormalizeQty(symbol, (float)result.Notional / price);
                    if (!rules.ValidateOrder(symbol, qty, price, true, out string ruleReason)
                        || !rules.ValidateOrder(symbol, qty, price, false, out ruleReason))
                    {
                        result.Valid = false;
                        result.Message = "Exchange order limit: " + ruleReason + ". Defaults were not changed.";
                    }
                }
                // The preview and timestamp are stored even when apply follows, so the next apply
                // compares against this latest result.
                SizingPreview = result;
                sizingFingerprint = fingerprint; sizingTime = System.DateTime.UtcNow;
                SizingNotice = result.Valid
                    ? "Calculated. Review the proposed margin and leverage, then APPLY SIZE + LEVERAGE."
                    : result.Message;
                // Apply proceeds only when margin is within 0.01 of the reviewed preview and
                // leverage is identical. For example, a preview of 50.00 and a new 50.02 stops
                // here and asks for another review.
                if (apply && result.Valid)
                {
                    if (oldPreview == null
                        || System.Math.Abs(oldPreview.Margin - result.Margin) > 0.01
                        || oldPreview.Leverage != result.Leverage)
                    {
                        SizingNotice = "Inputs changed. Review the new calculation and apply again.";
                        return;
                    }
                    // Defaults are written only through TryApplyOrderDefaults; on refusal its
                    // error text becomes the notice and nothing is logged.
                    if (!TryApplyOrderDefaults((float)result.Margin, result.Leverage, bybitPrivate?.licenseClient, out string error))
                    {
                        SizingNotice = error;
                        return;
                    }
                    SizingNotice = "Applied to new orders. Recalculate after changing stops or account balance.";
                    // The log reads margin and leverage back through the default properties, so it
                    // records what was actually stored for the active mode.
                    LogOperation("RISK_SIZING_APPLIED mode=" + (real ? "real" : "emulation")
                        + " method=" + (settings.UseKelly ? "kelly" : "classic")
                        + " margin=" + FormatFloat(defaultOrderMarginUsd)
                        + " leverage=" + defaultLeverage
                        + " plannedRiskPct=" + result.RiskPercent.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (System.Exception exception)
            {
                // InvalidOperationException messages are written for the user and shown as is. Any
                // other exception shows only its type name.
                SizingNotice = exception is System.InvalidOperationException
                    ? exception.Message : "Calculation failed: " + exception.GetType().Name;
            }
            finally { SizingBusy = false; }
        }

        /// <summary>
        /// Returns the request's result if it finishes within 10 seconds. Otherwise it hands the
        /// still-running task to ObserveSizingStep, so a later fault is consumed, and throws a
        /// stage-named timeout.
        /// </summary>
        private static async System.Threading.Tasks.Task<T> AwaitSizingStep<T>(
            System.Threading.Tasks.Task<T> request, string stage)
        {
            if (await System.Threading.Tasks.Task.WhenAny(request,
                System.Threading.Tasks.Task.Delay(10000)) == request) return await request;
            ObserveSizingStep(request);
            throw new System.InvalidOperationException(stage + " timed out. Retry calculation.");
        }

        /// <summary>
        /// Awaits the abandoned request and discards any exception, so a late failure after a
        /// timeout is never left unobserved.
        /// </summary>
        private static async System.Threading.Tasks.Task ObserveSizingStep<T>(
            System.Threading.Tasks.Task<T> request)
        {
            try { await request; } catch (System.Exception) { }
        }

        /// <summary>
        /// Saves settings only on an actual change, so repeated toggles to the same value do not
        /// rewrite storage.
        /// </summary>
        public void SetSmartTakeProfit(bool enabled)
        {
            if (enabled == SmartTakeProfitEnabled)
                return;
            SmartTakeProfitEnabled = enabled;
            SaveTradeSettings();
        }

        /// <summary>
        /// Accepts a target only for longs, with a positive entry and a finite target above it;
        /// shorts always get 0. Entry 100 and target 105 return 105, while target 95 returns 0.
        /// </summary>
        public static float ValidManualTakeProfit(float target, float entry, bool isLong = true)
        {
            return isLong && float.IsFinite(target) && target > entry && entry > 0f ? target : 0f;
        }

        /// <summary>
        /// Yields a manual target only when smart take-profit is on and a target provider is
        /// attached; a missing provider counts as 0, which is rejected.
        /// </summary>
        float ManualTP(string symbol, float entry, bool isLong = true)
        {
            return SmartTakeProfitEnabled ? ValidManualTakeProfit(ManualTakeProfitTarget?.Invoke(symbol) ?? 0f, entry, isLong) : 0f;
        }

        /// <summary>
        /// A valid manual target wins; otherwise the default percent is applied from entry. At 2
        /// percent, entry 100 gives 102 for a long and 98 for a short. The short multiplier never
        /// drops below 0.0001, so 100 percent gives entry × 0.0001.
        /// </summary>
        public float ResolveEntryTakeProfit(string symbol, float entry, bool isLong = true)
        {
            float manual = ManualTP(symbol, entry, isLong);
            return manual > 0f ? manual
                : isLong ? entry * (1f + defaultTakeProfitPercent * 0.01f)
                : entry * Mathf.Max(0.0001f, 1f - defaultTakeProfitPercent * 0.01f);
        }

        /// <summary>
        /// Training-stack state: required comes from the caller, while enabled additionally needs
        /// paper execution. Ready and block reason are recomputed on every ConfigureTrainingStack
        /// call.
        /// </summary>
        public bool TrainingStackRequired { get; private set; }
        public bool TrainingStackEnabled => TrainingStackRequired && !RealTradingEnabled;
        public bool TrainingStackReady { get; private set; }
        public string TrainingStackAccount { get; private set; }
        public string TrainingStackBlockReason { get; private set; }
        /// <summary>
        /// On entering the mode the ordinary paper balance is saved, and on leaving it is restored,
        /// so the practice balance never leaks into normal emulation. Readiness needs a verified
        /// account, a finite non-negative balance and no open paper trade tagged with another
        /// account. Only a ready call adopts the account and balance, and switching accounts
        /// discards pending paper limits and chases.
        /// </summary>
        public void ConfigureTrainingStack(bool required, bool ready, string account,
            float balance, string syncReason = null)
        {
            if (required && !TrainingStackRequired) ordinaryEmulationBalance = balanceUsd;
            if (!required && TrainingStackRequired) balanceUsd = ordinaryEmulationBalance;
            TrainingStackRequired = required;
            TrainingStackBlockReason = null;
            if (!required) { TrainingStackReady = true; return; }
            bool foreignExposure = false;
            foreach (PaperTrade trade in activeTrades)
                if (!trade.IsReal && trade.TrainingAccountId != account) foreignExposure = true;
            TrainingStackReady = ready && !foreignExposure && !string.IsNullOrEmpty(account)
                && float.IsFinite(balance) && balance >= 0f;
            if (!TrainingStackReady)
                TrainingStackBlockReason = foreignExposure
                    ? "Close the emulator position from the previous account."
                    : syncReason ?? "Waiting for account verification. Retrying automatically.";
            else
            {
                if (TrainingStackAccount != account)
                { pendingLimits.Clear(); paperChases.Clear(); }
                TrainingStackAccount = account;
                balanceUsd = balance;
            }
        }
        /// <summary>
        /// Returns false when the mode is off or a ready account has at least 0.01 of balance.
        /// Otherwise it posts an 8-second feedback line naming the block reason and refuses the
        /// entry.
        /// </summary>
        bool TrainingStackBlocksEntry()
        {
            if (!TrainingStackEnabled || TrainingStackReady && balanceUsd >= 0.01f) return false;
            orderFeedback = "TRAINING STACK | " + (TrainingStackReady
                ? "Balance exhausted. Add Stack." : TrainingStackBlockReason);
            orderFeedbackUntil = Time.unscaledTime + 8f;
            return true;
        }

        /// <summary>
        /// Every non-empty feedback message is also written to the order command trace.
        /// </summary>
        private string orderFeedback
        {
            get => orderFeedbackValue;
            set { orderFeedbackValue = value; if (!string.IsNullOrEmpty(value)) OrderCommandTrace.Note("ui_feedback", value); }
        }

        /// <summary>
        /// Priority order: a live timed message, background order notice, pending accounting, chase
        /// status, then a real limit order with unknown status. The second timer check returns the
        /// empty timed message, which suppresses the unknown-status line until the timer expires.
        /// </summary>
        public string OrderFeedback
        {
            get
            {
                if (Time.unscaledTime < orderFeedbackUntil && !string.IsNullOrEmpty(orderFeedback))
                    return orderFeedback;
                if (!string.IsNullOrEmpty(BackgroundOrderNotice))
                    return BackgroundOrderNotice;
                if (pendingAccountingTrades.Count > 0)
                    return PendingAccountingNotice;
                if (!string.IsNullOrEmpty(ChaseStatus))
                    return ChaseStatus;
                if (Time.unscaledTime < orderFeedbackUntil)
                    return orderFeedback;
                foreach (RealOrderStateManager.RealOrderState order in RealLimitOrders)
                    if (BybitPrivateClient.OrderStatusUnknown(order))
                        return "ORDER STATUS UNKNOWN | Checking Bybit orders and history. Not confirmed cancelled or filled.";
                return string.Empty;
            }
        }

        /// <summary>
        /// In training-stack mode margin is the balance clamped to 0..100, so 250 gives 100 and 40
        /// gives 40. Writes in that mode are ignored, and real and paper modes keep separate stored
        /// values.
        /// </summary>
        public float defaultOrderMarginUsd
        {
            get { return RealExecutionSelected ? realOrderMarginUsd : TrainingStackEnabled ? Mathf.Min(100f, Mathf.Max(0f, balanceUsd)) : emulationOrderMarginUsd; }
            set { if (RealExecutionSelected) realOrderMarginUsd = value; else if (!TrainingStackEnabled) emulationOrderMarginUsd = value; }
        }

        /// <summary>
        /// Leverage is fixed at 2 under the training stack, and as with margin the setter does
        /// nothing there.
        /// </summary>
        public int defaultLeverage
        {
            get { return RealExecutionSelected ? realOrderLeverage : TrainingStackEnabled ? 2 : emulationOrderLeverage; }
            set { if (RealExecutionSelected) realOrderLeverage = value; else if (!TrainingStackEnabled) emulationOrderLeverage = value; }
        }

        /// <summary>
        /// This and the position properties below refresh the visible lists first and then report
        /// only the first visible trade.
        /// </summary>
        public bool HasPosition
        {
            get
            {
                RefreshVisibleState();
                return visibleActiveTrades.Count > 0;
            }
        }

        /// <summary>
        /// Reports long when there is no visible trade, so callers must check HasPosition first.
        /// </summary>
        public bool IsLong
        {
            get
            {
                RefreshVisibleState();
                return visibleActiveTrades.Count <= 0 || visibleActiveTrades[0].IsLong;
            }
        }

        public int ActiveTradeId
        {
            get
            {
                RefreshVisibleState();
                return visibleActiveTrades.Count > 0 ? visibleActiveTrades[0].Id : 0;
            }
        }

        public float EntryPrice
        {
            get
            {
                RefreshVisibleState();
                return visibleActiveTrades.Count > 0 ? visibleActiveTrades[0].EntryPrice : 0f;
            }
        }
        public float EntryVisualIndex
        {
            get
            {
                RefreshVisibleState();
                return visibleActiveTrades.Count > 0 ? visibleActiveTrades[0].EntryVisualIndex : 0f;
            }
        }

        public float TakeProfitPrice
        {
            get
            {
                RefreshVisibleState();
                return visibleActiveTrades.Count > 0 ? visibleActiveTrades[0].TakeProfitPrice : 0f;
            }
        }

        public float StopLossPrice
        {
            get
            {
                RefreshVisibleState();
                return visibleActiveTrades.Count > 0 ? visibleActiveTrades[0].StopLossPrice : 0f;
            }
        }

        public float PositionSize { get; private set; }
        public float MarginUsd { get; private set; }
        public float NotionalUsd { get; private set; }

        /// <summary>
        /// With no position this falls back to the default leverage for the current mode.
        /// </summary>
        public int Leverage
        {
            get
            {
                RefreshVisibleState();
                return visibleActiveTrades.Count > 0 ? visibleActiveTrades[0].Leverage : defaultLeverage;
            }
        }

        public float UnrealizedPnl { get; private set; }
        public float UnrealizedPnlPercent { get; private set; }
        public float RiskUsd { get; private set; }
        public float RewardUsd { get; private set; }
        public float RMultiple { get; private set; }
        /// <summary>
        /// Equity adds unrealized PnL to the cash balance; both can be negative.
        /// </summary>
        public float EquityUsd { get { return balanceUsd + UnrealizedPnl; } }
        public IReadOnlyList<float> ManualLevels { get { return manualLevels; } }
        public IReadOnlyList<TradeStateSimulator.PaperOrder> PendingLimits
        {
            get
            {
                RefreshVisibleState();
                return visiblePendingLimits;
            }
        }
        public IReadOnlyList<TradeStateSimulator.PaperTrade> ActiveTrades
        {
            get
            {
                RefreshVisibleState();
                return visibleActiveTrades;
            }
        }

        public IReadOnlyList<TradeStateSimulator.TradeRecord> TradeHistory { get { return tradeHistory; } }
        /// <summary>
        /// A training session always forces paper execution. Otherwise an explicit choice from
        /// SelectExecutionMode wins, and without one real mode is inferred from Bybit or BingX
        /// trading being enabled.
        /// </summary>
        public bool RealExecutionSelected =>
            !TrainingSession.Enabled && (realExecutionSelection ??
            ((bybitPrivate?.TradingEnabled ?? false) || (GetComponent<TerminalExchangeSessions>()?.BingXTradingEnabled ?? false)));
        public bool EmulationEnabled { get { return !RealExecutionSelected; } }
        public void SaveCommonSettings() { SaveTradeSettings(); }
        public void SelectExecutionMode(bool real) { realExecutionSelection = real; SaveTradeSettings(); }
        /// <summary>
        /// Narrower than RealExecutionSelected: it needs Bybit trading specifically, so real
        /// selection through BingX alone still runs the paper paths below.
        /// </summary>
        public bool RealTradingEnabled => RealExecutionSelected && bybitPrivate != null && bybitPrivate.TradingEnabled;
        /// <summary>
        /// Under a training session both clocks follow the session clock, so timestamps match the
        /// replayed data rather than wall time.
        /// </summary>
        static System.DateTime TradingNow => TrainingSession.Enabled ? System.DateTimeOffset.FromUnixTimeMilliseconds(TrainingSession.ClockMs).LocalDateTime : System.DateTime.Now;
        static long TradingClockMs => TrainingSession.Enabled ? TrainingSession.ClockMs : ExchangeClock.UtcNowMs;
        public string ExportTrainingSettings() { return JsonUtility.ToJson(BuildTradeSettingsStore()); }
        /// <summary>
        /// Counts paper limits, paper trades and Bybit chase exposure; sizing refuses to run while
        /// any exist.
        /// </summary>
        public bool HasAnyOpenExposure => pendingLimits.Count > 0 || activeTrades.Count > 0
            || (bybitPrivate != null && bybitPrivate.HasChaseExposure());
        /// <summary>
        /// Storage is initialized before audio; Start then builds the visible lists and totals from
        /// what storage loaded.
        /// </summary>
        void Awake()
        {
            InitializeStorage();
            InitializeAudio();
        }

        void Start()
        {
            RefreshVisibleState();
            RecalculateTotals();
        }

        /// <summary>
        /// Open state is saved both on quit and on disable, so a component switched off mid-session
        /// keeps its positions.
        /// </summary>
        void OnApplicationQuit()
        {
            SaveOpenTradeState();
        }
        void OnDisable() { SaveOpenTradeState(); }

        /// <summary>
        /// Exactly one driver runs the state update: the frame loop normally, or
        /// ProcessTrainingTick during a training session.
        /// </summary>
        void Update()
        {
            if (!TrainingSession.Enabled) UpdateTradeState();
        }

        public void ProcessTrainingTick()
        {
            if (TrainingSession.Enabled) UpdateTradeState();
        }

        /// <summary>
        /// Contract execution owns the positions; the simulator only shows the deals applied to
        /// it, valuing each contract trade without an exchange P&amp;L at a fresh mark.
        /// </summary>
        private void TickContractDealPresentation()
        {
            foreach (PaperTrade trade in activeTrades)
                if (!string.IsNullOrEmpty(trade.ContractScope) && !trade.HasExchangeUnrealizedPnl &&
                    TryGetFreshPaperMark(trade.Symbol, out float mark, out _))
                    UpdateTradeMetrics(trade, mark);
        }

        /// <summary>
        /// Chooses one of three paths per call: contract deal presentation, the real-account path,
        /// or the paper simulation. Each path ends by recalculating totals except the contract
        /// path, which returns after presenting.
        /// </summary>
        private void UpdateTradeState()
        {
            if (market == null)
            {
                return;
            }
            RefreshVisibleState();
            if (TerminalExchangeSessions.ContractExecutionEnabled &&
                !TrainingSession.Enabled && !market.IsOfflineTraining)
            {
                TickContractDealPresentation();
                return;
            }
            MaintainPendingAccounting();
            // Real path: reconcile and sync exchange positions, enforce the single-position
            // policy, then refresh local metrics only where the exchange gave no unrealized PnL.
            if (RealTradingEnabled)
            {
                MaintainPositionReconciliation();
                SyncRealPositions();
                MaintainSinglePositionPolicy();
                PrewarmActiveInstrument();
                for (int i = 0; i < activeTrades.Count; i++)
                {
                    PaperTrade trade = activeTrades[i];
                    float currentPrice; float priceAgeSeconds;
                    if (trade.IsReal && !trade.HasExchangeUnrealizedPnl &&
                        TryGetFreshPaperMark(trade.Symbol, out currentPrice, out priceAgeSeconds))
                        UpdateTradeMetrics(trade, currentPrice);
                }
                // Trailing and decay exits for real trades run only when the trade has a hot key
                // set and a fresh mark exists; the async call is not awaited.
                foreach (PaperTrade trade in activeTrades)
                    if (trade.IsReal && (trade.TrailingHotKey || trade.DecayHotKey) &&
                        TryGetFreshPaperMark(trade.Symbol, out float hotPrice, out _))
                        UpdateRealDynamicExitsAsync(trade, hotPrice);
                RecalculateTotals();
                return;
            }
            // Paper path: pending limits and chases may open or change trades before the exit loop
            // sees them.
            TryFillLimits();
            MaintainPaperChase();
            // Runs from the end so that a close at index i does not shift entries still to be
            // visited.
            for (int i = activeTrades.Count - 1; i >= 0; i--)
            {
                PaperTrade trade = activeTrades[i];
                if (trade.IsReal) continue;
                float currentPrice;
                float priceAgeSeconds;
                // Trades without a fresh mark are skipped entirely this tick, so a stale feed
                // never triggers an exit.
                if (!TryGetFreshPaperMark(trade.Symbol, out currentPrice, out priceAgeSeconds)) continue;
                TryFillHalfClose(trade, currentPrice);
                // With an execution book the half-close fill may have consumed the mark, so a
                // fresh one is required before evaluating exits.
                if (UsesExecutionBook && !TryGetFreshPaperMark(trade.Symbol, out currentPrice, out priceAgeSeconds)) continue;
                UpdateTradeMetrics(trade, currentPrice);
                // Records TP before dynamic exits so the close price can tell whether this tick
                // moved it.
                float previousTp = trade.TakeProfitPrice;
                ApplyDynamicExits(trade, currentPrice);
                UpdateTradeRisk(trade);
                // Take-profit is tested first, so if both levels are crossed in one tick the trade
                // closes as TP.
                bool hitTakeProfit = trade.IsLong ? currentPrice >= trade.TakeProfitPrice : currentPrice <= trade.TakeProfitPrice;
                bool hitStopLoss = trade.IsLong ? currentPrice <= trade.StopLossPrice : currentPrice >= trade.StopLossPrice;
                if (hitTakeProfit)
                {
                    LogOperation("AUTO_EXIT_TRIGGER id=" + trade.Id.ToString(CultureInfo.InvariantCulture) + " symbol=" + trade.Symbol + " reason=TP source=live price=" + FormatFloat(currentPrice) + " age=" + FormatFloat(priceAgeSeconds) + " entry=" + FormatFloat(trade.EntryPrice) + " tp=" + FormatFloat(trade.TakeProfitPrice) + " sl=" + FormatFloat(trade.StopLossPrice) + " best=" + FormatFloat(trade.BestPrice) + " decay=" + tpDecayEnabled.ToString() + " manualTp=" + trade.ManualTakeProfitOverride.ToString());
                    // Fills at the TP when using the execution book or when TP did not move this
                    // tick; otherwise at the current price. For example, unchanged TP 102 with
                    // mark 102.5 closes at 102.
                    CloseTradeAt(i, UsesExecutionBook || previousTp == trade.TakeProfitPrice ? trade.TakeProfitPrice : currentPrice, "TP");
                }
                else if (hitStopLoss)
                {
                    LogOperation("AUTO_EXIT_TRIGGER id=" + trade.Id.ToString(CultureInfo.InvariantCulture) + " symbol=" + trade.Symbol + " reason=SL source=live price=" + FormatFloat(currentPrice) + " age=" + FormatFloat(priceAgeSeconds) + " entry=" + FormatFloat(trade.EntryPrice) + " tp=" + FormatFloat(trade.TakeProfitPrice) + " sl=" + FormatFloat(trade.StopLossPrice) + " best=" + FormatFloat(trade.BestPrice) + " decay=" + tpDecayEnabled.ToString() + " manualTp=" + trade.ManualTakeProfitOverride.ToString());
                    // Stop exits always fill at the stop price, not at the mark that crossed it.
                    CloseTradeAt(i, trade.StopLossPrice, "SL");
                }
            }
            RecalculateTotals();
        }

        /// <summary>
        /// Only clears manual levels when asked; open trades and limits are untouched.
        /// </summary>
        public void ResetTrade(bool clearManualLevels = false)
        {
            if (clearManualLevels) manualLevels.Clear();
            RefreshVisibleState();
            RecalculateTotals();
        }

        /// <summary>
        /// Real mode hands cancel-and-close to the exchange client for the current symbol without
        /// awaiting it. Paper mode removes that symbol's limits and saves first. It then closes
        /// that symbol's trades at the fresh mark, so with no fresh mark the limits are gone but
        /// positions stay open.
        /// </summary>
        public void CancelAllAndClose(bool clearManualLevels = false)
        {
            if (BlockUnsupportedChartCommand()) return;
            using (new OrderCommandTrace("CancelAllAndClose_input", CurrentSymbol()))
            {
                limitPlacementGeneration++;
                placementVisuals.Clear();
                if (RealTradingEnabled)
                {
                    if (clearManualLevels) manualLevels.Clear();
                    bybitPrivate.CancelAllAndCloseAsync(CurrentSymbol());
                    LogOperation("LIVE_CANCEL_ALL symbol=" + CurrentSymbol());
                    return;
                }
                if (clearManualLevels) manualLevels.Clear();
                string symbol = CurrentSymbol();
                for (int i = pendingLimits.Count - 1; i >= 0; i--)
                    if (pendingLimits[i].Symbol == symbol) { pendingLimits.RemoveAt(i); PlayClip(cancelLimitClip, 0.3f, "CancelLimit"); }
                SaveOpenTradeState();
                LogOperation("CANCEL_ALL symbol=" + symbol);
                float currentPrice;
                float priceAgeSeconds;
                if (!TryGetFreshTradableMarkPrice(out currentPrice, out priceAgeSeconds)) return;
                for (int i = activeTrades.Count - 1; i >= 0; i--)
                    if (activeTrades[i].Symbol == symbol)
                        CloseTradeAt(i, currentPrice > 0f ? currentPrice : activeTrades[i].EntryPrice, "CANCEL");
                RecalculateTotals();
            }
        }

        /// <summary>
        /// Real mode cancels across every symbol with live limits. Paper mode clears all pending
        /// limits, chases and half-close orders regardless of symbol. The removed count includes
        /// half-close orders: two limits plus one half-close trade log 3.
        /// </summary>
        public void CancelAllLimits(bool clearManualLevels = false)
        {
            if (BlockUnsupportedChartCommand()) return;
            using (new OrderCommandTrace("CancelAllLimits_input", CurrentSymbol()))
        {
            limitPlacementGeneration++;
            placementVisuals.Clear();
            if (clearManualLevels) manualLevels.Clear();
            string symbol = CurrentSymbol();
            if (RealTradingEnabled)
            {
                int cancelled = CancelAllRealLimitSymbols(symbol);
                LogOperation("LIVE_CANCEL_LIMITS requestedSymbols=" + cancelled.ToString(CultureInfo.InvariantCulture)
                    + " fallback=" + symbol);
                return;
            }
            paperChases.Clear();
            int removed = pendingLimits.Count;
            foreach (PaperTrade trade in activeTrades) if (trade.HalfCloseQty > 0f) removed++;
            pendingLimits.Clear();
            foreach (PaperTrade trade in activeTrades) { trade.HalfCloseQty = 0f; trade.HalfClosePrice = 0f; }
            SaveOpenTradeState();
            RefreshVisibleState();
            RecalculateTotals();
            if (removed > 0) PlayClip(cancelLimitClip, 0.3f, "CancelLimit");
            LogOperation("CANCEL_LIMITS scope=all removed=" + removed.ToString(CultureInfo.InvariantCulture));
        }
        }

        /// <summary>
        /// Stops chases, then gathers symbols from pending chase entries and active limit orders,
        /// deduplicated. If none are found, the current symbol is used. Cancellations are fired
        /// without waiting, and the returned count is the number of symbols requested.
        /// </summary>
        private int CancelAllRealLimitSymbols(string fallbackSymbol)
        {
            bybitPrivate.RequestStopChases();
            HashSet<string> symbols = new HashSet<string>();
            foreach (ChaseEntry entry in bybitPrivate.ChaseEntries)
                if (entry.Pending) symbols.Add(entry.Symbol);
            RealOrderStateManager orders = bybitPrivate != null ? bybitPrivate.orderState : null;
            IReadOnlyList<RealOrderStateManager.RealOrderState> visibleOrders = orders != null ? orders.Orders : null;
            if (visibleOrders != null)
                for (int i = 0; i < visibleOrders.Count; i++)
                {
                    RealOrderStateManager.RealOrderState order = visibleOrders[i];
                    if (order != null && !string.IsNullOrEmpty(order.Symbol) && IsActiveLimitOrder(order))
                        symbols.Add(NormalizeSymbol(order.Symbol));
                }
            if (symbols.Count == 0 && !string.IsNullOrEmpty(fallbackSymbol))
                symbols.Add(NormalizeSymbol(fallbackSymbol));
            foreach (string symbol in symbols) CancelRealLimitsAsync(symbol);
            return symbols.Count;
        }
        /// <summary>
        /// Statuses still able to rest on the book, including Error and Unknown, are treated as
        /// active so that uncertain orders also get a cancel. Only Limit and CloseLimit order types
        /// qualify.
        /// </summary>
        private static bool IsActiveLimitOrder(RealOrderStateManager.RealOrderState order)
        {
            if (order.Status != RealOrderStateManager.RealOrderStatus.Accepted &&
                order.Status != RealOrderStateManager.RealOrderStatus.CancelRequested &&
                order.Status != RealOrderStateManager.RealOrderStatus.Error &&
                order.Status != RealOrderStateManager.RealOrderStatus.PartiallyFilled) return false;
            return string.Equals(order.OrderType, "Limit", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(order.OrderType, "CloseLimit", System.StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Targets the first visible trade, matching the single-position properties above.
        /// </summary>
        public void SetTakeProfit(float price)
        {
            if (BlockUnsupportedChartCommand()) return;
            RefreshVisibleState();
            if (visibleActiveTrades.Count > 0)
                SetTakeProfit(visibleActiveTrades[0].Id, price);
        }

        public void SetStopLoss(float price)
        {
            if (BlockUnsupportedChartCommand()) return;
            RefreshVisibleState();
            if (visibleActiveTrades.Count > 0)
                SetStopLoss(visibleActiveTrades[0].Id, price);
        }

        /// <summary>
        /// The local TP is clamped so it never sits on the losing side of entry: a long with entry
        /// 100 asked for 98 keeps 100. A short is held between 0.000001 and entry. In real mode a
        /// matching trade sends the clamped price for its own symbol, and the local TP changes only
        /// once the exchange accepts it. With no local match the request uses the price as given
        /// and the current symbol.
        /// </summary>
        public void SetTakeProfit(int tradeId, float price)
        {
            if (BlockUnsupportedChartCommand()) return;
            if (RealTradingEnabled)
            {
                PaperTrade target = FindTrade(tradeId);
                if (target != null)
                {
                    SetRealTakeProfitAsync(target, target.IsLong
                        ? Mathf.Max(target.EntryPrice, price)
                        : Mathf.Clamp(price, 0.000001f, target.EntryPrice));
                    return;
                }
                bybitPrivate.SetTradingStopAsync(CurrentSymbol(), price, 0f);
                LogOperation("LIVE_TP_SET symbol=" + CurrentSymbol() + " price=" + FormatFloat(price));
                return;
            }
            PaperTrade trade = FindTrade(tradeId);
            if (trade == null) return;
            trade.TakeProfitPrice = trade.IsLong
                ? Mathf.Max(trade.EntryPrice, price)
                : Mathf.Clamp(price, 0.000001f, trade.EntryPrice);
            trade.InitialTakeProfitPrice = trade.TakeProfitPrice;
            trade.ManualTakeProfitOverride = true;
            LogOperation("TP_SET id=" + trade.Id + " symbol=" + trade.Symbol + " price=" + FormatFloat(trade.TakeProfitPrice));
            UpdateTradeRisk(trade);
            RecalculateTotals();
            SaveOpenTradeState();
        }

        /// <summary>
        /// The local TP changes only after the exchange accepts it and the position is still in the
        /// active list.
        /// </summary>
        private async System.Threading.Tasks.Task SetRealTakeProfitAsync(PaperTrade position, float price)
        {
            bool accepted = await bybitPrivate.SetTradingStopAsync(position.Symbol, price, 0f);
            LogOperation("LIVE_TP_SET symbol=" + position.Symbol + " price=" + FormatFloat(price)
                + " accepted=" + accepted);
            if (!accepted || !activeTrades.Contains(position)) return;
            position.TakeProfitPrice = price;
            position.InitialTakeProfitPrice = price;
            position.ManualTakeProfitOverride = true;
            UpdateTradeRisk(position); RecalculateTotals(); SaveOpenTradeState();
        }

        /// <summary>
        /// A stop is accepted only for a known trade with a fresh mark and a price that passes
        /// IsValidStopPrice against that mark. Invalid requests return silently.
        /// </summary>
        public void SetStopLoss(int tradeId, float price)
        {
            if (BlockUnsupportedChartCommand()) return;
            PaperTrade requestedTrade = FindTrade(tradeId);
            if (requestedTrade == null ||
                !TryGetFreshPaperMark(requestedTrade.Symbol, out float stopMark, out _) ||
                !IsValidStopPrice(requestedTrade.IsLong, price, stopMark)) return;
            if (RealTradingEnabled)
            {
                SetRealStopAsync(requestedTrade, price);
                return;
            }
            PaperTrade trade = FindTrade(tradeId);
            if (trade == null) return;
            trade.StopLossPrice = price;
            LogOperation("SL_SET id=" + trade.Id + " symbol=" + trade.Symbol + " price=" + FormatFloat(trade.StopLossPrice));
            UpdateTradeRisk(trade);
            RecalculateTotals();
            SaveOpenTradeState();
        }
        /// <summary>
        /// The local stop changes only after the exchange accepts it and the position is still in
        /// the active list. A rejected or late reply therefore never rewrites a closed or replaced
        /// trade.
        /// </summary>
        private async System.Threading.Tasks.Task SetRealStopAsync(PaperTrade position, float price)
        {
            bool accepted = await bybitPrivate.SetTradingStopAsync(position.Symbol, 0f, price);
            LogOperation("LIVE_SL_SET symbol=" + position.Symbol + " price=" + FormatFloat(price)
                + " accepted=" + accepted);
            if (!accepted || !activeTrades.Contains(position)) return;
            position.StopLossPrice = price;
            UpdateTradeRisk(position); RecalculateTotals(); SaveOpenTradeState();
        }

        /// <summary>
        /// Both percents are clamped to 0.01..100, and nothing is saved when both already match
        /// approximately.
        /// </summary>
        public void SetDefaultExitPercents(float takeProfitPercent, float stopLossPercent)
        {
            float clampedTakeProfit = Mathf.Clamp(takeProfitPercent, 0.01f, 100f);
            float clampedStopLoss = Mathf.Clamp(stopLossPercent, 0.01f, 100f);
            if (Mathf.Approximately(defaultTakeProfitPercent, clampedTakeProfit) &&
                Mathf.Approximately(defaultStopLossPercent, clampedStopLoss))
            {
                return;
            }
            defaultTakeProfitPercent = clampedTakeProfit;
            defaultStopLossPercent = clampedStopLoss;
            SaveTradeSettings();
        }

        public void SetLimitStopLossPercent(float stopLossPercent)
        {
            float clamped = Mathf.Clamp(stopLossPercent, 0.01f, 100f);
            if (Mathf.Approximately(limitStopLossPercent, clamped))
            {
                return;
            }
            limitStopLossPercent = clamped;
            SaveTradeSettings();
        }
        /// <summary>
        /// NaN and infinity are ignored. In paper mode margin is capped by balance (balance 30 with
        /// a 50 request gives 30), with a floor of 0.01 even at zero balance. Leverage is clamped
        /// to 1..20, so 25 becomes 20.
        /// </summary>
        public void SetOrderDefaults(float marginUsd, int leverage)
        {
            if (float.IsNaN(marginUsd) || float.IsInfinity(marginUsd)) return;
            float clampedMargin = Mathf.Clamp(marginUsd, 0.01f,
                RealExecutionSelected ? 1000000000000f : Mathf.Max(0.01f, balanceUsd));
            int clampedLeverage = Mathf.Clamp(leverage, 1, 20);
            CommitOrderDefaults(clampedMargin, clampedLeverage);
        }
    }
}
