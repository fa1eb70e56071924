/*
 * Groups closed trade records into day, week or month buckets in history local time, sorted newest
 * first, with net PnL, wins and fees for each bucket. It also summarizes one symbol's real or
 * simulated trades into a win rate and net PnL as a percentage of notional. Non-finite values are
 * skipped rather than thrown, and flags mark the totals they affect.
 */
using System;using System.Collections.Generic;namespace TickTerminalBench{
static class StatsPeriodGroups{
 /// <summary>
 /// Grouping 2 goes back to Monday, since (DayOfWeek+6)%7 maps Sunday (0) to 6 days back. Grouping
 /// 3 gives the first of the month, and any other value gives the day itself.
 /// </summary>
 internal static DateTime Start(DateTime closed,int grouping){var day=TerminalOverlay.HistoryLocalTime(closed).Date;if(grouping==2)return day.AddDays(-(((int)day.DayOfWeek+6)%7));if(grouping!=3)return day;return new DateTime(day.Year,day.Month,1);}
 /// <summary>
 /// A trade is counted even when its PnL is non-finite, but only finite positive PnL counts as a
 /// win. FeesKnown turns false after any non-finite fee, and null records give an empty list.
 /// </summary>
 internal static List<Row> Build(IReadOnlyList<TradeStateSimulator.TradeRecord> records,int grouping){var rows=new Dictionary<DateTime,Row>();if(records!=null)foreach(var r in records){var start=Start(r.ClosedAt,grouping);if(!rows.TryGetValue(start,out var row)){row=new Row{Start=start};rows.Add(start,row);}row.Trades++;if(float.IsFinite(r.PnlUsd)){row.Net+=r.PnlUsd;if(r.PnlUsd>0f)row.Wins++;}if(float.IsFinite(r.FeeUsd))row.Fees+=r.FeeUsd;else row.FeesKnown=false;}var list=new List<Row>(rows.Values);list.Sort((a,b)=>b.Start.CompareTo(a.Start));return list;}
 internal sealed class Row{internal DateTime Start;internal int Trades,Wins;internal double Net,Fees;internal bool FeesKnown=true;}
}
readonly struct SymbolTradeHistorySummary{
 internal readonly int Trades,Wins;internal readonly double NetPnl,Notional;internal readonly bool HasPnlPercent,HasNetPnl;
 internal double WinRate=>Trades<=0?0:100.0*Wins/Trades;
 internal double PnlPercent=>!HasPnlPercent?0:100.0*NetPnl/Notional;
 /// <summary>
 /// A percentage needs at least one trade, all PnL finite, every notional positive and finite, and
 /// a positive total. For example, net 50 on notional 1000 gives 5%.
 /// </summary>
 SymbolTradeHistorySummary(int trades,int wins,double net,double notional,bool valid,bool validNet){Trades=trades;Wins=wins;NetPnl=net;Notional=notional;HasNetPnl=trades>0&validNet;HasPnlPercent=HasNetPnl&valid&&notional>0;}
 internal static SymbolTradeHistorySummary Calculate(IReadOnlyList<TradeStateSimulator.TradeRecord> history,string symbol,bool real){int trades=0,wins=0;double net=0,notional=0;bool validNotional=true,validNet=true;
  // Records must match the real flag and the symbol, compared case-insensitively. A null history
  // or an empty symbol gives an all-zero summary.
  if(history!=null&&!string.IsNullOrEmpty(symbol))for(int i=0;i<history.Count;i++){var r=history[i];if(r.IsReal!=real||!string.Equals(r.Symbol,symbol,StringComparison.OrdinalIgnoreCase))continue;trades++;if(r.PnlUsd>0f)wins++;if(float.IsNaN(r.PnlUsd)||float.IsInfinity(r.PnlUsd))validNet=false;else net+=r.PnlUsd;if(float.IsNaN(r.NotionalUsd)||float.IsInfinity(r.NotionalUsd)||r.NotionalUsd<=0f)validNotional=false;else notional+=r.NotionalUsd;}
  return new SymbolTradeHistorySummary(trades,wins,net,notional,validNotional,validNet);}
}
}
