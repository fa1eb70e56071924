/*
 * Detects a fast drop below a supplied local low and the rebound after it, and scores that event
 * from per-tick samples fed to SweepDetector.Step. Each Step checks its input and builds a sample
 * from the trade list and bid book. The sample holds 250 ms, 1 s and 3 s trade windows compared
 * with an older baseline, bid depth near the price, depth pulled since the last book, and price
 * impact per sold quote. An event opens when price enters a zone around the low outside cooldown,
 * and starts with the recent pre-roll samples. It then latches signatures and tracks the break,
 * minimum, absorption and reclaim, and closes PostRollMs after it ends. Bad input or a time gap
 * goes through Interrupt, which censors any open event and clears the stored book and timing
 * state; calls must arrive with strictly increasing times.
 */
using System; using System.Collections.Generic; using UnityEngine;
namespace TickTerminalBench { [Serializable] public sealed class SweepSettings { public double IntervalMs=200,LowLookbackSeconds=45,LowExcludeSeconds=2,ZonePercent=.4,DepthPercent=.3,PullRatio=.35,CancelDominance=.7,MinDepthQuote=1000,MinSellQuote=500,SellRatio=.72,BurstMultiplier=2.5,BaselineSeconds=30,NoisePercent=.03,AbsorptionRatio=2.5,MinImpact=1e-6,AbsorptionWindowMs=500,LowHoldMs=1500,LowTolerancePercent=.02,MinReclaimMs=200,MaxReclaimMs=5000,MinReboundPercent=.05,MinExtraSignatures=2,PreBreakTimeoutMs=10000,PostBreakTimeoutMs=10000,PreRollMs=5000,PostRollMs=5000,CooldownMs=5000,MaxDataGapMs=600; public bool Enabled; public string Validate(){ foreach(var f in typeof(SweepSettings).GetFields()) if(f.FieldType==typeof(double)){var v=(double)f.GetValue(this); if(double.IsNaN(v)||double.IsInfinity(v)||v<0)return f.Name+" must be finite and non-negative";}
 // Returns null when every check passes, otherwise the message of the first failing check. The
 // reflection loop first rejects any double field that is NaN, infinite or negative, and the range
 // checks follow. MinExtraSignatures%1!=0 rejects fractional values such as 2.5, and NoisePercent
 // must stay below ZonePercent.
 if(IntervalMs<100||IntervalMs>250)return "IntervalMs: 100–250"; if(LowLookbackSeconds<5||LowLookbackSeconds>120||LowExcludeSeconds<1||LowExcludeSeconds>=LowLookbackSeconds)return "Invalid structural window"; if(BaselineSeconds<3||BaselineSeconds>30||DepthPercent<=0||DepthPercent>2||ZonePercent<=0||ZonePercent>5)return "Invalid baseline/depth/zone"; if(PullRatio<=0||PullRatio>1||CancelDominance>1||SellRatio<.5||SellRatio>1||BurstMultiplier<1||AbsorptionRatio<1)return "Invalid signature ratios"; if(MinDepthQuote<=0||MinSellQuote<=0||MinImpact<=0||NoisePercent<=0||NoisePercent>=ZonePercent)return "Positive volume, noise and impact floors required"; if(AbsorptionWindowMs<250||AbsorptionWindowMs>3000||LowHoldMs<IntervalMs||LowHoldMs>3000)return "Invalid absorption window"; if(MinReclaimMs>MaxReclaimMs||MaxReclaimMs>PostBreakTimeoutMs||PostBreakTimeoutMs>20000||PreBreakTimeoutMs<1000||PreBreakTimeoutMs>20000)return "Invalid event timeouts"; if(MinExtraSignatures<1||MinExtraSignatures>4||MinExtraSignatures%1!=0)return "MinExtraSignatures: integer 1–4"; if(PreRollMs>5000||PostRollMs>5000||MaxDataGapMs<IntervalMs||MaxDataGapMs>1500||CooldownMs<IntervalMs)return "Invalid history/gap/cooldown"; return null; } }
/// <summary>
/// Window amounts are quote sums (price × size). The baseline multiples come out as 0 when the
/// baseline is zero, because Ratio returns 0 for a non-positive divisor.
/// </summary>
[Serializable] public sealed class SweepWindow { public double Seconds,TradesPerSecond,SellQuote,BuyQuote,SellAggressionRatio,SellBaselineMultiple,RateBaselineMultiple; public int TradeCount; } [Serializable] public sealed class SweepSample { public long Time,BookTime,BookSequence; public double Price,BidDepth,BidDepthBefore,BidDepthAfter,BidDepthRemoved,ExecutedSellVolume,PullRatio,CancelDominance,Impact; public bool DepthComplete,PullValid; public SweepWindow W250,W1000,W3000; }
/// <summary>
/// Timestamps stay 0 until their step happens. BreakDepth is a fraction of LocalLow, while
/// ReboundPercent is a percentage. Series holds the pre-roll samples plus every sample taken until
/// the event closes.
/// </summary>
[Serializable] public sealed class SweepEvent { public int SchemaVersion=1; public string Id,Symbol,Source="Bybit",StructuralSource="Lynx ticker extrema",State,Outcome,CloseReason; public long StartTimestamp,BreakTimestamp,MinTimestamp,ReclaimTimestamp,EndTimestamp,ClosedTimestamp,LiquidityPullTimestamp,SellBurstTimestamp,AbsorptionTimestamp; public double LocalLow,EntryPrice,MinPrice,BreakDepth,TimeBelowLow,BidDepthBefore,BidDepthAfter,BidDepthRemoved,ExecutedSellVolume,PullRatio,CancelDominance,SellAggressionRatio,AggressiveSellVolume,ImpactBefore,ImpactAfter,AbsorptionRatio,ReclaimTime,ReboundPercent,ReboundVelocity; public bool DataComplete=true,LiquidityPull,SellBurst,LowBreak,Absorption,FastReclaim,Qualified; public int SignatureCount; public SweepSettings Settings; public List<SweepSample> Series=new(256); }
/// <summary>
/// Interrupt returns the open event marked CENSORED, or null if none is open. Clearing previousBids
/// means a pull can only be measured after two new books. Resetting lastTime to 0 makes the next
/// Step skip the gap check. The cooldown blocks a new event until now + CooldownMs.
/// </summary>
public sealed class SweepDetector { public SweepSettings Settings{get;} public string State{get;private set;}="IDLE"; public string Health{get;private set;}="WARMING UP"; public SweepEvent Current{get;private set;} public double LocalLow{get;private set;} public double Distance{get;private set;} readonly Queue<SweepSample> pre=new(); BookLevel[] previousBids; long previousBookTime,previousBookSequence,lastTime,cooldownUntil,lastMinUpdate; double previousPrice,impactBefore,heldLow; SweepSample previous; public SweepDetector(SweepSettings settings)=>Settings=settings; static double Ratio(double a,double b)=>b>0?a/b:0; public SweepEvent Interrupt(long now,string reason){ var c=Current; if(c!=null){c.DataComplete=false;c.Qualified=false;c.CloseReason=reason;c.Outcome="CENSORED";c.ClosedTimestamp=now;c.State="CLOSED";} Current=null;State="IDLE";Health=reason;pre.Clear();previous=null;previousBids=null;previousBookTime=0;previousBookSequence=0;lastTime=0;impactBefore=0;cooldownUntil=now+(long)Settings.CooldownMs; return c; }
/// <summary>
/// Counts trades with from &lt; Time ≤ to and scans the whole list on each call. For example, 1000
/// sell quote in 250 ms is 4000 per second; against a baseline of 1000 per second,
/// SellBaselineMultiple is 4.
/// </summary>
SweepWindow Window(IReadOnlyList<DumpIndicatorsV3.Trade> trades,long from,long to,double baselineSell=0,double baselineRate=0){ var w=new SweepWindow{Seconds=(to-from)/1000.0};foreach(var t in trades)if(t.Time>from&&t.Time<=to){w.TradeCount++;if(t.Buy)w.BuyQuote+=t.Price*t.Size;else w.SellQuote+=t.Price*t.Size;} w.TradesPerSecond=Ratio(w.TradeCount,w.Seconds);w.SellAggressionRatio=Ratio(w.SellQuote,w.SellQuote+w.BuyQuote);w.SellBaselineMultiple=Ratio(Ratio(w.SellQuote,w.Seconds),baselineSell);w.RateBaselineMultiple=Ratio(w.TradesPerSecond,baselineRate);return w; }
/// <summary>
/// BelowDuration adds up the time the last traded price sat below level. It starts from the given
/// price, which is updated by trades at or before from, and stops at the first trade after to. For
/// example, with from=0, to=1000, level 100, a start price of 99 and one trade at 101 at t=400, it
/// returns 400. Covered treats the last bid level as the lowest and needs it to reach bottom.
/// </summary>
static double BelowDuration(IReadOnlyList<DumpIndicatorsV3.Trade> trades,long from,long to,double level,double price){long start=from;double sum=0;foreach(var t in trades){if(t.Time<=from){price=t.Price;continue;}if(t.Time>to)break;if(price<level)sum+=t.Time-start;start=t.Time;price=t.Price;}if(price<level)sum+=to-start;return Math.Max(0,sum);} static bool Covered(BookLevel[] b,double bottom)=>b!=null&&b.Length>0&&b[b.Length-1].Price<=bottom; static double Depth(BookLevel[] b,double bottom,double top){double v=0;foreach(var l in b)if(l.Price>=bottom&&l.Price<=top)v+=(double)l.Price*(double)l.Size;return v;}
/// <summary>
/// A burst needs enough sell quote and a large enough sell share, and then either the sell-volume
/// multiple or the trade-rate multiple above BurstMultiplier.
/// </summary>
bool Burst(SweepWindow w)=>w.SellQuote>=Settings.MinSellQuote&&w.SellAggressionRatio>=Settings.SellRatio&&(w.SellBaselineMultiple>=Settings.BurstMultiplier||w.RateBaselineMultiple>=Settings.BurstMultiplier);
/// <summary>
/// Returns an event only when one closes or is censored, and null otherwise. For example, with
/// MaxDataGapMs 600, ticks at 1000 and 1700 ms are 700 ms apart, which triggers Interrupt.
/// </summary>
public SweepEvent Step(string symbol,long now,double price,double localLow,IReadOnlyList<DumpIndicatorsV3.Trade> trades,BookLevel[] bids,long bookTime,long bookSequence,bool valid){ if(!valid||(previousBookSequence>0&&bookSequence<previousBookSequence)||double.IsNaN(price)||double.IsInfinity(price)||price<=0||localLow<=0||(lastTime>0&&(now<=lastTime||now-lastTime>Settings.MaxDataGapMs)))return Interrupt(now,"DATA GAP / INCOMPLETE INPUT");
 // The baseline ends 3000 ms before now so it does not overlap the 3 s window. With
 // BaselineSeconds 30, it covers now−33000 to now−3000.
 var baseline=Window(trades,now-3000-(long)(Settings.BaselineSeconds*1000),now-3000);
 var s=new SweepSample{Time=now,Price=price,BookTime=bookTime,BookSequence=bookSequence};
 // All three windows compare against the baseline's sell quote per second and its trade rate.
 s.W250=Window(trades,now-250,now,baseline.SellQuote/Settings.BaselineSeconds,baseline.TradesPerSecond);s.W1000=Window(trades,now-1000,now,baseline.SellQuote/Settings.BaselineSeconds,baseline.TradesPerSecond);s.W3000=Window(trades,now-3000,now,baseline.SellQuote/Settings.BaselineSeconds,baseline.TradesPerSecond);
 // For example, price 100 with DepthPercent 0.3 gives a band from 99.7 up to 100.
 double depthBottom=price*(1-Settings.DepthPercent/100);s.DepthComplete=Covered(bids,depthBottom);s.BidDepth=Depth(bids,depthBottom,price);
 double before=0,after=0,removed=0,executed=0;
 // The pull check measures the same band, anchored on the previous price, in both books. It runs
 // only when the book time has advanced within MaxDataGapMs. CancelDominance is the share of
 // removed depth not explained by sells: 300 sold out of 1000 removed gives 0.7. The value is
 // clamped at −1000 and is 0 when nothing was removed.
 if(previousBids!=null&&bookTime>previousBookTime&&bookTime-previousBookTime<=Settings.MaxDataGapMs){double bottom=previousPrice*(1-Settings.DepthPercent/100);if(Covered(previousBids,bottom)&&Covered(bids,bottom)){s.PullValid=true;before=Depth(previousBids,bottom,previousPrice);after=Depth(bids,bottom,previousPrice);removed=Math.Max(0,before-after);foreach(var t in trades)if(!t.Buy&&t.Time>previousBookTime&&t.Time<=bookTime&&t.Price>=bottom&&t.Price<=previousPrice)executed+=t.Price*t.Size;s.PullRatio=Ratio(removed,before);s.CancelDominance=removed>0?Math.Max(-1000,1-executed/removed):0;}}
 s.BidDepthBefore=before;s.BidDepthAfter=after;s.BidDepthRemoved=removed;s.ExecutedSellVolume=executed;
 // Impact is the relative move from the earliest trade in the absorption window to the current
 // price, divided by that window's sell quote. For example, 100 → 99.9 is 0.001, and with 10000
 // sold that gives 1e-7. With no trades in the window, Impact is 0.
 var post=Window(trades,now-(long)Settings.AbsorptionWindowMs,now);double nearPrice=price;long nearTime=now;foreach(var t in trades)if(t.Time>now-Settings.AbsorptionWindowMs&&t.Time<=now&&t.Time<nearTime){nearPrice=t.Price;nearTime=t.Time;}s.Impact=Ratio(Math.Abs(price-nearPrice)/nearPrice,post.SellQuote);
 // While an event is open, distance is measured against the event's fixed low rather than the
 // freshly supplied one.
 LocalLow=Current?.LocalLow??localLow;Distance=(price-LocalLow)/LocalLow*100;
 if(Current==null&&now>=cooldownUntil)State="IDLE";
 // For example, with low 100, NoisePercent 0.03 and ZonePercent 0.4, an event opens for prices
 // from 99.97 to 100.4.
 if(Current==null&&now>=cooldownUntil&&Distance>=-Settings.NoisePercent&&Distance<=Settings.ZonePercent)
 {Current=new SweepEvent{Id=Guid.NewGuid().ToString("N"),Symbol=symbol,State="APPROACHING_LOW",StartTimestamp=now,LocalLow=localLow,EntryPrice=price,MinPrice=price,MinTimestamp=now,Settings=Settings};Current.Series.AddRange(pre);State="APPROACHING_LOW";lastMinUpdate=now;heldLow=price;}
 var e=Current;
 if(e!=null)
 {
  e.Series.Add(s);
  // After EndTimestamp is set, the event stops updating but stays Current and keeps collecting
  // samples until the post-roll ends.
  if(e.EndTimestamp==0)
  {
   // Scans trades newer than the previous tick, or the event start, for the lowest price in the
   // interval. It also finds the earliest trade under the break threshold; lowTime stays now if
   // only the current price crossed it.
   var fresh=trades;double interval=price;long intervalTime=now,lowTime=now;foreach(var t in fresh)if(t.Time>Math.Max(lastTime,e.StartTimestamp)&&t.Time<=now){if(t.Price<interval){interval=t.Price;intervalTime=t.Time;} if(t.Price<e.LocalLow*(1-Settings.NoisePercent/100))lowTime=Math.Min(lowTime,t.Time);} 
   // For example, with low 100 and NoisePercent 0.03, a break needs an interval minimum below
   // 99.97.
   bool firstBreak=!e.LowBreak&&interval<e.LocalLow*(1-Settings.NoisePercent/100);
   if(!e.LowBreak)
   {
    // Results are latched across scheduler-tick boundaries but every extreme retains its own evidence timestamp.
    if(before>=Settings.MinDepthQuote&&s.PullRatio>=Settings.PullRatio&&s.CancelDominance>=Settings.CancelDominance)
    {if(!e.LiquidityPull)e.LiquidityPullTimestamp=now;e.LiquidityPull=true;e.BidDepthBefore=before;e.BidDepthAfter=after;e.BidDepthRemoved=removed;e.ExecutedSellVolume=executed;e.PullRatio=s.PullRatio;e.CancelDominance=s.CancelDominance;}
    if(Burst(s.W250)||Burst(s.W1000)||Burst(s.W3000)){if(!e.SellBurst)e.SellBurstTimestamp=now;e.SellBurst=true;}
    // On the break tick impactBefore is left unchanged, so the impact of the break itself is not
    // counted as the "before" value.
    if(!firstBreak)impactBefore=s.Impact;
    e.State=now==e.StartTimestamp?"APPROACHING_LOW":"PRE_BREAK";
   }
   // Starting the window at lowTime−1 makes the window include the trade that crossed the
   // threshold.
   if(firstBreak){e.LowBreak=true;e.BreakTimestamp=lowTime;e.ImpactBefore=impactBefore;e.State="BROKEN";e.AggressiveSellVolume=Window(trades,lowTime-1,now).SellQuote;}
   // MinPrice always follows a new low, but the hold timer only restarts on a drop of more than
   // LowTolerancePercent below heldLow. For example, with heldLow 99.9 and tolerance 0.02, a new
   // low must be under about 99.880 to restart it.
   if(interval<e.MinPrice){if(interval<heldLow*(1-Settings.LowTolerancePercent/100)){lastMinUpdate=intervalTime;heldLow=interval;}e.MinPrice=interval;e.MinTimestamp=intervalTime;}
   if(e.LowBreak)
   {
    // TimeBelowLow grows on each tick over the span since the previous tick, starting no earlier
    // than the break.
    e.BreakDepth=Math.Max(0,(e.LocalLow-e.MinPrice)/e.LocalLow);e.TimeBelowLow+=BelowDuration(trades,Math.Max(lastTime,e.BreakTimestamp),now,e.LocalLow,previous?.Price??price);
    // On the break tick, the earlier line has already counted the volume, so only later ticks add
    // the sells since the previous tick.
    if(!firstBreak)e.AggressiveSellVolume+=Window(trades,Math.Max(lastTime,e.BreakTimestamp),now).SellQuote;
    if(now>e.BreakTimestamp)e.State="POST_BREAK";e.SellAggressionRatio=s.W1000.SellAggressionRatio;
    // For example, ImpactBefore 4e-7 and Impact 1e-7 give a ratio of 4, which passes 2.5 if the
    // low has held for LowHoldMs. The MinImpact floor keeps the division finite.
    if(now-e.BreakTimestamp>=Settings.AbsorptionWindowMs&&post.SellQuote>=Settings.MinSellQuote)
    {e.ImpactAfter=s.Impact;e.AbsorptionRatio=Ratio(e.ImpactBefore,Math.Max(Settings.MinImpact,s.Impact));if(e.ImpactBefore>Settings.MinImpact&&e.AbsorptionRatio>=Settings.AbsorptionRatio&&now-lastMinUpdate>=Settings.LowHoldMs){if(!e.Absorption)e.AbsorptionTimestamp=now;e.Absorption=true;}}
    // For example, with a minimum of 99.8 and price back at 100 1000 ms later, the rebound is
    // about 0.2% at about 0.2% per second. That counts as a fast reclaim because 200 ≤ 1000 ≤ 5000
    // and 0.2 ≥ 0.05.
    if(price>=e.LocalLow)
    {e.ReclaimTimestamp=now;e.ReclaimTime=now-e.MinTimestamp;e.ReboundPercent=(price-e.MinPrice)/e.MinPrice*100;e.ReboundVelocity=Ratio(e.ReboundPercent,e.ReclaimTime/1000);e.FastReclaim=e.ReclaimTime>=Settings.MinReclaimMs&&e.ReclaimTime<=Settings.MaxReclaimMs&&e.ReboundPercent>=Settings.MinReboundPercent;e.Outcome="RECLAIMED";e.EndTimestamp=now;}
    else if(now-e.BreakTimestamp>=Settings.PostBreakTimeoutMs){e.Outcome="FAILED";e.CloseReason="reclaim-timeout";e.EndTimestamp=now;}
   }
   else if(now-e.StartTimestamp>=Settings.PreBreakTimeoutMs||Distance>Settings.ZonePercent){e.Outcome="ABORTED";e.CloseReason="no-break";e.EndTimestamp=now;}
   // The count runs up to 5. Qualifying needs the break plus at least MinExtraSignatures of the
   // other four signatures.
   e.SignatureCount=(e.LiquidityPull?1:0)+(e.SellBurst?1:0)+(e.LowBreak?1:0)+(e.Absorption?1:0)+(e.FastReclaim?1:0);e.Qualified=e.LowBreak&&e.SignatureCount>=1+Settings.MinExtraSignatures;if(e.EndTimestamp>0)e.State=e.Outcome;
  }
  State=e.State;
 }
 // previousBids is only replaced when the book time advances, so a repeated snapshot keeps the
 // older book for the next pull comparison.
 pre.Enqueue(s);while(pre.Count>0&&pre.Peek().Time<now-Settings.PreRollMs)pre.Dequeue();previous=s;if(bookTime>previousBookTime){previousBids=bids;previousBookTime=bookTime;previousBookSequence=bookSequence;previousPrice=price;}lastTime=now;Health=s.DepthComplete?"LIVE":"PARTIAL DEPTH · PULL UNAVAILABLE";
 // After the post-roll, the event is handed back to the caller, and the cooldown and pre-break
 // impact are reset.
 if(e!=null&&e.EndTimestamp>0&&now-e.EndTimestamp>=Settings.PostRollMs){e.State="CLOSED";e.ClosedTimestamp=now;Current=null;State="CLOSED";cooldownUntil=now+(long)Settings.CooldownMs;impactBefore=0;return e;}
 return null;}
}
}
