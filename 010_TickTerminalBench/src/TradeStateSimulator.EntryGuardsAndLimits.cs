/*
 * Guards and executes new entries, keeping one position at a time, and simulates fills of paper
 * limit orders. Entry paths first pass BlockAdditionalEntry. They then track their in-flight work
 * in shared sets (marketEntryRequests, placementVisuals, cancellingSymbols, limitMoves), which the
 * guard and the cleanup loop read back. Real limit orders and market entries capture the wallet
 * generation and limitPlacementGeneration. MaintainSinglePositionPolicy bumps
 * limitPlacementGeneration when a position appears, which voids their placement predicates. Paper
 * limits fill from live sell trades through ObservePaperMaker. Fee estimates from real history
 * feed reward/risk figures, and a fingerprint decides whether a sizing preview is still current.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Lynx.Trading;
using Lynx.Trading.Execution;
using Lynx.ChartData.Contracts;
using Lynx.ChartData.Canonical;
using Lynx.Cache.Streaming;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class TradeStateSimulator : MonoBehaviour
    {
        /// <summary>
        /// Returns true when a new entry must not be sent, and sets the feedback text as it does
        /// so. The checks run in a fixed order, so the first blocker found sets the message the
        /// user sees: chart support, then account access, then the training stack, then unresolved
        /// real orders, then results still syncing, then open exposure.
        /// </summary>
        bool BlockAdditionalEntry()
        {
            if (BlockUnsupportedChartCommand())
            {
                return true;
            }

            LicenseClient? license = LicenseClient.Current;
            // Because && binds tighter than ||, a null license never blocks here; only the welcome
            // overlay can. Outside a training session, a present license blocks when it lacks the
            // permission for the active mode, real or paper.
            if (!TrainingSession.Enabled &&
                (TerminalOverlay.WelcomeBlocksInput || license != null &&
                    !(RealTradingEnabled ? license.CanUseRealTrading : license.CanUsePaperTrading)))
            {
                orderFeedback = "ENTRY NOT SENT | Trading access is not available for this account.";
                orderFeedbackUntil = Time.unscaledTime + 8;
                OrderCommandTrace.Reject("account_entry_permission_required");
                return true;
            }

            if (TrainingStackBlocksEntry()) return true;
            if (RealTradingEnabled)
            {
                // A pending cancellation or any unresolved entry order on the exchange blocks
                // every symbol, not only the current one.
                bool unresolved = bybitPrivate.HasPendingCancellation;
                if (bybitPrivate.orderState != null)
                {
                    foreach (RealOrderStateManager.RealOrderState order in bybitPrivate.orderState.Orders)
                    {
                        unresolved |= IsUnresolvedEntry(order);
                    }
                }
                if (unresolved)
                {
                    orderFeedback = "ENTRY BLOCKED | previous order or cancellation not confirmed by Bybit";
                    orderFeedbackUntil = Time.unscaledTime + 10;
                    LogOperation("ENTRY_BLOCKED_UNRESOLVED_ORDER");
                    return true;
                }
            }

            // A closed trade whose accounting has not finished blocks a new entry only on the same
            // symbol.
            foreach (PaperTrade trade in pendingAccountingTrades)
            {
                if (trade.Symbol == CurrentSymbol())
                {
                    orderFeedback = "ENTRY NOT SENT | prior result is still syncing for " + trade.Symbol;
                    orderFeedbackUntil = Time.unscaledTime + 8;
                    return true;
                }
            }
            // Entry is allowed only with no position in the current mode and no in-flight market
            // entry. In real mode, there must also be no pending entry-limit cleanup and no chase
            // exposure; the last two checks are skipped in paper mode.
            if (!HasPositionInCurrentMode && (!RealTradingEnabled || !entryCleanupRequired) && marketEntryRequests.Count == 0 && (!RealTradingEnabled || !bybitPrivate.HasChaseExposure(null))) return false;
            return Blocked("ENTRY BLOCKED | position open or entry cancellation in progress");

            bool Blocked(string message)
            {
                orderFeedback = message;
                orderFeedbackUntil = Time.unscaledTime + 8;
                LogOperation("ENTRY_BLOCKED_SINGLE_POSITION");
                return true;
            }
        }

        /// <summary>
        /// Sends one real market entry with the stored margin, leverage and take-profit defaults.
        /// While the request is in flight, the symbol sits in marketEntryRequests, which keeps
        /// BlockAdditionalEntry refusing further entries.
        /// </summary>
        async Task SubmitSingleMarketAsync(
            string symbol,
            bool isLong,
            float sl,
            float price)
        {
            marketEntryRequests.Add(symbol);
            // Both generations are captured before the await. The predicate passed below turns
            // false once the wallet changes, a position appears (which bumps
            // limitPlacementGeneration), or real trading is switched off.
            int accountGeneration = bybitPrivate.Wallet.Generation;
            int generation = limitPlacementGeneration;
            try
            {
                if (!await bybitPrivate.PlaceMarketAsync(
                        symbol,
                        isLong,
                        defaultOrderMarginUsd,
                        defaultLeverage,
                        defaultTakeProfitPercent,
                        sl,
                        price,
                        () => RealTradingEnabled &&
                              bybitPrivate.Wallet.Generation == accountGeneration &&
                              generation == limitPlacementGeneration &&
                              !HasPositionInCurrentMode,
                        ManualTP(symbol, price, isLong)))
                {
                    // A false return reports the client's own status text; exceptions are only
                    // logged, and the finally block always releases the in-flight marker.
                    orderFeedback = bybitPrivate.Status;
                    orderFeedbackUntil = Time.unscaledTime + 10;
                }
            }
            catch (System.Exception exception) { LogOperation("LIVE_MARKET_FAILED " + symbol + " " + exception.GetType().Name); }
            finally { marketEntryRequests.Remove(symbol); }
        }
        /// <summary>
        /// Starts instrument-rule preparation for the active legacy-venue chart and every other
        /// legacy-venue tab. The tasks are not awaited.
        /// </summary>
        void PrewarmActiveInstrument()
        {
            if (bybitPrivate?.instrumentRules == null || !market.HasActiveSymbol ||
                !market.IsLegacyBybitChart)
            {
                return;
            }

            // Throttles repeat calls on the same symbol to once per second; switching symbols
            // prepares at once.
            if (market.CurrentSymbol == preparedChartSymbol && Time.unscaledTime < nextRulePrewarm)
            {
                return;
            }

            preparedChartSymbol = market.CurrentSymbol;
            nextRulePrewarm = Time.unscaledTime + 1;
            bybitPrivate.PrepareInstrumentAsync(market.CurrentSymbol, defaultLeverage);
            for (int index = 0; index < market.SymbolCount; index++)
            {
                string symbol = market.GetSymbol(index);
                if (market.GetTabContext(index).Instrument.Venue.Equals(
                        LegacyBybitMarket.Venue) &&
                    symbol != market.CurrentSymbol)
                {
                    bybitPrivate.PrepareInstrumentAsync(symbol, defaultLeverage);
                }
            }
        }

        /// <summary>
        /// Runs each frame to hold the single-position rule. On the frame a position first appears,
        /// it bumps limitPlacementGeneration so pending placement predicates fail, and marks entry
        /// limits for cleanup.
        /// </summary>
        void MaintainSinglePositionPolicy()
        {
            bool hasPosition = HasPositionInCurrentMode;
            if (hasPosition && !hadRealPosition)
            {
                limitPlacementGeneration++;
                entryCleanupRequired = true;
                LogOperation("ENTRY_INTERLOCK position_detected cancel_all_entry_limits");
            }
            hadRealPosition = hasPosition;
            // Cleanup runs at most once at a time and no sooner than two seconds after the
            // previous run ends. It repeats while a position exists or cleanup is still required.
            if ((hasPosition || entryCleanupRequired) && !entryCleanupRunning &&
                Time.unscaledTime >= nextEntryCleanup)
            {
                CleanupEntryLimitsAsync();
            }
        }

        /// <summary>
        /// Cancels entry limits on all symbols. It keeps entryCleanupRequired true until
        /// cancellation is confirmed and no limit submission is still in flight.
        /// </summary>
        async Task CleanupEntryLimitsAsync()
        {
            entryCleanupRunning = true;
            int accountGeneration = bybitPrivate.Wallet.Generation;
            try
            {
                bool confirmed = await bybitPrivate.CancelEntryLimitsAcrossSymbolsAsync();
                // If the wallet generation changed during the await, the result belongs to a
                // different account and is dropped. The flags are left as they were, but the
                // finally block still runs.
                if (accountGeneration != bybitPrivate.Wallet.Generation) return;
                entryCleanupRequired = !confirmed || placementVisuals.Count > 0;
                if (!confirmed)
                {
                    orderFeedback = "ENTRY CANCELLATION NOT CONFIRMED | retrying; new entries blocked";
                    orderFeedbackUntil = Time.unscaledTime + 10;
                }
                LogOperation("ENTRY_CLEANUP confirmed=" + confirmed);
            }
            catch (System.Exception exception)
            {
                entryCleanupRequired = true;
                LogOperation("ENTRY_CLEANUP_FAILED " + exception.GetType().Name);
            }
            finally
            {
                entryCleanupRunning = false;
                // Sets the two-second spacing that MaintainSinglePositionPolicy waits for before
                // retrying.
                nextEntryCleanup = Time.unscaledTime + 2;
            }
        }

        /// <summary>
        /// Builds a paper limit order and arms its maker progress. Along the way it moves the
        /// trade-event subscription to the current market instance, so fills come only from the
        /// market now shown.
        /// </summary>
        PaperOrder CreatePaperOrder(
            int id, string symbol, bool isLong, float price, float margin, int leverage,
            long lifetime = 0, bool smart = false, float stop = -1)
        {
            if (makerMarket != market)
            {
                if (makerMarket != null) makerMarket.InstrumentExecutionTrade -= ObserveInstrumentPaperMaker;
                makerMarket = market;
                if (makerMarket != null) makerMarket.InstrumentExecutionTrade += ObserveInstrumentPaperMaker;
            }
            PaperOrder order = new PaperOrder(id, symbol, isLong, price, margin, leverage, lifetime, smart, stop);
            ExecutionBook book = market?.GetExecutionBook(symbol);
            // AfterMs is the time before which trades cannot fill the order, because
            // ObservePaperMaker skips ticks at or before it. For scoped instruments it is the
            // book's exchange time plus its age rounded up to whole ms (ExchangeMs 1000, Age
            // 0.0014 gives 1002); otherwise it is the exchange clock now.
            order.Maker.AfterMs = PaperInstrumentIdentity.IsScoped(symbol) && book != null
                ? book.ExchangeMs + (long)Math.Ceiling(book.Age * 1000)
                : ExchangeClock.UtcNowMs;
            order.Maker.Active = true;
            return order;
        }

        /// <summary>
        /// Unhooks the trade event so the market holds no reference to this destroyed component.
        /// </summary>
        void OnDestroy()
        {
            if (makerMarket != null) makerMarket.InstrumentExecutionTrade -= ObserveInstrumentPaperMaker;
        }

        /// <summary>
        /// Returns the base quantity the order must accumulate to count as filled: margin clamped
        /// to between 0.01 and the balance, times leverage clamped to 1..20, divided by the limit
        /// price. For example, margin 50, balance 200, leverage 10 and price 25000 give 500 / 25000
        /// = 0.02. The training stack uses the default margin and a fixed 2x.
        /// </summary>
        double PaperMakerTarget(PaperOrder order)
        {
            float margin = TrainingStackEnabled ? defaultOrderMarginUsd : order.MarginUsd;
            int multiplier = TrainingStackEnabled ? 2 : order.Leverage;
            return (double)(Mathf.Clamp(margin, .01f, Mathf.Max(.01f, balanceUsd)) * Mathf.Clamp(multiplier, 1, 20)) / order.Price;
        }

        bool PaperMakerComplete(PaperOrder order)
        {
            // The 1e-8 slack lets a quantity that is short only by floating-point rounding still
            // count as complete.
            return order.Maker.Active && order.Maker.Quantity + 1e-8 >= PaperMakerTarget(order);
        }

        void ObserveInstrumentPaperMaker(InstrumentKey instrument, MarketTick tick)
        {
            // Offline training keys orders by bare symbol; live data keys them by the scoped
            // instrument identity, which must match order.Symbol.
            string key = market?.IsOfflineTraining == true ? instrument.Symbol : PaperInstrumentIdentity.Key(instrument);
            ObservePaperMaker(key, tick);
        }

        /// <summary>
        /// Fills paper long limits from trade ticks. It applies only in paper mode with no open
        /// position, and only to sell-side ticks at or below the order price. Each tick's size is
        /// shared out across matching orders, newest first.
        /// </summary>
        void ObservePaperMaker(string symbol, MarketTick tick)
        {
            if (TerminalExchangeSessions.ContractExecutionEnabled && !TrainingSession.Enabled &&
                market?.IsOfflineTraining != true) return;
            if (RealTradingEnabled || !UsesExecutionBook || HasPositionInCurrentMode ||
                tick.IsBuy || (!PaperInstrumentIdentity.IsScoped(symbol) && !ExchangeClock.IsReady) ||
                (TrainingStackEnabled && !TrainingStackReady)) return;
            long now = ExchangeClock.UtcNowMs;
            // Ticks with zero, negative or non-finite size are ignored before any fill.
            if (tick.Size <= 0 || !float.IsFinite(tick.Size)) return;
            if (PaperInstrumentIdentity.IsScoped(symbol))
            {
                ExecutionBook? book = market?.GetExecutionBook(symbol);
                // Stale trades do not fill. Scoped instruments reject trades more than 1.5 s old
                // by the book; others need a tick time no more than 1 s ahead of, or 1.5 s behind,
                // the exchange clock.
                if (book == null || book.TradeAgeSeconds(tick.TimeMs) > 1.5f) return;
            }
            else if (tick.TimeMs > now + 1000 || now - tick.TimeMs > 1500) return;
            double remaining = tick.Size;
            for (int index = pendingLimits.Count - 1;
                index >= 0 && remaining > 0; index--)
            {
                PaperOrder order = pendingLimits[index];
                PaperMakerProgress progress = order.Maker;
                // An order is skipped if it is inactive, short, on another symbol, or placed at or
                // after the tick time, or if the tick prices above the limit. It is also skipped
                // if it belongs to an earlier chart lifetime of the symbol.
                if (!progress.Active || !order.IsLong || order.Symbol != symbol ||
                    tick.TimeMs <= progress.AfterMs || tick.Price > order.Price ||
                    market.GetChartLifetimeId(symbol) != order.ChartLifetimeId) continue;
                if (paperChases.TryGetValue(order.Id, out ChaseEntry chase) && chase.Expired(ChaseNow)) continue;
                // Each order takes only what it still needs. Tick size 0.05 against two orders
                // needing 0.02 and 0.04 fills the newer one fully and gives 0.03 to the older one.
                double required = Math.Max(0, PaperMakerTarget(order) - progress.Quantity);
                double fill = Math.Min(remaining, required);
                progress.Quantity += fill;
                progress.LastTradeMs = tick.TimeMs;
                remaining -= fill;
                if (PaperMakerComplete(order)) break;
            }
        }

        /// <summary>
        /// True only for inputs that are otherwise valid in real execution, under a validated
        /// license with a positive notional cap and no unlimited flag, when margin × leverage
        /// exceeds the cap by more than 0.0001. Margin 100 at 10x is 1000 against a cap of 500, so
        /// it exceeds.
        /// </summary>
        internal bool ExceedsOrderLicenseLimit(float margin, int leverage, LicenseClient? license)
        {
            return RealExecutionSelected && float.IsFinite(margin) &&
                margin >= .01f && margin <= 1e12f && leverage >= 1 && leverage <= 20 &&
                license != null && license.IsValidated && !license.UnlimitedTrading &&
                license.MaxOrderNotionalUsd > 0 &&
                (double)margin * leverage > license.MaxOrderNotionalUsd + .0001d;
        }

        /// <summary>
        /// Validates and stores a new default margin and leverage, returning false with a reason
        /// for the first failed check. Real execution also requires a verified license that allows
        /// real trading and stays within the notional cap; paper requires the margin to fit the
        /// emulator balance.
        /// </summary>
        public bool TryApplyOrderDefaults(float margin, int leverage, LicenseClient? license, out string reason)
        {
            reason = string.Empty;
            if (TrainingStackEnabled)
            {
                reason = "Training Stack: margin up to 100 USDT, leverage fixed at 2x.";
                return false;
            }
            if (!float.IsFinite(margin) || margin < .01f || margin > 1e12f ||
                leverage < 1 || leverage > 20)
            {
                reason = "Enter a valid margin (at least 0.01 USDT) and leverage from 1 to 20.";
                return false;
            }
            if (RealExecutionSelected)
            {
                if (license == null || !license.IsValidated)
                {
                    reason = "License is not verified. Retry after connecting.";
                    return false;
                }
                if (RealExecutionSelected && !license.CanUseRealTrading)
                {
                    reason = "License does not allow real trading.";
                    return false;
                }
                if (ExceedsOrderLicenseLimit(margin, leverage, license))
                {
                    // The suggested margin is cap / leverage, so a 500 USDT cap at x10 suggests
                    // 50.
                    reason = "Maximum order: " + license.MaxOrderNotionalUsd
                        .ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) +
                        " USDT. At x" + leverage + ", maximum margin: " +
                        (license.MaxOrderNotionalUsd / leverage).ToString("0.##",
                            System.Globalization.CultureInfo.InvariantCulture) + " USDT.";
                    return false;
                }
            }

            if (!RealExecutionSelected && margin > balanceUsd)
            {
                reason = "Margin exceeds emulator balance.";
                return false;
            }

            SetOrderDefaults(margin, leverage);
            // The success text reads the stored defaults after SetOrderDefaults rather than the
            // arguments.
            reason = "APPLIED | Order " +
                (defaultOrderMarginUsd * defaultLeverage)
                    .ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " USDT";
            return true;
        }

        public IReadOnlyList<LimitPlacementVisual> PlacementVisuals => placementVisuals;

        public float RealLimitDisplayPrice(RealOrderStateManager.RealOrderState order)
        {
            // While a move is pending, the chart shows the requested price instead of the
            // exchange's price. A null OrderLinkId is looked up as an empty key.
            return limitMoves.TryGetValue(order.OrderLinkId ?? "", out LimitMoveIntent intent)
                ? intent.Price
                : order.Price;
        }

        public bool RealLimitIsPending(RealOrderStateManager.RealOrderState order)
        {
            return order.Status == RealOrderStateManager.RealOrderStatus.SubmitPending ||
                order.Status == RealOrderStateManager.RealOrderStatus.Error ||
                order.Status == RealOrderStateManager.RealOrderStatus.CancelRequested ||
                limitMoves.ContainsKey(order.OrderLinkId ?? "");
        }

        /// <summary>
        /// Queues a price move for a visible real limit on the current chart. Repeat calls while a
        /// move is running only update the intent's target, and the single running loop picks it
        /// up.
        /// </summary>
        public void MoveRealLimit(string id, float price)
        {
            if (BlockUnsupportedChartCommand()) return;

            if (!RealTradingEnabled || WindowsTimePrompt.BlocksInput || TerminalUpdateManager.InstallationRequested ||
                price <= 0 || float.IsNaN(price) || float.IsInfinity(price)) return;
            RealOrderStateManager.RealOrderState? order = bybitPrivate.FindLimitOrder(id);
            if (UsesExecutionBook && !QuoteBook(CurrentSymbol(), true, 0, false, false, out _, out _, 0))
            {
                orderFeedback = "MOVE NOT SENT | " + ExecutionBlockReason;
                orderFeedbackUntil = Time.unscaledTime + 10;
                return;
            }
            // Chase children, orders on a symbol being cancelled, and orders not accepted,
            // partially filled or pending submission are left untouched.
            if (order == null || IsChaseChild(order) || !IsVisibleRealLimit(order, CurrentSymbol()) ||
                cancellingSymbols.Contains(order.Symbol) ||
                (order.Status != RealOrderStateManager.RealOrderStatus.Accepted &&
                 order.Status != RealOrderStateManager.RealOrderStatus.PartiallyFilled &&
                 order.Status != RealOrderStateManager.RealOrderStatus.SubmitPending)) return;
            if (!limitMoves.TryGetValue(id, out LimitMoveIntent? intent))
                limitMoves[id] = intent = new LimitMoveIntent();
            intent.Propose(price);
            if (!intent.Running) RunLimitMoveAsync(order, intent);
        }

        /// <summary>
        /// Sends amendments until the exchange holds the latest requested price, or until real
        /// trading stops or a cancel for the symbol begins. It then hands confirmation off to
        /// CompleteLimitMoveAsync.
        /// </summary>
        async Task RunLimitMoveAsync(RealOrderStateManager.RealOrderState order, LimitMoveIntent intent)
        {
            using OrderCommandTrace commandTrace = new OrderCommandTrace("move_limit_input", order.Symbol);
            OrderCommandTrace.Note("move_intent", $"link={order.OrderLinkId} price={intent.Price.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            intent.Running = true;
            try
            {
                // An order still pending submission is polled every 20 ms for up to 15 s. On
                // timeout, the intent is left unconfirmed so the display keeps the requested
                // price.
                double waitUntil = Time.realtimeSinceStartupAsDouble + 15;
                while (order.Status == RealOrderStateManager.RealOrderStatus.SubmitPending && RealTradingEnabled && !cancellingSymbols.Contains(order.Symbol))
                {
                    if (Time.realtimeSinceStartupAsDouble >= waitUntil)
                    {
                        intent.Unconfirmed = true;
                        OrderCommandTrace.Note("move_unconfirmed", $"submit_pending_timeout link={order.OrderLinkId}");
                        return;
                    }
                    await Task.Delay(20);
                }
                while (RealTradingEnabled && !cancellingSymbols.Contains(order.Symbol))
                {
                    // The revision read here tells whether the user proposed a newer price while
                    // this amend was in flight.
                    int revision = intent.Revision;
                    orderFeedback = order.Symbol + " | MOVING LIMIT...";
                    orderFeedbackUntil = Time.unscaledTime + 15;
                    var result = await bybitPrivate.SubmitLimitAmendAsync(order.OrderLinkId, intent.Price);
                    orderFeedback = order.Symbol + " | " + result.Message;
                    orderFeedbackUntil = Time.unscaledTime + 12;
                    LogOperation("LIVE_LIMIT_MOVE_RESULT " + orderFeedback);
                    if (!result.Accepted)
                    {
                        // A rejection is retried at once only if a newer price exists and the
                        // order is still visible and not being cancelled. Other rejections drop
                        // the intent so the display falls back to the exchange price. A failure
                        // that is not a rejection keeps the intent as unconfirmed.
                        if (result.Rejected && intent.HasNewer(revision) &&
                            IsVisibleRealLimit(order, order.Symbol) &&
                            order.Status != RealOrderStateManager.RealOrderStatus.CancelRequested) continue;
                        if (!result.Rejected) intent.Unconfirmed = true;
                        else limitMoves.Remove(order.OrderLinkId);
                        return;
                    }
                    // When no newer price arrived, confirmation runs without being awaited so the
                    // loop can exit. When one did arrive, the loop sends it next.
                    if (!intent.HasNewer(revision))
                    {
                        intent.Unconfirmed = true;
                        CompleteLimitMoveAsync(order, intent, revision, result);
                        return;
                    }
                }
            }
            catch (System.Exception exception)
            {
                // Errors raised while the symbol is being cancelled are expected and leave the
                // feedback as it is.
                if (!cancellingSymbols.Contains(order.Symbol) &&
                    order.Status != RealOrderStateManager.RealOrderStatus.CancelRequested)
                {
                    intent.Unconfirmed = true;
                    orderFeedback = order.Symbol + " | MOVE NOT CONFIRMED | " + exception.GetType().Name;
                    orderFeedbackUntil = Time.unscaledTime + 15;
                }
            }
            finally { intent.Running = false; }
        }

        /// <summary>
        /// Waits for the exchange to confirm an accepted amend. The outcome is ignored if a newer
        /// price was proposed or the intent was replaced or removed meanwhile.
        /// </summary>
        async Task CompleteLimitMoveAsync(
            RealOrderStateManager.RealOrderState order, LimitMoveIntent intent, int revision,
            BybitPrivateClient.AmendReceipt receipt)
        {
            try
            {
                var result = await bybitPrivate.ConfirmLimitAmendAsync(receipt);
                if (intent.HasNewer(revision) ||
                    !limitMoves.TryGetValue(order.OrderLinkId, out LimitMoveIntent? current) || current != intent) return;
                // Otherwise the intent stays unconfirmed, and RealLimitOrders clears it once the
                // exchange price matches.
                if (result.confirmed || result.closed || !IsVisibleRealLimit(order, order.Symbol))
                    limitMoves.Remove(order.OrderLinkId);
                orderFeedback = order.Symbol + " | " + result.message;
                orderFeedbackUntil = Time.unscaledTime + 12;
            }
            catch (System.Exception exception)
            {
                if (intent.HasNewer(revision) || !limitMoves.ContainsKey(order.OrderLinkId)) return;
                orderFeedback = order.Symbol + " | MOVE NOT CONFIRMED | " + exception.GetType().Name;
                orderFeedbackUntil = Time.unscaledTime + 12;
            }
        }

        /// <summary>
        /// cancellingSymbols acts as a per-symbol lock: a second cancel for the same symbol is
        /// refused while one runs. MoveRealLimit and RunLimitMoveAsync stop moves on that symbol
        /// until it is released.
        /// </summary>
        async Task CancelRealLimitsAsync(string symbol)
        {
            if (!cancellingSymbols.Add(symbol))
            {
                orderFeedback = symbol + " | CANCEL IN PROGRESS | waiting for Bybit";
                orderFeedbackUntil = Time.unscaledTime + 10;
                LogOperation("LIVE_CANCEL_BUSY symbol=" + symbol);
                return;
            }
            orderFeedback = symbol + " | CANCELLING LIMITS...";
            orderFeedbackUntil = Time.unscaledTime + 30;
            try { await bybitPrivate.CancelAllAsync(symbol, true); orderFeedback = symbol + " | " + bybitPrivate.Status; }
            catch (System.Exception exception) { orderFeedback = symbol + " | CANCEL NOT CONFIRMED | " + exception.GetType().Name; }
            finally { cancellingSymbols.Remove(symbol);
            orderFeedbackUntil = Time.unscaledTime + 15;
            LogOperation("LIVE_CANCEL_RESULT " + orderFeedback); }
        }

        /// <summary>
        /// Rebuilds the shared visibleRealLimits list on every read, so callers must not keep it
        /// across reads. While iterating, it clears intents the exchange has caught up with and
        /// intents of orders that are cancelled, filled or rejected.
        /// </summary>
        public IReadOnlyList<RealOrderStateManager.RealOrderState> RealLimitOrders
        {
            get
            {
                visibleRealLimits.Clear();
                if (!RealTradingEnabled || bybitPrivate.orderState == null) return visibleRealLimits;
                foreach (RealOrderStateManager.RealOrderState order in bybitPrivate.orderState.Orders)
                {
                    if (limitMoves.TryGetValue(order.OrderLinkId ?? "", out LimitMoveIntent? intent) &&
                        intent.Unconfirmed && !intent.Running &&
                        order.Status == RealOrderStateManager.RealOrderStatus.Accepted)
                    {
                        float expected = bybitPrivate.instrumentRules != null
                            ? bybitPrivate.instrumentRules.NormalizePrice(order.Symbol, intent.Price)
                            : intent.Price;
                        // Match tolerance is relative, with a floor of 1e-10. An expected price of
                        // 100 allows a difference of 1e-5.
                        float tolerance = Math.Max(1e-10f, Math.Abs(expected) * 1e-07f);
                        if (Math.Abs(order.Price - expected) <= tolerance) limitMoves.Remove(order.OrderLinkId);
                    }
                    if (IsVisibleRealLimit(order, CurrentSymbol())) visibleRealLimits.Add(order);
                    if (order.Status == RealOrderStateManager.RealOrderStatus.Cancelled ||
                        order.Status == RealOrderStateManager.RealOrderStatus.Filled ||
                        order.Status == RealOrderStateManager.RealOrderStatus.Rejected)
                        limitMoves.Remove(order.OrderLinkId ?? "");
                }
                return visibleRealLimits;
            }
        }
        /// <summary>
        /// A limit is shown for the given symbol (compared case-insensitively) when its price is
        /// positive and it is pending, errored, live, partially filled or being cancelled.
        /// </summary>
        public static bool IsVisibleRealLimit(RealOrderStateManager.RealOrderState? order, string symbol)
        {
            return order != null && string.Equals(order.Symbol, symbol, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(order.OrderType, "Limit", StringComparison.OrdinalIgnoreCase) && order.Price > 0 &&
                (order.Status == RealOrderStateManager.RealOrderStatus.SubmitPending ||
                 order.Status == RealOrderStateManager.RealOrderStatus.Error ||
                 order.Status == RealOrderStateManager.RealOrderStatus.Accepted ||
                 order.Status == RealOrderStateManager.RealOrderStatus.PartiallyFilled ||
                 order.Status == RealOrderStateManager.RealOrderStatus.CancelRequested);
        }

        /// <summary>
        /// Sends a real limit entry and shows a placeholder visual at the price until the request
        /// settles. The visual keeps entry cleanup pending, and the callback or the finally block
        /// removes it.
        /// </summary>
        async Task SubmitRealLimitAsync(string symbol, float price, bool isLong, float slPercent, A02LatencyTelemetry? latency = null)
        {
            latency?.HandOff();
            LimitPlacementVisual visual = new LimitPlacementVisual { Symbol = symbol, Price = price };
            placementVisuals.Add(visual);
            int placementGeneration = limitPlacementGeneration;
            int accountGeneration = bybitPrivate.Wallet.Generation;
            orderFeedback = symbol + " | LIMIT SENDING...";
            orderFeedbackUntil = Time.unscaledTime + 15;
            try
            {
                bool submitted = await bybitPrivate.PlaceLimitAsync(
                    symbol, price, isLong, defaultOrderMarginUsd, defaultLeverage,
                    defaultTakeProfitPercent, slPercent,
                    () => placementVisuals.Remove(visual),
                    () => placementGeneration == limitPlacementGeneration &&
                        accountGeneration == bybitPrivate.Wallet.Generation && RealTradingEnabled &&
                        !HasPositionInCurrentMode, ManualTP(symbol, price, isLong),
                    latency);
                latency?.RequestReturned(submitted);
                orderFeedback = symbol + (submitted ? " | LIMIT REQUEST ACCEPTED | " : " | LIMIT NOT CONFIRMED | ") + bybitPrivate.Status;
            }
            catch (System.Exception exception)
            { latency?.RequestReturned(false); orderFeedback = symbol + " | LIMIT NOT CONFIRMED | " + exception.GetType().Name; }
            finally { placementVisuals.Remove(visual); }
            orderFeedbackUntil = Time.unscaledTime + 12;
            LogOperation("LIVE_LIMIT_RESULT " + orderFeedback);
        }

        /// <summary>
        /// Computes the notional-weighted fee per side over real trades whose entry and exit kinds
        /// are both "M". Finite positive prices and notional are required, and fees at least as
        /// large as the two-side notional are dropped.
        /// </summary>
        public static bool TryAverageMarketFees(IReadOnlyList<TradeRecord> records, out double rate, out int samples)
        {
            double feeTotal = 0, notionalTotal = 0; samples = 0;
            foreach (TradeRecord r in records)
            {
                if (!r.IsReal || r.EntryOrderKind != "M" || r.ExitOrderKind != "M" ||
                    !float.IsFinite(r.EntryPrice) || r.EntryPrice <= 0 ||
                    !float.IsFinite(r.ExitPrice) || r.ExitPrice <= 0 ||
                    !float.IsFinite(r.NotionalUsd) || r.NotionalUsd <= 0 ||
                    !float.IsFinite(r.FeeUsd) || r.FeeUsd < 0) continue;
                // Entry notional plus exit notional scaled by the price ratio. Notional 100 with
                // entry 50 and exit 55 gives 210; a fee of 0.126 then yields 0.0006 per side.
                double notional = r.NotionalUsd * (1 + (double)r.ExitPrice / r.EntryPrice);
                if (r.FeeUsd >= notional) continue;
                feeTotal += r.FeeUsd; notionalTotal += notional; samples++;
            }
            rate = 0; if (samples == 0 || notionalTotal <= 0) return false;
            rate = feeTotal / notionalTotal;
            return double.IsFinite(rate);
        }
        /// <summary>
        /// Supplies the per-side fee fraction for net reward/risk. In paper mode it is the emulator
        /// taker percent divided by 100; in real mode it is the history average, which is
        /// unavailable when no record qualifies.
        /// </summary>
        public bool TryRewardRiskFee(out double rate, out string description)
        {
            if (!RealTradingEnabled)
            {
                rate = EmulationTakerFeePercent * 0.01;
                description = "Market / Market: emulator taker " + EmulationTakerFeePercent.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + "% per side.";
                return true;
            }
            // The history average is recomputed when the trade count changes or every 30 seconds.
            if (rewardFeeHistoryCount != tradeHistory.Count || Time.unscaledTime >= nextRewardFeeRefresh)
            {
                rewardFeeHistoryCount = tradeHistory.Count;
                nextRewardFeeRefresh = Time.unscaledTime + 30;
                TryAverageMarketFees(tradeHistory, out realRewardFeeRate, out realRewardFeeSamples);
            }
            rate = realRewardFeeRate;
            description = realRewardFeeSamples > 0
                ? "Market / Market: weighted actual REAL history fee " + (rate * 100).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + "% per side (" + realRewardFeeSamples + " records)."
                : "No valid REAL M/M fee history: net reward/risk unavailable.";
            return realRewardFeeSamples > 0;
        }

        public RiskSizingResult SizingPreview { get; private set; }
        public bool SizingBusy { get; private set; }
        public string SizingNotice { get; private set; }
        /// <summary>
        /// Returns a base64 SHA-256 of the testnet flag and API key, or an empty string without
        /// credentials. Real trade records are tagged with it per account.
        /// </summary>
        string SizingAccountTag()
        {
            if (bybitPrivate == null || !bybitPrivate.HasCredentials) return string.Empty;
            using SHA256 sha = SHA256.Create();
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(bybitPrivate.UseTestnet + ":" + bybitPrivate.ApiKey)));
        }

        void TagSizingRecord(TradeRecord record)
        {
            if (record.IsReal && dataStore != null) dataStore.SetSetting(SizingRecordKey(record), SizingAccountTag());
        }

        /// <summary>
        /// Joins every input the sizing preview depends on into one string. CanApplySizing compares
        /// it with the value stored at preview time.
        /// </summary>
        string SizingFingerprint()
        {
            return JsonUtility.ToJson(riskSizingSettings) + ":" + RealTradingEnabled + ":" +
                (bybitPrivate != null ? bybitPrivate.UseTestnet + ":" + bybitPrivate.ApiKey : "") + ":" +
                CurrentSymbol() + ":" + defaultStopLossPercent + ":" + limitStopLossPercent + ":" + smartStopLossEnabled + ":" +
                smartStopLossMaxRiskPercent + ":" + tradeHistory.Count;
        }

        /// <summary>
        /// A preview can be applied only if it is valid and no sizing run is busy. There must be no
        /// open exposure and no pending update install, the inputs must be unchanged since the
        /// preview, and the preview must be under 30 seconds old.
        /// </summary>
        public bool CanApplySizing => !SizingBusy && SizingPreview != null && SizingPreview.Valid && !HasAnyOpenExposure &&
            !TerminalUpdateManager.InstallationRequested && sizingFingerprint == SizingFingerprint() && (DateTime.UtcNow - sizingTime).TotalSeconds < 30;
        public void SaveRiskSizingSettings() => SaveTradeSettings();
    }
}
