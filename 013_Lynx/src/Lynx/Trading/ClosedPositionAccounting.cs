/*
 * Turns an account's executions into closed positions for each instrument and position scope, then
 * checks each one against the account's cashflows. Executions that share an id are merged and
 * sorted by time, then by id. They are walked in that order while a running average entry price
 * and quantity are kept, and a position closes when the quantity returns to exactly zero. Each
 * closed batch collects the cashflows for its symbol and time window and is marked verified only
 * when fees, realized profit and funding agree. The caller's coverage and flatBefore delegates
 * decide whether a window is complete.
 */
using System;using System.Collections.Generic;using System.Linq;
namespace Lynx.Trading;
/// <summary>
/// Cashflows are de-duplicated by type plus id, and the first of each is kept. If any order carries
/// a Long or Short scope, the instrument is processed once per scope (Long, Short, Net); otherwise
/// it is processed once as Net. Times at which both sides traded are collected in split.
/// </summary>
public static class ClosedPositionAccounting{public static IReadOnlyList<ClosedAccountPosition> Build(TradingContext context,IEnumerable<AccountExecution> source,IEnumerable<AccountCashFlow> flows,Func<long,long,bool> coverage,Func<long,bool> flatBefore,string asset){var result=new List<ClosedAccountPosition>();var cash=flows.Where(f=>f.Context.Equals(context)).GroupBy(f=>f.Type+":"+f.Id).Select(g=>g.First()).ToArray();foreach(var group in source.Where(e=>e.Context.Equals(context)).GroupBy(e=>e.Instrument)){var orders=group.GroupBy(e=>e.Id).Select(g=>g.Aggregate((a,b)=>a.MergeObservation(b))).OrderBy(e=>e.Time).ThenBy(e=>e.Id,StringComparer.Ordinal).ToArray();bool mixed=orders.Any(e=>e.Position.Scope==PositionScope.Long||e.Position.Scope==PositionScope.Short);foreach(var side in mixed?new[]{PositionScope.Long,PositionScope.Short,PositionScope.Net}:new[]{PositionScope.Net}){var scoped=mixed?orders.Where(e=>e.Position.Scope==side).ToArray():orders;bool hedge=side!=PositionScope.Net; var split=new HashSet<long>(scoped.GroupBy(e=>e.Time).Where(g=>g.Select(e=>e.Side).Distinct().Count()>1).Select(g=>g.Key));decimal net=0,qty=0,gross=0,noto=0,fee=0;bool buy=false,hasFees=true,boundary=false;var batch=new List<AccountExecution>();
foreach(var order in scoped){
 // In a hedge scope a cycle must open on that scope's side, such as BUY for Long; otherwise the
 // scan of this scope stops.
 if(hedge && qty==0 && order.Side!=(side==PositionScope.Long?"BUY":"SELL"))break;
 if(qty==0){buy=hedge?side==PositionScope.Long:order.Side=="BUY";net=0;gross=0;noto=0;fee=0;hasFees=true;boundary=false;batch.Clear();}batch.Add(order);hasFees&=order.FeeComplete&&order.FeeAsset==asset;fee+=order.FeeCost??0m;
 if(split.Contains(order.Time))boundary=true;
 // Same-side fills update the weighted average entry. For example, 2 at 100 plus 1 at 130 gives
 // (200+130)/3 = 110.
 if((order.Side=="BUY")==buy){net=(net*qty+order.Price*order.Quantity)/(qty+order.Quantity);qty+=order.Quantity;noto+=order.Price*order.Quantity;continue;}
 // An exit larger than the open quantity ends this scope's scan. Gross is signed by direction:
 // closing 3 long at 120 from an entry of 110 adds 30.
 if(order.Quantity>qty)break;gross+=(order.Price-net)*order.Quantity*(buy?1:-1);qty-=order.Quantity;if(qty!=0)continue;
 var start=batch[0].Time; var end=order.Time; var ids=new HashSet<string>(batch.Select(e=>e.Id));
 // In mixed mode, trading fee and realized profit rows count only when their trade id belongs to
 // this batch.
 var boundaryCashAll=cash.Where(f=>f.Symbol==group.Key.Symbol&&f.Time>=start&&f.Time<=end&&(!mixed||f.Type=="FUNDING_FEE"||(f.Type!="TRADING_FEE"&&f.Type!="REALIZED_PNL")||ids.Contains(f.TradeId))).ToArray();
 var positionIds=batch.Select(e=>e.Position.ExchangeId).Where(id=>id!=null).Distinct().ToArray();
 bool unallocatedFunding=mixed&&boundaryCashAll.Any(f=>f.Type=="FUNDING_FEE"&&(f.Position.Scope==default(PositionScope)||(hedge&&f.Position.Scope==PositionScope.Net)));
 if(hedge && (positionIds.Length>1||orders.Any(e=>e.Time>=start&&e.Time<=end&&!new[]{PositionScope.Long,PositionScope.Short}.Contains(e.Position.Scope))))hasFees=false;
 if(mixed&&!hedge&&orders.Any(e=>e.Time>=start&&e.Time<=end&&e.Position.Scope!=PositionScope.Net))hasFees=false;
 var boundaryCash=boundaryCashAll.Where(f=>f.Type=="FUNDING_FEE"&&(!mixed||f.Position.Scope==side)).ToArray();
 if(hedge&&boundaryCash.Any(f=>f.Position.ExchangeId!=null&&(positionIds.Length!=1||f.Position.ExchangeId!=positionIds[0])))unallocatedFunding=true;
 // Verification needs the realized rows to sum to gross and the trading fee rows to sum to minus
 // the execution fees, each within 0.00000001. Every execution must also have a matching fee row.
 var tradeFees=boundaryCashAll.Where(f=>f.Type=="TRADING_FEE").ToArray();var realized=boundaryCashAll.Where(f=>f.Type=="REALIZED_PNL").ToArray();bool reconciled=coverage(start,end)&&flatBefore(start)&&!boundary&&hasFees&&!unallocatedFunding&&boundaryCashAll.All(f=>f.Asset==asset&&(f.Type=="FUNDING_FEE"||f.Type=="TRANSFER"||f.Type=="TRIAL_FUND"||f.Type=="TRADING_FEE"||f.Type=="REALIZED_PNL"))&&tradeFees.All(f=>ids.Contains(f.TradeId))&&realized.All(f=>ids.Contains(f.TradeId))&&batch.All(e=>tradeFees.Any(f=>f.TradeId==e.Id))&&realized.Length>0&&Math.Abs(realized.Sum(f=>f.Amount)-gross)<=.00000001m&&Math.Abs(tradeFees.Sum(f=>f.Amount)+fee)<=.00000001m;
 // Funding stays null when it cannot be allocated, the window is not covered, or any funding row
 // is in another asset.
 decimal? funding=unallocatedFunding||!coverage(start,end)||!boundaryCash.All(f=>f.Asset==asset)?null:boundaryCash.Sum(f=>f.Amount);
 // Net is computed only when both fees and funding are known.
 result.Add(new ClosedAccountPosition{Context=context,Instrument=group.Key,Id=batch[0].Id,IsLong=buy,Opened=start,Closed=end,EntryNotional=noto,Gross=gross,FeeCost=hasFees?fee:null,Funding=funding,Net=hasFees&&funding!=null?gross-fee+funding.Value:null,Verified=reconciled,Reason=reconciled?"Net PnL reconciled with cashflows and observed flat boundary.":unallocatedFunding?"Unverified: funding has no proven position side/ID; not allocated across position scopes.":"Unverified: boundary, coverage, fee currency or cashflow reconciliation is incomplete."});
}}}
return result.OrderBy(r=>r.Closed).ToArray();}}
