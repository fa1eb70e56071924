/*
 * Decides whether a dump estimate may fire a signal. Commit stores a fired estimate, and Observe
 * then tracks the later low and the best recovery from it. CanFire requires a new anchor after
 * that low, plus either 20 % recovery or 2 minutes since the committed start. ReadSettings
 * range-checks the event settings text.
 */
using System;
using System.Globalization;

namespace TickTerminalBench
{
    public sealed class DumpEventSignalGate
    {
        long start,lowTime; double startPrice,low,peakRecovery;
        public bool CanFire(DynamicDumpDepth.Estimate e,long now)
        {
            // With no commit yet, any well-formed estimate passes; afterwards, the anchor must
            // also follow the committed low and start by over 1.5 s.
            return e!=null && e.Anchor.Time<e.Low.Time && e.Low.Time<=now && e.Anchor.Price>e.Low.Price &&
                (start==0 || (e.Anchor.Time>lowTime && e.Anchor.Time>start+1500 && (peakRecovery>=20 || now-start>=120000)));
        }
        public void Observe(long time,double price){
            if(start==0||time<=start||price<=0)return; if(price<low){low=price;lowTime=time;}
            // Percent of the drop regained: start 100, low 90, price 92 gives 20.
            if(startPrice>low)peakRecovery=Math.Max(peakRecovery,(price-low)/(startPrice-low)*100);
        }
        public void Commit(DynamicDumpDepth.Estimate e){start=e.Anchor.Time;startPrice=e.Anchor.Price;low=e.Low.Price;lowTime=e.Low.Time;peakRecovery=0;}
        public static bool ReadSettings(SignalDetectConfig c,out double depth,out double seconds)
        {
            depth=seconds=0; double volume,close;
            // Volume and auto-close are only range-checked, not returned.
            return c!=null && Parse(c.EventMinDepth,out depth) && depth>=.3 && depth<=100 && Parse(c.EventMaxSeconds,out seconds) && seconds>=1 && seconds<=20 &&
                Parse(c.MinDayVolume,out volume) && volume>=0 && volume<=float.MaxValue && Parse(c.AutoCloseSeconds,out close) && close>=0 && close<=86400;
        }
        static bool Parse(string s,out double n)
        {
            // Commas act as decimal points, so "1,5" gives 1.5; NaN and infinities are rejected.
            return double.TryParse((s??"").Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out n) && !double.IsNaN(n) && !double.IsInfinity(n);
        }
    }
}
