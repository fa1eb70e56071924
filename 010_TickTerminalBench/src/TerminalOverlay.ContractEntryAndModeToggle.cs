/*
 * Turns a contract order request from the chart into a checked, prepared command and sends it
 * through the execution lane for the tab's trading context, either directly or as an entry
 * strategy for chase and trailing setups. The entry path checks license mode, input state, lane
 * availability, account facts, configured leverage and price freshness. It then derives price,
 * size, take-profit and stop before preparing the command. When captured input is supplied, its
 * tab, side, margin, leverage, targets, preset and deadline replace the live settings. A second
 * method switches between simulated and real execution only when nothing is open locally or on the
 * exchange account.
 */
using System;
using UnityEngine;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using LocalPreparationResult = Lynx.Trading.Application.LocalPreparationResult;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        private async void PlaceContractEntry(bool chase, decimal? limitPrice, bool smartStop, CapturedContractInput captured)
        {
            // Profit-days mode bypasses contract entry entirely; it has no chase equivalent, so
            // chase is sent as UNSUPPORTED rather than becoming a plain limit.
            if (licenseClient?.ProfitDaysSelected ?? false)
            {
                RequestProfitDaysTrade(chase ? "UNSUPPORTED" : limitPrice.HasValue ? "OPEN_LIMIT" : "OPEN", limitPrice, smartStop);
                return;
            }

            // The trace is named for the limit when a limit price is given, even if chase is also
            // set; chase still drives execution below.
            string traceKind = limitPrice.HasValue ? "contract_depth_limit" : chase ? "contract_chase" : "contract_market";
            using (new OrderCommandTrace(traceKind, simulator?.CurrentInstrument.Symbol ?? ""))
            {
                // The intent id ties the trace notes together and is passed to preparation; a
                // fresh one is generated only for uncaptured input.
                string intent = captured?.Intent ?? Guid.NewGuid().ToString("N");
                OrderCommandTrace.Note("contract_attempt", "intent=" + intent);
                if (ChartTradingInputBlocked || simulator?.HasActiveSymbol != true || trade == null)
                {
                    OrderCommandTrace.Reject("Input blocked or active chart/trading state unavailable.");
                    return;
                }

                // Captured input keeps the tab it was captured on, so selecting another chart
                // afterwards does not redirect the order.
                ChartTabContext tab = captured?.Tab ?? simulator.GetTabContext(simulator.SelectedSymbolIndex);
                if (tab.Trading.HasValue)
                {
                    OrderCommandTrace.Note("contract_captured_scope", "intent=" + intent + " " + OrderCommandTrace.Scope(tab.Trading.Value, 0L) + " symbol=" + tab.Instrument.Symbol);
                }

                TerminalExchangeSessions sessions = BingxRoot;
                if (sessions == null)
                {
                    ShowContractEntryNotice("Execution owner is unavailable.");
                    return;
                }
                if (!sessions.TryGetContractLane(tab, out TerminalExecutionLane lane, out string laneError))
                {
                    ShowContractEntryNotice(laneError);
                    return;
                }
                OrderCommandTrace.Note("contract_scope", "intent=" + intent + " " + OrderCommandTrace.Scope(lane.Context, lane.Generation));

                // Set once preparation succeeds, so the catch block can pass
                // RetainUnsentContractInput whether a command had already been prepared.
                bool prepared = false;
                try
                {
                    if (!lane.TryGetFacts(tab.Instrument, out PreparationFacts facts))
                    {
                        // Missing facts first give captured input a chance to be retained; the
                        // readiness status is shown only if nothing is retained.
                        if (RetainUnsentContractInput(captured, lane, false))
                        {
                            return;
                        }
                        ShowContractEntryNotice(sessions.ContractEntryReadinessStatus(tab));
                        return;
                    }

                    // In live mode the order is refused unless the account leverage equals the
                    // captured or configured leverage exactly, e.g. 10 configured against 5 on the
                    // account.
                    if (lane.Context.Mode == TradingMode.Real && facts.Leverage != (decimal)(captured?.Leverage ?? trade.defaultLeverage))
                    {
                        ShowContractEntryNotice("Apply the configured leverage before placing this order.");
                        return;
                    }

                    PositionSide side = captured != null ? captured.Side : tab.SelectedPositionSide ?? PositionSide.Long;
                    bool isLong = side == PositionSide.Long;
                    ExecutionCapabilities capabilities = lane.GetCapabilities(tab.Instrument);
                    bool market = !limitPrice.HasValue && !chase;
                    StrategyMarketEvidence strategyMarketEvidence = null;
                    // For live input a strategy runs when trailing stop or take-profit decay is
                    // on; for captured input, only when a preset was captured.
                    bool strategy = captured == null ? trade.trailingStopEnabled || trade.tpDecayEnabled : captured.Preset != null;
                    // Chase and strategies need fresh scoped bid/ask evidence; plain market and
                    // limit entries skip this capture.
                    if ((chase || strategy) && !sessions.TryCaptureContractStrategyMarket(tab, lane, out strategyMarketEvidence))
                    {
                        ShowContractEntryNotice("Fresh scoped market evidence is required for this strategy.");
                        return;
                    }

                    decimal chaseTouch = decimal.Zero;
                    if (chase)
                    {
                        if (!strategyMarketEvidence.Bid.HasValue || !strategyMarketEvidence.Ask.HasValue)
                        {
                            throw new InvalidOperationException("Chase requires a fresh bid and ask.");
                        }
                        // Chase anchors at the near touch (the bid for longs, the ask for shorts)
                        // and offsets away from the spread. Example: long, bid 100, OffsetPercent
                        // 0.1 gives 100 × (1 − 0.001) = 99.9.
                        chaseTouch = isLong ? strategyMarketEvidence.Bid.Value : strategyMarketEvidence.Ask.Value;
                        int direction = isLong ? -1 : 1;
                        limitPrice = chaseTouch * (decimal.One + direction * (decimal)trade.chaseSettings.OffsetPercent / 100m);
                    }

                    // Market entries are priced from the simulator's last tradable price, so they
                    // are refused unless that price belongs to this tab's instrument, is positive
                    // and is at most 3 seconds old.
                    if (market && (!tab.Instrument.Equals(simulator.CurrentInstrument) || simulator.LastTradablePrice <= 0f || simulator.LastTradablePriceAgeSeconds > 3f))
                    {
                        ShowContractEntryNotice("A fresh price for the original chart is required.");
                        return;
                    }

                    // Market uses the last price as is; limit and chase prices are normalized to
                    // the instrument's price tick for the side.
                    decimal price = market ? (decimal)simulator.LastTradablePrice : NormalizeContractLimitPrice(limitPrice.Value, capabilities.PriceTick, side);
                    // Chase sizes against a price moved MaxRisePercent from the touch, if that is
                    // above the start price. Example: long, bid 100, MaxRise 0.5, start 99.9 gives
                    // max(99.9, 100.5) = 100.5 as the sizing price.
                    decimal sizingPrice = chase
                        ? Math.Max(price, chaseTouch * (decimal.One + (isLong ? 1 : -1) * (decimal)trade.chaseSettings.MaxRisePercent / 100m))
                        : price;
                    // Margin and leverage come from captured input when present, else from the
                    // trade defaults; the mode and account leverage are passed alongside.
                    decimal quantity = ContractEntryQuantity(lane.Context.Mode, captured?.Margin ?? (decimal)trade.defaultOrderMarginUsd, (decimal)(captured?.Leverage ?? trade.defaultLeverage), facts.Leverage, sizingPrice);

                    // Captured input: a long with a manual target above price uses that target;
                    // otherwise TakePercent is applied, with shorts floored at 0.0001 × price.
                    // Example: short at 200, TakePercent 150 gives 200 × max(0.0001, −0.5) = 0.02.
                    decimal takeProfit = captured == null
                        ? (decimal)trade.ResolveEntryTakeProfit(tab.Instrument.Symbol, (float)price, isLong)
                        : isLong && captured.ManualTake > price
                            ? captured.ManualTake
                            : isLong
                                ? price * (decimal.One + captured.TakePercent * 0.01m)
                                : price * Math.Max(0.0001m, decimal.One - captured.TakePercent * 0.01m);
                    // Uncaptured market and limit entries use separate default stop percentages;
                    // chase falls under the limit one here.
                    decimal stopPercent = captured != null
                        ? captured.StopPercent
                        : (decimal)(market ? trade.defaultStopLossPercent : trade.limitStopLossPercent);
                    ProtectionAttachment protectionAttachment = ContractProtection(price, side, stopPercent, takeProfit, capabilities.PriceTick);

                    if (smartStop)
                    {
                        // A smart stop replaces only the stop leg and keeps the take-profit and
                        // trigger basis of the regular attachment.
                        SmartStopLossPlan smartStopLossPlan = captured?.Stop ?? CaptureTabSmartStop(tab, isLong);
                        if (smartStopLossPlan == null)
                        {
                            throw new InvalidOperationException("Smart SL is unavailable for this chart.");
                        }
                        decimal rawStop = smartStopLossPlan.Resolve(isLong, price, out _);
                        // Rounds toward the entry price: up for longs, down for shorts. Example:
                        // tick 0.5, long raw stop 97.3 gives ceiling(194.6) = 195, so the stop is
                        // 97.5.
                        decimal stop = (isLong ? decimal.Ceiling(rawStop / capabilities.PriceTick) : decimal.Floor(rawStop / capabilities.PriceTick)) * capabilities.PriceTick;
                        // Rounding can put the stop at zero, or on or past the entry price,
                        // leaving no protective distance, so such plans throw.
                        if (stop <= decimal.Zero || (isLong ? stop >= price : stop <= price))
                        {
                            throw new ArgumentException("Smart SL distance is below instrument precision.");
                        }
                        protectionAttachment = new ProtectionAttachment(stop, protectionAttachment.TakeProfit, protectionAttachment.TriggerBasis);
                    }

                    // Captured input keeps its original deadline, so the remaining lifetime
                    // shrinks while it waits; zero or less means expired.
                    long lifetime = captured == null ? ContractInputLifetime : captured.Deadline - ContractInputNow;
                    if (lifetime <= 0L)
                    {
                        ShowContractEntryNotice("Entry expired. No order was sent.");
                        return;
                    }

                    // Chase is post-only only when the chase settings' CommonPolicy holds its
                    // default value; plain limits are always Standard.
                    LocalPreparationResult preparation = market
                        ? lane.PrepareMarket(lane.Context, tab.Instrument, intent, side, quantity, price, facts.PositionMode, protectionAttachment, lifetime)
                        : lane.PrepareLimit(lane.Context, tab.Instrument, intent, side, quantity, price, facts.PositionMode, protectionAttachment, lifetime,
                            chase && trade.chaseSettings.CommonPolicy == default ? LimitExecutionPolicy.PostOnly : LimitExecutionPolicy.Gtc);
                    string label = chase ? "CHASE" : market ? "MARKET" : "LIMIT";
                    if (!preparation.Prepared)
                    {
                        // A missing-protection error is the only preparation failure that may
                        // retain captured input.
                        if (preparation.Error == ExecutionError.InvalidPlan && RetainUnsentContractInput(captured, lane, false))
                        {
                            return;
                        }
                        ShowContractEntryNotice(label + ": " + preparation.Error + " · " + preparation.Reason);
                        return;
                    }

                    prepared = true;
                    OrderCommandTrace.Note("contract_prepared", "intent=" + preparation.Command.Id.ClientOrderId);

                    DispatchReceipt receipt;
                    if (chase || strategy)
                    {
                        // Live input enables smart take-profit when the setting is on and the
                        // manual target is valid for this price and side; captured input enables
                        // it only for a long whose manual target is above price.
                        bool smartTake = captured == null
                            ? trade.SmartTakeProfitEnabled && TradeStateSimulator.ValidManualTakeProfit(trade.ManualTakeProfitTarget?.Invoke(tab.Instrument.Symbol) ?? 0f, (float)price, isLong) > 0f
                            : isLong && captured.ManualTake > price;
                        StrategySettings preset = captured?.Preset;
                        // A captured preset is copied field by field, with only the smart
                        // take-profit flag replaced.
                        StrategySettings strategySettings = preset == null
                            ? CaptureContractStrategySettings(chase ? StrategyKind.Chase : StrategyKind.DynamicExit, smartTake, null, null)
                            : new StrategySettings(preset.Kind, preset.Trailing, preset.ActivationPercent, preset.DistancePercent, preset.Decay, preset.DecayDelayMilliseconds, preset.DecayTargetPercent, preset.DecayDurationMilliseconds, smartTake, preset.ChasePolicy, preset.ChaseOffsetPercent, preset.ChaseMaximumRisePercent, preset.ChaseTimeoutMilliseconds, preset.CadenceMilliseconds, preset.CommandLifetimeMilliseconds);
                        StrategyStepResult step = await lane.StartEntryStrategyAsync(preparation.Command, strategySettings, strategyMarketEvidence);
                        receipt = step.Receipt;
                        // A strategy that fails to start returns no receipt, only an error.
                        if (receipt == null)
                        {
                            ShowContractEntryNotice(label + ": " + step.Error);
                            return;
                        }
                    }
                    else
                    {
                        receipt = await lane.SubmitAsync(preparation.Command);
                    }

                    OrderCommandTrace.Note("contract_receipt", "intent=" + preparation.Command.Id.ClientOrderId + " status=" + receipt.Status + " error=" + receipt.Error + " reason=" + receipt.Reason);
                    // Only an accepted non-market order notifies the trade state; every other
                    // outcome, including an accepted market order, is shown as a notice.
                    if (receipt.Status == ReceiptStatus.Accepted && !market)
                    {
                        trade.NotifyLimitAccepted();
                    }
                    else
                    {
                        ShowContractEntryNotice(label + ": " + receipt.Status + " · " + receipt.Error + " · " + receipt.Reason);
                    }
                }
                catch (Exception exception)
                {
                    // Only this exact readiness-expiry message can lead to retention, so it is
                    // matched by its text; the prepared flag goes along with it.
                    if (exception is InvalidOperationException && exception.Message == "Account readiness expired; background synchronization is required." && RetainUnsentContractInput(captured, lane, prepared))
                    {
                        return;
                    }
                    // Validation exceptions show their own message; any other exception may come
                    // from submission, so the user is asked to check the order outcome instead.
                    ShowContractEntryNotice(exception is InvalidOperationException || exception is ArgumentException ? exception.Message : "Review the original order outcome before retrying.");
                }
            }
        }

        /// <summary>
        /// Works only with no exposure in the trade state or on the exchange account; enabling goes
        /// through the UI enable flow, while disabling tears down connection trading first.
        /// </summary>
        private async void ToggleExecutionMode()
        {
            if (trade == null)
            {
                tradingModeNotice = "Trading state is unavailable.";
                return;
            }
            bool enableRealExecution = !trade.RealExecutionSelected;
            if (trade.HasAnyOpenExposure)
            {
                tradingModeNotice = "Close positions and cancel orders before switching execution mode.";
                return;
            }

            TerminalExchangeSessions bingxRoot = BingxRoot;
            // The account snapshot is read with 20 as the staleness argument; if the read fails,
            // this check does not block the switch.
            if (bingxRoot?.BingXContext.HasValue == true
                && bingxRoot.Accounts.TryRead(bingxRoot.BingXContext.Value, 20d, out TradingAccountSnapshot tradingAccountSnapshot, out _)
                && (tradingAccountSnapshot.Positions.Count > 0 || tradingAccountSnapshot.Orders.Count > 0))
            {
                tradingModeNotice = "Resolve BingX positions and orders before switching execution mode.";
                return;
            }

            if (enableRealExecution)
            {
                await EnableRealTradingAsync(false, null);
                return;
            }

            // Any pending enable operation is invalidated before connection trading is disabled.
            tradingEnableOperation.Invalidate();
            DisableConnectionTrading(false);
            // If either exchange connection still reports trading enabled, the mode is left
            // unchanged and the connection notice is shown.
            if ((bybitPrivate?.TradingEnabled ?? false) || bingxRoot?.BingXTradingEnabled == true)
            {
                tradingModeNotice = connectionActionNotice;
                return;
            }
            // Statistics are resynced after the mode change so they follow the new mode.
            trade.SelectExecutionMode(false);
            SyncStatisticsMode();
            tradingModeNotice = "Emulation for all venues. Orders execute internally.";
        }

        private struct ConnectionStatusRow
        {
            public string Time;
            public string Text;
            public string Source;
        }

        enum SlotPickMode { Active, Dump, None }
    }
}
