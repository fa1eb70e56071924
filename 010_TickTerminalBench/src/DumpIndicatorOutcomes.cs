/*
 * Labels each valid observation with what the price did afterwards. Step emits a features row for
 * a new observation and keeps it pending. On later calls it scans the trades that follow, and once
 * a 15, 30, 60 or 120 s horizon plus a 1.5 s margin has passed, it emits an outcome row with the
 * largest rise and fall and whether a target or stop came first. A time gap, a backward clock, a
 * caller censor reason or a full pending list censors every open horizon.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TickTerminalBench
{
    using DDI = DumpIndicatorsV3;

    // Features are recorded once per observation; every horizon then drains
    // the same post-observation trade log.
    public sealed class DumpIndicatorOutcomes
    {
        [Serializable] public sealed class Row
        {
            public string type; public string reason; public string model = "dump-v3.1";
            public DDI.Snapshot features; public long observedAt; public int horizonSeconds;
            public double maxUp, maxDown;
            // -1 pending/not derivable, 0 SL first, 1 profit first, -2 same tick, -3 censored.
            public int hit1BeforeMinus05=-1,hit2BeforeMinus1=-1,hit3BeforeMinus1=-1;
            public double legacyRebound,legacyQuality; public string coverage="observed-trades";
        }
        sealed class Pending
        {
            /// <summary>
            /// Trades up to ProcessedThrough have been scanned; Tp and Sl hold the earliest tick
            /// time a target or stop was reached per horizon and level, with 0 meaning not yet.
            /// </summary>
            public DDI.Snapshot Features; public long ProcessedThrough; public double[] Up=new double[4],Down=new double[4];
            public long[,] Tp=new long[4,3],Sl=new long[4,3]; public bool[] Done=new bool[4];
        }
        static readonly int[] Horizons={15,30,60,120};
        /// <summary>
        /// Paired by index: +1 % against -0.5 %, +2 % against -1 %, +3 % against -1 %.
        /// </summary>
        static readonly double[] Targets={1,2,3},Stops={.5,1,1};
        readonly List<Pending> pending=new List<Pending>(); long lastNow;

        public List<Row> Step(IReadOnlyList<DDI.Trade> trades,long now,DDI.Snapshot observation,
            double legacyRebound,double legacyQuality,string censor=null)
        {
            var rows=new List<Row>();
            // Example: lastNow 10000 and now 13000 is a 3000 ms gap, over the 2500 limit, so all
            // pending entries are censored first.
            if (censor!=null || (lastNow>0 && (now<lastNow || now-lastNow>2500))) Censor(rows,censor??"observation-gap");
            lastNow=now;
            foreach(var p in pending)
            {
                int i=0,j=trades.Count; long after=Math.Max(p.Features.observedAt,p.ProcessedThrough);
                // Binary search for the first trade later than after; this relies on trades sorted
                // by time.
                while(i<j){int m=i+(j-i)/2;if(trades[m].Time<=after)i=m+1;else j=m;}
                for(int k=i;k<trades.Count;k++)
                {
                    var t=trades[k]; if(t.Time>now)continue; if(t.Price<=0||double.IsNaN(t.Price)||double.IsInfinity(t.Price))continue;
                    // Percent from the observation price, e.g. 100 to 101.5 gives 1.5.
                    double move=(t.Price-p.Features.currentPrice)/p.Features.currentPrice*100;
                    for(int h=0;h<4;h++) if(!p.Done[h] && t.Time<=p.Features.observedAt+Horizons[h]*1000L)
                    {
                        p.Up[h]=Math.Max(p.Up[h],move); p.Down[h]=Math.Min(p.Down[h],move);
                        for(int tr=0;tr<3;tr++)
                        {
                            if(move>=Targets[tr]&&(p.Tp[h,tr]==0||t.Time<p.Tp[h,tr]))p.Tp[h,tr]=t.Time;
                            if(move<=-Stops[tr]&&(p.Sl[h,tr]==0||t.Time<p.Sl[h,tr]))p.Sl[h,tr]=t.Time;
                        }
                    }
                }
                // Rewinding 1.5 s rescans recent trades on the next call; max, min and
                // earliest-time updates give the same result for a trade seen twice.
                p.ProcessedThrough=now-1500;
                // Example: for an observation at 100000, the 15 s horizon counts trades up to
                // 115000 and is emitted once now reaches 116500.
                for(int h=0;h<4;h++)if(!p.Done[h] && now>=p.Features.observedAt+Horizons[h]*1000L+1500)
                {
                    rows.Add(new Row{type="outcome",features=p.Features,observedAt=now,horizonSeconds=Horizons[h],
                        maxUp=p.Up[h],maxDown=p.Down[h],hit1BeforeMinus05=Hit(p,h,0),hit2BeforeMinus1=Hit(p,h,1),hit3BeforeMinus1=Hit(p,h,2)});
                    p.Done[h]=true;
                }
            }
            // The 120 s horizon closes last, so an entry with it done has nothing open.
            pending.RemoveAll(p=>p.Done[3]);
            if (observation != null && observation.valid && observation.currentPrice > 0 &&
                !double.IsInfinity(observation.currentPrice) && !observation.completed && censor==null)
            {
                // At 128 pending, all of them are censored before the new one is added.
                if(pending.Count>=128) Censor(rows,"capacity");
                pending.Add(new Pending{Features=observation});
                rows.Add(new Row{type="features",features=observation,observedAt=now,legacyRebound=legacyRebound,legacyQuality=legacyQuality});
            }
            return rows;
        }

        static int Hit(Pending p,int h,int k){
            long tp=p.Tp[h,k], sl=p.Sl[h,k];
            // Example: target at 5000 and stop at 7000 gives 1, stop only gives 0, and both on one
            // tick gives -2.
            if(tp==0&&sl==0)return-1; if(tp>0&&tp==sl)return-2;
            if(tp<=0 || (sl!=0&&tp>=sl))return 0; return 1;
        }
        void Censor(List<Row> rows,string reason){
            foreach(var p in pending)for(int h=0;h<4;h++)if(!p.Done[h])
                rows.Add(new Row{type="outcome",features=p.Features,observedAt=lastNow,horizonSeconds=Horizons[h],
                    reason=reason,hit1BeforeMinus05=-3,hit2BeforeMinus1=-3,hit3BeforeMinus1=-3});
            pending.Clear();
        }
    }
}
