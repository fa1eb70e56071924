/*
 * Methods of BingXSession written against another version of the trading contracts (TradingCommand
 * Key/Identity/ObservedAt/PositionMode/ExpectedAccount, account scope keys, an operation journal
 * with observed outcomes, native transport schemas and the execution engine). Each job they did
 * has a current-version path that the build uses: market entry PlaceProtectedMarketAsync, limit
 * move MoveLimitScope.MoveLimit, limit exit PlaceProtectedLimitExitAsync, position close ClosePositionScope,
 * account read ReadAccountCore, private stream PrivateStreamHandler, sizing SizingRequest. This
 * file stays out of the build (TickTerminalBench.csproj Compile Remove).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lynx.Trading;
using Lynx.TradingAdapters.BingX;
using UnityEngine;

namespace TickTerminalBench.BingX
{
    public sealed partial class BingXSession : IDisposable
    {
        // moved from BingXSession.MarketEntryAndLimitMoves.cs
        /// <summary>
        /// Sends a market entry with exchange-side protection and confirms it. Exposure is checked
        /// both before and after the account is refreshed from the private stream's snapshot. The
        /// cached plan must be removed under the client id derived from this key, or the submit is
        /// refused as stale. Quantity, stop and take are then recomputed from the draft's observed
        /// price, using the same cap and rounding as PrepareCachedMarket, and validated again.
        /// </summary>
        private Task<BingXOperationResult> SubmitCachedMarket(BingXOrderDraft draft, CancellationToken cancellation)
        {
            return Run(async () =>
            {
                var key = new OrderKey(Connection, new InstrumentKey("BingX", draft.Symbol), $"tick-mkt-{Guid.NewGuid():N}");
                RequireNoMarketEntryExposure();
                if (!marketPlans.Remove(BingXExecutionAdapter.ClientId(key)))
                    throw new InvalidOperationException("Stale entry settings; prepare the market order again.");
                XElement localAccount = privateStream?.AccountAndPositions();
                // Applies the private stream's account-and-positions snapshot, which may be null,
                // before freshness, balance and exposure are rechecked.
                Account(localAccount, false);
                if (!AccountFresh)
                {
                    throw new InvalidOperationException("BingX account data is unavailable. Verify state before opening a market order.");
                }
                if (!entryRules.TryGetValue(draft.Symbol, out var rule))
                {
                    throw new InvalidOperationException("Stale entry settings; prepare the market order again.");
                }
                RequireNoMarketEntryExposure();
                decimal reference = draft.ObservedPrice;
                if (quoteSymbol != draft.Symbol)
                    throw new InvalidOperationException("Stale entry settings; prepare the market order again.");
                if (AccountSnapshot == null)
                    throw new InvalidOperationException("Account loading.");
                // A balance drop since preparation blocks the entry rather than shrinking it.
                if (draft.Margin > Available)
                {
                    throw new InvalidOperationException("Available balance changed after settings preparation; entry blocked.");
                }
                decimal maximum = MaximumNotional?.Invoke() ?? 0;
                decimal requested = draft.Margin * draft.Leverage;
                if (requested <= maximum) requested = Math.Min(requested, maximum / 1.02m);
                decimal quantity = rule.Contract.QuantityForNotional(requested, reference);
                decimal stop = decimal.Round(reference * (1 + (draft.IsLong ? -draft.StopPercent : draft.StopPercent) / 100),
                    rule.Contract.PricePrecision, MidpointRounding.AwayFromZero);
                if (draft.Smart != null)
                    stop = decimal.Round(draft.Smart.Resolve(draft.IsLong, reference),
                        rule.Contract.PricePrecision, MidpointRounding.AwayFromZero);
                decimal take = draft.TakePercent == 0 ? 0
                    : decimal.Round(reference * (1 + (draft.IsLong ? draft.TakePercent : -draft.TakePercent) / 100),
                                    rule.Contract.PricePrecision, MidpointRounding.AwayFromZero);
                rule.Contract.Validate(quantity, reference, stop, take, draft.IsLong, maximum);
                var command = new TradingCommand(key, TradingCommandKind.MarketEntry,
                    draft.IsLong ? PositionSide.Long : PositionSide.Short, quantity, 0,
                    stop, take, positionMode: ObservedPositionMode);
                // The intent is journaled as LocalIntent before any network call, so an
                // interruption after dispatch still leaves a record naming this client id, side,
                // quantity and protection.
                SavePending(new BingXPending { Connection = Connection.ToString(),
                    Account = AccountSnapshot.BroadStreamIdentity, Mode = command.PositionMode, Direction = command.Direction, ClientId = BingXExecutionAdapter.ClientId(command.Key),
                    Symbol = draft.Symbol, Action = "submit", Entry = true, EntryType = command.Type.ToString().ToUpperInvariant(),
                    EntryQuantity = BingXProtocol.Number(command.Quantity), EntryPrice = BingXProtocol.Number(command.Price),
                    EntryStop = BingXProtocol.Number(command.StopLoss), EntryTake = BingXProtocol.Number(command.TakeProfit), Created = NowMilliseconds(), Phase = OperationJournalPhase.Prepared });
                operationCommitted = false; ObserveOperationOutcome(OperationJournalPhase.Prepared);
                // Position side is LONG or SHORT in hedge mode and BOTH in one-way mode. The
                // stop-loss is always attached and triggers on mark price. Only an acknowledgement
                // is requested, so the fill itself must be confirmed separately.
                var query = Params("symbol", draft.Symbol, "type", "MARKET", "side", command.Direction == PositionSide.Long ? "BUY" : "SELL",
                    "positionSide", ObservedPositionMode == TradingPositionMode.Hedge ? command.Direction == PositionSide.Long ? "LONG" : "SHORT" : "BOTH",
                    "quantity", BingXProtocol.Number(command.Quantity), "clientOrderId", BingXExecutionAdapter.ClientId(command.Key),
                    "newOrderRespType", BingXRestDiscipline.Ack,
                    "stopLoss", BingXProtocol.ProtectionParameter("stopLoss", "STOP_MARKET", "triggerPrice", BingXProtocol.Number(command.StopLoss), "MARK_PRICE"));
                if (take > 0) query.Add("takeProfit", BingXProtocol.ProtectionParameter("takeProfit", "TAKE_PROFIT_MARKET", "triggerPrice", BingXProtocol.Number(command.TakeProfit), "MARK_PRICE"));
                // Cleared before dispatch. Every exit path below that leaves the outcome uncertain
                // or resolved sets it again.
                marketReconciliationRequested = false;
                bool accepted = false; Stopwatch requestClock = Stopwatch.StartNew();
                // Latencies are reset to their "unknown" values. The pre-acceptance failure window
                // is 5000 ms from this moment on the session clock.
                LastMarketCommandLatencyMs = -1; LastMarketFillLatencyMs = null; LastMarketResultLatencyMs = -1; long attempt = clock.ElapsedMilliseconds + 5000;
                try
                {
                    using IDisposable timing = OrderCommandTrace.MeasureStage("S08");
                    accepted = await Request(HttpMethod.Post, "/openApi/swap/v2/trade/order", query) != null;
                }
                catch (Exception exception)
                {
                    LastMarketCommandLatencyMs = requestClock.ElapsedMilliseconds;
                    // A failure counts as a definite pre-acceptance rejection only within 5 s and
                    // only when the classifier calls it definite. Then the journal is resolved as
                    // not placed, with the client id standing in as the order reference. Any other
                    // failure requests reconciliation and is rethrown.
                    if (clock.ElapsedMilliseconds < attempt && BingXErrorClassifier.IsDefinite(exception, false))
                    {
                        OrderCommandTrace.Note("market_request_failed_pre_acceptance", "venue=BINGX");
                        ResolveMarketResult(Pending, "Pre-acceptance typed failure or timeout; exact client lookup found no active market order.", Pending.ClientId);
                        MarketPresentation("Pre-acceptance failure");
                        return;
                    }
                    marketReconciliationRequested = true; throw;
                }
                if (accepted)
                {
                    LastMarketCommandLatencyMs = requestClock.ElapsedMilliseconds;
                    marketReconciliationRequested = true;
                    // After acceptance the journal advances to DispatchBoundary, so any later
                    // recovery treats the order as sent.
                    ObserveOperationOutcome(OperationJournalPhase.Executing); SavePending(Pending.With(phase: OperationJournalPhase.Executing));
                    withdrawAfterFill = true;
                    MarketPresentation("REST ack; waiting for WS fill");
                    // Returns only on an exact confirmed fill. A miss throws, so the caller
                    // performs the final native reconcile with reconciliation already requested.
                    if (await ObserveFastMarket(Pending)) return;
                    MarketPresentation("WS timeout; final reconcile");
                    throw new IOException("Typed ack but confirmation dependency missed; final native reconcile required.");
                }
                // A null response is neither success nor a definite failure, so the outcome is
                // reported as uncertain.
                throw new IOException("BingX acknowledgement omitted; uncertain.");
            }, false, false);
        }

        // moved from BingXSession.MarketEntryAndLimitMoves.cs
        /// <summary>
        /// Replaces a resting limit order through the amend endpoint after proving, from freshly
        /// read state, that the order and position mode still allow it. Private state is drained
        /// first. If draining fails with a category of closed, desynchronized or unavailable, the
        /// stream is dropped for the rest of the session. A REST account refresh follows either
        /// way. The order is looked up in Orders and, failing that, fetched by id.
        /// </summary>
        public Task<BingXOperationResult> MoveLimit(TradingCommand command, string clientId, CancellationToken cancellation = default)
        {
            return Run(async () => {
                OrderCommandTrace.Note("move_request_received", "venue=BINGX order_native=numeric");
                bool adoptedStream = false;
                if (privateStream != null)
                {
                    try { DrainPrivateState(); adoptedStream = true; }
                    catch (Exception exception) { OrderCommandTrace.Note("move_private_stream_state_rejected", "category=" + exception.GetType().Name); if (exception.Data["BingXPrivateStateCategory"] is "closed" or "desynchronized" or "unavailable") privateStream = null; }
                }
                OrderCommandTrace.Note("move_private_state_acquired", "account_ws_fresh=" + (AccountFresh ? "true" : "false") + " adopted_order_ws=" + (adoptedStream ? "true" : "false"));
                OrderCommandTrace.Note("move_REST_reconciliation_requested", "venue=BINGX reason=account_snapshot");
                await Account(true);
                string symbol = BingXProtocol.Symbol(command.Key.Instrument.Symbol);
                BingXOpenOrder existing = Orders.FirstOrDefault(o => o.Id == command.Key.OrderId && o.Symbol == symbol);
                if (existing == null)
                {
                    OrderCommandTrace.Note("move_bound_order_lookup", "venue=BINGX order_native=numeric");
                    await RefreshOrderById(symbol, command.Key.OrderId);
                    existing = Orders.FirstOrDefault(o => o.Id == command.Key.OrderId && o.Symbol == symbol);
                }
                if (existing == null) throw new InvalidOperationException("Original BingX LIMIT order is not currently known.");
                if (OperationPositionIdentity.For(existing) != command.Identity) throw new InvalidOperationException("Original BingX order direction identity is unavailable.");
                if (!CanDragLimit(existing)) throw new InvalidOperationException("Original BingX order cannot be safely replaced.");
                BingXPendingInstrument.EnsureUsable(pendingInstrumentReference, command.Key.Instrument);
                // Price is captured here and compared again after the yield. Any tick in between
                // aborts the move as a stale preflight.
                decimal werePrice = Price;
                PrepareProtectionRules(CurrentPendingMarket(command.ObservedAt));
                PositionSide side = existing.Side == "BUY" ? PositionSide.Long : PositionSide.Short;
                // The contract must be known and open, and the command's observed price must still
                // match the current one.
                var validation = Contracts.TryGetValue(symbol, out var current)
                            && CurrentPrice(symbol) is { } now && command.ObservedAt.PriceMatchesCurrent(now) && current.Open
                    ? current : throw new InvalidOperationException("Current BingX instrument and valid price are required.");
                decimal quantity = decimal.Parse(BingXProtocol.Number(command.Quantity), CultureInfo.InvariantCulture);
                bool moveValid;
                // In hedge mode, stop orders cannot be moved. A reduce-only move must stay within
                // the open quantity of the base position, while an opening move must be on the
                // side that PairPosition selects; the paired check is then sized by that quantity
                // times the new price. In one-way mode the semantic compiler derives the intent
                // from the current position state and decides whether the remaining quantity may
                // be modified.
                if (Hedge)
                {
                    bool closing = existing.ReduceOnly == true;
                    moveValid = existing.StopPrice == null && (closing
                        ? side == (existing.PositionSide == "LONG" ? PositionSide.Long : PositionSide.Short) && OpenQuantity(BasePosition(symbol, side)) > 0 && command.Quantity <= OpenQuantity(BasePosition(symbol, side))
                        : existing.PositionSide == (side == PositionSide.Long ? "LONG" : "SHORT") && side == validation.PairPosition(PositionSide.Long, PositionSide.Short));
                    if (moveValid) validation.ValidatePairedLimitMove(side, quantity, command.Price,
                        (closing ? OpenQuantity(BasePosition(symbol, side)) : NonzeroPair(symbol).quantity) * command.Price,
                        closing);
                }
                else
                {
                    var states = BasePositions(symbol);
                    PositionStateKind kind = BingXPositionStatePolicy.Classify(states);
                    OrderExecutionIntent intent = BingXOrderSemanticCompiler.FromCommand(command, existing.ReduceOnly == true, kind, OpenQuantity(states.LongPosition), OpenQuantity(states.ShortPosition)).Intent;
                    BingXOrderSemanticCompiler.ValidateExisting(existing.ReduceOnly == true, existing.PositionSide == "BOTH", existing.Side, side, intent);
                    moveValid = intent.ModifyValidity(existing.Type == "LIMIT" && HasLimitGtcEvidence(existing), OpenQuantity(existing.Quantity - existing.Filled));
                    if (moveValid) validation.ValidateLimit(side, quantity, command.Price);
                }
                // These guards apply to both modes. The new quantity must exceed what has already
                // filled, the price must be positive, and the client id must be 1 to 36
                // characters.
                if (!moveValid || command.Quantity <= OpenQuantity(existing.Filled) ||
                    command.Price <= decimal.Zero || clientId is not { Length: >0 } || clientId.Length > 36)
                    throw new ArgumentException("BingX limit move parameters violate the exchange guards.");
                string replacementMode = command.PositionMode switch
                {
                    TradingPositionMode.OneWay => "ONE_WAY",
                    TradingPositionMode.Hedge => "HEDGE",
                    _ => throw new ArgumentException("BingX move requires explicit exchange position mode.")
                };
                // The command, the observed mode, the order and the account must all agree on the
                // exchange mode. In one-way mode the move's side must also match the account's
                // side.
                if (command.PositionMode != ObservedPositionMode || replacementMode != existing.PositionMode || replacementMode != account.PositionMode ||
                    (command.PositionMode == TradingPositionMode.OneWay && side != (account.Side == "BUY" ? PositionSide.Long : PositionSide.Short)) ||
                    replacementMode != (Hedge ? "HEDGE" : "ONE_WAY")) throw new InvalidOperationException("BingX position mode changed before pending limit replacement.");
                DateTime freshSnapshot = AccountUpdated;
                try
                {
                    // The yield lets queued state updates land before the final check.
                    // Cancellation and session isolation are checked before anything is journaled.
                    await Task.Yield(); cancellation.ThrowIfCancellationRequested(); SessionIsolationScope.Ensure();
                    if (AccountUpdated != freshSnapshot || ObservedPositionMode != command.PositionMode || Price != werePrice) throw new InvalidOperationException("BingX exchange state changed after preflight.");
                    OrderCommandTrace.Note("move_decision_ready", "venue=BINGX source=account_fresh_open_order account_update_ref=" + account.BroadStreamIdentity + " order_native=numeric");
                    // One-way moves are journaled as version 0 and hedge moves as version 2, with
                    // the old order ids, the new price and quantity, the original side and the
                    // reduce flag.
                    int modeVersion = command.PositionMode == TradingPositionMode.OneWay ? 0 : 2;
                    SavePending(new BingXPending { Version = modeVersion, Connection = Connection.ToString(), Mode = command.PositionMode, Direction = side, Account = AccountSnapshot.BroadStreamIdentity, ClientId = clientId, Symbol = symbol,
                        Created = NowMilliseconds(), Action = "moveLimit", OldOrderId = command.Key.OrderId, OldClientId = existing.ClientId, MoveSide = existing.Side,
                        MovePrice = BingXProtocol.Number(command.Price), MoveQuantity = BingXProtocol.Number(command.Quantity), MoveReduce = existing.ReduceOnly == true ? "true" : "false",
                        PositionId = Hedge ? existing.PositionId : "" });
                    if (moveValid) RecordPendingInstrument(command.Key.Instrument);
                    var query = Params("symbol", symbol, "orderId", command.Key.OrderId,
                        "quantity", BingXProtocol.Number(command.Quantity), "price", BingXProtocol.Number(command.Price),
                        "clientOrderId", clientId, "timeInForce", "GTC", "newOrderRespType", BingXRestDiscipline.Ack);
                    // Hedge reduce-only moves resend reduceOnly. One-way moves always send BOTH
                    // with the order's reduce flag. A hedge opening move sends neither.
                    if (Hedge && existing.ReduceOnly == true) { query.Add("reduceOnly", "true"); OrderCommandTrace.Note("move_reverified", "venue=BINGX reduceOnly=true positionID=numeric quantity_le_remaining=true protection_scope=0"); }
                    else if (!Hedge) { query.Add("positionSide", "BOTH"); query.Add("reduceOnly", existing.ReduceOnly == true ? "true" : "false"); }
                    // preOrderType comes from StopMode(). For any mode other than "TPSL",
                    // stopPrice is sent too, as the existing stop price or 0.
                    query.Add("preOrderType", StopMode()); if (StopMode() != "TPSL") query.Add("stopPrice", BingXProtocol.Number(existing.StopPrice ?? 0));
                    using IDisposable timing = OrderCommandTrace.MeasureStage("S08");
                    Task<XElement> response = Request(HttpMethod.Post, "/openApi/swap/v2/trade/order/amend", query);
                    // If the amend takes over 1 s, or cancellation completes the delay first, the
                    // outcome is reconciled from exchange state and the response is no longer
                    // awaited.
                    if (await Task.WhenAny(response, Task.Delay(1000, cancellation)) != response) { await ReconcileLimitMove(); return; }
                    if (await response == null) throw new IOException("BingX omitted pending limit acceptance.");
                    // If the journal is still the move, the result is proved by reconciliation.
                    // Otherwise the acknowledgement alone counts as accepted.
                    if (Pending?.Action == "moveLimit") await ReconcileLimitMove();
                    else reconciledOutcome = TradingCommandOutcome.Confirmed;
                }
                catch (Exception exception) when (command.PositionMode == TradingPositionMode.OneWay && BingXErrorClassifier.IsDefinite(exception))
                {
                    // Only definite failures in one-way mode are handled here, by clearing the
                    // journal on the assumption that both orders stand unchanged. Every other
                    // failure propagates with the journal kept.
                    if (Pending?.Action == "moveLimit") { resolutionEvidence = "Definite command failure; original and replacement orders were reconciled unchanged."; resolutionOrderId = Pending.OldOrderId; SavePending(null); }
                }
            }, true, false);
        }

        // moved from BingXSession.EntryChecksAndFills.cs
    /// <summary>
    /// Routes to ExitCachedLimit when CachedManualLimitExit holds. Otherwise it runs a MARKET exit:
    /// check the guards, match the observed position exactly, survey open orders by client id, then
    /// send the order and reconcile it.
    /// </summary>
    public Task<BingXOperationResult> Exit(TradingCommand command,string clientId,CancellationToken cancellation=default) {
        if(!CachedManualLimitExit(command))return Run(async()=>{
        if(!Armed||!RecoveryReady)throw new InvalidOperationException("Preview and verify recovery."); lifetime.Token.ThrowIfCancellationRequested();
        if(Pending!=null)throw new InvalidOperationException("A pending order requires reconciliation.");
        TradingAccountSnapshot before=command.ExpectedAccount;
        if(!command.Intent.Context.Equals(before.Context)||command.Kind!=TradingCommandKind.CloseLimit||!AccountFresh)throw new InvalidOperationException("Review a fresh exit order first.");
        if(command.ExpectedPositionMode!=TradingPositionMode.Unknown&&command.ExpectedPositionMode!=ObservedPositionMode)throw new InvalidOperationException("Account position mode changed; refresh before exit.");
        // Matches on exposure and instrument; hedge mode also matches the target scope key, and
        // one-way mode the mode's name. More than one match throws.
        AccountPosition observed=before.Positions.SingleOrDefault(p=>p.Exposure==command.Side&&p.Instrument==command.Intent.Instrument&&(Hedge?p.ScopeKey==command.TargetScopeKey:p.ScopeKey==ObservedPositionMode.ToString()));
        // Any difference in quantity rejects the exit; a partial close of a changed position is
        // never sent.
        if(observed==null||Math.Abs(observed.Quantity-command.Quantity)>decimal.Zero)throw new InvalidOperationException("Observed position quantity changed; refresh before exit.");
        string symbol=BingXProtocol.Symbol(command.Intent.Instrument.Symbol);
        BingXOpenOrder[] existingEntries=await ReadOpenOrders(symbol,clientId);
        var idempotent=existingEntries.Where(o=>o.ClientId==clientId).ToArray();
        // An open order that already carries this client id means an earlier send reached the
        // exchange, so it is adopted as the pending command and not sent again. More than one such
        // order, or one older than 30 days, is refused.
        if(idempotent.Length>0){
            if(idempotent.Length!=1||DateTimeOffset.UtcNow-idempotent[0].Time>TimeSpan.FromDays(30))throw new InvalidOperationException("Exact exit survey is incomplete or ambiguous; not resending.");
                var p=AddPending(command,clientId,idempotent[0],before);resolutionEvidence="Preexisting exact clientOrderId "+p.OrderId+" via native LIMIT; current state unknown until reconciled.";PublishPending(p);OrderCommandTrace.Note("pending_idempotent",$"venue=BINGX order={p.OrderId} qty={p.ExitQuantity} price={p.ExitPrice}");AttemptPrivateResolution(p);await ReconcilePending(p);Preview(p.OrderId);return;
        }
        // The order side is opposite to the exposure (a long closes with SELL), and positionSide
        // is LONG or SHORT in hedge mode and BOTH in one-way mode.
        var qty=(decimal)command.Quantity;string position=Hedge?(command.Side==PositionSide.Long?"LONG":"SHORT"):"BOTH";
        var r=await Request(HttpMethod.Post,"/openApi/swap/v2/trade/order",new(){["symbol"]=symbol,["side"]=command.Side==PositionSide.Long?"SELL":"BUY",["positionSide"]=position,
            ["type"]="MARKET",["quantity"]=BingXProtocol.Number(qty),["clientOrderId"]=clientId},intent:"exit");
        var resultRow=r.Element("order")??r;
        // The pending record uses the order id from the response, status ACCEPTED, and the
        // observed position's exchange id.
        var p2=AddPending(command,clientId,new(BingXProtocol.Text(resultRow,"orderId"),symbol,clientId,"MARKET",command.Side==PositionSide.Long?"SELL":"BUY",position,qty,null,"ACCEPTED",DateTimeOffset.UtcNow,positionId:observed.ExchangeId),before);
        OrderCommandTrace.Note("pending",$"venue=BINGX order={p2.OrderId} qty={p2.ExitQuantity} price={p2.ExitPrice}");
        // The protection expectation is set first, then resolution from the stream is tried, and
        // REST reconciliation follows.
        ApplyExchangeProtectionExpectation(p2,command);AttemptPrivateResolution(p2);await ReconcilePending(p2);
        Preview(p2.OrderId);},false,false);

        return ExitCachedLimit(command,clientId,cancellation);
    }

        // moved from BingXSession.EntryChecksAndFills.cs
    /// <summary>
    /// LIMIT exit. The linked token lets either the session lifetime or the caller cancel it. The
    /// steps are: check the guards, sync the clock, match the position exactly, adopt an existing
    /// order with the same client id, round the price from the cached rules, time the command, POST
    /// a GTC LIMIT order, then confirm it from the stream or by REST.
    /// </summary>
    Task<BingXOperationResult> ExitCachedLimit(TradingCommand command,string clientId,CancellationToken cancellation) {
        return Run(async()=>{
        var token=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token,cancellation).Token;
        token.ThrowIfCancellationRequested();if(!Armed||!RecoveryReady||Pending!=null||!AccountFresh||!command.Intent.Context.Equals(AccountSnapshot.Context))throw new InvalidOperationException("Review each current exit intent; no simultaneous confirmation allowed.");
        await SyncClock();var before=command.ExpectedAccount;
        if(command.ExpectedPositionMode!=TradingPositionMode.Unknown&&command.ExpectedPositionMode!=ObservedPositionMode)throw new InvalidOperationException("Account position mode changed; refresh before exit.");
        AccountPosition observed=before.Positions.SingleOrDefault(p=>p.Exposure==command.Side&&p.Instrument==command.Intent.Instrument
            &&(Hedge?p.ScopeKey==command.TargetScopeKey:p.ScopeKey==ObservedPositionMode.ToString()));
        if(observed==null||Math.Abs(observed.Quantity-command.Quantity)>0)throw new InvalidOperationException("Observed position quantity changed; refresh before exit.");
        string symbol=BingXProtocol.Symbol(command.Intent.Instrument.Symbol);
        OrderCommandTrace.Note("limit_exit_command_input",$"venue=BINGX client_order_id={clientId} side={command.Side} quantity={command.Quantity} client_elapsed_ms={exitInputAt} raw_lib_price=0.000000000000 rounded_cached_price=work_item read post_queue_origin=none",new(command.Intent.CorrelationId));
        BingXOpenOrder[] existing=await ReadOpenOrders(symbol,clientId);
        foreach(var row in existing){
            // The first open order with this client id is adopted and the method returns; one
            // older than 30 days stops the exit instead.
            token.ThrowIfCancellationRequested();if(row.ClientId!=clientId)continue;if(DateTimeOffset.UtcNow-row.Time>TimeSpan.FromDays(30))throw new InvalidOperationException("Exact exit survey is older than BingX's retention window; not resending.");
            var p0=AddPending(command,clientId,row,before);PublishPending(p0);resolutionEvidence="Preexisting exact clientOrderId "+p0.OrderId+" via native state="+row.Status+".";OrderCommandTrace.Note("pending_idempotent",$"venue=BINGX order={p0.OrderId} qty={p0.ExitQuantity} price={p0.ExitPrice}");AttemptPrivateResolution(p0);await ReconcilePending(p0);Preview(p0.OrderId);return;
        }
        var qty=(decimal)command.Quantity;string position=Hedge?(command.Side==PositionSide.Long?"LONG":"SHORT"):"BOTH";
        // Without cached rules for the symbol, the exit throws before any order is sent.
        if(!entryRules.TryGetValue(command.Intent.Instrument.Symbol,out var cached))throw new InvalidOperationException("Cached BingX exit tick size is unavailable; no network read or order.");
        decimal price=decimal.Round(0m,cached.Item1.PricePrecision);
        // Command latency covers the time from the captured input to just before the POST.
        LastLimitExitCommandLatencyMs=Math.Max(0,clock.ElapsedMilliseconds-exitInputAt);
        OrderCommandTrace.Note("limit_exit_command_write",$"venue=BINGX client_order_id={clientId} side={command.Side} quantity={command.Quantity} client_elapsed_ms={exitInputAt} command_elapsed_ms={LastLimitExitCommandLatencyMs} raw_lib_price=0.000000000000 rounded_cached_price={price} read post_queue_origin=none",new(command.Intent.CorrelationId));
        // reduceOnly is "true" in one-way mode and null in hedge mode; the response is awaited
        // under the linked token.
        var r=await Request(HttpMethod.Post,"/openApi/swap/v2/trade/order",new(){["symbol"]=symbol,["side"]=command.Side==PositionSide.Long?"SELL":"BUY",["positionSide"]=position,["type"]="LIMIT",
            ["quantity"]=BingXProtocol.Number(qty),["price"]=BingXProtocol.Number(price),["timeInForce"]="GTC",["reduceOnly"]=Hedge?null:"true",["clientOrderId"]=clientId},intent:"exit",cancellation:token);
        var row0=r.Element("order")??r;string resultId=OrderId(row0);token.ThrowIfCancellationRequested();
        OrderCommandTrace.Note("limit_exit_response",$"venue=BINGX client_order_id={clientId} native_id={resultId} status={BingXProtocol.Text(row0,"status")} command_elapsed_ms={LastLimitExitCommandLatencyMs}");
        // A working status is recorded as REDUCING; any other status is kept as the exchange
        // reported it.
        var p=AddPending(command,clientId,new BingXOpenOrder(resultId,symbol,clientId,"LIMIT",command.Side==PositionSide.Long?"SELL":"BUY",position,qty,price,BingXProtocol.IsWorkingOrderStatus(BingXProtocol.Text(row0,"status"))?"REDUCING":BingXProtocol.Text(row0,"status"),DateTimeOffset.UtcNow,
            Increment:null,PrecisionPlaces:null,ReduceOnly:Hedge?null:true,ProtectionStopLoss:null,ProtectionTakeProfit:null,positionId:observed.ExchangeId,timeInForce:"GTC"),before);
        OrderCommandTrace.Note("pending",$"venue=BINGX order={p.OrderId} qty={p.ExitQuantity} native_price={p.ExitPrice}");PublishPending(p);AttemptPrivateResolution(p);
        // REST reconciliation runs only when no single matching stream update has already
        // completed the exit; cancellation is checked again afterward.
        if(!TryObserveLimitExit(p)) {await ReconcilePending(p);token.ThrowIfCancellationRequested();}
        Preview(p.OrderId);
    },true,false);
    }

        // moved from BingXSession.RecordsAndCancel.cs
	/// <summary>
	/// Close one exact selected BingX position.
	/// </summary>
		public Task<BingXOperationResult> Close(BingXPosition position,
			string intentId=null,
			CancellationToken cancellation=default(CancellationToken),
			decimal? expectedQuantity=null,
		TradingPositionMode expectedMode=TradingPositionMode.Unknown)
	{
		return Run(async delegate{
        cancellation.ThrowIfCancellationRequested();
		// A null position or a quantity of zero or less is rejected before any refresh.
		if(position==null||position.Quantity<=0) throw new InvalidOperationException("No open BingX position is selected.");
		// A null ProtectionWrite passes. Otherwise its Phase must be "Cleared".
		if((ProtectionWrite!=null&&ProtectionWrite.Phase!="Cleared")||Pending!=null) throw new InvalidOperationException("Resolve the previous protection/order operation first.");
			// Fixed before the refresh because the recovery search matches execution metadata
			// against this client id.
			string intent=intentId??"lynx"+Guid.NewGuid().ToString("N");
		// closeReason stays "manual" unless a dynamic exit state rewrites it after the recovery
		// block.
		TradingPositionMode mode=ObservedPositionMode;string closeReason="manual";bool managedStopClosePending=false;
            DrainPrivateState();
            if(PrivateStateReady&&AccountFresh)await EntryClock();
            else{await SyncClock();await Account(false,false,false);}
		if(mode!=ObservedPositionMode||(expectedMode!=TradingPositionMode.Unknown&&mode!=expectedMode)) throw new InvalidOperationException("The exact position changed; review the current state.");
		// The row is matched by symbol and direction, not by exchange id.
		var row=Positions.SingleOrDefault(x=>x.Symbol==position.Symbol&&x.Direction==position.Direction);
		if(row==null){
			// The application journal writes its pending intent before sending a
			// market reduce-only close.  BingX may publish the exchange positionId
			// on the exit fill before the next account snapshot, so a full native
			// snapshot can momentarily lack the exact row selected before Send.
			// Only this deterministic Lynx intent preserves the missing ID; an
			// opposite visible row or a quantity reset still fails closed.
			if(intentId==null||!ReconciledPending(null,position.Symbol,DirectionText(position.Direction))||
					!intent.StartsWith("lynx",StringComparison.Ordinal)||
					position.Quantity!=(expectedQuantity??position.Quantity))
				throw new InvalidOperationException("The exact position is no longer open; review the current state.");
		}
        else if(position.Quantity!=row.Quantity||(expectedQuantity!=null&&expectedQuantity.Value!=row.Quantity))
				throw new InvalidOperationException("The exact position quantity changed; review the current state.");
			// Without a row or an exchange id, only a "lynx"-prefixed intent may proceed. For
			// example, a caller intent "abc" with an empty row id throws.
			if((row==null||string.IsNullOrEmpty(row.Id))&&
					!intent.StartsWith("lynx",StringComparison.Ordinal))
				throw new InvalidOperationException("The exchange position identity is unavailable; review the current state.");
        // Null when no row was found. Only a found row can carry a dynamic exit state.
        DynamicExitStrategy state=row==null?null:DynamicStates.FirstOrDefault(s=>s.Position.Equals(row.Key));
        if(row==null){
            // Recovery only: proven mode/symbol/direction and pre-send Lynx
            // identity may lack positionId. A race against BingX's native SL/TP
            // closes naturally before the REST write; disambiguate by terminal
            // history, while an unrelated absence still fails closed.
            for(int i=0;i<3&&row==null;i++){
                // Up to three account reloads, with a 700 ms pause before the second and third.
                if(i>0)await Yield(700);
                await Account(true,false,false);
                row=Positions.SingleOrDefault(x=>x.Symbol==position.Symbol&&x.Direction==position.Direction);
                // A row that reappears without an id, or with a different quantity, ends the loop
                // with row null, which leads to the throw below.
                if(row!=null&&(string.IsNullOrEmpty(row.Id)||row.Quantity!=(expectedQuantity??position.Quantity))){row=null;break;}
                if(row!=null)break;
                // Looks back 90000 ms, that is, the last 90 seconds of executions.
                long since=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-90000;
                // With no position id the query is not narrowed to an id and passes null.
                foreach(BingXExecution x in await LoadExecutions(String.IsNullOrEmpty(position.Id),String.IsNullOrEmpty(position.Id)?null:position.Id,since,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())){
                    BingXResolution info=JsonUtility.FromJson<BingXResolution>(x.Metadata??"");
                    // An execution counts only when client id, close reason, symbol and direction
                    // all match this close.
                    bool matches=info!=null&&info.ClientId==intent&&info.CloseReason==closeReason&&x.Position.Instrument.Symbol==position.Symbol&&x.Position.Direction==position.Direction;
                    if(matches){
                        Harness.FooterMessage="Close was already accepted by the exchange.";
                        // The close already happened, so pending, dynamic exits and protection
                        // bindings are cleared and the call returns without a new request.
                        SavePending(null);ClearClosingDynamicExits(position);ClearDynamicExits(position);
                        DeleteProtectionBindings(position);
                        await Reconcile();
                        return;
                    }
                }
                if(managedStopClosePending){SavePending(null);throw new BingXRejectedException("Exchange stop-loss closed the position before manual close.");}
            }
            if(row==null)throw new InvalidOperationException("The exact position is no longer open; review the current state.");
        }
			// Breakeven and LockedProfit keep their names. Every other phase becomes
			// "LossProtection", giving closeReason "managed-stop-loss/LossProtection".
			if(state!=null){
				string phase=state.Phase==DynamicExitPhase.Active||state.Phase==DynamicExitPhase.Active?
					state.Phase.ToString():"LossProtection";
				closeReason="managed-stop-loss/"+phase;managedStopClosePending=phase=="LossProtection";
			}
			if(BatchBeforeSend!=null) BatchBeforeSend(AccountSnapshot);
			if(!Armed||Permission==null||!Permission()||!AccountFresh) throw new InvalidOperationException("Trading permission or account state changed.");
		// Saved before the POST with the row's exchange id, or null when recovery found no row.
		PendingCommand pending=SavePending(NewPending("close",position.Symbol,DirectionText(position.Direction),row==null?null:row.Id));
			try{
				// Reduce-only market order on the opposite side. A long position sends SELL with
				// positionSide LONG. The quantity is formatted with the invariant culture, so 0.5
				// is sent as "0.5" under any locale.
				await Request(HttpMethod.Post,"/openApi/swap/v2/trade/order",
					RequestData(RequestWindow,
						new KeyValuePair<string,string>("clientOrderId",intent),
						new KeyValuePair<string,string>("symbol",position.Symbol),
						new KeyValuePair<string,string>("side",position.Direction==TradingPositionDirection.Long?"SELL":"BUY"),
						new KeyValuePair<string,string>("type","MARKET"),
						new KeyValuePair<string,string>("quantity",position.Quantity.ToString(CultureInfo.InvariantCulture)),
						new KeyValuePair<string,string>("positionSide",position.Direction==TradingPositionDirection.Long?"LONG":"SHORT"),
						new KeyValuePair<string,string>("reduceOnly","true"),
						new KeyValuePair<string,string>("newOrderRespType","RESULT"),
						new KeyValuePair<string,string>("timestamp",Timestamp().ToString(CultureInfo.InvariantCulture))),
					true,delegate{
						cancellation.ThrowIfCancellationRequested();
						ValidateChaseWrite("close",position.Symbol,null,0,0);
						// The position is looked up again just before sending, and a missing row
						// or changed quantity aborts the send.
						var currentPosition=Positions.SingleOrDefault(x=>x.Symbol==position.Symbol&&x.Direction==position.Direction);
						if(currentPosition==null)throw new InvalidOperationException("The exact position is no longer open; review the current state.");
						if(position.Quantity!=currentPosition.Quantity||(expectedQuantity!=null&&expectedQuantity.Value!=currentPosition.Quantity))
							throw new InvalidOperationException("The exact position quantity changed; review the current state.");
						if(!Armed||Permission==null||!Permission()||!AccountFresh)
							throw new InvalidOperationException("Close permission/account changed before send.");
						if(BatchBeforeSend!=null)BatchBeforeSend(AccountSnapshot);
					},false,false);
			}catch(BingXRejectedException){await Reconcile();throw;}
            catch(Exception){
                // Already completed, so the error is rethrown without another reconcile.
                if(pending.Phase=="Completed")throw;
                // A reconcile failure is swallowed so the original exception keeps propagating.
                try{await Reconcile();}catch(Exception){}
                // If reconcile shows the close completed, the send error is treated as success.
                if(pending.Phase=="Completed")return;
                throw;
            }
            // A timeout may still reduce the position. Clear local protection only
            // after a post-send account snapshot proves the same direction is flat.
            await Reconcile();
			// Waits at most ten reconcile checks, and only while this intent is still pending and
			// its last check is under 15000 ms old.
			for(int i=0;i<10&&Pending!=null&&Pending.Reference==intent&&LocalTimestamp()-Pending.Checked<15000L;i++)
				await WaitForReconcileCheck(pending);
			await Harness.PollFromExchange();
            var after=Positions.SingleOrDefault(x=>x.Symbol==position.Symbol&&x.Direction==position.Direction);
			// Flat in this direction means protection bindings, dynamic exits and pending are all
			// cleared.
			if(after==null){DeleteProtectionBindings(position);ClearDynamicExits(position);SavePending(null);}
			else if(Pending==null||Pending.Reference!=intent){
				DeleteProtectionBindings(position);ClearClosingDynamicExits(position);
				RecordManualProtectionWithdrawal(position,after);
				Notice="Close was accepted; native SL/TP cleanup is reconciling exact association.";
			}
            else throw new InvalidOperationException("Close is pending exchange confirmation. Do not retry.");
		},false,false);
	}

        // moved from BingXSession.ProtectionMovesAndRequest.cs
        /// <summary>
        /// Refreshes the whole account and rebuilds the snapshot and Pending state from it. With
        /// reportRecovery set it also rebuilds the recovery report, picks the management message,
        /// runs Reconcile and publishes the projection.
        /// </summary>
        private async Task Account(bool reportRecovery=true, bool reuseRecentMargins=false, bool concurrentEntryReads=false)
        {
            // The previous validation flag is kept so the recovery block can tell whether this
            // refresh cleared it.
            var priorExecution = AccountExecutionValidation; AccountExecutionValidation = false;
            var balance = await Request(HttpMethod.Get, "/openApi/swap/v3/user/balance", new Dictionary<string, string> { { "appid", "<app-id>" } }, true, null, concurrentEntryReads);
            var positions = await Request(HttpMethod.Get, "/openApi/swap/v2/user/positions", Params("appid", "<app-id>"), true, null, concurrentEntryReads);
            var orders = await Request(HttpMethod.Get, "/openApi/swap/v2/trade/openOrders", Params("appid", "<app-id>"), true, null, concurrentEntryReads);
            Balance = BingXProtocol.Decimal(balance, "balance");
        // Missing or unparsable fields leave these values at zero, and the fallbacks below test
        // for that zero.
        var pNode = BingXProtocol.Node(balance, "balance"); decimal pTotal = 0, pUnreal = 0, pMargin = 0;
            decimal.TryParse(pNode?.Element("totalWalletBalance")?.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out pTotal);
            decimal.TryParse(pNode?.Element("unrealizedProfit")?.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out pUnreal);
            decimal.TryParse(pNode?.Element("positionMargin")?.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out pMargin);
            Available = BingXProtocol.Decimal(balance, "availableMargin");
            // Equity comes from the listed fields. If it is not positive, it is the wallet total
            // plus unrealized profit, or, when both are zero, available plus position margin. For
            // example, 1000 and −50 give 950; with both zero, available 800 plus margin 200 gives
            // 1000.
            var equity = figureNumber(balance, new[] { "equity", "marginBalance", "balance", "accountEquity" });
            var equitySource = "MarginBalance";
            if (equity <= 0) { equity = pTotal == 0m && pUnreal == 0m ? Available + pMargin : pTotal + pUnreal; equitySource = "BingXIdentity"; }
            var totalWallet = pTotal == 0m ? Available : pTotal;
            var unrealized = pTotal == 0m && pUnreal == 0m ? 0m : pUnreal;
            var withdrawable = figureNumber(balance, new[] { "withdrawAvailable", "maxWithdraw", "availableToWithdraw" });
            var withdrawableSource = "MarginBalance";
            if (withdrawable <= 0) { withdrawable = Available; withdrawableSource = "BingXIdentity"; }
            var positionMargin = figureNumber(balance, new[] { "positionMargin", "usedMargin", "margin" });
            // Without a reported margin, it is equity minus available, floored at zero: equity 950
            // and available 700 give 250.
            if (positionMargin == 0m && equity > 0m) positionMargin = System.Math.Max(0m, equity - Available);
            var maintenanceMargin = figureNumber(balance, new[] { "maintenanceMargin", "maintMargin" });
            var marginRatio = figureNumber(balance, new[] { "marginRatio", "riskRate", "accountRisk" });
            await Task.Delay(150);
            var modeNode = await Request(HttpMethod.Get, "/openApi/swap/v1/positionSide/dual", Params("appid", "<app-id>"), true, null, concurrentEntryReads);
            // Contract must already be loaded, because its symbol selects the mark-price query.
            var quoteNode = await Request(HttpMethod.Get, "/openApi/swap/v2/quote/premiumIndex", Params("symbol", Contract.Symbol), false, null, concurrentEntryReads);
            // The mark price is read from the "last" node when present, otherwise from the root.
            Price = BingXProtocol.Decimal(BingXProtocol.Node(quoteNode,"last")??quoteNode,"markPrice");
            quoteAt = clock.ElapsedMilliseconds;
            // Zero-quantity positions are kept only in the sent-protection branch below and
            // filtered out otherwise. Hedge here still holds the value from the previous refresh,
            // because it is reassigned further down.
            Positions = positions.Elements().Select(BingXParser.Position).ToArray();
            if (Pending != null && Pending.Action == "protection" && !string.IsNullOrEmpty(Pending.OrderId) && Pending.Status == "sent")
            {
                var matching = Positions.Where(p => p.Symbol == Pending.Symbol && (!Hedge || p.Direction == Pending.Direction)).ToArray();
                // Zero or several candidate positions make the mapping unproven, and the refresh
                // stops with an exception.
                if (matching.Length != 1) throw new InvalidOperationException("Protection mode/position mapping is unproven; parsing was not used for trading.");
                // A single matching position with a different id means the confirmation belongs to
                // another position, so Pending is cleared and resolved.
                if (matching[0].Id != Pending.PositionId)
                {
                    SavePending(null);
                    ResolveMarketResult(Pending, "Protection WebSocket confirmation arrived for a stale or mismatched position; no read-only control sent.", Pending.OrderId);
                    Notice = "Protected order closed; hard close sent.";
                }
                else { TransitionProtectionPending(BingXProtocol.IsWorkingOrderStatus(Pending.OrderStatus) ? Audit.ProtectionRequestConfirmed : (BingXProtocol.IsFilledOrderStatus(Pending.OrderStatus) ? Audit.ProtectionFilledObserved : Audit.ProtectionStateObserved)); SavePending(Pending); _=ReadOnlyProtectionControl(Pending); }
            }
            else
                Positions = Positions.Where(p => p.Quantity != 0m).ToArray();
            Orders = orders.Elements().Select(BingXParser.Order).ToArray();
        // Hedge mode is set only when the flag parses and is true; anything unparsable counts as
        // one-way.
        Hedge = BingXProtocol.TryBoolean(modeNode, "dualSidePosition", out var mode) && mode;
        var accountAtSeconds = Lynx.Trading.TradingAccountSnapshot.MonotonicSeconds;
        AccountSnapshot = Lynx.Trading.TradingAccountSnapshot.Create("BINGX", Demo ? Lynx.Trading.TradingEnvironment.Practice : Lynx.Trading.TradingEnvironment.Live, "configured_credential", accountAtSeconds, clock.ElapsedMilliseconds / 1000.0, Lynx.Trading.TradingAccountSnapshot.NextProjectionSequence(), Lynx.Trading.TradingAccountSnapshot.NextProjectionSequence(), totalWalletBalance: totalWallet, withdrawableBalance: withdrawable, availableBalance: Available, marginBalance: equity, positionMargin: positionMargin, maintenanceMargin: maintenanceMargin, unrealizedPnl: unrealized, marginRatio: marginRatio, marginAsset: BingXProtocol.Text(balance, "asset"), hedgeMode: ObservedPositionMode == Lynx.Trading.TradingPositionMode.Hedge, positionMode: ObservedPositionMode, marginMode: figureMarginMode(balance), totalWalletBalanceSource: "BingXIdentity", marginBalanceSource: equitySource, withdrawableSource: withdrawableSource, sourceVersion: "bingx-swap-v3-user-balance");
            UnknownNotice = null;
            // A non-protection command whose order id appears in the open orders is marked
            // observed and resolved, whatever frames were missed.
            if(Pending!=null && Pending.Action!="protection" && Pending.Action!="protection-move" && Orders.Any(o=>o.Id==Pending.OrderId))
            {
                Pending.Status = "observed"; SavePending(Pending); Audit.Record(journalPath, Pending.Command, "LiveOrderObserved", true, "Exact account snapshot contains the order; verification is independent of frame gaps.");
                ResolveMarketResult(Pending, "Native BingX order observed on account snapshot; verification is independent of frame gaps.", Pending.OrderId);
            }
            if (Pending != null && Pending.Action == "protection-move") await ReconcileProtectionMove();
            ClosePlanStatus = "Account refreshed; no intermediate state created.";
            ApplyCommittedManagementState();
            TradingGateway.PublishAccountChange(new Lynx.Trading.TradingAccountIdentity("BINGX", Demo ? Lynx.Trading.TradingEnvironment.Practice : Lynx.Trading.TradingEnvironment.Live, "configured_credential"), accountSnapshot: AccountSnapshot, exposureChanged: true);
            // Stamped at the end, so AccountFresh measures from a completed refresh.
            accountAt = clock.ElapsedMilliseconds;
            // Readiness is tied to one-way mode: a hedge account sets it to false.
            FarmReady = !Hedge;
            if (179000 - 2000 - clock.ElapsedMilliseconds > 0 && (Pending?.Action == "protection" || Pending?.Action == "protection-move" || Pending?.Action == "cleanup" || Pending?.Status == "sent" || Pending?.Status == "ambiguous" || Pending?.Status == "reconciling" || HasExposure || Armed)) _=KeepListenKey();
        if(reportRecovery)
        {
            BuildRecoveryReport();
            // An execution in progress that lost its validation during this refresh is
            // interrupted.
            if (priorExecution && !AccountExecutionValidation && UnityEngine.Object.FindObjectOfType<ExecutionEngine>() is ExecutionEngine bingXExecution)
                bingXExecution.CommandInterruptedByContextChange();
            // The first matching case wins: blocked with review, review only, control conflict,
            // open exposure, then armed. If none matches, ManagementState keeps its earlier value.
            if (Pending == null && Recovery.Blocked && Recovery.ReviewRequired)
                ManagementState = "Recovery blocked; trading disabled; confirm flatten ready for native close only. No automatic retry.";
            else if (Pending == null && Recovery.ReviewRequired)
                ManagementState = "Recovery safety limits exceeded; trading disabled; confirm flatten ready for native close only. No automatic retry.";
            else if (Pending == null && Recovery.ControlConflict)
                ManagementState = "Conflicting protection/account-close controls observed. Risk-reducing path active; flatten ready; no retry.";
            else if (Pending == null && HasExposure)
                ManagementState = "Open exposure after restart/reconnect; flatten ready";
            else if (Pending == null && Armed && AccountSnapshot != null)
                ManagementState = "Health-gated: controls armed; exact-symbol fill feed ready";
            UnknownNotice = Pending == null ? (Recovery.Blocked || Recovery.ReviewRequired ? "Recovery review needed; trading disabled." : "No local order unknown.") : "Saved issued command+client ID. Check or reconcile exact symbol; no direct retry is offered.";
            await Reconcile();
            // Protection is reconciled here only once it is accepted, has an id, and has both a
            // verified trade push and an order push.
            if (Pending != null && Pending.Action == "protection" && Pending.Status == "accepted" && !string.IsNullOrEmpty(Pending.OrderId) && Pending.WsTradeVerified && Pending.HasLastOrderPush) await ReconcileProtection();
            // The projection is published only when something needs showing and no private
            // reconciliation is pending; otherwise the notice explains the pause.
            var needsProjection = Pending == null && (Recovery.Blocked || Recovery.ReviewRequired || HasExposure || Armed);
            if (needsProjection && !PrivateReconciliationNeeded) PublishPrivateProjection();
            else if (needsProjection) UnknownNotice = "Recovery changed while reconciling; projection paused. No command retry sent.";
            if (Recovery.Revision > 0) _=KeepListenKey();
        }
        }

        // moved from BingXSession.PrivateState.cs
        /// <summary>
        /// Construction is side-effect free. Callers deliberately enable this
        /// after authentication, after falling back transports, or after a
        /// write timeout has made the account view unprovable.
        /// </summary>
        public async Task EnablePrivateStateAsync()
        {
            // Does nothing when the session does not own its HTTP transport or was created for
            // contract execution.
            if (!ownsHttp || contractExecutionAtCreation) return;
            // The attempt time is stamped first, so EnsurePrivateStateAsync's 5000 ms throttle
            // also counts attempts that fail.
            privateAttemptAt = unchecked((long)clock.ElapsedMilliseconds);
            // The old stream is detached, the baseline lowered, and the queue, counter and order
            // map emptied before it is disposed, so PrivateStateReady stays false through the
            // rebuild.
            var old = privateStream;
            privateStream = null;
            Volatile.Write(ref privateBaseline, false);
            while (privateFrames.TryDequeue(out _)) { }
            Volatile.Write(ref privateQueued, 0);
            privateOrders.Clear();
            old?.Dispose();
            var stream = new BingXNativeSession(Http, Connection, lifetime.Token,
                (text, bytes, received) =>
                {
                    // Sequences come from one incrementing counter, so a higher sequence always
                    // means a later-queued frame; the write fence relies on this.
                    var frame = new PrivateFrame
                    {
                        Json = text,
                        Received = unchecked((long)received),
                        Sequence = unchecked((long)Interlocked.Increment(ref privateSequence)),
                        Bytes = bytes
                    };
                    // Back-pressure drops the frame once 512 frames are counted or the size
                    // estimate passes 16 MiB. The estimate charges 1024 bytes per counted frame,
                    // again per frame in the queue, plus this frame's bytes. Example: 100 queued
                    // gives 204800 plus the frame. A dropped frame sets the gap, since state can
                    // no longer be proven complete.
                    if (Volatile.Read(ref privateQueued) >= 512 ||
                        Volatile.Read(ref privateQueued) * 1024L + checked(privateFrames.Count * 1024L) + bytes > 16777216L)
                    {
                        Volatile.Write(ref privateGap, 1);
                        return 1;
                    }
                    privateFrames.Enqueue(frame);
                    Interlocked.Increment(ref privateQueued);
                    PrivateEventReceived?.Invoke(text, frame.Sequence);
                    return 1;
                });
            privateStream = stream;
            try
            {
                // The baseline runs in order: open the snapshot, prove dual-side mode, read
                // orders, positions and balance, then read the account. Every read goes through
                // this stream.
                await stream.BeginPrivateSnapshotAsync().ConfigureAwait(true);
                // A false or missing dualSidePosition setting aborts the baseline, because Hedge
                // mode cannot be shown.
                if (!BingXProtocol.Bool(await stream.ReadExchangeSettingAsync(
                        BingXRequestSchemas.DualSidePosition).ConfigureAwait(true), "dualSidePosition"))
                    throw new FormatException("BingX stream cannot prove Hedge account mode.");
                var snapshot = await BingXProtocol.OpenOrdersAsync(
                    Http, Connection, "", stream).ConfigureAwait(true);
                var self = await Http.SendTransportAsync(Connection, BingXRequestSchemas.Account,
                    Security.Entry(Connection.EnvironmentId, lifetime.Token), stream).ConfigureAwait(true);
                // If another call installed a newer stream, or this one is not ready, the snapshot
                // is discarded without applying anything.
                if (privateStream != stream || !stream.IsReady) return;
                // The snapshot replaces local state first; frames queued since the reset are then
                // drained on top of it.
                Orders = snapshot.Orders; Positions = snapshot.Positions;
                Balance = snapshot.Balance;
                privateFrameReceived = unchecked((long)clock.ElapsedMilliseconds);
                OrderCommandTrace.Note("ws_snapshot", "venue=BINGX scope=private_stream");
                Observed(ObservedPositionMode, snapshot.Balance, snapshot.Orders,
                    snapshot.Positions, HttpRateLimitSnapshot.FromResponse(self));
                RestoreMarketDataContextForAccountRefresh();
                PublishCanonicalAccount(Http, mode: fresh => AccountProjectionMode
                    (Http, Store.CurrentHealth == AdapterHealth.Healthy, fresh),
                    private_supplement: true);
                // The baseline is raised before the drain so frames queued during the snapshot are
                // applied. The gap is cleared after the drain, so flags raised by those frames do
                // not remain set.
                privateBaseline = true;
                DrainPrivateState();
                Volatile.Write(ref privateGap, 0);
            }
            catch (Exception exception)
            {
                // The stream is torn down only if it is still current, so a newer stream installed
                // meanwhile survives.
                if (privateStream == stream)
                {
                    privateStream = null;
                    stream.Dispose();
                }
                // Timeouts propagate unchanged. Other failures are wrapped in a FormatException
                // that carries a sanitized message.
                if (exception is FinancialOperationTimeoutException) throw;
                throw new FormatException("BingX private stream baseline failed: " + BingXSession.Sanitized(exception), exception);
            }
        }

        // moved from BingXSession.ProtectionMovesAndRequest.cs (sizing through SizingRequest/RiskSizer/SizePreview)
        /// <summary>
        /// Builds a risk-based size preview. It refreshes clock, account and margins, and falls
        /// back to a minimal snapshot with unknown margin mode if none exists. stopPercent is
        /// converted to a fraction, so 1.5 becomes 0.015. The mark price is shifted one basis point
        /// against the trade: a short uses 50,005 and any other side uses 49,995 when the price is
        /// 50,000. The projection version is 0 when no host object is in the scene.
        /// </summary>
        public async Task<BingXSizingPreview> CalculateSizing(Lynx.Trading.InstrumentKey instrument, RiskSizingSettings settings, double stopPercent, CancellationToken cancellation = default, Lynx.Trading.PositionSide? side = default)
        {
            await SyncClock();
            await Account();
            await RefreshMargins();
            var sequence = Lynx.Trading.TradingAccountSnapshot.NextProjectionSequence();
            var accountSnapshot = AccountSnapshot ?? Lynx.Trading.TradingAccountSnapshot.Create("BINGX", Demo ? Lynx.Trading.TradingEnvironment.Practice : Lynx.Trading.TradingEnvironment.Live, "configured_credential", UnityEngine.Time.realtimeSinceStartupAsDouble, accountAt, sequence, sequence, marginMode: Lynx.Trading.TradingMarginMode.Unknown, positionMode: ObservedPositionMode);
            var request = new Lynx.Trading.SizingRequest(Demo ? Lynx.Trading.TradingEnvironment.Practice : Lynx.Trading.TradingEnvironment.Live, instrument, Lynx.Trading.EntryType.Preview, side ?? Lynx.Trading.PositionSide.Unknown, stopPercent / 100.0, accountSnapshot: accountSnapshot);
            var quote = new Lynx.Trading.SizingQuote(request.TradeSide == Lynx.Trading.PositionSide.Short ? Price * 1.0001m : Price * 0.9999m, Price, Price, accountSnapshot.Identity, UnityEngine.Object.FindObjectOfType<Lynx.Trading.TradingApplicationHost>()?.RequireProjectionState("chart-quote:" + instrument.Symbol, Price, quoteAt).Version ?? 0);
            var sizing = new Lynx.Trading.RiskSizer(new BingXSizingRuleTranslator()).Calculate(request, quote, settings.ToSizingSettings(), new BingXSizingCapabilityProvider());
            // Without a loaded contract the instrument information is marked unknown rather than
            // guessed.
            var information = Contract == null ? Lynx.Trading.InstrumentTradingInformation.Unknown(accountSnapshot.Environment, instrument, quote.ObservedAt, quote.ProjectionVersion) : new BingXInstrumentTradingInformationProvider(Contract, UnityEngine.Object.FindObjectOfType<Lynx.Trading.TradingProductCatalog>()).Get(accountSnapshot.Environment, instrument, quote.ObservedAt, quote.ProjectionVersion);
            var preview = Lynx.Trading.SizePreview.FromSizingResult(sizing, settings.ToSizingSettings(), accountSnapshot, quote, information, new BingXSizingCapabilityProvider());
            // The notice is set only for incomplete sizing, exceeded risk or a trigger collision,
            // and is cleared to null for any other result.
            ProtectionSizingNotice = preview.State == Lynx.Trading.SizingState.Incomplete || preview.State == Lynx.Trading.SizingState.ExceededRisk || preview.TriggerCollision != Lynx.Trading.TriggerCollisionState.None ? preview.Reason : null;
            return new BingXSizingPreview(preview, accountSnapshot, instrument);
        }
    }
}
