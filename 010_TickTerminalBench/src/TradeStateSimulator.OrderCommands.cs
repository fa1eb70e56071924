/*
 * Runs order entry and exit for the trading screen in both modes: each public command checks its
 * guards, then either sends an unawaited request to the live private client or creates and changes
 * paper orders in pendingLimits and trades in activeTrades. Paper limits wait until TryFillLimits
 * sees completed maker volume or a price cross, and then opens a trade. CloseHalfPositionLimit
 * arms half closes, and TryFillHalfClose later fills each one by splitting a slice off the parent
 * trade and closing that slice. Setting setters clamp their inputs, skip unchanged values and
 * persist through SaveTradeSettings, while order and trade changes persist through
 * SaveOpenTradeState. Snapshot helpers read saved chart replays from disk, load them into the
 * market and register a trace key that ShouldRenderTradeTrace later looks up.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Lynx.Cache;
using Lynx.ChartData;
using Lynx.Trading;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench
{
    public sealed partial class TradeStateSimulator : MonoBehaviour
    {
        /// <summary>
        /// Validates instead of clamping: a margin that is not finite or lies outside 0.01 to 1e12,
        /// or a leverage outside 1 to 20, throws ArgumentException before anything is stored. Valid
        /// pairs go through CommitOrderDefaults.
        /// </summary>
        internal void SetAccountOrderDefaults(float marginUsd, int leverage)
        {
            if (!float.IsFinite(marginUsd) || marginUsd < 0.01f || marginUsd > 1000000000000f || leverage < 1 || leverage > 20)
                throw new ArgumentException("Invalid account order defaults.");
            CommitOrderDefaults(marginUsd, leverage);
        }

        /// <summary>
        /// Saves only when something changed. Margin is compared with Mathf.Approximately, so a
        /// value that differs by float noise, such as 100 against 100.000001, counts as unchanged
        /// and causes no write.
        /// </summary>
        private void CommitOrderDefaults(float nextMargin, int nextLeverage)
        {
            if (Mathf.Approximately(defaultOrderMarginUsd, nextMargin) && defaultLeverage == nextLeverage)
                return;
            defaultOrderMarginUsd = nextMargin;
            defaultLeverage = nextLeverage;
            SaveTradeSettings();
        }

        public void SetExitManagement(
            bool trailingEnabled,
            float trailingActivationPercent,
            float trailingDistancePercent,
            bool decayEnabled,
            float decayAfterSeconds,
            float decayToPercent,
            float decayDurationSeconds)
        {
            // Inputs are clamped, never rejected: an activation of 40 becomes 25, a decay target
            // of 0 becomes 0.01, and a decay duration of 0 becomes 1 second. Callers outside the
            // range get no error.
            float activation = Mathf.Clamp(trailingActivationPercent, 0.01f, 25f);
            float distance = Mathf.Clamp(trailingDistancePercent, 0.01f, 25f);
            float afterSeconds = Mathf.Clamp(decayAfterSeconds, 0f, 86400f);
            float decayTarget = Mathf.Clamp(decayToPercent, 0.01f, 100f);
            float duration = Mathf.Clamp(decayDurationSeconds, 1f, 86400f);
            // The stored values are compared with the clamped ones, so a repeated call whose
            // effective values match returns without saving, even if the raw arguments differed
            // (for example, 30 and 25 both clamp to 25).
            if (trailingStopEnabled == trailingEnabled
                && Mathf.Approximately(trailingStopActivationPercent, activation)
                && Mathf.Approximately(trailingStopDistancePercent, distance)
                && tpDecayEnabled == decayEnabled
                && Mathf.Approximately(tpDecayAfterSeconds, afterSeconds)
                && Mathf.Approximately(tpDecayToPercent, decayTarget)
                && Mathf.Approximately(tpDecayDurationSeconds, duration))
                return;

            trailingStopEnabled = trailingEnabled;
            trailingStopActivationPercent = activation;
            trailingStopDistancePercent = distance;
            tpDecayEnabled = decayEnabled;
            tpDecayAfterSeconds = afterSeconds;
            tpDecayToPercent = decayTarget;
            tpDecayDurationSeconds = duration;
            SaveTradeSettings();
        }

        /// <summary>
        /// Sets the smart stop-loss options with the same clamp, skip-if-unchanged and save
        /// pattern: lookback 5 to 3600 seconds, buffer 0 to 5 percent, maximum risk 0.01 to 25
        /// percent. A lookback of 2 is stored as 5.
        /// </summary>
        public void SetSmartStopLoss(
            bool enabled,
            float lookbackSeconds,
            float bufferPercent,
            float maxRiskPercent)
        {
            float lookback = Mathf.Clamp(lookbackSeconds, 5f, 3600f);
            float buffer = Mathf.Clamp(bufferPercent, 0f, 5f);
            float maxRisk = Mathf.Clamp(maxRiskPercent, 0.01f, 25f);
            if (smartStopLossEnabled == enabled
                && Mathf.Approximately(smartStopLossLookbackSeconds, lookback)
                && Mathf.Approximately(smartStopLossBufferPercent, buffer)
                && Mathf.Approximately(smartStopLossMaxRiskPercent, maxRisk))
                return;

            smartStopLossEnabled = enabled;
            smartStopLossLookbackSeconds = lookback;
            smartStopLossBufferPercent = buffer;
            smartStopLossMaxRiskPercent = maxRisk;
            SaveTradeSettings();
        }

        /// <summary>
        /// Places a long limit entry. Guards run in this order: extra-entry block, pending update
        /// or time prompt, short side, non-positive price, and book quote. Live mode submits
        /// asynchronously and returns. Paper mode stores a PaperOrder tied to the chart's current
        /// lifetime id, so TryFillLimits can fill it later.
        /// </summary>
        public void PlaceLimit(float price, bool isLong, bool useSmartStopLoss = false, bool forceSmartStopLoss = false,
            A02LatencyTelemetry latency = null)
        {
            // The using declaration disposes the trace on every return path below. The symbol is
            // empty when there is no market.
            using var trace = new OrderCommandTrace("limit_input", market != null ? CurrentSymbol() : "");
            OrderCommandTrace.Note("entry_intent", "real=" + RealTradingEnabled + " smartStop=" + useSmartStopLoss + " margin=" + FormatFloat(defaultOrderMarginUsd) + " leverage=" + defaultLeverage + " price=" + FormatFloat(price));
            if (BlockAdditionalEntry()) return;
            if (TerminalUpdateManager.InstallationRequested || WindowsTimePrompt.BlocksInput)
            {
                OrderCommandTrace.Reject("update=" + TerminalUpdateManager.InstallationRequested +
                    " timePrompt=" + WindowsTimePrompt.BlocksInput);
                return;
            }
            // Short limit entries are refused with only a log line; no order feedback is shown and
            // nothing is stored.
            if (!isLong)
            {
                LogOperation("SHORT_LIMIT_BLOCKED price=" + FormatFloat(price));
                return;
            }

            if (price <= 0f)
            {
                OrderCommandTrace.Reject("invalid_limit_price");
                return;
            }

            var chartSymbol = market != null ? CurrentSymbol() : string.Empty;
            // With book execution, the symbol must return a book quote (zero quantity, no fill)
            // before any order goes out. On failure, the block reason is shown as feedback for 8
            // seconds of unscaled time.
            if (UsesExecutionBook && !QuoteBook(chartSymbol, true, 0d, false, false, out _, out _))
            {
                orderFeedback = "ORDER NOT SENT  |  " + ExecutionBlockReason;
                orderFeedbackUntil = Time.unscaledTime + 8f;
                return;
            }
            if (RealTradingEnabled)
            {
                // A smart stop is resolved from the limit price only when requested; otherwise the
                // limit default percent is used.
                float stopPercent = useSmartStopLoss
                    ? ResolveStopLossPercent(isLong, price, forceSmartStopLoss)
                    : ResolveLimitStopLossPercent();
                // Not awaited, so the method goes on while the request runs. The log line records
                // that a request was made, not that it succeeded.
                SubmitRealLimitAsync(chartSymbol, price, isLong, stopPercent, latency);
                LogOperation("LIVE_LIMIT_REQUEST symbol=" + chartSymbol + " side=" + (isLong ? "LONG" : "SHORT") +
                    " price=" + FormatFloat(price) + " slPct=" + FormatFloat(stopPercent));
                return;
            }
            // A paper order needs an open chart tab for its symbol; without one, the order is
            // dropped with no feedback.
            if (!HasChartForSymbol(chartSymbol)) return;
            // The lifetime id is captured so TryFillLimits can cancel the order if the chart it
            // was placed on is gone or has a different lifetime.
            var lifetimeId = market.GetChartLifetimeId(chartSymbol);

            // nextTradeId++ hands out the current id and then increments it, which is why the log
            // below prints nextTradeId - 1 to show the same id.
            pendingLimits.Add(CreatePaperOrder(nextTradeId++, chartSymbol, isLong, price,
                defaultOrderMarginUsd, defaultLeverage, lifetimeId, useSmartStopLoss,
                useSmartStopLoss ? ResolveStopLossPercent(isLong, price, forceSmartStopLoss) : ResolveLimitStopLossPercent()));
            NotifyLimitAccepted();
            LogOperation("LIMIT_PLACE id=" + (nextTradeId - 1).ToString(CultureInfo.InvariantCulture) +
                " symbol=" + chartSymbol + " chartLifetime=" + lifetimeId +
                " side=" + (isLong ? "LONG" : "SHORT") + " price=" + FormatFloat(price));
            // Sorting by ascending price puts the lowest price at index 0. Once there are more
            // than 24 orders, that lowest-priced order is removed, even if it was the one just
            // added.
            pendingLimits.Sort(delegate(PaperOrder a, PaperOrder b) { return a.Price.CompareTo(b.Price); });
            if (pendingLimits.Count > 24) pendingLimits.RemoveAt(0);
            SaveOpenTradeState();
        }

        /// <summary>
        /// This one-argument overload always asks for a smart stop loss.
        /// </summary>
        public void OpenMarket(bool isLong)
        {
            OpenMarket(isLong, true);
        }

        /// <summary>
        /// Opens a long market entry after the same entry, update and short-side guards as
        /// PlaceLimit. Live mode sends a request. Paper mode either quotes the book for the order's
        /// notional or uses the reference price, and then opens the trade at once.
        /// </summary>
        public void OpenMarket(bool isLong, bool useSmartStopLoss, bool forceSmartStopLoss = false)
        {
            using var trace = new OrderCommandTrace("market_input", market != null ? CurrentSymbol() : "");
            OrderCommandTrace.Note("entry_intent", "real=" + RealTradingEnabled + " smartStop=" + useSmartStopLoss + " margin=" + FormatFloat(defaultOrderMarginUsd) + " leverage=" + defaultLeverage);
            if (BlockAdditionalEntry()) return;
            if (TerminalUpdateManager.InstallationRequested || WindowsTimePrompt.BlocksInput)
            {
                OrderCommandTrace.Reject("update=" + TerminalUpdateManager.InstallationRequested +
                    " timePrompt=" + WindowsTimePrompt.BlocksInput);
                return;
            }
            if (!isLong) { LogOperation("SHORT_MARKET_BLOCKED"); return; }
            if (market == null) { OrderCommandTrace.Reject("market_missing"); return; }

            // A reference price of zero or less means no usable price. The feedback then shows
            // either the book block reason or the mark price age, which reads "unavailable" when
            // the age is infinite.
            float price = ResolveOrderReferencePrice();
            if (price <= 0f)
            {
                var symbol = CurrentSymbol();
                market.TryGetTradableMarkPriceForSymbol(symbol, out _, out var exchangeMs, out var age);
                var ageText = float.IsInfinity(age)
                    ? "unavailable"
                    : age.ToString("0.0", CultureInfo.InvariantCulture) + "s old";
                orderFeedback = "ORDER NOT SENT  |  " + symbol + " " +
                    (UsesExecutionBook ? ExecutionBlockReason : "Bybit price " + ageText) + ".";
                orderFeedbackUntil = Time.unscaledTime + 8f;
                LogOperation("MARKET_OPEN_BLOCKED symbol=" + symbol + " reason=no_fresh_exchange_price ageSeconds=" +
                    age.ToString(CultureInfo.InvariantCulture) + " exchangeTimeMs=" + exchangeMs);
                return;
            }
            // Clears any earlier block message once a valid price is found.
            orderFeedback = string.Empty;
            if (UsesExecutionBook)
            {
                var book = market.GetExecutionBook(CurrentSymbol());
                if (book != null)
                    LogOperation("BOOK_ENTRY_QUOTE symbol=" + CurrentSymbol() +
                        " price=" + FormatFloat(price) + " bookTimeMs=" + book.ExchangeMs +
                        " updateId=" + book.UpdateId + " seq=" + book.Sequence + " real=" + RealTradingEnabled);
            }
            if (RealTradingEnabled)
            {
                // Without a smart stop, live market orders use defaultStopLossPercent, whereas
                // live limits use ResolveLimitStopLossPercent.
                float stopPercent = useSmartStopLoss
                    ? ResolveStopLossPercent(isLong, price, forceSmartStopLoss)
                    : defaultStopLossPercent;
                // Unawaited live submission; the reference price goes with the request, and no
                // local trade is created here.
                SubmitSingleMarketAsync(CurrentSymbol(), isLong, stopPercent, price);
                LogOperation("LIVE_MARKET_REQUEST symbol=" + CurrentSymbol() + " side=" + (isLong ? "LONG" : "SHORT") +
                    " price=" + FormatFloat(price) + " slPct=" + FormatFloat(stopPercent) +
                    " smartSl=" + useSmartStopLoss.ToString(CultureInfo.InvariantCulture));
                return;
            }
            // The paper book fill is quoted for a notional of the clamped margin times the clamped
            // leverage. The margin lies between 0.01 and the balance (at least 0.01). For example,
            // a margin of 50, a balance of 30 and leverage 10 quote 300. On success, price is
            // replaced by the book fill price; on failure, nothing opens.
            if (UsesExecutionBook && !QuoteBook(CurrentSymbol(), true,
                Mathf.Clamp(defaultOrderMarginUsd, 0.01f, Mathf.Max(0.01f, balanceUsd)) * Mathf.Clamp(defaultLeverage, 1, 20),
                true, true, out price, out _)) return;
            // The trade takes the next id and is tagged "M". Its visual position comes from the
            // current execution point on the chart.
            OpenTrade(nextTradeId++, isLong, price, ExecutionVisualIndex(CurrentSymbol()), defaultOrderMarginUsd,
                defaultLeverage, useSmartStopLoss, defaultStopLossPercent, null, "M", forceSmartStopLoss);
        }

        /// <summary>
        /// Closes the current symbol. Live mode sends an unawaited cancel-all-and-close request to
        /// the exchange. Paper mode needs a fresh tradable mark and closes every active trade on
        /// the symbol at that bid.
        /// </summary>
        public void ClosePosition()
        {
            if (BlockUnsupportedChartCommand()) return;
            using var trace = new OrderCommandTrace("close_market_input", CurrentSymbol());
            if (RealTradingEnabled)
            {
                bybitPrivate.CancelAllAndCloseAsync(CurrentSymbol());
                LogOperation("LIVE_CLOSE_REQUEST symbol=" + CurrentSymbol());
                return;
            }
            if (!TryGetFreshTradableMarkPrice(out float bid, out _)) return;
            string symbol = CurrentSymbol();
            // The loop walks backwards so the indices still to visit stay valid while trades are
            // closed.
            for (int i = activeTrades.Count - 1; i >= 0; i--)
            {
                if (activeTrades[i].Symbol != symbol) continue;
                // A non-positive bid falls back to the entry price, so the trade closes with no
                // price change.
                CloseTradeAt(i, bid > 0f ? bid : activeTrades[i].EntryPrice, "MANUAL", false);
            }
        }

        /// <summary>
        /// Limit close at the fresh mark. Live mode reports it through ReportLimitCloseAsync; paper
        /// mode closes each current-symbol trade right away at the bid under the "LIMIT" reason and
        /// plays the limit acceptance once per trade.
        /// </summary>
        public void ClosePositionLimit()
        {
            if (BlockUnsupportedChartCommand()) return;
            using var trace = new OrderCommandTrace("ClosePositionLimit_input", CurrentSymbol());
            string symbol = CurrentSymbol();
            // Both modes need a fresh quote first; otherwise the trace records a rejection and
            // nothing is sent.
            if (!TryGetFreshTradableMarkPrice(out float bid, out _))
            {
                OrderCommandTrace.Reject("close_quote_unavailable_or_stale");
                return;
            }
            if (RealTradingEnabled)
            {
                ReportLimitCloseAsync(symbol, bid);
            }
            else
            {
                if (bid <= 0f)
                    return;
                for (int i = activeTrades.Count - 1; i >= 0; i--)
                {
                    if (!IsCurrentSymbol(activeTrades[i].Symbol)) continue;
                    NotifyLimitAccepted();
                    CloseTradeAt(i, bid, "LIMIT", false);
                }
            }
        }

        /// <summary>
        /// Values of zero or below are raised to 0.000001. The list keeps at most 24 levels,
        /// dropping the earliest added.
        /// </summary>
        public void AddManualLevel(float price)
        {
            manualLevels.Add(Mathf.Max(0.000001f, price));
            if (manualLevels.Count > 24) manualLevels.RemoveAt(0);
        }

        /// <summary>
        /// A stop is valid when it is positive and finite, the mark is positive, and the stop is on
        /// the losing side: below the mark for a long and above it for a short. With a mark of 100,
        /// a long stop at 98 passes and one at 101 fails.
        /// </summary>
        public static bool IsValidStopPrice(bool isLong, float stop, float mark)
        {
            return stop > 0f && !float.IsNaN(stop) && !float.IsInfinity(stop) && mark > 0f &&
                (isLong ? stop < mark : stop > mark);
        }

        /// <summary>
        /// Applies to positions on the current chart whose live flag matches the current mode.
        /// Trailing is switched on once and never toggled off here. Decay is switched on, or
        /// restarted when a manual take-profit override is active.
        /// </summary>
        public void EnablePresetExit(bool trailing)
        {
            if (BlockUnsupportedChartCommand()) return;
            foreach (var position in activeTrades)
            {
                if (!IsCurrentSymbol(position.Symbol) || position.IsReal != RealTradingEnabled) continue;
                if (trailing && !position.TrailingHotKey)
                {
                    position.TrailingHotKey = true;
                    // Seeds BestPrice with the better of entry and a fresh mark, so trailing
                    // starts from at least the entry. For a long with entry 100 and mark 97,
                    // BestPrice becomes 100.
                    if (TryGetFreshPaperMark(position.Symbol, out float mark, out _))
                        position.BestPrice = position.IsLong
                            ? Mathf.Max(position.EntryPrice, mark)
                            : Mathf.Min(position.EntryPrice, mark);
                }
                else if (!trailing && (!position.DecayHotKey || position.ManualTakeProfitOverride))
                {
                    // Restarting decay resets its clock, clears the override and records the
                    // current take-profit as the starting price the decay works from.
                    position.DecayHotKey = true;
                    position.DecayStartedAt = TradingNow;
                    position.ManualTakeProfitOverride = false;
                    position.InitialTakeProfitPrice = position.TakeProfitPrice;
                }
                // Logged for every matching position, even when neither branch changed anything.
                LogOperation("EXIT_PRESET id=" + position.Id + " trailing=" + position.TrailingHotKey +
                    " decay=" + position.DecayHotKey);
            }
            SaveOpenTradeState();
        }

        /// <summary>
        /// Arms a half close at the current mark. Live mode sends a reduce-only limit for 50
        /// percent and returns. Paper mode records the price, half the size and a trigger time on
        /// each paper position of the symbol; TryFillHalfClose fills it later.
        /// </summary>
        public void CloseHalfPositionLimit()
        {
            using var trace = new OrderCommandTrace("CloseHalfPositionLimit_input", CurrentSymbol());
            if (BlockUnsupportedChartCommand()) return;
            string symbol = CurrentSymbol();
            if (!TryGetFreshPaperMark(symbol, out float mark, out _)) return;
            if (RealTradingEnabled)
            {
                bybitPrivate.PlaceReduceOnlyLimitCloseAsync(symbol, mark, 0.5f);
                return;
            }
            long triggerTime;
            // The trigger time is the exchange time of the quote used now (book or mark). A fill
            // then needs a strictly later update, so the quote that placed the order cannot also
            // fill it.
            market.TryGetTradableMarkPriceForSymbol(symbol, out _, out var triggerExchangeTime, out _);
            if (UsesExecutionBook)
            {
                // With book execution, mark is replaced by the book quote price, and the book's
                // exchange time becomes the trigger.
                if (!QuoteBook(symbol, true, 0d, false, false, out mark, out _)) return;
                triggerTime = market.GetExecutionBook(symbol).ExchangeMs;
            }
            else triggerTime = triggerExchangeTime;
            foreach (var position in activeTrades)
            {
                // Live positions and positions that already have a half close armed are skipped,
                // so a second press does not move an armed order.
                if (position.IsReal || position.Symbol != symbol ||
                    position.HalfCloseQty > 0f) continue;
                position.HalfClosePrice = mark;
                position.HalfCloseQty = position.PositionSize * 0.5f;
                position.HalfCloseAfterTimeMs = triggerTime;
                NotifyLimitAccepted();
                LogOperation("HALF_LIMIT_PLACE id=" + position.Id +
                    " price=" + FormatFloat(mark) + " qty=" + FormatFloat(position.HalfCloseQty));
            }
        }

        /// <summary>
        /// Fills an armed paper half close once a newer quote reaches the limit (for a long, the
        /// mark at or above HalfClosePrice). It splits that share into a new trade and closes it.
        /// </summary>
        private void TryFillHalfClose(PaperTrade position, float mark)
        {
            long triggerTime;
            if (UsesExecutionBook)
            {
                triggerTime = market.GetExecutionBook(position.Symbol)?.ExchangeMs ?? 0L;
                if (!QuoteBook(position.Symbol, false, position.HalfCloseQty, false, false, out mark, out _,
                    position.HalfClosePrice)) return;
            }
            else if (!market.TryGetTradableMarkPriceForSymbol(position.Symbol, out _, out triggerTime, out _)) return;
            // Returns with nothing changed when nothing is armed, the quote is not newer than the
            // arming time, or the price has not crossed. For example, a long armed at 105 does not
            // fill on a mark of 104.9.
            if (position.HalfCloseQty <= 0f || triggerTime <= position.HalfCloseAfterTimeMs ||
                (position.IsLong ? mark < position.HalfClosePrice : mark > position.HalfClosePrice)) return;

            // Split the fill as an independent trade. Size, margin, notional
            // and fees move together between parent and slice.
            var fillSlice = position.Copy();
            // The fraction is capped at one half. With a size of 10 and HalfCloseQty 5, the
            // fraction is 0.5 and the slice gets size 5 and half of the margin, notional and fee.
            // With HalfCloseQty 5 on a size of 8, 0.625 is capped to 0.5, giving a slice of 4.
            float fraction = Mathf.Min(0.5f, position.HalfCloseQty / position.PositionSize);
            fillSlice.Id = nextTradeId++;
            // A slice of a training trade gets a new "sim_" event id, so its close is recorded
            // apart from the parent.
            if (!string.IsNullOrEmpty(fillSlice.TrainingAccountId))
                fillSlice.TrainingEventId = "sim_" + Guid.NewGuid().ToString("N");
            fillSlice.PositionSize *= fraction;
            fillSlice.MarginUsd *= fraction;
            fillSlice.NotionalUsd *= fraction;
            fillSlice.FeeUsd *= fraction;
            float fillPrice = position.HalfClosePrice;
            // The book fill is quoted for the slice size at the half-close limit. If it fails, the
            // method returns before the parent is changed or the slice is added, so the order
            // stays armed and is retried.
            if (UsesExecutionBook && !QuoteBook(position.Symbol, false, fillSlice.PositionSize, false, true,
                    out fillPrice, out _, position.HalfClosePrice))
                return;
            // The parent loses exactly what the slice took, so parent plus slice still add up to
            // the original size, margin, notional and fee.
            position.PositionSize -= fillSlice.PositionSize;
            position.MarginUsd -= fillSlice.MarginUsd;
            position.NotionalUsd -= fillSlice.NotionalUsd;
            position.FeeUsd -= fillSlice.FeeUsd;
            position.HalfCloseQty = 0f;
            position.HalfClosePrice = 0f;
            // Metrics are refreshed for the smaller parent at the triggering mark before the slice
            // is closed.
            UpdateTradeMetrics(position, mark);
            activeTrades.Add(fillSlice);
            LogOperation("HALF_LIMIT_FILL parent=" + position.Id + " slice=" + fillSlice.Id +
                " qty=" + FormatFloat(fillSlice.PositionSize));
            // The slice was just appended, so index Count - 1 closes exactly that slice at the
            // fill price.
            CloseTradeAt(activeTrades.Count - 1, fillPrice, "LIMIT_HALF", UsesExecutionBook);
        }

        /// <summary>
        /// Moves a live position's exits on the exchange. Calls are throttled to one per second per
        /// position with at most one request in flight. ApplyDynamicExits runs on a copy, so the
        /// stored take-profit and stop stay as they were; only a changed decaying take-profit or a
        /// changed valid trailing stop is sent, and zero marks a side with no change.
        /// </summary>
        private async Task UpdateRealDynamicExitsAsync(PaperTrade position, float mark)
        {
            if (position.ExitUpdatePending || Time.unscaledTime < position.NextExitUpdate) return;
            var candidate = position.Copy();
            candidate.BestPrice = position.IsLong
                ? Mathf.Max(position.BestPrice, mark) : Mathf.Min(position.BestPrice, mark);
            ApplyDynamicExits(candidate, mark);
            float tp = candidate.DecayHotKey && !Mathf.Approximately(candidate.TakeProfitPrice, position.TakeProfitPrice)
                ? candidate.TakeProfitPrice : 0f;
            float sl = candidate.TrailingHotKey && !Mathf.Approximately(candidate.StopLossPrice, position.StopLossPrice) &&
                IsValidStopPrice(position.IsLong, candidate.StopLossPrice, mark) ? candidate.StopLossPrice : 0f;
            // BestPrice and the next update time are stored even when nothing is sent, so the
            // throttle and the trailing high-water mark still advance.
            position.BestPrice = candidate.BestPrice;
            position.NextExitUpdate = Time.unscaledTime + 1f;
            if (tp <= 0f && sl <= 0f) return;
            position.ExitUpdatePending = true;
            try
            {
                // If the mark has already passed the new take-profit (a long with tp 105 and mark
                // 106), a reduce-only limit closes the full size at tp; otherwise the trading stop
                // is updated with tp and sl.
                bool accepted = tp > 0f && (position.IsLong ? mark >= tp : mark <= tp)
                    ? await bybitPrivate.PlaceReduceOnlyLimitCloseAsync(position.Symbol, tp, 1f)
                    : await bybitPrivate.SetTradingStopAsync(position.Symbol, tp, sl);
                LogOperation("LIVE_DYNAMIC_EXIT id=" + position.Id + " tp=" + FormatFloat(tp) +
                    " sl=" + FormatFloat(sl) + " accepted=" + accepted);
            }
            finally
            {
                // The finally block clears the pending flag even when the request throws, so later
                // updates for this position are not blocked.
                position.ExitUpdatePending = false;
            }
        }

        public bool HasOpenTradesForSymbol(string symbol)
        {
            // The chart symbol is mapped to its paper key first. Active trades of both modes are
            // counted, but pending limits are not.
            var targetSymbol = PaperSymbolForChart(symbol);
            for (var i = 0; i < activeTrades.Count; i++)
            {
                if (activeTrades[i].Symbol == targetSymbol)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Counts real chart exposure, active trades and pending paper limits, so a chart with only
        /// a waiting limit still counts as exposed.
        /// </summary>
        public bool HasOpenExposureForSymbol(string symbol)
        {
            var targetSymbol = PaperSymbolForChart(symbol);
            if (HasRealChartExposure(targetSymbol))
                return true;
            for (var i = 0; i < activeTrades.Count; i++)
            {
                if (activeTrades[i].Symbol == targetSymbol)
                    return true;
            }
            for (var i = 0; i < pendingLimits.Count; i++)
            {
                if (pendingLimits[i].Symbol == targetSymbol)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sums unrealized PnL over every active trade on the mapped symbol; returns 0 when there
        /// are none.
        /// </summary>
        public float GetUnrealizedPnlForSymbol(string symbol)
        {
            var targetSymbol = PaperSymbolForChart(symbol);
            var total = 0f;
            for (var i = 0; i < activeTrades.Count; i++)
            {
                var trade = activeTrades[i];
                if (trade.Symbol == targetSymbol)
                    total += trade.UnrealizedPnl;
            }
            return total;
        }

        public bool TryGetFirstOpenTradeSymbol(out string symbol)
        {
            return TryGetFirstOpenTradeSymbol(out symbol, out _);
        }

        /// <summary>
        /// Uses the first trade in list order and its entry price. Returns false when the list is
        /// empty or that trade's symbol is empty.
        /// </summary>
        public bool TryGetFirstOpenTradeSymbol(out string symbol, out float referencePrice)
        {
            symbol = string.Empty;
            referencePrice = 0f;
            if (activeTrades.Count <= 0) return false;
            symbol = activeTrades[0].Symbol;
            referencePrice = activeTrades[0].EntryPrice;
            return !string.IsNullOrEmpty(symbol);
        }

        /// <summary>
        /// Draws a trade trace only when the record is in scope, has positive entry and exit prices
        /// and non-negative visual indices, and has a registered trace for its key and the current
        /// chart that still matches the market. Outside replay, the record's live flag must also
        /// match the current mode.
        /// </summary>
        public bool ShouldRenderTradeTrace(TradeRecord record)
        {
            if (!MatchesTradeRecordScope(record)) return false;
            if (string.IsNullOrEmpty(record.Symbol) || record.EntryPrice <= 0f || record.ExitPrice <= 0f)
                return false;
            if (record.EntryVisualIndex < 0f || record.ExitVisualIndex < 0f)
                return false;
            if (market != null &&
                (market.IsTradeReplay || record.IsReal == RealTradingEnabled) &&
                runtimeTradeTraceKeys.TryGetValue(BuildTradeRecordKey(record) + "|" + NormalizeSymbol(CurrentSymbol()),
                    out TradeTraceContext context))
                return context.Matches(market);
            return false;
        }

        public bool MatchesTradeRecordScope(TradeRecord record)
        {
            // In replay every record is in scope; otherwise its contract scope must match the
            // selected tab's context.
            return market != null &&
                (market.IsTradeReplay || ContractDealIdentity.Matches(
                    record.ContractScope, market.GetTabContext(market.SelectedSymbolIndex)));
        }

        /// <summary>
        /// The trace key is the record key plus "|" plus the normalized chart symbol. An explicit
        /// replay skips the scope check and keys on the current chart, because the loaded snapshot
        /// is shown there.
        /// </summary>
        internal void RegisterRuntimeTradeTrace(TradeRecord record, bool explicitReplay = false)
        {
            if (market == null) return;
            if (!explicitReplay && !MatchesTradeRecordScope(record))
                return;
            var chartSymbol = explicitReplay ? CurrentSymbol() : record.Symbol;
            runtimeTradeTraceKeys[BuildTradeRecordKey(record) + "|" + NormalizeSymbol(chartSymbol)] =
                new TradeTraceContext(market, chartSymbol);
        }

        /// <summary>
        /// One trade is one id on one symbol; runtime traces and regret metrics key on it.
        /// </summary>
        internal static string BuildTradeRecordKey(TradeRecord record)
        {
            return BuildTradeIdentityKey(record.Id, record.Symbol);
        }

        /// <summary>
        /// Setting under which a real record keeps the account tag it was traded with.
        /// </summary>
        static string SizingRecordKey(TradeRecord record)
        {
            return "sizing_account_" + BuildTradeRecordKey(record);
        }

        /// <summary>
        /// trade_&lt;id&gt;_&lt;symbol&gt;.json in the snapshot folder, with characters that are
        /// invalid in file names replaced; null before storage is initialized.
        /// </summary>
        public string TradeChartSnapshotPath(TradeRecord record)
        {
            if (string.IsNullOrEmpty(tradeChartSnapshotDirectory)) return null;
            string symbol = NormalizeSymbol(record.Symbol);
            foreach (char invalid in Path.GetInvalidFileNameChars()) symbol = symbol.Replace(invalid, '_');
            return Path.Combine(tradeChartSnapshotDirectory,
                "trade_" + record.Id.ToString(CultureInfo.InvariantCulture) + "_" + symbol + ".json");
        }

        /// <summary>
        /// Writes the chart around a closed trade so it can be replayed and measured later. A
        /// snapshot that cannot carry the trade's drawn span is skipped and logged; write errors
        /// only log a warning.
        /// </summary>
        void SaveTradeChartSnapshot(TradeRecord record, Lynx.Trading.InstrumentKey instrument = default)
        {
            string path = TradeChartSnapshotPath(record);
            if (market == null || string.IsNullOrEmpty(path)) return;
            try
            {
                var snapshot = market.CaptureTradeReplaySnapshot(record, instrument);
                if (!IsTradeChartSnapshotValid(record, snapshot, out string reason))
                {
                    LogOperation("TRADE_CHART_SNAPSHOT_SKIPPED id=" + record.Id.ToString(CultureInfo.InvariantCulture) + " symbol=" + record.Symbol + " reason=" + reason);
                    return;
                }
                File.WriteAllText(path + ".partial", JsonUtility.ToJson(snapshot));
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".partial", path);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Trade chart snapshot write failed: " + exception.GetType().Name + " " + exception.Message);
            }
        }

        /// <summary>
        /// Mirrors a stored trade as a row of the legacy CSV in TradeCsvHeader's column order;
        /// write errors reach the caller.
        /// </summary>
        void PersistTradeRecord(TradeRecord record)
        {
            if (string.IsNullOrEmpty(tradeHistoryPath)) return;
            File.AppendAllText(tradeHistoryPath, string.Join(",", new[]
            {
                record.Id.ToString(CultureInfo.InvariantCulture), EscapeCsv(record.Symbol), record.IsLong ? "LONG" : "SHORT",
                record.OpenedAt.ToString("O", CultureInfo.InvariantCulture), record.ClosedAt.ToString("O", CultureInfo.InvariantCulture),
                FormatFloat(record.EntryPrice), FormatFloat(record.ExitPrice), FormatFloat(record.MarginUsd), FormatFloat(record.NotionalUsd),
                record.Leverage.ToString(CultureInfo.InvariantCulture), FormatFloat(record.PnlUsd), FormatFloat(record.PnlPercent),
                FormatFloat(record.FeeUsd), EscapeCsv(record.Reason), FormatFloat(record.EntryVisualIndex), FormatFloat(record.ExitVisualIndex),
                FormatFloat(record.EntryDumpRebound), FormatFloat(record.EntryScamRisk), FormatFloat(record.EntryDumpQualityV2),
                FormatFloat(record.ExitDumpRebound), FormatFloat(record.ExitScamRisk), FormatFloat(record.ExitDumpQualityV2),
                FormatFloat(record.EntryTiltRisk), FormatFloat(record.ExitTiltRisk), record.IsReal ? "REAL" : "EMU",
                EscapeCsv(record.EntryOrderKind), EscapeCsv(record.ExitOrderKind), EscapeCsv(record.ContractScope),
                EscapeCsv(record.ContractCycle), EscapeCsv(record.ContractExchange)
            }) + "\n");
        }

        /// <summary>
        /// The close commit of a local or live trade: the record goes to the data store, where
        /// history is loaded from, and to the CSV mirror; a real one is tagged with its account
        /// and sent to the trade statistics, and its chart is saved. Each step that fails only
        /// logs, because the close itself is already committed.
        /// </summary>
        void PersistClosedTradeRecord(TradeRecord record)
        {
            if (dataStore != null && !dataStore.TryInsertTradeRecord(record))
                Debug.LogWarning("Closed trade store insert failed id=" + record.Id.ToString(CultureInfo.InvariantCulture));
            try { PersistTradeRecord(record); }
            catch (Exception exception) { Debug.LogWarning("Closed trade persist failed: " + exception.GetType().Name + " " + exception.Message); }
            try { TagSizingRecord(record); }
            catch (Exception exception) { Debug.LogWarning("Closed trade tag failed: " + exception.GetType().Name); }
            if (!TrainingSession.Enabled)
                TradeStatsClient.Current?.Enqueue(record);
            SaveTradeChartSnapshot(record);
        }

        public bool HasTradeChartSnapshot(TradeRecord record)
        {
            return File.Exists(TradeChartSnapshotPath(record));
        }

        public bool TryOpenTradeChartSnapshot(TradeRecord record)
        {
            return TryOpenTradeChartSnapshot(record, out _);
        }

        /// <summary>
        /// Returns false when the path is empty or missing, the JSON cannot be read or parsed, or
        /// the snapshot has no ticks. Read errors are logged as warnings and never thrown.
        /// </summary>
        public bool TryLoadTradeChartSnapshot(TradeRecord record, out MarketSimulator.ChartReplaySnapshot snapshot)
        {
            snapshot = null;
            var path = TradeChartSnapshotPath(record);
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            try
            {
                var json = File.ReadAllText(path);
                snapshot = JsonUtility.FromJson<MarketSimulator.ChartReplaySnapshot>(json);
                return snapshot != null && snapshot.Ticks != null && snapshot.Ticks.Count > 0;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Trade chart snapshot read failed: " + exception.GetType().Name + " " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Loads the snapshot into the market first and registers the trace after, so the trace
        /// context captures the chart after the replay is loaded. A failed load is logged and
        /// returns false.
        /// </summary>
        public bool TryOpenTradeChartSnapshot(TradeRecord record, out MarketSimulator.ChartReplaySnapshot snapshot)
        {
            snapshot = null;
            if (market == null || !TryLoadTradeChartSnapshot(record, out snapshot)) return false;

            try
            {
                market.LoadTradeReplaySnapshot(snapshot);
                RegisterRuntimeTradeTrace(record, true);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Trade chart replay load failed: " + exception.GetType().Name + " " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Linear search by id; returns null when no active trade has it.
        /// </summary>
        public PaperTrade FindTrade(int tradeId)
        {
            for (int index = 0; index < activeTrades.Count; index++)
            {
                if (activeTrades[index].Id == tradeId) return activeTrades[index];
            }
            return null;
        }

        /// <summary>
        /// Removes every paper limit for the mapped symbol and logs each one. The cancel sound
        /// plays and state is saved only when at least one order was removed.
        /// </summary>
        public void CancelPaperLimitsForSymbol(string symbol, string reason = "chart_closed")
        {
            string paperSymbol = PaperSymbolForChart(symbol);
            bool cancelled = false;
            for (int index = pendingLimits.Count - 1; index >= 0; index--)
            {
                PaperOrder order = pendingLimits[index];
                if (order.Symbol != paperSymbol) continue;
                pendingLimits.RemoveAt(index);
                cancelled = true;
                LogOperation("LIMIT_CANCEL id=" + order.Id + " symbol=" + order.Symbol +
                    " chartLifetime=" + order.ChartLifetimeId + " reason=" + reason);
            }
            if (cancelled)
            {
                PlayClip(cancelLimitClip, 0.3f, "CancelLimit");
                SaveOpenTradeState();
            }
        }

        /// <summary>
        /// Moves a resting paper limit to a new price: the order is rebuilt with the same settings,
        /// so its maker progress starts again at the new level. Chase orders move themselves.
        /// </summary>
        public void MoveLimit(int orderId, float price)
        {
            if (BlockUnsupportedChartCommand()) return;
            if (price <= 0f || float.IsNaN(price) || float.IsInfinity(price) || paperChases.ContainsKey(orderId)) return;
            for (int index = 0; index < pendingLimits.Count; index++)
            {
                PaperOrder order = pendingLimits[index];
                if (order.Id != orderId) continue;
                pendingLimits[index] = CreatePaperOrder(order.Id, order.Symbol, order.IsLong, price, order.MarginUsd, order.Leverage,
                    order.ChartLifetimeId, order.UseSmartStopLoss, order.StopLossPercent);
                LogOperation("LIMIT_MOVE id=" + order.Id + " symbol=" + order.Symbol + " price=" + FormatFloat(price));
                SaveOpenTradeState();
                return;
            }
        }

        private bool HasChartForSymbol(string symbol)
        {
            // True only when some open tab's instrument maps to exactly this paper key; a null
            // market or an empty symbol returns false.
            if (market == null || string.IsNullOrEmpty(symbol)) return false;
            for (int index = 0; index < market.SymbolCount; index++)
            {
                if (PaperInstrumentIdentity.Key(market.GetTabContext(index).Instrument) == symbol) return true;
            }
            return false;
        }

        /// <summary>
        /// Fills at most one paper limit per call, walking from the highest price down. Only one
        /// position per mode is allowed, so any open position clears all pending limits. Orders are
        /// dropped when their chase has expired or their chart lifetime has changed.
        /// </summary>
        private void TryFillLimits()
        {
            if (HasPositionInCurrentMode)
            {
                if (pendingLimits.Count > 0)
                {
                    pendingLimits.Clear();
                    SaveOpenTradeState();
                }
                return;
            }
            if (TrainingStackBlocksEntry()) return;
            for (int index = pendingLimits.Count - 1; index >= 0; index--)
            {
                PaperOrder order = pendingLimits[index];
                // Expired chase orders are removed without a log line or a save.
                if (PaperChaseExpired(order))
                {
                    pendingLimits.RemoveAt(index);
                    continue;
                }
                // An order is examined only when its maker volume is complete or a new quote has
                // arrived since its last check.
                if (!PaperMakerComplete(order) && !PaperChaseHasNewQuote(order)) continue;
                if (!HasChartForSymbol(order.Symbol) || order.ChartLifetimeId <= 0L ||
                    market.GetChartLifetimeId(order.Symbol) != order.ChartLifetimeId)
                {
                    pendingLimits.RemoveAt(index);
                    LogOperation("LIMIT_CANCEL id=" + order.Id + " symbol=" + order.Symbol +
                        " chartLifetime=" + order.ChartLifetimeId + " reason=chart_lifetime_expired");
                    SaveOpenTradeState();
                    continue;
                }
                // Maker progress is logged only once per order, the first time some quantity has
                // matched.
                if (order.Maker.Quantity > 0d && !order.Maker.Reported)
                {
                    order.Maker.Reported = true;
                    LogOperation("LIMIT_MAKER_PROGRESS id=" + order.Id + " symbol=" + order.Symbol +
                        " matchedQty=" + order.Maker.Quantity.ToString(CultureInfo.InvariantCulture) +
                        " requiredQty=" + PaperMakerTarget(order).ToString(CultureInfo.InvariantCulture));
                }
                float fillReferencePrice; float triggerAge;
                // When book maker volume is complete, the fill is at the limit price. Age comes
                // from the book for scoped symbols, otherwise from the exchange clock minus the
                // last trade time, floored at 0 (10,500 ms now against a trade at 10,000 ms gives
                // 0.5 s).
                var sellVolumeComplete = UsesExecutionBook && PaperMakerComplete(order);
                if (sellVolumeComplete)
                {
                    fillReferencePrice = order.Price;
                    triggerAge = PaperInstrumentIdentity.IsScoped(order.Symbol)
                        ? market.GetExecutionBook(order.Symbol).TradeAgeSeconds(order.Maker.LastTradeMs)
                        : Mathf.Max(0f, (ExchangeClock.UtcNowMs - order.Maker.LastTradeMs) / 1000f);
                }
                else if (UsesExecutionBook)
                {
                    // Otherwise a non-filling book quote for the clamped notional, capped at the
                    // limit price, supplies the reference price; without a book, a fresh mark is
                    // used. Failure skips the order until the next call.
                    if (!QuoteBook(order.Symbol, true,
                        Mathf.Clamp(order.MarginUsd, 0.01f, Mathf.Max(0.01f, balanceUsd)) * Mathf.Clamp(order.Leverage, 1, 20),
                        true, false, out fillReferencePrice, out triggerAge, order.Price)) continue;
                }
                else if (!TryGetFreshPaperMark(order.Symbol, out fillReferencePrice, out triggerAge)) continue;
                // A long fills when the reference is at or below the limit: with a limit of 100, a
                // quote of 99.8 fills and 100.2 waits.
                bool priceCross = order.IsLong ? fillReferencePrice <= order.Price : fillReferencePrice >= order.Price;
                if (!priceCross) continue;
                // A second quote with the fill flag commits the book fill. If it fails, the order
                // stays pending.
                if (UsesExecutionBook && !sellVolumeComplete && !QuoteBook(order.Symbol, true,
                    Mathf.Clamp(order.MarginUsd, 0.01f, Mathf.Max(0.01f, balanceUsd)) * Mathf.Clamp(order.Leverage, 1, 20),
                    true, true, out fillReferencePrice, out triggerAge, order.Price)) continue;
                pendingLimits.RemoveAt(index);
                LogOperation("LIMIT_FILL source=" + (sellVolumeComplete ? "live_sell_volume" : "book_or_mark") + " matchedQty=" + order.Maker.Quantity.ToString(CultureInfo.InvariantCulture) +
                    " id=" + order.Id + " symbol=" + order.Symbol +
                    " chartLifetime=" + order.ChartLifetimeId + " limit=" + FormatFloat(order.Price) +
                    " mark=" + FormatFloat(fillReferencePrice) + " age=" + FormatFloat(triggerAge));
                float fillVisualIndex = ExecutionVisualIndex(order.Symbol);
                // Volume fills are drawn at the chart position of the last matched trade's
                // exchange time when one maps; otherwise at the current execution point.
                if (sellVolumeComplete && market.TryGetVisualIndexForSymbolTime(
                        order.Symbol, order.Maker.LastTradeMs, out var exchangeVisual))
                    fillVisualIndex = exchangeVisual;
                // Book mode opens at the quoted price, mark mode at the limit price. The trade
                // keeps the order id, margin, leverage and stop percent, with smart stop off and
                // tag "L".
                OpenTrade(order.Id, order.IsLong, UsesExecutionBook ? fillReferencePrice : order.Price, fillVisualIndex,
                    order.MarginUsd, order.Leverage, false,
                    order.StopLossPercent, order.Symbol, "L", false);
                SaveOpenTradeState();
                // break limits each call to a single fill, because the opened position would clear
                // the other limits on the next call anyway.
                break;
            }
        }
    }
}
