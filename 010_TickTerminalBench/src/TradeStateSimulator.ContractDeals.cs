/*
 * Turns exchange deal captures and position evidence into PaperTrade entries, then into final
 * TradeRecords, with every lookup keyed by contract scope, cycle key and side.
 * ApplyContractActivePosition opens or updates a live trade before its deal is final, and
 * ApplyContractDealProtection copies stop and target triggers onto that trade. ApplyContractDeal
 * then updates the trade, parks it in pendingAccountingTrades, or writes the record into
 * tradeHistory. ContractDealLifetime entries saved through SaveOpenTradeState hold one-shot flags,
 * so entry and outcome effects fire once even across reconstruction. Emulation fee percentages and
 * the chart exposure and command checks share the same trade lists and exchange order state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lynx.Trading;
using UnityEngine;
using UnityEngine.UI;
using Lynx.TradingAdapters.Native;
using Lynx.TradingAdapters.Bybit;
using Lynx.Trading.Contracts;
namespace TickTerminalBench
{
    public sealed partial class TradeStateSimulator : MonoBehaviour
    {
        /// <summary>
        /// Finds or creates the one lifetime for this scope, cycle and side, then overwrites its
        /// anchor, mode, binding and order lists on every call. A repeated capture for the same key
        /// reuses that lifetime, and its order lists are replaced rather than merged.
        /// </summary>
        internal ContractDealLifetime StoreContractDealCapture(
            NativeDealCapture capture)
        {
            string scope = ContractDealIdentity.Scope(
                capture.Context, capture.Instrument);
            ContractDealLifetime lifetime = contractDealLifetimes.FirstOrDefault(
                item => item.Scope == scope && item.Cycle == capture.CycleKey
                    && item.IsLong == (capture.Target.Side == PositionSide.Long));
            if (lifetime == null)
            {
                lifetime = new ContractDealLifetime
                {
                    Scope = scope,
                    Cycle = capture.CycleKey,
                    IsLong = capture.Target.Side == PositionSide.Long
                };
                contractDealLifetimes.Add(lifetime);
            }
            // The round-trip "O" format with the invariant culture lets the anchor parse back to
            // the exact instant under any locale.
            lifetime.QueryAnchor = capture.WindowStart.ToString("O", CultureInfo.InvariantCulture);
            lifetime.Mode = (int)capture.PositionMode;
            lifetime.Binding = capture.NativePositionBinding;
            lifetime.Entries = capture.EntryOrders
                .Select(StoreOrder).ToList();
            lifetime.Closes = capture.CloseOrders
                .Select(StoreOrder).ToList();
            // Saving here lets the lifetime and its flags survive a restart that happens before
            // the deal finishes.
            SaveOpenTradeState();
            return lifetime;
        }

        /// <summary>
        /// Logical is null when the order has no LogicalId. Filled is kept as an invariant string,
        /// so 0.5 is stored as "0.5" and never as "0,5".
        /// </summary>
        private static ContractDealStoredOrder StoreOrder(
            NativeDealOrder order) => new()
        {
            Logical = order.LogicalId?.ClientOrderId,
            Native = order.NativeOrderId,
            Client = order.NativeClientOrderId,
            Filled = order.ExpectedExecutedQuantity.ToString(
                CultureInfo.InvariantCulture)
        };

        /// <summary>
        /// Returns true only when a record for this key is in tradeHistory, either from before or
        /// just inserted and saved. False means the deal is not final yet or a step failed, and a
        /// later call with newer evidence can try again.
        /// </summary>
        internal bool ApplyContractDeal(
            NativeDealCapture capture, NativeDealEvidence value, long now,
            decimal leverage, bool reconstructed)
        {
            // When the evidence is rejected, only the actual-flat case changes anything. The
            // matching active trade is zeroed and moved to pending accounting with its reported
            // realized value, so it stops counting as open exposure, but no record is written.
            if (!ContractDealProjection.Accept(capture, value, now))
            {
                if (ContractDealProjection.ActualFlat(
                        capture, value, now))
                {
                    string originalScope = ContractDealIdentity.Scope(
                        capture.Context, capture.Instrument);
                    PaperTrade original = activeTrades.FirstOrDefault(item =>
                        item.ContractScope == originalScope
                        && item.ContractCycle == capture.CycleKey
                        && item.IsLong == (capture.Target.Side
                            == PositionSide.Long));
                    if (original != null)
                    {
                        original.PositionSize = 0f;
                        original.UnrealizedPnl = 0f;
                        original.ContractAccountingPending = true;
                        original.ContractReportedRealized =
                            value.ClosedResult?.ReportedRealized;
                        activeTrades.Remove(original);
                        pendingAccountingTrades.Add(original);
                        SaveOpenTradeState();
                    }
                }
                return false;
            }
            string scope = ContractDealIdentity.Scope(
                capture.Context, capture.Instrument);
            bool isLong = capture.Target.Side == PositionSide.Long;
            // Already recorded returns true with no changes, so delivering the same deal again
            // never writes a second record.
            if (tradeHistory.Any(record => record.ContractScope == scope
                && record.ContractCycle == capture.CycleKey
                && record.IsLong == isLong)) return true;
            // Both lists are searched, so a trade parked for settlement can still be completed or
            // revived.
            PaperTrade trade = activeTrades.Concat(pendingAccountingTrades)
                .FirstOrDefault(item => item.ContractScope == scope
                    && item.ContractCycle == capture.CycleKey
                    && item.IsLong == isLong);
            // Margin is divided by leverage further down. If neither the trade nor the caller has
            // a positive leverage, the call stops here.
            if ((trade == null || trade.Leverage <= 0) && leverage <= 0m)
                return false;
            // A trade waiting for settlement is not reopened by evidence that still shows open
            // quantity.
            if (trade != null && trade.ContractAccountingPending
                && value.RemainingQuantity > 0m)
                return false;
            NativeDealExecution[] entries = value.Executions
                .Where(item => item.IsEntry).ToArray();
            ContractDealLifetime lifetime = StoreContractDealCapture(capture);
            // The entry time is the earliest entry execution. It also overwrites the OpenedAt
            // placeholder that ApplyContractActivePosition set.
            DateTime entryAt = entries.Min(item => item.SourceTime).UtcDateTime;
            if (trade == null)
            {
                trade = new PaperTrade
                {
                    Id = nextTradeId++,
                    Symbol = NormalizeSymbol(capture.Instrument.Symbol),
                    IsLong = isLong, IsReal = true,
                    ContractScope = scope, ContractCycle = capture.CycleKey,
                    AccountingAccount = capture.Context.Connection.ProfileId,
                    OpenedAt = entryAt, EntryOrderKind = entries.First().OrderType
                };
                // Entry metrics are captured only when the selected chart tab matches this scope;
                // otherwise those fields keep their defaults.
                if (market != null && ContractDealIdentity.Matches(
                    scope, market.GetTabContext(market.SelectedSymbolIndex)))
                    CaptureKeyMetrics(trade.Symbol,
                        out trade.EntryDumpRebound,
                        out trade.EntryScamRisk,
                        out trade.EntryDumpQualityV2);
                activeTrades.Add(trade);
                // The flag is set and saved before the clip plays, and the clip plays only if that
                // save succeeded, so retries and reconstructed state never play the entry sound
                // again.
                if (!reconstructed && !lifetime.EntrySoundConsumed)
                {
                    lifetime.EntrySoundConsumed = true;
                    SaveOpenTradeState();
                    if (dataStore != null && openTradeStateSaveError == null)
                        PlayClip(openClip, 0.18f, "Entry");
                }
            }
            trade.EntryPrice = (float)value.EntryVwap.Value;
            trade.OpenedAt = entryAt;
            trade.ContractEntryTimePending = false;
            trade.PositionSize = (float)value.RemainingQuantity;
            // Notional uses the opened quantity, not the remaining one. For example, 2 opened at a
            // VWAP of 100 gives 200, and with leverage 10 the margin is 20.
            trade.NotionalUsd = (float)(value.OpenedQuantity * value.EntryVwap.Value);
            // An existing leverage is kept, and the caller's value only fills a missing one. The
            // int cast truncates, so 12.7 becomes 12.
            if (trade.Leverage <= 0)
                trade.Leverage = (int)leverage;
            trade.MarginUsd = trade.NotionalUsd / trade.Leverage;
            // NaN marks the fee as unknown until a closed result supplies it.
            trade.FeeUsd = value.ClosedResult?.Fees == null
                ? float.NaN : (float)value.ClosedResult.Fees.Value;
            trade.ContractReportedRealized =
                value.ClosedResult?.ReportedRealized;
            trade.ContractGross = value.ClosedResult?.Gross;
            // The trade is pending when the position is witnessed flat but the deal cannot be
            // finished yet.
            trade.ContractAccountingPending = value.Position.FlatWitness
                && !ContractDealProjection.Finish(capture, value, now);
            // Open quantity moves a parked trade back into activeTrades.
            if (value.RemainingQuantity > 0m
                && pendingAccountingTrades.Remove(trade))
                activeTrades.Add(trade);
            SaveOpenTradeState();
            if (market != null && market.TryGetVisualIndexForSymbolTime(
                capture.Instrument,
                new DateTimeOffset(entryAt).ToUnixTimeMilliseconds(),
                out float entryVisual)) trade.EntryVisualIndex = entryVisual;
            // A fully closed trade leaves the active list and waits in pending accounting. The
            // Contains check keeps it from being listed twice.
            if (value.RemainingQuantity == 0m)
            {
                activeTrades.Remove(trade);
                if (!pendingAccountingTrades.Contains(trade))
                    pendingAccountingTrades.Add(trade);
            }
            // If the deal is not finished, the trade stays updated but no record is made.
            if (!ContractDealProjection.Finish(capture, value, now))
                return false;
            NativeDealExecution[] closes = value.Executions
                .Where(item => !item.IsEntry).ToArray();
            DateTime closedAt = closes.Max(item => item.SourceTime).UtcDateTime;
            // exitVisual keeps the entry index only when market is null. With a market, the out
            // argument is always assigned by the call, even when it returns false.
            float exitVisual = trade.EntryVisualIndex;
            if (market != null) market.TryGetVisualIndexForSymbolTime(
                capture.Instrument,
                new DateTimeOffset(closedAt).ToUnixTimeMilliseconds(),
                out exitVisual);
            float pnl = (float)value.ClosedResult.NativeNet.Value;
            float rebound = 0f, scam = 0f, dumpQualityV2 = 0f;
            if (market != null && ContractDealIdentity.Matches(
                scope, market.GetTabContext(market.SelectedSymbolIndex)))
                CaptureKeyMetrics(trade.Symbol, out rebound, out scam, out dumpQualityV2);
            // The record carries scope, cycle and side, which the duplicate checks in both Apply
            // methods search for.
            TradeRecord record = new(
                trade.Id, trade.Symbol, isLong, trade.EntryPrice,
                (float)value.ExitVwap.Value, trade.MarginUsd, trade.NotionalUsd,
                trade.Leverage, pnl, CalculateNominalPriceMovePercent(
                    isLong, trade.EntryPrice, (float)value.ExitVwap.Value),
                trade.FeeUsd, "NATIVE_CONFIRMED", entryAt, closedAt,
                trade.EntryVisualIndex, exitVisual, trade.EntryDumpRebound,
                trade.EntryScamRisk, trade.EntryDumpQualityV2, rebound, scam,
                dumpQualityV2, trade.EntryTiltRisk, 0f, true, trade.EntryOrderKind,
                closes.Last().OrderType, scope, capture.CycleKey,
                capture.Context.Connection.Venue.Exchange);
            // The insert must succeed before any in-memory change. On failure the trade stays in
            // its list, so a later call can retry.
            if (dataStore == null || !dataStore.TryInsertTradeRecord(record))
                return false;
            // This is read before the flags are set. Reconstructed state, or an outcome already
            // consumed, skips the sound, tagging and stats below.
            bool consumeOutcome = !reconstructed
                && !lifetime.OutcomeEffectsConsumed;
            lifetime.Completed = true;
            lifetime.OutcomeEffectsConsumed = true;
            SaveOpenTradeState();
            // If saving the completed flags failed, the method stops before the trade moves into
            // history.
            if (openTradeStateSaveError != null)
                return false;
            activeTrades.Remove(trade);
            pendingAccountingTrades.Remove(trade);
            tradeHistory.Add(record);
            RegisterRuntimeTradeTrace(record, false);
            if (consumeOutcome)
            {
                PlayOutcome(pnl);
                // Tagging and CSV failures are logged by exception type name only and do not stop
                // the remaining steps.
                try { TagSizingRecord(record); }
                catch (Exception trapped)
                { Debug.LogWarning("Native trade tag failed: "
                    + trapped.GetType().Name); }
                // Trade stats are not queued during a training session.
                if (!TrainingSession.Enabled)
                    TradeStatsClient.Current?.Enqueue(record);
            }
            try { PersistTradeRecord(record); }
            catch (Exception trapped) { Debug.LogWarning(
                "Native trade CSV failed: " + trapped.GetType().Name); }
            SaveTradeChartSnapshot(record);
            SaveOpenTradeState();
            return true;
        }

        /// <summary>
        /// Any evidence that fails this guard makes the call do nothing. The position and every
        /// fill must match the target, be unexpired at now and be positive. Fills must share the
        /// position's generation, mode and binding, and their sum must reach the quantity: fills of
        /// 1 and 1.5 against a quantity of 3 sum to 2.5 and are ignored. Because &amp;&amp; binds
        /// tighter than ||, AccountExecution authority is rejected only when SourceTime is null.
        /// </summary>
        internal void ApplyContractActivePosition(
            PositionKey target, string cycle,
            StrategyPositionEvidence actual, StrategyEntryFillEvidence[] fills,
            long now, bool reconstructed, decimal leverage = 0m)
        {
            if (!actual.Target.Equals(target) || actual.Generation <= 0L
                || actual.Quantity <= 0m
                || actual.DeadlineMilliseconds <= now
                || actual.ActualEntryPrice.GetValueOrDefault() <= 0m
                || actual.Authority == OrderEvidenceAuthority.AuthoritativePrivateEvent
                && actual.SourceTime == null || fills.Length == 0
                || fills.Any(fill => !fill.Target.Equals(target)
                    || fill.Generation != actual.Generation
                    || fill.PositionMode != actual.PositionMode
                    || fill.NativePositionBinding
                        != actual.NativePositionBinding
                    || fill.DeadlineMilliseconds <= now
                    || fill.CumulativeFilled <= 0m
                    || fill.SourceTime == null)
                || fills.Sum(fill => fill.CumulativeFilled) < actual.Quantity)
                return;
            string scope = ContractDealIdentity.Scope(
                target.Context, target.Instrument);
            ContractDealLifetime lifetime = FindContractDealLifetime(
                target, cycle);
            // A completed lifetime or an existing record stops the call, so a finished trade is
            // never reopened from position evidence.
            if ((lifetime != null && lifetime.Completed)
                || tradeHistory.Any(record => record.ContractScope == scope
                    && record.ContractCycle == cycle
                    && record.IsLong == (target.Side == PositionSide.Long)))
                return;
            PaperTrade trade = activeTrades.FirstOrDefault(
                item => item.ContractScope == scope
                    && item.ContractCycle == cycle
                    && item.IsLong == (target.Side == PositionSide.Long));
            if (trade == null)
            {
                trade = pendingAccountingTrades.FirstOrDefault(
                    item => item.ContractScope == scope
                        && item.ContractCycle == cycle
                        && item.IsLong == (target.Side == PositionSide.Long));
                // A trade waiting for settlement is left as it is here; only ApplyContractDeal
                // revives it.
                if (trade != null) return;
                // OpenedAt starts as DateTime.MinValue to mark that the entry time is unknown, and
                // the fee stays NaN until a deal reports it.
                trade = new PaperTrade
                {
                    Id = nextTradeId++,
                    Symbol = NormalizeSymbol(target.Instrument.Symbol),
                    IsLong = target.Side == PositionSide.Long,
                    IsReal = true, ContractScope = scope,
                    ContractCycle = cycle,
                    AccountingAccount = target.Context.Connection.ProfileId,
                    OpenedAt = DateTime.MinValue,
                    FeeUsd = float.NaN
                };
                activeTrades.Add(trade);
                // Without a lifetime no entry sound plays from this path.
                if (!reconstructed && lifetime != null
                    && !lifetime.EntrySoundConsumed)
                {
                    lifetime.EntrySoundConsumed = true;
                    SaveOpenTradeState();
                    if (dataStore != null && openTradeStateSaveError == null)
                        PlayClip(openClip, 0.18f, "Entry");
                }
            }
            trade.EntryPrice = (float)actual.ActualEntryPrice.Value;
            trade.PositionSize = (float)actual.Quantity;
            // With the default leverage of zero, only price and size change, and notional and
            // margin keep their earlier values.
            if (leverage > 0m)
            {
                if (trade.Leverage <= 0) trade.Leverage = (int)leverage;
                trade.NotionalUsd = (float)(
                    actual.Quantity * actual.ActualEntryPrice.Value);
                trade.MarginUsd = trade.NotionalUsd / trade.Leverage;
            }
            // This stays true while OpenedAt still holds the MinValue placeholder;
            // ApplyContractDeal clears it.
            trade.ContractEntryTimePending
                = trade.OpenedAt == DateTime.MinValue;
        }

        /// <summary>
        /// Only active trades count, so trades waiting for settlement do not mark the tab as having
        /// a contract trade.
        /// </summary>
        internal bool HasContractTradeForTab(ChartTabContext tab)
            => tab != null && activeTrades.Any(item =>
                !string.IsNullOrEmpty(item.ContractScope)
                && ContractDealIdentity.Matches(item.ContractScope, tab));

        /// <summary>
        /// Returns 0 for a null tab or when no active trade matches it.
        /// </summary>
        internal float ContractUnrealizedForTab(ChartTabContext tab)
            => tab == null ? 0f : activeTrades.Where(item =>
                    !string.IsNullOrEmpty(item.ContractScope)
                    && ContractDealIdentity.Matches(
                        item.ContractScope, tab))
                .Sum(item => item.UnrealizedPnl);

        /// <summary>
        /// Returns null when no pending trade matches the tab; otherwise it describes only the
        /// first match. For a reported 1.5 the text reads "Settlement pending. Reported realized:
        /// 1.5. Final net is not confirmed; no result has been recorded."
        /// </summary>
        internal string ContractAccountingNotice(ChartTabContext tab)
        {
            var trade = pendingAccountingTrades.FirstOrDefault(item =>
                !string.IsNullOrEmpty(item.ContractScope)
                && ContractDealIdentity.Matches(item.ContractScope, tab));
            return trade == null ? null
                : "Settlement pending. "
                + (trade.ContractReportedRealized.HasValue
                    ? "Reported realized: " + trade.ContractReportedRealized
                        .Value.ToString(CultureInfo.InvariantCulture) + ". "
                    : "")
                + "Final net is not confirmed; no result has been recorded.";
        }

        /// <summary>
        /// Both prices are cleared first, so a trigger that no resource confirms any more
        /// disappears, with 0 meaning none. A later qualifying resource with the same role
        /// overwrites an earlier one.
        /// </summary>
        internal void ApplyContractDealProtection(
            NativeDealCapture capture,
            IEnumerable<CurrentPositionProtectionView> resources, long now)
        {
            string scope = ContractDealIdentity.Scope(
                capture.Context, capture.Instrument);
            PaperTrade trade = activeTrades.FirstOrDefault(item =>
                item.ContractScope == scope
                && item.ContractCycle == capture.CycleKey
                && item.IsLong == (capture.Target.Side == PositionSide.Long));
            if (trade == null) return;
            trade.TakeProfitPrice = 0f;
            trade.StopLossPrice = 0f;
            foreach (CurrentPositionProtectionView resource in resources)
            {
                if (!resource.Target.Equals(capture.Target)
                    || !resource.ConfirmedProtected || resource.Conflict
                    || resource.Trigger == null
                    || resource.Identity == null
                    || resource.Identity.PositionMode != capture.PositionMode
                    || resource.Identity.NativePositionBinding != capture.NativePositionBinding)
                    continue;
                // If an observation exists, it must match the capture's generation and be
                // unexpired. Without one, the intent must match the generation and the managed
                // order must be current.
                ProtectionObservation observation = resource.Observation;
                if (observation != null && (observation.Generation != capture.Generation
                    || observation.DeadlineMilliseconds <= now)) continue;
                if (observation == null && (resource.Intent == null
                    || resource.Intent.Generation != capture.Generation
                    || resource.Managed?.IsCurrent != true)) continue;
                // Any role other than StopLoss is written as the take-profit price.
                if (resource.Role == PositionProtectionRole.StopLoss)
                    trade.StopLossPrice = (float)resource.Trigger.Value;
                else trade.TakeProfitPrice = (float)resource.Trigger.Value;
            }
        }
        // These local monetary defaults are capped at 5% per side.
        public static bool ValidEmulationFee(float percent) =>
            float.IsFinite(percent) && percent >= 0f && percent <= 5f;

        /// <summary>
        /// If either value is invalid, both fees stay unchanged and the result is false. Unchanged
        /// values return true without saving.
        /// </summary>
        public bool SetEmulationFees(float makerPercent, float takerPercent)
        {
            if (!ValidEmulationFee(makerPercent)
                || !ValidEmulationFee(takerPercent)) return false;
            if (makerPercent == EmulationMakerFeePercent
                && takerPercent == EmulationTakerFeePercent) return true;
            EmulationMakerFeePercent = makerPercent;
            EmulationTakerFeePercent = takerPercent;
            SaveTradeSettings();
            return true;
        }

        /// <summary>
        /// Each fee falls back to its own default on its own when the settings version is below 1
        /// or the stored value fails validation.
        /// </summary>
        private void RestoreEmulationFees(TradeSettingsStore settings)
        {
            EmulationMakerFeePercent = settings.EmulationFeesVersion >= 1
                && ValidEmulationFee(settings.EmulationMakerFeePercent)
                ? settings.EmulationMakerFeePercent : 0.02f;
            EmulationTakerFeePercent = settings.EmulationFeesVersion >= 1
                && ValidEmulationFee(settings.EmulationTakerFeePercent)
                ? settings.EmulationTakerFeePercent : 0.055f;
        }

        /// <summary>
        /// A negative notional is clamped to 0. A kind that normalizes to "L" uses the maker rate;
        /// every other kind uses the taker rate. For example, a notional of 1000 at the 0.055 taker
        /// rate gives 1000 × 0.055 × 0.01 = 0.55.
        /// </summary>
        private float EmulationFee(float quoteNotional, string orderKind)
            => Mathf.Max(0f, quoteNotional)
                * (TradeOrderKinds.Normalize(orderKind) == "L"
                    ? EmulationMakerFeePercent : EmulationTakerFeePercent) * .01f;
        /// <summary>
        /// True when an active trade's real flag matches the selected execution mode. It is also
        /// true when real trading is enabled and any exchange position has exposure, whichever mode
        /// is selected. Trades waiting for settlement are not counted.
        /// </summary>
        public bool HasPositionInCurrentMode
        {
            get
            {
                foreach (PaperTrade trade in activeTrades)
                    if (trade.IsReal == RealExecutionSelected)
                        return true;

                if (RealTradingEnabled
                    && bybitPrivate.orderState != null
                    && bybitPrivate.orderState.Positions.Any(position => position.HasExposure))
                    return true;

                return false;
            }
        }

        /// <summary>
        /// A null order returns false. Every status other than Cancelled, Filled or Rejected counts
        /// as working, including Error and New.
        /// </summary>
        public static bool IsWorkingOrder(RealOrderStateManager.RealOrderState order)
        {
            return order != null
                && order.Status != RealOrderStateManager.RealOrderStatus.Cancelled
                && order.Status != RealOrderStateManager.RealOrderStatus.Filled
                && order.Status != RealOrderStateManager.RealOrderStatus.Rejected;
        }

        /// <summary>
        /// Only a working buy limit order that neither reduces nor closes, has no stop type (empty
        /// or "UNKNOWN") and whose link id does not start with the given prefix qualifies. A null
        /// link id is treated as empty.
        /// </summary>
        public static bool IsEntryLimit(RealOrderStateManager.RealOrderState order)
        {
            return IsWorkingOrder(order)
                && string.Equals(order.OrderType, "Limit", StringComparison.OrdinalIgnoreCase)
                && string.Equals(order.Side, "Buy", StringComparison.OrdinalIgnoreCase)
                && !order.ReduceOnly && !order.CloseOnTrigger
                && (string.IsNullOrEmpty(order.StopOrderType)
                    || order.StopOrderType == "UNKNOWN")
                && !(order.OrderLinkId ?? "").StartsWith(
                    "TTB-LCLS-",
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks chase exposure, entry requests, placement visuals, positions and then working
        /// orders, returning on the first hit. It does not look at activeTrades.
        /// </summary>
        private bool HasRealChartExposure(string symbol)
        {
            if (bybitPrivate != null && bybitPrivate.HasChaseExposure(symbol))
                return true;
            if (marketEntryRequests.Contains(symbol)) return true;
            foreach (var visual in placementVisuals)
                if (visual.Symbol == symbol) return true;
            var state = bybitPrivate?.orderState;
            if (state == null) return false;
            if (state.Positions.Any(position => position.Symbol == symbol
                && position.HasExposure)) return true;
            return state.Orders.Any(order => order.Symbol == symbol && IsWorkingOrder(order));
        }
        /// <summary>
        /// Uses the same order of checks as HasRealChartExposure, with active trades added before
        /// the exchange state, and returns the reason for the first match. When nothing matches, it
        /// falls back to "pending limit order".
        /// </summary>
        public string ChartExposureReason(string symbol)
        {
            if (bybitPrivate != null && bybitPrivate.HasChaseExposure(symbol))
                return "Chase strategy pending confirmation";
            if (marketEntryRequests.Contains(symbol))
                return "entry request in progress";
            foreach (var visual in placementVisuals)
                if (visual.Symbol == symbol) return "limit submission in progress";
            foreach (var trade in activeTrades)
                if (trade.Symbol == symbol) return "active trade " + trade.Id;
            var state = bybitPrivate?.orderState;
            if (state != null)
            {
                foreach (var position in state.Positions)
                    if (position.Symbol == symbol && position.HasExposure)
                        return "position size=" + position.Size
                            + " execution balance="
                            + (position.OpenExecutionQty - position.CloseExecutionQty);
                foreach (var order in state.Orders)
                    if (order.Symbol == symbol && IsWorkingOrder(order))
                        return "order " + (string.IsNullOrEmpty(order.ExchangeOrderId)
                            ? order.OrderLinkId : order.ExchangeOrderId)
                            + " " + order.Status + " | checking Bybit";
            }
            return "pending limit order";
        }
        /// <summary>
        /// Shows the reason in the feedback line for 8 unscaled seconds, logs it as telemetry and
        /// asks the exchange client to reconcile that symbol's orders.
        /// </summary>
        public void NotifyChartCloseBlocked(string symbol)
        {
            string reason = ChartExposureReason(symbol);
            orderFeedback = "CHART LOCKED | " + symbol + " | " + reason;
            ChartTelemetry.Log("chart_close_blocker", symbol, reason);
            bybitPrivate?.ReconcileChartOrders(symbol);
            orderFeedbackUntil = Time.unscaledTime + 8f;
        }
        /// <summary>
        /// A working buy that neither reduces nor closes counts as unresolved when its status is
        /// Error, CancelRequested or New, or when its confirmation is unknown.
        /// </summary>
        internal static bool IsUnresolvedEntry(RealOrderStateManager.RealOrderState o)
            => IsWorkingOrder(o) && !o.ReduceOnly && !o.CloseOnTrigger
            && string.Equals(o.Side, "Buy", StringComparison.OrdinalIgnoreCase)
            && (o.Status == RealOrderStateManager.RealOrderStatus.Error
                || o.Status == RealOrderStateManager.RealOrderStatus.CancelRequested
                || o.Status == RealOrderStateManager.RealOrderStatus.Accepted
                || o.ConfirmationUnknown);
        /// <summary>
        /// Returns true when the command is refused, after setting an 8-second feedback message.
        /// Profit Days blocks first, even offline. A missing market, offline training or emulation
        /// then allows the command. A legacy Bybit chart is allowed only while real trading is
        /// enabled, and every other chart is refused.
        /// </summary>
        private bool BlockUnsupportedChartCommand()
        {
            if (LicenseClient.Current?.ProfitDaysSelected == true)
            {
                orderFeedback = "Profit Days: use server Market Open/Close; other operations are unavailable.";
                orderFeedbackUntil = Time.unscaledTime + 8f;
                return true;
            }
            if (market == null || market.IsOfflineTraining || EmulationEnabled)
                return false;
            if (market.IsLegacyBybitChart)
            {
                if (RealTradingEnabled) return false;
                orderFeedback = "Real execution selected. Enable and synchronize the Bybit account first.";
                orderFeedbackUntil = Time.unscaledTime + 8f;
                return true;
            }
            orderFeedback = "Real commands must use the adapter for the chart instrument.";
            orderFeedbackUntil = Time.unscaledTime + 8f;
            return true;
        }
    }
}
