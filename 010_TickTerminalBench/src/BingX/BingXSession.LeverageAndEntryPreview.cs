/*
 * Checks and applies a leverage change on a linear contract, and prepares a checked entry preview
 * without sending any order. The leverage path checks command scope, arming, permission and
 * account revision, then refreshes the clock, rules and account and reads the current leverage,
 * reusing a warm read if it is still current. It saves a pending operation before posting and then
 * reconciles it; if the outcome stays unconfirmed, the pending record remains and the session is
 * disarmed. The preview path runs at most twice, re-preparing once if private state changed, and
 * derives quantity, stop-loss and take-profit from margin, leverage and price. The last class
 * holds filters that match positions and limit orders to an entry preset row.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lynx.Trading;

namespace TickTerminalBench.BingX
{
    
    public sealed partial class BingXSession : IDisposable
    
    {
        
        private sealed partial class SetLeverageScope
        
        {
            public BingXSession session;
            public TradingCommand command;
            public string intentId;
            public CancellationToken cancellation;
            /// <summary>Cached pre-write check handed to Request.</summary>
            public Action beforeSend;

            /// <summary>
            /// Runs just before the leverage POST: cancellation, arming, permission and account
            /// freshness are checked once more.
            /// </summary>
            internal void CheckBeforeSend()
            {
                cancellation.ThrowIfCancellationRequested();
                if (!session.Armed || session.Permission?.Invoke() != true || !session.AccountFresh)
                    throw new InvalidOperationException("Trading permission or account state changed.");
            }
            
            internal async Task
           RunAsync ()
            {
                cancellation.ThrowIfCancellationRequested();
                var context = new TradingContext(session.Connection, TradingMode.Real);
                // A leverage command must target this connection's live context, carry leverage
                // from 1 to 1000 inclusive, and have zero quantity, price, stop-loss and
                // take-profit and no exchange object id. Any other shape is rejected before any
                // request is made.
                if (!command.Intent.Context.Equals(context)
                    || command.Intent.Instrument.MarketType != "LINEAR"
                    || command.Kind != TradingCommandKind.SetLeverage
                    || command.ExpectedLeverage < 1
                    || command.ExpectedLeverage > 1000
                    || command.Quantity != decimal.Zero
                    || command.Price != decimal.Zero
                    || command.StopLoss != decimal.Zero
                    || command.TakeProfit != decimal.Zero
                    || !string.IsNullOrEmpty(command.ExchangeObjectId))
                {
                    throw new ArgumentException("Invalid leverage command scope or settings.");
                }
                // The permission callback must return exactly true, so a null callback fails. Any
                // existing pending operation blocks a new one until it is reconciled.
                if (!session.Armed || session.Permission?.Invoke() != true || session.Pending != null)
                {
                    throw new InvalidOperationException("Enable trading and reconcile pending operations first.");
                }
                // An expected revision of zero or less skips this check; a positive one must equal
                // the snapshot's revision.
                if (command.ExpectedAccountRevision > 0L && session.AccountSnapshot?.Revision != command.ExpectedAccountRevision)
                {
                    throw new InvalidOperationException("Account changed before leverage dispatch. Review again.");
                }
                string symbol = BingXProtocol.Symbol(command.Intent.Instrument.Symbol);
                bool warm = session.WarmEntryCurrent(symbol);
                // The warm leverage read is captured before the awaits below. It is used later
                // only if WarmEntryCurrent still holds after them.
                XElement warmLeverage = warm ? session.warmEntryLeverage : null;
                await session.EntryClock();
                await session.EntryRules(symbol);
                // The account is refreshed when it is not fresh or is 15 seconds or older. For
                // example, observed at 100 and now 115 gives 15, which is not below 15, so it
                // refreshes.
                if (!session.AccountFresh || TradingAccountSnapshot.MonotonicSeconds - session.AccountSnapshot.ObservedAt >= 15d)
                {
                    await session.Account(false, false, false);
                }
                // An explicit expected mode must equal the observed mode. In hedge mode the
                // command must name Hedge itself, because Unknown is not accepted there.
                if (command.ExpectedPositionMode != TradingPositionMode.Unknown && command.ExpectedPositionMode != session.ObservedPositionMode
                    || session.Hedge && command.ExpectedPositionMode != TradingPositionMode.Hedge)
                {
                    throw new InvalidOperationException("Leverage position mode changed or Hedge target was not explicitly captured.");
                }
                EntryExposurePolicy.Validate(session.AccountSnapshot, command.Intent.Instrument, session.ObservedPositionMode, command.Side, null);
                if (session.Hedge && !(warm && session.WarmEntryCurrent(symbol)))
                {
                    await session.VerifyEntryMarginMode(symbol, false);
                }
                XElement leverageData;
                if (warm && session.WarmEntryCurrent(symbol))
                {
                    leverageData = warmLeverage;
                }
                else
                {
                    leverageData = await session.Request(HttpMethod.Get, "/openApi/swap/v2/trade/leverage", Params("symbol", symbol), true, null, false, false);
                }
                // The warm read is cleared on every path, so it serves at most one leverage
                // command.
                session.warmEntryLeverage = null;
                int leverage = command.ExpectedLeverage;
                ValidateLeverageRead(leverageData);
                // In one-way mode both side limits are checked; in hedge mode only the command
                // side's. For example, at leverage 50 with maxLong 125 and maxShort 20, a hedge
                // long passes but one-way fails.
                if ((!session.Hedge || command.Side == PositionSide.Long) && BingXProtocol.Decimal(leverageData, "maxLongLeverage") < leverage
                    || (!session.Hedge || command.Side == PositionSide.Short) && BingXProtocol.Decimal(leverageData, "maxShortLeverage") < leverage)
                {
                    throw new ArgumentException("Requested leverage exceeds the instrument limit.");
                }
                // When the venue already reports the target leverage, this returns before any
                // pending record or POST is created.
                if (PositionLeveragePolicy.Matches(session.ObservedPositionMode, command.Side, leverage, BingXProtocol.Decimal(leverageData, "longLeverage"), BingXProtocol.Decimal(leverageData, "shortLeverage"), null))
                {
                    session.Notice = "Both-side leverage already confirmed. Check the entry again; no order sent.";
                    return;
                }
                cancellation.ThrowIfCancellationRequested();
                // Arming, permission and freshness are checked again because the awaits above
                // could have changed them.
                if (!session.Armed || session.Permission?.Invoke() != true || !session.AccountFresh)
                {
                    throw new InvalidOperationException("Trading permission or account state changed.");
                }
                // The intent and pending record are saved before the POST, so a lost response
                // still leaves something to reconcile.
                session.RememberIntent(intentId);
                var pending = session.NewPending("leverage", symbol, command.Side, intentId, null, null, leverage);
                if (session.Hedge)
                {
                    // In hedge mode the opposite side's current leverage is stored, truncated to
                    // an int by the cast.
                    pending.OtherLeverage = (int)BingXProtocol.Decimal(leverageData, command.Side == PositionSide.Long ? "shortLeverage" : "longLeverage");
                }
                session.SavePending(pending);
                try
                {
                    Dictionary<string, string> parameters = Params("symbol", symbol);
                    parameters.Add("side", BingXPositionModePolicy.FromHedge(session.Hedge).NativeLeverageSide(command.Side));
                    parameters.Add("leverage", leverage.ToString(CultureInfo.InvariantCulture));
                    try
                    {
                        // The callback delegate is created once and cached in beforeSend for reuse by
                        // later calls.
                        await session.Request(HttpMethod.Post, "/openApi/swap/v2/trade/leverage", parameters, true, beforeSend ?? (beforeSend = CheckBeforeSend), false, false);
                    }
                    catch (BingXRejectedException)
                    {
                        // A venue rejection is treated as final: the pending record is cleared,
                        // the outcome is marked Rejected, and the exception propagates.
                        session.SavePending(null);
                        session.reconciledOutcome = TradingCommandOutcome.Rejected;
                        throw;
                    }
                    if (!session.AccountFresh)
                    {
                        await session.Account(true, false, false);
                    }
                    // If reconciliation cannot confirm the new leverage, Pending stays set and the
                    // notice warns against resending.
                    await session.ReconcileLeverage();
                    if (session.Pending != null)
                    {
                        session.Notice = "Leverage outcome unconfirmed. Refresh status; do not resend.";
                    }
                }
                finally
                {
                    // Any exit that leaves a pending operation, thrown or not, disconnects and
                    // disarms the session. Further commands then fail the Armed check until
                    // reconciliation.
                    if (session.Pending != null)
                    {
                        session.Connected = false;
                        session.Armed = false;
                    }
                }
            }
        }

        
        private sealed class PrepareEntryScope
        
        {
            
            public CancellationToken cancellation;
            
            public Lynx.Trading.OrderKey intent;
            
            /// <summary>
            /// Null means a market entry; a value makes it a limit entry and skips the quote
            /// refresh.
            /// </summary>
            public decimal? limitPrice;
            
            public BingXSession session;
            
            public bool isLong;
            
            public decimal margin;
            
            public bool normalizeChartPrice;
            
            /// <summary>
            /// The Chase sizing ceiling is only valid with a limit price and must not be below it.
            /// </summary>
            public decimal? sizingPrice;
            
            public int leverage;
            
            public decimal stopPercent;
            
            /// <summary>
            /// When null, the stop-loss is the fixed percentage from stopPercent.
            /// </summary>
            public SmartStopLossPlan smartStop;
            
            public decimal takePercent;
            
            /// <summary>
            /// Set just before a leverage mismatch is rethrown, so the caller can inspect it.
            /// </summary>
            public EntryLeverageMismatchException leverageMismatch;
            
            /// <summary>
            /// Set only on a successful attempt, just before returning.
            /// </summary>
            public BingXEntryPreview preview;
            
            
            internal async Task
           RunAsync ()
            {
                cancellation.ThrowIfCancellationRequested();
                // Cleared first so that evidence from an earlier check never survives a failed
                // one.
                session.entryEvidence = null;
                if (session.Pending != null)
                {
                    throw new InvalidOperationException("Reconcile the pending operation first.");
                }
                string symbol = BingXProtocol.Symbol(intent.Instrument.Symbol);
                // A second attempt happens only when private state changed during the first.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    session.DrainPrivateState();
                    await session.EntryClock();
                    await session.EntryRules(symbol);
                    if (!session.AccountFresh || TradingAccountSnapshot.MonotonicSeconds - session.AccountSnapshot.ObservedAt >= 15d)
                    {
                        await session.Account(true, false, false);
                    }
                    if (!limitPrice.HasValue)
                    {
                        await session.Quote(symbol, 15000);
                    }
                    EntryExposurePolicy.Validate(session.AccountSnapshot, intent.Instrument, session.ObservedPositionMode, isLong ? PositionSide.Long : PositionSide.Short, null);
                    if (session.Hedge && !session.WarmEntryCurrent(symbol))
                    {
                        await session.VerifyEntryMarginMode(symbol, true);
                    }
                    if (margin > session.Available)
                    {
                        throw new InvalidOperationException("Insufficient available margin: requested " + BingXProtocol.Number(margin) + " USDT, available " + BingXProtocol.Number(session.Available) + " USDT. Reduce entry margin in Trade Settings; no order sent.");
                    }
                    // Chart prices are rounded away from zero to the contract precision; with
                    // precision 2, 101.235 becomes 101.24.
                    if (normalizeChartPrice && limitPrice.HasValue)
                    {
                        limitPrice = decimal.Round(limitPrice.Value, session.Contract.PricePrecision, MidpointRounding.AwayFromZero);
                    }
                    decimal price = limitPrice ?? session.Price;
                    // A limit price that was not normalized must already sit at the contract
                    // precision, or it is rejected.
                    if (limitPrice.HasValue && price != decimal.Round(price, session.Contract.PricePrecision))
                    {
                        throw new ArgumentException("Limit price does not match contract precision.");
                    }
                    if (sizingPrice.HasValue && (!limitPrice.HasValue || sizingPrice.Value < price))
                    {
                        throw new ArgumentException("Invalid Chase sizing ceiling.");
                    }
                    decimal maximumNotional = session.MaximumNotional?.Invoke() ?? decimal.Zero;
                    decimal requestedNotional = margin * leverage;
                    // A market entry whose requested notional fits under the maximum is capped at
                    // maximum/1.02. For margin 100 at leverage 10 with maximum 1010, this gives
                    // min(1000, 990.19…). Limit entries and oversized requests keep the requested
                    // notional.
                    decimal notional = !limitPrice.HasValue && requestedNotional <= maximumNotional
                        ? Math.Min(requestedNotional, maximumNotional / 1.02m)
                        : requestedNotional;
                    // Quantity is sized at the Chase ceiling when one is given, otherwise at the
                    // entry price.
                    decimal quantity = session.Contract.QuantityForNotional(notional, sizingPrice ?? price);
                    // At the ceiling price, the position must still fit within margin times
                    // leverage and within the maximum notional.
                    if (sizingPrice.HasValue
                        && (quantity * sizingPrice.Value > margin * leverage
                            || quantity * sizingPrice.Value > (session.MaximumNotional?.Invoke() ?? decimal.Zero)))
                    {
                        throw new ArgumentException("Chase ceiling exceeds maximum notional.");
                    }
                    // A long stop sits below the price and a short stop above it; for a long at
                    // price 200 with stopPercent 2, the stop is 196.
                    decimal stopLoss = decimal.Round(price * (decimal.One + (isLong ? -stopPercent : stopPercent) / 100m), session.Contract.PricePrecision, MidpointRounding.AwayFromZero);
                    string stopSource = "Fixed SL";
                    if (smartStop != null)
                    {
                        stopLoss = decimal.Round(smartStop.Resolve(isLong, price, out bool smartResolved), session.Contract.PricePrecision, MidpointRounding.AwayFromZero);
                        // The label records whether the smart stop resolved or the fixed fallback
                        // was used.
                        stopSource = smartResolved ? "Smart SL" : "Fixed SL fallback (Smart SL geometry unavailable or outside risk cap)";
                    }
                    // A takePercent of zero yields a take-profit of zero; for a long at 200 with
                    // 3, it is 206.
                    decimal takeProfit = takePercent != decimal.Zero
                        ? decimal.Round(price * (decimal.One + (isLong ? takePercent : -takePercent) / 100m), session.Contract.PricePrecision, MidpointRounding.AwayFromZero)
                        : decimal.Zero;
                    session.Contract.Validate(quantity, price, stopLoss, takeProfit, isLong, maximumNotional);
                    // Market entries are checked at the current quote with 2% added, so the fill
                    // can move without exceeding the maximum.
                    if (!limitPrice.HasValue && quantity * session.Price * 1.02m > maximumNotional)
                    {
                        throw new ArgumentException("Leave 2% notional headroom for market execution.");
                    }
                    try
                    {
                        await session.VerifyLeverage(symbol, isLong, leverage, quantity);
                    }
                    catch (EntryLeverageMismatchException mismatch)
                    {
                        leverageMismatch = mismatch;
                        throw;
                    }
                    cancellation.ThrowIfCancellationRequested();
                    // Private state is drained again after the awaits. A change seen on the first
                    // attempt restarts the whole preparation, while on the second attempt it falls
                    // through to the staleness checks.
                    session.DrainPrivateState();
                    if (session.PrivateReconciliationNeeded && attempt == 0)
                    {
                        OrderCommandTrace.Note("entry_reprepare", "venue=BINGX reason=private_state_changed_before_intent");
                        continue;
                    }
                    // A stale account always fails; a stale quote fails only for market entries.
                    if (!session.AccountFresh || !limitPrice.HasValue && !session.QuoteFresh)
                    {
                        throw new InvalidOperationException("Entry inputs became stale. Check again.");
                    }
                    if (smartStop != null && !smartStop.IsCurrent)
                    {
                        throw new InvalidOperationException("Smart SL chart session changed. Check again.");
                    }
                    // The command carries the account revision and observed mode so that Submit
                    // can detect changes. Requested notional is passed only for Chase sizing and
                    // is zero otherwise.
                    preview = new BingXEntryPreview(
                        new TradingCommand(
                            intent,
                            limitPrice.HasValue ? TradingCommandKind.LimitEntry : TradingCommandKind.MarketEntry,
                            isLong ? PositionSide.Long : PositionSide.Short,
                            quantity,
                            limitPrice.GetValueOrDefault(),
                            stopLoss,
                            takeProfit,
                            null,
                            leverage,
                            session.AccountSnapshot.Revision,
                            null,
                            null,
                            session.ObservedPositionMode),
                        price,
                        stopSource,
                        sizingPrice.HasValue ? requestedNotional : decimal.Zero);
                    session.RememberEntryEvidence(preview.Command);
                    session.Notice = "Entry checked; no order sent. Submit must revalidate account and market state.";
                    return;
                }
            }
        }

        
        private sealed partial class EntryPresetMatch
        
        {
            
            public EntryPreset row;
            
            public BingXSession session;
            
            public Func<Lynx.Trading.AccountPosition, bool> positionFilter;
            
            public Func<BingXOpenOrder, bool> orderFilter;
            
            
            /// <summary>
            /// Matches positions on the preset symbol; a hedge-mode preset also requires the same
            /// side.
            /// </summary>
            internal bool
           MatchesPosition (Lynx.Trading.AccountPosition p)
            {
                if (p.Key.Instrument.Symbol == row.Symbol)
                {
                    if (row.Mode == Lynx.Trading.TradingPositionMode.Hedge)
                    return p.Key.Side == row.Side;
                    return true;
                }
                return false;
            }
            
            /// <summary>
            /// Matches only LIMIT orders on the preset symbol. In a hedge session, orders for the
            /// opposite position side are excluded, so any other side value passes.
            /// </summary>
            internal bool
           MatchesLimitOrder (BingXOpenOrder o)
            {
                if (o.Symbol == row.Symbol)
                {
                    if (o.Type == "LIMIT")
                    {
                        if (session.Hedge)
                        return o.PositionSide != (row.Side == Lynx.Trading.PositionSide.Long ? "SHORT" : "LONG");
                        return true;
                    }
                    return false;
                }
                return false;
            }
        }
    }
}
