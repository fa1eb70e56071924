/*
 * Supervises the waiting entry presets of the dynamic exit run, and places verified exit orders
 * for open positions. For each waiting preset, the original order is reused or fetched, then its
 * identity, status, fill and side are checked. After an account refresh, exactly one matching
 * position must carry the captured stop-loss and take-profit before the preset is marked verified.
 * ClosePosition re-reads clock, rules, account and quote, then rounds and bounds the exit size. It
 * saves a pending record before posting, and reconciles after both success and rejection. All of
 * this shares the pending, accountSnapshot and entryPresets state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lynx.Trading;

namespace TickTerminalBench.BingX {
    public sealed partial class BingXSession:IDisposable {
        async Task ObserveDynamicEntries() {
            // The filter runs once, and ToArray copies the result, so the awaits below can't
            // disturb the loop.
            foreach(var row in entryPresets.Where(x=>x.Run==dynamicExitRun&&x.Phase=="Waiting"&&Pending==null).ToArray()) {
                // Cleared on every pass, so a preset carries a verified position only when this
                // pass proves it again.
                row.VerifiedPosition=null;
                if(AccountSnapshot!=null)BuildRecoveryReport();
                // Every condition is re-tested after the report is built, together with arming,
                // permission and recovery readiness. A row that no longer qualifies is skipped
                // quietly, not sent to review.
                if(!entryPresets.Contains(row)||row.Run!=dynamicExitRun||row.Phase!="Waiting"||Pending!=null||!Armed||Permission?.Invoke()!=true||!RecoveryReady)continue;
                if(row.Mode!=ObservedPositionMode){ReviewEntryPreset(row,"Entry mode changed or is unknown; review before activation.");continue;}
                row.Reason="Waiting for original entry fill and protection.";
                XElement order;
                // A cached market observation is used when available; otherwise the order is
                // queried by symbol and client ID, and the reply may or may not wrap it in an
                // order element.
                var reused=TryMarketEntryObservation(row,out order);
                if(!reused){
                    var orderRoot=await Request(HttpMethod.Get,"/openApi/swap/v2/trade/order",new Dictionary<string,string>{["symbol"]=row.Symbol,["clientOrderId"]=row.ClientId},true);order=orderRoot.Element("order")??orderRoot;
                }
                else OrderCommandTrace.Note("entry_observation_reused","venue=BINGX source=exact_order_and_rest_account age_seconds="+(TradingAccountSnapshot.MonotonicSeconds-observedMarketAt).ToString("F3",CultureInfo.InvariantCulture));
                // Symbol and client ID must echo the preset, and an exchange order ID must be
                // present, or the preset goes to review.
                if(BingXProtocol.Text(order,"symbol")!=row.Symbol||BingXProtocol.Text(order,"clientOrderId")!=row.ClientId||string.IsNullOrEmpty(OrderId(order)))
                {ReviewEntryPreset(row,"Original order identity not verified; start presets manually after review.");continue;}
                var id=OrderId(order);
                // The first observation pins the exchange order ID and saves it; a different ID on
                // a later pass is treated as a conflict.
                if(row.OrderId==null){row.OrderId=id;SaveDynamicExits();}
                else if(row.OrderId!=id){ReviewEntryPreset(row,"Original order ID changed; inspect before starting presets.");continue;}
                // Working orders are left as they are and checked again on the next pass.
                var status=BingXProtocol.Text(order,"status");if(BingXProtocol.IsWorkingOrderStatus(status))continue;
                if(status!="FILLED"&&status!="CANCELED"&&status!="CANCELLED"&&status!="EXPIRED"&&status!="REJECTED")
                {ReviewEntryPreset(row,"Unknown entry status; review original order.");continue;}
                decimal executed;
                if(!decimal.TryParse(BingXProtocol.Text(order,"executedQty"),NumberStyles.Float,CultureInfo.InvariantCulture,out executed))
                {ReviewEntryPreset(row,"Missing entry execution quantity; start manually after review.");continue;}
                // A non-FILLED order with zero executed ends the preset as Stopped without review;
                // a FILLED order with zero executed is caught by the check below.
                if(executed==0&&status!="FILLED"){row.Phase="Stopped";row.Reason="Entry ended without a fill.";SaveDynamicExits();continue;}
                if(status=="REJECTED"){ReviewEntryPreset(row,"Rejected entry reported an execution; reconcile manually.");continue;}
                var expected=RequiredNumber(row.Quantity);
                decimal filledPrice;
                if(!decimal.TryParse(BingXProtocol.Text(order,"avgPrice"),NumberStyles.Float,CultureInfo.InvariantCulture,out filledPrice))
                {ReviewEntryPreset(row,"Missing average fill price; start manually after review.");continue;}
                // Partial fills are accepted for cancelled or expired orders, but a FILLED order
                // must match exactly. With an expected 2, CANCELED with 1.5 executed passes, while
                // FILLED with 1.5 executed goes to review.
                if(executed<=0||executed>expected||(status=="FILLED"&&executed!=expected)||filledPrice<=0||
                    BingXProtocol.Text(order,"side")!=(row.Side==PositionSide.Long?"BUY":"SELL")||
                    BingXProtocol.Text(order,"positionSide")!=BingXPositionModePolicy.FromHedge(row.Mode==TradingPositionMode.Hedge).NativePositionSide(row.Side))
                {ReviewEntryPreset(row,"Entry execution metadata differs; no position attribution inferred.");continue;}
                // The account is refreshed unless the reused observation came from the current
                // snapshot.
                if(!reused||!ReferenceEquals(observedMarketAccount,AccountSnapshot))await Account(true);
                // A state change during the await skips the row without review, so it is retried
                // on a later pass.
                if(!Armed||Permission?.Invoke()!=true||Pending!=null||!AccountFresh)continue;
                if(row.Mode!=ObservedPositionMode){ReviewEntryPreset(row,"Position mode changed during observation.");continue;}
                // In one-way mode every position on the symbol counts; in hedge mode only the
                // preset's side counts.
                var related=AccountSnapshot.Positions.Where(p=>p.Key.Instrument.Symbol==row.Symbol&&
                    (row.Mode!=TradingPositionMode.Hedge||p.Key.Side==row.Side)).ToArray();
                // There must be one position whose side, quantity, entry price and exchange ID
                // match the fill, and no listed order may still carry the entry's IDs.
                if(related.Length!=1||related[0].Key.Side!=row.Side||related[0].Quantity!=executed||
                    related[0].EntryPrice!=filledPrice||string.IsNullOrEmpty(related[0].ExchangeId)||
                    Orders.Any(candidate=>candidate.Id==row.OrderId&&candidate.ClientId==row.ClientId)){
                    ReviewEntryPreset(row,"Filled entry and current position differ; review before starting presets.");continue;
                }
                var position=related[0];
                // Review follows only when a nonzero observed SL or TP differs from the captured
                // one. With captured 95/110, observed 0/110 waits, 95/110 verifies, and 94/110
                // goes to review.
                if((position.StopLoss!=RequiredNumber(row.Stop)||position.TakeProfit!=RequiredNumber(row.Take))&&
                    ((position.StopLoss>0&&position.StopLoss!=RequiredNumber(row.Stop))||
                     (position.TakeProfit>0&&position.TakeProfit!=RequiredNumber(row.Take)))){
                    ReviewEntryPreset(row,"Observed protection differs from captured entry; start manually after review.");
                }
                else if(position.StopLoss==RequiredNumber(row.Stop)&&position.TakeProfit==RequiredNumber(row.Take)){
                    // Only this branch sets VerifiedPosition, and nothing is saved here.
                    row.VerifiedPosition=position;row.Reason="Original terminal fill and protection verified.";
                }
                else{row.Reason="Waiting for original attached SL/TP to be observed.";SaveDynamicExits();}
            }
        }
        internal async Task ClosePosition(TradingCommand command,string clientId,CancellationToken cancellation) {
            cancellation.ThrowIfCancellationRequested();
            if(!Armed||Permission?.Invoke()!=true||Pending!=null)throw new InvalidOperationException("Enable trading and reconcile pending operations first.");
            var symbol=BingXProtocol.Symbol(command.Intent.Instrument.Symbol);var snapshot=AccountSnapshot;
            // The command must have been built against the exact snapshot revision now held.
            if(command.ExpectedAccountRevision<=0||snapshot?.Revision!=command.ExpectedAccountRevision)throw new InvalidOperationException("Review the fresh original position before exit.");
            var original=snapshot.Positions.FirstOrDefault(p=>p.ExchangeId==command.ExchangeObjectId&&p.Key.Instrument.Equals(command.Intent.Instrument)&&p.Key.Side==command.Side);
            if(original==null)throw new InvalidOperationException("Original position is unavailable.");
            // The mode is captured before the refreshes, so a change made by them is detected
            // afterwards.
            var snapshotMode=ObservedPositionMode;await SyncClock();await Rules(symbol);await Account(false);await Quote(symbol,15000);
            if(snapshotMode!=ObservedPositionMode||(command.ExpectedPositionMode!=TradingPositionMode.Unknown&&command.ExpectedPositionMode!=snapshotMode))throw new InvalidOperationException("Position mode changed before exit.");
            if(Hedge)await VerifyEntryMarginMode(symbol,false);
            // The refreshed position must still match the snapshot by ID, symbol, direction and
            // quantity.
            var observed=Positions.FirstOrDefault(p=>p.Id==original.ExchangeId&&p.Symbol==symbol&&p.Direction==command.Side);
            if(observed==null||observed.Quantity!=original.Quantity)throw new InvalidOperationException("Original position changed before exit.");
            if(command.ProtectionTriggerBy=="MARK_PRICE")await MarkQuote(symbol,2000);
            ValidateDynamicExitWrite(command);
            if(!Contract.Close)throw new InvalidOperationException("Contract closing is disabled.");
            // Every kind except Close, including HalfClose, is sent as a limit order.
            var limit=command.Kind!=TradingCommandKind.CloseMarket;
            // HalfClose halves the live quantity, and a zero command quantity means the whole
            // position.
            var requested=command.Kind==TradingCommandKind.CloseHalfLimit?observed.Quantity/2:
                command.Quantity==0?observed.Quantity:command.Quantity;
            if(requested<=0||requested>observed.Quantity)throw new ArgumentException("Exit quantity exceeds the position or is zero.");
            decimal precision=1;for(int i=0;i<Contract.QuantityPrecision;i++)precision*=10;
            // Rounding is always down, never above the request. With precision 3, 1.23456 becomes
            // 1.234.
            var quantity=Math.Floor(requested*precision)/precision;
            // A market exit uses the rounded current price only for the minimum checks and the
            // pending record.
            var price=limit&&command.Price>0?command.Price:Math.Round(Price,Contract.PricePrecision);
            if(price<=0||(limit&&price!=Math.Round(price,Contract.PricePrecision)))throw new ArgumentException("Invalid exit limit price.");
            if(quantity<Contract.MinQuantity||quantity*price<Contract.MinNotional)throw new ArgumentException("Exit is below the contract minimum.");
            var remainder=observed.Quantity-quantity;
            // The leftover position must also stay tradable. With a minimum of 0.01 and a position
            // of 1.005, an exit of 1.000 leaves 0.005 and is refused.
            if(remainder>0&&(remainder<Contract.MinQuantity||remainder*Price<Contract.MinNotional))
                throw new ArgumentException("Exit would leave a remainder below the contract minimum. Use full market close.");
            // Single throws unless exactly one position matches.
            ExitOrderPolicy.Validate(AccountSnapshot,AccountSnapshot.Positions.Single(p=>p.ExchangeId==original.ExchangeId&&
                p.Key.Side==command.Side),snapshotMode);
            // Arming, permission and freshness are checked again after the awaits above.
            if(!Armed||Permission?.Invoke()!=true||!AccountFresh||!QuoteFresh)throw new InvalidOperationException("Trading permission or account state changed.");
            cancellation.ThrowIfCancellationRequested();
            var fields=BingXPositionModePolicy.FromHedge(Hedge).OrderFields(command.Side,true);fields.Add("symbol",symbol);fields.Add("clientOrderId",clientId);
            fields.Add("type",limit?"LIMIT":"MARKET");fields.Add("quantity",BingXProtocol.Number(quantity));
            if(limit){fields.Add("price",BingXProtocol.Number(price));fields.Add("timeInForce","GTC");}
            // The pending record is saved before the POST, so an unanswered request still leaves a
            // trace for reconciliation.
            RememberIntent(clientId);var pendingOrder=NewPending("submit",symbol,command.Side,clientId,null,observed.Id,0);
            pendingOrder.Exit=true;pendingOrder.ExitType=limit?"LIMIT":"MARKET";pendingOrder.ExitQuantity=BingXProtocol.Number(quantity);
            pendingOrder.ExitPrice=BingXProtocol.Number(price);
            SavePending(pendingOrder);
            // The write is validated again just before sending. On a rejection the account is
            // reconciled, and then the original exception is rethrown with its stack.
            try{await Request(HttpMethod.Post,"/openApi/swap/v2/trade/order",fields,true,()=>ValidateDynamicExitWrite(command),false,false);}catch(BingXRejectedException negative){
                await Reconcile();ExceptionDispatchInfo.Capture(negative).Throw();}
            await Reconcile();
            // A pending record that is still present after reconciling means the outcome is
            // unknown, so the notice warns against retrying.
            Notice=Pending!=null?"Exit outcome unconfirmed. Do not retry; refresh account.":"Exit order reconciled; requested quantity "+BingXProtocol.Number(quantity)+". Observed SL/TP volumes synchronize on account refresh while trading remains enabled.";
        }
        internal async Task SubmitDynamicExit(TradingCommand command,string clientId,CancellationToken cancellation) {
            cancellation.ThrowIfCancellationRequested();
            if(!Armed||Permission?.Invoke()!=true||disposed)throw new InvalidOperationException("Exit authorization changed.");
            // The dynamic exit is validated before ClosePosition runs its own checks and validates
            // again.
            ValidateDynamicExitWrite(command);await ClosePosition(command,clientId,cancellation);
        }
    }
}
