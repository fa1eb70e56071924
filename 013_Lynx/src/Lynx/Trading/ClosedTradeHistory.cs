/*
 * Filters closed positions by context, close-time range and an optional symbol substring, and
 * optionally keeps only fully confirmed rows; it then builds summary statistics. Rows are stored
 * newest first, but the statistics run oldest first so that drawdown follows equity in close
 * order. Only verified rows that have net, fees and funding feed the totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lynx.Trading;

public sealed class ClosedTradeHistory
{
    public IReadOnlyList<ClosedAccountPosition> Rows { get; private set; }
    public int Confirmed { get; private set; }
    /// <summary>
    /// Counts rows that fail the confirmation check, even when they remain in Rows.
    /// </summary>
    public int Unverified => Rows.Count - Confirmed;
    public int Wins { get; private set; }
    public int Losses { get; private set; }
    public decimal Net { get; private set; }
    public decimal Fees { get; private set; }
    public decimal Funding { get; private set; }
    public decimal Gross { get; private set; }
    /// <summary>
    /// This is the percent of confirmed rows with a positive net. Break-even rows count toward
    /// Confirmed but are neither wins nor losses.
    /// </summary>
    public decimal? WinRate => Confirmed == 0 ? null : 100m * Wins / Confirmed;
    public decimal? ProfitFactor { get; private set; }
    /// <summary>
    /// Set when there are profits but no losses, since ProfitFactor is null in that case.
    /// </summary>
    public bool InfiniteProfitFactor { get; private set; }
    public decimal MaxDrawdown { get; private set; }
    public double AverageDurationSeconds { get; private set; }

    public static ClosedTradeHistory Create(TradingContext context,IEnumerable<ClosedAccountPosition> source,long from,long through,string? symbol,bool confirmedOnly)
    {
        if(!context.IsValid||from<0||through<from)throw new ArgumentException("Invalid history scope.");
        var rows=source.Where(p=>p.Context.Equals(context)&&p.Closed>=from&&p.Closed<=through&&(string.IsNullOrWhiteSpace(symbol)||p.Instrument.Symbol.IndexOf(symbol.Trim(),StringComparison.OrdinalIgnoreCase)>=0)&&(!confirmedOnly||p.Verified&&p.Net!=null&&p.FeeCost!=null&&p.Funding!=null)).OrderByDescending(p=>p.Closed).ThenBy(p=>p.Instrument.Symbol,StringComparer.Ordinal).ThenBy(p=>p.Id,StringComparer.Ordinal).ToArray();
        var result=new ClosedTradeHistory{Rows=rows};decimal profit=0,loss=0,equity=0,peak=0;double duration=0;
        foreach(var row in rows.Reverse())
        {
            if(!(row.Verified&&row.Net is decimal net&&row.FeeCost is decimal fees&&row.Funding is decimal funding))continue;
            result.Confirmed++;result.Net+=net;result.Fees+=fees;result.Funding+=funding;result.Gross+=row.Gross;
            if(net>0){result.Wins++;profit+=net;}if(net<0){result.Losses++;loss-=net;}
            // Drawdown is the largest drop below the running peak, and the peak starts at zero:
            // nets of +5 then -8 give a peak of 5, equity of -3 and a drawdown of 8. Times are
            // divided by 1000, and negative spans count as zero.
            equity+=net;peak=Math.Max(peak,equity);result.MaxDrawdown=Math.Max(result.MaxDrawdown,peak-equity);duration+=Math.Max(0,row.Closed-row.Opened)/1000d;
        }
        result.ProfitFactor=loss>0?profit/loss:null;result.InfiniteProfitFactor=loss==0&&profit>0;result.AverageDurationSeconds=result.Confirmed==0?0:duration/result.Confirmed;
        return result;
    }
}
