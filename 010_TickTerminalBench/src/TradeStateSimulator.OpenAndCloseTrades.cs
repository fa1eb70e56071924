/*
 * Simulates a trader's position book: it opens and closes paper trades, mirrors real exchange
 * positions into the same `activeTrades` list, and keeps every open trade's PnL, risk and
 * protective levels current. Paper entries resolve a stop from a recent swing extreme or a fixed
 * percent, then price the trade through `UpdateTradeMetrics`. Closes settle the PnL into
 * `balanceUsd` and append a `TradeRecord` to `tradeHistory`. The tilt-risk scorer reads that
 * history, so every open and close records the current tilt score. Totals, saved state and order
 * sounds are refreshed after each change, and the sound sync needs one baseline pass before it
 * plays anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.BingX;
using Lynx.TradingAdapters.Bybit;
using Lynx.Cache.Streaming;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class TradeStateSimulator : MonoBehaviour
    {
        // ========== OPEN TRADE ==========
        private void OpenTrade(int id, bool isLong, float entryPrice, float visualIndex,
                               float marginUsd, int leverage)
        {
            // Shorthand entry: smart stop-loss requested, no explicit market stop percent, current
            // symbol, market order kind.
            OpenTrade(id, isLong, entryPrice, visualIndex, marginUsd, leverage, true, -1f, null);
        }

        /// <summary>
        /// Full paper entry. It clamps the inputs, resolves the protective levels, builds the
        /// trade, prices it once, then saves it and logs it. Nothing is opened, and nothing is
        /// reported, when a position already exists in the current mode or the training stack
        /// blocks entry.
        /// </summary>
        private void OpenTrade(int id, bool isLong, float entryPrice, float visualIndex,
                               float marginUsd, int leverage,
                               bool useSmartStopLoss, float marketStopLossPercent = -1f, string symbolOverride = null,
                               string entryOrderKind = "M", bool forceSmartStopLoss = false)
        {
            if (HasPositionInCurrentMode || TrainingStackBlocksEntry())
                return;

            // The training stack ignores the caller's sizing, so every training entry uses the
            // default margin at a fixed 2x leverage.
            if (TrainingStackEnabled)
            {
                marginUsd = defaultOrderMarginUsd;
                leverage = 2;
            }

            // The entry floor keeps the later `notional / entry` division finite.
            float entry = Mathf.Max(0.000001f, entryPrice);
            // Margin can never exceed the balance. For example, with a balance of 50, a request of
            // 80 becomes 50. At 25x leverage, `lev` clamps to 20, giving a notional of 1000 and,
            // at an entry of 2, a size of 500.
            float margin = Mathf.Clamp(marginUsd, 0.01f, Mathf.Max(0.01f, balanceUsd));
            int lev = Mathf.Clamp(leverage, 1, 20);
            float notional = margin * lev;
            // A result of zero means the smart stop found nothing usable, which sends the entry to
            // the percent-based stop below.
            float sl = useSmartStopLoss ? ResolveStopLossPrice(isLong, entry, forceSmartStopLoss) : 0f;
            // Fallback percent order: an explicit market percent wins, then the default percent
            // when a smart stop was requested, otherwise the limit stop percent.
            if (sl <= 0f)
                sl = ResolveStandardStopLossPrice(isLong, entry,
                    marketStopLossPercent > 0f ? marketStopLossPercent : useSmartStopLoss ? defaultStopLossPercent : ResolveLimitStopLossPercent());

            // The tilt score is taken before the trade is added, so it reflects only the state
            // that existed before this entry.
            TiltRiskSnapshot tilt = CalculateTiltRiskSnapshot();
            PaperTrade t = new PaperTrade
            {
                Id = id,
                Symbol = symbolOverride ?? (market != null ? CurrentSymbol() : string.Empty),
                IsLong = isLong,
                EntryPrice = entry,
                EntryVisualIndex = visualIndex,
                TakeProfitPrice = ResolveEntryTakeProfit(symbolOverride ?? CurrentSymbol(), entry, isLong),
                StopLossPrice = sl,
                BestPrice = entry,
                PositionSize = Mathf.Max(0.000001f, notional / entry),
                MarginUsd = margin,
                NotionalUsd = notional,
                Leverage = lev,
                OpenedAt = TradingNow,
                IsReal = false,
                EntryOrderKind = entryOrderKind,
                TrainingAccountId = TrainingStackEnabled ? TrainingStackAccount : null,
                TrainingEventId = TrainingStackEnabled ? "sim_" + Guid.NewGuid().ToString("N") : null,
                FeeUsd = EmulationFee(notional, entryOrderKind),
                EntryTiltRisk = tilt.ScorePercent,
                ManualTakeProfitOverride = false
            };
            // Captures the entry-time quality metrics. These are later copied into the closed
            // `TradeRecord`, where the tilt scorer's bad-entry test reads them.
            CaptureKeyMetrics(t.Symbol, out t.EntryDumpRebound, out t.EntryScamRisk, out t.EntryDumpQualityV2);
            // The initial levels are kept apart from the live ones, because dynamic exits later
            // move `TakeProfitPrice` and `StopLossPrice` while the decay policy still needs the
            // original take-profit.
            t.InitialTakeProfitPrice = t.TakeProfitPrice;
            t.InitialStopLossPrice = t.StopLossPrice;
            activeTrades.Add(t);
            // Opening a position discards every queued pending limit.
            pendingLimits.Clear();
            PlayClip(openClip, 0.24f, "Entry");
            // Prime the per-trade estimate before the first HUD snapshot.
            UpdateTradeMetrics(t, TryGetFreshPaperMark(t.Symbol, out float mark, out _) ? mark : entry);
            // Totals, the saved open state and the log all run after the first valuation, so each
            // sees an already-priced trade.
            RecalculateTotals();
            SaveOpenTradeState();
            LogOperation("OPEN id=" + t.Id.ToString(CultureInfo.InvariantCulture) +
                         " symbol=" + t.Symbol +
                " side=" + (t.IsLong ? "LONG" : "SHORT") +
                         " entry=" + FormatFloat(entry) +
                         " margin=" + FormatFloat(margin) +
                         " lev=" + lev.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Converts the smart stop into a percent distance from entry, clamped to 0.01–100. For
        /// example, a long at 100 with a stop at 97 gives 3. When there is no smart stop, or the
        /// entry is invalid, the default percent is returned instead.
        /// </summary>
        private float ResolveStopLossPercent(bool isLong, float entryPrice, bool forceSmartStopLoss = false)
        {
            float sl = ResolveStopLossPrice(isLong, entryPrice, forceSmartStopLoss);
            if (sl <= 0f || entryPrice <= 0f) return defaultStopLossPercent;
            return Mathf.Clamp(isLong
                ? (entryPrice - sl) / entryPrice * 100f
                : (sl - entryPrice) / entryPrice * 100f, 0.01f, 100f);
        }

        private float ResolveLimitStopLossPercent()
        {
            // Uses the limit-specific percent when one is set and otherwise the default percent,
            // clamped to the same 0.01–100 range the price conversion expects.
            return Mathf.Clamp(limitStopLossPercent > 0f ? limitStopLossPercent : defaultStopLossPercent, 0.01f, 100f);
        }

        /// <summary>
        /// Fixed-percent stop: at an entry of 100 and 2%, a long gets 98 and a short gets 102. A
        /// percent of 150 clamps to 100, so a long becomes 100 × 0.0001 = 0.01 rather than zero or
        /// negative. An entry of zero or less returns 0.
        /// </summary>
        public static float ResolveStandardStopLossPrice(bool isLong, float entryPrice, float stopLossPercent)
        {
            if (entryPrice <= 0f) return 0f;
            float distance = Mathf.Clamp(stopLossPercent, 0.01f, 100f) * 0.01f;
            return isLong
                ? entryPrice * Mathf.Max(0.0001f, 1f - distance)
                : entryPrice * (1f + distance);
        }

        // Terminal price movement relative to the entry, multiplied by the position side.
        public static float CalculateNominalPriceMovePercent(bool isLong, float entryPrice, float markPrice)
        {
            // Non-positive or non-finite prices return 0, so callers never see NaN or an infinite
            // move.
            if (entryPrice <= 0f || markPrice <= 0f ||
                float.IsNaN(entryPrice) || float.IsNaN(markPrice) ||
                float.IsInfinity(entryPrice) || float.IsInfinity(markPrice))
                return 0f;
            float sideMultiplier = isLong ? 1f : -1f;
            // The sign flips for shorts. For example, a short entered at 100 with a mark of 95
            // gives (95 − 100) / 100 × 100 × −1 = 5.
            return (markPrice - entryPrice) / entryPrice * 100f * sideMultiplier;
        }

        // Shared entry preview keeps SMART on a direct path, including missing market data.
        public float PreviewLongSmartStop(float entryPrice)
        {
            // Forces the smart path without logging. Only when no recent extreme exists does the
            // default percent stop take over.
            float stop = ResolveStopLossPrice(true, entryPrice, true, false);
            return stop > 0f ? stop : ResolveStandardStopLossPrice(true, entryPrice, defaultStopLossPercent);
        }

        /// <summary>
        /// Returns 0 to mean "no smart stop" when smart stops are off and not forced, when there is
        /// no market, when the entry is invalid, or when no recent extreme exists. Callers treat 0
        /// as the signal to fall back to a percent stop.
        /// </summary>
        private float ResolveStopLossPrice(bool isLong, float entryPrice, bool forceSmartStopLoss = false, bool logResult = true)
        {
            if ((!smartStopLossEnabled && !forceSmartStopLoss) || market == null || entryPrice <= 0f) return 0f;

            float extreme;
            if (!TryFindRecentExtreme(isLong, smartStopLossLookbackSeconds, out extreme))
                return 0f;

            bool usedSwingAnchor;
            // `SmartStopLoss.Resolve` receives the buffer, the maximum risk and the default
            // percent, and reports through `usedSwingAnchor` whether the swing extreme set the
            // level.
            float sl = SmartStopLoss.Resolve(isLong, entryPrice, extreme,
                smartStopLossBufferPercent, smartStopLossMaxRiskPercent,
                defaultStopLossPercent, out usedSwingAnchor);
            // Only swing-anchored results are logged, with the risk recomputed as a percent of
            // entry.
            if (usedSwingAnchor)
            {
                float risk = (isLong ? entryPrice - sl : sl - entryPrice) / entryPrice * 100f;
                if (logResult)
                    LogOperation("SMART_SL side=" + (isLong ? "LONG" : "SHORT") +
                                 " entry=" + FormatFloat(entryPrice) +
                                 " extreme=" + FormatFloat(extreme) +
                                 " sl=" + FormatFloat(sl) +
                                 " riskPct=" + FormatFloat(risk));
            }
            return sl;
        }

        /// <summary>
        /// All three outputs start at zero and stay zero when there is no market or a metric has no
        /// data. Downstream thresholds treat zero as "unknown", not as a low score.
        /// </summary>
        private void CaptureKeyMetrics(string symbol, out float dumpRebound, out float scamRisk, out float dumpQualityV2)
        {
            dumpRebound = 0f;
            scamRisk = 0f;
            dumpQualityV2 = 0f;
            if (market == null)
                return;
            // An empty symbol falls back to the current one. The rebound metric, however, is
            // always called without any symbol.
            var sym = string.IsNullOrEmpty(symbol) ? CurrentSymbol() : symbol;
            var bounce = market.CalculateDumpReboundMetric();
            var scam = market.CalculateDumpScamMetric(sym);
            var v2 = market.CalculateDumpQualityV2Metric(sym);
            dumpRebound = bounce.HasData ? bounce.ScorePercent : 0f;
            scamRisk = scam.HasData ? scam.ScamProbabilityPercent : 0f;
            dumpQualityV2 = v2.HasData ? v2.ScorePercent : 0f;
        }

        // ========== TILT RISK ADVISOR ==========
        // Advisory scoring only.
        public TiltRiskSnapshot CalculateTiltRiskSnapshot()
        {
            int total = tradeHistory.Count;
            int window = Mathf.Min(10, total);
            int toxicChain = 0;
            int badEntries = 0;
            int clusteredCloses = 0;
            float qualitySum = 0f;
            int qualityCount = 0;
            float lastWindowPnl = 0f;
            DateTime now = TradingNow;

            for (int i = 0; i < window; i++)
            {
                // The loop indexes from the end of `tradeHistory`, so i = 0 is the most recent
                // close.
                TradeRecord record = tradeHistory[total - 1 - i];
                lastWindowPnl += record.PnlUsd;

                // Only walk the newest adverse streak. A later profit already ended
                // that streak, so don't let an ancient bad run keep the gun loaded.
                if (i == toxicChain && IsTiltLoss(record))
                    toxicChain++;
                if (IsBadTiltEntry(record))
                    badEntries++;
                // Counts closes within the last ten minutes of `TradingNow`. Only the amount above
                // two adds to the score.
                if ((now - record.ClosedAt).TotalMinutes <= 10.0)
                    clusteredCloses++;
                if (record.EntryDumpQualityV2 > 0f)
                {
                    qualitySum += record.EntryDumpQualityV2;
                    qualityCount++;
                }
            }

            float score = 0f;
            // Worked example: a chain of 3 adds 42; 5 bad entries out of 10 add 12; 4 clustered
            // closes add (4 − 2) × 4 = 8; and a window loss of −30 against a 100 default margin
            // adds 0.3 × 12 = 3.6. The total of 65.6 lands in HOT.
            score += Mathf.Clamp(toxicChain, 0, 4) * 14f;
            score += window > 0 ? badEntries / (float)window * 24f : 0f;
            score += Mathf.Clamp(Mathf.Max(0, clusteredCloses - 2), 0, 5) * 4f;
            // The loss term needs at least three records. It saturates at 12 once the loss reaches
            // the default margin, and the divisor never falls below 1.
            if (window >= 3 && lastWindowPnl < 0f)
                score += Mathf.Clamp01(-lastWindowPnl / Mathf.Max(1f, defaultOrderMarginUsd)) * 12f;

            // An open toxic setup already represents the next repeat decision.
            for (int i = 0; i < activeTrades.Count; i++)
            {
                PaperTrade trade = activeTrades[i];
                // A value of zero for dump quality means no data, so only a measured score under
                // 42 counts as toxic.
                if (trade.EntryScamRisk >= 70f ||
                    (trade.EntryDumpQualityV2 > 0f && trade.EntryDumpQualityV2 < 42f))
                    score += 10f;
                // Each open losing trade adds 8, but only while the closed history already shows a
                // streak of two or more.
                if (trade.UnrealizedPnl < 0f && toxicChain >= 2)
                    score += 8f;
            }
            score = Mathf.Clamp(score, 0f, 100f);

            // The thresholds are checked from the top down. For example, 75 is STOP and 74.9 is
            // HOT.
            string level = score >= 75f ? "STOP"
                : score >= 55f ? "HOT"
                : score >= 32f ? "WATCH"
                : "CALM";
            float averageQuality = qualityCount > 0 ? (float)(qualitySum / qualityCount) : 0f;

            return new TiltRiskSnapshot(score, level, toxicChain, badEntries, window,
                clusteredCloses, averageQuality);
        }

        // Losing closes and stop-loss exits count as tilt losses.
        private static bool IsTiltLoss(TradeRecord record)
        {
            // A stop-loss exit counts as a loss even when its PnL ended non-negative. The reason
            // match ignores case.
            return record.PnlUsd < 0f ||
                   string.Equals(record.Reason, "SL", StringComparison.OrdinalIgnoreCase);
        }

        // A bad entry has high scam risk, weak dump quality or a flat dump rebound.
        private static bool IsBadTiltEntry(TradeRecord record)
        {
            // Dump quality and rebound of zero are excluded as missing data, while high scam risk
            // needs no such guard.
            bool highScam = record.EntryScamRisk >= 65f;
            bool weakMicro = record.EntryDumpQualityV2 > 0f &&
                             record.EntryDumpQualityV2 < 45f;
            bool flatDump = record.EntryDumpRebound > 0f &&
                            record.EntryDumpRebound < 30f;
            return highScam || weakMicro || flatDump;
        }

        // True when `extreme` was set within the last `lookbackSeconds`.
        // Checks both the visual aggregates AND the current forming bar.
        private bool TryFindRecentExtreme(bool isLong, float lookbackSeconds, out float extreme)
        {
            extreme          = isLong ? float.MaxValue : float.MinValue;
            // The current position is measured in visual ticks, from the external cursor or from
            // the generated count.
            float currentTick = market.UseExternalFeed ? market.ExternalVisualCursor : market.TotalTicksGenerated;
            float ticksPerSec = market.VisualTicksPerSecond;
            // The lookback is at least one second, converted to ticks. For example, 30 seconds at
            // 5 ticks per second from tick 1000 gives `minTick` 850.
            float minTick     = currentTick - Mathf.Max(1f, lookbackSeconds) * ticksPerSec;

            bool found = false;

            // ① Last min/max of each closed aggregate inside the lookback window.
            if (market.TwoSecondAggregates != null)
            {
                // Walks backwards from the newest aggregate. The loop depends on the aggregates
                // being ordered by `VisualIndexEnd`, so the first one ending before the window
                // stops the scan.
                for (int i = market.TwoSecondAggregates.Count - 1; i >= 0; i--)
                {
                    MarketAggregate aggregate = market.TwoSecondAggregates[i];
                    if (aggregate.VisualIndexEnd < minTick) break;   // too old, stop

                    extreme = isLong
                        ? Mathf.Min(extreme, aggregate.Low)
                        : Mathf.Max(extreme, aggregate.High);
                    found = true;
                }
            }

            // ② Also include the currently forming aggregate
            MarketAggregate active;
            // The forming aggregate is checked separately, so a fresh extreme inside the current
            // two seconds still counts.
            if (market.TryGetActiveTwoSecondAggregate(out active) && active.VisualIndexEnd >= minTick)
            {
                extreme = isLong
                    ? Mathf.Min(extreme, active.Low)
                    : Mathf.Max(extreme, active.High);
                found = true;
            }

            // Raw tick fallback is only used when no aggregate was found.
            if (!found && market.Ticks != null)
            {
                // Falls back to raw ticks, newest first, under the same window cutoff.
                for (int i = market.Ticks.Count - 1; i >= 0; i--)
                {
                    MarketTick tick = market.Ticks[i];
                    if (tick.VisualIndex < minTick) break;
                    extreme = isLong ? Mathf.Min(extreme, tick.Price) : Mathf.Max(extreme, tick.Price);
                    found = true;
                }
            }

            // The extreme must have moved off its starting infinity and be positive. A window
            // holding only zero prices counts as not found.
            return found && extreme > 0f && extreme < float.MaxValue;
        }

        // ========== CLOSE TRADE ==========
        private void CloseTradeAt(int index, float exitPrice, string reason, bool executionAlreadyReserved = false)
        {
            if (index < 0 || index >= activeTrades.Count)
                return;

            PaperTrade t = activeTrades[index];

            // An invalid exit price is logged and rejected before any fee or PnL is touched.
            if (exitPrice <= 0f || float.IsNaN(exitPrice) || float.IsInfinity(exitPrice))
            {
                LogOperation("CLOSE_REJECT_INVALID_PRICE index=" + index.ToString(CultureInfo.InvariantCulture) +
                             " reason=" + reason +
                             " exit=" + FormatFloat(exitPrice));
                return;
            }

            // Paper closes against the execution book are re-priced to the book fill, unless the
            // caller already reserved execution.
            if (UsesExecutionBook && !t.IsReal && !executionAlreadyReserved)
            {
                // Take-profit and limit closes pass their price as a resting limit. Every other
                // reason passes 0 as the limit.
                bool limitResting = reason == "TP" ||
                                    reason == "LIMIT" ||
                                    reason == "LIMIT_HALF";
                float limitPrice = limitResting ? exitPrice : 0f;
                if (!QuoteBook(t.Symbol, false, t.PositionSize, false,
                               true, out float fillPrice, out _, limitPrice))
                    return;
                exitPrice = fillPrice;
                var bookAfter = market.GetExecutionBook(t.Symbol);
                LogOperation("BOOK_EXIT_FILL id=" + t.Id + " symbol=" + t.Symbol +
                             " price=" + FormatFloat(exitPrice) +
                             " qty=" + FormatFloat(t.PositionSize) +
                             " bookTimeMs=" + bookAfter.ExchangeMs +
                             " seq=" + bookAfter.Sequence);
            }

            // Reconcile the exit-taker fee as part of the close commit, then book PnL after it.
            float feeBeforeClose = t.FeeUsd;
            if (!t.IsReal)
                t.FeeUsd += EmulationFee(exitPrice * t.PositionSize, TradeOrderKinds.PaperExit(reason));
            // Recomputes `UnrealizedPnl` at the exit price, net of both fees. That number becomes
            // the realized result below.
            UpdateTradeMetrics(t, exitPrice);

            if (!string.IsNullOrEmpty(t.TrainingAccountId))
            {
                // If the result cannot be saved, this trade stays open and the close is retried.
                bool saved = TrainingSettlement != null && TrainingSettlement(t.TrainingAccountId, t.TrainingEventId, t.UnrealizedPnl);
                if (!saved)
                {
                    // Rolls back the exit fee and the valuation, then marks the stack not ready
                    // and shows a ten-second message. The trade stays in `activeTrades`.
                    t.FeeUsd = feeBeforeClose;
                    UpdateTradeMetrics(t, exitPrice);
                    TrainingStackReady = false;
                    orderFeedback = "TRAINING STACK | Result could not be saved. Close will retry.";
                    orderFeedbackUntil = Time.unscaledTime + 10f;
                    return;
                }
            }

            PlayOutcome(t.UnrealizedPnl);
            balanceUsd += t.UnrealizedPnl;
            // Training accounts never go below a zero balance, and every training close clears
            // `TrainingStackReady`.
            if (!string.IsNullOrEmpty(t.TrainingAccountId)) { balanceUsd = Mathf.Max(0f, balanceUsd); TrainingStackReady = false; }
            SaveTradeSettings(); // account cash is now durable before visuals/journal

            float closeVisual = SymbolVisualIndex(t.Symbol);
            CaptureKeyMetrics(t.Symbol, out float dumpRebound, out float scamRisk, out float dumpQualityV2);
            // The close-time tilt score is taken while this trade is still active and before its
            // record is added. Its own open PnL therefore still feeds the open-trade terms.
            TiltRiskSnapshot tiltAtClose = CalculateTiltRiskSnapshot();
            TradeRecord finalRecord = new TradeRecord(
                t.Id, t.Symbol, t.IsLong, t.EntryPrice, exitPrice,
                t.MarginUsd, t.NotionalUsd, t.Leverage,
                t.UnrealizedPnl, t.UnrealizedPnlPercent, t.FeeUsd,
                reason, t.OpenedAt, TradingNow,
                t.EntryVisualIndex, closeVisual,
                t.EntryDumpRebound, t.EntryScamRisk, t.EntryDumpQualityV2,
                dumpRebound, scamRisk, dumpQualityV2,
                t.EntryTiltRisk, tiltAtClose.ScorePercent,
                t.IsReal, t.EntryOrderKind, TradeOrderKinds.PaperExit(reason));
            tradeHistory.Add(finalRecord);
            RegisterRuntimeTradeTrace(finalRecord, false);
            // The history is capped at 300 by dropping the oldest record, which is the one the
            // tilt window reads last.
            if (tradeHistory.Count > 300)
                tradeHistory.RemoveAt(0);

            // The trade is removed only after its record exists, and the open-state save follows
            // immediately so a restart doesn't restore it.
            activeTrades.RemoveAt(index);
            SaveOpenTradeState();

            LogOperation("CLOSE_COMMIT_BEGIN id=" + t.Id.ToString(CultureInfo.InvariantCulture) +
                         " symbol=" + t.Symbol +
                         " reason=" + reason +
                         " exit=" + FormatFloat(exitPrice) +
                         " pnl=" + FormatFloat(t.UnrealizedPnl) +
                         " real=" + (t.IsReal ? "1" : "0"));

            PersistClosedTradeRecord(finalRecord);

            LogOperation("CLOSE_COMMIT_DONE id=" + t.Id.ToString(CultureInfo.InvariantCulture) +
                         " symbol=" + t.Symbol +
                         " reason=" + reason +
                         " exit=" + FormatFloat(exitPrice) +
                         " pnl=" + FormatFloat(t.UnrealizedPnl) +
                         " activeAfter=" + activeTrades.Count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Prices a trade at `markPrice`. It records the valuation source and time, advances the
        /// paper best price, computes net PnL and its percent, and then refreshes risk.
        /// Non-positive or non-finite marks leave the trade unchanged.
        /// </summary>
        private void UpdateTradeMetrics(PaperTrade trade, float markPrice)
        {
            if (markPrice <= 0f || float.IsNaN(markPrice) || float.IsInfinity(markPrice))
                return;

            trade.ValuationPrice = markPrice;
            // On the book path, the valuation is time-stamped from the book's exchange time. The
            // audit log fires at most once per second for each trade.
            if (UsesExecutionBook && !trade.IsReal)
            {
                var bookState = market.GetExecutionBook(trade.Symbol);
                if (bookState != null)
                {
                    trade.ValuationTimeMs = bookState.ExchangeMs;
                    trade.ValuationRealtime = Time.unscaledTime;
                    if (Time.unscaledTime >= trade.NextValuationAudit)
                    {
                        trade.NextValuationAudit = Time.unscaledTime + 1f;
                        LogOperation("VALUATION id=" + trade.Id +
                                     " symbol=" + trade.Symbol +
                                     " source=bybit-book timeMs=" + bookState.ExchangeMs +
                                     " seq=" + bookState.Sequence +
                                     " price=" + FormatFloat(markPrice));
                    }
                }
            }
            else if (!UsesExecutionBook && !trade.IsReal
                && market != null
                && market.TryGetTradableMarkPriceForSymbol(trade.Symbol, out float livePrice, out long liveMs, out _)
                && livePrice == markPrice)
            {
                trade.ValuationTimeMs = liveMs;
                trade.ValuationRealtime = Time.unscaledTime;
                if (Time.unscaledTime >= trade.NextValuationAudit)
                {
                    trade.NextValuationAudit = Time.unscaledTime + 1f;
                    LogOperation("VALUATION id=" + trade.Id +
                                 " symbol=" + trade.Symbol +
                                 " source=bybit-live timeMs=" + liveMs +
                                 " price=" + FormatFloat(markPrice) +
                                 " entry=" + FormatFloat(trade.EntryPrice));
                }
            }

            // Paper-only running extreme for the dynamic exits.
            if (!trade.IsReal)
                trade.BestPrice = trade.BestPrice <= 0f
                    ? markPrice
                    : (trade.IsLong
                        ? Mathf.Max(trade.BestPrice, markPrice)
                        : Mathf.Min(trade.BestPrice, markPrice));

            float sideMultiplier = trade.IsLong ? 1f : -1f;
            // For example, a long entered at 100 with size 0.5 and a mark of 104 has a gross PnL
            // of 2.
            trade.UnrealizedPnl = (markPrice - trade.EntryPrice) * trade.PositionSize * sideMultiplier;
            trade.UnrealizedPnlPercent = CalculateNominalPriceMovePercent(
                trade.IsLong, trade.EntryPrice, markPrice);

            // Paper trading models taker fees. Real orders use Bybit's execution/cumulative-fee truth.
            if (!trade.IsReal)
            {
                // Continuing the example: a fee of 0.06 leaves 1.94, and on a notional of 50 the
                // percent becomes 3.88. For paper trades this replaces the price-move percent.
                trade.UnrealizedPnl -= trade.FeeUsd;
                trade.UnrealizedPnlPercent = trade.NotionalUsd > 0f
                    ? (trade.UnrealizedPnl / trade.NotionalUsd) * 100f
                    : 0f;
            }
            UpdateTradeRisk(trade);
        }

        private static void UpdateTradeRisk(PaperTrade trade)
        {
            // Risk is the stop's adverse distance times the size, never negative, so a stop
            // already beyond entry in profit counts as zero risk. For example, with an entry of
            // 100, a stop of 98 and size 0.5, risk is 1. A take-profit of 104 gives a reward of 2,
            // and a PnL of 1.94 is 1.94R.
            trade.RiskUsd = Mathf.Max(0f, (trade.EntryPrice - trade.StopLossPrice) * (trade.IsLong ? 1f : -1f)) *
                            trade.PositionSize;
            trade.RewardUsd = Mathf.Abs(trade.TakeProfitPrice - trade.EntryPrice) * trade.PositionSize;
            trade.RMultiple = trade.RiskUsd > 0.0001f ? trade.UnrealizedPnl / trade.RiskUsd : 0f;
        }

        // A paper valuation is stale when the price timestamp is older than the feed allows.
        public static bool IsPaperValuationStale(PaperTrade trade)
        {
            // Real trades are never stale. Outside training, an exchange clock that isn't ready
            // makes every paper valuation stale.
            if (trade.IsReal)
                return false;
            if (!TrainingSession.Enabled && !ExchangeClock.IsReady)
                return true;
            const float priceAgeLimit = 1.5f;
            // In training, the realtime age passed in is zero and the limit is 5 seconds.
            // Otherwise the limit is 1.5 seconds.
            float exchangeAge = MarketSimulator.TradablePriceAgeSeconds(
                trade.ValuationTimeMs, TradingClockMs,
                TrainingSession.Enabled ? 0f : Time.unscaledTime - trade.ValuationRealtime);
            return exchangeAge > (TrainingSession.Enabled ? 5f : priceAgeLimit);
        }

        private void ApplyDynamicExits(PaperTrade trade, float markPrice)
        {
            // The decay age counts from `DecayStartedAt` only when the decay hot key is on and a
            // start time was set. Otherwise it counts from the open time.
            float decayAge = (float)((TradingNow -
                                      (trade.DecayHotKey && trade.DecayStartedAt != default(DateTime)
                                          ? trade.DecayStartedAt
                                          : trade.OpenedAt)).TotalSeconds);
            // The per-trade hot keys turn trailing and decay on even when the global switches are
            // off.
            bool applyTrailing = trailingStopEnabled || trade.TrailingHotKey;
            bool applyDecay = tpDecayEnabled || trade.DecayHotKey;
            DynamicExitSettings settings = new DynamicExitSettings(applyTrailing,
                trailingStopActivationPercent, trailingStopDistancePercent, applyDecay,
                tpDecayAfterSeconds, tpDecayToPercent, tpDecayDurationSeconds);
            DynamicExitResult result = DynamicExitPolicy.Evaluate(
                trade.IsLong, trade.EntryPrice, trade.BestPrice, markPrice,
                trade.StopLossPrice, trade.TakeProfitPrice,
                trade.InitialTakeProfitPrice, decayAge,
                trade.ManualTakeProfitOverride, settings);

            // An invalid result leaves both levels exactly as they were.
            if (!result.Valid)
                return;

            trade.StopLossPrice = result.StopLoss;
            trade.TakeProfitPrice = result.TakeProfit;
        }

        private void RecalculateTotals()
        {
            // Totals cover only the visible trades, so the visible list is refreshed before
            // summing.
            RefreshVisibleState();
            PositionSize = MarginUsd = NotionalUsd = UnrealizedPnl = RiskUsd = RewardUsd = 0f;
            for (int i = 0; i < visibleActiveTrades.Count; i++)
            {
                PaperTrade trade = visibleActiveTrades[i];
                PositionSize += trade.PositionSize;
                MarginUsd += trade.MarginUsd;
                NotionalUsd += trade.NotionalUsd;
                UnrealizedPnl += trade.UnrealizedPnl;
                RiskUsd += trade.RiskUsd;
                RewardUsd += trade.RewardUsd;
            }
            // The percent and R-multiple are recomputed from the sums, not averaged per trade.
            UnrealizedPnlPercent = NotionalUsd > 0.0001f ? (UnrealizedPnl / NotionalUsd) * 100f : 0f;
            RMultiple = RiskUsd > 0.0001f ? UnrealizedPnl / RiskUsd : 0f;
        }

        /// <summary>
        /// Plays sounds for limit-order status changes only. Orders are keyed by link id, or by
        /// exchange id when the link id is missing; orders with neither key are skipped.
        /// </summary>
        private void SyncOrderSounds(RealOrderStateManager state)
        {
            foreach (RealOrderStateManager.RealOrderState order in state.Orders)
            {
                string key = order.OrderLinkId ?? order.ExchangeOrderId;
                if (string.IsNullOrEmpty(key) || !string.Equals(order.OrderType, "Limit", StringComparison.OrdinalIgnoreCase))
                    continue;
                bool hadPrevious = soundOrderStates.TryGetValue(key, out RealOrderStateManager.RealOrderStatus previous);
                // The first call only records the statuses. `soundOrderBaseline` turns true after
                // that, so orders that already exist don't replay sounds.
                if (soundOrderBaseline && (!hadPrevious || previous != order.Status))
                {
                    if (order.Status == RealOrderStateManager.RealOrderStatus.Accepted ||
                        order.Status == RealOrderStateManager.RealOrderStatus.PartiallyFilled ||
                        order.Status == RealOrderStateManager.RealOrderStatus.Filled)
                    {
                        // The accepted sound plays for an order first seen as accepted, partly
                        // filled or filled, or for one moving out of New. A move from
                        // PartiallyFilled to Filled stays silent.
                        if (!hadPrevious || previous == RealOrderStateManager.RealOrderStatus.Accepted)
                            NotifyLimitAccepted();
                    }
                    // Cancels are heard only for orders seen before.
                    if (hadPrevious && order.Status == RealOrderStateManager.RealOrderStatus.Cancelled)
                        PlayClip(cancelLimitClip, 0.30f, "CancelLimit");
                }
                // Stored on every pass, including the baseline, so later comparisons see the
                // latest status.
                soundOrderStates[key] = order.Status;
            }
            soundOrderBaseline = true;
        }

        internal void NotifyLimitAccepted()
        { PlayClip(placeLimitClip, 0.30f, "PlaceLimit"); }

        // Exchange snapshots establish the durable identity, side, and size required
        // to close on the correct reversed side.
        private void SyncRealPositions()
        {
            RealOrderStateManager state = bybitPrivate != null ? bybitPrivate.orderState : null;
            if (state == null)
                return;

            // Pending accounting snapshots for this account are restored into the order state
            // before positions are read.
            foreach (PaperTrade pending in pendingAccountingTrades)
                if (pending.AccountingAccount == bybitPrivate.AccountingAccountId && pending.PendingAccountingSnapshot != null)
                    state.RestoreAccountingSnapshot(pending.PendingAccountingSnapshot);

            SyncOrderSounds(state);
            IReadOnlyList<RealOrderStateManager.RealPositionState> livePositions = state.Positions;
            for (int p = 0; p < livePositions.Count; p++)
            {
                RealOrderStateManager.RealPositionState live = livePositions[p];
                if (live == null || string.IsNullOrEmpty(live.Symbol))
                    continue;
                // A confirmed-flat position removes the real trade from both the active list and
                // the pending-accounting list.
                if (live.ConfirmedFlat)
                {
                    RemoveRealTradeForSymbol(live.Symbol, live, null);
                    RemoveRealTradeForSymbol(live.Symbol, live, pendingAccountingTrades);
                    continue;
                }
                if (live.Size <= 0f || string.IsNullOrEmpty(live.Side))
                    continue;

                // The mark price stands in for a missing entry price. Positions with neither are
                // skipped.
                float entry = live.EntryPrice > 0f ? live.EntryPrice : live.MarkPrice;
                if (entry <= 0f)
                    continue;

                bool isLong = string.Equals(live.Side, "Buy", StringComparison.OrdinalIgnoreCase);
                PaperTrade t = FindRealTradeForSymbol(live.Symbol);
                if (t == null)
                {
                    // The tilt score is taken before the new trade is added, matching the paper
                    // entry.
                    TiltRiskSnapshot tilt = CalculateTiltRiskSnapshot();
                    t = new PaperTrade
                    {
                        Id = nextTradeId++,
                        Symbol = NormalizeSymbol(live.Symbol),
                        IsLong = isLong,
                        EntryVisualIndex = IsCurrentSymbol(live.Symbol) ? CurrentVisualIndex() : 0f,
                        OpenedAt = TradingNow,
                        IsReal = true,
                        EntryTiltRisk = tilt.ScorePercent,
                        ManualTakeProfitOverride = false
                    };
                    CaptureKeyMetrics(t.Symbol, out t.EntryDumpRebound, out t.EntryScamRisk, out t.EntryDumpQualityV2);
                    activeTrades.Add(t);
                    // Play once per opened position, not once per snapshot update.
                    PlayClip(openClip, 0.18f, "Entry");
                    SaveOpenTradeState();
                    LogOperation("LIVE_POSITION_SYNC_OPEN id=" + t.Id.ToString(CultureInfo.InvariantCulture) +
                                 " symbol=" + t.Symbol +
                                 " side=" + (isLong ? "LONG" : "SHORT") +
                                 " entry=" + FormatFloat(entry));
                }

                // Side, entry, size, notional, leverage and fees are copied from the exchange on
                // every snapshot, overriding any local values.
                t.Symbol = NormalizeSymbol(live.Symbol);
                t.IsLong = isLong;
                t.EntryPrice = entry;
                if (t.BestPrice <= 0f)
                    t.BestPrice = entry;
                t.PositionSize = Mathf.Max(0.000001f, live.Size);
                t.NotionalUsd = RealTradeEntryNotional(live, t.NotionalUsd, entry);
                // Real leverage falls back to the default and is clamped to 1–100, wider than the
                // paper range of 1–20.
                t.Leverage = Mathf.Clamp(live.Leverage <= 0 ? defaultLeverage : live.Leverage, 1, 100);
                t.MarginUsd = t.Leverage > 0 ? t.NotionalUsd / t.Leverage : t.NotionalUsd;
                t.FeeUsd = live.CumulativeFeeUsd;
                t.HasExchangeUnrealizedPnl = live.HasUnrealizedPnl;

                float defaultTpFraction = defaultTakeProfitPercent * 0.01f;
                float defaultSlFraction = defaultStopLossPercent * 0.01f;

                // TP comes from Bybit, or from the immediate bench entry preset before
                // Bybit's open-position event arrives.
                if (live.TakeProfitPrice > 0f)
                {
                    t.TakeProfitPrice = live.TakeProfitPrice;
                    // While the decay hot key is on, the exchange take-profit does not reset the
                    // initial take-profit that decay is measured from.
                    if (!t.DecayHotKey) t.InitialTakeProfitPrice = live.TakeProfitPrice;
                }
                else if (t.TakeProfitPrice <= 0f)
                {
                    // A bench default take-profit is used only when neither the exchange nor an
                    // earlier pass set one. For example, with a 3% default, a long at 100 gets
                    // 103.
                    t.TakeProfitPrice = isLong
                        ? entry * (1f + defaultTpFraction)
                        : entry * Mathf.Max(0.0001f, 1f - defaultTpFraction);
                }

                // SL owns the correct bench default until Bybit exposes its own SL.
                if (live.StopLossPrice > 0f)
                {
                    t.StopLossPrice = live.StopLossPrice;
                    t.InitialStopLossPrice = live.StopLossPrice;
                }
                else if (t.StopLossPrice <= 0f)
                {
                    t.StopLossPrice = isLong
                        ? entry * Mathf.Max(0.0001f, 1f - defaultSlFraction)
                        : entry * (1f + defaultSlFraction);
                }
                // When the exchange never supplied initial levels, they are seeded from the
                // current levels.
                if (t.InitialTakeProfitPrice <= 0f)
                {
                    t.InitialTakeProfitPrice = t.TakeProfitPrice;
                }
                if (t.InitialStopLossPrice <= 0f)
                {
                    t.InitialStopLossPrice = t.StopLossPrice;
                }

                // Prefers the exchange mark. A fresh paper mark is used only when the exchange
                // also gives no PnL.
                if (live.MarkPrice > 0f)
                    UpdateTradeMetrics(t, live.MarkPrice);
                else if (!live.HasUnrealizedPnl && TryGetFreshPaperMark(t.Symbol, out float mark, out _))
                    UpdateTradeMetrics(t, mark);
                // Exchange PnL replaces the computed PnL. Its R-multiple uses the `RiskUsd` left
                // by the last `UpdateTradeMetrics`.
                if (live.HasUnrealizedPnl)
                    ApplyExchangePnl(t, live.UnrealizedPnl);

                SaveOpenTradeState();
            }
        }

        private void ApplyExchangePnl(PaperTrade trade, float pnlUsd)
        {
            trade.UnrealizedPnl = pnlUsd;
            trade.UnrealizedPnlPercent = trade.NotionalUsd > 0.0001f ? pnlUsd / trade.NotionalUsd * 100f : 0f;
            trade.RMultiple = trade.RiskUsd > 0.0001f ? pnlUsd / trade.RiskUsd : 0f;
        }

        private PaperTrade FindRealTradeForSymbol(string symbol)
        {
            // Returns the first real trade with the normalized symbol. Paper trades on that symbol
            // are ignored.
            string normalized = NormalizeSymbol(symbol);
            for (int i = 0; i < activeTrades.Count; i++)
            {
                PaperTrade trade = activeTrades[i];
                if (trade.IsReal && trade.Symbol == normalized)
                    return trade;
            }
            return null;
        }

        // Entry notional never shrinks below the largest filled size; a complete
        // open-execution value is taken as exact.
        internal static float RealTradeEntryNotional(RealOrderStateManager.RealPositionState position, float previous, float entryPrice)
        {
            // Example: peak size 2, current size 1 and entry 50 give a size notional of 100. An
            // execution value of 101 with a quantity of 2 covers the filled size, so 101 is
            // returned. With a quantity of 1.5, the result is max(previous, 100, 101).
            double filledSize = Math.Max(position.PeakSize, position.Size);
            double sizeNotional = filledSize * entryPrice;
            double executionNotional = position.OpenExecutionValue > 0d
                ? position.OpenExecutionValue
                : position.OpenExecutionQty * entryPrice;
            if (position.OpenExecutionValue > 0d && position.OpenExecutionQty >= filledSize * 0.999999)
                return (float)position.OpenExecutionValue;
            // When the execution is incomplete, the largest of the previous, size-based and
            // execution-based notionals wins, so the value never shrinks from one pass to the
            // next.
            return (float)Math.Max(previous, Math.Max(sizeNotional, executionNotional));
        }
    }
}
