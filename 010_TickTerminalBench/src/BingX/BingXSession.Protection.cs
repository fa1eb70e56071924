/*
 * Places, moves and resizes stop-market and take-profit-market orders on an open position, then
 * checks the outcome against a fresh account read before clearing the journal. SetProtection
 * validates the command against the reviewed account revision and refreshes contract rules, quotes
 * and positions, or reuses cached rules for a drag already under way. It then journals a pending
 * intent and only after that sends either a new order or a cancel-replace. The returned order ID
 * is stored on the intent, and ReconcileProtection (or ObserveProtectionMove for cached drags)
 * clears it only when an exact match is observed. While an intent stays pending the session is
 * disconnected and disarmed, so no further command runs until reconciliation clears it.
 */
using Lynx.Trading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace TickTerminalBench.BingX
{
    public sealed partial class BingXSession : IDisposable
    {
        /// <summary>
        /// Clears the pending protection intent only on proof. Every early return leaves it
        /// journaled for a later pass, and nothing is resent from here.
        /// </summary>
        private async Task ReconcileProtection() {
            // Refreshes the account first so the checks below see current positions and orders
            // rather than the state from before the write.
            var pending = Pending!; await Account(true, false, false);
            // With no position and no order left on the symbol there is nothing to verify, so the
            // intent is retired as confirmed without inferring whether the order filled or was
            // cancelled.
            if(!Positions.Any(p=>p.Symbol==pending.Symbol) && !Orders.Any(o=>o.Symbol==pending.Symbol)){
                resolutionEvidence="Original protection outcome unconfirmed; complete original-account inventory has no positions or orders on "+pending.Symbol+". Intent retired with no resend; historical fill/cancel causality not inferred.";SavePending(null);reconciledOutcome=TradingCommandOutcome.Confirmed;BuildRecoveryReport();return;
            }
            // Without a recorded order ID the outcome cannot be tied to any order, so the intent
            // stays pending.
            if(string.IsNullOrEmpty(pending.OrderId))return;
            var position=Positions.FirstOrDefault(p=>p.Id==pending.PositionId&&p.Symbol==pending.Symbol&&p.Direction==pending.Direction);
            BingXOpenOrder?order=Orders.FirstOrDefault(o=>o.Id==pending.OrderId&&o.Symbol==pending.Symbol);
            // The order is no longer open, so it is looked up by ID in order history instead.
            if(order==null){
                XElement? historical;
                // A rejected history query leaves the intent pending rather than assuming the
                // order never existed.
                try{historical=await Request(HttpMethod.Get,"/openApi/swap/v2/trade/order",new(){["symbol"]=pending.Symbol,["orderId"]=pending.OrderId},true);}
                catch(BingXRejectedException){return;}
                // Accepts the order either wrapped in an "order" element or as the root element
                // itself.
                XElement row=historical.Element("order")??historical;
                string status=BingXProtocol.Text(row,"status");
                // Every stored field must match the history row: position fields, ID, symbol,
                // type, side, quantity, trigger and basis, where an empty stored basis stands for
                // CONTRACT_PRICE. The status must also be terminal, and for a replace the old
                // order must no longer be open. Any miss keeps the intent pending.
                if(!MatchesPendingPositionFields(row,pending)||OrderId(row)!=pending.OrderId||BingXProtocol.Text(row,"symbol")!=pending.Symbol||BingXProtocol.Text(row,"type")!=pending.ProtectionType||BingXProtocol.Text(row,"side")!=pending.ProtectionSide||BingXProtocol.Number(BingXProtocol.Decimal(row,"origQty"))!=pending.ProtectionQuantity||BingXProtocol.Number(BingXProtocol.Decimal(row,"stopPrice"))!=pending.ProtectionPrice||BingXProtocol.Text(row,"workingType")!=(string.IsNullOrEmpty(pending.ProtectionBasis)?"CONTRACT_PRICE":pending.ProtectionBasis)||
                    (status!="FILLED"&&status!="CANCELED"&&status!="CANCELLED"&&status!="EXPIRED"&&status!="REJECTED"||(!string.IsNullOrEmpty(pending.OldOrderId)&&Orders.Any(o=>o.Id==pending.OldOrderId&&o.Symbol==pending.Symbol))))return;
                // A terminal order means no live protection comes from this write, so REJECTED
                // maps to a rejected outcome and the other terminal states map to confirmed.
                resolutionEvidence="Exact protection order historical status "+status+"; no open protection inferred, inspect current position.";SavePending(null);reconciledOutcome=status=="REJECTED"?TradingCommandOutcome.Rejected:TradingCommandOutcome.Confirmed;return;
            }
            // The open order counts only if it reduces the position, matches the stored type,
            // side, trigger, quantity and basis, has a known fill amount, and is the single order
            // of that type or its non-market variant in the position's scope. Example: a
            // STOP_MARKET plus a leftover STOP on the same position gives a count of 2, and the
            // intent stays pending. For a move, the position's observed protection must also
            // report this order's trigger. A resize skips that check.
            if(position!=null&&order!=null&&Reduces(order,position)&&order.Type==pending.ProtectionType&&order.Side==pending.ProtectionSide&&BingXProtocol.Number(order.Trigger.GetValueOrDefault())==pending.ProtectionPrice&&BingXProtocol.Number(order.Quantity)==pending.ProtectionQuantity&&order.WorkingType==(string.IsNullOrEmpty(pending.ProtectionBasis)?"CONTRACT_PRICE":pending.ProtectionBasis)&&order.Filled!=null&&Orders.Count(o=>o.Symbol==pending.Symbol&&SameProtectionScope(o,position)&&(o.Type==pending.ProtectionType||o.Type==pending.ProtectionType.Replace("_MARKET","")))==1
                &&(string.IsNullOrEmpty(pending.OldOrderId)||!Orders.Any(o=>o.Symbol==pending.Symbol&&o.Id==pending.OldOrderId))
                &&(pending.ProtectionResize||ObservedProtection(position,Orders.ToArray(),Hedge,pending.ProtectionType) == order.Trigger)){
                    BindProtectionOrder(order.Id, position.Symbol, position.Id);resolutionEvidence="Exact protection order/position IDs, trigger, basis and quantity observed; old replacement order absent.";SavePending(null);reconciledOutcome=TradingCommandOutcome.Confirmed;return;
            }
        }
        /// <summary>
        /// Handles SetStopLoss, SetTakeProfit and ReplaceProtection. A non-resize command that
        /// carries a ProtectionOrderId is a move. A move becomes a cached move when a drag input
        /// time is recorded and the original order shows a fill of exactly zero. Cached moves skip
        /// the clock, rules, account and quote refreshes.
        /// </summary>
        public Task<BingXOperationResult> SetProtection(TradingCommand command,string intentId,CancellationToken cancellation=default)=>Run(async()=> {
            // Refuses to act while an intent is pending or when the account revision differs from
            // the one the caller reviewed. A revision of zero or less is never accepted.
            using var nativeTiming=OrderCommandTrace.MeasureStage("S05");cancellation.ThrowIfCancellationRequested();if(!Armed||Permission?.Invoke()!=true||Pending!=null)throw new InvalidOperationException("Enable trading and reconcile pending operations first.");if(command.ExpectedAccountRevision<=0|| AccountSnapshot?.Revision!=command.ExpectedAccountRevision)throw new InvalidOperationException("Review the fresh original position first.");
            // A move must use the same trigger basis as the original order. A null fill on the
            // original order also cancels the cached path.
            string symbol=command.Intent.Instrument.Symbol;bool resize=command.Kind==TradingCommandKind.ResizeProtection;bool move=!resize&&!string.IsNullOrEmpty(command.ProtectionOrderId);bool cachedMove=move&&protectionInputAt>=0;if(!resize&&command.Kind!=TradingCommandKind.SetStopLoss&&command.Kind!=TradingCommandKind.SetTakeProfit)throw new ArgumentException("Invalid protection command.");BingXOpenOrder? originalOrder=resize||move?Orders.FirstOrDefault(o=>o.Id==command.ProtectionOrderId&&o.Symbol==symbol):null;if(cachedMove&&originalOrder?.Filled!=0)cachedMove=false;if(move){if(originalOrder==null||command.ProtectionTriggerBy!=originalOrder.WorkingType)throw new InvalidOperationException("Original protection is unavailable.");}
            // A resize needs exactly one of StopLoss and TakeProfit positive, a basis of
            // MARK_PRICE or CONTRACT_PRICE, and a target quantity equal to the whole position.
            // After the refreshes the position is read again and must keep the quantity seen
            // before, so a fill between the two reads aborts the write.
            if(resize&&(originalOrder==null||command.Quantity<=0||command.StopLoss>0==command.TakeProfit>0||(command.ProtectionTriggerBy!="MARK_PRICE"&&command.ProtectionTriggerBy!="CONTRACT_PRICE")))throw new ArgumentException("Invalid protection resize target.");var original=Positions.FirstOrDefault(p=>p.Id==command.ExchangeObjectId&&p.Symbol==symbol&&p.Direction==command.Side)??throw new InvalidOperationException("Original position is unavailable.");decimal quantity=original.Quantity;var mode=ObservedPositionMode;if(cachedMove){if(!entryRules.TryGetValue(symbol,out var cachedRules))throw new InvalidOperationException("Instrument data is loading.");Contract=cachedRules.Item1;}else{await EntryClock();await EntryRules(symbol);await Account(false,false,false);await Quote(symbol,15000);}if(mode!=ObservedPositionMode||(command.ExpectedPositionMode!=TradingPositionMode.Unknown&&command.ExpectedPositionMode!=mode))throw new InvalidOperationException("Position mode changed before protection write.");if(Hedge&&!cachedMove)await VerifyEntryMarginMode(symbol,false);var position=Positions.FirstOrDefault(p=>p.Id==original.Id&&p.Symbol==symbol&&p.Direction==command.Side)??throw new InvalidOperationException("Original position changed before protection write.");if(position.Quantity!=quantity||(resize&&command.Quantity!=quantity))throw new InvalidOperationException("Original position changed before protection write.");
            // Stops on longs and take-profits on shorts must sit below the reference price, and
            // the other two above it. Example: for a long at reference 100, a stop at 101 would
            // fire at once and is rejected. Cached moves skip this price check but still face the
            // contract, precision and minimum-quantity checks. New stop or take-profit orders
            // always use CONTRACT_PRICE.
            bool stop=resize?command.StopLoss>0:command.Kind==TradingCommandKind.SetStopLoss;string basis=resize||move?command.ProtectionTriggerBy:"CONTRACT_PRICE";if(basis=="MARK_PRICE"&&!cachedMove)await MarkQuote(symbol,2000);decimal referencePrice=basis=="MARK_PRICE"?MarkPrice:Price;string type=stop?"STOP_MARKET":"TAKE_PROFIT_MARKET";decimal trigger=stop?command.StopLoss:command.TakeProfit;if(move)trigger=decimal.Round(trigger,Contract.PricePrecision);bool losing=stop==(command.Side==PositionSide.Long);if(!Contract.Close||trigger<=0||trigger!=decimal.Round(trigger,Contract.PricePrecision)||(!cachedMove&&(losing?trigger>=referencePrice:trigger<=referencePrice)||quantity<Contract.MinQuantity||quantity!=decimal.Round(quantity,Contract.QuantityPrecision)))throw new ArgumentException("Protection price/quantity violates contract rules or would trigger immediately.");
            // Considers both the market type and its non-market variant (STOP, TAKE_PROFIT). More
            // than one candidate, a non-market variant, or one that would not reduce the position
            // is treated as ambiguous rather than picked.
            var candidates=Orders.Where(o=>o.Symbol==symbol&&SameProtectionScope(o,position)&&(o.Type==type||o.Type==type.Replace("_MARKET",""))).ToArray();if(candidates.Length>1 || candidates.Any(o=>o.Type!=type || !Reduces(o,position)))throw new InvalidOperationException("Protection is ambiguous. Review individual orders before replacing it.");
            // A drag proceeds only if the single existing protection is still the original order
            // with unchanged quantity, fill, trigger and basis, and both its current and original
            // forms may be dragged.
            if(move&&(candidates.Length!=1||candidates[0].Id!=originalOrder!.Id||candidates[0].Type!=originalOrder!.Type||candidates[0].Quantity!=originalOrder!.Quantity||candidates[0].Filled!=originalOrder!.Filled||candidates[0].Trigger!=originalOrder!.Trigger||candidates[0].WorkingType!=basis||!CanDragProtection(candidates[0],position)||!CanDragProtection(originalOrder!,original)))throw new InvalidOperationException("Protection changed during drag. Review again.");
            if(move)BindProtectionOrder(originalOrder!.Id,symbol,position.Id);
            // A resize keeps the trigger and basis and changes only quantity, so the existing
            // order must already sit at the requested trigger.
            if(resize&&(candidates.Length!=1||candidates[0].Id!=originalOrder!.Id||candidates[0].Quantity!=originalOrder!.Quantity||candidates[0].Filled!=originalOrder!.Filled||candidates[0].Trigger!=trigger||candidates[0].WorkingType!=basis||originalOrder!.Trigger!=trigger||originalOrder!.WorkingType!=basis))throw new InvalidOperationException("Protection changed before volume synchronization. Review again.");
            // When the volume policy says the current order already fits the position, the command
            // ends here with no write and no journal entry.
            if(resize){if(!StandardVolumeProtection(originalOrder!)||!StandardVolumeProtection(candidates[0]))throw new InvalidOperationException("Special protection cannot be resized as a standard volume order.");BindProtectionOrder(originalOrder!.Id,symbol,position.Id);if(!ProtectionVolumePolicy.RequiresResize(quantity,candidates[0].Quantity,candidates[0].Filled))return;}
            // Repeats the permission check just before journaling. Freshness of account, quote and
            // mark is not required for cached moves.
            ValidateDynamicExitWrite(command);if(!Armed||Permission?.Invoke()!=true||!cachedMove&&(!AccountFresh||!QuoteFresh||(basis=="MARK_PRICE"&&!MarkFresh)))throw new InvalidOperationException("Trading permission or account state changed.");cancellation.ThrowIfCancellationRequested();
            // The intent is saved before the request, so a timeout or crash after sending leaves a
            // record for reconciliation. An existing candidate is replaced through cancel-replace
            // with STOP_ON_FAILURE; otherwise a plain order is posted. The callback given to
            // Request repeats the checks just before sending, and for cached moves it confirms the
            // position and original order are unchanged. A missing order ID throws with the intent
            // still pending. If the intent is left pending, the finally block disconnects and
            // disarms the session.
            string side=command.Side==PositionSide.Long?"SELL":"BUY";var f=BingXPositionModePolicy.FromHedge(Hedge).OrderFields(command.Side,true);f.Add("symbol",symbol);f.Add("type",type);f.Add("quantity",BingXProtocol.Number(quantity));f.Add("stopPrice",BingXProtocol.Number(trigger));f.Add("workingType",basis);bool replace=candidates.Length==1;if(replace){f.Add("cancelOrderId",candidates[0].Id);f.Add("cancelReplaceMode","STOP_ON_FAILURE");}RememberIntent(intentId);var pending=cachedMove ? new BingXPending { Version=2, Mode=mode, Direction=position.Direction, Phase=OperationJournalPhase.Executing, Action="protection", Symbol=symbol, PositionId=position.Id, ClientId=intentId } : NewPending("protection",symbol,position.Direction,null,null,position.Id,0);OrderCommandTrace.StageEnd("S05","native_protection_parameters_prepared");OrderCommandTrace.Note("protection_prepared","venue=BINGX type="+type+" basis="+basis+" replacing="+replace);pending.ProtectionType=type;pending.ProtectionSide=side;pending.ProtectionPrice=BingXProtocol.Number(trigger);pending.ProtectionQuantity=BingXProtocol.Number(quantity);pending.ProtectionBasis=basis;pending.ProtectionResize=resize;pending.OldOrderId=replace?candidates[0].Id:null;SavePending(pending);try{var data=await Request(HttpMethod.Post,replace?"/openApi/swap/v1/trade/cancelReplace":"/openApi/swap/v2/trade/order",f,true,()=>{cancellation.ThrowIfCancellationRequested();ValidateDynamicExitWrite(command);if(cachedMove){if(ObservedPositionMode!=mode||!Positions.Any(p=>p.Id==position.Id&&p.Symbol==symbol&&p.Direction==position.Direction&&p.Quantity==quantity)||!Orders.Any(o=>o.Id==originalOrder!.Id&&o.Symbol==symbol&&o.Type==type&&o.Trigger==originalOrder.Trigger&&o.Quantity==originalOrder.Quantity&&o.Filled==originalOrder.Filled&&o.WorkingType==basis&&CanDragProtection(o,position)))throw new InvalidOperationException("Original protection or position changed before write.");}if(!Armed||Permission?.Invoke()!=true||!cachedMove&&(!AccountFresh||!QuoteFresh||(basis=="MARK_PRICE"&&!MarkFresh)))throw new InvalidOperationException("Protection controls changed before write.");},false,cachedMove);if(cachedMove)OrderCommandTrace.Note("protection_command_accepted","venue=BINGX command_latency_ms="+(LastProtectionCommandLatencyMs=clock.ElapsedMilliseconds-protectionInputAt));string id=replace?ReplacementOrderId(data,candidates[0].Id,symbol):OrderId(data.Element("order")??data);if(string.IsNullOrEmpty(id))throw new InvalidOperationException("Protection order ID is unavailable. Reconcile manually; do not retry.");Pending!.OrderId=id;SavePending(Pending);OrderCommandTrace.Note("protection_ack","native_id_recorded=true");if(cachedMove)using(OrderCommandTrace.MeasureStage("S08"))await ObserveProtectionMove(pending);else await ReconcileProtection();var outcome=reconciledOutcome??(Pending==null?TradingCommandOutcome.Confirmed:TradingCommandOutcome.Unknown);OrderCommandTrace.Note("protection_reconciled","outcome="+outcome);Notice=outcome==TradingCommandOutcome.Confirmed&&Orders.Any(o=>o.Id==id&&o.Symbol==symbol)?"Protection observed: "+type+" @ "+BingXProtocol.Number(trigger)+" / "+basis+". Volume synchronization follows current positions.":"Protection NOT VERIFIED. Review original account; no automatic retry.";
            }finally{protectionInputAt=-1;if(Pending!=null){Connected=false;Armed=false;}}
        },true,false);
        /// <summary>
        /// Extracts the new order ID from a cancel-replace reply. It throws unless both the
        /// cancellation of originalId and the new order are confirmed.
        /// </summary>
        private static string ReplacementOrderId(XElement data,string originalId,string symbol)
        {
            // Logs only field names and result codes of the reply, so unexpected reply shapes can
            // be diagnosed.
            OrderCommandTrace.Note("replace_ack_shape","fields="+string.Join(",",data.Elements().Select(x=>x.Name.LocalName))+" cancelResult="+BingXProtocol.Text(data,"cancelResult")+" replaceResult="+BingXProtocol.Text(data,"replaceResult")+" newOrderResult="+BingXProtocol.Text(data,"newOrderResult")+" cancelFields="+string.Join(",",data.Element("cancelResponse")?.Elements().Select(x=>x.Name.LocalName)??Enumerable.Empty<string>())+" newFields="+string.Join(",",data.Element("newOrderResponse")?.Elements().Select(x=>x.Name.LocalName)??Enumerable.Empty<string>()));
            var cancel=data.Element("cancelResponse");var replacement=data.Element("newOrderResponse");
            // Nested reply shape, with separate cancel and new-order responses.
            if(cancel!=null||replacement!=null||data.Element("replaceResult")!=null)
            {
                string status=BingXProtocol.Text(data,"replaceResult"),newStatus=BingXProtocol.Text(data,"newOrderResult");
                // Both sub-responses must exist and the cancel must succeed. Of replaceResult and
                // newOrderResult, at least one must succeed, and any that is present must succeed.
                // Example: an empty replaceResult with newOrderResult "true" passes, while
                // replaceResult "FAILED" fails even with newOrderResult "SUCCESS".
                if(cancel==null||replacement==null||!ReplacementSucceeded(BingXProtocol.Text(data,"cancelResult"))||(!ReplacementSucceeded(status)&&!ReplacementSucceeded(newStatus))||(!string.IsNullOrEmpty(status)&&!ReplacementSucceeded(status))||(!string.IsNullOrEmpty(newStatus)&&!ReplacementSucceeded(newStatus)))throw new InvalidOperationException("Replacement not fully confirmed; inspect original account, no retry.");
                cancel=ReplacementOrderRow(cancel);replacement=ReplacementOrderRow(replacement);
                // The cancelled ID must be the original, and the new ID must be present and
                // different. A symbol, when given, must match.
                if(OrderId(cancel)!=originalId||(!string.IsNullOrEmpty(BingXProtocol.Text(cancel,"symbol"))&&BingXProtocol.Text(cancel,"symbol")!=symbol)||string.IsNullOrEmpty(OrderId(replacement))||OrderId(replacement)==originalId||(!string.IsNullOrEmpty(BingXProtocol.Text(replacement,"symbol"))&&BingXProtocol.Text(replacement,"symbol")!=symbol))throw new InvalidOperationException("Replacement not fully confirmed; inspect original account, no retry.");
                return OrderId(replacement);
            }
            // Flat reply shape. Here only the literal "SUCCESS" counts, not "true".
            if(BingXProtocol.Text(data,"cancelResult")!="SUCCESS"||BingXProtocol.Text(data,"newOrderResult")!="SUCCESS")throw new InvalidOperationException("Replacement not fully confirmed; inspect original account, no retry.");
            string newId=BingXProtocol.Text(data,"newOrderId"),oldId=BingXProtocol.Text(data,"cancelOrderId");
            // An absent cancelOrderId is tolerated, but a present one must name the original
            // order.
            if(string.IsNullOrEmpty(newId)||newId==originalId||(!string.IsNullOrEmpty(oldId)&&oldId!=originalId))throw new InvalidOperationException("Replacement identity not confirmed; inspect original account, no retry.");
            return newId;
        }
        /// <summary>
        /// Accepts both the string and the boolean form of a success marker.
        /// </summary>
        static bool ReplacementSucceeded(string value)=>value=="SUCCESS"||value=="true";
        static XElement ReplacementOrderRow(XElement response)
        {
            // A sub-response with a nonzero code is a rejection. A missing code is not.
            if(response.Element("code")!=null&&BingXProtocol.Text(response,"code")!="0")throw new InvalidOperationException("Replacement response rejected; inspect original account, no retry.");
            // Unwraps "data" and then "order" when present, falling back to the element itself at
            // each step.
            XElement data=response.Element("data")??response;
            return data.Element("order")??data;
        }
        /// <summary>
        /// Binds each position to its single unambiguous stop-market or take-profit-market order.
        /// Failures of the listed kinds only set a manual-review notice, so they never propagate to
        /// the caller.
        /// </summary>
        private void CaptureObservedProtectionBindings()
        {
            try
            {
                foreach(var position in Positions)
                    foreach(var type in new[]{"STOP_MARKET","TAKE_PROFIT_MARKET"})
                    {
                        // Skips the type when there are zero or several candidates. It also skips
                        // when the only candidate is a non-market variant, does not reduce the
                        // position, has no positive trigger, has an unknown fill or is not
                        // standard volume.
                        var orders=Orders.Where(o=>o.Symbol==position.Symbol&&SameProtectionScope(o,position)&&(o.Type==type||o.Type==type.Replace("_MARKET",""))).ToArray();if(orders.Length!=1)continue;var order=orders[0];if(order.Type!=type||!Reduces(order,position)||order.Trigger.GetValueOrDefault()<=0||order.Filled==null||!StandardVolumeProtection(order))continue;
                        // Only MARK_PRICE or CONTRACT_PRICE bases are bound; orders on any other
                        // basis stay unbound.
                        if(order.WorkingType=="MARK_PRICE" || order.WorkingType=="CONTRACT_PRICE")BindProtectionOrder(order.Id,position.Symbol,position.Id);
                    }
            }catch(Exception ex) when(ex is IOException||ex is InvalidOperationException||ex is ArgumentException||ex is UnauthorizedAccessException) { ProtectionSizingNotice="Protection tracking needs manual review: "+ex.Message; }
        }
        /// <summary>
        /// An open order still matches its binding when ID, symbol, type, side, trigger and basis
        /// agree and it is a working standard-volume market order. It also needs a positive
        /// quantity with 0 ≤ filled ≤ quantity, and it must still reduce the bound position under
        /// the current position mode. The trigger is compared as the number formatted by
        /// BingXProtocol.Number.
        /// </summary>
        private bool MatchesProtectionBinding(ProtectionBinding binding,BingXOpenOrder order)=>order.Id==binding.OrderId&&order.Symbol==binding.Symbol&&order.Type==binding.Type&&order.Side==binding.Side&&(order.Side is "SELL" or "BUY")&&order.Quantity>0&&order.Filled>=0&&order.Filled<=order.Quantity&&BindingMatchesMode(binding)&&PositionOrderPolicy.Reduces(ObservedPositionMode,BindingDirection(binding),binding.PositionId,ParsePositionAssociation(order.PositionSide,order.PositionId),order.Side,order.ReduceOnly)&&order.Trigger>0&&order.Filled!=null&&BingXProtocol.Number(order.Trigger.Value)==binding.Trigger&&order.WorkingType==binding.Basis&&StandardVolumeProtection(order)&&BingXProtocol.IsWorkingOrderStatus(order.Status)&&(order.Type is "STOP_MARKET" or "TAKE_PROFIT_MARKET")&&(order.WorkingType is "MARK_PRICE" or "CONTRACT_PRICE");
    }
}
