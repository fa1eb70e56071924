/*
 * Checks an exchange's raw execution, position and closed-PnL rows against one captured trade
 * cycle and turns them into typed evidence, or into evidence marked with a named pending reason.
 * Map reads the execution rows first and replays the matched fills in source order to get
 * quantities and average prices. It then checks the bound position row with Position and the
 * per-order closed-PnL rows with ClosedRows. Accounting reuses the flat fills and position from an
 * earlier Map result, and re-reads only the closed-PnL rows with a new time ceiling. Most gaps
 * give a Pending result, while malformed rows throw FormatException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lynx.Trading;
using Lynx.TradingAdapters.Native;
using System.Xml.Linq;

namespace Lynx.TradingAdapters.Bybit
{
    internal static class BybitDealEvidenceMapping
    {
        // Returns the optional source field when supplied; null preserves the source absence.
        private static decimal? Optional(XElement row,string field)=>string.IsNullOrWhiteSpace(NativeJson.Text(row,field))?null:NativeJson.Decimal(row,field);

        // Returns the optional deterministic source sequence when supplied; null preserves the source absence.
        private static long? Sequence(XElement row)=>string.IsNullOrWhiteSpace(NativeJson.Text(row,"seq"))?null:NativeJson.Integer(row,"seq");

        // Decodes a positive millisecond timestamp within the representable range.
        private static DateTimeOffset Time(XElement row,string field)
            => NativeJson.Integer(row,field) is > 0L and var value && value<=253402300799999L
                ? DateTimeOffset.FromUnixTimeMilliseconds(value)
                : throw new FormatException("Invalid actual source time");

        // Rejects a row that is not an object or that repeats a field.
        private static void Object(XElement row)
        {
            // A null row fails the first test, and the `||` skips the duplicate check. Comparing
            // element names catches a field that appears twice, even when both copies hold the
            // same value.
            if(row?.Attribute("type")?.Value!="object" || row.Elements().GroupBy(field=>field.Name).Any(group=>group.Count()!=1))
                throw new FormatException("Invalid actual row schema");
        }

        // Decodes the Buy/Sell wire strings to native position sides without broker wording leaking upward.
        private static PositionSide Side(XElement row)
            => NativeJson.Text(row,"side") is ("Buy" or "Sell") and var value
                ? value=="Buy"?PositionSide.Long:PositionSide.Short
                : throw new FormatException("Unknown execution side");

        // Finds the single captured order a row links to by native order or client identifier.
        private static NativeDealOrder? Match(NativeDealCapture capture,XElement row,BybitContractAdapter adapter,out bool entry,out string? client)
        {
            // Missing fields are compared as strings with Length 0, so an absent orderLinkId means
            // no client link.
            string order=NativeJson.Text(row,"orderId"),link=NativeJson.Text(row,"orderLinkId");
            // The client defaults to the row's own link, so a row that fails to match still
            // reports the client text it carried.
            NativeDealOrder? match=null;entry=false;client=link.Length==0?null:link;
            // A row with no native order id never matches, even if its client link would.
            if(order.Length==0)return null;
            foreach(var record in capture.EntryOrders.Concat(capture.CloseOrders))
            {
                string? expected=null;
                // When a record has a logical key, the adapter may give the client id expected for
                // it, which is used when the capture holds none.
                if(record.LogicalId is OrderKey key)adapter.TryGetNativeClientOrderId(key,out expected);
                string? native=record.NativeClientOrderId??expected;
                if((record.NativeOrderId is not null && order==record.NativeOrderId)||(native is not null && link==native))
                {
                    // A link that contradicts the matched record rejects the whole row instead of
                    // trying the other records.
                    if(native is not null && link.Length>0 && link!=native)return null;
                    // A non-empty link must resolve, for this symbol, back to the same logical id
                    // as the record. For example, a link that resolves to another cycle's key
                    // makes the row unmatched.
                    if(record.LogicalId is not null && link.Length>0&&(!adapter.TryResolveNativeClient(link,capture.Instrument.Symbol,out var sealedLogical)||!sealedLogical.Equals(record.LogicalId.Value)))return null;
                    // A second matching record makes the row ambiguous, so null is returned, not
                    // the first match.
                    if(match is not null)return null;
                    // Entry status comes from membership in EntryOrders. When the row has no link,
                    // client falls back to the derived id, which may be null.
                    match=record;entry=capture.EntryOrders.Contains(record);client=link.Length>0?link:expected;
                }
            }
            return match;
        }

        // Compares a parsed value by the complete public evidence including timestamp identity.
        private static bool EqualExecution(NativeDealExecution a,NativeDealExecution b)
            => a.NativeOrderId==b.NativeOrderId && a.NativeClientOrderId==b.NativeClientOrderId && Nullable.Equals(a.LogicalId,b.LogicalId) && a.SourceTime==b.SourceTime && a.SourceSequence==b.SourceSequence && a.Side==b.Side && a.ExecutionType==b.ExecutionType && a.OrderType==b.OrderType && a.IsEntry==b.IsEntry && a.Quantity==b.Quantity && a.Price==b.Price && a.ClosedQuantity==b.ClosedQuantity && a.Fee==b.Fee && a.FeeAsset==b.FeeAsset;

        // Detects rows linked to any captured order by native order or client identifier.
        private static bool TouchesCapture(NativeDealCapture capture,XElement row,BybitContractAdapter adapter)
        {
            // This check is looser than Match: a link alone can select a row, and links are not
            // resolved through the adapter. A row that passes here but fails Match is reported as
            // ForeignLineage.
            string order=NativeJson.Text(row,"orderId"),link=NativeJson.Text(row,"orderLinkId");
            foreach(var record in capture.EntryOrders.Concat(capture.CloseOrders))
            {
                string? expected=null;
                if(record.LogicalId is OrderKey key)adapter.TryGetNativeClientOrderId(key,out expected);
                if((record.NativeOrderId is not null && order==record.NativeOrderId)||(link.Length>0 && (link==record.NativeClientOrderId||link==expected)))return true;
            }
            return false;
        }

        // Maps one complete bounded read to typed evidence or one named reconcile reason.
        internal static NativeDealEvidence Map(NativeDealCapture capture,IEnumerable<XElement> executionRows,IEnumerable<XElement> positionRows,IEnumerable<XElement> closedRows,BybitContractAdapter adapter,string currency,DateTimeOffset sourceTime,long deadline)
        {
            // executions is keyed by execId. nonTradeIds records whether each execId was selected.
            // orderIds pins each captured order to one native orderId. quantities totals the
            // supplied quantity per order. A reason of 0 means nothing is pending yet.
            var executions=new Dictionary<string,NativeDealExecution>(StringComparer.Ordinal);var nonTradeIds=new Dictionary<string,bool>(StringComparer.Ordinal);var orderIds=new Dictionary<NativeDealOrder,string>();var quantities=new Dictionary<NativeDealOrder,decimal>();NativeDealPendingReason reason=0;
            foreach(var row in executionRows)
            {
                // Funding rows are skipped before any id bookkeeping, so they never take part in
                // the checks below.
                Object(row);string type=NativeJson.Text(row,"execType");if(type=="Funding")continue;bool selected=TouchesCapture(capture,row,adapter);string id=NativeJson.Text(row,"execId");
                // The same execId seen once as linked and once as unlinked means the read is
                // inconsistent, so coverage is incomplete.
                if(id.Length>0&&nonTradeIds.TryGetValue(id,out bool seenClass)&&seenClass!=selected)return NativeDealEvidence.Pending(capture,NativeDealPendingReason.ConflictingExecution);else if(id.Length>0)nonTradeIds[id]=selected;
                if(!selected)
                {
                    // Unlinked rows that carry an order id belong to other orders and are ignored.
                    // An unlinked row without one stops the whole mapping.
                    if(!string.IsNullOrWhiteSpace(NativeJson.Text(row,"orderId")))continue;
                    return NativeDealEvidence.Pending(capture,NativeDealPendingReason.MissingOrderIdentity);
                }
                if(NativeJson.Text(row,"symbol")!=capture.Instrument.Symbol)return NativeDealEvidence.Pending(capture,NativeDealPendingReason.ForeignLineage);
                // The window is inclusive at both ends, so a fill exactly at WindowEnd is still
                // accepted.
                DateTimeOffset at=Time(row,"execTime");if(at<capture.WindowStart||at>capture.WindowEnd)return NativeDealEvidence.Pending(capture,NativeDealPendingReason.IncompleteExecutions);
                if(type is not ("Trade" or "AdlTrade" or "BustTrade" or "Delivery" or "Settle"))return NativeDealEvidence.Pending(capture,NativeDealPendingReason.IncompleteExecutions);
                var match=Match(capture,row,adapter,out bool isEntry,out string? client);
                if(match is null)return NativeDealEvidence.Pending(capture,NativeDealPendingReason.ForeignLineage);
                string order=NativeJson.Text(row,"orderId");
                // A captured order seen under two native order ids cannot be trusted to be one
                // order.
                if(orderIds.TryGetValue(match,out string? priorOrder)&&priorOrder!=order)return NativeDealEvidence.Pending(capture,NativeDealPendingReason.ConflictingExecution);
                orderIds[match]=order;
                // Entry fills must be on the target side, and closing fills on the opposite side.
                // For example, with a Long target, a closing Sell decodes to Short, flips to Long
                // and passes.
                PositionSide side=Side(row);if((isEntry?side:side==PositionSide.Long?PositionSide.Short:PositionSide.Long)!=capture.Target.Side)return NativeDealEvidence.Pending(capture,NativeDealPendingReason.ForeignLineage);
                decimal quantity=NativeJson.Decimal(row,"execQty"),price=NativeJson.Decimal(row,"execPrice");decimal? closed=Optional(row,"closedSize");
                // Quantity and price must be positive. closedSize is either absent or between 0
                // and execQty. Breaking these rules throws instead of returning pending.
                if(!(quantity>0)||!(price>0)||closed is < 0||closed>quantity)throw new FormatException("Invalid actual execution quantity");
                // An entry that closes anything, or a close that closes less than its whole
                // quantity, marks the cycle as not cleanly closed.
                if((isEntry&&closed>0)||(!isEntry&&closed is not null&&closed!=quantity))return NativeDealEvidence.Pending(capture,NativeDealPendingReason.MissingClosedQuantity);
                // A close without closedSize is kept, but its quantity counts as zero below, and
                // this reason is recorded. Later steps may replace it.
                if(!isEntry&&closed is null)reason=NativeDealPendingReason.MissingClosedQuantity;
                // The execId check comes only after the linkage checks, so an unlinked row without
                // an id never throws here.
                if(id.Length==0)throw new FormatException("Missing genuine execution ID");var value=new NativeDealExecution(id,order,client,match.LogicalId,at,Sequence(row),side,type,NativeJson.Text(row,"orderType"),isEntry,quantity,price,closed,Optional(row,"execFee"),string.IsNullOrWhiteSpace(NativeJson.Text(row,"feeCurrency"))?null:NativeJson.Text(row,"feeCurrency"));
                if(executions.TryGetValue(id,out var existingValue))
                {
                    // An exact repeat of a fill is dropped, but a different fill under the same
                    // execId makes the read inconsistent.
                    if(EqualExecution(existingValue,value))continue;
                    return NativeDealEvidence.Pending(capture,NativeDealPendingReason.ConflictingExecution);
                }
                executions.Add(id,value);
                // Entries add execQty, and closes add closedSize or 0. These totals are compared
                // with each order's expected quantity after the loop.
                quantities.TryGetValue(match,out decimal seen);quantities[match]=seen+(isEntry?quantity:closed ?? 0);
            }

            // Entry and exit rows sharing a timestamp must be ordered by distinct source sequences.
            foreach(var group in executions.Values.GroupBy(value=>value.SourceTime))if(group.Any(value=>value.IsEntry)&&group.Any(value=>!value.IsEntry)&&(group.Any(value=>value.SourceSequence is null)||group.Where(value=>value.SourceSequence is not null).GroupBy(value=>value.SourceSequence).Any(el=>el.Any(value=>value.IsEntry)&&el.Any(value=>!value.IsEntry))))return NativeDealEvidence.Pending(capture,NativeDealPendingReason.IncompleteExecutions);
            // Fills are sorted by time, then by sequence with missing sequences last, then by
            // execId. This gives a stable replay order even when sequences are missing.
            var rows=executions.Values.OrderBy(value=>value.SourceTime).ThenBy(value=>value.SourceSequence??long.MaxValue).ThenBy(value=>value.ExecutionId,StringComparer.Ordinal).ToArray();
            // remaining tracks the open quantity during the replay, and target records that it has
            // come back to zero after opening.
            decimal entryQuantity=0,exitQuantity=0,entryValue=0,exitValue=0,remaining=0;bool target=false;
            foreach(var value in rows)
            {
                // Any entry after the first return to flat marks the cycle incomplete. A close
                // that drives remaining below zero means the fills belong to another generation.
                // For example, with entries 2@100 and 1@103, entryValue is 303 and the entry
                // average is 101.
                if(value.IsEntry){if(target)return NativeDealEvidence.Pending(capture,NativeDealPendingReason.MissingClosedQuantity);entryQuantity+=value.Quantity;entryValue+=value.Quantity*value.Price;remaining+=value.Quantity;}
                else{decimal closed=value.ClosedQuantity ?? 0;exitQuantity+=closed;exitValue+=closed*value.Price;remaining-=closed;if(remaining<0)return NativeDealEvidence.Pending(capture,NativeDealPendingReason.ForeignLineage);if(remaining==0&&entryQuantity>0&&closed>0)target=true;}
            }
            // Each captured order must be covered exactly by its expected executed quantity.
            foreach(var order in capture.EntryOrders.Concat(capture.CloseOrders))
            {
                // An order with no matched fills counts as zero supplied quantity. Only the first
                // reason found in these checks is kept.
                quantities.TryGetValue(order,out decimal supplied);
                if(supplied!=order.ExpectedExecutedQuantity&&reason==0)reason=NativeDealPendingReason.IncompleteExecutions;
            }
            if(entryQuantity==0&&reason==0)reason=NativeDealPendingReason.IncompleteExecutions;
            // A position reason replaces whatever execution reason was recorded before it.
            var position=Position(capture,positionRows,rows,out var positionReason);
            if(positionReason!=0)reason=positionReason;
            // If the position size differs from the replayed remaining size, the result is
            // MissingClose when opens and closes balance yet the position is still open. Otherwise
            // it is PositionUnproven.
            if(position is not null&&position.Quantity!=remaining)reason=position.Quantity>0&&entryQuantity>0&&exitQuantity==entryQuantity?NativeDealPendingReason.MissingClosedQuantity:NativeDealPendingReason.PositionUnproven;
            // Summed closed quantity per native order id is the size that each closed-PnL row must
            // report.
            var byOrder=rows.Where(value=>!value.IsEntry&&value.ClosedQuantity>0).GroupBy(value=>value.NativeOrderId).ToDictionary(group=>group.Key,group=>group.Sum(value=>value.ClosedQuantity!.Value),StringComparer.Ordinal);
            // A closed-PnL reason is taken only when nothing else is pending and the position
            // shows it is flat.
            var closedResult=Closed(capture,closedRows,byOrder,currency);if(reason==0&&position?.FlatWitness==true&&closedResult.PendingReason!=0)reason=closedResult.PendingReason;
            // Average prices are value divided by quantity, and are null when no quantity was
            // seen, which avoids dividing by zero.
            return new NativeDealEvidence(capture,sourceTime,deadline,"bybit.rest.execution.list+position.list+closed-pnl",true,rows,position,closedResult,entryQuantity,exitQuantity,entryQuantity>0?entryValue/entryQuantity:null,exitQuantity>0?exitValue/exitQuantity:null,reason);
        }

        // Selects the exact bound linear position and distinguishes genuine zero inventory from a payload ambiguity.
        private static NativeDealPosition? Position(NativeDealCapture capture,IEnumerable<XElement> rows,NativeDealExecution[] executions,out NativeDealPendingReason reason)
        {
            // The reason starts as PositionUnproven, so every early null return reports it unless
            // a branch sets another reason.
            reason=NativeDealPendingReason.PositionUnproven;XElement? matched=null;
            // positionIdx "0" means one-way and "1" or "2" mean hedge. Any other value leaves the
            // mode empty and rejects the read.
            foreach(var row in rows)
            {Object(row);string item=NativeJson.Text(row,"positionIdx"),mode=item is "0"? "OneWay":item is "1" or "2"?"Hedge":"";
             // A row for any other symbol rejects the whole position read, even if it is not the
             // bound row.
             if(NativeJson.Text(row,"symbol")!=capture.Instrument.Symbol){reason=NativeDealPendingReason.ForeignLineage;return null;}
             if(mode.Length==0)return null;
             if(capture.PositionMode==TradingPositionMode.OneWay&&mode!="OneWay" || capture.PositionMode==TradingPositionMode.Hedge&&mode=="OneWay")return null;
             // Only the row whose positionIdx equals the capture's binding is kept, and a second
             // such row throws.
             if(item==capture.NativePositionBinding){if(matched is not null)throw new FormatException("Duplicate actual position binding");matched=row;}
            }
            if(matched is null)return null;
             decimal quantity=NativeJson.Decimal(matched,"size");if(quantity<0)throw new FormatException("Negative actual position quantity");
            string side=NativeJson.Text(matched,"side"),exact=capture.Target.Side==PositionSide.Long?"Buy":"Sell";
             // An open position must be on the target side. A zero position may have an empty side
             // but not the opposite one.
             if(quantity>0&&side!=exact||quantity==0&&side.Length>0&&side!=exact){reason=NativeDealPendingReason.MissingClosedQuantity;return null;}
             DateTimeOffset at=Time(matched,"updatedTime");long? sequence=Sequence(matched);
             // The snapshot must not be later than WindowEnd, and not earlier than the latest
             // fill. Its sequence, when present, must not be behind any fill's sequence.
             if(at>capture.WindowEnd||executions.Length>0&&at<executions.Max(value=>value.SourceTime)||sequence.HasValue&&executions.Any(value=>value.SourceSequence is long item&&item>sequence.Value))return null;
             // An open position must carry a positive average price. A flat position keeps a null
             // average.
             decimal? average=quantity>0?Optional(matched,"avgPrice"):null;if(quantity>0&&average is null or <=0)return null;
             // A zero size is what makes this row count as a flat witness.
             reason=0;return new NativeDealPosition(quantity,average,at,sequence,capture.NativePositionBinding,quantity==0,"bybit.rest.position.list.exactBinding");
        }

        // Reads closed-PnL rows bounded by the capture window; the settlement-coin value supplies the currency.
        private static NativeDealClosedResult Closed(NativeDealCapture capture,IEnumerable<XElement> rows,Dictionary<string,decimal> expected,string currency)=>ClosedRows(capture,rows,expected,currency,capture.WindowEnd,null);

        // Refreshes accounting with its own bounded coordinate over the exact retained inventory transition.
        internal static NativeDealEvidence Accounting(NativeDealCapture capture,NativeDealEvidence original,IEnumerable<XElement> rows,DateTimeOffset sourceTime,DateTimeOffset accountingUpper,long deadline)
        {
            // Only an earlier result that was complete, flat and fully closed can be refreshed.
            // The target, generation, cycle, mode, binding and window start must be unchanged, and
            // the window end must not have shrunk.
            if(!original.CoverageComplete||original.Position?.FlatWitness!=true||original.OpenedQuantity<=0||original.ClosedQuantity!=original.OpenedQuantity||!original.Capture.Target.Equals(capture.Target)||original.Capture.Generation!=capture.Generation||original.Capture.CycleKey!=capture.CycleKey||original.Capture.PositionMode!=capture.PositionMode||original.Capture.NativePositionBinding!=capture.NativePositionBinding||original.Capture.WindowStart!=capture.WindowStart||capture.WindowEnd<original.Capture.WindowEnd)return NativeDealEvidence.Pending(capture,NativeDealPendingReason.CaptureSuperseded);
            var byOrder=original.Executions.Where(value=>!value.IsEntry&&value.ClosedQuantity>0).GroupBy(value=>value.NativeOrderId).ToDictionary(group=>group.Key,group=>group.Sum(value=>value.ClosedQuantity!.Value),StringComparer.Ordinal);
            // The latest closing-fill time per order is the lower limit for each closed-PnL row's
            // update time during a refresh.
            var upperBounds=original.Executions.Where(value=>!value.IsEntry&&value.ClosedQuantity>0).GroupBy(value=>value.NativeOrderId).ToDictionary(group=>group.Key,group=>group.Max(value=>value.SourceTime),StringComparer.Ordinal);
            // The update ceiling is the earlier of the accounting bound and the source time.
            DateTimeOffset pointUpper=accountingUpper<sourceTime?accountingUpper:sourceTime;
            // The original capture and currency are used, so the window and symbol checks match
            // the first mapping.
            var result=ClosedRows(original.Capture,rows,byOrder,original.ClosedResult.Currency,pointUpper,upperBounds);
            // If the capture now expects different opened or closed quantities, the refresh
            // reports uncertainty instead of the closed-PnL result.
            NativeDealPendingReason refreshReason=capture.ExpectedOpenedQuantity!=original.OpenedQuantity||capture.ExpectedClosedQuantity!=original.ClosedQuantity?NativeDealPendingReason.IncompleteExecutions:result.PendingReason;
            var position=original.Position;
            // Fills, quantities and average prices are copied from the original, and the position
            // is restated with an accounting-only source label.
            return new NativeDealEvidence(capture,sourceTime,deadline,"bybit.rest.closed-pnl+retained.original-flat.accounting-only",true,original.Executions,new NativeDealPosition(position.Quantity,position.WeightedEntry,position.SourceTime,position.SourceSequence,position.NativePositionBinding,position.FlatWitness,"bybit.rest.position.list.original-flat.accounting-only"),result,original.OpenedQuantity,original.ClosedQuantity,original.EntryVwap,original.ExitVwap,refreshReason);
        }

        /// <summary>
        /// expected maps each closing native order id to its summed closed size. latestClose is set
        /// only by Accounting and adds a per-order lower limit on update time. Only rows for
        /// expected orders are totalled.
        /// </summary>
        private static NativeDealClosedResult ClosedRows(NativeDealCapture capture,IEnumerable<XElement> rows,Dictionary<string,decimal> expected,string currency,DateTimeOffset updatedUpper,Dictionary<string,DateTimeOffset>? latestClose)
        {
            // With no closing fills there is nothing to settle, so all amounts are null and the
            // fee is pending.
            if(expected.Count==0)return new NativeDealClosedResult(null,null,null,null,currency,false,NativeDealPendingReason.MissingClosedResult,"bybit.rest.closed-pnl;currency=bybit.rest.instruments-info.settleCoin",null);
            var seen=new Dictionary<string,XElement>(StringComparer.Ordinal);decimal pnl=0,gross=0,fee=0;bool completePnl=true,completeGross=true,completeFee=true;
            // In accounting mode, rows for other orders are skipped before the symbol check.
            // Otherwise any row with another symbol rejects the whole read.
            foreach(var row in rows)
            {Object(row);string id=NativeJson.Text(row,"orderId");if(latestClose is not null&&!expected.ContainsKey(id))continue;if(NativeJson.Text(row,"symbol")!=capture.Instrument.Symbol)return new NativeDealClosedResult(null,null,null,null,currency,false,NativeDealPendingReason.ForeignLineage,"bybit.rest.closed-pnl;currency=bybit.rest.instruments-info.settleCoin",null);
                // A closed-PnL row must be created inside the window, and updated no earlier than
                // created and no later than the ceiling. It must be on the closing side and report
                // exactly the summed closed size.
                if(!expected.TryGetValue(id,out decimal closedSize)){continue;}DateTimeOffset updated=Time(row,"updatedTime"),created=Time(row,"createdTime");if(created<capture.WindowStart||created>capture.WindowEnd||updated<created||updated>updatedUpper||(latestClose is not null&&updated<latestClose[id])||Side(row)!=(capture.Target.Side==PositionSide.Long?PositionSide.Short:PositionSide.Long)||NativeJson.Decimal(row,"closedSize")!=closedSize)return new NativeDealClosedResult(null,null,null,null,currency,false,NativeDealPendingReason.ConflictingClosedResult,"bybit.rest.closed-pnl;currency=bybit.rest.instruments-info.settleCoin",null);
                // Each order may have only one closed-PnL row, so a repeat is accepted only when
                // it is identical.
                if(seen.TryGetValue(id,out var originalRow)){if(XNode.DeepEquals(originalRow,row))continue;return new NativeDealClosedResult(null,null,null,null,currency,false,NativeDealPendingReason.ConflictingClosedResult,"bybit.rest.closed-pnl;currency=bybit.rest.instruments-info.settleCoin",null);}seen.Add(id,row);
                decimal? pnlValue=Optional(row,"closedPnl");if(pnlValue is null)completePnl=false;else pnl+=pnlValue.Value;
                // Gross profit is exit minus entry value for a Long, and entry minus exit for a
                // Short. For example, a Long with entry value 1000 and exit value 1050 gives 50.
                decimal? entryValue=Optional(row,"cumEntryValue"),exitValue=Optional(row,"cumExitValue");if(entryValue is null||exitValue is null)completeGross=false;else gross+=capture.Target.Side==PositionSide.Long?exitValue.Value-entryValue.Value:entryValue.Value-exitValue.Value;
                decimal? openFee=Optional(row,"openFee"),closeFee=Optional(row,"closeFee");if(openFee is null||closeFee is null)completeFee=false;else fee+=openFee.Value+closeFee.Value;
            }
            // Every expected order must appear, and every row must carry closedPnl, before the
            // currency is checked. A null or empty currency gives MissingCurrency.
            bool complete=seen.Count==expected.Count;NativeDealPendingReason reason=!complete||!completePnl?NativeDealPendingReason.MissingClosedResult:string.IsNullOrEmpty(currency)?NativeDealPendingReason.MissingCurrency:0;
             // Gross and fee totals are reported only when all orders were seen and that total had
             // every value present. Each total is judged separately from profit.
             return new NativeDealClosedResult(complete&&completeGross?gross:null,complete&&completeFee?fee:null,null,complete&&completePnl?pnl:null,currency,reason==0,reason,"bybit.rest.closed-pnl;currency=bybit.rest.instruments-info.settleCoin",null);
        }
    }
}
